// Stand-in for the Rhino 7 host API (RhinoCommon geometry), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Intersect;

namespace Rhino.Geometry
{
    // Plain booleans: no surface-surface intersection, only what the bolt and hole tools need.
    public partial class Brep
    {
        // Keeps the first brep's faces and adds the cutter's faces reversed, each swept face cut down
        // to the first brep's extent along its axis; the rims become edges and holes in the planar
        // faces they lie on. Cutter faces that end inside the first brep (the floor of a blind hole
        // or counterbore) are kept too, and a swept face running through such a floor (the through
        // hole of a counterbore) ends there and leaves a hole in it. Empty when the breps do not
        // overlap.
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            if (firstBrep == null || secondBrep == null || firstBrep.Faces.Count == 0 || secondBrep.Faces.Count == 0)
            {
                return null;
            }
            double tol = Math.Max(tolerance, 1e-9);
            var bbA = firstBrep.GetBoundingBox(true);
            if (!bbA.Overlaps(secondBrep.GetBoundingBox(true), tol))
            {
                return new Brep[0];
            }
            var result = firstBrep.DuplicateBrep();
            var original = result.Faces.ToList();
            var floors = new List<BrepFace>();
            foreach (var f in secondBrep.Faces)
            {
                if (f.Srf is PlaneSurface && IsInside(firstBrep, f.GetBoundingBox(true).Center, tol))
                {
                    var floor = f.Clone();
                    floor.Reversed = !f.Reversed;
                    floors.Add(floor);
                }
            }
            bool cut = false;
            foreach (var f in secondBrep.Faces)
            {
                if (!f.Srf.Axis(out var o, out var dir, out var own) || !Extent(firstBrep, o, dir, tol, out var e0, out var e1))
                {
                    continue;
                }
                double w0 = Math.Max(Math.Min(own.T0, own.T1), e0);
                double w1 = Math.Min(Math.Max(own.T0, own.T1), e1);
                foreach (var floor in floors)
                {
                    // The part on the floor's open side (where its normal points) is in the pocket.
                    if (floor.GetPlane(out var pl) && Math.Abs(Math.Abs(pl.ZAxis * dir) - 1) <= 1e-6)
                    {
                        double w = (pl.Origin - o) * dir;
                        var rim = w > w0 + tol && w < w1 - tol ? f.Srf.RimAt(w) : null;
                        if (rim != null && Holds(floor, rim, tol, true))
                        {
                            (w0, w1) = floor.OutwardNormal(0, 0) * dir > 0 ? (w0, w) : (w, w1);
                        }
                    }
                }
                if (w1 - w0 <= tol)
                {
                    continue;
                }
                var piece = new BrepFace(f.Srf.Clip(w0, w1), !f.Reversed);
                if (!piece.GetBoundingBox(true).Overlaps(bbA, tol))
                {
                    continue;
                }
                result.AddFace(piece);
                cut = true;
                // Its rims and seam become edges, each rim a hole in the face it lies on (a floor's own
                // outline is not a hole in it).
                foreach (var (edge, _) in piece.Srf.Boundary())
                {
                    result.AddEdge(edge, 2);
                    var host = !edge.IsClosed ? null
                        : original.FirstOrDefault(h => Holds(h, edge, tol, false)) ?? floors.FirstOrDefault(h => Holds(h, edge, tol, true));
                    host?.Holes.Add(edge.DuplicateCurve());
                }
            }
            if (!cut)
            {
                return new Brep[0];
            }
            foreach (var floor in floors)
            {
                result.AddFace(floor);
            }
            return new[] { result };
        }

        // Gathers the faces and edges of all the breps into one brep.
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            var list = breps?.Where(b => b != null && b.Faces.Count > 0).ToList();
            if (list == null || list.Count == 0)
            {
                return null;
            }
            var r = new Brep();
            foreach (var b in list)
            {
                var d = b.DuplicateBrep();
                foreach (var f in d.Faces.ToList())
                {
                    r.AddFace(f);
                }
                foreach (var e in d.Edges)
                {
                    r.AddEdge(e.EdgeCurve, e.Uses);
                }
            }
            return new[] { r };
        }

        // Plain split: the brep is not cut apart; a copy of it is the one part when the cutter
        // reaches it, and there is nothing when it does not.
        public static Brep[] CreateBooleanSplit(Brep brep, Brep cutter, double tolerance)
        {
            if (brep == null || cutter == null)
            {
                return null;
            }
            if (!brep.GetBoundingBox(true).Overlaps(cutter.GetBoundingBox(true), tolerance))
            {
                return new Brep[0];
            }
            return new[] { brep.DuplicateBrep() };
        }

        // The range of the axis coordinate where the axis line passes through the brep (its planar
        // faces, holes ignored), or the brep's box projected on the axis when the line misses them.
        private static bool Extent(Brep b, Point3d o, Vector3d dir, double tol, out double w0, out double w1)
        {
            var bb = b.GetBoundingBox(true);
            double reach = bb.Diagonal.Length + bb.Center.DistanceTo(o) + 1;
            var line = new Line(o - dir * reach, o + dir * reach);
            var hits = new List<double>();
            foreach (var f in b.Faces)
            {
                if (!(f.Srf is PlaneSurface))
                {
                    continue;
                }
                foreach (var t in Intersection.LineSurface(line, f.Srf, tol))
                {
                    if (f.Contains(line.PointAt(t), tol, true))
                    {
                        hits.Add((line.PointAt(t) - o) * dir);
                    }
                }
            }
            if (hits.Count < 2)
            {
                hits = bb.GetCorners().Select(p => (p - o) * dir).ToList();
            }
            w0 = hits.Min();
            w1 = hits.Max();
            return w1 - w0 > tol;
        }

        // A planar face that a rim curve lies on (coplanar, inside its outer boundary; strictly inside
        // when asked).
        private static bool Holds(BrepFace f, Curve rim, double tol, bool strict)
        {
            if (!f.GetPlane(out var pl))
            {
                return false;
            }
            var rp = rim.GetPlane(tol);
            if (rp == null || Math.Abs(Math.Abs(rp.Value.ZAxis * pl.ZAxis) - 1) > 1e-6)
            {
                return false;
            }
            var c = rim.GetBoundingBox(true).Center;
            double grow = strict ? -tol : tol;
            return Math.Abs(pl.DistanceTo(c)) <= tol && f.Contains(pl.ClosestPoint(rim.PointAtStart), grow, true) && f.Contains(c, grow, true);
        }

        // Strictly inside a closed brep: off its boundary, and an odd number of crossings on a ray.
        internal static bool IsInside(Brep b, Point3d p, double tol)
        {
            var cp = b.ClosestPoint(p);
            if (!cp.IsValid || cp.DistanceTo(p) <= tol)
            {
                return false;
            }
            var bb = b.GetBoundingBox(true);
            var dir = new Vector3d(0.5773, 0.5774, 0.5775);
            var ray = new LineCurve(new Line(p, dir, bb.Diagonal.Length + p.DistanceTo(bb.Center) + 1));
            Intersection.CurveBrep(ray, b, tol, out _, out var pts);
            return pts.Length % 2 == 1;
        }
    }
}
