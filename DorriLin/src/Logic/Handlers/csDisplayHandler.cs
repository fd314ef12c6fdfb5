/*
 * Draws live previews of linked mechanism parts while one object is being dragged in Rhino,
 * drawing transformed duplicates into a DisplayPipeline. DisplayObjects turns the drag transform
 * into a signed rotation angle about a given axis. It then hands that angle to one of three
 * previews: a piston preview, a four-joint linkage preview, or a plain rotation of every collected
 * object. Each preview records the breps it draws in csConnections.lastBreps, keyed by object id,
 * and Display also fills lastCurves. When a pose cannot be solved, the previous pose is drawn
 * again from that cache. csFlags.atLimit carries a limit found in circleDisplay into the next
 * frame.
 */
using DorriLin.Objects;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorriLin.Logic.Handlers
{
    /// <summary>
    /// Holds only static methods; everything that survives between frames lives in csFlags and
    /// csConnections.
    /// </summary>
    internal class csDisplayHandler
    {
        /// <summary>
        /// Runs once per drag frame and draws nothing when the object has no dynamic transform. The
        /// angle is measured at PivotPoint between the vectors to the box center before and after
        /// the drag. Its sign is then found by a trial rotation. The matrix passed to Display turns
        /// about RotatePoint, so PivotPoint is used only to measure the angle.
        /// </summary>
        internal static void DisplayObjects(DisplayPipeline display,
                                           RhinoObject selectedobject,
                                           bool isCircle,
                                           Line normalLine,
                                           Line negativeNormalLine,
                                           Vector3d RotateAxis,
                                           Point3d RotatePoint)
        {
            // GetDynamicTransform yields false when no drag transform is active for the object, so
            // this preview only runs mid-drag.
            if (!selectedobject.GetDynamicTransform(out Transform DynamicTransform))
                return;

            csFlags.selectObjectId = selectedobject.Id;

            // 1. Rotation angle
            Point3d BBoxCenter = selectedobject.Geometry.GetBoundingBox(true).Center;
            // Multiplying the transform by the point gives where the drag has carried the box
            // center.
            Point3d BBoxCenterTransformed = DynamicTransform * BBoxCenter;

            // With true, ClosestPoint is clamped to the segment, so each result lies between that
            // line's two ends.
            Point3d ClosestPointOnLine = normalLine.ClosestPoint(BBoxCenter, true);
            Point3d ClosestPointOnLine2 = negativeNormalLine.ClosestPoint(BBoxCenter, true);

            // Of the two clamped points, the one farther from RotatePoint becomes the pivot; on a
            // tie the point on negativeNormalLine is used.
            Point3d PivotPoint = RotatePoint.DistanceTo(ClosestPointOnLine) > RotatePoint.DistanceTo(ClosestPointOnLine2) ? ClosestPointOnLine : ClosestPointOnLine2;

            Vector3d BBCenterToClosest = PivotPoint - BBoxCenter;
            Vector3d BBCenterTransformedToClosest = PivotPoint - BBoxCenterTransformed;

            // VectorAngle is unsigned, between 0 and π, so the direction of the turn is still
            // unknown here.
            double RotationAngle = Vector3d.VectorAngle(BBCenterToClosest, BBCenterTransformedToClosest);
            Transform RotationTransformMove = Transform.Rotation(RotationAngle, RotateAxis, PivotPoint);
            Transform RotationTransformMove2 = Transform.Rotation(-RotationAngle, RotateAxis, PivotPoint);

            Point3d pointA = BBoxCenter;
            Point3d pointB = BBoxCenter;

            pointA.Transform(RotationTransformMove);
            pointB.Transform(RotationTransformMove2);

            // Example: with the pivot at the origin, axis Z, the center at (10,0,0) and the
            // dragged center at (0,10,0), the angle is π/2. Rotating by +π/2 gives (0,10,0) and by
            // −π/2 gives (0,−10,0). The positive point matches, so the sign stays positive. On a
            // tie it also stays positive.
            if (pointB.DistanceTo(BBoxCenterTransformed) < pointA.DistanceTo(BBoxCenterTransformed))
            {
                RotationAngle = -RotationAngle;
            }

            // Built about RotatePoint with the signed angle; only the plain Display path uses this
            // matrix.
            Transform rotationMatrix = Transform.Rotation(RotationAngle, RotateAxis, RotatePoint);

            // 2. Display preview
            string isPiston = csFlags.selectedobject.Attributes.GetUserString("piston");
            // The piston flag and mechanism id are read from csFlags.selectedobject, not from the
            // selectedobject parameter. Only the text "true", in any letter case, selects the
            // piston preview.
            if (!String.IsNullOrEmpty(isPiston) && isPiston.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                string selectedMechanismId = csFlags.selectedobject.Attributes.GetUserString("NMmechanismaId");
                pistonPlay(display, selectedMechanismId, RotationAngle);
            }
            else if (isCircle)
            {
                // The circle preview gets the raw drag transform and the dragged center as well,
                // because it derives its own swing angle from them.
                circleDisplay(display, RotationAngle, DynamicTransform, BBoxCenterTransformed);
            }
            else
            {
                // Every other object turns all collected objects rigidly by the one matrix.
                Display(display, rotationMatrix);
            }
        }


        /// <summary>
        /// Rebuilds both caches from scratch on each call. Geometry that is neither a Brep nor a
        /// Curve is neither drawn nor cached. A null transform draws the copies where they are. An
        /// id that occurs twice in collectedObjectIds is drawn twice but cached once, since only
        /// the first copy is kept.
        /// </summary>
        internal static void Display(DisplayPipeline display, Transform? transform)
        {
            csConnections.lastBreps.Clear();
            csConnections.lastCurves.Clear();
            foreach (Guid id in csConnections.collectedObjectIds)
            {
                var rhobj = new ObjRef(id).Object();
                // The geometry is duplicated, so transforming it below leaves the document object
                // in place.
                var geom = rhobj.DuplicateGeometry();

                Brep brep = geom as Brep;
                if (brep != null)
                {
                    var dupBrep = brep.DuplicateBrep();
                    if (transform.HasValue) dupBrep.Transform(transform.Value);

                    if (!csConnections.lastBreps.ContainsKey(id))
                        csConnections.lastBreps.Add(id, dupBrep);

                    // Breps are shaded with csFlags.material.
                    display.DrawBrepShaded(dupBrep, csFlags.material);
                }
                else
                {
                    Curve curve = geom as Curve;
                    if (curve != null)
                    {
                        var dupCrv = curve.DuplicateCurve();
                        if (transform.HasValue) dupCrv.Transform(transform.Value);

                        if (!csConnections.lastCurves.ContainsKey(id))
                            csConnections.lastCurves.Add(id, dupCrv);

                        // Curves are drawn with that material's diffuse color.
                        display.DrawCurve(dupCrv, csFlags.material.Diffuse);
                    }
                }
            }
        }


        /// <summary>
        /// Previews a four-joint linkage. Two moving parts hang on the object that both
        /// concentricities share, which is never moved here. They are joined by the connector that
        /// both tangencies share. One moving part is the driver, swung by the drag; the other
        /// follows so that the connector keeps its span; the connector is then placed between them.
        /// Nothing is drawn unless two concentricities with a fixation node exist. The angle
        /// argument is replaced with a value computed below. CurrPos is a struct copy, so shifting
        /// it never reaches the caller.
        /// </summary>
        internal static void circleDisplay(DisplayPipeline display, 
                                                double angle, 
                                                Transform DynamicTransform, 
                                                Point3d CurrPos)
        {
            // Snapshot of the visited connections; both Take(2) calls keep the first two of each
            // kind in this order.
            var mechanismVisited = csConnections.visited.ToList();

            var concentricities = mechanismVisited
                .Where(c => c.FixationNode != null)
                .Take(2)
                .ToList();

            var tangencies = mechanismVisited
                .Where(c => c.FixationNode == null)
                .Take(2)
                .ToList();

            var allTangencyGuids = tangencies
                .SelectMany(c => new[] { c.firstObjectGuid, c.secondObjectGuid });

            // The id listed by both tangencies is the connector that links the two moving parts.
            Guid commonGuid = allTangencyGuids
                .GroupBy(g => g)
                .Where(g => g.Count() == 2)
                .Select(g => g.Key)
                .FirstOrDefault();

            if (concentricities.Count == 2)
            {
                csConcentricity cn1 = concentricities[0];
                csConcentricity cn2 = concentricities[1];

                var concentricitiesGuids = new List<Guid> { cn1.firstObjectGuid, cn1.secondObjectGuid, cn2.firstObjectGuid, cn2.secondObjectGuid };
                // The id that both concentricities list is the part they both hang on; the ids
                // that remain, without repeats, are the moving parts.
                Guid fixationGuid = concentricitiesGuids
                    .GroupBy(g => g)
                    .Where(g => g.Count() == 2)
                    .Select(g => g.Key)
                    .FirstOrDefault();
                var movingGuids = concentricitiesGuids.Where(g => g != fixationGuid).Distinct().ToList();

                var rhinoObjects = new List<RhinoObject>();
                foreach (var guid in movingGuids)
                {
                    var obj = RhinoDoc.ActiveDoc.Objects.Find(guid);
                    if (obj == null) continue;
                    rhinoObjects.Add(obj);
                }
                // Ordering by ModelSerialNumber fixes which moving part is movingObject1 whatever
                // order the connection data has, so the choice stays the same from frame to frame.
                rhinoObjects = rhinoObjects.OrderBy(r => r.ModelSerialNumber).ToList();

                var tangencyObject = RhinoDoc.ActiveDoc.Objects.Find(commonGuid);
                // Two moving objects must be found in the document for these two indexes.
                var movingObject1 = rhinoObjects[0];
                var movingObject2 = rhinoObjects[1];

                // Each concentricity's RotationCenterPoint serves below as the hinge its moving
                // part turns about.
                var offsetRotationCenter1 = cn1.RotationCenterPoint;
                var offsetRotationCenter2 = cn2.RotationCenterPoint;

                GeometryBase geometry = tangencyObject.Geometry;
                List<Circle> circlesData = new List<Circle>();

                // Only a Brep connector yields circular edges; other geometry leaves circlesData
                // empty.
                Brep brep = geometry as Brep;
                if (brep != null)
                {
                    foreach (BrepEdge edge in brep.Edges)
                    {
                        Curve crv = edge.DuplicateCurve();
                        if (crv == null) continue;

                        Circle circle;
                        if (crv.TryGetCircle(out circle))
                        {
                            circlesData.Add(circle);
                        }
                    }
                }

                // A circle's bounding box is symmetric about it, so the box center is the circle's
                // center.
                List<Point3d> circleCenters = circlesData.Select(c => c.BoundingBox.Center).ToList();

                // minI and minJ end up as the closest pair of circular edge centers. With centers
                // (0,0,0), (0,0,2), (10,0,0) and (10,0,2), the pair is 0 and 1, at distance 2.
                double minDistance = double.MaxValue;
                int minI = -1, minJ = -1;

                for (int i = 0; i < circleCenters.Count; i++)
                {
                    for (int j = i + 1; j < circleCenters.Count; j++)
                    {
                        double distance = circleCenters[i].DistanceTo(circleCenters[j]);
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            minI = i;
                            minJ = j;
                        }
                    }
                }

                // Midpoint of the closest pair; with the centers in the comment above, (0,0,0) and
                // (0,0,2) give (0,0,1) as the common joint.
                var commonRotationPoint = (circleCenters[minI] + circleCenters[minJ]) / 2;

                // This and the indexing below need at least four circular edges on the connector.
                // With fewer, minI stays -1 or fewer than two indices remain.
                var remainingIndices = Enumerable.Range(0, circleCenters.Count)
                    .Except(new[] { minI, minJ })
                    .ToList();

                // The first two remaining centers give the other joint; in the same example,
                // (10,0,0) and (10,0,2) give (10,0,1).
                var otherRotationCenter = (circleCenters[remainingIndices[0]] + circleCenters[remainingIndices[1]]) / 2;

                // 3. Circle on the plane for pointA
                double radius = 999999999;

                // Saved before the projection below moves commonRotationPoint; the parallel plane
                // built later passes through this unprojected point.
                Point3d circleCenterOnPlaneMaxPoint = commonRotationPoint;

                Plane concentricity1RotationPlane = cn1.RotationAxisPlane;

                Vector3d axisX = concentricity1RotationPlane.XAxis;
                Vector3d axisZ = concentricity1RotationPlane.ZAxis;
                // The plane spans the concentricity plane's Z and X axes. Its normal therefore
                // lies along that plane's Y axis, the swing axis used below, and it passes through
                // that plane's origin.
                Plane planeCut = new Plane(concentricity1RotationPlane.Origin, axisZ, axisX);
                Circle circleOnPlane = new Circle(planeCut, radius);
                Curve circleCurve = circleOnPlane.ToNurbsCurve();
                Brep[] planeSurfacesMax = Brep.CreatePlanarBreps(circleCurve);
                Vector3d circleOffset = Vector3d.Unset;

                if (planeSurfacesMax != null && planeSurfacesMax.Length > 0)
                {
                    foreach (var surface in planeSurfacesMax)
                    {
                        // Both joints are flattened onto the swing plane, so the distances used by
                        // the linkage below are measured in that plane.
                        commonRotationPoint = surface.ClosestPoint(commonRotationPoint);
                        otherRotationCenter = surface.ClosestPoint(otherRotationCenter);
                    }
                }

                // 3-1. Determine the pivot point based on proximity
                double distance1 = 999999999;
                double distance2 = 999999999;

                GeometryBase geometry1 = movingObject1.Geometry;
                Brep brep1 = geometry1 as Brep;


                if (brep1 != null)
                {
                    // Keeps the smallest distance from any face's box center of movingObject1 to
                    // the common joint.
                    for (int i = 0; i < brep1.Faces.Count; i++)
                    {
                        var face = brep1.Faces[i];
                        Point3d faceCenter = face.GetBoundingBox(true).Center; // Get the center of the surface.
                        double dist = faceCenter.DistanceTo(commonRotationPoint); // Calculate the distance to the target point.

                        if (dist < distance1)
                            distance1 = dist;
                    }
                }

                GeometryBase geometry2 = movingObject2.Geometry;
                Brep brep2 = geometry2 as Brep;


                if (brep2 != null)
                {
                    for (int i = 0; i < brep2.Faces.Count; i++)
                    {
                        var face = brep2.Faces[i];
                        Point3d faceCenter = face.GetBoundingBox(true).Center;
                        double dist = faceCenter.DistanceTo(commonRotationPoint);

                        if (dist < distance2)
                            distance2 = dist;
                    }
                }

                Point3d cn1PivotPoint = Point3d.Unset;
                Point3d cn2PivotPoint = Point3d.Unset;

                // If movingObject1 has a face nearer the common joint, cn1's pivot is that joint
                // and cn2's is the other joint. On a tie the assignment is reversed.
                if (distance1 < distance2)
                {
                    cn1PivotPoint = commonRotationPoint;
                    cn2PivotPoint = otherRotationCenter;
                }
                else
                {
                    cn1PivotPoint = otherRotationCenter;
                    cn2PivotPoint = commonRotationPoint;
                }

                // Each line runs from a hinge to its pivot on the connector; their lengths are the
                // two arm lengths. length is the connector's span between its two pivots.
                Line line1 = new Line(offsetRotationCenter1, cn1PivotPoint);
                Line line2 = new Line(offsetRotationCenter2, cn2PivotPoint);

                double length = cn1PivotPoint.DistanceTo(cn2PivotPoint);

                // The vector from hinge 1 to hinge 2, used only to shift CurrPos in the second
                // branch.
                Vector3d offset = offsetRotationCenter2 - offsetRotationCenter1;
                Transform concentricitySwingTransform = Transform.Unset;

                RhinoObject firstPair = new ObjRef(movingObject1).Object();
                RhinoObject secondPair = new ObjRef(movingObject2).Object();

                tangencyObject = new ObjRef(tangencyObject.Id).Object();

                Point3d pointA = Point3d.Unset;
                Point3d pointB = Point3d.Unset;
                Point3d pointC = Point3d.Unset;

                Vector3d vecA = Vector3d.Unset;
                Point3d pptA = Point3d.Unset;
                Vector3d vecB = Vector3d.Unset;
                Vector3d vecBTransformed = Vector3d.Unset;

                double RadiusFirstPair = 0;
                // When line1 is shorter, movingObject1 becomes firstPair and swings about cn1's
                // axis; otherwise, ties included, movingObject2 swings about cn2's. pointA is
                // firstPair's pivot on the connector, pointB the other part's hinge and pointC
                // that part's pivot. RadiusFirstPair takes the length of the other part's arm.
                if (line1.Length < line2.Length)
                {
                    // 4.1. Transform
                    concentricitySwingTransform = Transform.Rotation(angle, cn1.RotationAxisPlane.YAxis, offsetRotationCenter1);

                    firstPair = new ObjRef(movingObject1).Object();
                    secondPair = new ObjRef(movingObject2).Object();

                    tangencyObject = new ObjRef(tangencyObject.Id).Object();

                    pointA = cn1PivotPoint;
                    pointB = offsetRotationCenter2;
                    pointC = cn2PivotPoint;
                    RadiusFirstPair = line2.Length;

                    vecA = cn1.RotationAxisPlane.YAxis;
                    pptA = offsetRotationCenter1;
                    // vecB and vecBTransformed point from the hinge to firstPair's box center
                    // before and after the drag transform is applied. The angle between them
                    // becomes the swing angle.
                    Point3d cc1BBCenter = DynamicTransform * firstPair.Geometry.GetBoundingBox(true).Center;
                    vecB = offsetRotationCenter1 - firstPair.Geometry.GetBoundingBox(true).Center;
                    vecBTransformed = offsetRotationCenter1 - cc1BBCenter;
                } 
                else 
                {
                    // 4.2. Transform
                    concentricitySwingTransform = Transform.Rotation(angle, cn2.RotationAxisPlane.YAxis, offsetRotationCenter2);

                    firstPair = new ObjRef(movingObject2).Object();
                    secondPair = new ObjRef(movingObject1).Object();

                    tangencyObject = new ObjRef(tangencyObject.Id).Object();

                    pointA = cn2PivotPoint;
                    pointB = offsetRotationCenter1;
                    pointC = cn1PivotPoint;

                    RadiusFirstPair = line1.Length;
                    vecA = cn2.RotationAxisPlane.YAxis;
                    pptA = offsetRotationCenter2;
                    Point3d cc2BBCenter = DynamicTransform * firstPair.Geometry.GetBoundingBox(true).Center;
                    vecB = offsetRotationCenter2 - firstPair.Geometry.GetBoundingBox(true).Center;
                    vecBTransformed = offsetRotationCenter2 - cc2BBCenter;

                    Transform reverseOffsetTransformation = Transform.Translation(offset);
                    // CurrPos is shifted by the hinge offset only in this branch, before it is
                    // used to choose the sign of the swing.
                    CurrPos.Transform(reverseOffsetTransformation);
                }

                // 4.3. Initial pos for the lines
                double angleBetweenVectors = Vector3d.VectorAngle(vecB, vecBTransformed);
                // The angle passed in is discarded from here on.
                angle = angleBetweenVectors;

                Point3d lookupPoint = firstPair.Geometry.GetBoundingBox(true).Center;

                Transform rotationMatrixPlus = Transform.Rotation(angle, vecA, pptA);
                Transform rotationMatrixMinus = Transform.Rotation(-angle, vecA, pptA);

                Point3d pointPlus = lookupPoint;
                Point3d pointMinus = lookupPoint;

                pointPlus.Transform(rotationMatrixPlus);
                pointMinus.Transform(rotationMatrixMinus);

                double distPlus = pointPlus.DistanceTo(CurrPos);
                double distMinus = pointMinus.DistanceTo(CurrPos);
                double correctAngle = 0;

                // Both signs are tried on firstPair's box center, and the one landing nearer
                // CurrPos is kept; on a tie the negative angle is used.
                if (distPlus < distMinus)
                {
                    correctAngle = angle;
                }
                else
                {
                    correctAngle = -angle;
                }

                angle = correctAngle;
                concentricitySwingTransform = Transform.Rotation(angle, vecA, pptA);

                // 5.1. Rotation of first target via swinging transformation

                Point3d closestPointOnPlaneMax = Point3d.Unset;
                Point3d offsetCircleCenterOnPlaneMax = Point3d.Unset;
                // For each disk, offsetCircleCenterOnPlaneMax works out to the projection of
                // pointC plus (circleCenterOnPlaneMaxPoint minus that projection), which is
                // circleCenterOnPlaneMaxPoint, the unprojected common joint.
                if (planeSurfacesMax != null && planeSurfacesMax.Length > 0)
                {
                    foreach (var surface in planeSurfacesMax)
                    {
                        closestPointOnPlaneMax = surface.ClosestPoint(pointC);
                        circleOffset = circleCenterOnPlaneMaxPoint - closestPointOnPlaneMax;
                        offsetCircleCenterOnPlaneMax = closestPointOnPlaneMax + circleOffset;

                        // pointC, pointA and both hinge points are moved onto the swing plane;
                        // pointB keeps the value set in the branch above.
                        pointC = surface.ClosestPoint(pointC);
                        pointA = surface.ClosestPoint(pointA);
                        offsetRotationCenter2 = surface.ClosestPoint(offsetRotationCenter2);
                        offsetRotationCenter1 = surface.ClosestPoint(offsetRotationCenter1);
                    }
                }

                // A second disk parallel to the swing plane, passing through the unprojected
                // common joint.
                Plane replaceCutPlane = new Plane(offsetCircleCenterOnPlaneMax, axisZ, axisX);
                Circle replaceCircleOnPlane = new Circle(replaceCutPlane, radius);
                Curve replaceCircleCurve = replaceCircleOnPlane.ToNurbsCurve();
                Brep[] replaceCutCircle = Brep.CreatePlanarBreps(replaceCircleCurve);

                // Create point for destination of moving
                Point3d closestPointOnCurr = Point3d.Unset;
                if (replaceCutCircle != null && replaceCutCircle.Length > 0)
                {
                    foreach (var surface1 in replaceCutCircle)
                    {
                        closestPointOnCurr = surface1.ClosestPoint(closestPointOnPlaneMax);
                    }
                }

                // The projection of a swing-plane point onto the parallel disk, minus that point,
                // is the step between the two planes. With planes at y = 0 and y = 3 and normals
                // along Y, it is (0,3,0). The connector is shifted by it at the end.
                circleOffset = closestPointOnCurr - closestPointOnPlaneMax;

                // Moving Static
                Brep firstMovingObjectClonedToDisplay = null;
                GeometryBase geometryObj1 = firstPair.DuplicateGeometry();

                Brep firstPairBrep = geometryObj1 as Brep;


                if (firstPairBrep != null)
                {
                    firstMovingObjectClonedToDisplay = firstPairBrep.DuplicateBrep();

                    firstMovingObjectClonedToDisplay.Transform(concentricitySwingTransform);
                    // pointA rides with the driver, so afterwards it is the driver's new pivot on
                    // the connector.
                    pointA.Transform(concentricitySwingTransform);

                    // If the previous frame hit a limit, this frame draws no driver copy and
                    // clears the flag, so the skip lasts one frame.
                    if(!csFlags.atLimit)
                        display.DrawBrepShaded(firstMovingObjectClonedToDisplay, csFlags.material);
                    else
                        csFlags.atLimit = false;
                }

                // crc1 holds every spot where the other part's pivot can sit while keeping the
                // connector span from the moved pointA. crc2 holds every spot that pivot can reach
                // on its arm about pointB. Both circles use cn1's swing axis as their normal.
                Plane plane11 = new Plane(pointA, cn1.RotationAxisPlane.YAxis);
                Circle crc1 = new Circle(plane11, length);

                Plane plane22 = new Plane(pointB, cn1.RotationAxisPlane.YAxis);
                Circle crc2 = new Circle(plane22, RadiusFirstPair);

                var intersections = Intersection.CurveCurve(crc1.ToNurbsCurve(), crc2.ToNurbsCurve(), 0.1, 0.1);

                var normalizedVecC1 = Vector3d.Unset;
                var normalizedVecAB = Vector3d.Unset;

                var nextPosAP = Point3d.Unset;

                // With two solutions, the one nearer the follower's joint is kept as nextPosAP. The
                // vectors from pointB to the old joint and to the chosen solution give the
                // follower's swing angle.
                if (intersections.Count() == 2)
                {
                    var P1 = intersections[0].PointA;
                    var P2 = intersections[1].PointA;

                    // Example: pointA (0,0,0) with length 5 and pointB (8,0,0) with arm 5 meet at
                    // (4,3,0) and (4,−3,0). With pointC at (5,4,0), the first is about 1.4 away
                    // and the second about 7.1, so (4,3,0) is kept.
                    if (pointC.DistanceTo(P1) < pointC.DistanceTo(P2))
                    {
                        normalizedVecC1 = pointB - pointC;
                        normalizedVecAB = pointB - P1;
                        nextPosAP = P1;
                    }
                    else
                    {
                        normalizedVecC1 = pointB - pointC;
                        normalizedVecAB = pointB - P2;
                        nextPosAP = P2;
                    }
                }
                else if (intersections.Count() == 1)
                {
                    // A single touch point means the linkage sits at a dead point. The flag is
                    // set, the cached pose from the last solved frame is drawn again, and the
                    // caches are kept as they are.
                    csFlags.atLimit = true;

                    foreach (var item in csConnections.lastBreps)
                        display.DrawBrepShaded(item.Value, csFlags.material);

                    return;
                }
                else
                {
                    // No intersection means the arms cannot reach; this is handled the same way as
                    // a dead point.
                    csFlags.atLimit = true;
                    foreach (var item in csConnections.lastBreps)
                        display.DrawBrepShaded(item.Value, csFlags.material);

                    return;
                }

                // Drawing
                csConnections.lastBreps.Clear();
                csConnections.lastCurves.Clear();

                // The follower's swing angle is unsigned, so pointC is turned both ways about
                // pointB. The direction whose result lies nearer the connector span from pointA
                // wins. Example: with length 5, if +θ puts pointC 5.0 from pointA and −θ puts it
                // 7.1, +θ is used.
                double angleBetweenVectorsToDisplay1 = Vector3d.VectorAngle(normalizedVecC1, normalizedVecAB);
                Transform increaseAngle1 = Transform.Rotation(angleBetweenVectorsToDisplay1, cn2.RotationAxisPlane.YAxis, pointB);
                Transform decreaseAngle1 = Transform.Rotation(-angleBetweenVectorsToDisplay1, cn2.RotationAxisPlane.YAxis, pointB);

                Point3d pointToTest = pointC;
                Point3d pointToTestMax = pointToTest;
                Point3d pointToTestMin = pointToTest;

                pointToTestMax.Transform(increaseAngle1);
                pointToTestMin.Transform(decreaseAngle1);

                double distMax = pointA.DistanceTo(pointToTestMax);
                double distMin = pointA.DistanceTo(pointToTestMin);

                Transform rotationTransformMax = Transform.Unset;
                Transform rotationTransformMin = Transform.Unset;

                if (Math.Abs(distMax - length) < Math.Abs(distMin - length))
                {
                    rotationTransformMax = increaseAngle1;
                    rotationTransformMin = decreaseAngle1;
                }
                else
                {
                    rotationTransformMax = decreaseAngle1;
                    rotationTransformMin = increaseAngle1;
                }



                // The driver copy is cached only now that the pose has been solved.
                if (!csConnections.lastBreps.ContainsKey(firstPair.Id))
                {
                    csConnections.lastBreps.Add(firstPair.Id, firstMovingObjectClonedToDisplay);
                }

                // 5.2. Rotation of second target via swinging transformation
                GeometryBase geometryObj2 = secondPair.DuplicateGeometry();
                Brep secondPairBrep = geometryObj2 as Brep;


                if (secondPairBrep != null)
                {
                    Brep secondMovingPairMaxClonedToDisplay = secondPairBrep.DuplicateBrep();
                    Brep secondMovingPairMinClonedToDisplay = secondPairBrep.DuplicateBrep();

                    // Two copies are made, but only the one turned by rotationTransformMax is
                    // drawn and cached.
                    secondMovingPairMaxClonedToDisplay.Transform(rotationTransformMax);
                    secondMovingPairMinClonedToDisplay.Transform(rotationTransformMin);

                    // pointC is carried by the same rotation, so it becomes the follower's new
                    // pivot on the connector.
                    pointC.Transform(rotationTransformMax);

                    display.DrawBrepShaded(secondMovingPairMaxClonedToDisplay, csFlags.material);

                    if (!csConnections.lastBreps.ContainsKey(secondPair.Id))
                    {
                        csConnections.lastBreps.Add(secondPair.Id, secondMovingPairMaxClonedToDisplay);
                    }
                }

                // 5.3. Rotation of connecting target
                GeometryBase geometry3 = tangencyObject.Geometry;
                List<Circle> circlesData2 = new List<Circle>();

                Brep brep3 = geometry3 as Brep;
                if (brep3 != null)
                {
                    foreach (BrepEdge edge in brep3.Edges)
                    {
                        Curve crv = edge.DuplicateCurve();
                        if (crv == null) continue;

                        Circle circle;
                        if (crv.TryGetCircle(out circle))
                        {
                            circlesData2.Add(circle);
                        }
                    }
                }

                List<Point3d> circleCenters2 = circlesData2.Select(c => c.BoundingBox.Center).ToList();

                double minDistance2 = double.MaxValue;
                int minI2 = -1, minJ2 = -1;

                for (int i = 0; i < circleCenters2.Count; i++)
                {
                    for (int j = i + 1; j < circleCenters2.Count; j++)
                    {
                        double distance = circleCenters2[i].DistanceTo(circleCenters2[j]);
                        if (distance < minDistance2)
                        {
                            minDistance2 = distance;
                            minI2 = i;
                            minJ2 = j;
                        }
                    }
                }

                var commonRotationPointOffseted = (circleCenters2[minI2] + circleCenters2[minJ2]) / 2;

                var remainingIndices2 = Enumerable.Range(0, circleCenters2.Count)
                    .Except(new[] { minI2, minJ2 })
                    .ToList();

                var otherRotationCenterOffseted = (circleCenters2[remainingIndices2[0]] + circleCenters2[remainingIndices2[1]]) / 2;

                // dist1 pairs the common joint with pointA and the other joint with pointC; dist2
                // swaps them. Example: common (0,0,0), other (10,0,0), pointA (1,0,0), pointC
                // (9,0,0) give dist1 = 1 + 1 = 2 and dist2 = 9 + 9 = 18. The other joint is then
                // moved onto pointC by (−1,0,0).
                double dist1 = commonRotationPointOffseted.DistanceTo(pointA) + otherRotationCenterOffseted.DistanceTo(pointC);
                double dist2 = commonRotationPointOffseted.DistanceTo(pointC) + otherRotationCenterOffseted.DistanceTo(pointA);

                GeometryBase geometryGroupGeom = tangencyObject.DuplicateGeometry();
                Transform firstMove = Transform.Unset;
                // On a tie, the other joint is the one placed on pointC.
                if (dist1 <= dist2)
                {
                    Vector3d vecMovingGroup = pointC - otherRotationCenterOffseted;
                    firstMove = Transform.Translation(vecMovingGroup);
                }
                else
                {
                    Vector3d vecMovingGroup = pointC - commonRotationPointOffseted;
                    firstMove = Transform.Translation(vecMovingGroup);
                }


                Brep brepGroupGeom = geometryGroupGeom as Brep;
                if (brepGroupGeom != null)
                {
                    Brep brepGroupClone = brepGroupGeom.DuplicateBrep();
                    brepGroupClone.Transform(firstMove);



                    // The translated connector is turned about pointC by the angle between
                    // pointC-to-box-center and pointC-to-pointA. Of the two directions, the one
                    // that brings the center nearer pointA is used.
                    Point3d centerGroupBrep = brepGroupClone.GetBoundingBox(true).Center;
                    Vector3d vecCenters = pointC - centerGroupBrep;
                    Vector3d vecRot = pointC - pointA;
                    double angleVecs = Vector3d.VectorAngle(vecCenters, vecRot);
                    Transform forwardRot = Transform.Rotation(angleVecs, cn2.RotationAxisPlane.YAxis, pointC);
                    Transform negativeRot = Transform.Rotation(-angleVecs, cn2.RotationAxisPlane.YAxis, pointC);
                    Point3d pointT = centerGroupBrep;
                    Point3d pointNT = centerGroupBrep;

                    pointT.Transform(forwardRot);
                    pointNT.Transform(negativeRot);

                    Transform correctRot = pointA.DistanceTo(pointT) < pointA.DistanceTo(pointNT) ? forwardRot : negativeRot;
                    Transform translation0 = Transform.Translation(circleOffset);
                    brepGroupClone.Transform(correctRot);
                    // The rotation is applied before circleOffset, which moves the connector off
                    // the swing plane into the parallel plane through the unprojected common
                    // joint.
                    brepGroupClone.Transform(translation0);

                    display.DrawBrepShaded(brepGroupClone, csFlags.material);

                    if (!csConnections.lastBreps.ContainsKey(tangencyObject.Id))
                    {
                        csConnections.lastBreps.Add(tangencyObject.Id, brepGroupClone);
                    }
                }
            }
        }

        /// <summary>
        /// Previews a piston with one fixed pivot. The fixation part turns by the drag angle about
        /// its rotation center, and the connected part's pin moves with it. The connector slides
        /// along a straight line through its own box center. Its new spot is the point on that line
        /// at the connected part's length from the moved pin. Unless the line and circle cross at
        /// exactly two points, the cached pose is drawn again and the caches stay as they are.
        /// </summary>
        internal static void FixedPistonPlay(DisplayPipeline display, string mechanismId, double angle)
        {
            if (string.IsNullOrEmpty(mechanismId)) return;

            var mechanismObjects = csPistonHandler.GetObjectsByMechanismId(mechanismId);
            if (mechanismObjects.Count == 0) return;

            var tangencyData = csPistonHandler.GetTangencyObject(mechanismObjects);
            if (!tangencyData.HasValue) return;

            var (tangencyObject, tangencyIndex) = tangencyData.Value;
            // The index from GetTangencyObject selects the tangency whose rotation plane's Y axis
            // is the swing axis for every rotation and circle below.
            var tangency = csConnections.Tangencies[tangencyIndex];
            var planeAxis = tangency.RotationAxisPlane.YAxis;

            var geom = tangencyObject.Geometry;
            Brep brep = null;

            Brep tangencyBrep = geom as Brep;
            if (tangencyBrep != null)
            {
                brep = tangencyBrep.DuplicateBrep();
            }

            var (alignedBrep, centerOffset, alignedPlane) = csPistonHandler.GetAlignedBoundingBoxBrep(brep);

            Point3d centerOfMass = alignedBrep.GetBoundingBox(true).Center;
            Vector3d x = alignedPlane.XAxis;
            x.Unitize();

            // The connector's path runs 20000 units each way from its box center along the aligned
            // box's unitized X axis.
            Point3d pt1 = centerOfMass + x * 20000;
            Point3d pt2 = centerOfMass - x * 20000;
            Line dynamicLineCrossSection = new Line(pt2, pt1);

            var connectedObjects = csPistonHandler.GetConnectedObjects(mechanismObjects, tangencyObject);
            if (!connectedObjects.HasValue) return;

            var (connectedObject, fixationObject) = connectedObjects.Value;

            string rotationCenterConnectorPart = tangencyObject.Attributes.GetUserString("RotationCenter");
            string rotationCenter1 = connectedObject.Attributes.GetUserString("RotationCenter");
            string rotationCenter2 = fixationObject.Attributes.GetUserString("RotationCenter");

            // Each RotationCenter user string is parsed into a point by
            // csPistonHandler.ParseRotationCenter.
            Point3d centerConnectorPart = csPistonHandler.ParseRotationCenter(rotationCenterConnectorPart);
            Point3d centerConnectedPart = csPistonHandler.ParseRotationCenter(rotationCenter1);
            Point3d fixationCenter = csPistonHandler.ParseRotationCenter(rotationCenter2);

            Point3d centerAfterRotation = Point3d.Unset;

            Point3d movedConnectorCenter = centerConnectorPart;
            var fixationObjectGeom = fixationObject.Geometry as Brep;
            if (fixationObjectGeom == null) return;

            Brep fixationObjectCopy = fixationObjectGeom.DuplicateBrep();

            // This rotation is the only place the drag angle enters; the connected part's center
            // is carried along with the fixation part.
            Transform transformationPrep = Transform.Rotation(angle, planeAxis, fixationCenter);
            centerAfterRotation = centerConnectedPart;
            centerAfterRotation.Transform(transformationPrep);

            // The radius is the connected part's length, from its pin to the connector's center.
            // The circle is placed about the rotated pin on a plane normal to the swing axis.
            double radius = centerConnectorPart.DistanceTo(centerConnectedPart);
            Plane plane = new Plane(centerConnectedPart, planeAxis);
            Circle circleCenter = new Circle(plane, centerAfterRotation, radius);

            Point3d result1 = Point3d.Unset, result2 = Point3d.Unset;

            var intersections = Intersection.CurveCurve(new LineCurve(dynamicLineCrossSection), new ArcCurve(circleCenter), 0.1, 0.1);
            // Example: if the path is the X axis through the origin, the connector center is the
            // origin, the connected center is (0,−10,0) (radius 10) and the pin moves to (3,−8,0),
            // then (x−3)² + 64 = 100 gives x = 9 or x = −3.
            if (intersections != null && intersections.Count == 2)
            {

            }
            else
            {
                if(intersections.Count() == 1)
                {
                    foreach (var item in csConnections.lastBreps)
                        display.DrawBrepShaded(item.Value, csFlags.material);

                    return;
                }

                foreach (var item in csConnections.lastBreps)
                    display.DrawBrepShaded(item.Value, csFlags.material);

                return;
            }

            // The caches are reset only once two crossings exist.
            csConnections.lastBreps.Clear();
            csConnections.lastCurves.Clear();

            fixationObjectCopy.Transform(transformationPrep);

            display.DrawBrepShaded(fixationObjectCopy, csFlags.material);

            if (!csConnections.lastBreps.ContainsKey(fixationObject.Id))
            {
                csConnections.lastBreps.Add(fixationObject.Id, fixationObjectCopy);
            }

            // The connected part is first moved by the same displacement as its rotated center,
            // then turned toward the intersection nearer the connector's current center.
            Vector3d offset = centerAfterRotation - centerConnectedPart;
            Transform correctionTranslation = Transform.Translation(offset);
            movedConnectorCenter.Transform(correctionTranslation);

            var connectedObjectGeom = connectedObject.Geometry as Brep;

            if (connectedObjectGeom == null)
            {
                return;
            }

            Brep connectedObjectReady = connectedObjectGeom.DuplicateBrep();
            connectedObjectReady.Transform(correctionTranslation);

            result1 = intersections[0].PointA;
            result2 = intersections[1].PointA;
            // In the example above, (−3,0,0) lies nearer the connector's old center than (9,0,0),
            // so it is used.
            if (result2.DistanceTo(centerConnectorPart) < result1.DistanceTo(centerConnectorPart))
                result1 = result2;

            // csPistonHandler.GetClosestRotationTransform builds the turn about planeAxis from the
            // moved pin, the chosen crossing and the moved connector center.
            Transform closestRotation = csPistonHandler.GetClosestRotationTransform(centerAfterRotation, result1, movedConnectorCenter, planeAxis);
            connectedObjectReady.Transform(closestRotation);

            display.DrawBrepShaded(connectedObjectReady, csFlags.material);
            display.DrawBrepShaded(connectedObjectReady, csFlags.material);

            if (!csConnections.lastBreps.ContainsKey(connectedObject.Id))
            {
                csConnections.lastBreps.Add(connectedObject.Id, connectedObjectReady);
            }

            // The connector slides along the axis so that its rotation center lands on that
            // intersection.
            Vector3d vecToCrossSection = result1 - centerConnectorPart;
            Transform tangencyTranslation = Transform.Translation(vecToCrossSection);

            var tangencyObjectClone = tangencyObject.Geometry;
            var tangencyBrepObjectClone = tangencyObjectClone as Brep;

            if (tangencyBrepObjectClone == null)
            {
                return;
            }

            Brep brepTangencyObjectClone = tangencyBrepObjectClone.DuplicateBrep();
            brepTangencyObjectClone.Transform(tangencyTranslation);

            display.DrawBrepShaded(brepTangencyObjectClone, csFlags.material);

            if (!csConnections.lastBreps.ContainsKey(tangencyObject.Id))
            {
                csConnections.lastBreps.Add(tangencyObject.Id, brepTangencyObjectClone);
            }

            // Asks every view to redraw so the updated preview is shown.
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Previews a piston where both ends are hinged. The second moving part turns by the drag
        /// angle about its own rotation center, and carries the first moving part's center with it.
        /// The first moving part and the connector are then turned onto the line from that moved
        /// center to the connector's center. The pose is kept only when that line is no longer than
        /// the combined length from GetCombinedSplitCurveLength.
        /// </summary>
        internal static void TwoFixationPistonPlay(DisplayPipeline display, string mechanismId, double angle, List<RhinoObject> matches)
        {
            var tangencyWithFixation = csPistonHandler.GetTangencyWithFixation(matches);
            if (!tangencyWithFixation.HasValue) return;

            var (tangencyObject, fixationObject, movingObject) = tangencyWithFixation.Value;

            // These removals change the list the caller passed in, so the concentricity search
            // sees only the remaining objects.
            matches.Remove(tangencyObject);
            matches.Remove(fixationObject);

            var concentricityWithFixation = csPistonHandler.GetConcentricityWithFixation(matches);
            if (!concentricityWithFixation.HasValue) return;

            var (movingObject2, concentricityObject) = concentricityWithFixation.Value;

            string rotationCenterMovingObject = movingObject.Attributes.GetUserString("RotationCenter");
            string rotationCenterTangencyObject = tangencyObject.Attributes.GetUserString("RotationCenter");
            string rotationCenterMovingObject2 = movingObject2.Attributes.GetUserString("RotationCenter");

            Point3d centerMovingObject = csPistonHandler.ParseRotationCenter(rotationCenterMovingObject);
            Point3d centerTangencyObject = csPistonHandler.ParseRotationCenter(rotationCenterTangencyObject);
            Point3d centerMovingObject2 = csPistonHandler.ParseRotationCenter(rotationCenterMovingObject2);

            // The swing axis always comes from the first tangency in csConnections.Tangencies.
            csTangency tangency = csConnections.Tangencies[0];

            // A copy of the second moving object rotates about its own rotation center by the drag
            // angle. Its rotated copy of the first object's center becomes the new end of the cross
            // section.
            Transform rotateFixed = Transform.Rotation(angle, tangency.RotationAxisPlane.YAxis, centerMovingObject2);
            var fixedGroupGeom = (movingObject2.Geometry as Brep).DuplicateBrep();
            fixedGroupGeom.Transform(rotateFixed);

            Point3d centerRotationPointCrossSectionMoved = centerMovingObject;
            centerRotationPointCrossSectionMoved.Transform(rotateFixed);

            Line centerCrossSectionMovedPart = new Line(centerRotationPointCrossSectionMoved, centerTangencyObject);

            Vector3d vectorMovingPart = centerRotationPointCrossSectionMoved - centerMovingObject;
            // The first moving part is first translated by the same step as its center.
            Transform T1 = Transform.Translation(vectorMovingPart);

            var movingGroupTangencyGeom = (movingObject.Geometry as Brep).DuplicateBrep();
            movingGroupTangencyGeom.Transform(T1);

            var movingAlignedBox = csPistonHandler.GetAlignedBoundingBoxBrep(movingGroupTangencyGeom);

            Point3d movingGroupCenter = movingGroupTangencyGeom.GetBoundingBox(true).Center;

            // It is then turned by the rotation GetCorrectRotationTransform builds from the two
            // line ends, its box center, the tangency plane and the line.
            Transform rotateMoveGroupIteration = csPistonHandler.GetCorrectRotationTransform(
                        centerTangencyObject,
                        centerRotationPointCrossSectionMoved,
                        movingGroupCenter,
                        tangency.RotationAxisPlane,
                        centerCrossSectionMovedPart
                    );

            movingGroupTangencyGeom.Transform(rotateMoveGroupIteration);
            movingGroupCenter.Transform(rotateMoveGroupIteration);

            var tangencyObjectCopy = (tangencyObject.Geometry as Brep)?.DuplicateBrep();

            if (tangencyObjectCopy == null)
            {
                return;
            }

            var tangencyAlignedBox = csPistonHandler.GetAlignedBoundingBoxBrep(tangencyObjectCopy);

            Point3d tangencyBoxCenter = tangencyAlignedBox.Item1.GetBoundingBox(true).Center;

            // The connector is turned the same way, with the line ends given in the opposite order
            // and its aligned box center as the reference.
            Transform rotateMoveGroupIteration1 = csPistonHandler.GetCorrectRotationTransform(
                centerRotationPointCrossSectionMoved,
                centerTangencyObject,
                tangencyBoxCenter,
                tangency.RotationAxisPlane,
                centerCrossSectionMovedPart
            );

            tangencyObjectCopy.Transform(rotateMoveGroupIteration1);


            double movingPieceCombinedLength = csPistonHandler.GetCombinedSplitCurveLength(
                        tangencyAlignedBox.Item1,
                        movingAlignedBox.Item1,
                        centerTangencyObject,
                        centerMovingObject,
                        centerCrossSectionMovedPart
                    );

            double continuousCrossSectionLength = centerCrossSectionMovedPart.Length;

            if (continuousCrossSectionLength > movingPieceCombinedLength)
            {
                foreach (var item in csConnections.lastBreps)
                    display.DrawBrepShaded(item.Value, csFlags.material);

            }
            else
            {
                csConnections.lastBreps.Clear();

                display.DrawBrepShaded(fixedGroupGeom, csFlags.material);

                if (!csConnections.lastBreps.ContainsKey(movingObject2.Id))
                {
                    csConnections.lastBreps.Add(movingObject2.Id, fixedGroupGeom);
                }

                display.DrawBrepShaded(movingGroupTangencyGeom, csFlags.material);

                if (!csConnections.lastBreps.ContainsKey(movingObject.Id))
                {
                    csConnections.lastBreps.Add(movingObject.Id, movingGroupTangencyGeom);
                }

                if (!csConnections.lastBreps.ContainsKey(tangencyObject.Id))
                {
                    csConnections.lastBreps.Add(tangencyObject.Id, tangencyObjectCopy);
                }

                display.DrawBrepShaded(tangencyObjectCopy, csFlags.material);
                RhinoDoc.ActiveDoc.Views.Redraw();
            }
        }

        /// <summary>
        /// Performs piston visualization, choosing the preview by the number of objects that have both a tangency and a fixation.
        /// </summary>
        internal static void pistonPlay(DisplayPipeline display, string mechanismId, double angle)
        {
            if (string.IsNullOrEmpty(mechanismId)) return;

            var mechanismObjects = csPistonHandler.GetObjectsByMechanismId(mechanismId);
            if (mechanismObjects.Count == 0) return;

            // An object counts only when both its Tangency and Fixation user strings are
            // non-empty.
            var matches = mechanismObjects.Where(obj =>
            {
                var tangencyData = obj.Attributes.GetUserString("Tangency");
                var fixationData = obj.Attributes.GetUserString("Fixation");
                return !string.IsNullOrEmpty(tangencyData) && !string.IsNullOrEmpty(fixationData);
            }).ToList();

            // Exactly one such object selects the single-fixation preview, which looks the
            // mechanism up again by id. Any other count, zero included, goes to the two-fixation
            // preview with the full object list, which that method shortens.
            if(matches.Count == 1)
            {
                FixedPistonPlay(display, mechanismId, angle);
            }
            else
            {
                TwoFixationPistonPlay(display, mechanismId, angle, mechanismObjects);
            }
        }
    }
}
