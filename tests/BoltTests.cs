/*
 * Exercises the bolting and bolt-editing steps that follow their dialogs, on a host bar stacked
 * over an 8 mm plate in a fresh document. PlaceBolt drives the face pick through the TestSteps
 * script command and measures the stack. It then sizes the bolt with the UI's private auto-length
 * method, reached by reflection, inserts and tags the blocks and, when asked, drills both parts.
 * ApplyEdit replays the editor's private steps by reflection in the editor's order. The checks
 * compare block names, insertion origins, shared assembly tags and the rim circles the drilled
 * holes leave on each part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DorriLin.Objects.Bolt;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static DorriLin.Tests.Harness;

namespace DorriLin.Tests
{
    public class BoltTests
    {
        /// <summary>
        /// Names are sorted so the assertions do not depend on insertion order; duplicates stay, so
        /// two washers give two entries.
        /// </summary>
        static string[] Blocks() => Doc.Objects.GetObjectList(ObjectType.InstanceReference).Cast<InstanceObject>().Select(i => i.InstanceDefinition.Name).OrderBy(n => n).ToArray();

        /// <summary>
        /// A drilled part shows the rims of its hole as circles on its brep. A plain through hole
        /// gives two, one on each face, as the first test asserts.
        /// </summary>
        static List<Circle> Rims(Guid id) => Logic.Conduit.MechanismBrepConduit.GetCirclesFromBrep((Brep)Obj(id).Geometry);

        /// <summary>
        /// The bolting command's steps after its dialog: pick the host face and a point, measure
        /// the stack, size, insert and tag the blocks, and drill each part.
        /// </summary>
        static (List<Guid> ids, Guid host, Guid under, double stack) PlaceBolt(BoltingParams p)
        {
            // Every placement starts from an empty document, so block lists and group counts never
            // carry over between tests.
            Reset();
            var host = Add(Bar(0, 0, 100, 100));
            // A plate from z -8 to 0 sits directly under the host. Together with the host it gives
            // the 18 mm stack the first test expects.
            var under = Add(new Box(Plane.WorldXY, new[] { new Point3d(0, 0, -8), new Point3d(100, 100, 0) }).ToBrep());
            Guid hostId = Guid.Empty; Brep hostBrep = null; Plane frame = Plane.Unset; bool picked = false;
            // The pick runs inside a command so that its prompts take their answers from the
            // script tokens that follow TestSteps.
            StepsCommand.Steps = () => picked = PickUtil.PickFaceAndPointOnFace(out hostId, out hostBrep, out _, out _, out frame);
            new StepsCommand();
            // The first token answers the face pick and the second, 50,50,10, the point on that
            // face.
            Run($"TestSteps {Face(host, new Point3d(50, 50, 10))} 50,50,10");
            Assert.True(picked);
            double stack = PickUtil.MeasureStackThickness_OBB_GroupBBox(new List<Brep> { hostBrep, (Brep)Obj(under).Geometry }, frame);
            // The UI's length sizing is private, so it is invoked by reflection. For M10 over an
            // 18 mm stack it yields 40, the length seen in the block name Bolt_Hex_M10x40.
            p.Length = (double)typeof(Nt_BoltingUI).GetMethod("ComputeAutoLength", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { p, stack });
            var ids = BoltModeler.InsertBoltAssemblyAsBlocks(Doc, p, frame, stack);
            // ids[0] is the bolt; every other id is tagged as a part of its assembly, with the
            // host and stack recorded.
            HoleUpdater.TagAssembly(Doc, ids[0], ids.Skip(1), hostId, stack, p.HoleType, p.Fit);
            var hole = new HolePlaceParams { HeadType = p.HeadType, Nominal = p.Nominal, HoleType = p.HoleType, Fit = p.Fit };
            if (p.UpdateHole)
            {
                Assert.True(HoleUpdater.UpdateHoleOnHostForBolt(Doc, hostId, frame, stack, hole, 0.001));
                // The plate is drilled with the same frame but its own thickness of 8, so the hole
                // runs on through it.
                Assert.True(HoleUpdater.UpdateHoleOnHostForBolt(Doc, under, frame, 8, hole, 0.001));
            }
            return (ids, host, under, stack);
        }

        /// <summary>
        /// The block's insertion point is its transform applied to the origin.
        /// </summary>
        static Point3d Origin(InstanceObject block) => block.InstanceXform * Point3d.Origin;

        /// <summary>
        /// Single throws unless exactly one block name has the prefix, so this only works for
        /// unique parts such as the bolt or the nut, never for the two washers.
        /// </summary>
        static InstanceObject Block(string prefix) =>
            Doc.Objects.GetObjectList(ObjectType.InstanceReference).Cast<InstanceObject>().Single(i => i.InstanceDefinition.Name.StartsWith(prefix));

        [Fact]
        public void BoltPlacementAfterTheDialogInsertsTaggedBlocksAndDrillsTheStack()
        {
            var (ids, host, under, stack) = PlaceBolt(new BoltingParams { DiameterText = "M10" });

            // 10 for the host plus 8 for the plate below it.
            Assert.Equal(18, stack, 6);
            Assert.Equal(new[] { "Bolt_Hex_M10x40", "Nut_M10", "Washer_M10", "Washer_M10" }, Blocks());
            var bolt = (InstanceObject)Obj(ids[0]);
            // The bolt's origin lies 2 above the picked face at z 10, and the nut's origin lies 2
            // below the plate's underside at z -8.
            Near(new Point3d(50, 50, 12), Origin(bolt));
            Near(new Point3d(50, 50, -10), Origin(Block("Nut")));
            Assert.All(ids, id => Assert.Equal(bolt.Attributes.GetUserString("NT_ASM_ID"), Obj(id).Attributes.GetUserString("NT_ASM_ID")));
            Assert.Equal(host.ToString(), bolt.Attributes.GetUserString("NT_HOST_ID"));
            foreach (var part in new[] { host, under })
            {
                var rims = Rims(part);
                Assert.Equal(2, rims.Count);
                // Each rim is 11.2 wide, the through hole for M10 with the default fit, and lies
                // on the bolt's axis at x 50, y 50.
                Assert.All(rims, c => { Assert.Equal(11.2, c.BoundingBox.Max.X - c.BoundingBox.Min.X, 6); Near(new Point3d(50, 50, c.Center.Z), c.Center); });
            }
        }

        /// <summary>
        /// Rims lie in planes parallel to XY here, so the X extent of the bounding box is the
        /// diameter.
        /// </summary>
        static double Width(Circle c) => c.BoundingBox.Max.X - c.BoundingBox.Min.X;

        [Fact]
        public void CountersunkHeadAndCountersinkAreWidestAtTheFace()
        {
            var (ids, host, _, _) = PlaceBolt(new BoltingParams { DiameterText = "M10", HeadType = BoltHeadType.Countersunk, HoleType = HoleType.Countersink });
            var bolt = (InstanceObject)Obj(ids[0]);
            Near(new Point3d(50, 50, 10), Origin(bolt));
            // The head is the block's first part: its one rim, the 20 mm base, lies on the block's face plane.
            var parts = (List<GeometryBase>)typeof(InstanceDefinition).GetProperty("Geometry", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bolt.InstanceDefinition);
            var head = Assert.Single(Logic.Conduit.MechanismBrepConduit.GetCirclesFromBrep((Brep)parts[0]));
            Assert.Equal(20, Width(head), 6);
            Assert.Equal(0, head.Center.Z, 6);
            // The countersink (diameter 20 + 0.6) is widest on the host's top face.
            var widest = Rims(host).OrderBy(Width).Last();
            Assert.Equal(20.6, Width(widest), 6);
            Assert.Equal(10, widest.Center.Z, 6);
        }

        /// <summary>
        /// Methods are found by name among the editor's private statics. MethodInfo.Invoke writes
        /// out and ref results back into the args array, which the callers read afterwards.
        /// </summary>
        static object Edit(string name, params object[] args) =>
            typeof(Nt_BoltEdit).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        static readonly Type EditParams = typeof(Nt_BoltEdit).GetNestedType("BoltEditParams", BindingFlags.NonPublic);

        /// <summary>
        /// Reads a public list field of the sibling record by name, for example TopWashers.
        /// </summary>
        static List<InstanceObject> Parts(object refs, string list) => (List<InstanceObject>)refs.GetType().GetField(list).GetValue(refs);

        /// <summary>
        /// The dialog's Apply (the given fields set on the parameters read from the block name),
        /// then the bolt editor's steps after it, in its order: block definitions, the parts
        /// gathered around the bolt, the bolt and each part replaced. Returns the new bolt.
        /// </summary>
        static InstanceObject ApplyEdit(InstanceObject bolt, params (string field, object value)[] set)
        {
            // The second slot receives the parsed parameters as an out value.
            var args = new object[] { bolt.InstanceDefinition.Name, null };
            Edit("TryParseFromBoltName", args);
            foreach (var (field, value) in set) EditParams.GetField(field).SetValue(args[1], value);
            // The three trailing slots come back holding the bolt, washer and nut definitions; the
            // code below uses index 2 for the bolt, 3 for washers and 4 for nuts.
            var names = new object[] { Doc, args[1], null, null, null };
            Edit("EnsureOrCreateAssemblyDefs", names);
            // Siblings are gathered before anything is replaced, while the old bolt still links
            // its parts.
            var refs = Edit("FindAssemblySiblings", Doc, bolt);
            var newBolt = (InstanceObject)Edit("ReplaceInstanceKeepingXform", Doc, bolt, names[2]);
            foreach (var list in new[] { "TopWashers", "BottomWashers", "Nuts" })
                foreach (var part in Parts(refs, list))
                    Edit("ReplaceInstanceKeepingXform", Doc, part, list == "Nuts" ? names[4] : names[3]);
            return newBolt;
        }

        [Fact]
        public void BoltEditAfterTheDialogReplacesTheBlocksInPlaceAndUpdatesTheHostHole()
        {
            // UpdateHole is false, so the host is drilled only by the edit's hole update below,
            // and the 13.2 rim can only come from that step.
            var (ids, host, under, stack) = PlaceBolt(new BoltingParams { DiameterText = "M10", UpdateHole = false });
            var bolt = (InstanceObject)Obj(ids[0]);
            var placed = ids.Select(id => Origin((InstanceObject)Obj(id))).ToList(); // bolt, top washer, bottom washer, nut
            var args = new object[] { bolt.InstanceDefinition.Name, null };
            Edit("TryParseFromBoltName", args);
            // Parsed from the name Bolt_Hex_M10x40: length 40, nominal 10.
            Assert.Equal(40.0, EditParams.GetField("Length").GetValue(args[1]));
            Assert.Equal(10, EditParams.GetField("NominalM").GetValue(args[1]));

            // The dialog's Apply (M12, 60 mm), then the editor's steps after it, in its order.
            var newBolt = ApplyEdit(bolt, ("Length", 60.0), ("NominalM", 12));
            // The bottom parts' move gathers them again around the new bolt: the new instances.
            var refs = Edit("FindAssemblySiblings", Doc, newBolt);
            // The last slot receives the plane on the host's top face as an out value.
            var top = new object[] { bolt, (Brep)Obj(host).Geometry, 0.001, null };
            Assert.True((bool)Edit("TryMakeTopPlaneFromBolt", top));
            var plane = (Plane)top[3];
            // The stack here is the host alone, because only the host is redrilled after the edit.
            HoleUpdater.UpdateHoleOnHostForBolt(Doc, host, plane, PickUtil.MeasureStackThickness_OBB_GroupBBox(new[] { (Brep)Obj(host).Geometry }, plane),
                new HolePlaceParams { Nominal = 12, HoleType = HoleType.Through, Fit = FitClass.Normal }, 0.001);

            Assert.Equal(new[] { "Bolt_Hex_M12x60", "Nut_M12", "Washer_M12", "Washer_M12" }, Blocks());
            Assert.Same(Block("Bolt"), newBolt);
            Near(placed[0], Origin(newBolt));
            foreach (var (list, at) in new[] { ("TopWashers", placed[1]), ("BottomWashers", placed[2]), ("Nuts", placed[3]) })
            {
                var part = Assert.Single(Parts(refs, list));
                Assert.Same(Obj(part.Id), part);
                Assert.EndsWith("_M12", part.InstanceDefinition.Name);
                Near(at, Origin(part));
            }
            Near(new Point3d(50, 50, 10), plane.Origin);
            // 13.2 is the through hole for M12 with Normal fit, again centred on the bolt axis.
            Assert.Contains(Rims(host), c => Math.Abs(c.BoundingBox.Max.X - c.BoundingBox.Min.X - 13.2) < 1e-6 && c.Center.DistanceTo(new Point3d(50, 50, c.Center.Z)) < 1e-6);
        }

        [Fact]
        public void BoltEditWithoutNutAndWashersRemovesThem()
        {
            var (ids, _, _, _) = PlaceBolt(new BoltingParams { DiameterText = "M10", UpdateHole = false });
            // With no nut and no washers, only the resized bolt block is left in the document.
            ApplyEdit((InstanceObject)Obj(ids[0]), ("IncludeNut", false), ("WasherCount", 0));
            Assert.Equal(new[] { "Bolt_Hex_M10x40" }, Blocks());
        }
    }
}
