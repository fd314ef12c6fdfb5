using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using DorriLin.Objects;
using DorriLin.Logic.Handlers;
using System.Windows.Forms;
using QLicense.Windows.Controls;
using Rhino.Input;
using Rhino.Commands;
using Eto.Forms;
using Control = System.Windows.Forms.Control;
using Rhino.Input.Custom;
using System.Drawing;

namespace DorriLin.Logic.Conduit
{
    /// <summary>
    /// Holds the brep list to draw plus the last drawn breps and their ids, with a half-transparent
    /// purple material.
    /// </summary>
    public class ConduitData
    {
        private List<Brep> _brepList; 
        private List<Brep> _lastBrepList;
        private List<Guid> _lastBrepIds;
        private DisplayMaterial _material = new DisplayMaterial(Color.FromArgb(128, 152, 77, 158), 0.5);

        public ConduitData(List<Brep> brepList)
        {
            _brepList = brepList;
            _lastBrepList = new List<Brep>();
            _lastBrepIds = new List<Guid>();
        }
    }

    internal class MechanismBrepConduit : DisplayConduit
    {
        /// <summary>
        /// Stores previously processed object IDs.
        /// </summary>
        HashSet<Guid> groupObjectIds = new HashSet<Guid>();

        /// <summary>
        /// Keeps track of the last selected object ID to avoid redundant processing.
        /// </summary>
        Guid lastProcessedId = Guid.Empty;

        /// <summary>
        /// Initializes a new instance of the MechanismBrepConduit class.
        /// </summary>
        public MechanismBrepConduit()
        {
        }

        /// <summary>
        /// Stores the latest recalculated rotation angle for transformations.
        /// </summary>
        internal static double previousAngle = 0;

        /// <summary>
        /// Holds the transformation plane used for rotating objects around a specific axis.
        /// </summary>
        internal static Plane RotatePlane;
        
        /// <summary>
        /// Stores the current recalculated center point for transformations.
        /// </summary>
        internal static Point3d currentCenter = Point3d.Unset;
        
        /// <summary>
        /// Stores the GUID of the MechanismPanel.
        /// </summary>
        internal static Guid PanelId = ucMain.PanelId;

        /// <summary>
        /// Locked rotation angle; NaN when no angle is locked.
        /// </summary>
        internal static double _lockedAngle = double.NaN;

        /// <summary>
        /// User control panel for settings and controls.
        /// </summary>
        internal static ucMain mainPanel;

        /// <summary>
        /// When true, the selected object and every member of its groups are hidden while drawing.
        /// </summary>
        public static bool hideObject = true;

        /// <summary>
        /// Prevents objects from rendering when hideObject is true.
        /// </summary>
        protected override void PreDrawObject(DrawObjectEventArgs e)
        {
            // The delete handler is detached during drawing and reattached at the end, also on the
            // early return for a null object.
            RhinoDoc.DeleteRhinoObject -= csEventHandler.DeleteRhinoObject;

            if (e.RhinoObject == null)
            {
                base.PreDrawObject(e);
                RhinoDoc.DeleteRhinoObject += csEventHandler.DeleteRhinoObject;
                return;
            }

            // Ensure selection id is accounted for an no stale ids are remaining 
            if (csFlags.selectObjectId == Guid.Empty)
            {
                groupObjectIds.Clear();
                lastProcessedId = Guid.Empty;
            }
            // The group set is rebuilt only when the selection changes, not on every object drawn
            // in a frame.
            if (csFlags.selectObjectId != Guid.Empty && csFlags.selectObjectId != lastProcessedId)
            {
                groupObjectIds.Clear();
                var selectedObject = RhinoDoc.ActiveDoc.Objects.Find(csFlags.selectObjectId);

                if (selectedObject != null && selectedObject.Attributes.GroupCount > 0) // Check the group id value
                {
                    int[] groupIds = selectedObject.Attributes.GetGroupList();

                    foreach (int groupId in groupIds)
                    {
                        var groupMembers = RhinoDoc.ActiveDoc.Groups.GroupMembers(groupId);

                        foreach (var member in groupMembers)
                        {
                            groupObjectIds.Add(member.Id);
                        }
                    }
                }
                // The selected object is added even when it belongs to no group, so it can be
                // hidden on its own.
                groupObjectIds.Add(csFlags.selectObjectId);
                lastProcessedId = csFlags.selectObjectId;
            }

            if (groupObjectIds.Contains(e.RhinoObject.Id))
            {
                // Only members of the selection's groups follow hideObject; every other object is
                // always drawn.
                e.DrawObject = !hideObject;
            }
            else
            {
                e.DrawObject = true;
            }
            base.PreDrawObject(e);
            RhinoDoc.DeleteRhinoObject += csEventHandler.DeleteRhinoObject;

        }

