// Stand-in for the Rhino 7 host API (RhinoCommon geometry), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : Rhino.Runtime.CommonObject, IDisposable
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);

        // Returns the box in the plane's coordinates; worldBox is the same box placed on the plane.
        public BoundingBox GetBoundingBox(Plane plane, out Box worldBox)
        {
            var local = Copy();
            local.Transform(Rhino.Geometry.Transform.PlaneToPlane(plane, Plane.WorldXY));
            var bb = local.GetBoundingBox(true);
            worldBox = bb.IsValid
                ? new Box(plane, new Interval(bb.Min.X, bb.Max.X), new Interval(bb.Min.Y, bb.Max.Y), new Interval(bb.Min.Z, bb.Max.Z))
                : new Box(Plane.Unset, new Interval(), new Interval(), new Interval());
            return bb;
        }

        public abstract bool Transform(Transform xform);

        /// <summary>
        /// Types that don't override this report valid in this stub, whereas RhinoCommon checks the
        /// geometry itself.
        /// </summary>
        public virtual bool IsValid => true;

        /// <summary>
        /// Dispose does nothing in this stub; in RhinoCommon it releases the native object behind
        /// the geometry.
        /// </summary>
        public void Dispose()
        {
        }

        internal abstract GeometryBase Copy();
    }

    // One piece of a curve: a line segment or a circular arc, mapped to [T0, T1] of the curve domain.
    internal sealed class Seg
    {
        internal bool IsArc;
        internal Line Line;
        internal Circle Circle;
        internal double A0, A1;
        internal double T0, T1;

        internal static Seg FromLine(Line l, double t0, double t1) => new Seg { Line = l, T0 = t0, T1 = t1 };

        internal static Seg FromArc(Circle c, double a0, double a1, double t0, double t1)
            => new Seg { IsArc = true, Circle = c, A0 = a0, A1 = a1, T0 = t0, T1 = t1 };

        internal Seg Clone() => (Seg)MemberwiseClone();

        internal Point3d At(double s) => IsArc ? Circle.PointAt(A0 + s * (A1 - A0)) : Line.PointAt(s);

        internal Vector3d Tangent(double s)
        {
            if (!IsArc)
            {
                return Line.Direction.Unit();
            }
            var t = Circle.TangentAt(A0 + s * (A1 - A0));
            return A1 >= A0 ? t : -t;
        }

        internal double Length => IsArc ? Math.Abs(Circle.Radius * (A1 - A0)) : Line.Length;

        internal bool IsFullCircle => IsArc && Math.Abs(Math.Abs(A1 - A0) - 2 * Math.PI) < 1e-9;

        // Local parameter s in [0,1] of the closest point.
        internal double Closest(Point3d p)
        {
            if (!IsArc)
            {
                return Math.Max(0.0, Math.Min(1.0, Line.ClosestParameter(p)));
            }
            double a = Circle.ClosestAngle(p);
            double lo = Math.Min(A0, A1), hi = Math.Max(A0, A1);
            double best = -1, bestD = double.MaxValue;
            for (int k = -2; k <= 2; k++)
            {
                double ak = a + 2 * Math.PI * k;
                if (ak >= lo - 1e-12 && ak <= hi + 1e-12)
                {
                    double s = (ak - A0) / (A1 - A0);
                    double d = At(s).DistanceTo(p);
                    if (d < bestD)
                    {
                        bestD = d;
                        best = s;
                    }
                }
            }
            foreach (double s in new[] { 0.0, 1.0 })
            {
                double d = At(s).DistanceTo(p);
                if (d < bestD - 1e-12)
                {
                    bestD = d;
                    best = s;
                }
            }
            return best;
        }

        // Transforms are rigid (see Transform), so an arc keeps its radius.
        internal void Transform(Transform x)
        {
            if (IsArc)
            {
                Circle.Plane.Transform(x);
            }
            else
            {
                Line = new Line(x * Line.From, x * Line.To);
            }
        }

        internal BoundingBox Box()
        {
            var bb = BoundingBox.Empty;
            bb.Union(At(0));
            bb.Union(At(1));
            if (IsArc)
            {
                var pl = Circle.Plane;
                double lo = Math.Min(A0, A1), hi = Math.Max(A0, A1);
                double[] xs = { pl.XAxis.X, pl.XAxis.Y, pl.XAxis.Z };
                double[] ys = { pl.YAxis.X, pl.YAxis.Y, pl.YAxis.Z };
                for (int i = 0; i < 3; i++)
                {
                    double a = Math.Atan2(ys[i], xs[i]);
                    for (int k = -3; k <= 3; k++)
                    {
                        double ak = a + Math.PI * k;
                        if (ak >= lo && ak <= hi)
                        {
                            bb.Union(Circle.PointAt(ak));
                        }
                    }
                }
            }
            return bb;
        }
    }

    /// <summary>
    /// Curves in this stub are chains of line and arc pieces only, whereas RhinoCommon's Curve also
    /// holds NURBS and other curve kinds.
    /// </summary>
    public abstract class Curve : GeometryBase
    {
        internal List<Seg> Segs = new List<Seg>();

        internal Curve()
        {
        }

        internal double T0 => Segs.Count == 0 ? 0.0 : Segs[0].T0;
        internal double T1 => Segs.Count == 0 ? 0.0 : Segs[Segs.Count - 1].T1;

        /// <summary>
        /// Domain is read-only here, while RhinoCommon's Curve.Domain can also be set to
        /// reparameterize the curve.
        /// </summary>
        public Interval Domain => new Interval(T0, T1);

        public Point3d PointAtStart => PointAt(T0);
        public Point3d PointAtEnd => PointAt(T1);

        public bool IsClosed
        {
            get
            {
                if (Segs.Count == 0)
                {
                    return false;
                }
                if (Segs.Count == 1 && Segs[0].IsFullCircle)
                {
                    return true;
                }
                double len = GetLength();
                return len > 0 && PointAtStart.DistanceTo(PointAtEnd) <= 1e-9 * Math.Max(1.0, len);
            }
        }

        public override bool IsValid => Segs.Count > 0 && GetLength() > 0;

        private int SegIndex(double t)
        {
            for (int i = 0; i < Segs.Count; i++)
            {
                if (t <= Segs[i].T1)
                {
                    return i;
                }
            }
            return Segs.Count - 1;
        }

        /// <summary>
        /// PointAt is internal in this stub, while RhinoCommon's Curve.PointAt is public.
        /// </summary>
        internal Point3d PointAt(double t)
        {
            if (Segs.Count == 0)
            {
                return Point3d.Unset;
            }
            var s = Segs[SegIndex(t)];
            return s.At(Local(s, t));
        }

        private static double Local(Seg s, double t) => s.T1 == s.T0 ? 0.0 : (t - s.T0) / (s.T1 - s.T0);

        public Vector3d TangentAt(double t)
        {
            if (Segs.Count == 0)
            {
                return Vector3d.Unset;
            }
            var s = Segs[SegIndex(t)];
            return s.Tangent(Local(s, t));
        }

        public bool TryGetCircle(out Circle circle)
        {
            circle = new Circle(Plane.WorldXY, 0);
            if (Segs.Count != 1 || !Segs[0].IsFullCircle)
            {
                return false;
            }
            circle = Segs[0].Circle;
            return true;
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = 0;
            double best = double.MaxValue;
            if (!testPoint.IsValid)
            {
                return false;
            }
            foreach (var s in Segs)
            {
                double u = s.Closest(testPoint);
                double d = s.At(u).DistanceTo(testPoint);
                if (d < best)
                {
                    best = d;
                    t = s.T0 + u * (s.T1 - s.T0);
                }
            }
            return best < double.MaxValue;
        }

        public double GetLength()
        {
            return Segs.Sum(s => s.Length);
        }

        public Point3d PointAtNormalizedLength(double length)
        {
            double total = GetLength();
            double target = Math.Max(0.0, Math.Min(1.0, length)) * total;
            foreach (var s in Segs)
            {
                double l = s.Length;
                if (target <= l || s == Segs[Segs.Count - 1])
                {
                    return s.At(l > 0 ? Math.Min(1.0, target / l) : 0.0);
                }
                target -= l;
            }
            return Point3d.Unset;
        }

        public Curve[] Split(double t)
        {
            if (Segs.Count == 0 || t <= T0 || t >= T1)
            {
                return null;
            }
            int i = SegIndex(t);
            var a = new List<Seg>();
            var b = new List<Seg>();
            for (int k = 0; k < Segs.Count; k++)
            {
                var s = Segs[k];
                if (k < i)
                {
                    a.Add(s.Clone());
                }
                else if (k > i)
                {
                    b.Add(s.Clone());
                }
                else
                {
                    double u = Local(s, t);
                    var s1 = s.Clone();
                    var s2 = s.Clone();
                    s1.T1 = t;
                    s2.T0 = t;
                    if (s.IsArc)
                    {
                        s1.A1 = s2.A0 = s.A0 + u * (s.A1 - s.A0);
                    }
                    else
                    {
                        var m = s.Line.PointAt(u);
                        s1.Line = new Line(s.Line.From, m);
                        s2.Line = new Line(m, s.Line.To);
                    }
                    if (s1.T1 > s1.T0)
                    {
                        a.Add(s1);
                    }
                    if (s2.T1 > s2.T0)
                    {
                        b.Add(s2);
                    }
                }
            }
            var ca = Blank();
            ca.Segs = a;
            var cb = Blank();
            cb.Segs = b;
            return new[] { ca, cb };
        }

        public Curve DuplicateCurve()
        {
            return (Curve)Copy();
        }

        /// <summary>
        /// The accurate argument is ignored: this stub always unions each piece's exact box, arc
        /// extremes included, while RhinoCommon may return a looser box when it is false.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var bb = BoundingBox.Empty;
            foreach (var s in Segs)
            {
                bb.Union(s.Box());
            }
            return bb;
        }

        /// <summary>
        /// Arc pieces only move their plane, so a uniform scale leaves arc radii unchanged in this
        /// stub, while RhinoCommon scales them with the curve.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            if (!xform.IsValid)
            {
                return false;
            }
            foreach (var s in Segs)
            {
                s.Transform(xform);
            }
            return true;
        }

        // An empty curve of the same kind (used by Split and Copy).
        internal abstract Curve Blank();

        internal override GeometryBase Copy()
        {
            var c = Blank();
            c.Segs = Segs.Select(s => s.Clone()).ToList();
            return c;
        }

        // The curve's points in the coordinates of a plane, arcs sampled finely (for in/out tests).
        internal List<Point3d> Polygon(Plane plane)
        {
            var pts = new List<Point3d>();
            foreach (var s in Segs)
            {
                int n = s.IsArc ? Math.Max(4, (int)Math.Ceiling(Math.Abs(s.A1 - s.A0) / (2 * Math.PI) * 256)) : 1;
                for (int i = 0; i < n; i++)
                {
                    plane.RemapToPlaneSpace(s.At((double)i / n), out var q);
                    pts.Add(q);
                }
            }
            if (Segs.Count > 0 && !IsClosed)
            {
                plane.RemapToPlaneSpace(PointAtEnd, out var q);
                pts.Add(q);
            }
            return pts;
        }

        // The plane of a planar curve (null when the curve is not planar).
        internal Plane? GetPlane(double tol)
        {
            if (Segs.Count == 0)
            {
                return null;
            }
            if (Segs.Count == 1 && Segs[0].IsArc)
            {
                return Segs[0].Circle.Plane;
            }
            var pts = Polygon(Plane.WorldXY);
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var n = new Vector3d(0, 0, 0);
            for (int i = 0; i < pts.Count; i++)
            {
                n = Vector3d.Sum(n, Vector3d.CrossProduct(pts[i] - c, pts[(i + 1) % pts.Count] - c));
            }
            if (n.Length < 1e-14)
            {
                return null;
            }
            var pl = new Plane(c, n);
            foreach (var s in Segs)
            {
                if (Math.Abs(pl.DistanceTo(s.At(0))) > tol || Math.Abs(pl.DistanceTo(s.At(1))) > tol
                    || (s.IsArc && Math.Abs(Math.Abs(s.Circle.Plane.ZAxis * pl.ZAxis) - 1) > 1e-9))
                {
                    return null;
                }
            }
            return pl;
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Line line)
        {
            Segs.Add(Seg.FromLine(line, 0, line.Length));
        }

        private LineCurve()
        {
        }

        internal override Curve Blank() => new LineCurve();
    }

    public class ArcCurve : Curve
    {
        public ArcCurve(Circle circle)
        {
            Segs.Add(Seg.FromArc(circle, 0, 2 * Math.PI, 0, 2 * Math.PI));
        }

        private ArcCurve()
        {
        }

        internal override Curve Blank() => new ArcCurve();
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(Polyline polyline)
        {
            for (int i = 0; i + 1 < polyline.Count; i++)
            {
                Segs.Add(Seg.FromLine(new Line(polyline[i], polyline[i + 1]), i, i + 1));
            }
        }

        private PolylineCurve()
        {
        }

        internal override Curve Blank() => new PolylineCurve();
    }

    // Only made from Circle.ToNurbsCurve: it keeps the exact circle.
    public class NurbsCurve : Curve
    {
        internal NurbsCurve(Circle circle)
        {
            Segs.Add(Seg.FromArc(circle, 0, 2 * Math.PI, 0, 2 * Math.PI));
        }

        private NurbsCurve()
        {
        }

        internal override Curve Blank() => new NurbsCurve();
    }
}
