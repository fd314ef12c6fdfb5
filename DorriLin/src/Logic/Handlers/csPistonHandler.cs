/*
 * Static helpers for a Rhino mechanism plugin in two groups. The geometry helpers cut edges, build
 * an edge-aligned bounding box and pick which way to rotate. The link helpers read and write user
 * strings on document objects: ConnectedFirst, ConnectedSecond, Tangency, Fixation, RotationCenter
 * and NMmechanismaId. ApplyTangencyUserStrings writes the ConnectedFirst/ConnectedSecond links
 * that the chain, tangency and connection lookups later follow. ApplyHighlightAndTransform
 * restores shapes from csConnections.lastBreps and lastCurves and writes RotationCenter in the
 * comma format that ParseRotationCenter reads. The document is always RhinoDoc.ActiveDoc, except
 * in ApplyTangencyUserStrings, which takes it as a parameter.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DorriLin.Objects;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;

namespace DorriLin.Logic.Handlers
{
    class csPistonHandler
    {
        /// <summary>
        /// Splits the curve at the parameter closest to splitPoint and returns the longest piece. A
        /// null curve gives null. If no closest point is found, or the split gives no pieces, the
        /// original curve comes back unchanged. Example: a 10-unit line cut 3 units from its start
        /// gives pieces of 3 and 7, and the 7-unit piece is returned.
        /// </summary>
        public static Curve GetLongestSplitPiece(Curve sourceCurve, Point3d splitPoint)
        {
            if (sourceCurve == null)
                return null;

            if (!sourceCurve.ClosestPoint(splitPoint, out double t))
                return sourceCurve;

            Curve[] splitPieces = sourceCurve.Split(t);

            if (splitPieces == null || splitPieces.Length == 0)
                return sourceCurve; 

            return splitPieces.OrderByDescending(c => c.GetLength()).FirstOrDefault();
        }

        /// <summary>
        /// Takes the longest edge of each box brep, cuts it at its own point and adds the lengths
        /// of the two longest pieces. If either brep yields no edge curve, the result is 0.0.
        /// Example: edges of 10 and 8 cut 3 and 2 units from their starts give 7 + 6 = 13.
        /// </summary>
        internal static double GetCombinedSplitCurveLength(Brep bboxA, Brep bboxB, Point3d pointForA, Point3d pointForB, Line referenceLine)
        {
            Curve longestCurveFromA = bboxA.DuplicateEdgeCurves().OrderByDescending(c => c.GetLength()).FirstOrDefault();
            Curve longestCurveFromB = bboxB.DuplicateEdgeCurves().OrderByDescending(c => c.GetLength()).FirstOrDefault();

            if (longestCurveFromA == null || longestCurveFromB == null)
                return 0.0;

            Curve splitCurveForA = GetLongestSplitPiece(longestCurveFromA, pointForA);
            Curve splitCurveForB = GetLongestSplitPiece(longestCurveFromB, pointForB);

            return splitCurveForA.GetLength() + splitCurveForB.GetLength();
        }

        /// <summary>
        /// VectorAngle gives an unsigned angle in [0, π], so the sign is found by trial.
        /// brepBcenter is rotated both ways about an axis parallel to the plane's Y axis through
        /// transformRotOtherCenterTangency. The direction that leaves it nearer the reference line
        /// wins.
        /// </summary>
        public static Transform GetCorrectRotationTransform(Point3d rotCenterTangency, Point3d transformRotOtherCenterTangency, Point3d brepBcenter, Plane rotationPlane, Line referenceLine)
        {
            Vector3d directionHalf = transformRotOtherCenterTangency - rotCenterTangency;
            Vector3d directionFull = transformRotOtherCenterTangency - brepBcenter;

            double angle = Vector3d.VectorAngle(directionHalf, directionFull);

            Transform rotationTransform = Transform.Rotation(angle, rotationPlane.YAxis, transformRotOtherCenterTangency);
            Transform counterRotationTransform = Transform.Rotation(-angle, rotationPlane.YAxis, transformRotOtherCenterTangency);

            // Point3d is a value type, so these are two copies, and transforming them leaves
            // brepBcenter as it was.
            Point3d rotatedPoint1 = brepBcenter;
            Point3d rotatedPoint2 = brepBcenter;

            rotatedPoint1.Transform(rotationTransform);
            rotatedPoint2.Transform(counterRotationTransform);

            // Passing true limits the closest point to the finite segment, not the infinite line.
            double distance1 = referenceLine.ClosestPoint(rotatedPoint1, true).DistanceTo(rotatedPoint1);
            double distance2 = referenceLine.ClosestPoint(rotatedPoint2, true).DistanceTo(rotatedPoint2);

            // When both distances are equal, the counter-rotation is returned.
            return distance1 < distance2 ? rotationTransform : counterRotationTransform;
        }
        /// <summary>
        /// Works in two passes. First it gathers the concentricities of all given ids and puts each
        /// object's stored brep or curve back into the document. Then, in id order, it works out
        /// each concentricity's rotation center and stores it on the first object as a user string.
        /// </summary>
        internal static void ApplyHighlightAndTransform(System.Collections.Generic.List<Guid> objectIds)
        {
            var allConcentricities = new List<csConcentricity>();

            foreach (var id in objectIds)
            {
                var localConcentricities = csConcentricityAnalyzerHandler.FindConcentricitiesByObjectGuid(id);

                // A concentricity shared by two of the given objects is kept once, matched by its
                // id.
                foreach (var con in localConcentricities)
                {
                    if (!allConcentricities.Any(c => c.id == con.id))
                        allConcentricities.Add(con);
                }

                if (csConnections.lastBreps.ContainsKey(id))
                {
                    // A stored entry that is null is skipped, so the object keeps its current
                    // geometry.
                    if (csConnections.lastBreps.TryGetValue(id, out var originalBrep))
                        if (originalBrep != null)
                            RhinoDoc.ActiveDoc.Objects.Replace(id, originalBrep);
                }

                if (csConnections.lastCurves.ContainsKey(id))
                {
                    var originalCurve = csConnections.lastCurves[id];
                    // A stored curve is written back only if it is valid.
                    if (originalCurve != null && originalCurve.IsValid)
                        RhinoDoc.ActiveDoc.Objects.Replace(id, originalCurve);
                }
            }

            // Sorting by id makes the update order the same on every call, whatever order
            // objectIds came in.
            allConcentricities = allConcentricities.OrderBy(c => c.id).ToList();

            foreach (var concentricity in allConcentricities)
            {

                var visited = new HashSet<Guid>();
                Guid currentId = concentricity.firstObjectGuid;

                // currentId alternates between the two objects, so the loop runs at most twice:
                // once for the first object, once for the second. If either object has no non-null
                // stored brep, it breaks before changing anything.
                while (!(visited.Contains(concentricity.firstObjectGuid) && visited.Contains(concentricity.secondObjectGuid)))
                {
                    visited.Add(currentId);

                    if (!csConnections.lastBreps.TryGetValue(concentricity.firstObjectGuid, out var lastBrepA) || lastBrepA == null)
                        break;

                    if (!csConnections.lastBreps.TryGetValue(concentricity.secondObjectGuid, out var lastBrepB) || lastBrepB == null)
                        break;

                    // The center of the face's bounding box on the second object's stored brep.
                    // FaceIndex must be a valid index into that brep's Faces.
                    concentricity.RotationCenterPoint = lastBrepB.Faces[concentricity.FaceIndex].GetBoundingBox(true).Center;

                    currentId = (currentId == concentricity.firstObjectGuid) ? concentricity.secondObjectGuid : concentricity.firstObjectGuid;

                    // The string always goes on the first object, whatever currentId holds.
                    var movedObject = RhinoDoc.ActiveDoc.Objects.Find(concentricity.firstObjectGuid);
                    if (movedObject != null)
                    {
                        // The value is written as "X,Y,Z" in the invariant culture.
                        movedObject.Attributes.SetUserString("RotationCenter",
                            FormattableString.Invariant($"{concentricity.RotationCenterPoint.X},{concentricity.RotationCenterPoint.Y},{concentricity.RotationCenterPoint.Z}"));

                        // Without CommitChanges the attribute edit stays on this object instance
                        // and is not stored in the document.
                        movedObject.CommitChanges();
                    }

                }

            }

        }

        /// <summary>
        /// Builds the ConnectedSecond chain from each object and reads Fixation from the last
        /// object of the shorter chain. On equal lengths chainB is used. Example: chains of 3 and 2
        /// objects read the end of the 2-object chain. Returns -1 if the start object is null or
        /// Fixation is missing or not an integer.
        /// </summary>
        internal static int GetFixationFromShortestChain(RhinoObject fo, RhinoObject so)
        {
            var chainA = GetConnectedSecondChain(fo);
            var chainB = GetConnectedSecondChain(so);

            var shortestChain = (chainA.Count < chainB.Count) ? chainA : chainB;
            var lastObjInChain = shortestChain.LastOrDefault();

            if (lastObjInChain == null)
                return -1;
            string fixationStr = lastObjInChain.Attributes?.GetUserString("Fixation");

            return int.TryParse(fixationStr, out int fixationVal) ? fixationVal : -1;
        }

        /// <summary>
        /// The chain always starts with startObj when it is not null. The check on ids already in
        /// the chain ends the walk when the links loop back, so it cannot run forever.
        /// </summary>
        internal static List<RhinoObject> GetConnectedSecondChain(RhinoObject startObj)
        {
            var chain = new List<RhinoObject>();
            RhinoObject current = startObj;

            // The walk follows ConnectedSecond links. It stops at an object with no such key, an
            // id that does not parse, an id that is not in the document, or an object already in
            // the chain.
            while (current != null && chain.All(o => o.Id != current.Id))
            {
                chain.Add(current);

                if (!current.Attributes.GetUserStrings().AllKeys.Contains("ConnectedSecond"))
                    break;

                string id = current.Attributes.GetUserString("ConnectedSecond");
                if (!Guid.TryParse(id, out Guid guid))
                    break;

                current = RhinoDoc.ActiveDoc.Objects.FindId(guid);
                if (current == null) break;
            }

            return chain;
        }

        /// <summary>
        /// Gives both objects their own id as GUID and the same Tangency number, then increments
        /// the shared counter so the next pair gets a new number. Every object in doc is then
        /// flagged as piston. Finally the pair is linked: if so already has a real ConnectedFirst,
        /// fo becomes so's ConnectedSecond; otherwise fo becomes so's ConnectedFirst.
        /// </summary>
        internal static void ApplyTangencyUserStrings(RhinoObject fo, RhinoObject so, RhinoDoc doc)
        {
            if (fo == null || so == null)
                return;

            fo.Attributes.SetUserString("GUID", fo.Id.ToString());
            fo.Attributes.SetUserString("Tangency", csConnections.TangencyNumber.ToString());

            so.Attributes.SetUserString("GUID", so.Id.ToString());
            so.Attributes.SetUserString("Tangency", csConnections.TangencyNumber.ToString());
            
            csConnections.TangencyNumber++;

            // This marks and commits every object in the document, not only fo and so.
            foreach (var obj in doc.Objects)
            {
                obj.Attributes.SetUserString("piston", "true");
                obj.CommitChanges();
            }

            string firstConnection = so.Attributes.GetUserString("ConnectedFirst");
            // "-1" is treated the same as an empty value, as no first connection.
            if (!string.IsNullOrEmpty(firstConnection) && firstConnection != "-1")
            {
                so.Attributes.SetUserString("ConnectedSecond", fo.Id.ToString());
                fo.Attributes.SetUserString("ConnectedFirst", so.Id.ToString());
            }
            else
            {
                so.Attributes.SetUserString("ConnectedFirst", fo.Id.ToString());
                // An existing ConnectedSecond on fo is left in place, so fo keeps its earlier
                // link.
                if (string.IsNullOrEmpty(fo.Attributes.GetUserString("ConnectedSecond")))
                    fo.Attributes.SetUserString("ConnectedSecond", so.Id.ToString());
            }

            // The link strings above are written after the loop's commits, so they need their own
            // commit to be stored.
            fo.CommitChanges();
            so.CommitChanges();

        }

        /// <summary>
        /// Measures the angle at rotCenterSecondObjTransformed between the ray to intersectPoint
        /// and the ray to the tangency center. It then turns the tangency center by that angle both
        /// ways about movementAxis. The transform that brings it nearer intersectPoint is returned,
        /// and equal distances pick the counter-rotation.
        /// </summary>
        internal static Transform GetClosestRotationTransform(Point3d rotCenterSecondObjTransformed, Point3d intersectPoint, Point3d rotCenterTangencyTransformed, Vector3d movementAxis)
        {
            Vector3d vectorSlider = rotCenterSecondObjTransformed - intersectPoint;
            Vector3d vectorArmatureAtSliderBase = rotCenterSecondObjTransformed - rotCenterTangencyTransformed;
            double angle = Vector3d.VectorAngle(vectorSlider, vectorArmatureAtSliderBase);

            Transform rotationTransform = Transform.Rotation(angle, movementAxis, rotCenterSecondObjTransformed);
            Transform counterRotationTransform = Transform.Rotation(-angle, movementAxis, rotCenterSecondObjTransformed);

            Point3d rotatedPoint1 = rotCenterTangencyTransformed;
            rotatedPoint1.Transform(rotationTransform);
            Point3d rotatedPoint2 = rotCenterTangencyTransformed;
            rotatedPoint2.Transform(counterRotationTransform);

            double distance1 = rotatedPoint1.DistanceTo(intersectPoint);
            double distance2 = rotatedPoint2.DistanceTo(intersectPoint);

            return distance1 < distance2 ? rotationTransform : counterRotationTransform;
        }

        /// <summary>
        /// Matches NMmechanismaId ignoring case. A null or empty id returns an empty list, so
        /// objects without the key are not grouped together.
        /// </summary>
        internal static List<RhinoObject> GetObjectsByMechanismId(string mechanismId)
        {
            if (string.IsNullOrEmpty(mechanismId))
                return new List<RhinoObject>();

            return RhinoDoc.ActiveDoc.Objects.Where(obj =>
            {
                if (obj == null || obj.Attributes == null) return false;

                string objMechId = obj.Attributes.GetUserString("NMmechanismaId");
                return !string.IsNullOrEmpty(objMechId) &&
                       objMechId.Equals(mechanismId, StringComparison.OrdinalIgnoreCase);
            }).ToList();
        }

        /// <summary>
        /// Returns the first object, in list order, whose Tangency string parses as an integer,
        /// with that number. Returns null if no object has one.
        /// </summary>
        internal static (RhinoObject, int)? GetTangencyObject(List<RhinoObject> objects)
        {
            var tangencyTuple = objects
                .Select(o =>
                {
                    string val = o.Attributes.GetUserString("Tangency");
                    if (int.TryParse(val, out int tangencyNum))
                        return new { Obj = o, TangencyNumber = tangencyNum };
                    return null;
                })
                .FirstOrDefault(x => x != null);

            if (tangencyTuple == null)
                return null;

            return (tangencyTuple.Obj, tangencyTuple.TangencyNumber);
        }

        /// <summary>
        /// Builds a box aligned to the brep's longest edge. X is that edge's tangent at its
        /// half-length point, Y is perpendicular to X, and the plane origin is the world
        /// bounding-box center. Returns null and unset values if the brep is null or has no edges.
        /// </summary>
        internal static (Brep bBoxBrep, Point3d newPosition, Plane EdgesAlignement) GetAlignedBoundingBoxBrep(Brep brep)
        {
            if (brep == null)
                return (null, Point3d.Unset, Plane.Unset);

            var center = brep.GetBoundingBox(true).Center;

            Curve longestCurve = brep
                .DuplicateEdgeCurves()
                .OrderByDescending(c => c.GetLength())
                .FirstOrDefault();

            if (longestCurve == null)
                return (null, Point3d.Unset, Plane.Unset);

            // The point at half the edge's length is on the curve, so ClosestPoint returns that
            // point's own parameter.
            longestCurve.ClosestPoint(longestCurve.PointAtNormalizedLength(0.5), out double t);
            Vector3d xAxis = longestCurve.TangentAt(t);
            xAxis.Unitize();

            Vector3d temp = Vector3d.ZAxis;
            // If the tangent is within 1 degree of Z, up or down, the cross product with Z would be
            // close to zero. Y is used instead so the frame stays well defined.
            if (Vector3d.VectorAngle(xAxis, temp) < RhinoMath.ToRadians(1) || Vector3d.VectorAngle(-xAxis, temp) < RhinoMath.ToRadians(1))
                temp = Vector3d.YAxis;

            // The cross product of Z (or Y) with X is perpendicular to X, which gives a
            // right-handed frame once unitized.
            Vector3d yAxis = Vector3d.CrossProduct(temp, xAxis);
            yAxis.Unitize();
            temp = Vector3d.CrossProduct(xAxis, yAxis);

            Plane localPlane = new Plane(center, xAxis, yAxis);
            // This overload measures the brep in localPlane's coordinates, so the box follows the
            // plane's axes and not the world axes.
            brep.GetBoundingBox(localPlane, out Box localBBox);

            Brep boxBrep = new Box(localPlane, localBBox.GetCorners()).ToBrep();

            // Box.Y is the interval along the plane's Y axis. Example: -2 to 3 gives a length of
            // 5, so newPos lies 5 units from center along -xAxis.
            double moveDist = localBBox.Y.Length * 1.0;
            Point3d newPos = center - xAxis * moveDist;

            return (boxBrep, newPos, localPlane);
        }

        /// <summary>
        /// Among objects with a Tangency string, follows each one's ConnectedSecond across the
        /// whole active document. A target with Fixation sets first and second; a target without it
        /// marks the object as fixatedObject. Later objects overwrite earlier ones, so the last
        /// match wins. Returns null unless some pair with Fixation is found.
        /// </summary>
        internal static (RhinoObject first, RhinoObject second, RhinoObject fixatedObject)? GetTangencyWithFixation(List<RhinoObject> objects)
        {
            RhinoObject first = null;
            RhinoObject second = null;
            RhinoObject fixatedObject = null;

            var filtered = objects
                .Where(o => !string.IsNullOrEmpty(o.Attributes.GetUserString("Tangency")))
                .ToList();

            if (!filtered.Any())
                return null;

            foreach (var obj in filtered)
            {
                string connectedSecond = obj.Attributes.GetUserString("ConnectedSecond");
                if (string.IsNullOrEmpty(connectedSecond))
                    continue;

                // Guid.ToString uses the lowercase hyphenated form, which matches the ids that
                // ApplyTangencyUserStrings writes.
                var connectedObj = RhinoDoc.ActiveDoc.Objects.FirstOrDefault(o => o.Id.ToString() == connectedSecond);
                if (connectedObj == null)
                    continue;

                string fixation = connectedObj.Attributes.GetUserString("Fixation");
                if (!string.IsNullOrEmpty(fixation))
                {
                    first = obj;
                    second = connectedObj;
                }
                else
                {
                    fixatedObject = obj;
                }
            }

            if (first == null)
                return null;

            return (first, second, fixatedObject);
        }

        /// <summary>
        /// Unlike GetTangencyWithFixation, this looks only inside the given list and returns the
        /// first pair whose target carries Fixation.
        /// </summary>
        internal static (RhinoObject first, RhinoObject second)? GetConcentricityWithFixation(List<RhinoObject> objects)
        {
            foreach (var obj in objects)
            {
                string connectedSecond = obj.Attributes.GetUserString("ConnectedSecond");
                if (string.IsNullOrEmpty(connectedSecond))
                    continue;

                var connectedObj = objects.FirstOrDefault(o => o.Id.ToString() == connectedSecond);
                if (connectedObj == null)
                    continue;

                string fixation = connectedObj.Attributes.GetUserString("Fixation");
                if (!string.IsNullOrEmpty(fixation))
                    return (obj, connectedObj);
            }

            return null;
        }

        internal static Point3d ParseRotationCenter(string rotationCenterStr)
        {
            if (string.IsNullOrEmpty(rotationCenterStr))
                return Point3d.Unset;

            string[] tokens = rotationCenterStr.Split(',');
            // Three tokens are expected, one invariant-culture number per coordinate, e.g.
            // "1.5,2.25,3" gives (1.5, 2.25, 3.0). Any other count yields Point3d.Unset.
            if (tokens.Length != 3) return Point3d.Unset;

            try
            {

                string xStr = tokens[0];
                string yStr = tokens[1];
                string zStr = tokens[2];

                bool okX = double.TryParse(xStr, System.Globalization.NumberStyles.Float,
                                           System.Globalization.CultureInfo.InvariantCulture, out double xVal);
                bool okY = double.TryParse(yStr, System.Globalization.NumberStyles.Float,
                                           System.Globalization.CultureInfo.InvariantCulture, out double yVal);
                bool okZ = double.TryParse(zStr, System.Globalization.NumberStyles.Float,
                                           System.Globalization.CultureInfo.InvariantCulture, out double zVal);

                // A point is built only when all three parse; one bad token gives Point3d.Unset.
                if (okX && okY && okZ)
                {
                    return new Point3d(xVal, yVal, zVal);
                }
            }
            catch
            {
                // Some error while parsing
            }
            return Point3d.Unset;
        }

        /// <summary>
        /// Follows two ConnectedSecond hops from tangencyObject, matching within matches by
        /// document id or by the stored GUID string. Returns null if the first hop is missing or
        /// not found. Returns the first object with null if the second hop is missing or not found.
        /// </summary>
        internal static (RhinoObject firstObject, RhinoObject secondObject)? GetConnectedObjects(List<RhinoObject> matches, RhinoObject tangencyObject)
        {
            string firstId = tangencyObject.Attributes.GetUserString("ConnectedSecond");
            if (string.IsNullOrEmpty(firstId)) return null;

            var firstObj = matches.FirstOrDefault(o => o.Id.ToString() == firstId || o.Attributes.GetUserString("GUID") == firstId);
            if (firstObj == null) return null;

            string secondId = firstObj.Attributes.GetUserString("ConnectedSecond");
            if (string.IsNullOrEmpty(secondId)) return (firstObj, null);

            var secondObj = matches.FirstOrDefault(o => o.Id.ToString() == secondId || o.Attributes.GetUserString("GUID") == secondId);

            return (firstObj, secondObj);
        }

        /// <summary>
        /// Picks the mechanism group with more members, with ties going to fo's group. Example:
        /// groups of 4 and 2 keep fo's list, and so takes fo's id. The returned list always
        /// contains fo and so.
        /// </summary>
        internal static List<RhinoObject> GetDominantMechanismMatches(RhinoObject fo, RhinoObject so)
        {
            string firstMechId = fo.Attributes.GetUserString("NMmechanismaId");
            string secondMechId = so.Attributes.GetUserString("NMmechanismaId");

            var candidatesFirst = GetObjectsByMechanismId(firstMechId);
            var candidatesSecond = GetObjectsByMechanismId(secondMechId);

            var matches = (candidatesFirst.Count >= candidatesSecond.Count) ? candidatesFirst : candidatesSecond;

            string majorId = (candidatesFirst.Count >= candidatesSecond.Count) ? firstMechId : secondMechId;
            // The attribute changes are not committed in this method. An empty majorId is never
            // written, so neither object loses a real id.
            if (firstMechId != majorId && !string.IsNullOrEmpty(majorId)) fo.Attributes.SetUserString("NMmechanismaId", majorId);
            if (secondMechId != majorId && !string.IsNullOrEmpty(majorId)) so.Attributes.SetUserString("NMmechanismaId", majorId);

            if (!matches.Any(o => o.Id == fo.Id))
                matches.Add(fo);

            if (!matches.Any(o => o.Id == so.Id))
                matches.Add(so);

            return matches;
        }
    }
}
