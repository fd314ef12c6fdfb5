// Stand-in for the Rhino 7 host (RhinoCommon / the Rhino program), written for this project.
// Object attributes: colour, layer, groups and user strings.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;

namespace Rhino.DocObjects
{
    // Serialised as one byte array (what Write makes), so that a binder that knows this one type can
    // read it back. User-string keys are case-insensitive; a key keeps the case it was first set with.
    [Serializable]
    public class ObjectAttributes : ISerializable
    {
        private readonly List<int> groups = new List<int>();
        private readonly NameValueCollection userStrings = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

        public ObjectAttributes()
        {
            ObjectColor = Color.Black;
        }

        protected ObjectAttributes(SerializationInfo info, StreamingContext context)
        {
            Read(new BinaryReader(new MemoryStream((byte[])info.GetValue("Data", typeof(byte[])))));
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            var data = new MemoryStream();
            Write(new BinaryWriter(data));
            info.AddValue("Data", data.ToArray());
        }

        public Color ObjectColor { get; set; }

        public ObjectColorSource ColorSource { get; set; }

        public int LayerIndex { get; set; }

        public Guid ObjectId { get; internal set; }

        public int GroupCount => groups.Count;

        public int[] GetGroupList()
        {
            return groups.Count == 0 ? null : groups.ToArray();
        }

        internal void AddToGroup(int groupIndex)
        {
            if (!groups.Contains(groupIndex))
            {
                groups.Add(groupIndex);
            }
        }

        internal bool InGroup(int groupIndex)
        {
            return groups.Contains(groupIndex);
        }

        public int UserStringCount => userStrings.Count;

        public string GetUserString(string key)
        {
            return key == null ? null : userStrings[key];
        }

        // A null or empty value removes the key.
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }
            if (string.IsNullOrEmpty(value))
            {
                userStrings.Remove(key);
            }
            else
            {
                userStrings[key] = value;
            }
            return true;
        }

        public bool DeleteUserString(string key)
        {
            if (key == null || userStrings[key] == null)
            {
                return false;
            }
            userStrings.Remove(key);
            return true;
        }

        // A copy: changing the attributes later does not change it, nor the other way round.
        public NameValueCollection GetUserStrings()
        {
            return new NameValueCollection(userStrings);
        }

        public ObjectAttributes Duplicate()
        {
            var copy = new ObjectAttributes
            {
                ObjectId = ObjectId,
                ObjectColor = ObjectColor,
                ColorSource = ColorSource,
                LayerIndex = LayerIndex
            };
            copy.groups.AddRange(groups);
            copy.userStrings.Add(userStrings);
            return copy;
        }

        internal void Write(BinaryWriter w)
        {
            w.Write(ObjectId.ToString());
            w.Write(ObjectColor.ToArgb());
            w.Write((int)ColorSource);
            w.Write(LayerIndex);
            w.Write(groups.Count);
            foreach (var g in groups)
            {
                w.Write(g);
            }
            w.Write(userStrings.Count);
            for (int i = 0; i < userStrings.Count; i++)
            {
                w.Write(userStrings.GetKey(i));
                w.Write(userStrings[i]);
            }
        }

        // Fills these (new, empty) attributes from what Write wrote.
        internal void Read(BinaryReader r)
        {
            ObjectId = new Guid(r.ReadString());
            ObjectColor = Color.FromArgb(r.ReadInt32());
            ColorSource = (ObjectColorSource)r.ReadInt32();
            LayerIndex = r.ReadInt32();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                groups.Add(r.ReadInt32());
            }
            n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string key = r.ReadString();
                userStrings[key] = r.ReadString();
            }
        }
    }
}
