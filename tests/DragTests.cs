using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static DorriLin.Tests.Harness;

namespace DorriLin.Tests
{
    public class DragTests
    {
        [Fact]
        public void DragTurnsTheChainAboutItsJointAndLeavesItThere()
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
        public void DragOfTheCrankDrivesThePistonAlongItsRail()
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

        /// <summary>
        /// A crank on one fixed part, a cylinder on a second one, and a rod jointed to the crank
        /// that slides in the cylinder (their tangency).
        /// </summary>
        static (Guid crank, Guid rod, Guid cylinder) CrankAndCylinder()
        {
            Reset();
            var frame = Add(Bar(0, 0, 40, 40, 20, 20));
            var pivot = Add(Bar(160, 0, 200, 40, 180, 20));
            var crank = Add(Bar(0, 60, 60, 80, 10, 70, 50, 70));
            var rod = Add(Bar(0, 100, 100, 120, 10, 110));
            var cylinder = Add(Bar(0, 150, 100, 170, 90, 160));
            Run($"nmFixation {frame}");
            Run($"nmFixation {pivot}");
            Run($"nmConcentricity {Hole(crank, 10, 70)} {Hole(frame, 20, 20)}");
            Run($"nmConcentricity {Hole(cylinder, 90, 160)} {Hole(pivot, 180, 20)}");
            Run($"nmConcentricity {Hole(rod, 10, 110)} {Hole(crank, 60, 20)}");
            Run($"nmTangency {Face(rod, Center(rod))} {Face(cylinder, Center(cylinder))}");
            return (crank, rod, cylinder);
        }

        [Fact]
        public void DragOfACrankWhoseRodSlidesInACylinderOnASecondFixationLinesThemUp()
        {
            var (crank, rod, cylinder) = CrankAndCylinder();

            Run($"Drag {crank} 0,30,0");

            // The crank turns rigidly toward (40,50); rod and cylinder lie on the line from its pin
            // to the cylinder's pivot, each with its centre 40 from its own pin.
            var toward = new Point3d(40, 50, 5) - new Point3d(20, 20, 5);
            toward.Unitize();
            Near(new Point3d(20, 20, 5) + toward * 20, Center(crank));
            var pin = new Point3d(20, 20, 5) + toward * 40;
            var along = new Point3d(180, 20, 5) - pin;
            along.Unitize();
            Assert.True(Center(rod).DistanceTo(pin + along * 40) < 1e-3, $"rod at {Center(rod)}");
            Assert.True(Center(cylinder).DistanceTo(new Point3d(180, 20, 5) - along * 40) < 1e-3, $"cylinder at {Center(cylinder)}");

            // Dragged past the cylinder's reach, the preview leaves rod and cylinder as they are.
            (crank, rod, cylinder) = CrankAndCylinder();
            var at = new[] { rod, cylinder }.Select(Center).ToList();
            Run($"Drag {crank} -60,20,0");
            Assert.Equal(at, new[] { rod, cylinder }.Select(Center));
        }

        [Fact]
        public void DragOfAClosedFourBarLoopKeepsItClosed()
        {
            foreach (var (drag, target) in new[] { ("20,0,0", new Point3d(40, 35, 5)), ("10,-10,0", new Point3d(30, 25, 5)) })
            {
                var (frame, crank, rocker, coupler) = ConstraintTests.FourBarParts();
                Run($"nmConcentricity {Hole(rocker, 305, 5)} {Hole(frame, 100, 20)}");
                Run($"nmConcentricity {Hole(coupler, 405, 5)} {Hole(crank, 20, 50)}");
                Run($"nmConcentricity {Hole(coupler, 100, 50)} {Hole(rocker, 100, 50)}");

                Run($"Drag {crank} {drag}");

                // The crank points at the drag target, e.g. (40,35); the parallel rocker follows
                // and the coupler is carried level between their tips, e.g. (44,38) and (124,38).
                var toward = target - new Point3d(20, 20, 5);
                toward.Unitize();
                Near(new Point3d(20, 20, 5) + toward * 15, Center(crank));
                Near(new Point3d(100, 20, 5) + toward * 15, Center(rocker));
                Near(new Point3d(60, 20, 5) + toward * 30, Center(coupler));
                Near(new Point3d(60, 15, 5), Center(frame));
            }
        }
    }
}
