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
        public void J11_DragTurnsTheLinkAboutItsJointAndLeavesItThere()
        {
            var (plate, link) = ConstraintTests.FixedPlateAndLink();
            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");
            var joint = new Point3d(20, 20, 5);

            Run($"Drag {link} 0,40,0");

            // Dragged from (40,20) toward (40,60): the link's centre swings on its 20 mm arm.
            var toward = new Point3d(40, 60, 5) - joint;
            toward.Unitize();
            var expected = joint + toward * 20;
            Near(expected, Center(link));
            Near(expected, Assert.Single(Doc.Views.DragFrame.DrawnBreps).GetBoundingBox(true).Center);
            Near(new Point3d(20, 20, 5), Center(plate));
        }
    }
}