        /// <summary>
        /// Draws the foreground elements and manages object transformations.
        /// </summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
            // Detached while drawing; each early return below reattaches it, as the end does.
            RhinoDoc.DeleteRhinoObject -= csEventHandler.DeleteRhinoObject;

            base.DrawForeground(e);

            if (e.RhinoDoc == null)
            {
                RhinoDoc.DeleteRhinoObject += csEventHandler.DeleteRhinoObject;
                return;
            }

            csFlags.pistonDeleteFlag = true;
            csFlags.selectedobject = GetFirstSelectedObject(e.RhinoDoc);
            if (csFlags.selectedobject == null)
                {
                    // With nothing selected the collected ids are emptied, so a later
                    // lastTransform does nothing.
                    csConnections.collectedObjectIds.Clear();
                    RhinoDoc.DeleteRhinoObject += csEventHandler.DeleteRhinoObject;
                    return;
                }
            
            var concentricityIds = csConcentricityAnalyzerHandler.GetConcentricityValues(e.RhinoDoc.Objects.GetSelectedObjects(false, false).ToList());
            if (concentricityIds.Count == 0)
            {
                RhinoDoc.DeleteRhinoObject += csEventHandler.DeleteRhinoObject;
                return;
            }

            try
            {
                // safeguard: if Concentricities has nulls or the lookup fails, avoid null refs
                csConcentricity primaryConc = csConnections.Concentricities
                    .Where((c, idx) => concentricityIds.Contains(idx))
                    .FirstOrDefault(c => c != null && c.FixationNode != null);

                if (primaryConc == null)
                {
                    primaryConc = csConnections.Concentricities[concentricityIds[0]];
                }

                csConcentricityAnalyzerHandler.PrepareConcentricity(
                    csFlags.selectedobject,
                    primaryConc,
                    out Point3d intersectionPoint,
                    out Vector3d rotationAxis,
                    out Plane rotatePlane);

                (Line NegativeLine, Line PositiveLine) = CreateAxisLines(rotatePlane);

                // The "root" string is the starting argument of the recursive search, and its
                // result also chooses which objects are collected.
                string result = csConcentricityAnalyzerHandler.findFixationPath(primaryConc, "root");

                if (result == "Fixation not found")
                {
                   csFlags.fixationNotFoundFlag = true;
                }

                csObjectCollectorHandler.UpdateCollectedObjectIds(result, primaryConc, csFlags.selectedobject);
                csDisplayHandler.DisplayObjects(e.Display, csFlags.selectedobject, csFlags.circleFlag, NegativeLine, PositiveLine, rotationAxis, intersectionPoint);
            }
            catch (System.ArgumentOutOfRangeException)
            {
            }
            RhinoDoc.DeleteRhinoObject += csEventHandler.DeleteRhinoObject;
        }

        /// <summary>
        /// Gets the first selected object in the Rhino document.
        /// </summary>
        private static RhinoObject GetFirstSelectedObject(RhinoDoc doc)
        {
            return doc.Objects.GetSelectedObjects(false, false).FirstOrDefault();
        }

        /// <summary>
        /// Creates axis lines based on the provided rotation plane.
        /// </summary>
        private (Line NegativeLine, Line PositiveLine) CreateAxisLines(Plane rotatePlane)
        {
            // Axis Line sets = Negative Y axis and Positive Y axis
            Point3d axisOrigin = rotatePlane.Origin;
            // Each half of the axis is 10000 units long along the plane's Y axis, so the drawn
            // axis spans 20000 units through the origin.
            Line NegativeLine = new Line(axisOrigin, -rotatePlane.YAxis, 10000.0);
            Line PositiveLine = new Line(axisOrigin, rotatePlane.YAxis, 10000.0);
            return (NegativeLine, PositiveLine);
        }

