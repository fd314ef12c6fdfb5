/*
 * Reads integer values stored in Rhino object user strings and walks the graph of csConcentricity
 * links between objects. It searches that graph for any object that carries a fixation, detects
 * nodes that are reached twice, and computes a rotation center from pairs of circles or curves.
 * csConnections.Concentricities supplies the links. csConnections.visited is shared state:
 * hasCircle fills it and IsCircle later reads it. PrepareConcentricity depends on that order of
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorriLin.Logic.Conduit;
using DorriLin.Objects;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DorriLin.Logic.Handlers
{
    internal  class csConcentricityAnalyzerHandler
    {
        /// <summary>
        /// Matches only on firstObjectGuid, so an object that appears only as the second object of
        /// a link yields no results. Returns an empty list, not null, when the link collection has
        /// not been created yet.
        /// </summary>
        public static List<csConcentricity> FindConcentricitiesByObjectGuid(Guid objectGuid)
        {
            if (csConnections.Concentricities == null)
                return new List<csConcentricity>();

            return csConnections.Concentricities
                .Where(con => con.firstObjectGuid == objectGuid)
                .OrderBy(con => con.id)
                .ToList();
        }

        /// <summary>
        /// Collects every user-string value whose key contains "Concentricity" and parses as an
        /// int, across all objects. Null objects, missing attributes and unparsable values are
        /// skipped. Because a HashSet is used, two objects that both store "3" produce a single 3,
        /// and the result order is not sorted.
        /// </summary>
        internal static List<int> GetConcentricityValues(List<RhinoObject> groupObjects)
        {
            var result = new HashSet<int>();
            foreach (var obj in groupObjects)
            {
                if (obj == null) continue;
                var userStrings = obj.Attributes?.GetUserStrings();
                if (userStrings == null) continue;

                foreach (var key in userStrings.Keys)
                {
                    string keyStr = key?.ToString();
                    if (!string.IsNullOrEmpty(keyStr) && keyStr.Contains("Concentricity"))
                    {
                        string val = userStrings[keyStr];
                        if (!string.IsNullOrEmpty(val) && int.TryParse(val, out int parsedVal))
                        {
                            result.Add(parsedVal);
                        }
                    }
                }
            }
            return result.ToList();
        }

        /// <summary>
        /// Returns the first value under a key containing "Fixation" that parses as an int. It
        /// returns -1 for a null object, for no user strings, or when no such key parses, so a
        /// stored value of -1 reads the same as having no fixation.
        /// </summary>
        internal static int GetFixationValue(RhinoObject obj)
        {
            var userStrings = obj?.Attributes?.GetUserStrings();
            if (userStrings == null) return -1;

            foreach (var key in userStrings.Keys)
            {
                string keyStr = key.ToString();
                if (!string.IsNullOrEmpty(keyStr) && keyStr.Contains("Fixation"))
                {
                    string val = userStrings[keyStr]?.ToString();
                    if (!string.IsNullOrEmpty(val) && int.TryParse(val, out int parsedVal))
                    {
                        return parsedVal;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Depth-first search over the left and right neighbour links. The first object's fixation
        /// wins over the second's. Otherwise the results from both branches that start with
        /// "Fixation found" are joined with " | ". fromDirection is only passed down to the
        /// recursive calls and does not appear in any returned text.
        /// </summary>
        internal static string findFixation(csConcentricity Concentricity, string fromDirection = "root", HashSet<Guid> visitedNodes = null)
        {
            if (Concentricity == null) return "No data";

            // Защита от циклов
            if (visitedNodes == null)
                visitedNodes = new HashSet<Guid>();
            // visitedNodes is shared by both branches. If A's left branch reaches B and B links
            // back to A, the call on A returns "Loop detected!", which the filter below drops, so
            // that branch contributes nothing.
            if (visitedNodes.Contains(Concentricity.Id))
                return "Loop detected!";
            visitedNodes.Add(Concentricity.Id);

            // FindId can give null for an id not in the active document, and GetFixationValue
            // turns a null object into -1, meaning no fixation.
            RhinoObject leftObj = RhinoDoc.ActiveDoc.Objects.FindId(Concentricity.firstObjectGuid);
            RhinoObject rightObj = RhinoDoc.ActiveDoc.Objects.FindId(Concentricity.secondObjectGuid);

            int? leftFixation = GetFixationValue(leftObj);
            int? rightFixation = GetFixationValue(rightObj);

            if (leftFixation.HasValue && leftFixation.Value != -1)
            {
                return $"Fixation found: {leftFixation.Value}";
            }
            if (rightFixation.HasValue && rightFixation.Value != -1)
            {
                return $"Fixation found: {rightFixation.Value}";
            }

            var results = new List<string>();

            if (Concentricity.leftNodeConcentricity != null)
            {
                results.Add(findFixation(Concentricity.leftNodeConcentricity, fromDirection + " -> left", visitedNodes));
            }
            if (Concentricity.rightNodeConcentricity != null)
            {
                results.Add(findFixation(Concentricity.rightNodeConcentricity, fromDirection + " -> right", visitedNodes));
            }

            var fixationResults = results.Where(r => r.StartsWith("Fixation found")).ToList();
            if (fixationResults.Count > 0)
            {
                return string.Join(" | ", fixationResults);
            }

            return "Fixation not found";
        }

        /// <summary>
        /// Replaces the shared visited list before walking. The list is left filled afterwards,
        /// because PrepareConcentricity passes it to IsCircle.
        /// </summary>
        internal static bool hasCircle(csConcentricity startNode)
        {
            csConnections.visited = new LinkedList<csConcentricity>();
            return CheckRecursive(startNode);
        }

        internal static bool hasTangency()
        {
            return true;
        }

        /// <summary>
        /// Follows four edges: both ends of FixationNode and both neighbour links. All four calls
        /// run even after one of them returns true, so visited ends up holding every reachable
        /// node. Since visited is not tied to a single path, two branches that meet at the same
        /// node also return true.
        /// </summary>
        internal static bool CheckRecursive(csConcentricity currentNode)
        {
            if (currentNode == null)
                return false;

            // Linear scan of the list, so the whole walk costs quadratic time in the number of
            // nodes.
            if (csConnections.visited.Contains(currentNode))
            {
                return true;
            }

            csConnections.visited.AddLast(currentNode);

            bool left = currentNode.FixationNode != null && CheckRecursive(currentNode.FixationNode.leftNode);
            bool right = currentNode.FixationNode != null && CheckRecursive(currentNode.FixationNode.rightNode);
            bool leftNode = currentNode.rightNodeConcentricity != null && CheckRecursive(currentNode.rightNodeConcentricity);
            bool rightNode = currentNode.leftNodeConcentricity != null && CheckRecursive(currentNode.leftNodeConcentricity);

            return leftNode || rightNode || left || right;
        }


        /// <summary>
        /// Same search as findFixation, but it reports where the fixation sits rather than its
        /// value, for example "Fixation found at root -&gt; left -&gt; right". It returns an empty
        /// string at once while csFlags.recursiveFlag is set.
        /// </summary>
        internal static string findFixationPath(csConcentricity Concentricity, string fromDirection = "root", HashSet<Guid> visitedNodes = null)
        {
            if (csFlags.recursiveFlag)
                return ""; 

            if (Concentricity == null) return "No data";

            if (visitedNodes == null)
                visitedNodes = new HashSet<Guid>();
            if (visitedNodes.Contains(Concentricity.Id))
                return "Loop detected!";
            visitedNodes.Add(Concentricity.Id);

            RhinoObject leftObj = RhinoDoc.ActiveDoc.Objects.FindId(Concentricity.firstObjectGuid);
            RhinoObject rightObj = RhinoDoc.ActiveDoc.Objects.FindId(Concentricity.secondObjectGuid);

            int? leftFixation = GetFixationValue(leftObj);
            int? rightFixation = GetFixationValue(rightObj);

            // A fixation on either object ends this branch. Only the path text is reported, not
            // the value.
            if (leftFixation != -1 || rightFixation != -1)
            {
                return $"Fixation found at {fromDirection}";
            }

            var results = new List<string>();

            if (Concentricity.leftNodeConcentricity != null)
            {
                results.Add(findFixationPath(Concentricity.leftNodeConcentricity, fromDirection + " -> left", visitedNodes));
            }
            if (Concentricity.rightNodeConcentricity != null)
            {
                results.Add(findFixationPath(Concentricity.rightNodeConcentricity, fromDirection + " -> right", visitedNodes));
            }

            // Uses Contains rather than StartsWith, so joined child strings such as "Fixation
            // found at root -> left | Fixation found at root -> right" still pass the filter.
            var fixationResults = results.Where(r => r.Contains("Fixation found")).ToList();
            if (fixationResults.Count > 0)
            {
                return string.Join(" | ", fixationResults);
            }

            return "Fixation not found";
        }


        /// <summary>
        /// hasCircle runs first so that csConnections.visited holds every reachable link.
        /// circleFlag is then reassigned from IsCircle over that list. The rotation point comes
        /// from the object's "RotationCenter" user string. The axis is the Y axis of the link's
        /// plane, and the returned plane keeps that orientation but is moved to the rotation point.
        /// </summary>
        internal static void PrepareConcentricity(RhinoObject obj, csConcentricity concentricity, out Point3d rotatePoint, out Vector3d rotateAxis, out Plane rotatePlane)
        {
            csFlags.circleFlag = hasCircle(concentricity);
            string v = findFixationPath(concentricity);
            csFlags.circleFlag = IsCircle(csConnections.visited);
            rotatePoint = csPistonHandler.ParseRotationCenter(obj.Attributes.GetUserString("RotationCenter"));
            rotateAxis = concentricity.RotationAxisPlane.YAxis;
            rotatePlane = concentricity.RotationAxisPlane;
            // Plane is a struct, so moving the origin changes only the out copy, not
            // concentricity.RotationAxisPlane.
            rotatePlane.Origin = rotatePoint;
        }

        /// <summary>
        /// Returns true only when exactly four links were visited and every one of them has
        /// OtherCenterPoint set.
        /// </summary>
        internal static bool IsCircle(LinkedList<csConcentricity> allConcentricities)
        {
            if (allConcentricities.Count != 4)
            {
                return false;
            }
            return allConcentricities.All(c => c.OtherCenterPoint.HasValue) && allConcentricities.Count > 2;
        }

        /// <summary>
        /// Pairs every circle in first with every circle in second and keeps the topPairs pairs
        /// whose centers are closest. It then averages the midpoints of those pairs. For example,
        /// centers (0,0,0)-(2,0,0) and (0,4,0)-(0,6,0) give midpoints (1,0,0) and (0,5,0), which
        /// average to (0.5,2.5,0).
        /// </summary>
        internal static Point3d GetAverageRotationCenter(List<Circle> first, List<Circle> second, int topPairs = 2)
        {
            if (first == null || second == null || first.Count == 0 || second.Count == 0)
                return Point3d.Unset;

            RhinoDoc doc = RhinoDoc.ActiveDoc;

            doc.Views.Redraw();

            var topClosest = first
                .SelectMany(a => second, (a, b) => new
                {
                    FirstCircle = a,
                    SecondCircle = b,
                    Distance = a.Center.DistanceTo(b.Center)
                })
                .OrderBy(p => p.Distance)
                .Take(topPairs)
                .ToList();

            // Reached when topPairs is zero or negative, because Take then yields nothing.
            if (topClosest.Count == 0)
                return Point3d.Unset;

            List<Point3d> midPoints = topClosest
                .Select(p => (p.FirstCircle.Center + p.SecondCircle.Center) / 2.0)
                .ToList();

            return new Point3d(
                midPoints.Average(p => p.X),
                midPoints.Average(p => p.Y),
                midPoints.Average(p => p.Z)
            );
        }
        /// <summary>
        /// Curve variant of the circle version. Each pair of curves is scored by the closest
        /// distance between their candidate points, and the midpoints of the best point pairs are
        /// averaged. Null curves are dropped, and if every curve is null the result is
        /// Point3d.Unset.
        /// </summary>
        internal static Point3d GetAverageRotationCenter(List<Curve> first, List<Curve> second, int topPairs = 2)
        {
            if (first == null || second == null || first.Count == 0 || second.Count == 0)
                return Point3d.Unset;

            var firstPts = first.Where(c => c != null)
                                .Select(c => {
                                    var pts = new List<Point3d> { c.PointAtStart, c.PointAtEnd };
                                    // A closed curve's start and end coincide, so the point at
                                    // half its length adds a second, distinct candidate on the
                                    // opposite side.
                                    if (c.IsClosed) pts.Add(c.PointAtNormalizedLength(0.5));
                                    return (c, pts);
                                }).ToList();

            var secondPts = second.Where(c => c != null)
                                  .Select(c => {
                                      var pts = new List<Point3d> { c.PointAtStart, c.PointAtEnd };
                                      if (c.IsClosed) pts.Add(c.PointAtNormalizedLength(0.5)); 
                                      return (c, pts);
                                  }).ToList();

            var topClosest = firstPts
                .SelectMany(f => secondPts, (f, s) =>
                {
                    // Starting at MaxValue makes the first point pair always replace the initial
                    // values, so bestA and bestB are never left unset while both point lists are
                    // non-empty.
                    double minDist = double.MaxValue;
                    Point3d bestA = Point3d.Unset, bestB = Point3d.Unset;

                    foreach (var pf in f.pts)
                    {
                        foreach (var ps in s.pts)
                        {
                            double d = pf.DistanceTo(ps);
                            if (d < minDist)
                            {
                                minDist = d;
                                bestA = pf;
                                bestB = ps;
                            }
                        }
                    }

                    return (f.c, s.c, bestA, bestB, minDist);
                })
                .OrderBy(p => p.minDist)
                .Take(topPairs)
                .ToList();

            if (topClosest.Count == 0)
                return Point3d.Unset;

            var midPoints = topClosest
                .Select(p => (p.bestA + p.bestB) / 2.0)
                .ToList();

            return new Point3d(
                midPoints.Average(p => p.X),
                midPoints.Average(p => p.Y),
                midPoints.Average(p => p.Z)
            );
        }

    }
}
