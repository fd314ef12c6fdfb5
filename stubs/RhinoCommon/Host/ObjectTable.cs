// Stand-in for the Rhino 7 host (RhinoCommon / the Rhino program), written for this project.
// The document tables: objects, groups and block definitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc doc;
        private readonly List<RhinoObject> order = new List<RhinoObject>();
        private readonly Dictionary<Guid, RhinoObject> live = new Dictionary<Guid, RhinoObject>();
        private readonly HashSet<Guid> selected = new HashSet<Guid>();

        internal ObjectTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        // The objects being dragged and their dynamic transforms (set by the host's Drag).
        internal Dictionary<RhinoObject, Transform> DynamicTransforms { get; } = new Dictionary<RhinoObject, Transform>();

        public IEnumerator<RhinoObject> GetEnumerator()
        {
            return order.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public RhinoObject Find(Guid id)
        {
            return FindId(id);
        }

        public RhinoObject FindId(Guid id)
        {
            return live.TryGetValue(id, out var obj) ? obj : null;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        {
            // Both flags are ignored. In RhinoCommon they decide whether lights and grips are
            // included in the result.
            return order.Where(o => selected.Contains(o.Id)).ToList();
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter)
        {
            return order.Where(o => (o.ObjectType & typeFilter) != 0).ToList();
        }

        public Guid Add(GeometryBase geometry)
        {
            return geometry == null ? Guid.Empty : AddObject(geometry.Copy(), null).Id;
        }

        public Guid AddBrep(Brep brep, ObjectAttributes attributes)
        {
            return brep == null ? Guid.Empty : AddObject(brep.Copy(), attributes).Id;
        }

        public Guid AddCurve(Curve curve, ObjectAttributes attributes)
        {
            return curve == null ? Guid.Empty : AddObject(curve.Copy(), attributes).Id;
        }

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform)
        {
            var def = doc.InstanceDefinitions.ByIndex(instanceDefinitionIndex);
            return def == null ? Guid.Empty : AddObject(new InstanceReferenceGeometry(def, instanceXform), null).Id;
        }

        // Adds geometry the table now owns. The attributes are copied; their ObjectId is kept when no
        // live object uses it, otherwise the object gets a new id.
        internal RhinoObject AddObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            var attrs = attributes?.Duplicate() ?? new ObjectAttributes();
            var id = attrs.ObjectId;
            if (id == Guid.Empty || live.ContainsKey(id))
            {
                id = Guid.NewGuid();
            }
            var obj = RhinoObject.Create(doc, id, geometry, attrs);
            order.Add(obj);
            live[id] = obj;
            doc.RaiseAdd(obj);
            return obj;
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            return Delete(FindId(objectId), quiet);
        }

        public bool Delete(RhinoObject obj, bool quiet)
        {
            if (obj == null || !obj.IsLive)
            {
                return false;
            }
            order.Remove(obj);
            live.Remove(obj.Id);
            selected.Remove(obj.Id);
            doc.RaiseDelete(obj);
            return true;
        }

        public bool Select(Guid objectId)
        {
            return Select(objectId, true);
        }

        public bool Select(Guid objectId, bool select)
        {
            if (!live.ContainsKey(objectId))
            {
                return false;
            }
            if (select)
            {
                selected.Add(objectId);
            }
            else
            {
                selected.Remove(objectId);
            }
            return true;
        }

        public int UnselectAll()
        {
            int n = selected.Count(live.ContainsKey);
            selected.Clear();
            return n;
        }

        public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
        {
            return Transform(FindId(objectId), xform, deleteOriginal);
        }

        // Replaces the object (every caller deletes the original). Does nothing for a stale object
        // (one that is no longer the live object for its id).
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            // deleteOriginal is ignored: the object is always replaced under its own id. In
            // RhinoCommon, passing false keeps the original and adds the transformed copy as a new
            // object with a new id.
            if (obj == null || !obj.IsLive)
            {
                return Guid.Empty;
            }
            var geometry = obj.Geometry.Copy();
            if (!geometry.Transform(xform))
            {
                return Guid.Empty;
            }
            Swap(obj, geometry);
            return obj.Id;
        }

        public bool Replace(Guid objectId, Brep brep)
        {
            return ReplaceGeometry(objectId, brep);
        }

        public bool Replace(Guid objectId, Curve curve)
        {
            return ReplaceGeometry(objectId, curve);
        }

        private bool ReplaceGeometry(Guid objectId, GeometryBase geometry)
        {
            var obj = FindId(objectId);
            if (obj == null || geometry == null)
            {
                return false;
            }
            Swap(obj, geometry.Copy());
            return true;
        }

        // Puts a new object with the same id (and a copy of the attributes) in place of the old one,
        // then raises ReplaceRhinoObject (old, new), DeleteRhinoObject (old), AddRhinoObject (new).
        private void Swap(RhinoObject oldObj, GeometryBase geometry)
        {
            var newObj = RhinoObject.Create(doc, oldObj.Id, geometry, oldObj.Attributes.Duplicate());
            order[order.IndexOf(oldObj)] = newObj;
            live[oldObj.Id] = newObj;
            doc.RaiseReplace(oldObj, newObj);
            doc.RaiseDelete(oldObj);
            if (newObj.IsLive)
            {
                doc.RaiseAdd(newObj);
            }
        }

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            return obj != null && ModifyAttributes(obj.Id, newAttributes, quiet);
        }

        // Stores a copy of the given attributes on the live object; its ObjectId stays the object's id.
        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null || newAttributes == null)
            {
                return false;
            }
            obj.Attributes = newAttributes;
            return true;
        }
    }

    public class GroupTable
    {
        private readonly RhinoDoc doc;

        internal GroupTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        internal int Count { get; set; }

        internal int AddGroup()
        {
            return Count++;
        }

        public RhinoObject[] GroupMembers(int groupIndex)
        {
            return doc.Objects.Where(o => o.Attributes.InGroup(groupIndex)).ToArray();
        }
    }

    public class InstanceDefinitionTable
    {
        private readonly RhinoDoc doc;
        private readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        internal InstanceDefinition ByIndex(int index)
        {
            return index >= 0 && index < definitions.Count ? definitions[index] : null;
        }

        public InstanceDefinition Find(string name, bool ignoreDeleted)
        {
            return definitions.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // Returns the new definition's index, or -1 when the name is taken or there is no geometry.
        // The description and attributes are not kept (nothing reads them).
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrEmpty(name) || geometry == null || Find(name, true) != null)
            {
                return -1;
            }
            var toOrigin = Rhino.Geometry.Transform.Translation(Point3d.Origin - basePoint);
            var parts = new List<GeometryBase>();
            foreach (var g in geometry)
            {
                if (g == null)
                {
                    continue;
                }
                var copy = g.Copy();
                copy.Transform(toOrigin);
                parts.Add(copy);
            }
            if (parts.Count == 0)
            {
                return -1;
            }
            definitions.Add(new InstanceDefinition(definitions.Count, name, parts));
            return definitions.Count - 1;
        }
    }
}