        /// <summary>
        /// Restores geometry and applies highlight transformations.
        /// </summary>
        internal static void lastTransform()
        {
            // Return if no objects are in the stored collection
            if (!csConnections.collectedObjectIds.Any()) return;
            
            // Grab the slave ID if it is linked
            var pistonFlag = csFlags.selectedobject.Attributes.GetUserString("piston");
            // Piston objects are matched by this mechanism id to find the objects whose rotation
            // centres need updating.
            var NMmechanismaId = csFlags.selectedobject.Attributes.GetUserString("NMmechanismaId");

            // If flag is set then proceed with calling mech id objects instead to update their rotation center
            if (!string.IsNullOrEmpty(pistonFlag) && pistonFlag.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                List<Guid> idList = csPistonHandler.GetObjectsByMechanismId(NMmechanismaId)
                                                 .Select(obj => obj.Id)
                                                 .ToList();

                // Process each collected object
                ApplyHighlightAndTransform(idList);
            } else
            // Process geometry restoration for actual mechanism
                if (csFlags.circleFlag)
                {
                    // Restore original geometry
                    RestoreOriginalGeometry(csConnections.lastBreps, csConnections.lastCurves);
                    
                    // Update rotation centers
                    UpdateRotationCenters(csConnections.Concentricities);
                }

                else
                {
                    // Process each collected object
                    ApplyHighlightAndTransform();
                }

            // Force graphics update
            RhinoDoc.ActiveDoc.Views.Redraw();
        }


        private static void RestoreOriginalGeometry(Dictionary<Guid, Brep> breps, Dictionary<Guid, Curve> curves)
        {
            // Restore brep geometry
            foreach (var brepEntry in breps)
            {
                // Null or invalid cached geometry is skipped, so the document object keeps its
                // current shape.
                if (brepEntry.Value != null && brepEntry.Value.IsValid)
                    RhinoDoc.ActiveDoc.Objects.Replace(brepEntry.Key, brepEntry.Value);
            }

            // Restore curve geometry
            foreach (var curveEntry in curves)
            {
                if (curveEntry.Value != null && curveEntry.Value.IsValid)
                    RhinoDoc.ActiveDoc.Objects.Replace(curveEntry.Key, curveEntry.Value);
            }
        }

        /// <summary>
        /// Fills the brep cache for every concentricity object, then follows chains where one
        /// concentricity's second object is another's first and sets each link's rotation centre.
        /// </summary>
        internal static void UpdateRotationCenters(IEnumerable<csConcentricity> concentricities)
        {
            if (concentricities == null) return;

            if (csConnections.lastBreps == null)
                csConnections.lastBreps = new Dictionary<Guid, Brep>();

            foreach (var concentricity in concentricities)
            {
                if (concentricity == null) continue;

                // Objects already cached are kept, so the cache keeps the first geometry seen and
                // is not refreshed with moved geometry.
                if (!csConnections.lastBreps.ContainsKey(concentricity.firstObjectGuid))
                {
                    var nb = CreateBrepFromObject(concentricity.firstObjectGuid);
                    if (nb != null) csConnections.lastBreps[concentricity.firstObjectGuid] = nb;
                }
                if (!csConnections.lastBreps.ContainsKey(concentricity.secondObjectGuid))
                {
                    var nb = CreateBrepFromObject(concentricity.secondObjectGuid);
                    if (nb != null) csConnections.lastBreps[concentricity.secondObjectGuid] = nb;
                }
            }

            var linkedConcentricities = concentricities
                .Where(c => c != null)
                .OrderBy(c => c.id)
                .ToList();

            foreach (var initial in linkedConcentricities)
            {
                // Starting from each concentricity, the walk moves toward the concentricity whose
                // second object is the current first object.
                Guid currentGuid = initial.firstObjectGuid;

                // If the links form a cycle, the walk ends when it reaches a joint it has already
                // visited.
                var walked = new HashSet<Guid>();
                while (true)
                {
                    var nextConcentricity = linkedConcentricities
                        .FirstOrDefault(c => c.secondObjectGuid == currentGuid);
                    if (nextConcentricity == null || !walked.Add(nextConcentricity.Id)) break;

                    if (!csConnections.lastBreps.TryGetValue(nextConcentricity.firstObjectGuid, out Brep firstBrep) || firstBrep == null) break;
                    if (!csConnections.lastBreps.TryGetValue(nextConcentricity.secondObjectGuid, out Brep secondBrep) || secondBrep == null) break;

                    var circles1 = GetCirclesFromBrep(firstBrep);
                    var circles2 = GetCirclesFromBrep(secondBrep);

                    // The rotation centre is the average taken over circle edges of both breps,
                    // with 2 passed as the last argument.
                    Point3d center = csConcentricityAnalyzerHandler.GetAverageRotationCenter(circles1, circles2, 2);
                    nextConcentricity.RotationCenterPoint = center;

                    currentGuid = nextConcentricity.firstObjectGuid;
                }
            }
        }

