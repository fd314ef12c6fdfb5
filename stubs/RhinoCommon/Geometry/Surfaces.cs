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

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Corners());

        public override bool Transform(Transform xform)
        {
            double s = xform.SimilarityScale();
            if (!Frame.Transform(xform))
            {
                return false;
            }
            s = s == 0 ? 1 : s;
            U = new Interval(U.T0 * s, U.T1 * s);
            V = new Interval(V.T0 * s, V.T1 * s);
            return true;
        }

        internal override Surface Dup() => new PlaneSurface(Frame, U, V);
    }

    // The circle swept along its plane's Z axis; u is the angle, v the height (axis coordinate).
    internal sealed class CylinderSurface : Surface
    {
        internal Circle Base;
        internal Interval V;

        internal CylinderSurface(Circle baseCircle, Interval v)
        {
            Base = baseCircle;
            V = v;
        }

        private Plane Pl => Base.Plane;

        internal override Point3d Pt(double u, double v) => Base.PointAt(u) + Pl.ZAxis * v;
        internal override Vector3d DerU(double u, double v) => Base.TangentAt(u);
        internal override Vector3d Normal(double u, double v) => Vector3d.Sum(Pl.XAxis * Math.Cos(u), Pl.YAxis * Math.Sin(u)).Unit();

        internal override bool Closest(Point3d p, out double u, out double v)
        {
            u = Base.ClosestAngle(p);
            v = V.Clamp((p - Pl.Origin) * Pl.ZAxis);
            return true;
        }

        internal override bool Axis(out Point3d origin, out Vector3d dir, out Interval range)
        {
            origin = Pl.Origin;
            dir = Pl.ZAxis;
            range = V;
            return true;
        }

        internal override Surface Clip(double w0, double w1) => new CylinderSurface(Base, new Interval(w0, w1));

        internal override Curve RimAt(double w) => new ArcCurve(new Circle(Pl, Pl.Origin + Pl.ZAxis * w, Base.Radius));

        internal override List<(Curve, int)> Boundary()
        {
            return new List<(Curve, int)>
            {
                (RimAt(V.T0), 1),
                (RimAt(V.T1), 1),
                (new LineCurve(new Line(Pt(0, V.T0), Pt(0, V.T1))), 2)
            };
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var bb = RimAt(V.T0).GetBoundingBox(true);
            bb.Union(RimAt(V.T1).GetBoundingBox(true));
            return bb;
        }

        public override bool Transform(Transform xform)
        {
            double s = xform.SimilarityScale();
            var pl = Base.Plane;
            if (!pl.Transform(xform))
            {
                return false;
            }
            s = s == 0 ? 1 : s;
            Base = new Circle(pl, Base.Radius * s);
            V = new Interval(V.T0 * s, V.T1 * s);
            return true;
        }

        internal override Surface Dup() => new CylinderSurface(Base, V);
    }

    // Base circle of radius R on the plane, apex at Origin + H * ZAxis; u is the angle, v the
    // axis coordinate (between 0 and H).
    internal sealed class ConeSurface : Surface
    {
        internal Plane Pl;
        internal double R, H;
        internal Interval V;

        internal ConeSurface(Plane plane, double radius, double height, Interval v)
        {
            Pl = plane;
            R = radius;
            H = height;
            V = v;
        }

        internal double RadiusAt(double w) => R * (1 - w / H);

        private Vector3d Radial(double u) => Vector3d.Sum(Pl.XAxis * Math.Cos(u), Pl.YAxis * Math.Sin(u));

        internal override Point3d Pt(double u, double v) => Pl.Origin + Radial(u) * RadiusAt(v) + Pl.ZAxis * v;
        internal override Vector3d DerU(double u, double v) => Vector3d.Sum(Pl.XAxis * -Math.Sin(u), Pl.YAxis * Math.Cos(u));

        // Points away from the axis whichever way the apex lies.
        internal override Vector3d Normal(double u, double v) => Vector3d.Sum(Radial(u) * Math.Abs(H), Pl.ZAxis * (R * Math.Sign(H))).Unit();

        internal override bool Closest(Point3d p, out double u, out double v)
        {
            var d = p - Pl.Origin;
            u = Math.Atan2(d * Pl.YAxis, d * Pl.XAxis);
            if (u < 0)
            {
                u += 2 * Math.PI;
            }
            // Closest point on the generating line (base rim point to apex) in the half plane of u.
            var a = Pl.Origin + Radial(u) * R;
            var apex = Pl.Origin + Pl.ZAxis * H;
            double t = new Line(a, apex).ClosestParameter(p);
            v = V.Clamp(t * H);
            return true;
        }

        internal override bool Axis(out Point3d origin, out Vector3d dir, out Interval range)
        {
            origin = Pl.Origin;
            dir = Pl.ZAxis;
            range = V;
            return true;
        }

        internal override Surface Clip(double w0, double w1) => new ConeSurface(Pl, R, H, new Interval(w0, w1));

        internal override Curve RimAt(double w)
        {
            double r = RadiusAt(w);
            return Math.Abs(r) <= 1e-12 * Math.Max(1, R) ? null : new ArcCurve(new Circle(Pl, Pl.Origin + Pl.ZAxis * w, r));
        }

        internal override List<(Curve, int)> Boundary()
        {
            var r = new List<(Curve, int)>();
            foreach (var w in new[] { V.T0, V.T1 })
            {
                var rim = RimAt(w);
                if (rim != null)
                {
                    r.Add((rim, 1));
                }
            }
            r.Add((new LineCurve(new Line(Pt(0, V.T0), Pt(0, V.T1))), 2));
            return r;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var bb = BoundingBox.Empty;
            foreach (var w in new[] { V.T0, V.T1 })
            {
                var rim = RimAt(w);
                if (rim != null)
                {
                    bb.Union(rim.GetBoundingBox(true));
                }
                else
                {
                    bb.Union(Pl.Origin + Pl.ZAxis * w);
                }
            }
            return bb;
        }

        public override bool Transform(Transform xform)
        {
            double s = xform.SimilarityScale();
            if (!Pl.Transform(xform))
            {
                return false;
            }
            s = s == 0 ? 1 : s;
            R *= s;
            H *= s;
            V = new Interval(V.T0 * s, V.T1 * s);
            return true;
        }

        internal override Surface Dup() => new ConeSurface(Pl, R, H, V);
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
            double len = Dir.Length;
            var r = new List<(Curve, int)> { (RimAt(V.T0 * len), 1), (RimAt(V.T1 * len), 1) };
            double t0 = Profile.Domain.T0, t1 = Profile.Domain.T1;
            r.Add((new LineCurve(new Line(Pt(t0, V.T0), Pt(t0, V.T1))), Profile.IsClosed ? 2 : 1));
            if (!Profile.IsClosed)
            {
                r.Add((new LineCurve(new Line(Pt(t1, V.T0), Pt(t1, V.T1))), 1));
            }
            return r;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            double len = Dir.Length;
            var bb = RimAt(V.T0 * len).GetBoundingBox(true);
            bb.Union(RimAt(V.T1 * len).GetBoundingBox(true));
            return bb;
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
