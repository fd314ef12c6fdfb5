// Stand-in for the Rhino 7 host API (RhinoCommon geometry), written for this project.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        internal Surface()
        {
        }

        // The profile (an ArcCurve or a PolylineCurve, for instance) swept along the direction.
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || profile.Segs.Count == 0 || !direction.IsValid || direction.Length <= RhinoMath.ZeroTolerance)
            {
                return null;
            }
            return new Extrusion(profile.DuplicateCurve(), direction, new Interval(0, 1));
        }

        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            u = v = 0;
            return testPoint.IsValid && Closest(testPoint, out u, out v);
        }

        public Vector3d NormalAt(double u, double v) => Normal(u, v);

        public Point3d PointAt(double u, double v) => Pt(u, v);

        public bool FrameAt(double u, double v, out Plane frame)
        {
            var z = Normal(u, v);
            var x = DerU(u, v);
            x = Vector3d.Sum(x, z * -(x * z)).Unit();
            if (x.Length < 0.5)
            {
                x = z.Perpendicular();
            }
            frame = new Plane(Pt(u, v), x, Vector3d.CrossProduct(z, x));
            return z.Length > 0.5;
        }

        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            return GetPlane(out plane);
        }

        public Brep ToBrep()
        {
            return Brep.CreateFromSurface(this);
        }

        internal abstract Point3d Pt(double u, double v);
        internal abstract Vector3d DerU(double u, double v);
        internal abstract Vector3d Normal(double u, double v);
        internal abstract bool Closest(Point3d p, out double u, out double v);

        internal virtual bool GetPlane(out Plane plane)
        {
            plane = Plane.Unset;
            return false;
        }

        // Swept surfaces (cylinder, cone, extrusion) along a straight axis: origin, unit direction and
        // the covered range of the axis coordinate.
        internal virtual bool Axis(out Point3d origin, out Vector3d dir, out Interval range)
        {
            origin = Point3d.Unset;
            dir = Vector3d.Unset;
            range = new Interval();
            return false;
        }

        // A copy cut down to the axis range [w0, w1] (swept surfaces only).
        internal virtual Surface Clip(double w0, double w1) => null;

        // The section of a swept surface at an axis coordinate (null at a cone's apex).
        internal virtual Curve RimAt(double w) => null;

        // Boundary edges of the untrimmed surface with their use count (a seam is used twice).
        internal abstract List<(Curve, int)> Boundary();

        // A swept surface's boundary: its rims at both ends of its axis range (used once; a cone's
        // apex has none) and its seam, the line from surface point (u, v0) to (u, v1) (used twice).
        internal List<(Curve, int)> SweptBoundary(double u, double v0, double v1)
        {
            Axis(out _, out _, out var range);
            var r = new List<(Curve, int)>();
            foreach (var w in new[] { range.T0, range.T1 })
            {
                var rim = RimAt(w);
                if (rim != null)
                {
                    r.Add((rim, 1));
                }
            }
            r.Add((new LineCurve(new Line(Pt(u, v0), Pt(u, v1))), 2));
            return r;
        }

        // The box of the boundary curves: exact for a plane (its corners), a swept (ruled) surface
        // (its rims and seam) and a face (its outer loop).
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var bb = BoundingBox.Empty;
            foreach (var e in Boundary())
            {
                bb.Union(e.Item1.GetBoundingBox(true));
            }
            return bb;
        }

        internal override GeometryBase Copy() => Dup();

        internal abstract Surface Dup();
    }

    internal sealed class PlaneSurface : Surface
    {
        internal Plane Frame;
        internal Interval U, V;

        internal PlaneSurface(Plane frame, Interval u, Interval v)
        {
            Frame = frame;
            U = u;
            V = v;
        }

        internal override Point3d Pt(double u, double v) => Frame.PointAt(u, v);
        internal override Vector3d DerU(double u, double v) => Frame.XAxis;
        internal override Vector3d Normal(double u, double v) => Frame.ZAxis;

        internal override bool Closest(Point3d p, out double u, out double v)
        {
            Frame.RemapToPlaneSpace(p, out var q);
            u = U.Clamp(q.X);
            v = V.Clamp(q.Y);
            return true;
        }

        internal override bool GetPlane(out Plane plane)
        {
            plane = Frame;
            return true;
        }

        internal Point3d[] Corners() => new[] { Pt(U.T0, V.T0), Pt(U.T1, V.T0), Pt(U.T1, V.T1), Pt(U.T0, V.T1) };

        internal override List<(Curve, int)> Boundary()
        {
            var c = Corners();
            var r = new List<(Curve, int)>();
            for (int i = 0; i < 4; i++)
            {
                r.Add((new LineCurve(new Line(c[i], c[(i + 1) % 4])), 1));
            }
            return r;
        }

        // Transforms are rigid (see Transform), so the extents stay.
        public override bool Transform(Transform xform) => Frame.Transform(xform);

        internal override Surface Dup() => new PlaneSurface(Frame, U, V);
    }

    // Base circle of radius R on the plane, its radius shrinking by Slope per unit along the plane's
    // Z axis: a cylinder when Slope is 0, else a cone with its apex at Origin + (R / Slope) * ZAxis.
    // u is the angle, v the axis coordinate.
    internal sealed class ConeSurface : Surface
    {
        internal Plane Pl;
        internal double R, Slope;
        internal Interval V;

        internal ConeSurface(Plane plane, double radius, double slope, Interval v)
        {
            Pl = plane;
            R = radius;
            Slope = slope;
            V = v;
        }

        private Vector3d Radial(double u) => Vector3d.Sum(Pl.XAxis * Math.Cos(u), Pl.YAxis * Math.Sin(u));

        internal override Point3d Pt(double u, double v) => Pl.Origin + Radial(u) * (R - Slope * v) + Pl.ZAxis * v;
        internal override Vector3d DerU(double u, double v) => Vector3d.Sum(Pl.XAxis * -Math.Sin(u), Pl.YAxis * Math.Cos(u));

        // Points away from the axis whichever way the apex lies.
        internal override Vector3d Normal(double u, double v) => Vector3d.Sum(Radial(u), Pl.ZAxis * Slope).Unit();

        internal override bool Closest(Point3d p, out double u, out double v)
        {
            var d = p - Pl.Origin;
            u = Math.Atan2(d * Pl.YAxis, d * Pl.XAxis);
            if (u < 0)
            {
                u += 2 * Math.PI;
            }
            // Closest point on the generating line (base rim point a, direction g per unit of v) in
            // the half plane of u.
            var a = Pl.Origin + Radial(u) * R;
            var g = Vector3d.Sum(Pl.ZAxis, Radial(u) * -Slope);
            v = V.Clamp(((p - a) * g) / (g * g));
            return true;
        }

        internal override bool Axis(out Point3d origin, out Vector3d dir, out Interval range)
        {
            origin = Pl.Origin;
            dir = Pl.ZAxis;
            range = V;
            return true;
        }

        internal override Surface Clip(double w0, double w1) => new ConeSurface(Pl, R, Slope, new Interval(w0, w1));

        internal override Curve RimAt(double w)
        {
            double r = R - Slope * w;
            return Math.Abs(r) <= 1e-12 * Math.Max(1, R) ? null : new ArcCurve(new Circle(Pl, Pl.Origin + Pl.ZAxis * w, r));
        }

        internal override List<(Curve, int)> Boundary() => SweptBoundary(0, V.T0, V.T1);

        // Transforms are rigid (see Transform), so the radius and slope stay.
        public override bool Transform(Transform xform) => Pl.Transform(xform);

        internal override Surface Dup() => new ConeSurface(Pl, R, Slope, V);
    }

    // A profile curve swept along a direction: u is the profile parameter, v runs 0..1 along it.
    public class Extrusion : Surface
    {
        internal Curve Profile;
        internal Vector3d Dir;
        internal Interval V;

        internal Extrusion(Curve profile, Vector3d dir, Interval v)
        {
            Profile = profile;
            Dir = dir;
            V = v;
        }

        // The plane the profile is projected into along Dir (the profile's own plane when planar).
        private Plane Section
        {
            get
            {
                var pl = Profile.GetPlane(1e-6);
                return pl ?? new Plane(Profile.PointAtStart, Dir);
            }
        }

        private Point3d Centroid
        {
            get
            {
                var bb = Profile.GetBoundingBox(true);
                var pl = Section;
                return pl.ClosestPoint(bb.Center);
            }
        }

        internal override Point3d Pt(double u, double v) => Profile.PointAt(u) + Dir * v;
        internal override Vector3d DerU(double u, double v) => Profile.TangentAt(u);
        internal override Vector3d Normal(double u, double v) => Vector3d.CrossProduct(Profile.TangentAt(u), Dir).Unit();

        internal override bool Closest(Point3d p, out double u, out double v)
        {
            var pl = Section;
            double dn = Dir * pl.ZAxis;
            v = Math.Abs(dn) < 1e-12 ? V.Mid : V.Clamp(((p - pl.Origin) * pl.ZAxis) / dn);
            var q = p - Dir * v;
            return Profile.ClosestPoint(q, out u);
        }

        internal override bool Axis(out Point3d origin, out Vector3d dir, out Interval range)
        {
            origin = Centroid;
            dir = Dir.Unit();
            double len = Dir.Length;
            range = new Interval(V.T0 * len, V.T1 * len);
            return Profile.IsClosed;
        }

        internal override Surface Clip(double w0, double w1)
        {
            double len = Dir.Length;
            return new Extrusion(Profile.DuplicateCurve(), Dir, new Interval(w0 / len, w1 / len));
        }

        internal override Curve RimAt(double w)
        {
            var c = Profile.DuplicateCurve();
            c.Transform(Rhino.Geometry.Transform.Translation(Dir * (w / Dir.Length)));
            return c;
        }

        // True when the natural normal points away from the profile's centre.
        internal bool NormalPointsOut()
        {
            double u = Profile.Domain.Mid;
            var p = Profile.PointAt(u);
            return Normal(u, 0) * (p - Centroid) > 0;
        }

        internal override List<(Curve, int)> Boundary()
        {
            var r = SweptBoundary(Profile.Domain.T0, V.T0, V.T1);
            if (!Profile.IsClosed)
            {
                // An open profile leaves two open side lines instead of a seam.
                r[r.Count - 1] = (r[r.Count - 1].Item1, 1);
                r.Add((new LineCurve(new Line(Pt(Profile.Domain.T1, V.T0), Pt(Profile.Domain.T1, V.T1))), 1));
            }
            return r;
        }

        public override bool Transform(Transform xform)
        {
            if (!xform.IsValid)
            {
                return false;
            }
            Profile.Transform(xform);
            Dir = xform.ApplyToVector(Dir);
            return true;
        }

        internal override Surface Dup() => new Extrusion(Profile.DuplicateCurve(), Dir, V);
    }
}