        private static Brep CreateBrepFromObject(Guid objectGuid)
        {
            var rhinoObj = RhinoDoc.ActiveDoc.Objects.Find(objectGuid);
            if (rhinoObj == null) return null;
            var geom = rhinoObj.Geometry;
            if (geom is Brep brep) return brep;
            if (geom is Surface surf) return Brep.CreateFromSurface(surf);
            // A closed planar curve becomes its first planar brep; any other geometry type gives
            // null and is left out of the cache.
            if (geom is Curve curve) return Brep.CreatePlanarBreps(curve)?.FirstOrDefault();
            return null;
        }

        private static void ApplyHighlightAndTransform(List<Guid> objectIds)
        {
            var relevantConcentricities = new List<csConcentricity>();

            // We need to include all concentricty objects that are linked to objects that move.
            foreach (Guid objectId in objectIds)
            {
                var foundConcentricities = csConcentricityAnalyzerHandler.FindConcentricitiesByObjectGuid(objectId);
                foreach (var con in foundConcentricities)
                {
                    // Concentricities shared by several moving objects are added once, matched by
                    // id.
                    if (!relevantConcentricities.Any(c => c.id == con.id))
                        relevantConcentricities.Add(con);
                }

                // first, restore cached transforms / original geometry (if cached)
                if (csConnections.lastBreps.ContainsKey(objectId))
                {
                    if (csConnections.lastBreps.TryGetValue(objectId, out var brepVal) && brepVal != null)
                        RhinoDoc.ActiveDoc.Objects.Replace(objectId, brepVal);
                }
                if (csConnections.lastCurves.ContainsKey(objectId))
                {
                    var curveVal = csConnections.lastCurves[objectId];
                    if (curveVal != null && curveVal.IsValid)
                        RhinoDoc.ActiveDoc.Objects.Replace(objectId, curveVal);
                }
            }

            // to be safe sort processing order by concentricity.id ASC
            relevantConcentricities = relevantConcentricities.OrderBy(c => c.id).ToList();

            // Now run the recalculation logic with the snapshot of relevantConcentricities
            foreach (var concentricity in relevantConcentricities)
            {
                var processed = new HashSet<Guid>();
                Guid currentGuid = concentricity.firstObjectGuid;

                while (true)
                {
                    // The walk ends once both objects have been visited, so each concentricity
                    // loops at most twice.
                    if (processed.Contains(concentricity.firstObjectGuid) && processed.Contains(concentricity.secondObjectGuid))
                        break;

                    processed.Add(currentGuid);

                    if (!csConnections.lastBreps.TryGetValue(concentricity.firstObjectGuid, out Brep firstBrep) || firstBrep == null)
                        break;

                    if (!csConnections.lastBreps.TryGetValue(concentricity.secondObjectGuid, out Brep secondBrep) || secondBrep == null)
                        break;

                    // The centre is the middle of the bounding box of the stored face on the
                    // second object; a FaceIndex outside the face list throws.
                    concentricity.RotationCenterPoint = secondBrep.Faces[concentricity.FaceIndex].GetBoundingBox(true).Center;
                    currentGuid = currentGuid == concentricity.firstObjectGuid ? concentricity.secondObjectGuid : concentricity.firstObjectGuid;

                    var primaryObject = RhinoDoc.ActiveDoc.Objects.Find(concentricity.firstObjectGuid);
                    if (primaryObject != null)
                    {
                        // The centre is stored as "X,Y,Z" on the first object in the invariant
                        // culture, the form ParseRotationCenter reads.
                        primaryObject.Attributes.SetUserString("RotationCenter",
                            FormattableString.Invariant($"{concentricity.RotationCenterPoint.X},{concentricity.RotationCenterPoint.Y},{concentricity.RotationCenterPoint.Z}"));
                        primaryObject.CommitChanges();
                    }
                }
            }
        }

