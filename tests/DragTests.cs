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

        [Fact]
        public void J11_DragOfTheCrankDrivesThePistonAlongItsRail()
        {
            var (frame, crank, rod, piston, guide) = ConstraintTests.PistonParts();
            Run($"nmTangency {Face(piston, Center(piston))} {Face(guide, Center(guide))}");
            var before = Center(crank);

            Run($"Drag {crank} 0,30,0");

            // The crank turns about the frame pin toward where it was dragged.
            var frameToCrank = Center(crank) - new Point3d(20, 20, 5);
            var toward = before + new Vector3d(0, 30, 0) - new Point3d(20, 20, 5);
            Assert.Equal(0, Vector3d.CrossProduct(frameToCrank, toward).Length / frameToCrank.Length / toward.Length, 6);
            Assert.Equal(before.DistanceTo(new Point3d(20, 20, 5)), frameToCrank.Length, 6);
            Assert.True(frameToCrank * toward > 0);
            ConstraintTests.PistonOnTheRail(rod, piston);
        }

        [Fact]
        public void DragOfAClosedFourBarLoopKeepsItClosed()
        {
            Reset();
            var frame = Add(Bar(0, 0, 120, 30, 20, 20, 100, 20));
            var crank = Add(Bar(200, 0, 210, 40, 205, 5, 205, 35));
            var rocker = Add(Bar(300, 0, 310, 40, 305, 5, 305, 35));
            var coupler = Add(Bar(400, 0, 490, 10, 405, 5, 485, 5));
            Run($"nmFixation {frame}");
            Run($"nmConcentricity {Hole(crank, 205, 5)} {Hole(frame, 20, 20)}");
            Run($"nmConcentricity {Hole(rocker, 305, 5)} {Hole(frame, 100, 20)}");
            Run($"nmConcentricity {Hole(coupler, 405, 5)} {Hole(crank, 20, 50)}");
            Run($"nmConcentricity {Hole(coupler, 100, 50)} {Hole(rocker, 100, 50)}");

            Run($"Drag {crank} 20,0,0");

            // The crank points at the drag target (40,35); the parallel rocker follows and the
            // coupler is carried level between their tips (44,38) and (124,38).
            Near(new Point3d(32, 29, 5), Center(crank));
            Near(new Point3d(112, 29, 5), Center(rocker));
            Near(new Point3d(84, 38, 5), Center(coupler));
            Near(new Point3d(60, 15, 5), Center(frame));
        }
    }
}
