using System;
using System.Linq;
using System.Windows.Forms;
using Rhino.Geometry;
using Xunit;
using static DorriLin.Tests.Harness;

namespace DorriLin.Tests
{
    public class ConstraintTests
    {
        /// <summary>A fixed plate with a hole at (20,20) and a free link with holes at (110,10) and (150,10).</summary>
        internal static (Guid plate, Guid link) FixedPlateAndLink()
        {
            // The plate spans 0..40 by 0..40 and the link 100..160 by 0..20. Both are 10 thick, so
            // every hole centre sits at z 5.
            Reset();
            var plate = Add(Bar(0, 0, 40, 40, 20, 20));
            var link = Add(Bar(100, 0, 160, 20, 110, 10, 150, 10));
            Run($"nmFixation {plate}");
            return (plate, link);
        }

        /// <summary>The plate and link jointed, and a second link jointed to the link's free hole.</summary>
        internal static (Guid plate, Guid link, Guid link2) Chain()
        {
            var (plate, link) = FixedPlateAndLink();
            var link2 = Add(Bar(100, 50, 160, 70, 110, 60, 150, 60));
            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");
            // The link has moved by (-90,10), so its free hole at (150,10) is now at (60,20).
            // link2 then shifts by (-50,-40), taking its centre to (80,20,5).
            Run($"nmConcentricity {Hole(link2, 110, 60)} {Hole(link, 60, 20)}");
            return (plate, link, link2);
        }

        [Fact]
        public void FixationMarksListsAndRefusesASecond()
        {
            Reset();
            var plate = Add(Bar(0, 0, 40, 40, 20, 20));

            Run($"nmFixation {plate}");

            Assert.Equal("0", Obj(plate).Attributes.GetUserString("Fixation"));
            var fixation = Assert.Single(csConnections.Fixations);
            Assert.Equal(plate, fixation.guid);
            // The fixation point is the hole's axis at mid-thickness.
            Near(new Point3d(20, 20, 5), Assert.Single(fixation.points));
            Assert.Equal("Fixation 0", Tree.Nodes.Cast<TreeNode>().Single().Text);

            Assert.Contains("already has a Fixation", Run($"nmFixation {plate}"));
            Assert.Single(csConnections.Fixations);
            Assert.Equal(1, csConnections.FixationsNumber);
        }

        [Fact]
        public void ConcentricityMovesTheLinkOntoTheFixedHoleAndRecordsTheJoint()
        {
            var (plate, link) = FixedPlateAndLink();

            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");

            // The link's hole (110,10) lands on (20,20), a shift of (-90,10). That takes the
            // link's centre from (130,10,5) to (40,20,5).
            Near(new Point3d(40, 20, 5), Center(link));
            var joint = Assert.Single(csConnections.Concentricities);
            Assert.Equal((link, plate), (joint.firstObjectGuid, joint.secondObjectGuid));
            // The first joint hangs from the fixation as its left node.
            Assert.Same(joint, csConnections.Fixations[0].leftNode);
            Assert.Equal("0", Obj(link).Attributes.GetUserString("Concentricity 0"));
            Assert.Equal("0", Obj(plate).Attributes.GetUserString("Concentricity 0"));
            Near(new Point3d(20, 20, 5), Logic.Handlers.csPistonHandler.ParseRotationCenter(Obj(link).Attributes.GetUserString("RotationCenter")));
            Assert.Equal("Concentricity 0", Tree.Nodes[0].Nodes[0].Text);
        }

        /// <summary>
        /// A fixed frame with pins at (20,20) and (100,20), a crank jointed to the first, and a free
        /// rocker and coupler, each with a hole at both ends.
        /// </summary>
        internal static (Guid frame, Guid crank, Guid rocker, Guid coupler) FourBarParts(double crankArm = 30, double rockerArm = 30, double couplerLength = 80)
        {
            Reset();
            var frame = Add(Bar(0, 0, 120, 30, 20, 20, 100, 20));
            // With the default arm of 30, putting hole (205,5) onto (20,20) shifts the crank by
            // (-185,15). Its free hole goes to (20,50) and its centre to (20,35).
            var crank = Add(Bar(200, 0, 210, crankArm + 10, 205, 5, 205, 5 + crankArm));
            var rocker = Add(Bar(300, 0, 310, rockerArm + 10, 305, 5, 305, 5 + rockerArm));
            var coupler = Add(Bar(400, 0, 410 + couplerLength, 10, 405, 5, 405 + couplerLength, 5));
            Run($"nmFixation {frame}");
            Run($"nmConcentricity {Hole(crank, 205, 5)} {Hole(frame, 20, 20)}");
            return (frame, crank, rocker, coupler);
        }

