// Stand-in for the Rhino 7 host API (RhinoCommon geometry), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        internal Point3d A;
        internal double ParamA;
        /// <summary>
        /// Point is never set false here, so every event is a point event. RhinoCommon's
        /// IntersectionEvent also reports overlaps through IsOverlap and carries PointB and both
        /// curve parameters, which this stub leaves out.
        /// </summary>
        internal bool Point = true;

        public Point3d PointA => A;
        public bool IsPoint => Point;
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        internal readonly List<IntersectionEvent> Events = new List<IntersectionEvent>();

        internal CurveIntersections()
        {
        }

        public int Count => Events.Count;
        public IntersectionEvent this[int index] => Events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => Events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        /// <summary>
        /// overlapTolerance is ignored and no overlap events are ever made, whereas RhinoCommon
        /// uses it to report stretches where the curves overlap. A hit within tol of one already
        /// kept is dropped, and the events come sorted by parameter on curveA.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var r = new CurveIntersections();
            if (curveA == null || curveB == null)
            {
                return r;
            }
            double tol = Math.Max(tolerance, 1e-10);
            foreach (var sa in curveA.Segs)
            {
                foreach (var sb in curveB.Segs)
                {
                    foreach (var (ua, _) in SegSeg(sa, sb, tol))
                    {
                        var pa = sa.At(ua);
                        if (r.Events.Any(e => e.A.DistanceTo(pa) <= tol))
                        {
                            continue;
                        }
                        r.Events.Add(new IntersectionEvent { A = pa, ParamA = sa.T0 + ua * (sa.T1 - sa.T0) });
                    }
                }
            }
            r.Events.Sort((x, y) => x.ParamA.CompareTo(y.ParamA));
            return r;
        }

        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            // overlapCurves always stays empty here, while RhinoCommon fills it with the parts of
            // the curve that lie on the brep. This stub also returns true for any non-null pair,
            // even when nothing is hit.
            overlapCurves = new Curve[0];
            intersectionPoints = new Point3d[0];
            if (curve == null || brep == null)
            {
                return false;
            }
            double tol = Math.Max(tolerance, 1e-10);
            var pts = new List<(double, Point3d)>();
            foreach (var s in curve.Segs)
            {
                foreach (var f in brep.Faces)
                {
                    foreach (var (u, p) in SegFace(s, f, tol))
                    {
                        if (!pts.Any(q => q.Item2.DistanceTo(p) <= tol))
                        {
                            pts.Add((s.T0 + u * (s.T1 - s.T0), p));
                        }
                    }
                }
            }
            intersectionPoints = pts.OrderBy(q => q.Item1).Select(q => q.Item2).ToArray();
            return true;
        }

        // Local parameters (0..1) on a curve piece where it meets a brep face.
        internal static IEnumerable<(double, Point3d)> SegFace(Seg s, BrepFace f, double tol)
        {
            if (!s.IsArc)
            {
                foreach (var t in LineSurface(s.Line, f.Srf, tol))
                {
                    var p = s.Line.PointAt(t);
                    if (f.Contains(p, tol))
                    {
                        yield return (t, p);
                    }
                }
                yield break;
            }
            // Arcs: meet short chords with the face, narrowing the chord around each hit.
            double last = double.NaN;
            // Arc hits are found on straight chords: 256 chords first, then 16 finer chords around
            // each hit for three more levels. A hit is therefore only as close as the last chord,
            // whereas RhinoCommon intersects the arc itself.
            foreach (var u in ArcHits(s, f.Srf, 0, 1, 256, 3, tol))
            {
                var p = s.At(u);
                if (Math.Abs(u - last) < 1e-9 || !f.Contains(p, tol))
                {
                    continue;
                }
                last = u;
                yield return (u, p);
            }
        }

        private static IEnumerable<double> ArcHits(Seg s, Surface srf, double a, double b, int n, int depth, double tol)
        {
            for (int i = 0; i < n; i++)
            {
                double c0 = a + (b - a) * i / n, c1 = a + (b - a) * (i + 1) / n;
                var chord = new Line(s.At(c0), s.At(c1));
                foreach (var t in LineSurface(chord, srf, Math.Min(tol, 1e-3 * chord.Length)))
                {
                    if (depth == 0)
                    {
                        yield return c0 + t * (c1 - c0);
                        continue;
                    }
                    double m = c0 + t * (c1 - c0), h = (c1 - c0) / 4;
                    foreach (var r in ArcHits(s, srf, Math.Max(0, m - h), Math.Min(1, m + h), 16, depth - 1, tol))
                    {
                        yield return r;
                    }
                }
            }
        }

        // Parameters (0..1, within tol) where a line segment meets a surface (untrimmed, but within its
        // swept range).
        internal static List<double> LineSurface(Line line, Surface srf, double tol)
        {
            var r = new List<double>();
            var a = line.From;
            var d = line.Direction;
            double len = d.Length;
            if (len <= 0)
            {
                return r;
            }
            double pt = tol / len;
            var cand = new List<double>();
            // Only PlaneSurface, ConeSurface and Extrusion yield candidates, so any other surface
            // gives no hits here, unlike RhinoCommon, which intersects any surface type.
            if (srf is PlaneSurface ps)
            {
                var n = ps.Frame.ZAxis;
                double dn = d * n;
                if (Math.Abs(dn) > 1e-12 * len)
                {
                    cand.Add(-ps.Frame.DistanceTo(a) / dn);
                }
            }
            else if (srf is ConeSurface co)
            {
                Local(co.Pl, a, d, out var p0, out var p1);
                // x^2 + y^2 = (R - Slope w)^2 with everything linear in t.
                double c0 = co.R - co.Slope * p0.Z, c1 = -co.Slope * p1.Z;
                cand.AddRange(Quadratic(p1.X * p1.X + p1.Y * p1.Y - c1 * c1, 2 * (p0.X * p1.X + p0.Y * p1.Y - c0 * c1), p0.X * p0.X + p0.Y * p0.Y - c0 * c0)
                    .Where(t => InRange(co.V, p0.Z + t * p1.Z, tol)));
            }
            else if (srf is Extrusion ex)
            {
                cand.AddRange(LineExtrusion(line, ex, tol));
            }
            foreach (var t in cand)
            {
                if (t >= -pt && t <= 1 + pt)
                {
                    r.Add(Math.Max(0, Math.Min(1, t)));
                }
            }
            return r;
        }

        private static bool InRange(Interval i, double w, double tol)
        {
            return w >= Math.Min(i.T0, i.T1) - tol && w <= Math.Max(i.T0, i.T1) + tol;
        }

        // Point a and direction d in a plane's coordinates.
        private static void Local(Plane pl, Point3d a, Vector3d d, out Point3d p0, out Point3d p1)
        {
            pl.RemapToPlaneSpace(a, out p0);
            p1 = new Point3d(d * pl.XAxis, d * pl.YAxis, d * pl.ZAxis);
        }

        private static IEnumerable<double> Quadratic(double a, double b, double c)
        {
            double scale = Math.Max(Math.Abs(a), Math.Max(Math.Abs(b), Math.Abs(c)));
            if (scale == 0)
            {
                yield break;
            }
            if (Math.Abs(a) <= 1e-14 * scale)
            {
                if (Math.Abs(b) > 1e-14 * scale)
                {
                    yield return -c / b;
                }
                yield break;
            }
            double disc = b * b - 4 * a * c;
            if (disc < -1e-12 * b * b)
            {
                yield break;
            }
            disc = Math.Sqrt(Math.Max(0, disc));
            double q = -0.5 * (b + (b >= 0 ? disc : -disc));
            double t1 = q / a;
            double t2 = q != 0 ? c / q : t1;
            yield return t1;
            if (Math.Abs(t2 - t1) > 1e-14)
            {
                yield return t2;
            }
        }

        // A line against an extrusion: both are slid along the extrusion direction into the profile's
        // plane and met there.
        private static IEnumerable<double> LineExtrusion(Line line, Extrusion ex, double tol)
        {
            var pl = ex.Profile.GetPlane(1e-6) ?? new Plane(ex.Profile.PointAtStart, ex.Dir);
            double dn = ex.Dir * pl.ZAxis;
            if (Math.Abs(dn) < 1e-12)
            {
                yield break;
            }
            double vA = ((line.From - pl.Origin) * pl.ZAxis) / dn;
            double vB = ((line.To - pl.Origin) * pl.ZAxis) / dn;
            var flat = new Line(line.From - ex.Dir * vA, line.To - ex.Dir * vB);
            if (flat.Length <= 1e-12)
            {
                yield break;
            }
            var s = Seg.FromLine(flat, 0, 1);
            foreach (var ps in ex.Profile.Segs)
            {
                foreach (var (t, _) in SegSeg(s, ps, tol))
                {
                    double v = vA + t * (vB - vA);
                    if (v >= Math.Min(ex.V.T0, ex.V.T1) - 1e-9 && v <= Math.Max(ex.V.T0, ex.V.T1) + 1e-9)
                    {
                        yield return t;
                    }
                }
            }
        }

        // Local parameter pairs where two curve pieces meet.
        internal static List<(double, double)> SegSeg(Seg a, Seg b, double tol)
        {
            if (!a.IsArc && !b.IsArc)
            {
                return LineLine(a.Line, b.Line, tol);
            }
            if (!a.IsArc)
            {
                return LineArc(a.Line, b, tol);
            }
            if (!b.IsArc)
            {
                return LineArc(b.Line, a, tol).Select(x => (x.Item2, x.Item1)).ToList();
            }
            return ArcArc(a, b, tol);
        }

        private static List<(double, double)> LineLine(Line l1, Line l2, double tol)
        {
            var r = new List<(double, double)>();
            var d1 = l1.Direction;
            var d2 = l2.Direction;
            var w = l1.From - l2.From;
            double a = d1 * d1, b = d1 * d2, c = d2 * d2, d = d1 * w, e = d2 * w;
            double den = a * c - b * b;
            if (a <= 0 || c <= 0 || den <= 1e-12 * a * c)
            {
                return r;
            }
            double s = (b * e - c * d) / den;
            double t = (a * e - b * d) / den;
            double ps = tol / Math.Sqrt(a), pt = tol / Math.Sqrt(c);
            if (s < -ps || s > 1 + ps || t < -pt || t > 1 + pt)
            {
                return r;
            }
            s = Math.Max(0, Math.Min(1, s));
            t = Math.Max(0, Math.Min(1, t));
            if (l1.PointAt(s).DistanceTo(l2.PointAt(t)) <= tol)
            {
                r.Add((s, t));
            }
            return r;
        }

        // Line parameter and arc parameter pairs.
        private static List<(double, double)> LineArc(Line l, Seg arc, double tol)
        {
            var r = new List<(double, double)>();
            var c = arc.Circle;
            var pl = c.Plane;
            var d = l.Direction;
            double len = d.Length;
            if (len <= 0)
            {
                return r;
            }
            var cand = new List<double>();
            double dn = d * pl.ZAxis;
            double h0 = pl.DistanceTo(l.From);
            if (Math.Abs(dn) > 1e-9 * len)
            {
                // Crossing the circle's plane once.
                cand.Add(-h0 / dn);
            }
            else if (Math.Abs(h0) <= tol)
            {
                double tc = l.ClosestParameter(c.Center);
                double h = l.PointAt(tc).DistanceTo(c.Center);
                if (Math.Abs(h - c.Radius) <= tol)
                {
                    cand.Add(tc);
                }
                else if (h < c.Radius)
                {
                    double dt = Math.Sqrt(c.Radius * c.Radius - h * h) / len;
                    cand.Add(tc - dt);
                    cand.Add(tc + dt);
                }
            }
            double pt = tol / len;
            foreach (var t in cand)
            {
                if (t < -pt || t > 1 + pt)
                {
                    continue;
                }
                var p = l.PointAt(Math.Max(0, Math.Min(1, t)));
                double u = arc.Closest(p);
                if (arc.At(u).DistanceTo(p) <= tol)
                {
                    r.Add((Math.Max(0, Math.Min(1, t)), u));
                }
            }
            return r;
        }

        private static List<(double, double)> ArcArc(Seg a, Seg b, double tol)
        {
            var r = new List<(double, double)>();
            var ca = a.Circle;
            var cb = b.Circle;
            var na = ca.Plane.ZAxis;
            var pts = new List<Point3d>();
            bool parallel = Vector3d.CrossProduct(na, cb.Plane.ZAxis).Length < 1e-9;
            if (parallel)
            {
                if (Math.Abs(ca.Plane.DistanceTo(cb.Center)) > tol)
                {
                    return r;
                }
                var c2 = ca.Plane.ClosestPoint(cb.Center);
                var v = c2 - ca.Center;
                double dist = v.Length;
                double r1 = ca.Radius, r2 = cb.Radius;
                if (dist <= tol)
                {
                    // Concentric circles: no crossing points (coincident ones overlap).
                    return r;
                }
                var ux = v * (1 / dist);
                if (Math.Abs(dist - (r1 + r2)) <= tol)
                {
                    pts.Add(ca.Center + ux * r1);
                }
                else if (Math.Abs(dist - Math.Abs(r1 - r2)) <= tol)
                {
                    pts.Add(ca.Center + ux * (r1 >= r2 ? r1 : -r1));
                }
                else if (dist < r1 + r2 && dist > Math.Abs(r1 - r2))
                {
                    double x = (dist * dist + r1 * r1 - r2 * r2) / (2 * dist);
                    double y = Math.Sqrt(Math.Max(0, r1 * r1 - x * x));
                    var uy = Vector3d.CrossProduct(na, ux).Unit();
                    var m = ca.Center + ux * x;
                    pts.Add(m + uy * y);
                    pts.Add(m - uy * y);
                }
            }
            else
            {
                // The line where the planes meet, against circle a in its plane.
                var dir = Vector3d.CrossProduct(na, cb.Plane.ZAxis).Unit();
                var inA = Vector3d.CrossProduct(na, dir);
                double denom = inA * cb.Plane.ZAxis;
                var p0 = ca.Center + inA * (-cb.Plane.DistanceTo(ca.Center) / denom);
                var big = Math.Max(ca.Radius, cb.Radius) * 4 + p0.DistanceTo(ca.Center) * 2;
                var l = new Line(p0 - dir * big, p0 + dir * big);
                foreach (var (t, _) in LineArc(l, a, tol))
                {
                    pts.Add(l.PointAt(t));
                }
            }
            foreach (var p in pts)
            {
                double ua = a.Closest(p), ub = b.Closest(p);
                if (a.At(ua).DistanceTo(p) <= tol && b.At(ub).DistanceTo(p) <= tol)
                {
                    r.Add((ua, ub));
                }
            }
            return r;
        }
    }
}
