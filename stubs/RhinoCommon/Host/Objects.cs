// Stand-in for the Rhino 7 host (RhinoCommon / the Rhino program), written for this project.
// Document objects, block instances and object references.
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        Curve = 0x4,
        Surface = 0x8,
        Brep = 0x10,
        Mesh = 0x20,
        InstanceReference = 0x1000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1
    }

    // A document object. Replacing or transforming an object makes a new RhinoObject under the same
    // id; the old one is then stale (it is no longer the live object for its id).
    public class RhinoObject
    {
        private static uint lastSerial;
        private ObjectAttributes attributes;

        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Id = id;
            Geometry = geometry;
            this.attributes = attributes;
            this.attributes.ObjectId = id;
            ModelSerialNumber = ++lastSerial;
        }

        internal static RhinoObject Create(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            return geometry is InstanceReferenceGeometry
                ? new InstanceObject(doc, id, geometry, attributes)
                : new RhinoObject(doc, id, geometry, attributes);
        }

        internal RhinoDoc Document { get; }

        internal bool IsLive => Document.Objects.FindId(Id) == this;

        public Guid Id { get; }

        // The live attributes: changes made on them are the object's (CommitChanges has nothing to store).
        public ObjectAttributes Attributes
        {
            get => attributes;
            set
            {
                if (value == null)
                {
                    return;
                }
                attributes = value.Duplicate();
                attributes.ObjectId = Id;
            }
        }

        public GeometryBase Geometry { get; }

        public ObjectType ObjectType
        {
            get
            {
                switch (Geometry)
                {
                    case Brep _:
                        return ObjectType.Brep;
                    case Extrusion _:
                        return ObjectType.Extrusion;
                    case Surface _:
                        return ObjectType.Surface;
                    case Curve _:
                        return ObjectType.Curve;
                    case InstanceReferenceGeometry _:
                        return ObjectType.InstanceReference;
                    default:
                        return 0;
                }
            }
        }

        public bool CommitChanges()
        {
            return IsLive;
        }

        public GeometryBase DuplicateGeometry()
        {
            return Geometry?.Copy();
        }

        // True only while this object is being dragged (the host's Drag gives it a dynamic transform).
        public bool GetDynamicTransform(out Transform transform)
        {
            if (Document.Objects.DynamicTransforms.TryGetValue(this, out transform))
            {
                return true;
            }
            transform = Rhino.Geometry.Transform.Unset;
            return false;
        }

        public uint ModelSerialNumber { get; }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
            : base(doc, id, geometry, attributes)
        {
        }

        public InstanceDefinition InstanceDefinition => ((InstanceReferenceGeometry)Geometry).Definition;

        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;
    }

    public class InstanceDefinition
    {
        internal InstanceDefinition(int index, string name, List<GeometryBase> geometry)
        {
            Index = index;
            Name = name;
            Geometry = geometry;
        }

        public string Name { get; }

        public int Index { get; }

        // The definition's geometry, already moved so that the base point is at the origin.
        internal List<GeometryBase> Geometry { get; }
    }

    // The geometry of a block instance: its definition placed by a transform.
    internal sealed class InstanceReferenceGeometry : GeometryBase
    {
        internal InstanceReferenceGeometry(InstanceDefinition definition, Transform xform)
        {
            Definition = definition;
            Xform = xform;
        }

        internal InstanceDefinition Definition { get; }

        internal Transform Xform { get; private set; }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            bool first = true;
            foreach (var g in Definition.Geometry)
            {
                var placed = g.Copy();
                placed.Transform(Xform);
                var bb = placed.GetBoundingBox(accurate);
                if (first)
                {
                    box = bb;
                    first = false;
                }
                else
                {
                    box.Union(bb);
                }
            }
            return box;
        }

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        internal override GeometryBase Copy()
        {
            return new InstanceReferenceGeometry(Definition, Xform);
        }
    }

    // A reference to a document object, or to one face or edge of a brep object. It finds the live
    // object by id each time it is asked.
    public class ObjRef
    {
        private readonly Guid id;
        private readonly int faceIndex = -1;
        private readonly int edgeIndex = -1;

        public ObjRef(Guid id)
        {
            this.id = id;
        }

        public ObjRef(RhinoObject obj)
        {
            id = obj?.Id ?? Guid.Empty;
        }

        internal ObjRef(Guid id, int faceIndex, int edgeIndex)
        {
            this.id = id;
            this.faceIndex = faceIndex;
            this.edgeIndex = edgeIndex;
        }

        public Guid ObjectId => id;

        internal int FaceIndex => faceIndex;

        internal int EdgeIndex => edgeIndex;

        public RhinoObject Object()
        {
            return RhinoDoc.ActiveDoc.Objects.FindId(id);
        }

        public Rhino.Geometry.Brep Brep()
        {
            return Object()?.Geometry as Rhino.Geometry.Brep;
        }

        public BrepFace Face()
        {
            var b = Brep();
            return b != null && faceIndex >= 0 && faceIndex < b.Faces.Count ? b.Faces[faceIndex] : null;
        }

        private BrepEdge Edge()
        {
            var b = Brep();
            return b != null && edgeIndex >= 0 && edgeIndex < b.Edges.Count ? b.Edges[edgeIndex] : null;
        }

        public Rhino.Geometry.Curve Curve()
        {
            return (Rhino.Geometry.Curve)Edge() ?? Object()?.Geometry as Rhino.Geometry.Curve;
        }

        public Rhino.Geometry.Surface Surface()
        {
            var face = Face();
            if (face != null)
            {
                return face;
            }
            var g = Object()?.Geometry;
            if (g is Rhino.Geometry.Surface s)
            {
                return s;
            }
            return g is Rhino.Geometry.Brep b && b.Faces.Count == 1 ? b.Faces[0] : null;
        }

        public GeometryBase Geometry()
        {
            return (GeometryBase)Face() ?? (GeometryBase)Edge() ?? Object()?.Geometry;
        }

        // A scripted pick has no mouse position.
        public Point3d SelectionPoint()
        {
            return Point3d.Unset;
        }
    }
}