        [Fact]
        public void JointsBetweenJointedPartsKeepEarlierCentresAndALoopThatCannotCloseStaysOpen()
        {
            // Jointed to a coupler that was fixed after its own joint, the rocker's joint to the
            // frame keeps its centre.
            var (frame, crank, rocker, coupler) = FourBarParts();
            Run($"nmConcentricity {Hole(rocker, 305, 5)} {Hole(frame, 100, 20)}");
            // The coupler shifts by (-385,45), which brings its far hole onto the rocker's free
            // hole at (100,50) before the coupler is fixed.
            Run($"nmConcentricity {Hole(coupler, 405, 5)} {Hole(crank, 20, 50)}");
            Run($"nmFixation {coupler}");
            Run($"nmConcentricity {Hole(rocker, 100, 50)} {Hole(coupler, 100, 50)}");
            // Concentricities[1] is the rocker-to-frame joint made first above.
            Near(new Point3d(100, 20, 5), csConnections.Concentricities[1].RotationCenterPoint);

            // Crank 20, coupler 10 and rocker 40 cannot span the frame's 80: the closing joint is
            // recorded and nothing more moves.
            (frame, crank, rocker, coupler) = FourBarParts(20, 40, 10);
            // With these sizes the crank's free hole is at (20,40). The coupler shifts by
            // (-385,35), so its far hole goes to (30,40) and its centre to (25,40,5).
            Run($"nmConcentricity {Hole(coupler, 405, 5)} {Hole(crank, 20, 40)}");
            // The rocker shifts by (-275,-5), putting its free hole at (30,0). The chain reaches
            // at most 20+10+40 = 70, short of the 80 between the frame pins.
            Run($"nmConcentricity {Hole(rocker, 305, 45)} {Hole(coupler, 30, 40)}");
            Run($"nmConcentricity {Hole(rocker, 30, 0)} {Hole(frame, 100, 20)}");
            Assert.Equal("Concentricity 3", csConnections.Concentricities[3].name);
            Near(new Point3d(25, 40, 5), Center(coupler));
        }

