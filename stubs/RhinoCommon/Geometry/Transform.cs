// Stand-in for the Rhino 7 host API (RhinoCommon geometry), written for this project.
using System;

namespace Rhino.Geometry
{
    // A 4x4 matrix (row-major) acting on column vectors: p' = M p. "a * b" applies b first.
    public struct Transform
    {
        /// <summary>
        /// Copies of this struct share one array, whereas RhinoCommon's Transform keeps its sixteen
        /// values as fields, so each of its copies is independent.
        /// </summary>
        private readonly double[] m;

        private Transform(double[] values)
        {
            m = values;
        }

        internal double this[int row, int col] => m == null ? 0.0 : m[row * 4 + col];

        internal static Transform Identity
        {
            get
            {
                var v = new double[16];
                v[0] = v[5] = v[10] = v[15] = 1.0;
                return new Transform(v);
            }
        }

        public static Transform Unset
        {
            get
            {
                var v = new double[16];
                for (int i = 0; i < 16; i++)
                {
                    v[i] = RhinoMath.UnsetValue;
                }
                return new Transform(v);
            }
        }

        internal bool IsValid
        {
            get
            {
                if (m == null)
                {
                    return false;
                }
                foreach (var d in m)
                {
                    if (!RhinoMath.IsValidDouble(d))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public static Transform Translation(Vector3d motion)
        {
            var t = Identity;
            t.m[3] = motion.X;
            t.m[7] = motion.Y;
            t.m[11] = motion.Z;
            return t;
        }

        public static Transform Rotation(double angleRadians, Point3d rotationCenter)
        {
            return Rotation(angleRadians, Vector3d.ZAxis, rotationCenter);
        }

        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            if (!a.Unitize())
            {
                return Identity;
            }
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), k = 1.0 - c;
            double x = a.X, y = a.Y, z = a.Z;
            var r = new double[16];
            r[0] = c + x * x * k; r[1] = x * y * k - z * s; r[2] = x * z * k + y * s;
            r[4] = y * x * k + z * s; r[5] = c + y * y * k; r[6] = y * z * k - x * s;
            r[8] = z * x * k - y * s; r[9] = z * y * k + x * s; r[10] = c + z * z * k;
            r[15] = 1.0;
            // Translate so that the centre stays fixed: p' = R (p - c) + c.
            double cx = rotationCenter.X, cy = rotationCenter.Y, cz = rotationCenter.Z;
            r[3] = cx - (r[0] * cx + r[1] * cy + r[2] * cz);
            r[7] = cy - (r[4] * cx + r[5] * cy + r[6] * cz);
            r[11] = cz - (r[8] * cx + r[9] * cy + r[10] * cz);
            return new Transform(r);
        }

        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            // World <- plane1 frame, times plane0 frame <- world.
            return FromFrame(plane1) * ToFrame(plane0);
        }

        private static Transform FromFrame(Plane p)
        {
            var v = new double[16];
            Vector3d[] ax = { p.XAxis, p.YAxis, p.ZAxis };
            for (int i = 0; i < 3; i++)
            {
                v[i] = ax[i].X;
                v[4 + i] = ax[i].Y;
                v[8 + i] = ax[i].Z;
            }
            v[3] = p.Origin.X;
            v[7] = p.Origin.Y;
            v[11] = p.Origin.Z;
            v[15] = 1.0;
            return new Transform(v);
        }

        private static Transform ToFrame(Plane p)
        {
            var v = new double[16];
            Vector3d[] ax = { p.XAxis, p.YAxis, p.ZAxis };
            var o = p.Origin - Point3d.Origin;
            for (int i = 0; i < 3; i++)
            {
                v[i * 4] = ax[i].X;
                v[i * 4 + 1] = ax[i].Y;
                v[i * 4 + 2] = ax[i].Z;
                v[i * 4 + 3] = -(ax[i] * o);
            }
            v[15] = 1.0;
            return new Transform(v);
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        s += a[i, k] * b[k, j];
                    }
                    r[i * 4 + j] = s;
                }
            }
            return new Transform(r);
        }

        // Every transform that can be built (translations, rotations, maps between orthonormal
        // planes and their products) is rigid with a bottom row of 0, 0, 0, 1.
        public static Point3d operator *(Transform t, Point3d p)
        {
            // The bottom row is ignored and nothing is divided, whereas RhinoCommon divides the
            // result by the row-four value w; for the rigid transforms built here w is 1, so both
            // give the same point.
            double x = p.X, y = p.Y, z = p.Z;
            return new Point3d(
                t[0, 0] * x + t[0, 1] * y + t[0, 2] * z + t[0, 3],
                t[1, 0] * x + t[1, 1] * y + t[1, 2] * z + t[1, 3],
                t[2, 0] * x + t[2, 1] * y + t[2, 2] * z + t[2, 3]);
        }

        // Applies the linear part only (for directions).
        internal Vector3d ApplyToVector(Vector3d v)
        {
            return new Vector3d(
                this[0, 0] * v.X + this[0, 1] * v.Y + this[0, 2] * v.Z,
                this[1, 0] * v.X + this[1, 1] * v.Y + this[1, 2] * v.Z,
                this[2, 0] * v.X + this[2, 1] * v.Y + this[2, 2] * v.Z);
        }
    }
}
