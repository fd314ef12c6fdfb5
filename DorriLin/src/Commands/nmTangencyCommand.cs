/*
 * Joins two closed polysurfaces with a tangency and records it in the shared
 * csConnections.Tangencies list under the current TangencyNumber. Each part must already carry a
 * non-empty "RotationCenter" or "Fixation" user string. When neither part is fixed, each is
 * rotated using the other's rotation centre. Otherwise the fixed part's box X axis becomes a long
 * rotation line, and the moving part's mechanism supplies a link pair. A circle with the link's
 * length as its radius is intersected with that line to find where the moving part's pin must sit.
 * The link and the part are then moved and turned there, and their new centres are written back as
 * user strings.
 */
using DorriLin.Logic.Handlers;
using DorriLin.Objects;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorriLin.Commands
{
    public class nmTangencyCommand : Command

    {

        public nmTangencyCommand()
        {
            // Rhino only creates one instance of the RhinoCommand class
            // and remembers it as a singleton. 
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static nmTangencyCommand Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "nmTangency";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The number is read before any prompt and the counter is only advanced at the end, so
            // a cancelled or failed run leaves it unchanged.
            int Internalnumber = csConnections.TangencyNumber;

            RhinoPanelManager.EnsurePanelOpen();
            ucMain panel = Panels.GetPanel(ucMain.PanelId) as ucMain;
            if (panel == null)
            {
                return Result.Failure;
            }
            GetObject getObject = new GetObject();
            getObject.SetCommandPrompt("Select first object to create Tangency");
            getObject.GeometryFilter = ObjectType.Surface; // <- Only allow surfaces
            // Together with the surface filter, this lets only closed polysurfaces be picked.
            getObject.GeometryAttributeFilter = GeometryAttributeFilter.ClosedPolysrf;
            getObject.Get();
            if (getObject.CommandResult() != Result.Success)
                return getObject.CommandResult();

            ObjRef objRef1 = getObject.Object(0);
            if (objRef1 == null)
                return Result.Failure;

            RhinoObject ref1 = objRef1.Object();

            if (ref1.ObjectType == ObjectType.InstanceReference)
            {
                RhinoApp.WriteLine("Block instances are not allowed. Please select a surface.");
                return Result.Cancel;
            }

            GetObject getObject2 = new GetObject();
            getObject2.SetCommandPrompt("Select second object to create Tangency");
            getObject2.GeometryFilter = ObjectType.Surface; // <- Only allow surfaces
            getObject2.GeometryAttributeFilter = GeometryAttributeFilter.ClosedPolysrf;
            // Preselected objects are ignored for the second pick, so it has to be made after the
            // prompt appears.
            getObject2.EnablePreSelect(false, true); // Optional
            getObject2.EnablePostSelect(true);       // Allow post-selection
            getObject2.Get();
            if (getObject2.CommandResult() != Result.Success)
                return getObject2.CommandResult();

            ObjRef objRef2 = getObject2.Object(0);
            if (objRef2 == null)
                return Result.Failure;

            RhinoObject ref2 = objRef2.Object();

            if (ref2.ObjectType == ObjectType.InstanceReference)
            {
                RhinoApp.WriteLine("Block instances are not allowed. Please select a surface.");
                return Result.Cancel;
            }

            RhinoApp.WriteLine($"Tangency Created");

            var rotationCenter2 = ref2.Attributes.GetUserString("RotationCenter");

            var rotationCenter1 = ref1.Attributes.GetUserString("RotationCenter");
            var fixation2 = ref2.Attributes.GetUserString("Fixation");

            var fixation1 = ref1.Attributes.GetUserString("Fixation");

            // Each part needs at least one of the two strings, so a fixed first part paired with a
            // second part that has neither still fails.
            if ((string.IsNullOrEmpty(rotationCenter2) && string.IsNullOrEmpty(fixation2)) || (string.IsNullOrEmpty(rotationCenter1) && string.IsNullOrEmpty(fixation1)))
            {
                RhinoApp.WriteLine($" Missing RotationCenter or Fixation. Please add a Fixation or Concentricity connection to make tangency.");
                return Result.Failure;
            }

            // These values only matter when a part is fixed; there a -1 from the second part makes
            // the first part's value be used.
            int primaryfix = csConnections.GetFixationValue(ref1);
            int secondaryfix = csConnections.GetFixationValue(ref2);

            // This runs before the RotationCenter strings are read again below, so those reads see
            // any values it sets.
            csPistonHandler.ApplyTangencyUserStrings(ref1, ref2, RhinoDoc.ActiveDoc);

            // Geometry that is not a Brep gives null here, and that null is passed on unchanged.
            var brep1 = ref1.Geometry is Brep b1 ? b1 : null;
            var brep2 = ref2.Geometry is Brep b2 ? b2 : null;

            var (box1, center1, plane1) = csPistonHandler.GetAlignedBoundingBoxBrep(brep1);
            var (box2, center2, plane2) = csPistonHandler.GetAlignedBoundingBoxBrep(brep2);

            // Now compute actual aligned bounding box centers, based on rotated planes
            Point3d centerBox1 = box1.GetBoundingBox(true).Center;
            Point3d centerBox2 = box2.GetBoundingBox(true).Center;

            string val1 = ref1.Attributes.GetUserString("RotationCenter");
            string val2 = ref2.Attributes.GetUserString("RotationCenter");

            Point3d globalCenter1 = csPistonHandler.ParseRotationCenter(val1);
            Point3d globalCenter2 = csPistonHandler.ParseRotationCenter(val2);

            // Serves as the reference line for both rotations when neither part is fixed.
            Line connectionLine = new Line(globalCenter1, globalCenter2);

            Point3d pnttangency = centerBox2;
            Vector3d vecDir = Vector3d.Unset;

            // For a curve, the normal runs from the point halfway along its length to the box
            // centre; if the two meet, as for a straight line, the tangent at the domain midpoint
            // is used.
            if (ref2.Geometry is Curve crvTemp)
            {
                var pnthalf = crvTemp.PointAtNormalizedLength(0.5);
                var axis = pnttangency - pnthalf;
                if (axis.Length < RhinoMath.ZeroTolerance)
                    axis = crvTemp.TangentAt(crvTemp.Domain.Mid);

                vecDir = axis;
            }
            else
            {
                var pnthalf = ref2.Geometry.GetBoundingBox(true).Center;
                vecDir = pnttangency - pnthalf;
                if (vecDir.Length < RhinoMath.ZeroTolerance)
                    vecDir = plane2.XAxis;
            }
            // The rotation plane passes through the second part's box centre, with its normal
            // running from there toward its geometry centre, or along its box X axis where the two
            // centres meet.
            var rotationPlane = new Plane(pnttangency, vecDir);

            Line lineRotation = Line.Unset;

            (RhinoObject, RhinoObject)? connectedObjects = null;

            string val = "";

            RhinoObject primary = null;
            RhinoObject secondary = null;
            List<RhinoObject> mechanism = null;

            // This stays as the recorded value when neither part is fixed; otherwise it is
            // replaced by one of the fixation values.
            var shortestsolution = csPistonHandler.GetFixationFromShortestChain(ref1, ref2);
            // Now we get only the secondary chains
            List<RhinoObject> connected1 = csPistonHandler.GetConnectedSecondChain(ref2).ToList();
            List<RhinoObject> connected2 = csPistonHandler.GetConnectedSecondChain(ref1).ToList();

            int count1 = connected1.Count();
            int count2 = connected2.Count();
            mechanism = csPistonHandler.GetDominantMechanismMatches(ref1, ref2);
            // If the second part's chain is shorter than the first's, the pair is taken around the
            // first part; otherwise, ties included, it is taken around the second part.
            if (count1 < count2)
            {
                connectedObjects = csPistonHandler.GetConnectedObjects(mechanism, ref1);
                val = ref1.Attributes.GetUserString("RotationCenter");

            }
            else
            {
                connectedObjects = csPistonHandler.GetConnectedObjects(mechanism, ref2);
                val = ref2.Attributes.GetUserString("RotationCenter");
            }

            RhinoObject connectedPrimary = connectedObjects.Value.Item1;
            RhinoObject connectedSecondary = connectedObjects.Value.Item2;
            string secondaryCenterValue = connectedSecondary.Attributes.GetUserString("RotationCenter");
            string primaryCenterValue = connectedPrimary.Attributes.GetUserString("RotationCenter");
            Point3d primaryCenter = csPistonHandler.ParseRotationCenter(primaryCenterValue);
            Point3d secondaryCenter = csPistonHandler.ParseRotationCenter(secondaryCenterValue);
            Point3d valCenter = csPistonHandler.ParseRotationCenter(val);

            // Neither part is fixed: each rotation is built from the other part's centre, the
            // part's own centre and box centre, the shared plane and the connection line.
            if (string.IsNullOrEmpty(fixation1) && string.IsNullOrEmpty(fixation2))
            {
                var transform1 = csPistonHandler.GetCorrectRotationTransform(globalCenter2, globalCenter1, centerBox1, rotationPlane, connectionLine);
                RhinoDoc.ActiveDoc.Objects.Transform(ref1.Id, transform1, true);
                var transform2 = csPistonHandler.GetCorrectRotationTransform(globalCenter1, globalCenter2, centerBox2, rotationPlane, connectionLine);
                RhinoDoc.ActiveDoc.Objects.Transform(ref2.Id, transform2, true);
            }
            else
            {
                // Only the second part is fixed, so the line runs through its box centre and the
                // first part is the one that moves.
                if (string.IsNullOrEmpty(fixation1))
                {
                    Vector3d axisx = plane2.XAxis;
                    axisx.Unitize();
                    // Extending 20000 units each way gives a 40000-unit segment; the clamped
                    // projection and the intersection below only see points on it.
                    lineRotation = new Line(centerBox2 - axisx * 20000, centerBox2 + axisx * 20000);
                    var mechanismId = ref1.Attributes.GetUserString("NMmechanismaId");
                    // The link pair comes from the mechanism named in the moving part's
                    // NMmechanismaId string.
                    mechanism = csPistonHandler.GetObjectsByMechanismId(mechanismId);
                    connectedObjects = csPistonHandler.GetConnectedObjects(mechanism, ref1);

                    val = ref1.Attributes.GetUserString("RotationCenter");

                    primary = ref1;
                    secondary = ref2;

                }
                else
                {
                    // The first part is fixed, which also covers both parts being fixed, so the
                    // second part moves.
                    Vector3d axisx = plane1.XAxis;
                    axisx.Unitize();
                    lineRotation = new Line(centerBox1 - axisx * 20000, centerBox1 + axisx * 20000);

                    var mechanismId = ref2.Attributes.GetUserString("NMmechanismaId");
                    mechanism = csPistonHandler.GetObjectsByMechanismId(mechanismId);
                    connectedObjects = csPistonHandler.GetConnectedObjects(mechanism, ref2);

                    val = ref2.Attributes.GetUserString("RotationCenter");

                    primary = ref2;
                    secondary = ref1;

                }
                // The pair and the centres are taken again from the fixed part's mechanism.
                connectedPrimary = connectedObjects.Value.Item1;
                connectedSecondary = connectedObjects.Value.Item2;
                primaryCenter = csPistonHandler.ParseRotationCenter(connectedPrimary.Attributes.GetUserString("RotationCenter"));
                secondaryCenter = csPistonHandler.ParseRotationCenter(connectedSecondary.Attributes.GetUserString("RotationCenter"));
                valCenter = csPistonHandler.ParseRotationCenter(val);
                // ref2's value is used unless it is -1, in which case ref1's is used; for example,
                // primaryfix 4 and secondaryfix -1 give 4.
                shortestsolution = secondaryfix != -1 ? secondaryfix : primaryfix;
                // Passing true clamps the projection to the segment.
                Point3d closestOnRotation = lineRotation.ClosestPoint(primaryCenter, true);
                var transform = csPistonHandler.GetCorrectRotationTransform(closestOnRotation, secondaryCenter, primaryCenter, rotationPlane, lineRotation);

                // Point3d is a struct, so this is a copy: transforming it leaves primaryCenter at
                // the old position, and move becomes the displacement of the link's pin.
                var newGlobalCenter2 = primaryCenter;

                newGlobalCenter2.Transform(transform);

                Vector3d move = newGlobalCenter2 - primaryCenter;
                var translation = Transform.Translation(move);


                // The plane through the moved pin has the rotation plane's Y axis as its normal,
                // which is also the axis used for both turns below.
                var pp = new Plane(newGlobalCenter2, rotationPlane.YAxis);
                // Example: pins at (0,0,0) and (30,40,0) give a radius of 50.
                var dis = primaryCenter.DistanceTo(valCenter);


                // The circle, in the plane of motion, has the link's length from its pin to the
                // part's pin as its radius; where it crosses the rotation line, the link keeps its
                // length.
                var circlelocation = new Circle(pp, newGlobalCenter2, dis);

                var limitedline = new LineCurve(lineRotation);
                var nurbsCircle = circlelocation.ToNurbsCurve();
                // 0.001 is used as both the intersection and the overlap tolerance.
                var intersect = Intersection.CurveCurve(nurbsCircle, limitedline, 0.001, 0.001);
                Point3d myintersection = Point3d.Unset;
                // The crossings, or the touching point of a tangent circle, are used; without any,
                // myintersection stays Unset and the command stops before it is used.
                if (intersect.Count() > 0)
                {
                    // Only PointA, the point on the circle, is kept from each event.
                    var validpoints = intersect.Where(i => i.PointA.IsValid).Select(i => i.PointA).ToList();

                    if (validpoints.Count > 0)
                    {
                        // Prendre le plus proche du centre de rotation
                        Point3d referencePoint;
                        // The fixed part's box centre, which is the midpoint of the rotation line,
                        // decides: with it at the origin, crossings at (10,0,0) and (70,0,0) give
                        // (10,0,0).
                        if (string.IsNullOrEmpty(fixation1))
                            referencePoint = centerBox2;
                        else
                            referencePoint = centerBox1;

                        myintersection = validpoints
                            .OrderBy(pt => pt.DistanceTo(referencePoint))
                            .First();

                    }
                }
                if (!myintersection.IsValid)
                {
                    RhinoApp.WriteLine("The part cannot reach the rotation line. Tangency cannot be created.");
                    return Result.Failure;
                }
                // The parts are moved only once the crossing is known, so a refusal leaves them in place.
                RhinoDoc.ActiveDoc.Objects.Transform(connectedSecondary.Id, transform, true);
                // The link is only shifted here, by the same move its pin made, so it keeps its
                // orientation until transform2 turns it.
                RhinoDoc.ActiveDoc.Objects.Transform(connectedPrimary.Id, translation, true);
                // The objects are fetched again by id so that the box centres read next come from
                // the moved geometry.
                var currentConnectedPrimary = Rhino.RhinoDoc.ActiveDoc.Objects.FindId(connectedPrimary.Id);
                var currentSecondary = Rhino.RhinoDoc.ActiveDoc.Objects.FindId(secondary.Id);

                // Turns the link about its new pin, around the motion-plane normal, using the
                // crossing and the link's current box centre.
                var transform2 = csPistonHandler.GetClosestRotationTransform(newGlobalCenter2, myintersection, currentConnectedPrimary.Geometry.GetBoundingBox(true).Center, rotationPlane.YAxis);

                RhinoDoc.ActiveDoc.Objects.Transform(connectedPrimary.Id, transform2, true);

                // Moves the part so its old rotation centre lands on the crossing: from (5,0,0) to
                // a crossing at (12,3,0) is a shift of (7,3,0).
                var transform3 = Transform.Translation(myintersection - valCenter);
                RhinoDoc.ActiveDoc.Objects.Transform(primary.Id, transform3, true);

                var currentPrimary = Rhino.RhinoDoc.ActiveDoc.Objects.FindId(primary.Id);

                // The part is then turned about the crossing, using the fixed part's box centre
                // and its own current box centre.
                var transform4 = csPistonHandler.GetClosestRotationTransform(myintersection, currentSecondary.Geometry.GetBoundingBox(true).Center, currentPrimary.Geometry.GetBoundingBox(true).Center, rotationPlane.YAxis);

                RhinoDoc.ActiveDoc.Objects.Transform(currentPrimary.Id, transform4, true);

                // Invariant formatting keeps '.' as the decimal mark, so the comma separators stay
                // unambiguous, as in "12,3,0".
                currentPrimary.Attributes.SetUserString("RotationCenter", FormattableString.Invariant($"{myintersection.X},{myintersection.Y},{myintersection.Z}"));
                currentConnectedPrimary.Attributes.SetUserString("RotationCenter", FormattableString.Invariant($"{newGlobalCenter2.X},{newGlobalCenter2.Y},{newGlobalCenter2.Z}"));

                // The attribute changes reach the document only through ModifyAttributes.
                RhinoDoc.ActiveDoc.Objects.ModifyAttributes(currentConnectedPrimary, currentConnectedPrimary.Attributes, true);
                RhinoDoc.ActiveDoc.Objects.ModifyAttributes(currentPrimary, currentPrimary.Attributes, true);

            }

            csConnections.lastBreps.Clear();

            // Refresh layout
            RhinoDoc.ActiveDoc.Views.Redraw();


            // The record takes the number read at the start and the plane built from the second
            // part.
            var tang = new csTangency("Tangency", Internalnumber, rotationPlane, shortestsolution);
            csConnections.Tangencies.Add(tang);
            csConnections.TangencyNumber++;

            panel.AddToView();
            return Result.Success;
        }
    }
}
