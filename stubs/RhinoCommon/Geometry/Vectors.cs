// Stand-in for the Rhino 7 host API (RhinoCommon geometry), written for this project.
using System;
using System.Globalization;

namespace Rhino.Runtime
{
    /// <summary>
    /// Empty in this stub, unlike RhinoCommon's CommonObject, which carries members such as
    /// Dispose, IsValid and UserData.
    /// </summary>
    public abstract class CommonObject
    {
    }
}

namespace Rhino
{
    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;
        internal const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        internal static bool IsValidDouble(double x)
        {
            return x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        }
    }
}

namespace Rhino.Geometry
{
    public struct Point3d
    {
        private readonly double x, y, z;

        public Point3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double X => x;
        public double Y => y;
        public double Z => z;

        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public static Point3d Origin => new Point3d(0, 0, 0);

        public bool IsValid => RhinoMath.IsValidDouble(x) && RhinoMath.IsValidDouble(y) && RhinoMath.IsValidDouble(z);

        public double DistanceTo(Point3d other)
        {
            return (this - other).Length;
        }

        public void Transform(Transform xform)
        {
            this = xform * this;
        }

        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            return x.ToString("R", c) + "," + y.ToString("R", c) + "," + z.ToString("R", c);
        }

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.x + v.X, p.y + v.Y, p.z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.x - v.X, p.y - v.Y, p.z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Point3d operator /(Point3d p, double d) => new Point3d(p.x / d, p.y / d, p.z / d);

        internal static Point3d Lerp(Point3d a, Point3d b, double t)
        {
            return new Point3d(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }
    }

    public struct Vector3d
    {
        private double x, y, z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double X => x;
        public double Y => y;
        public double Z => z;

        public double Length => Math.Sqrt(x * x + y * y + z * z);

        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        internal static Vector3d XAxis => new Vector3d(1, 0, 0);

        internal bool IsValid => RhinoMath.IsValidDouble(x) && RhinoMath.IsValidDouble(y) && RhinoMath.IsValidDouble(z);

        public bool Unitize()
        {
            double len = Length;
            if (!IsValid || len <= RhinoMath.ZeroTolerance)
            {
                return false;
            }
            x /= len;
            y /= len;
            z /= len;
            return true;
        }

        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            double la = a.Length, lb = b.Length;
            if (la <= 0 || lb <= 0)
            {
                return RhinoMath.UnsetValue;
            }
            double c = (a * b) / (la * lb);
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, c)));
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3d operator *(Vector3d v, double s) => new Vector3d(v.x * s, v.y * s, v.z * s);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.x, -v.y, -v.z);
        public static double operator *(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;

        internal static Vector3d Sum(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);

        internal Vector3d Unit()
        {
            var v = this;
            v.Unitize();
            return v;
        }

        // A unit vector perpendicular to this one: world Z crossed with it, or, for a direction
        // near Z, world X with this direction taken out.
        internal Vector3d Perpendicular()
        {
            var n = Unit();
            var x = CrossProduct(ZAxis, n);
            if (x.Length < 0.1)
            {
                x = Sum(XAxis, n * -n.X);
            }
            return x.Unit();
        }
    }

    public struct Interval
    {
        internal readonly double T0, T1;

        internal Interval(double t0, double t1)
        {
            T0 = t0;
            T1 = t1;
        }

        public double Mid => 0.5 * (T0 + T1);
        public double Length => T1 - T0;

        internal double Clamp(double t)
        {
            double lo = Math.Min(T0, T1), hi = Math.Max(T0, T1);
            return Math.Max(lo, Math.Min(hi, t));
        }
    }

    /// <summary>
    /// Only BrepFace is declared here; RhinoCommon's enum also lists other component kinds such as
    /// vertices, edges and trims, with BrepFace likewise 3.
    /// </summary>
    public enum ComponentIndexType
    {
        BrepFace = 3
    }

    public struct ComponentIndex
    {
        private readonly ComponentIndexType type;
        private readonly int index;

        /// <summary>
        /// Internal in this stub, while RhinoCommon's ComponentIndex has a public constructor with
        /// these two arguments.
        /// </summary>
        internal ComponentIndex(ComponentIndexType type, int index)
        {
            this.type = type;
            this.index = index;
        }

        public ComponentIndexType ComponentIndexType => type;
        public int Index => index;
    }
}
