// Stand-in for the Rhino 7 host API (RhinoCommon geometry), written for this project.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct Plane
    {
        private Point3d origin;
        private Vector3d xAxis, yAxis, zAxis;

        // A right-handed frame whose Z axis is the given normal.
        public Plane(Point3d origin, Vector3d normal)
        {
            this.origin = origin;
            zAxis = normal.Unit();
            xAxis = zAxis.Perpendicular();
            yAxis = Vector3d.CrossProduct(zAxis, xAxis).Unit();
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            this.origin = origin;
            xAxis = xDirection.Unit();
            zAxis = Vector3d.CrossProduct(xAxis, yDirection).Unit();
            yAxis = Vector3d.CrossProduct(zAxis, xAxis).Unit();
        }

        public Point3d Origin { get => origin; set => origin = value; }
        public Vector3d XAxis { get => xAxis; set => xAxis = value; }
        public Vector3d YAxis { get => yAxis; set => yAxis = value; }
        public Vector3d ZAxis { get => zAxis; set => zAxis = value; }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

        public static Plane Unset
        {
            get
            {
                var p = new Plane();
                p.origin = Point3d.Unset;
                p.xAxis = p.yAxis = p.zAxis = Vector3d.Unset;
                return p;
            }
        }

        internal bool IsValid => origin.IsValid && xAxis.IsValid && yAxis.IsValid && zAxis.IsValid && zAxis.Length > 0.5;

        public Point3d ClosestPoint(Point3d testPoint)
        {
            var n = zAxis.Unit();
            return testPoint - n * ((testPoint - origin) * n);
        }

        public void Flip()
        {
            var t = xAxis;
            xAxis = yAxis;
            yAxis = t;
            zAxis = -zAxis;
        }

        public bool Transform(Transform xform)
        {
            if (!xform.IsValid)
            {
                return false;
            }
            var o = xform * origin;
            xAxis = (xform * (origin + xAxis) - o).Unit();
            yAxis = (xform * (origin + yAxis) - o).Unit();
            zAxis = (xform * (origin + zAxis) - o).Unit();
            origin = o;
            return true;
        }

        public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
        {
            var d = ptSample - origin;
            ptPlane = new Point3d(d * xAxis, d * yAxis, d * zAxis);
            return IsValid;
        }

        internal Point3d PointAt(double u, double v) => origin + xAxis * u + yAxis * v;
        internal Point3d PointAt(double u, double v, double w) => origin + xAxis * u + yAxis * v + zAxis * w;
        internal double DistanceTo(Point3d p) => (p - origin) * zAxis;
    }

    public struct Line
    {
        /// <summary>
        /// From and To are internal fields in this stub. RhinoCommon exposes them as public
        /// properties, and it also makes Direction, PointAt and ClosestParameter public.
        /// </summary>
        internal Point3d From, To;

        public Line(Point3d from, Point3d to)
        {
            From = from;
            To = to;
        }

        public Line(Point3d start, Vector3d direction, double length)
        {
            From = start;
            To = start + direction.Unit() * length;
        }

        public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);

        public double Length => From.DistanceTo(To);

        internal Vector3d Direction => To - From;

        internal Point3d PointAt(double t) => Point3d.Lerp(From, To, t);

        internal double ClosestParameter(Point3d p)
        {
            var d = Direction;
            double dd = d * d;
            return dd <= 0 ? 0.0 : ((p - From) * d) / dd;
        }

        public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
        {
            if (!From.IsValid || !To.IsValid || !testPoint.IsValid)
            {
                return Point3d.Unset;
            }
            double t = ClosestParameter(testPoint);
            if (limitToFiniteSegment)
            {
                t = Math.Max(0.0, Math.Min(1.0, t));
            }
            return PointAt(t);
        }
    }

    public struct Circle
    {
        /// <summary>
        /// Plane and Radius are internal fields here, while RhinoCommon exposes them as public
        /// properties.
        /// </summary>
        internal Plane Plane;
        internal double Radius;

        public Circle(Plane plane, double radius)
        {
            Plane = plane;
            Radius = radius;
        }

        public Circle(Point3d center, double radius)
        {
            Plane = Plane.WorldXY;
            Plane.Origin = center;
            Radius = radius;
        }

        public Circle(Plane plane, Point3d center, double radius)
        {
            Plane = plane;
            Plane.Origin = center;
            Radius = radius;
        }

        public Point3d Center => Plane.Origin;

        public BoundingBox BoundingBox
        {
            get
            {
                var n = Plane.ZAxis.Unit();
                double ex = Radius * Math.Sqrt(Math.Max(0, 1 - n.X * n.X));
                double ey = Radius * Math.Sqrt(Math.Max(0, 1 - n.Y * n.Y));
                double ez = Radius * Math.Sqrt(Math.Max(0, 1 - n.Z * n.Z));
                var c = Center;
                return new BoundingBox(new Point3d(c.X - ex, c.Y - ey, c.Z - ez), new Point3d(c.X + ex, c.Y + ey, c.Z + ez));
            }
        }

        public Point3d ClosestPoint(Point3d testPoint)
        {
            return PointAt(ClosestAngle(testPoint));
        }

        public NurbsCurve ToNurbsCurve()
        {
            return new NurbsCurve(this);
        }

        internal Point3d PointAt(double angle) => Plane.PointAt(Radius * Math.Cos(angle), Radius * Math.Sin(angle));

        internal Vector3d TangentAt(double angle) => Vector3d.Sum(Plane.XAxis * -Math.Sin(angle), Plane.YAxis * Math.Cos(angle)).Unit();

        // Angle in [0, 2pi) of the circle point closest to p (0 when p is on the axis).
        internal double ClosestAngle(Point3d p)
        {
            var d = p - Plane.Origin;
            double a = Math.Atan2(d * Plane.YAxis, d * Plane.XAxis);
            return a < 0 ? a + 2 * Math.PI : a;
        }
    }

    public struct BoundingBox
    {
        private Point3d min, max;

        internal BoundingBox(Point3d min, Point3d max)
        {
            this.min = min;
            this.max = max;
        }

        internal BoundingBox(IEnumerable<Point3d> points)
        {
            this = Empty;
            foreach (var p in points)
            {
                Union(p);
            }
        }

        public Point3d Min => min;
        public Point3d Max => max;
        public Point3d Center => (min + max) / 2;
        public Vector3d Diagonal => max - min;

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

        internal bool IsValid => min.IsValid && max.IsValid && min.X <= max.X && min.Y <= max.Y && min.Z <= max.Z;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid)
            {
                return;
            }
            if (!IsValid)
            {
                this = other;
                return;
            }
            Union(other.min);
            Union(other.max);
        }

        internal void Union(Point3d p)
        {
            if (!p.IsValid)
            {
                return;
            }
            if (!IsValid)
            {
                min = max = p;
                return;
            }
            min = new Point3d(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Point3d(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }

        internal bool Overlaps(BoundingBox o, double tol)
        {
            return IsValid && o.IsValid
                && min.X <= o.max.X + tol && o.min.X <= max.X + tol
                && min.Y <= o.max.Y + tol && o.min.Y <= max.Y + tol
                && min.Z <= o.max.Z + tol && o.min.Z <= max.Z + tol;
        }

        /// <summary>
        /// Corners follow the bits of i, so i = 2 gives (min.X, max.Y, min.Z) and i = 3 gives
        /// (max.X, max.Y, min.Z). RhinoCommon's public GetCorners instead runs counter-clockwise
        /// round the bottom, with index 2 at (max.X, max.Y, min.Z), and then round the top.
        /// </summary>
        internal Point3d[] GetCorners()
        {
            var r = new Point3d[8];
            for (int i = 0; i < 8; i++)
            {
                r[i] = new Point3d((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            }
            return r;
        }
    }

    public struct Box
    {
        internal Plane Plane;
        internal Interval X, Z;
        private Interval y;

        internal Box(Plane plane, Interval x, Interval y, Interval z)
        {
            Plane = plane;
            X = x;
            this.y = y;
            Z = z;
        }

        public Box(Plane basePlane, IEnumerable<Point3d> points)
        {
            Plane = basePlane;
            double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] hi = { double.MinValue, double.MinValue, double.MinValue };
            foreach (var p in points)
            {
                basePlane.RemapToPlaneSpace(p, out var q);
                double[] c = { q.X, q.Y, q.Z };
                for (int i = 0; i < 3; i++)
                {
                    lo[i] = Math.Min(lo[i], c[i]);
                    hi[i] = Math.Max(hi[i], c[i]);
                }
            }
            if (lo[0] > hi[0])
            {
                lo = new double[3];
                hi = new double[3];
            }
            X = new Interval(lo[0], hi[0]);
            y = new Interval(lo[1], hi[1]);
            Z = new Interval(lo[2], hi[2]);
        }

        public Interval Y => y;

        // Bottom four corners counter-clockwise about the plane's Z axis, then the top four.
        public Point3d[] GetCorners()
        {
            return new[]
            {
                Plane.PointAt(X.T0, y.T0, Z.T0), Plane.PointAt(X.T1, y.T0, Z.T0),
                Plane.PointAt(X.T1, y.T1, Z.T0), Plane.PointAt(X.T0, y.T1, Z.T0),
                Plane.PointAt(X.T0, y.T0, Z.T1), Plane.PointAt(X.T1, y.T0, Z.T1),
                Plane.PointAt(X.T1, y.T1, Z.T1), Plane.PointAt(X.T0, y.T1, Z.T1)
            };
        }

        public Brep ToBrep()
        {
            return Brep.FromBox(this);
        }

        public bool Contains(Point3d point)
        {
            if (!Plane.RemapToPlaneSpace(point, out var q))
            {
                return false;
            }
            return In(X, q.X) && In(y, q.Y) && In(Z, q.Z);
        }

        private static bool In(Interval i, double t)
        {
            return t >= Math.Min(i.T0, i.T1) && t <= Math.Max(i.T0, i.T1);
        }
    }

    // The apex lies at the plane's origin; the base circle (radius) at Origin + Height * ZAxis.
    public struct Cone
    {
        internal Plane Plane;
        internal double Height, Radius;

        public Cone(Plane plane, double height, double radius)
        {
            Plane = plane;
            Height = height;
            Radius = radius;
        }
    }

    // The base circle is swept along its plane's Z axis by Height (which may be negative).
    public struct Cylinder
    {
        internal Circle BaseCircle;
        internal double Height;

        public Cylinder(Circle baseCircle, double height)
        {
            BaseCircle = baseCircle;
            Height = height;
        }
    }

    /// <summary>
    /// This class derives straight from List&lt;Point3d&gt; and adds nothing. RhinoCommon's
    /// Polyline comes through Point3dList and adds members such as Length and SegmentCount.
    /// </summary>
    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> collection) : base(collection)
        {
        }
    }
}
