/*
 * Tests the mechanism rules without the panel: the fixation search through linked joints, walks
 * that must end on cycles, the four-joint loop check, rotation centres and their read-back in any
 * culture, aligned boxes, saved positions round-tripped through the save file, bolt sizes with
 * table fallbacks, and bolt preferences. Several tests build csConcentricity objects by hand
 * instead of through commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DorriLin.Logic.Conduit;
using DorriLin.Logic.Handlers;
using DorriLin.Objects;
using DorriLin.Objects.Bolt;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static DorriLin.Tests.Harness;

namespace DorriLin.Tests
{
    public class RuleTests
    {
        /// <summary>A fixed part A, free parts B and C, joints B-A and C-B linked both ways.</summary>
        static (csConcentricity ba, csConcentricity cb, Guid a, Guid b, Guid c) Chain()
        {
            Reset();
            Guid a = Add(Bar(0, 0, 10, 10)), b = Add(Bar(20, 0, 30, 10)), c = Add(Bar(40, 0, 50, 10));
            // Only A carries a Fixation string. B-A's left link points to C-B and C-B's right link
            // points back to B-A, so the links form a cycle that any walk must stop on.
            Obj(a).Attributes.SetUserString("Fixation", "0");
            var ba = new csConcentricity { id = "0", firstObjectGuid = b, secondObjectGuid = a };
            var cb = new csConcentricity { id = "1", firstObjectGuid = c, secondObjectGuid = b, rightNodeConcentricity = ba };
            ba.leftNodeConcentricity = cb;
            return (ba, cb, a, b, c);
        }

        [Fact]
        public void FixationSearchReportsThePathAndSurvivesLoops()
        {
            var (ba, cb, a, b, c) = Chain();
            // From cb, the search steps right to ba, whose second part A is fixed. It reports the
            // path "root -> right", and the id "0" is read from A's Fixation string.
            Assert.Equal("Fixation found at root -> right", csConcentricityAnalyzerHandler.findFixationPath(cb));
            Assert.Equal("Fixation found: 0", csConcentricityAnalyzerHandler.findFixation(cb));

            Obj(a).Attributes.DeleteUserString("Fixation");
            // With the mark deleted, the search goes through both links and reports that nothing
            // was found instead of looping.
            Assert.Equal("Fixation not found", csConcentricityAnalyzerHandler.findFixationPath(cb));
            Assert.Equal("Fixation not found", csConcentricityAnalyzerHandler.findFixation(cb));

            // With recursiveFlag set, the path search returns an empty string.
            csFlags.recursiveFlag = true;
            Assert.Equal("", csConcentricityAnalyzerHandler.findFixationPath(cb));
        }

        [Fact]
        public void ChainWalksStopAtCyclesAndCollectingLeavesFixedPartsOut()
        {
            var (ba, cb, a, b, c) = Chain();
            // Collecting from cb with nothing excluded gives b and c but leaves out the fixed a;
            // the order is not asserted. Starting from ba and excluding cb gives only b.
            Assert.Equal(new[] { b, c }.OrderBy(g => g), csObjectCollectorHandler.CollectObjects(cb, Guid.Empty).OrderBy(g => g));
            Assert.Equal(new[] { b }, csObjectCollectorHandler.CollectObjects(ba, cb.Id));

            // A joint or a part link that closes a cycle ends the walk that follows it.
            var bc = new csConcentricity { id = "2", firstObjectGuid = b, secondObjectGuid = c };
            // bc joins b and c a second time and closes a cycle. Task.Run with a 5 second wait
            // turns a walk that never ends into a failed assert instead of a stuck test run.
            Assert.True(Task.Run(() => MechanismBrepConduit.UpdateRotationCenters(new[] { ba, cb, bc })).Wait(5000));
            // b and c name each other as ConnectedSecond, so the chain must return each part once,
            // in the order b, c.
            Obj(b).Attributes.SetUserString("ConnectedSecond", c.ToString());
            Obj(c).Attributes.SetUserString("ConnectedSecond", b.ToString());
            var chain = Task.Run(() => csPistonHandler.GetConnectedSecondChain(Obj(b)));
            Assert.True(chain.Wait(5000));
            Assert.Equal(new[] { b, c }, chain.Result.Select(o => o.Id));
        }

        [Fact]
        public void AClosedLoopIsExactlyFourJointsWithPartnerCentres()
        {
            // IsCircle holds for exactly four joints that each have a partner centre; three
            // joints, or one missing centre, make it false.
            var joints = Enumerable.Range(0, 4).Select(i => new csConcentricity { OtherCenterPoint = new Point3d(i, 0, 0) }).ToList();
            Assert.True(csConcentricityAnalyzerHandler.IsCircle(new LinkedList<csConcentricity>(joints)));
            Assert.False(csConcentricityAnalyzerHandler.IsCircle(new LinkedList<csConcentricity>(joints.Take(3))));
            joints[2].OtherCenterPoint = null;
            Assert.False(csConcentricityAnalyzerHandler.IsCircle(new LinkedList<csConcentricity>(joints)));
        }

        [Fact]
        public void RotationCentreIsTheMeanOfTheClosestCirclePairs()
        {
            Reset();
            var first = new List<Circle> { new Circle(new Point3d(0, 0, 0), 3), new Circle(new Point3d(0, 0, 10), 3), new Circle(new Point3d(50, 0, 0), 3) };
            var second = new List<Circle> { new Circle(new Point3d(2, 0, 0), 3), new Circle(new Point3d(2, 0, 10), 3) };
            // Expected (1, 0, 5) is the mean of the four paired centres (0,0,0), (0,0,10), (2,0,0)
            // and (2,0,10), so the circle at (50, 0, 0) does not count. An empty second list
            // yields an invalid point.
            Near(new Point3d(1, 0, 5), csConcentricityAnalyzerHandler.GetAverageRotationCenter(first, second, 2));
            Assert.False(csConcentricityAnalyzerHandler.GetAverageRotationCenter(first, new List<Circle>(), 2).IsValid);
        }

        [Fact]
        public void APartsAlignedBoxFollowsItsLongestEdgeEvenPointingDown()
        {
            // A 10 by 20 by 100 box is turned half a turn about X through its centre, so its long
            // edge points down. The aligned box must keep the centre (5, 10, 50), a unit Y axis
            // and an extent of 100 along the plane's X axis.
            var tower = new Box(Plane.WorldXY, new[] { new Point3d(0, 0, 0), new Point3d(10, 20, 100) }).ToBrep();
            tower.Transform(Transform.Rotation(Math.PI, new Vector3d(1, 0, 0), new Point3d(5, 10, 50)));
            var (box, _, plane) = csPistonHandler.GetAlignedBoundingBoxBrep(tower);
            Assert.Equal(1, plane.YAxis.Length, 6);
            Near(new Point3d(5, 10, 50), box.GetBoundingBox(true).Center);
            Assert.Equal(100, Math.Abs(plane.XAxis * (box.GetBoundingBox(true).Max - box.GetBoundingBox(true).Min)), 6);
        }

        [Fact]
        public void RotationCentreReadsBackInEveryCulture()
        {
            var saved = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Turkish culture formats decimals with a comma, so rotation centres written and
                // parsed as text must still read back as the same points.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
                var (plate, link, link2) = ConstraintTests.Chain();
                Near(new Point3d(20, 20, 5), csPistonHandler.ParseRotationCenter(Obj(link).Attributes.GetUserString("RotationCenter")));
                Run($"Drag {link} 0,-40,0");
                // The expected centre lies 40 from the pinned centre (20, 20) along (1, −2)/√5,
                // since (40/√5)² + (80/√5)² = 1600. The link has swung about (20, 20, 5), the
                // centre read above.
                Near(new Point3d(20 + 40 / Math.Sqrt(5), 20 - 80 / Math.Sqrt(5), 5), csPistonHandler.ParseRotationCenter(Obj(link2).Attributes.GetUserString("RotationCenter")));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void SavedPositionsComeBackFromTheSaveFile()
        {
            Reset();
            var part = Add(Bar(0, 0, 10, 10, 5, 5));
            Obj(part).Attributes.SetUserString("Concentricity 0", "0");
            var brep = (Brep)Obj(part).Geometry;
            csConnections.savedPositions["Fixation 0"] = new Dictionary<string, List<(Guid, Brep, ObjectAttributes)>>
            {
                ["Open"] = new List<(Guid, Brep, ObjectAttributes)> { (part, brep, Obj(part).Attributes) }
            };
            // A fresh name keeps runs from sharing a file. The file is written under
            // LocalApplicationData in MyRhinoPlugin with the suffix _mechSave.dat, and is deleted
            // once it has been loaded.
            var name = "Positions" + Guid.NewGuid().ToString("N");
            csConnectionsExtensions.SaveToFile(name);
            csConnections.savedPositions.Clear();
            csConnectionsExtensions.LoadFromFile(name);
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MyRhinoPlugin", name + "_mechSave.dat"));

            var (id, shape, attributes) = csConnections.savedPositions["Fixation 0"]["Open"].Single();
            Assert.Equal(part, id);
            // The brep is compared by face count, edge count and centre; its attributes must keep
            // both the user string and the object id.
            Assert.Equal(brep.Faces.Count, shape.Faces.Count);
            Assert.Equal(brep.Edges.Count, shape.Edges.Count);
            Near(brep.GetBoundingBox(true).Center, shape.GetBoundingBox(true).Center);
            Assert.Equal("0", attributes.GetUserString("Concentricity 0"));
            Assert.Equal(part, attributes.ObjectId);
        }

        [Fact]
        public void NominalSizeAndTableFallbacks()
        {
            // Nominal takes the number after M ("M8x1.25" gives 8), and both empty text and text
            // with no size give 12.
            Assert.Equal(new[] { 12, 8, 12, 12 }, new[] { "M12", "M8x1.25", "", "bolt" }.Select(t => new BoltingParams { DiameterText = t }.Nominal));
            // A size found in the table wins over the fallback (12 gives 2.5; 10 gives 16 and 10);
            // sizes 5 and 7 return the fallbacks given.
            Assert.Equal(2.5, IsoTables.WasherThicknessOr(12, 9));
            Assert.Equal(9, IsoTables.WasherThicknessOr(5, 9));
            Assert.Equal((16.0, 10.0), IsoTables.SocketCapOr(10, 1, 2));
            Assert.Equal((1.0, 2.0), IsoTables.CountersunkOr(7, 1, 2));
        }

        [Fact]
        public void BoltPreferencesSavedThenLoadedApplyToNewParams()
        {
            // This is the real preferences file, so its contents are kept here and restored, or
            // the file is deleted, in finally.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NtBolting", "prefs.txt");
            var before = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                NtBoltPrefs.CaptureFrom(new BoltingParams { HeadType = BoltHeadType.SocketCap, DiameterText = "M16", Length = 72.5, IncludeNut = false, WasherCount = 1, HoleType = HoleType.Counterbore, Fit = FitClass.Loose, UpdateHole = false });
                NtBoltPrefs.Save();
                // Capturing default params replaces the values in memory, and clearing _loaded
                // makes Load read the file again, so the asserted values must come from disk.
                NtBoltPrefs.CaptureFrom(new BoltingParams());
                typeof(NtBoltPrefs).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                NtBoltPrefs.Load();

                var p = new BoltingParams();
                NtBoltPrefs.ApplyTo(p);
                Assert.Equal((BoltHeadType.SocketCap, "M16", 72.5, false, 1, HoleType.Counterbore, FitClass.Loose, false),
                    (p.HeadType, p.DiameterText, p.Length, p.IncludeNut, p.WasherCount, p.HoleType, p.Fit, p.UpdateHole));
            }
            finally
            {
                if (before == null) File.Delete(path); else File.WriteAllText(path, before);
            }
        }
    }
}
