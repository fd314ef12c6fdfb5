using System;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static DorriLin.Tests.Harness;

namespace DorriLin.Tests
{
    public class DragTests
    {
        [Fact]
        public void J11_DragTurnsTheChainAboutItsJointAndLeavesItThere()
        {
            var (plate, link, link2) = ConstraintTests.Chain();
            var joint = new Point3d(20, 20, 5);

            Run($"Drag {link} 0,40,0");

            // Dragged from (40,20) toward (40,60): the chain swings rigidly about the fixed joint.
            var toward = new Point3d(40, 60, 5) - joint;
            toward.Unitize();
            Near(joint + toward * 20, Center(link));
            Near(joint + toward * 60, Center(link2));
            Near(joint + toward * 40, Logic.Handlers.csPistonHandler.ParseRotationCenter(Obj(link2).Attributes.GetUserString("RotationCenter")));
            Assert.Equal(2, Doc.Views.DragFrame.DrawnBreps.Count);
            Assert.Contains(Doc.Views.DragFrame.DrawnBreps, b => b.GetBoundingBox(true).Center.DistanceTo(joint + toward * 60) < 1e-6);
            Near(joint, Center(plate));
        }
    }
}