        [Fact]
        public void CoincidenceLaysTheFirstFaceOnTheSecondPlaneAndListsIt()
        {
            var (plate, link) = FixedPlateAndLink();
            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");
            // The cap spans z 30..40 above the link, centred at (40,20,35); its bottom face is the
            // one picked.
            var cap = Add(new Box(Plane.WorldXY, new[] { new Point3d(30, 10, 30), new Point3d(50, 30, 40) }).ToBrep());
            var loose = Add(Bar(0, 100, 40, 140));

            // A second part with no joint has no fixation to list it under: refused, nothing moved.
            Assert.Contains("has no Concentricity", Run($"nmCoincidence {Face(cap, new Point3d(40, 20, 30))} {Face(loose, new Point3d(20, 120, 10))}"));
            Near(new Point3d(40, 20, 35), Center(cap));
            Assert.Empty(csConnections.Coincidences);

            Run($"nmCoincidence {Face(cap, new Point3d(40, 20, 30))} {Face(link, new Point3d(40, 20, 10))}");

            // The link's top is at z 10, so the cap's bottom lands there, which moves the cap down
            // 20 to centre z 15.
            Near(new Point3d(40, 20, 15), Center(cap));
            // Id 0 is the fixation whose chain the link belongs to.
            Assert.Equal(0, Assert.Single(csConnections.Coincidences).fixationId);
            Assert.Equal(new[] { "Concentricity 0", "Coincidence 0" }, Tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
        }

        [Fact]
        public void AGroupedLinkMovesWithItsGroupWhoseMembersAllGetTheJoint()
        {
            var (plate, link) = FixedPlateAndLink();
            var badge = Add(Bar(120, 20, 130, 30));
            Run($"Group {link} {badge}");

            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");

            // The badge takes the link's shift of (-90,10), from (125,25,5) to (35,35,5).
            Near(new Point3d(35, 35, 5), Center(badge));
            Assert.Equal("0", Obj(badge).Attributes.GetUserString("Concentricity 0"));
            Near(new Point3d(20, 20, 5), Logic.Handlers.csPistonHandler.ParseRotationCenter(Obj(link).Attributes.GetUserString("RotationCenter")));
        }

        /// <summary>
        /// A crank jointed to a fixed frame, a rod jointed to the crank, a piston jointed to the
        /// rod, and a separately fixed rail whose centre line runs at railY, by default 20 above the frame pin.
        /// </summary>
        internal static (Guid frame, Guid crank, Guid rod, Guid piston, Guid guide) PistonParts(double railY = 40)
        {
            Reset();
            var frame = Add(Bar(0, 0, 200, 40, 20, 20));
            var crank = Add(Bar(0, 60, 60, 80, 10, 70, 50, 70));
            var rod = Add(Bar(0, 100, 120, 120, 10, 110, 110, 110));
            var piston = Add(Bar(0, 150, 40, 170, 10, 160));
            // The rail is 20 wide with no holes, so its centre line runs at railY.
            var guide = Add(Bar(140, railY - 10, 340, railY + 10));
            Run($"nmFixation {frame}");
            // Fixed second, the rail gets fixation id 1 and tree node 1.
            Run($"nmFixation {guide}");
            // The crank's hole (10,70) goes onto (20,20), putting its other pin at (60,20), 40
            // from the frame pin. The rod's pins end at (60,20) and (160,20), 100 apart, and the
            // piston's centre ends at (170,20,5).
            Run($"nmConcentricity {Hole(crank, 10, 70)} {Hole(frame, 20, 20)}");
            Run($"nmConcentricity {Hole(rod, 10, 110)} {Hole(crank, 60, 20)}");
            Run($"nmConcentricity {Hole(piston, 10, 160)} {Hole(rod, 160, 20)}");
            return (frame, crank, rod, piston, guide);
        }

        /// <summary>The crank pin turned, 40 from the frame pin; the piston pin on the rail's line, 100 ahead of it.</summary>
        internal static void PistonOnTheRail(Guid rod, Guid piston)
        {
            var pin = Logic.Handlers.csPistonHandler.ParseRotationCenter(Obj(rod).Attributes.GetUserString("RotationCenter"));
            var pistonPin = Logic.Handlers.csPistonHandler.ParseRotationCenter(Obj(piston).Attributes.GetUserString("RotationCenter"));
            // 40 is the crank's pin spacing and 100 the rod's, both set in PistonParts.
            Assert.Equal(40, pin.DistanceTo(new Point3d(20, 20, 5)), 6);
            // At rest the crank pin is at (60,20,5).
            Assert.True(pin.DistanceTo(new Point3d(60, 20, 5)) > 1, $"crank pin {pin} not turned");
            Assert.Equal(40, pistonPin.Y, 6);
            Assert.Equal(100, pistonPin.DistanceTo(pin), 6);
            Assert.True(pistonPin.X > pin.X, $"piston pin {pistonPin} behind the crank pin {pin}");
        }

        [Fact]
        public void TangencyPutsThePistonOnTheGuideLineAndListsIt()
        {
            var (frame, crank, rod, piston, guide) = PistonParts();

            Assert.Contains("Tangency Created", Run($"nmTangency {Face(piston, Center(piston))} {Face(guide, Center(guide))}"));

            PistonOnTheRail(rod, piston);
            // Fixation 1 is the rail's, so the tangency is listed under Tree.Nodes[1].
            Assert.Equal(1, Assert.Single(csConnections.Tangencies).fixationId);
            Assert.Equal("Tangency 0", Tree.Nodes[1].Nodes[0].Text);
            Assert.Equal("0", Obj(guide).Attributes.GetUserString("Tangency"));
            // The parts moved by the command keep their joints.
            Assert.Equal("2", Obj(piston).Attributes.GetUserString("Concentricity 2"));
            // The three joints stay under the frame's fixation.
            Assert.Equal(3, Tree.Nodes[0].Nodes.Count);

            // Picked the other way round, fixed rail first, the same linkage results.
            (frame, crank, rod, piston, guide) = PistonParts();
            Run($"nmTangency {Face(guide, Center(guide))} {Face(piston, Center(piston))}");
            PistonOnTheRail(rod, piston);

            // A rail out of the rod's reach is refused, with the parts and their centres left alone.
            (frame, crank, rod, piston, guide) = PistonParts(240);
            var rodAt = Center(rod);
            Assert.Contains("cannot reach the rotation line", Run($"nmTangency {Face(piston, Center(piston))} {Face(guide, Center(guide))}"));
            Near(rodAt, Center(rod));
            Near(new Point3d(60, 20, 5), Logic.Handlers.csPistonHandler.ParseRotationCenter(Obj(rod).Attributes.GetUserString("RotationCenter")));
            Near(new Point3d(160, 20, 5), Logic.Handlers.csPistonHandler.ParseRotationCenter(Obj(piston).Attributes.GetUserString("RotationCenter")));
            Assert.Empty(csConnections.Tangencies);
        }

        [Fact]
        public void CommandsRefuseWhatTheirRulesForbid()
        {
            var (plate, link) = FixedPlateAndLink();
            var free = Add(Bar(0, 100, 40, 140, 20, 120));
            var other = Add(Bar(100, 100, 140, 140, 120, 120));

            // Neither part is fixed, so neither belongs to a chain.
            Assert.Contains("Please create a fixation before adding concentricity", Run($"nmConcentricity {Hole(free, 20, 120)} {Hole(other, 120, 120)}"));
            Assert.Null(Obj(other).Attributes.GetUserString("ConnectedFirst"));
            Assert.Contains(" Missing RotationCenter or Fixation", Run($"nmTangency {Face(free, Center(free))} {Face(other, Center(other))}"));
            Assert.Empty(csConnections.Tangencies);

            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");
            // The link's jointed hole now sits at (20,20), so this is the same pair again.
            Assert.Contains("Concentricity already exists", Run($"nmConcentricity {Hole(link, 20, 20)} {Hole(plate, 20, 20)}"));
            // A refused joint writes no mechanism id and no link.
            Assert.Equal(1, csConnections.MechanismId);
            Assert.Null(Obj(plate).Attributes.GetUserString("ConnectedSecond"));

            Run($"nmFixation {free}");
            // free is now fixed, just as plate is.
            Assert.Contains("Both objects have a Fixation", Run($"nmConcentricity {Hole(free, 20, 120)} {Hole(plate, 20, 20)}"));
            Assert.Single(csConnections.Concentricities);
            Near(new Point3d(20, 120, 5), Center(free));

            // A refusal leaves the drag's chain lookup and the delete handler working.
            Run($"Drag {link} 0,60,0");
            // Dragged from (40,20) toward (40,80), the link swings about (20,20) and keeps its
            // centre 20 from it.
            var toward = new Point3d(40, 80, 5) - new Point3d(20, 20, 5);
            toward.Unitize();
            Near(new Point3d(20, 20, 5) + toward * 20, Center(link));
            Assert.Contains("Concentricity already exists", Run($"nmConcentricity {Hole(link, 20, 20)} {Hole(plate, 20, 20)}"));
            Doc.Objects.Delete(link, true);
            // The joint record stays in the list with its name cleared.
            Assert.Null(Assert.Single(csConnections.Concentricities).name);
            Assert.Empty(Tree.Nodes[0].Nodes);

            var definition = Doc.InstanceDefinitions.Add("Block", "", Point3d.Origin, new GeometryBase[] { Bar(0, 0, 1, 1) }, new[] { new Rhino.DocObjects.ObjectAttributes() });
            // A zero translation places the instance where its definition is.
            var block = Doc.Objects.AddInstanceObject(definition, Transform.Translation(new Vector3d(0, 0, 0)));
            Assert.Contains("Block instances are not allowed", Run($"nmFixation {block}"));
            // Only the fixations of plate and free exist.
            Assert.Equal(2, csConnections.Fixations.Count);
        }

        [Fact]
        public void DebugCommandPrintsThePickedId()
        {
            Reset();
            var part = Add(Bar(0, 0, 10, 10));
            Assert.Contains(part.ToString(), Run($"DebugCommand {part}"));
        }
    }
}
