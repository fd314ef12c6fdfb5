// Stand-in for the Rhino 7 host API (RhinoCommon geometry), written for this project.
using System;
using System.IO;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    // Lossless binary form of the stand-in geometry types (doubles are written bit for bit). A
    // BrepFace or BrepEdge never comes here: documents and File3dm hold copies, which are breps
    // and plain curves.
    internal static class GeometryIO
    {
        private const byte None = 0, LineC = 1, ArcC = 2, PolyC = 3, NurbsC = 4;
        private const byte PlaneS = 10, ConeS = 12, ExtrS = 13, BrepG = 20;

        internal static void Write(BinaryWriter w, GeometryBase g)
        {
            switch (g)
            {
                case null:
                    w.Write(None);
                    break;
                case Curve c:
                    w.Write(c is LineCurve ? LineC : c is ArcCurve ? ArcC : c is PolylineCurve ? PolyC : NurbsC);
                    w.Write(c.Segs.Count);
                    foreach (var s in c.Segs)
                    {
                        w.Write(s.IsArc);
                        w.Write(s.T0);
                        w.Write(s.T1);
                        if (s.IsArc)
                        {
                            Write(w, s.Circle.Plane);
                            w.Write(s.Circle.Radius);
                            w.Write(s.A0);
                            w.Write(s.A1);
                        }
                        else
                        {
                            Write(w, s.Line.From);
                            Write(w, s.Line.To);
                        }
                    }
                    break;
                case PlaneSurface ps:
                    w.Write(PlaneS);
                    Write(w, ps.Frame);
                    Write(w, ps.U);
                    Write(w, ps.V);
                    break;
                case ConeSurface co:
                    w.Write(ConeS);
                    Write(w, co.Pl);
                    w.Write(co.R);
                    w.Write(co.Slope);
                    Write(w, co.V);
                    break;
                case Extrusion ex:
                    w.Write(ExtrS);
                    Write(w, ex.Profile);
                    Write(w, Point3d.Origin + ex.Dir);
                    Write(w, ex.V);
                    break;
                case Brep b:
                    w.Write(BrepG);
                    w.Write(b.Faces.Count);
                    foreach (var f in b.Faces)
                    {
                        Write(w, f.Srf);
                        w.Write(f.Reversed);
                        Write(w, f.Outer);
                        w.Write(f.Holes.Count);
                        foreach (var h in f.Holes)
                        {
                            Write(w, h);
                        }
                    }
                    w.Write(b.Edges.Count);
                    foreach (var e in b.Edges)
                    {
                        Write(w, e.EdgeCurve);
                        w.Write(e.Uses);
                    }
                    break;
                default:
                    throw new NotSupportedException("Cannot write " + g.GetType().Name);
            }
        }

        internal static GeometryBase Read(BinaryReader r)
        {
            byte tag = r.ReadByte();
            switch (tag)
            {
                case None:
                    return null;
                case LineC:
                case ArcC:
                case PolyC:
                case NurbsC:
                    Curve c = tag == LineC ? new LineCurve(new Line()) : tag == ArcC ? new ArcCurve(new Circle())
                        : tag == PolyC ? (Curve)new PolylineCurve(new Polyline(new Point3d[0])) : new Circle().ToNurbsCurve();
                    c.Segs.Clear();
                    int n = r.ReadInt32();
                    for (int i = 0; i < n; i++)
                    {
                        bool arc = r.ReadBoolean();
                        double t0 = r.ReadDouble(), t1 = r.ReadDouble();
                        if (arc)
                        {
                            var pl = ReadPlane(r);
                            double rad = r.ReadDouble(), a0 = r.ReadDouble(), a1 = r.ReadDouble();
                            c.Segs.Add(Seg.FromArc(new Circle(pl, rad), a0, a1, t0, t1));
                        }
                        else
                        {
                            var a = ReadPoint(r);
                            c.Segs.Add(Seg.FromLine(new Line(a, ReadPoint(r)), t0, t1));
                        }
                    }
                    return c;
                case PlaneS:
                    return new PlaneSurface(ReadPlane(r), ReadInterval(r), ReadInterval(r));
                case ConeS:
                    return new ConeSurface(ReadPlane(r), r.ReadDouble(), r.ReadDouble(), ReadInterval(r));
                case ExtrS:
                    return new Extrusion((Curve)Read(r), ReadPoint(r) - Point3d.Origin, ReadInterval(r));
                case BrepG:
                {
                    var b = new Brep();
                    int nf = r.ReadInt32();
                    for (int i = 0; i < nf; i++)
                    {
                        var f = new BrepFace((Surface)Read(r), r.ReadBoolean()) { Outer = (Curve)Read(r) };
                        int nh = r.ReadInt32();
                        for (int k = 0; k < nh; k++)
                        {
                            f.Holes.Add((Curve)Read(r));
                        }
                        b.AddFace(f);
                    }
                    int ne = r.ReadInt32();
                    for (int i = 0; i < ne; i++)
                    {
                        var crv = (Curve)Read(r);
                        b.AddEdge(crv, r.ReadInt32());
                    }
                    return b;
                }
                default:
                    throw new InvalidDataException("Unknown geometry tag " + tag);
            }
        }

        private static void Write(BinaryWriter w, Point3d p)
        {
            w.Write(p.X);
            w.Write(p.Y);
            w.Write(p.Z);
        }

        private static void Write(BinaryWriter w, Plane p)
        {
            Write(w, p.Origin);
            Write(w, Point3d.Origin + p.XAxis);
            Write(w, Point3d.Origin + p.YAxis);
            Write(w, Point3d.Origin + p.ZAxis);
        }

        private static void Write(BinaryWriter w, Interval i)
        {
            w.Write(i.T0);
            w.Write(i.T1);
        }

        private static Point3d ReadPoint(BinaryReader r) => new Point3d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble());

        private static Interval ReadInterval(BinaryReader r) => new Interval(r.ReadDouble(), r.ReadDouble());

        private static Plane ReadPlane(BinaryReader r)
        {
            var p = new Plane { Origin = ReadPoint(r) };
            p.XAxis = ReadPoint(r) - Point3d.Origin;
            p.YAxis = ReadPoint(r) - Point3d.Origin;
            p.ZAxis = ReadPoint(r) - Point3d.Origin;
            return p;
        }
    }
}