        private static void ApplyHighlightAndTransform()
        {
            var relevantConcentricities = new List<csConcentricity>();

            // We need to include all concentricty objects that are linked to objects that move.
            foreach (Guid objectId in csConnections.collectedObjectIds)
            {
                var foundConcentricities = csConcentricityAnalyzerHandler.FindConcentricitiesByObjectGuid(objectId);
                foreach (var con in foundConcentricities)
                {
                    if (!relevantConcentricities.Any(c => c.id == con.id))
                        relevantConcentricities.Add(con);
                }

                // first, restore cached transforms / original geometry (if cached)
                if (csConnections.lastBreps.ContainsKey(objectId))
                {
                    if (csConnections.lastBreps.TryGetValue(objectId, out var brepVal) && brepVal != null)
                        RhinoDoc.ActiveDoc.Objects.Replace(objectId, brepVal);
                }
                if (csConnections.lastCurves.ContainsKey(objectId))
                {
                    var curveVal = csConnections.lastCurves[objectId];
                    if (curveVal != null && curveVal.IsValid)
                        RhinoDoc.ActiveDoc.Objects.Replace(objectId, curveVal);
                }
            }

            // to be safe sort processing order by concentricity.id ASC
            relevantConcentricities = relevantConcentricities.OrderBy(c => c.id).ToList();

            // Now run the recalculation logic with the snapshot of relevantConcentricities
            foreach (var concentricity in relevantConcentricities)
            {
                var processed = new HashSet<Guid>();
                Guid currentGuid = concentricity.firstObjectGuid;

                while (true)
                {
                    if (processed.Contains(concentricity.firstObjectGuid) && processed.Contains(concentricity.secondObjectGuid))
                        break;

                    processed.Add(currentGuid);

                    if (!csConnections.lastBreps.TryGetValue(concentricity.firstObjectGuid, out Brep firstBrep) || firstBrep == null)
                        break;

                    if (!csConnections.lastBreps.TryGetValue(concentricity.secondObjectGuid, out Brep secondBrep) || secondBrep == null)
                        break;

                    // Same centre rule as the overload that takes ids: the middle of the stored
                    // face's bounding box on the second object.
                    concentricity.RotationCenterPoint = secondBrep.Faces[concentricity.FaceIndex].GetBoundingBox(true).Center;
                    currentGuid = currentGuid == concentricity.firstObjectGuid ? concentricity.secondObjectGuid : concentricity.firstObjectGuid;

                    var primaryObject = RhinoDoc.ActiveDoc.Objects.Find(concentricity.firstObjectGuid);
                    if (primaryObject != null)
                    {
                        primaryObject.Attributes.SetUserString("RotationCenter",
                            FormattableString.Invariant($"{concentricity.RotationCenterPoint.X},{concentricity.RotationCenterPoint.Y},{concentricity.RotationCenterPoint.Z}"));
                        primaryObject.CommitChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Collects every brep edge that is exactly a circle; a null brep gives an empty list.
        /// </summary>
        internal static List<Circle> GetCirclesFromBrep(Brep brep)
        {
            var circles = new List<Circle>();
            if (brep == null) return circles;

            foreach (var edge in brep.Edges)
            {
                using (var crv = edge.DuplicateCurve())
                {
                    if (crv != null && crv.TryGetCircle(out Circle circle))
                    {
                        circles.Add(circle);
                    }
                }
            }
            return circles;
        }

        /// <summary>
        /// Puts the old object's geometry back as a new object and deletes the replacement, then
        /// points fixations and concentricities at the new id.
        /// </summary>
        internal static void RestoreFixation(RhinoObject oldObj, RhinoObject newObj)
        {
            // Set before the delete so the delete handler treats it as a restore.
            csFlags.loadPositionDeleteFlag = true;
            // Re-add original geometry as a new object
            var tmpId = RhinoDoc.ActiveDoc.Objects.Add(oldObj.Geometry);

            RhinoDoc.ActiveDoc.Objects.Delete(newObj.Id, true);

            var added = RhinoDoc.ActiveDoc.Objects.Find(tmpId);
            var attr = oldObj.Attributes.Duplicate();
            added.Attributes = attr;
            // Copy user strings explicitly from old attributes to be safe
            foreach (var key in attr.GetUserStrings())
                added.Attributes.SetUserString(key.ToString(), attr.GetUserString(key.ToString()));
            RhinoDoc.ActiveDoc.Objects.ModifyAttributes(added, attr, true);

            // Update references to old GUIDs
            foreach (var fix in csConnections.Fixations)
                if (fix.guid == oldObj.Id) { fix.guid = tmpId; break; }

            foreach (var conc in csConnections.Concentricities)
            {
                if (conc.firstObjectGuid == oldObj.Id) conc.firstObjectGuid = tmpId;
                if (conc.secondObjectGuid == oldObj.Id) conc.secondObjectGuid = tmpId;
            }
        }
    }
}
