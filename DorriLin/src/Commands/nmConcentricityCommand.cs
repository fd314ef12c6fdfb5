/*
 * Links two picked parts with a concentric joint. The user picks a hole face or a circular curve
 * on each part, the first part is moved so the two centres meet, and a csConcentricity entry is
 * recorded in csConnections, tied to a fixation or to earlier joints, with user strings written on
 * the objects. When the new joint closes a loop around a fixation, the loop is rebuilt by rotating
 * the linked parts about their joint centres. Each such rotation tries both signs of an unsigned
 * angle and keeps the one that lands nearer its target. RunCommand goes through
 * ExecuteConcentricityCreation, which picks both objects and calls ExecuteConcentricity; the
 * document replace and delete handlers and csFlags.recursiveFlag are shared state that must be
 * restored on every exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorriLin.Logic.Conduit;
using DorriLin.Logic.Handlers;
using DorriLin.Objects;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.UI;

namespace DorriLin.Commands
{
    /// <summary>
    /// Rhino constructs this command; the constructor stores that object in Instance so
    /// ExecuteConcentricity can also be reached from outside a command run.
    /// </summary>
    public class nmConcentricityCommand : Command
    {
        public nmConcentricityCommand()
        {
            Instance = this;
        }

        /// <summary>
        /// Null until the constructor has run; after that it holds the most recently constructed
        /// command object.
        /// </summary>
        public static nmConcentricityCommand Instance { get; private set; }

        /// <summary>
        /// The name typed at the Rhino command line to reach RunCommand.
        /// </summary>
        public override string EnglishName => "nmConcentricity";

        /// <summary>
        /// Compares the joint id lists of the two objects; any shared id means the pair is already
        /// joined. Example: ids [0, 2] and [2, 5] share 2, so this is true and ExecuteConcentricity
        /// refuses the new joint.
        /// </summary>
        private bool HaveCommonConcentricity(RhinoObject obj1, RhinoObject obj2)
        {
            List<int> values1 = csConnections.GetConcentricityValues(obj1);
            List<int> values2 = csConnections.GetConcentricityValues(obj2);
            return values1.Intersect(values2).Any();
        }

        /// <summary>
        /// Walks the joint graph depth first from one joint through its left and right neighbours.
        /// It returns true as soon as either object of a visited joint carries a non-empty
        /// "Fixation" user string. visitedNodes is shared by the whole walk, so a joint reached
        /// twice, as happens in a closed loop, is examined once and the recursion ends. A null
        /// start gives false.
        /// </summary>
        private bool HasFixationSafe(csConcentricity concentricity, HashSet<Guid> visitedNodes = null)
        {
            if (concentricity == null)
                return false;

            // Инициализируем HashSet при первом вызове
            if (visitedNodes == null)
                visitedNodes = new HashSet<Guid>();

            // Если этот узел уже был посещён – выходим, чтобы избежать переполнения стека
            if (!visitedNodes.Add(concentricity.Id))
                return false;

            // Objects are looked up in the active document, not in a passed document; a side whose
            // object cannot be found counts as unfixed.
            RhinoObject first = RhinoDoc.ActiveDoc.Objects.FindId(concentricity.firstObjectGuid);
            RhinoObject second = RhinoDoc.ActiveDoc.Objects.FindId(concentricity.secondObjectGuid);

            // Проверяем фиксацию на этом объекте
            if (first != null && !string.IsNullOrEmpty(first.Attributes.GetUserString("Fixation")) ||
                second != null && !string.IsNullOrEmpty(second.Attributes.GetUserString("Fixation")))
            {
                return true;
            }

            // Рекурсивная проверка соседних концентрисити с передачей visitedNodes
            if (concentricity.leftNodeConcentricity != null &&
                HasFixationSafe(concentricity.leftNodeConcentricity, visitedNodes) ||
                concentricity.rightNodeConcentricity != null &&
                HasFixationSafe(concentricity.rightNodeConcentricity, visitedNodes))
            {
                // Reached when a neighbour's walk found a fixation. Because || short-circuits, the
                // right neighbour is walked only when the left one found none, and both walks
                // share visitedNodes.
                return true;
            }

            // Neither this joint nor anything reachable from it that was not already visited has a
            // fixation.
            return false;
        }
        /// <summary>
        /// Used when the caller's second and third circles do not cross. The caller passes here the
        /// crossings of its hole circle with circle2. The method turns firstConcentricity's first
        /// part about the hole centre toward the crossing nearest newRotation, then slides its
        /// second part so p2 sits on that crossing. Next it centres circle3 there, turns the second
        /// part toward a crossing of circle2 and circle3, and finally turns secondConcentricity's
        /// first part about that joint's centre. The new circle3 reaches the caller through ref.
        /// </summary>
        private void HandleNoIntersections(
            csConcentricity firstConcentricity,
            csConcentricity secondConcentricity,
            BrepFace secondHole,
            Point3d p1,
            Point3d p2,
            Point3d newRotation,
            CurveIntersections intersectionsOther,
            Circle circle2,
            ref Circle circle3,
            double radius3)
        {
            // This needs two crossings; with fewer the loop cannot close, and nothing is moved.
            if (intersectionsOther.Count < 2)
                return;
            // Only the first two crossing events are read; any further ones are ignored.
            Point3d pIntersection1 = intersectionsOther[0].PointA;
            Point3d pIntersection2 = intersectionsOther[1].PointA;

            // The crossing nearer the moving joint is taken.
            double distPI1 = pIntersection1.DistanceTo(newRotation);
            double distPI2 = pIntersection2.DistanceTo(newRotation);

            // Example: distances 3 and 5 pick pIntersection1; on a tie pIntersection2 is taken.
            Point3d selectedIntersectionPoint = distPI1 < distPI2 ? pIntersection1 : pIntersection2;
            // Both vectors start at the hole face's bounding-box centre, the pivot for this first
            // rotation. VectorAngle gives an unsigned angle from 0 to pi, so the turning direction
            // is found below by trying both signs.
            Vector3d vectOldRotation = secondHole.GetBoundingBox(true).Center - newRotation;
            Vector3d vectNewRotation = secondHole.GetBoundingBox(true).Center - selectedIntersectionPoint;

            double angle = Vector3d.VectorAngle(vectOldRotation, vectNewRotation);
            Point3d holeCenter = secondHole.GetBoundingBox(true).Center;
            // Rotation with only an angle and a point turns about the world Z axis through that
            // point, in the same plane as the Z-normal circles used here.
            Transform rotationPositive = Transform.Rotation(angle, holeCenter);
            Transform rotationNegative = Transform.Rotation(-angle, holeCenter);

            // Point3d is a struct, so these copies can be transformed to test each sign without
            // moving newRotation itself.
            Point3d newRotationCopyPositive = newRotation;
            Point3d newRotationCopyNegative = newRotation;
            newRotationCopyPositive.Transform(rotationPositive);
            newRotationCopyNegative.Transform(rotationNegative);

            double distPosRotated = newRotationCopyPositive.DistanceTo(selectedIntersectionPoint);
            double distNegRotated = newRotationCopyNegative.DistanceTo(selectedIntersectionPoint);

            // The sign that brings the copied joint point closer to the crossing wins. Example: if
            // +angle leaves it 0.01 away and -angle leaves it 4.2 away, the positive rotation is
            // applied; on a tie the negative one is used.
            if (distPosRotated < distNegRotated)
            {
                RhinoDoc.ActiveDoc.Objects.Transform(firstConcentricity.firstObjectGuid, rotationPositive, true);
            }
            else
            {
                RhinoDoc.ActiveDoc.Objects.Transform(firstConcentricity.firstObjectGuid, rotationNegative, true);
            }

            // circle3 now has its centre on the chosen crossing and radius radius3, which is the
            // middle link's length from the caller.
            circle3 = new Circle(new Plane(selectedIntersectionPoint, Vector3d.ZAxis), radius3);
            // The offset carries p2 onto the crossing and moves firstConcentricity's second part.
            // Example: p2 at (10,0,0) and the crossing at (8,2,0) give a shift of (-2,2,0).
            Vector3d setDif = selectedIntersectionPoint - p2;
            Transform translate = Transform.Translation(setDif);
            RhinoDoc.ActiveDoc.Objects.Transform(firstConcentricity.secondObjectGuid, translate, true);

            Point3d afterTransPoint = p1;
            // If circles 2 and 3 do not meet twice after the move, chosenPoint stays Unset, and
            // the far part is left as it is.
            Point3d chosenPoint = Point3d.Unset;
            // afterTransPoint is p1 after the same shift, which is where that joint point of the
            // moved part now lies.
            afterTransPoint.Transform(translate);

            // The caller's circle2 is crossed with the new circle3, with a 0.1 tolerance for both
            // intersection and overlap.
            CurveIntersections newIntersections = Intersection.CurveCurve(
                circle2.ToNurbsCurve(),
                circle3.ToNurbsCurve(),
                0.1, 0.1
            );

            // Only exactly two crossings are handled. One tangent touch or an overlap leaves
            // chosenPoint Unset, so the second part is not turned.
            if (newIntersections.Count == 2)
            {
                pIntersection1 = newIntersections[0].PointA;
                pIntersection2 = newIntersections[1].PointA;
                distPI1 = pIntersection1.DistanceTo(afterTransPoint);
                distPI2 = pIntersection2.DistanceTo(afterTransPoint);

                // Of the two crossings, the one nearer the shifted joint point is the target, so
                // the part turns the shorter way.
                chosenPoint = distPI1 < distPI2 ? pIntersection1 : pIntersection2;
                // This time the pivot is the crossing where the part was just placed, so the part
                // swings about its new joint position.
                vectOldRotation = selectedIntersectionPoint - chosenPoint;
                vectNewRotation = selectedIntersectionPoint - afterTransPoint;

                angle = Vector3d.VectorAngle(vectOldRotation, vectNewRotation);
                rotationPositive = Transform.Rotation(angle, selectedIntersectionPoint);
                rotationNegative = Transform.Rotation(-angle, selectedIntersectionPoint);

                newRotationCopyPositive = afterTransPoint;
                newRotationCopyNegative = afterTransPoint;
                newRotationCopyPositive.Transform(rotationPositive);
                newRotationCopyNegative.Transform(rotationNegative);

                distPosRotated = newRotationCopyPositive.DistanceTo(chosenPoint);
                distNegRotated = newRotationCopyNegative.DistanceTo(chosenPoint);

                // The rotation goes to the same second part that was translated above, so both
                // moves add up on that object.
                if (distPosRotated < distNegRotated)
                {
                    RhinoDoc.ActiveDoc.Objects.Transform(firstConcentricity.secondObjectGuid, rotationPositive, true);
                }
                else
                {
                    RhinoDoc.ActiveDoc.Objects.Transform(firstConcentricity.secondObjectGuid, rotationNegative, true);
                }

                RhinoDoc.ActiveDoc.Views.Redraw();
            }
            if (!chosenPoint.IsValid)
                return;

            // Last step: secondConcentricity's first part turns about that joint's rotation
            // centre, so that the direction toward p2 turns toward chosenPoint.
            vectOldRotation = secondConcentricity.RotationCenterPoint - chosenPoint;
            vectNewRotation = secondConcentricity.RotationCenterPoint - p2;
            angle = Vector3d.VectorAngle(vectOldRotation, vectNewRotation);
            rotationPositive = Transform.Rotation(angle, secondConcentricity.RotationCenterPoint);
            rotationNegative = Transform.Rotation(-angle, secondConcentricity.RotationCenterPoint);

            // The test copies start from p2, the point being swung onto chosenPoint.
            newRotationCopyPositive = p2;
            newRotationCopyNegative = p2;
            newRotationCopyPositive.Transform(rotationPositive);
            newRotationCopyNegative.Transform(rotationNegative);

            distPosRotated = newRotationCopyPositive.DistanceTo(chosenPoint);
            distNegRotated = newRotationCopyNegative.DistanceTo(chosenPoint);

            // Same sign choice as above; a tie applies the negative rotation.
            if (distPosRotated < distNegRotated)
            {
                RhinoDoc.ActiveDoc.Objects.Transform(secondConcentricity.firstObjectGuid, rotationPositive, true);
            }
            else
            {
                RhinoDoc.ActiveDoc.Objects.Transform(secondConcentricity.firstObjectGuid, rotationNegative, true);
            }

            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Used when the caller's second and third circles do cross. The caller passes the
        /// circle2/circle3 crossings as intersections and the circle1/circle2 crossings as
        /// intersectionsOther. Steps run in order: slide concentricities[1]'s first part, turn
        /// parentObject about the hole centre, pick chosenPoint, turn the second part, then turn a
        /// third part about secondConcentricity's centre. Finally newRotation is stored as a
        /// rotation centre.
        /// </summary>
        private void HandleIntersections(
            RhinoDoc doc,
            csConcentricity firstConcentricity,
            csConcentricity secondConcentricity,
            Point3d p1,
            Point3d p2,
            Point3d newRotation,
            List<csConcentricity> concentricities,
            Guid parentObject,
            BrepFace secondHole,
            Circle circle1,
            Circle circle2,
            ref Circle circle3,
            CurveIntersections intersections,
            CurveIntersections intersectionsOther)
        {
            // Fallback for the third part: the first object id in the joint list, reading each
            // joint's first then second id, that is not parentObject.
            Guid otherSelectObject = GetOtherSelectObject(concentricities, parentObject);
            // This is the offset that moves p1 onto its nearest point on circle1. Example: circle1
            // centred at the origin with radius 5 and p1 at (6,0,0) give (5,0,0), so the offset is
            // (-1,0,0).
            Vector3d setDif = circle1.ClosestPoint(p1) - p1;
            Transform translate = Transform.Translation(setDif);

            // p2 is shifted by the same offset, giving the position RotateSecondObject aims from.
            Point3d afterTransPoint3 = p2;
            afterTransPoint3.Transform(translate);

            // concentricities needs at least two entries here; its second joint's first object is
            // the part that slides.
            doc.Objects.Transform(concentricities[1].firstObjectGuid, translate, true);
            doc.Views.Redraw();

            // The angle runs from the hole centre to the old joint point and to p1's landing point
            // on circle1, and is unsigned, so ApplyRotationToObject tries both signs.
            var vectOldRotation = secondHole.GetBoundingBox(true).Center - newRotation;
            var vectNewRotation = secondHole.GetBoundingBox(true).Center - circle1.ClosestPoint(p1);
            double angle = Vector3d.VectorAngle(vectOldRotation, vectNewRotation);

            Transform rotationPositive = Transform.Rotation(angle, secondHole.GetBoundingBox(true).Center);
            Transform rotationNegative = Transform.Rotation(-angle, secondHole.GetBoundingBox(true).Center);

            // parentObject turns about the hole centre, with whichever sign brings newRotation
            // nearer the point on circle1.
            ApplyRotationToObject(doc, parentObject, newRotation, rotationPositive,
                rotationNegative, circle1.ClosestPoint(p1));
            doc.Views.Redraw();

            // chosenPoint is the crossing nearest p2, taken from the circle2/circle3 set when it
            // has exactly two points, else from the circle1/circle2 set. It is Unset if neither
            // set has exactly two.
            Point3d chosenPoint =
                CalculateChosenPoint(p2, intersections, intersectionsOther);
            doc.Views.Redraw();

            // The rotation comes from the ref circles and the shifted p2; RotateSecondObject
            // returns without moving anything when circle2 and circle3 do not cross exactly twice.
            RotateSecondObject(doc, firstConcentricity, concentricities, chosenPoint,
                afterTransPoint3, ref circle3, ref circle2, ref circle1, p1, p2);
            doc.Views.Redraw();

            // When a fourth joint exists and has a non-empty first object id, that object replaces
            // the fallback as the third part.
            if (concentricities.Count > 3 && concentricities[3]?.firstObjectGuid != Guid.Empty)
            {
                otherSelectObject = concentricities[3].firstObjectGuid;
            }

            RotateThirdObject(doc, secondConcentricity, chosenPoint, p2, otherSelectObject);
            // The id string is parsed as a position in csConnections.Concentricities; a
            // non-numeric id skips storing newRotation.
            if (int.TryParse(firstConcentricity.id, out int index))
            {
                csConnections.Concentricities[index].RotationCenterPoint = newRotation;
            }

            doc.Views.Redraw();
        }

        /// <summary>
        /// Pairs each circle, in list order, with the nearest later circle not yet paired, measured
        /// centre to centre, and returns the midpoint of each pair. Example: centres (0,0,0),
        /// (0,0,2), (10,0,0), (10,0,2) pair as 0-1 and 2-3, giving (0,0,1) and (10,0,1). It returns
        /// an empty list for a missing object, a non-Brep, or no circles, and a circle left without
        /// a partner adds nothing.
        /// </summary>
        public static List<Point3d> GetCirclePairCentersFromObject(RhinoDoc doc, Guid objectGuid)
        {
            List<Point3d> centers = new List<Point3d>();

            RhinoObject rhObj = doc.Objects.Find(objectGuid);
            if (rhObj == null)
                return centers;

            Brep brep = rhObj.Geometry as Brep;
            if (brep == null)
                return centers;

            // Circles are read from a duplicate, so the document's own Brep is not handed to
            // GetCirclesFromBrep.
            brep = brep.DuplicateBrep();

            List<Circle> allCircles = MechanismBrepConduit.GetCirclesFromBrep(brep);
            if (allCircles == null || allCircles.Count == 0)
                return centers;

            List<(Circle, Circle)> pairs = new List<(Circle, Circle)>();
            HashSet<int> assigned = new HashSet<int>();
            // The outer loop stops before the last circle, which has no later partner to look for.
            for (int i = 0; i < allCircles.Count - 1; i++)
            {
                if (assigned.Contains(i))
                    continue;
                double minDist = double.MaxValue;
                int bestIdx = -1;
                for (int j = i + 1; j < allCircles.Count; j++)
                {
                    if (assigned.Contains(j))
                        continue;
                    double d = allCircles[i].Center.DistanceTo(allCircles[j].Center);
                    if (d < minDist)
                    {
                        minDist = d;
                        bestIdx = j;
                    }
                }

                // bestIdx stays -1 only when every later circle is already paired, and then circle
                // i is left unpaired.
                if (bestIdx != -1)
                {
                    pairs.Add((allCircles[i], allCircles[bestIdx]));
                    assigned.Add(i);
                    assigned.Add(bestIdx);
                }
            }
            // Вычисляем центр между центрами пары окружностей для каждой пары.
            foreach ((Circle c1, Circle c2) in pairs)
            {
                // Each pair contributes the plain average of its two centres.
                double cx = (c1.Center.X + c2.Center.X) / 2.0;
                double cy = (c1.Center.Y + c2.Center.Y) / 2.0;
                double cz = (c1.Center.Z + c2.Center.Z) / 2.0;
                Point3d middlePoint = new Point3d(cx, cy, cz);
                centers.Add(middlePoint);
            }

            return centers;
        }

        /// <summary>
        /// Flattens each joint into its first and second object ids in list order, drops
        /// parentObject, and removes repeats while keeping the first occurrence. Example: joints
        /// (A,B) and (B,C) with parent A give [B, C], so B is returned.
        /// </summary>
        private Guid GetOtherSelectObject(List<csConcentricity> concentricities, Guid parentObject)
        {
            var otherObjects = concentricities
                .SelectMany(c => new[] { c.firstObjectGuid, c.secondObjectGuid })
                .Where(g => g != parentObject)
                .Distinct()
                .ToList();

            // An empty result, as when every joint involves only parentObject, gives Guid.Empty.
            return otherObjects.Count > 0 ? otherObjects[0] : Guid.Empty;
        }

        /// <summary>
        /// Applies to objectId whichever of the two rotations moves a copy of referencePoint nearer
        /// targetPoint. A tie applies rotationNegative; the reference point itself is not changed
        /// because Point3d is copied by value.
        /// </summary>
        private void ApplyRotationToObject(
            RhinoDoc doc,
            Guid objectId,
            Point3d referencePoint,
            Transform rotationPositive,
            Transform rotationNegative,
            Point3d targetPoint)
        {
            Point3d rotatedPositive = referencePoint;
            Point3d rotatedNegative = referencePoint;
            rotatedPositive.Transform(rotationPositive);
            rotatedNegative.Transform(rotationNegative);

            double distPositive = rotatedPositive.DistanceTo(targetPoint);
            double distNegative = rotatedNegative.DistanceTo(targetPoint);

            // Example: +angle leaves the point 0.2 from the target and -angle leaves it 3.1, so
            // the positive rotation moves the object.
            if (distPositive < distNegative)
                doc.Objects.Transform(objectId, rotationPositive, true);
            else
                doc.Objects.Transform(objectId, rotationNegative, true);

            doc.Views.Redraw();
        }

        /// <summary>
        /// Takes the first set when it holds exactly two crossings, otherwise the second set under
        /// the same rule, and returns the crossing nearer reference. When neither set has exactly
        /// two, the result is Point3d.Unset. Example: crossings at distance 1 and 4 from reference
        /// give the first one.
        /// </summary>
        private Point3d CalculateChosenPoint(
            Point3d reference,
            CurveIntersections intersections,
            CurveIntersections intersectionsOther)
        {
            Point3d chosenPoint = Point3d.Unset;
            // A null set or a set of any other size falls through to the other set.
            if (intersections != null && intersections.Count == 2)
            {
                Point3d p0 = intersections[0].PointA;
                Point3d p1 = intersections[1].PointA;
                chosenPoint = p0.DistanceTo(reference) < p1.DistanceTo(reference) ? p0 : p1;
            }
            else if (intersectionsOther != null && intersectionsOther.Count == 2)
            {
                Point3d p0 = intersectionsOther[0].PointA;
                Point3d p1 = intersectionsOther[1].PointA;
                chosenPoint = p0.DistanceTo(reference) < p1.DistanceTo(reference) ? p0 : p1;
            }

            return chosenPoint;
        }

        /// <summary>
        /// Turns otherSelectObject about secondConcentricity's rotation centre by the unsigned
        /// angle between the directions to p2 and to chosenPoint. The sign is chosen by where p2
        /// lands.
        /// </summary>
        private void RotateThirdObject(
            RhinoDoc doc,
            csConcentricity secondConcentricity,
            Point3d chosenPoint,
            Point3d p2,
            Guid otherSelectObject)
        {
            // Both vectors start at the joint centre, so the rotation swings p2's direction onto
            // chosenPoint's direction about that pivot.
            var vectOldRotation = secondConcentricity.RotationCenterPoint - p2;
            var vectNewRotation = secondConcentricity.RotationCenterPoint - chosenPoint;

            double angle = Vector3d.VectorAngle(vectOldRotation, vectNewRotation);
            Transform r1 = Transform.Rotation(angle, secondConcentricity.RotationCenterPoint);
            Transform r2 = Transform.Rotation(-angle, secondConcentricity.RotationCenterPoint);
            ApplyRotationToObject(doc, otherSelectObject, p2, r1, r2, chosenPoint);
        }

        /// <summary>
        /// True only when the list holds exactly four joints and every one of them has
        /// OtherCenterPoint set.
        /// </summary>
        private bool IsCircle(List<csConcentricity> allConcentricities)
        {
            if (allConcentricities.Count != 4)
                return false;
            return allConcentricities.All(c => c.OtherCenterPoint != null) && allConcentricities.Count > 2;
        }

        /// <summary>
        /// Turns concentricities[1]'s first object about the point of circle1 nearest p1, which is
        /// where HandleIntersections slid that joint. The chosen sign brings afterTransPoint nearer
        /// chosenPoint. Nothing moves if concentricities[1]'s second object is not a Brep, or if
        /// circle2 and circle3 do not cross exactly twice at the document's absolute tolerance.
        /// </summary>
        private void RotateSecondObject(
            RhinoDoc doc,
            csConcentricity firstConcentricity,
            List<csConcentricity> concentricities,
            Point3d chosenPoint,
            Point3d afterTransPoint,
            ref Circle circle3,
            ref Circle circle2,
            ref Circle circle1,
            Point3d p1,
            Point3d p2)
        {
            var object2 = doc.Objects.FindId(concentricities[1].secondObjectGuid);
            Brep brep = object2?.Geometry as Brep;
            if (brep == null)
                return;
            CurveIntersections newIntersections = Intersection.CurveCurve(
                circle2.ToNurbsCurve(),
                circle3.ToNurbsCurve(),
                doc.ModelAbsoluteTolerance, doc.ModelAbsoluteTolerance
            );

            // Only the number of crossings is checked; the crossing points themselves are not read
            // here.
            if (newIntersections.Count != 2)
                return;

            // The pivot is recomputed from circle1 and p1 exactly as in HandleIntersections, so it
            // matches the slid joint position.
            Point3d newCenter = circle1.ClosestPoint(p1);
            Vector3d vOldRot = newCenter - chosenPoint;
            Vector3d vNewRot = newCenter - afterTransPoint;

            double angle = Vector3d.VectorAngle(vOldRot, vNewRot);
            Transform r1 = Transform.Rotation(angle, newCenter);
            Transform r2 = Transform.Rotation(-angle, newCenter);

            Point3d afterTransPoint2 = afterTransPoint;
            afterTransPoint2.Transform(r1);
            Point3d afterTransPoint3 = afterTransPoint;
            afterTransPoint3.Transform(r2);

            double d1 = afterTransPoint2.DistanceTo(chosenPoint);
            double d2 = afterTransPoint3.DistanceTo(chosenPoint);

            // The rotation goes to the first object of the second joint, the same part that
            // HandleIntersections translated; a tie applies r2.
            if (d1 < d2)
                doc.Objects.Transform(concentricities[1].firstObjectGuid, r1, true);
            else
                doc.Objects.Transform(concentricities[1].firstObjectGuid, r2, true);

            doc.Views.Redraw();
        }

        /// <summary>
        /// Returns the joints whose fixationId equals the argument, in csConnections order. Callers
        /// index entries 0, 1 and 3 of this list, so that order matters.
        /// </summary>
        public List<csConcentricity> GetConcentricitiesForFixation(int fixationId)
        {
            return csConnections.Concentricities
                .Where(c => c.fixationId == fixationId)
                .ToList();
        }

        /// <summary>
        /// Draws a world-XY circle around each joint's rotation centre, with a radius reaching that
        /// joint's hole centre. It takes the crossing of the two circles nearest the second hole's
        /// centre and turns each object about its own joint centre so its hole centre moves toward
        /// that crossing. When the circles have no point crossing, nothing moves.
        /// </summary>
        public static void AlignConcentricities(
            Guid firstObjectId,
            Guid secondObjectId,
            BrepFace firstHole,
            BrepFace secondHole,
            csConcentricity firstConcentricity,
            csConcentricity secondConcentricity)
        {
            // Each radius is the distance from a joint's rotation centre to the bounding-box
            // centre of its hole face. Example: centre (0,0,0) and hole centre (3,4,0) give a
            // radius of 5.
            double firstRadius = firstHole
                .GetBoundingBox(true).Center
                .DistanceTo(firstConcentricity.RotationCenterPoint);
            double secondRadius = secondHole
                .GetBoundingBox(true).Center
                .DistanceTo(secondConcentricity.RotationCenterPoint);

            var firstCircle = new Circle(
                new Plane(firstConcentricity.RotationCenterPoint, Vector3d.ZAxis),
                firstRadius);
            var secondCircle = new Circle(
                new Plane(secondConcentricity.RotationCenterPoint, Vector3d.ZAxis),
                secondRadius);

            Curve c1 = firstCircle.ToNurbsCurve();
            Curve c2 = secondCircle.ToNurbsCurve();
            // Circles are crossed with a 0.001 tolerance, tighter than the 0.1 used in the loop
            // code.
            CurveIntersections intersections = Intersection.CurveCurve(c1, c2, 0.001, 0.001);

            Point3d chosenPoint = secondHole.GetBoundingBox(true).Center;
            Point3d? chosenIntersection = null;
            double minDist = double.MaxValue;
            foreach (var ev in intersections)
            {
                // Overlap events are skipped; only point crossings can become the target.
                if (ev.IsPoint)
                {
                    var dist = ev.PointA.DistanceTo(chosenPoint);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        chosenIntersection = ev.PointA;
                    }
                }
            }

            // With no point crossing both circles are left apart and the method returns before any
            // transform.
            if (!chosenIntersection.HasValue) return;
            var hole1Center = firstHole.GetBoundingBox(true).Center;
            var vectFirstFirst = firstConcentricity.RotationCenterPoint - hole1Center;
            var vectFirstTarget = firstConcentricity.RotationCenterPoint - chosenIntersection.Value;
            double angleFirst = Vector3d.VectorAngle(vectFirstFirst, vectFirstTarget);
            // Unlike the Z-axis rotations elsewhere, this one turns about an axis through the
            // joint centre along the Y axis of firstConcentricity's RotationAxisPlane.
            Transform xformPosFirst = Transform.Rotation(angleFirst,
                firstConcentricity.RotationAxisPlane.YAxis,
                firstConcentricity.RotationCenterPoint);
            Transform xformNegFirst = Transform.Rotation(-angleFirst,
                firstConcentricity.RotationAxisPlane.YAxis,
                firstConcentricity.RotationCenterPoint);

            // The hole centre is copied twice to test each sign without changing hole1Center.
            Point3d fCopyPos = hole1Center;
            Point3d fCopyNeg = hole1Center;
            fCopyPos.Transform(xformPosFirst);
            fCopyNeg.Transform(xformNegFirst);

            double posDistFirst = fCopyPos.DistanceTo(chosenIntersection.Value);
            double negDistFirst = fCopyNeg.DistanceTo(chosenIntersection.Value);

            // A tie between the two distances picks the negative rotation.
            Transform bestTransFirst = (posDistFirst < negDistFirst) ? xformPosFirst : xformNegFirst;

            RhinoDoc.ActiveDoc.Objects.Transform(firstObjectId, bestTransFirst, true);
            // The second hole centre is read from the face after the first object has moved.
            var hole2Center = secondHole.GetBoundingBox(true).Center;
            var vectSecondFirst = secondConcentricity.RotationCenterPoint - hole2Center;
            var vectSecondTarget = secondConcentricity.RotationCenterPoint - chosenIntersection.Value;
            double angleSecond = Vector3d.VectorAngle(vectSecondFirst, vectSecondTarget);

            Transform xformPosSecond = Transform.Rotation(angleSecond,
                firstConcentricity.RotationAxisPlane.YAxis,
                secondConcentricity.RotationCenterPoint);
            Transform xformNegSecond = Transform.Rotation(-angleSecond,
                firstConcentricity.RotationAxisPlane.YAxis,
                secondConcentricity.RotationCenterPoint);

            Point3d sCopyPos = hole2Center;
            Point3d sCopyNeg = hole2Center;
            sCopyPos.Transform(xformPosSecond);
            sCopyNeg.Transform(xformNegSecond);

            double posDistSecond = sCopyPos.DistanceTo(chosenIntersection.Value);
            double negDistSecond = sCopyNeg.DistanceTo(chosenIntersection.Value);

            Transform bestTransSecond = (posDistSecond < negDistSecond) ? xformPosSecond : xformNegSecond;

            RhinoDoc.ActiveDoc.Objects.Transform(secondObjectId, bestTransSecond, true);
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        /// <summary>
        /// Returns the object, its reference, the picked face and a centre point. It uses a
        /// pre-selected ObjRef when given, then a pre-selected object, and otherwise asks the user
        /// for a curve or surface with sub-object picking. On cancel, a block instance, or a pick
        /// that is neither a face nor a circle, every field of the result is null or Unset.
        /// </summary>
        private (RhinoObject obj, ObjRef objRef, BrepFace face, Point3d center) SelectOrUseObject(
            RhinoDoc doc,
            string label,
            ObjRef preSelectedObjRef = null,
            RhinoObject preSelectedObject = null)
        {
            ObjRef resultRef = null;
            RhinoObject resultObj = null;
            BrepFace resultFace = null;
            Point3d resultCenter = Point3d.Unset;

            // The flag is cleared during the pick and restored in the finally block, on every
            // return path, to its value from before the call.
            bool savedFlag = csFlags.recursiveFlag;
            csFlags.recursiveFlag = false;

            try
            {
                // A passed ObjRef takes priority over a passed object; the object is then read
                // from the reference.
                if (preSelectedObjRef != null)
                {
                    resultRef = preSelectedObjRef;
                    resultObj = resultRef.Object();
                }
                else if (preSelectedObject != null)
                {
                    resultObj = preSelectedObject;
                    resultRef = new ObjRef(resultObj);
                }
                else
                {
                    // Only curves and surfaces can be picked, and sub-object picking lets a single
                    // face of a Brep be chosen.
                    var go = new GetObject
                    {
                        GeometryFilter = ObjectType.Curve | ObjectType.Surface,
                        SubObjectSelect = true,
                        DeselectAllBeforePostSelect = true
                    };
                    go.SetCommandPrompt($"Select {label} Object for Concentricity");
                    // Pre-selection is switched off, so the user always picks after the prompt,
                    // even if objects were already selected.
                    go.EnablePreSelect(false, true);
                    go.Get();
                    if (go.CommandResult() != Result.Success)
                        return (null, null, null, Point3d.Unset);

                    resultRef = go.Object(0);
                    if (resultRef == null)
                        return (null, null, null, Point3d.Unset);

                    resultObj = resultRef.Object();
                }
                if (resultObj == null)
                    return (null, null, null, Point3d.Unset);

                // Отказываемся от блоков
                if (resultObj.ObjectType == ObjectType.InstanceReference)
                {
                    RhinoApp.WriteLine("Block instances are not allowed. Please select a surface or a curve.");
                    return (null, null, null, Point3d.Unset);
                }

                // A picked face wins. Its centre is the face's bounding-box centre; a curve is
                // used only when TryGetCircle finds a circle, and then the circle's centre is
                // used.
                if (resultRef.Face() != null)
                {
                    resultFace = resultRef.Face();
                    resultCenter = resultFace.GetBoundingBox(true).Center;
                }
                else if (resultRef.Curve() != null && resultRef.Curve().TryGetCircle(out Circle c))
                {
                    resultCenter = c.Center;
                }
                else
                {
                    RhinoApp.WriteLine($"{label} object is neither a surface face nor a circle.");
                    return (null, null, null, Point3d.Unset);
                }

                // resultFace stays null for a circle pick, so callers must allow a missing hole
                // face.
                return (resultObj, resultRef, resultFace, resultCenter);
            }
            finally
            {
                // Runs on every return inside the try, including the early failures.
                csFlags.recursiveFlag = savedFlag;
            }
        }

        /// <summary>
        /// Moves the part that should move so its picked centre lands on the other part's centre,
        /// creates the joint, links it into the fixation and joint graph, and writes user strings
        /// on the objects. Roles are swapped when needed so that a fixed part, or a part whose
        /// joints reach a fixation, stays where it is as the second object. Which branch builds the
        /// joint depends on whether either object has a fixation and whether each already has
        /// joints. Returns Failure with a message when a check refuses the joint.
        /// </summary>
        public Result ExecuteConcentricity(
            RhinoDoc doc,
            RhinoObject firstObject,
            RhinoObject secondObject,
            ObjRef firstRef,
            ObjRef secondRef,
            BrepFace firstHole,
            BrepFace secondHole,
            Point3d firstRotationCenter,
            Point3d secondRotationCenter)
        
        {
            // The replace and delete handlers are detached for the whole command, because every
            // Transform call below replaces a document object and would otherwise re-enter those
            // handlers mid-edit. They are attached again on the success path at the end, and by
            // ExecuteConcentricityCreation after any other return.
            RhinoDoc.ReplaceRhinoObject -=
                csEventHandler.OnReplaceRhinoObject;
            // The delete handler is removed together with the replace handler, for the same
            // reason.
            RhinoDoc.DeleteRhinoObject -=
                csEventHandler.DeleteRhinoObject;

            // The flag is true while the first fixation lookups run and is set false again before
            // the second lookups.
            csFlags.recursiveFlag = true;

            // Each object stores its own id under "GUID"; these attribute changes are committed
            // further down.
            firstObject.Attributes.SetUserString("GUID", firstObject.Id.ToString());
            secondObject.Attributes.SetUserString("GUID", secondObject.Id.ToString());

            // The new joint's index is read before any branch runs; the counter is increased only
            // on the success path at the end.
            int concentricityIndex = csConnections.ConcentricitiesNumber;

            // The panel must be open and be a ucMain, because the new joint is shown through it at
            // the end.
            RhinoPanelManager.EnsurePanelOpen();
            if (Panels.GetPanel(csFlags.PanelId) is not ucMain panelControl)
                return Result.Failure;
            csConcentricity newC = null;
            Guid firstObjectId = firstObject.Id;
            Guid secondObjectId = secondObject.Id;
            if (secondObject == null)
                return Result.Failure;

            Brep brepToTransform = null;
            if (secondObject.Geometry is Brep b)
                brepToTransform = b;

            // GetFixationValue returns -1 for an object without a fixation, going by the checks
            // here; a joint between two fixed parts is refused.
            int fixationIdForFirst = csConnections.GetFixationValue(firstObject);
            int fixationIdForSecond = csConnections.GetFixationValue(secondObject);
            if (fixationIdForFirst != -1 && fixationIdForSecond != -1)
            {
                RhinoApp.WriteLine("Both objects have a Fixation. Concentricity cannot be created.");
                return Result.Failure;
            }

            csFlags.recursiveFlag = false;
            int existingFixIdForFirst = csConnections.GetFixationValue(firstObject);
            int existingFixIdForSecond = csConnections.GetFixationValue(secondObject);
            // When both values are set the second object's fixation is preferred; when neither is
            // set fixationId is -1.
            int fixationId = existingFixIdForSecond != -1
                ? existingFixIdForSecond
                : existingFixIdForFirst;

            List<int> firstConcentricityIds = csConnections.GetConcentricityValues(firstObject);
            List<int> secondConcentricityIds = csConnections.GetConcentricityValues(secondObject);
            // The fixation is looked up by its string id and is null when none matches.
            csFixation currentFixation =
                csConnections.Fixations
                    .Where(f => f.id == fixationId.ToString())
                    .FirstOrDefault();

            // These are the joints of that fixation before the new joint is added; the loop code
            // below indexes them by position.
            var existingConcentricities = GetConcentricitiesForFixation(fixationId);
            // This is the first joint in the list that touches the first object, from either side;
            // it is null when there is none.
            csConcentricity firstObjectConcentricity =
                csConnections.Concentricities.FirstOrDefault(c =>
                    c.firstObjectGuid == firstObject.Id ||
                    c.secondObjectGuid == firstObject.Id);
            bool needConcentricityCheck = false;
            bool isSwapped = false;
            // The first object is the one translated later. With a fixation whose two nodes are
            // taken and joints on both objects, the graph search below decides the roles.
            // Otherwise, if the first object is fixed, the roles swap so the fixed object becomes
            // second and the other one moves. The swap covers the objects, ids, centres, holes and
            // references, but not the existingFixId values.
            if (currentFixation != null)
            {
                if (currentFixation.rightNode != null && currentFixation.leftNode != null &&
                    firstConcentricityIds != null && firstConcentricityIds.Count > 0 && secondConcentricityIds != null &&
                    secondConcentricityIds.Count > 0)
                {
                    needConcentricityCheck = true;
                }
                else if (existingFixIdForFirst != -1)
                {
                    (firstObject, secondObject) = (secondObject, firstObject);
                    (firstObjectId, secondObjectId) = (secondObjectId, firstObjectId);
                    (firstRotationCenter, secondRotationCenter) =
                        (secondRotationCenter, firstRotationCenter);
                    (firstHole, secondHole) = (secondHole, firstHole);
                    (firstRef, secondRef) = (secondRef, firstRef);
                    isSwapped = true;
                }
            }
            else
            {
                // Without a fixation, the graph search runs unless both objects already have
                // joints, and only when the first object has a joint to start from.
                bool bothConcentric = existingFixIdForFirst == -1 && existingFixIdForSecond == -1 &&
                                      firstConcentricityIds.Count > 0 && secondConcentricityIds.Count > 0;
                if (!bothConcentric && firstObjectConcentricity != null)
                {
                    needConcentricityCheck = true;
                }
            }

            // A fresh visited set per search keeps each joint from being examined twice.
            if (needConcentricityCheck)
            {
                var visited = new HashSet<Guid>();
                // If the first object's joints lead to a fixation, the roles swap so that object
                // becomes second and is not translated.
                if (HasFixationSafe(firstObjectConcentricity, visited))
                {
                    (firstObject, secondObject) = (secondObject, firstObject);
                    (firstObjectId, secondObjectId) = (secondObjectId, firstObjectId);
                    (firstRotationCenter, secondRotationCenter) =
                        (secondRotationCenter, firstRotationCenter);
                    (firstHole, secondHole) = (secondHole, firstHole);
                    (firstRef, secondRef) = (secondRef, firstRef);
                }
            }

            // After any swap, this reference gives the object that will be moved.
            RhinoObject firstOb = firstRef.Object();
            if (firstOb == null)
            {
                RhinoApp.WriteLine("Could not find the parent object.");
                return Result.Failure;
            }

            GeometryBase parentGeo = firstOb.Geometry;
            if (parentGeo == null)
            {
                RhinoApp.WriteLine("The object geometry could not be retrieved.");
                return Result.Failure;
            }

            // These checks run before the mechanism id and the links are written, so a refused
            // joint leaves both parts as they were.
            if (HaveCommonConcentricity(firstOb, secondObject))
            {
                RhinoApp.WriteLine("Concentricity already exists.");
                return Result.Failure;
            }

            // A joint needs an anchor: at least one object must have a fixation or an existing
            // joint.
            if (existingFixIdForFirst == -1 && existingFixIdForSecond == -1 && firstConcentricityIds.Count == 0
                && secondConcentricityIds.Count == 0)
            {
                RhinoApp.WriteLine("Please create a fixation before adding concentricity.");
                return Result.Failure;
            }

            // Both objects receive the current mechanism id and the counter moves on, so the next
            // fixed joint gets a new id.
            if (existingFixIdForSecond != -1 || existingFixIdForFirst != -1)
            {
                firstObject.Attributes.SetUserString("NMmechanismaId",
                    csConnections.MechanismId.ToString());
                secondObject.Attributes.SetUserString("NMmechanismaId",
                    csConnections.MechanismId.ToString());
                csConnections.MechanismId++;
            }

            // If the second object has a mechanism id, the first object copies it, so a part
            // joined to a mechanism shares its id.
            var mechanismId = secondObject.Attributes.GetUserString("NMmechanismaId");
            if (!string.IsNullOrEmpty(mechanismId))
            {
                firstObject.Attributes.SetUserString("NMmechanismaId", mechanismId);
            }

            // Существущие конентрик информация
            var connectedFirst = secondObject.Attributes.GetUserString("ConnectedFirst");

            // If the second object already carries a real "ConnectedFirst", the new link is stored
            // as its "ConnectedSecond" and as the first object's "ConnectedFirst". Otherwise the
            // roles are the other way round. An empty value or "-1" counts as no link.
            if (!string.IsNullOrEmpty(connectedFirst) && connectedFirst != "-1")
            {
                secondObject.Attributes.SetUserString("ConnectedSecond", firstObject.Id.ToString());
                firstObject.Attributes.SetUserString("ConnectedFirst", secondObject.Id.ToString());
            }
            else
            {
                secondObject.Attributes.SetUserString("ConnectedFirst", firstObject.Id.ToString());
                firstObject.Attributes.SetUserString("ConnectedSecond", secondObject.Id.ToString());
            }

            // Commits the id, mechanism and link strings before any geometry is transformed.
            firstObject.CommitChanges();
            secondObject.CommitChanges();
            // Вычисляем вектор трансформации: от первой ко второй точке
            Vector3d translationVector = secondRotationCenter - firstRotationCenter;
            // Example: first centre (0,0,0) and second centre (5,0,0) give a shift of (5,0,0).
            Transform translation = Transform.Translation(translationVector);
            ObjectAttributes attributes = secondObject.Attributes;
            Guid newObjectId = firstOb.Id;
            // The moving part's groups are read so the whole group can be shifted together.
            int[] groupIds = firstOb.Attributes.GetGroupList();

            Point3d? otherCenterPoint = default;


            // The shift happens here only when the two objects do not both already have joints; in
            // the loop case it happens further down, and with no fixation AlignConcentricities
            // moves the parts instead.
            if (!(firstConcentricityIds.Count > 0 && secondConcentricityIds.Count > 0))
            {
                if (groupIds != null && groupIds.Length > 0)
                {
                    foreach (var id in groupIds)
                    {
                        RhinoObject[] groupObjects = RhinoDoc.ActiveDoc.Groups.GroupMembers(id);
                        foreach (var groupObject in groupObjects)
                        {
                            if (groupObject.Id == firstOb.Id)
                            {
                                // newObjectId takes the id returned by Transform, because newOb is
                                // looked up with it below.
                                newObjectId =
                                    RhinoDoc.ActiveDoc.Objects.Transform(firstOb.Id, translation, true);
                            }
                            else
                            {
                                RhinoDoc.ActiveDoc.Objects.Transform(groupObject.Id, translation, true);
                            }
                        }
                    }
                }
                else
                {
                    newObjectId =
                        RhinoDoc.ActiveDoc.Objects.Transform(firstOb.Id, translation, true);
                }
            }

            // newOb is the moved part as it is now in the document.
            var newOb = RhinoDoc.ActiveDoc.Objects.Find(newObjectId);

            int desiredFaceIndex = -1;

            // Finds the index of the face of the second hole's Brep whose bounding-box centre is
            // nearest the hole centre. The hole's own face is at distance 0, so it is found unless
            // an earlier face shares that centre. With no hole face the index stays -1.
            if (secondHole is { Brep: not null } && secondHole != null)
            {
                Point3d holeCenter = secondHole.GetBoundingBox(true).Center;
                double bestDist = double.MaxValue;
                for (int i = 0; i < secondHole.Brep.Faces.Count; i++)
                {
                    var f = secondHole.Brep.DuplicateBrep().Faces[i];
                    Point3d fc = f.GetBoundingBox(true).Center;
                    double dist = holeCenter.DistanceTo(fc);
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        desiredFaceIndex = i;
                    }
                }
            }

            // The joint plane has its origin at the target centre and its normal pointing from the
            // part toward that centre.
            Point3d finalCenter = secondRotationCenter;
            Vector3d finalTangent;
            // For a curve, the direction runs from its mid-length point to the centre. If those
            // points coincide, for example when the curve's midpoint sits on the centre, the
            // tangent at the middle of the domain is used.
            if (newOb.Geometry is Curve curveGeom)
            {
                Point3d mid = curveGeom.PointAtNormalizedLength(0.5);
                Vector3d tan = finalCenter - mid;
                if (tan.Length < RhinoMath.ZeroTolerance)
                    tan = curveGeom.TangentAt(curveGeom.Domain.Mid);
                finalTangent = tan;
            }
            else
            {
                Point3d objCenter = newOb.Geometry.GetBoundingBox(true).Center;
                finalTangent = finalCenter - objCenter;
            }

            // The Plane constructor takes finalTangent as the plane's normal.
            var normalPlane = new Plane(finalCenter, finalTangent);
            Vector3d transformVector = normalPlane.YAxis;
            Point3d rotationCenterConcentricity = Point3d.Unset;

            if (existingFixIdForSecond != -1 && existingFixIdForFirst != -1)
            {
                RhinoApp.WriteLine("Has Fixation Can not Move");
                return Result.Failure;
            }

            // Fixation branch: the new joint takes this fixation's id and hangs on its first free
            // node.
            if (existingFixIdForSecond != -1 || existingFixIdForFirst != -1)
            {
                fixationId = existingFixIdForSecond != -1 ? existingFixIdForSecond : existingFixIdForFirst;
                Point3d averagePoint = Point3d.Unset;
                if (csConnections.Fixations.Any(f => f.id == fixationId.ToString()))
                {
                    currentFixation =
                        csConnections.Fixations.First(f => f.id == fixationId.ToString());
                    // The new joint's id is the index as a string, and other code later parses it
                    // back to an int.
                    newC = new csConcentricity(
                        $"Concentricity {concentricityIndex}",
                        concentricityIndex.ToString(),
                        finalCenter,
                        otherCenterPoint,
                        null,
                        null,
                        currentFixation,
                        firstObjectId,
                        secondObjectId,
                        normalPlane,
                        brepToTransform,
                        desiredFaceIndex,
                        fixationId
                    );

                    // Присваиваем концентрику узлу фиксации (левый или правый)
                    if (currentFixation.leftNode == null)
                    {
                        // The left node is filled first, then the right one; if both are taken,
                        // newC gets no FixationNode.
                        currentFixation.leftNode = newC;
                        newC.FixationNode = currentFixation;
                    }
                    else if (currentFixation.rightNode == null)
                    {
                        currentFixation.rightNode = newC;
                        newC.FixationNode = currentFixation;
                    }

                    // Loop case: the fixation already has both nodes and both objects have joints,
                    // so this joint closes a loop.
                    if (currentFixation.rightNode != null && currentFixation.leftNode != null &&
                        firstConcentricityIds.Count > 0 && secondConcentricityIds.Count > 0)
                    {
                        // The new joint hangs on the first free side of the first object's first
                        // joint, and that joint points back from the opposite side. Both the
                        // object links and the string ids are set; if both sides are taken, no
                        // link is made.
                        int index1 = firstConcentricityIds[0];
                        csConcentricity firstConcentricity = csConnections.Concentricities[index1];
                        // Привязываем новый пирсинг к выбранному первому пирсингу
                        if (firstConcentricity.leftNodeConcentricity == null)
                        {
                            firstConcentricity.leftNodeConcentricity = newC;
                            newC.rightNodeConcentricity = firstConcentricity;
                            firstConcentricity.leftNodeConcentricityId = newC.id;
                            newC.rightNodeConcentricityId = firstConcentricity.id;
                        }
                        else if (firstConcentricity.rightNodeConcentricity == null)
                        {
                            firstConcentricity.rightNodeConcentricity = newC;
                            newC.leftNodeConcentricity = firstConcentricity;
                            firstConcentricity.rightNodeConcentricityId = newC.id;
                            newC.leftNodeConcentricityId = firstConcentricity.id;
                        }

                        // The circles of both parts of that joint are collected, read from
                        // duplicates; a part that is not a Brep contributes none.
                        var threeDobject1 = doc.Objects.Find(firstConcentricity.firstObjectGuid);
                        Brep brepObject1 = threeDobject1?.Geometry as Brep;

                        List<Circle> circlesBrep1 = new List<Circle>();
                        List<Circle> circlesBrep2 = new List<Circle>();
                        if (brepObject1 != null)
                        {
                            brepObject1 = brepObject1.DuplicateBrep();
                            circlesBrep1 = MechanismBrepConduit.GetCirclesFromBrep(brepObject1);
                        }

                        var threeDobject2 = doc.Objects.Find(firstConcentricity.secondObjectGuid);
                        Brep brepObject2 = threeDobject2?.Geometry as Brep;

                        if (brepObject2 != null)
                        {
                            brepObject2 = brepObject2.DuplicateBrep();
                            circlesBrep2 = MechanismBrepConduit.GetCirclesFromBrep(brepObject2);
                        }

                        // averagePoint is computed from both parts' circles; outside this branch
                        // it stays Unset.
                        averagePoint = csConcentricityAnalyzerHandler.GetAverageRotationCenter(
                            circlesBrep1, circlesBrep2, 2);
                        // In the loop case the moving part, with its groups, is shifted here,
                        // because the shift above was skipped for two already-jointed objects.
                        if (groupIds != null && groupIds.Length > 0)
                        {
                            foreach (var id in groupIds)
                            {
                                RhinoObject[] groupObjects = RhinoDoc.ActiveDoc.Groups.GroupMembers(id);
                                foreach (var groupObject in groupObjects)
                                {
                                    if (groupObject.Id == firstOb.Id)
                                    {
                                        newObjectId =
                                            RhinoDoc.ActiveDoc.Objects.Transform(firstOb.Id, translation, true);
                                    }
                                    else
                                    {
                                        RhinoDoc.ActiveDoc.Objects.Transform(groupObject.Id, translation,
                                            true);
                                    }
                                }
                            }
                        }
                        else
                        {
                            newObjectId =
                                RhinoDoc.ActiveDoc.Objects.Transform(firstOb.Id, translation, true);
                        }

                        RhinoDoc.ActiveDoc.Views.Redraw();
                    }

                    // Runs in the fixation case whenever both objects have joints and their first
                    // joints differ.
                    if (firstConcentricityIds.Count > 0 && secondConcentricityIds.Count > 0)
                    {
                        int index1 = firstConcentricityIds[0];
                        int index2 = secondConcentricityIds[0];
                        if (index1 != index2)
                        {
                            // After a role swap, the earlier joints are swapped as well, so
                            // firstConcentricity always belongs to the part that moved.
                            if (isSwapped)
                            {
                                (index1, index2) = (index2, index1);
                            }

                            csConcentricity firstConcentricity = csConnections.Concentricities[index1];
                            csConcentricity secondConcentricity = csConnections.Concentricities[index2];

                            // The centre taken from the circles moves with the part, so it is
                            // shifted by the same translation.
                            rotationCenterConcentricity = averagePoint;
                            Point3d oldCenterFirst = firstConcentricity.RotationCenterPoint;
                            rotationCenterConcentricity.Transform(translation);

                            // The average point exists only when this joint closes a loop; otherwise
                            // the earlier joint keeps its centre.
                            if (averagePoint.IsValid)
                                firstConcentricity.RotationCenterPoint = rotationCenterConcentricity;
                            // Reads secondConcentricity's centre before anything below changes it.
                            firstConcentricity.OtherCenterPoint = secondConcentricity.RotationCenterPoint;
                            // OtherCenterPoint is set on each side as the partner's center. This
                            // is done after firstConcentricity's center was replaced, so
                            // secondConcentricity points to the new value.
                            secondConcentricity.OtherCenterPoint = firstConcentricity.RotationCenterPoint;
                            newC.OtherCenterPoint = firstConcentricity.RotationCenterPoint;

                            // Same loop condition as above; only a closing joint rebuilds the
                            // loop.
                            if (currentFixation.rightNode != null && currentFixation.leftNode != null
                                                                  && firstConcentricityIds.Count > 0 &&
                                                                  secondConcentricityIds.Count > 0)
                            {
                                // oldRot is the centre from the circles before the shift and
                                // serves as the old joint point.
                                Point3d oldRot = averagePoint;
                                Point3d oldOtherCenter = firstConcentricity.rightNodeConcentricity?.RotationCenterPoint ?? Point3d.Unset;

                                Guid otherGuid =
                                    GetOtherSelectObject(existingConcentricities, firstOb.Id);
                                // existingConcentricities must hold at least two joints; the first
                                // object of the second one is the middle part, and its circle
                                // pairs give the link length.
                                var circleCenters =
                                    GetCirclePairCentersFromObject(doc, existingConcentricities[1].firstObjectGuid);
                                // Rotation centres are refreshed before the existing joints'
                                // centres are read below.
                                MechanismBrepConduit.UpdateRotationCenters(csConnections.Concentricities);
                                int indexExisting = 0;
                                // If joint 0 has no face index, joints 1 and 2 are compared
                                // instead of 0 and 1.
                                if (existingConcentricities[0].FaceIndex == -1)
                                {
                                    indexExisting = 1;
                                }

                                // oldOtherCenter becomes the nearer of the two joint centres to
                                // averagePoint. Example: distances 2 and 7 pick the one at 2; a
                                // tie picks the entry at indexExisting + 1.
                                if (averagePoint.DistanceTo(
                                        existingConcentricities[indexExisting + 1].RotationCenterPoint
                                    ) > averagePoint.DistanceTo(
                                        existingConcentricities[indexExisting].RotationCenterPoint))
                                {
                                    oldOtherCenter = existingConcentricities[indexExisting].RotationCenterPoint;
                                }
                                else
                                {
                                    oldOtherCenter = existingConcentricities[indexExisting + 1]
                                        .RotationCenterPoint;
                                }

                                // newRotation is where the old joint point lies after the part's
                                // shift.
                                Point3d newRotation = averagePoint;
                                newRotation.Transform(translation);
                                // baseRadius1 spans from the shifted centre to the second hole.
                                // baseRadius2 spans from oldOtherCenter to secondConcentricity's
                                // centre and is replaced below by the fourth joint's part length
                                // when that part has two circle pairs.
                                double baseRadius1 =
                                    rotationCenterConcentricity.DistanceTo(secondHole.GetBoundingBox(true).Center);
                                double baseRadius2 = oldOtherCenter.DistanceTo(
                                    secondConcentricity.RotationCenterPoint);
                                // The link length of the middle part is the distance between the
                                // midpoints of its two circle pairs. It needs at least two pairs,
                                // meaning four circles, on that part; without them the loop is left
                                // as it is.
                                double baseRadius3 = circleCenters.Count > 1 ? circleCenters[0].DistanceTo(circleCenters[1]) : 0;

                                // A fourth joint's first object, if it has two circle pairs, gives
                                // the second link length instead of the measured centre distance.
                                if (existingConcentricities.Count >= 4)
                                {
                                    var otherGuidSecond = existingConcentricities[3]?.firstObjectGuid ?? Guid.Empty;
                                    if (otherGuidSecond != Guid.Empty)
                                    {
                                        var circleCenters2 = GetCirclePairCentersFromObject(doc, otherGuidSecond);
                                        if (circleCenters2.Count > 1)
                                            baseRadius2 = circleCenters2[0].DistanceTo(circleCenters2[1]);
                                    }
                                }

                                // All three circles lie in world XY planes: one around the second
                                // hole, one around secondConcentricity's centre, and the middle
                                // link centred on the point of the first circle nearest oldRot.
                                Circle targetCircle1 = new Circle(
                                    new Plane(secondHole.GetBoundingBox(true).Center, Vector3d.ZAxis),
                                    baseRadius1);
                                Circle realCircle2 = new Circle(
                                    new Plane(secondConcentricity.RotationCenterPoint, Vector3d.ZAxis),
                                    baseRadius2);
                                Circle realCircle3 = new Circle(
                                    new Plane(targetCircle1.ClosestPoint(oldRot), Vector3d.ZAxis),
                                    baseRadius3);

                                // Crossings of the second circle with the middle link, at
                                // tolerance 0.1.
                                CurveIntersections intersectionsOther = Intersection.CurveCurve(
                                    realCircle2.ToNurbsCurve(),
                                    realCircle3.ToNurbsCurve(),
                                    0.1, 0.1
                                );
                                // Crossings of the hole circle with the second circle.
                                CurveIntersections intersections = Intersection.CurveCurve(
                                    targetCircle1.ToNurbsCurve(),
                                    realCircle2.ToNurbsCurve(),
                                    0.1, 0.1
                                );

                                // With fewer than two pairs on the middle part, only a message is
                                // written. When the second and middle circles do not cross,
                                // HandleNoIntersections runs with the hole and second circle
                                // crossings. Otherwise HandleIntersections runs, with the two
                                // crossing sets passed in reverse order.
                                if (circleCenters.Count < 2)
                                {
                                    RhinoApp.WriteLine("The middle part has no two holes to close the loop with.");
                                }
                                else if (intersectionsOther.Count() == 0)
                                {
                                    HandleNoIntersections(
                                        firstConcentricity,
                                        secondConcentricity,
                                        secondHole,
                                        oldRot,
                                        oldOtherCenter,
                                        newRotation,
                                        intersections,
                                        realCircle2,
                                        ref realCircle3,
                                        baseRadius3);
                                }
                                else
                                {
                                    HandleIntersections(
                                        RhinoDoc.ActiveDoc,
                                        firstConcentricity,
                                        secondConcentricity,
                                        oldRot,
                                        oldOtherCenter,
                                        newRotation,
                                        existingConcentricities,
                                        firstOb.Id,
                                        secondHole,
                                        targetCircle1,
                                        realCircle2,
                                        ref realCircle3,
                                        intersectionsOther,
                                        intersections);
                                }
                            }
                        }
                    }

                    // Centres are refreshed before newC joins the list, so the refresh covers only
                    // the earlier joints.
                    MechanismBrepConduit.UpdateRotationCenters(csConnections.Concentricities);
                    csConnections.Concentricities.Add(newC);
                }
            }
            else if (firstConcentricityIds.Count > 0 && secondConcentricityIds.Count == 0)
            {
                // Only the first object has joints: newC joins the first of them and inherits its
                // fixationId, with no fixation node.
                int index1 = firstConcentricityIds[0];
                csConcentricity conc = csConnections.Concentricities[index1];

                newC = new csConcentricity(
                    $"Concentricity {concentricityIndex}",
                    concentricityIndex.ToString(),
                    finalCenter,
                    otherCenterPoint,
                    null,
                    null,
                    null,
                    firstObjectId,
                    secondObjectId,
                    normalPlane,
                    brepToTransform,
                    desiredFaceIndex,
                    conc.fixationId
                );

                // The new joint takes the first free side of conc, with the mirrored side on newC;
                // if both sides of conc are taken, no link is made.
                if (conc.leftNodeConcentricity == null)
                {
                    conc.leftNodeConcentricity = newC;
                    newC.rightNodeConcentricity = conc;
                    conc.leftNodeConcentricityId = newC.id;
                    newC.rightNodeConcentricityId = conc.id;
                }
                else if (conc.rightNodeConcentricity == null)
                {
                    conc.rightNodeConcentricity = newC;
                    newC.leftNodeConcentricity = conc;
                    conc.rightNodeConcentricityId = newC.id;
                    newC.leftNodeConcentricityId = conc.id;
                }

                // The joint that was joined now refers to the new joint's centre.
                conc.OtherCenterPoint = finalCenter;
                csConnections.Concentricities.Add(newC);
            }
            else if (firstConcentricityIds.Count == 0 && secondConcentricityIds.Count > 0)
            {
                // Mirror of the case above for a second object that is the only one with joints.
                int index2 = secondConcentricityIds[0];
                csConcentricity conc = csConnections.Concentricities[index2];

                newC = new csConcentricity(
                    $"Concentricity {concentricityIndex}",
                    concentricityIndex.ToString(),
                    finalCenter,
                    otherCenterPoint,
                    null,
                    null,
                    null,
                    firstObjectId,
                    secondObjectId,
                    normalPlane,
                    brepToTransform,
                    desiredFaceIndex,
                    conc.fixationId
                );

                if (conc.leftNodeConcentricity == null)
                {
                    conc.leftNodeConcentricity = newC;
                    newC.rightNodeConcentricity = conc;
                    conc.leftNodeConcentricityId = newC.id;
                    newC.rightNodeConcentricityId = conc.id;
                }
                else if (conc.rightNodeConcentricity == null)
                {
                    conc.rightNodeConcentricity = newC;
                    newC.leftNodeConcentricity = conc;
                    conc.rightNodeConcentricityId = newC.id;
                    newC.leftNodeConcentricityId = conc.id;
                }

                // As in the first-only case, the joint that was joined gets the new centre as its
                // partner centre.
                conc.OtherCenterPoint = finalCenter;
                csConnections.Concentricities.Add(newC);
            }
            else if (firstConcentricityIds.Count > 0 && secondConcentricityIds.Count > 0)
            {
                // Both objects have joints and there is no fixation: the first joint of each is
                // used, and equal indices create nothing.
                int index1 = firstConcentricityIds[0];
                int index2 = secondConcentricityIds[0];

                // When both objects share their first joint, newC stays null and only the
                // attribute writes below run.
                if (index1 != index2)
                {
                    csConcentricity firstConcentricity = csConnections.Concentricities[index1];
                    csConcentricity secondConcentricity = csConnections.Concentricities[index2];

                    firstConcentricity.OtherCenterPoint = secondConcentricity.RotationCenterPoint;
                    secondConcentricity.OtherCenterPoint = firstConcentricity.RotationCenterPoint;

                    // The first object of each existing joint turns about its own centre so both
                    // holes meet at the circles' crossing.
                    AlignConcentricities(
                        firstConcentricity.firstObjectGuid,
                        secondConcentricity.firstObjectGuid,
                        firstHole,
                        secondHole,
                        firstConcentricity,
                        secondConcentricity);

                    // The new joint inherits the first joint's fixationId.
                    newC = new csConcentricity(
                        $"Concentricity {concentricityIndex}",
                        concentricityIndex.ToString(),
                        finalCenter,
                        otherCenterPoint,
                        null,
                        null,
                        null,
                        firstObjectId,
                        secondObjectId,
                        normalPlane,
                        brepToTransform,
                        desiredFaceIndex,
                        firstConcentricity.fixationId
                    );

                    // Linked first to the first joint's free side; newC takes the opposite side.
                    if (firstConcentricity.leftNodeConcentricity == null)
                    {
                        firstConcentricity.leftNodeConcentricity = newC;
                        newC.rightNodeConcentricity = firstConcentricity;
                        firstConcentricity.leftNodeConcentricityId = newC.id;
                        newC.rightNodeConcentricityId = firstConcentricity.id;
                    }
                    else if (firstConcentricity.rightNodeConcentricity == null)
                    {
                        firstConcentricity.rightNodeConcentricity = newC;
                        newC.leftNodeConcentricity = firstConcentricity;
                        firstConcentricity.rightNodeConcentricityId = newC.id;
                        newC.leftNodeConcentricityId = firstConcentricity.id;
                    }


                    // Then the second joint's free side points to newC, and newC uses whichever of
                    // its own sides is still free. Example: if newC.right already holds the first
                    // joint, the second joint becomes newC.left.
                    if (secondConcentricity.leftNodeConcentricity == null)
                    {
                        secondConcentricity.leftNodeConcentricity = newC;

                        if (newC.leftNodeConcentricity == null)
                        {
                            newC.leftNodeConcentricity = secondConcentricity;
                            secondConcentricity.leftNodeConcentricityId = newC.id;
                            newC.leftNodeConcentricityId = secondConcentricity.id;
                        }
                        else if (newC.rightNodeConcentricity == null)
                        {
                            newC.rightNodeConcentricity = secondConcentricity;
                            secondConcentricity.leftNodeConcentricityId = newC.id;
                            newC.rightNodeConcentricityId = secondConcentricity.id;
                        }
                    }

                    else if (secondConcentricity.rightNodeConcentricity == null)
                    {
                        secondConcentricity.rightNodeConcentricity = newC;

                        if (newC.leftNodeConcentricity == null)
                        {
                            newC.leftNodeConcentricity = secondConcentricity;
                            secondConcentricity.rightNodeConcentricityId = newC.id;
                            newC.leftNodeConcentricityId = secondConcentricity.id;
                        }
                        else if (newC.rightNodeConcentricity == null)
                        {
                            newC.rightNodeConcentricity = secondConcentricity;
                            secondConcentricity.rightNodeConcentricityId = newC.id;
                            newC.rightNodeConcentricityId = secondConcentricity.id;
                        }
                    }

                    // Its partner centre is the first joint's centre.
                    newC.OtherCenterPoint = firstConcentricity.RotationCenterPoint;

                    csConnections.Concentricities.Add(newC);

                    // The attributes are duplicated and written back through ModifyAttributes,
                    // together with the joint key, centre and face index.
                    ObjectAttributes updatedAttrs = newOb.Attributes.Duplicate();
                    updatedAttrs.SetUserString($"Concentricity {concentricityIndex}",
                        concentricityIndex.ToString());
                    // Here and on the shared path below the center is written as "x,y,z" in the
                    // invariant culture, the form ParseRotationCenter reads.
                    string strCenter = FormattableString.Invariant($"{finalCenter.X},{finalCenter.Y},{finalCenter.Z}");
                    updatedAttrs.SetUserString("RotationCenter", strCenter);
                    updatedAttrs.SetUserString("FaceIndex", desiredFaceIndex.ToString());
                    RhinoDoc.ActiveDoc.Objects.ModifyAttributes(newOb.Id, updatedAttrs, true);

                    ObjectAttributes attrSecondObject = secondObject.Attributes.Duplicate();
                    attrSecondObject.SetUserString($"Concentricity {concentricityIndex}",
                        concentricityIndex.ToString());
                    RhinoDoc.ActiveDoc.Objects.ModifyAttributes(secondObject.Id, attrSecondObject, true);

                    newOb.CommitChanges();
                    secondObject.CommitChanges();
                }
            }

            RhinoDoc.ActiveDoc.Views.Redraw();


            // Shared tail for every branch: the moved part gets the joint key, centre and face
            // index whatever branch ran.
            newOb.Attributes.SetUserString($"Concentricity {concentricityIndex}",
                concentricityIndex.ToString());
            string rotationCenterStr = FormattableString.Invariant($"{finalCenter.X},{finalCenter.Y},{finalCenter.Z}");
            newOb.Attributes.SetUserString("RotationCenter", rotationCenterStr);
            newOb.Attributes.SetUserString("FaceIndex", desiredFaceIndex.ToString());
            // Each member of each group of the moved part also gets the joint key and is
            // committed.
            if (groupIds != null)
            {
                foreach (int groupId in groupIds)
                {
                    RhinoObject[] groupObjects = RhinoDoc.ActiveDoc.Groups.GroupMembers(groupId);
                    foreach (var groupObject in groupObjects)
                    {
                        var groupObject1 = RhinoDoc.ActiveDoc.Objects.Find(groupObject.Id);

                        if (groupObject1 != null)
                        {
                            groupObject1.Attributes.SetUserString($"Concentricity {concentricityIndex}",
                                concentricityIndex.ToString());
                            groupObject1.CommitChanges();
                        }
                    }
                }

                newOb.CommitChanges();
            }
            else
            {
                // Without a groups array the object is looked up again by the id from the last
                // transform before the strings are written; the second object also gets the joint
                // key here.
                newOb = RhinoDoc.ActiveDoc.Objects.Find(newObjectId);

                newOb.Attributes.SetUserString($"Concentricity {concentricityIndex}",
                    concentricityIndex.ToString());
                newOb.Attributes.SetUserString("RotationCenter",
                    FormattableString.Invariant($"{finalCenter.X},{finalCenter.Y},{finalCenter.Z}"));
                newOb.Attributes.SetUserString("FaceIndex", desiredFaceIndex.ToString());
                secondObject.Attributes.SetUserString($"Concentricity {concentricityIndex}",
                    concentricityIndex.ToString());

                newOb.CommitChanges();
                secondObject.CommitChanges();
            }


            // The counter rises only here, so each successful run uses the next index.
            csConnections.ConcentricitiesNumber++;
            panelControl.AddToView();
            RhinoDoc.ActiveDoc.Views.Redraw();
            csFlags.recursiveFlag = false;
            // After the new joint is added, a fixation that now holds exactly four joints, each
            // with a partner centre, has all its joints marked isCircle.
            var allConc = GetConcentricitiesForFixation(fixationId);
            bool isFullCircle = IsCircle(allConc);
            if (isFullCircle)
                foreach (var c in allConc)
                    c.isCircle = true;
            // This re-attaches the handlers removed at the start. ExecuteConcentricityCreation
            // restores them, and clears the flag, after each early return above.
            RhinoDoc.DeleteRhinoObject +=
                csEventHandler.DeleteRhinoObject;
            RhinoDoc.ReplaceRhinoObject +=
                csEventHandler.OnReplaceRhinoObject;
            return Result.Success;
        }

        /// <summary>
        /// Picks both objects and runs ExecuteConcentricity. A cancelled pick returns before any
        /// handler is removed. After a failed run the flag is cleared and the handlers are attached
        /// again, because ExecuteConcentricity reattaches them only on success.
        /// </summary>
        private Result ExecuteConcentricityCreation(RhinoDoc doc)
        {
            var (firstObject, firstRef, firstHole, firstRotationCenter) =
                SelectOrUseObject(doc, "first");
            // A failed first pick stops the run before the second prompt.
            if (firstObject == null)
                return Result.Failure;

            var (secondObject, secondRef, secondHole, secondRotationCenter) =
                SelectOrUseObject(doc, "second");
            if (secondObject == null)
                return Result.Failure;

            // No pre-selected references are used, so both objects come from the interactive
            // picks.
            var result = ExecuteConcentricity(doc, firstObject, secondObject, firstRef, secondRef, firstHole,
                secondHole,
                firstRotationCenter, secondRotationCenter);
            // Restores the shared state that the early returns in ExecuteConcentricity leave
            // changed.
            if (result != Result.Success)
            {
                csFlags.recursiveFlag = false;
                RhinoDoc.DeleteRhinoObject +=
                    csEventHandler.DeleteRhinoObject;
                RhinoDoc.ReplaceRhinoObject +=
                    csEventHandler.OnReplaceRhinoObject;
            }
            return result;
        }

        /// <summary>
        /// The command reports Success whatever the outcome; refusals and failures reach the user
        /// only through command-line messages.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ExecuteConcentricityCreation(doc);
            return Result.Success;
        }
    }
}
