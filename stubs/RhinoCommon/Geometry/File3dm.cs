// Stand-in for the Rhino 7 host API (RhinoCommon geometry), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    // The stand-in's own file: a header, then each object's id and geometry (GeometryIO).
    public class File3dm : IDisposable
    {
        private const string Magic = "RhinoCommon stand-in 3dm";
        private readonly File3dmObjectTable objects = new File3dmObjectTable();

        public File3dm()
        {
        }

        public File3dmObjectTable Objects => objects;

        /// <summary>
        /// The version is only stored in the header, and the stub writes its own binary layout
        /// rather than the openNURBS 3dm file that RhinoCommon writes.
        /// </summary>
        public bool Write(string path, int version)
        {
            try
            {
                using (var w = new BinaryWriter(System.IO.File.Create(path)))
                {
                    w.Write(Magic);
                    w.Write(version);
                    w.Write(objects.Items.Count);
                    foreach (var o in objects.Items)
                    {
                        w.Write(o.Id.ToByteArray());
                        GeometryIO.Write(w, o.Geometry);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static File3dm Read(string path)
        {
            try
            {
                using (var r = new BinaryReader(System.IO.File.OpenRead(path)))
                {
                    if (r.ReadString() != Magic)
                    {
                        return null;
                    }
                    r.ReadInt32();
                    int n = r.ReadInt32();
                    var f = new File3dm();
                    for (int i = 0; i < n; i++)
                    {
                        var id = new Guid(r.ReadBytes(16));
                        f.objects.Items.Add(new File3dmObject(id, GeometryIO.Read(r)));
                    }
                    return f;
                }
            }
            catch (Exception)
            {
                // A missing, unreadable or foreign file reads as nothing.
                return null;
            }
        }

        /// <summary>
        /// Dispose does nothing here, whereas RhinoCommon's File3dm releases its native model.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class File3dmObjectTable : IEnumerable<File3dmObject>
    {
        internal readonly List<File3dmObject> Items = new List<File3dmObject>();

        internal File3dmObjectTable()
        {
        }

        public Guid AddBrep(Brep brep)
        {
            if (brep == null)
            {
                return Guid.Empty;
            }
            var o = new File3dmObject(Guid.NewGuid(), brep.DuplicateBrep());
            Items.Add(o);
            return o.Id;
        }

        public IEnumerator<File3dmObject> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class File3dmObject
    {
        internal readonly Guid Id;
        private readonly GeometryBase geometry;

        internal File3dmObject(Guid id, GeometryBase geometry)
        {
            Id = id;
            this.geometry = geometry;
        }

        public GeometryBase Geometry => geometry;
    }
}
