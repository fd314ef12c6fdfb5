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
    // Serialised as strings, ints and int/string arrays only, so that a binder that knows this one
    // type can read it back.
    [Serializable]
    public class ObjectAttributes : ISerializable
    {
        private readonly List<int> groups = new List<int>();
        private readonly NameValueCollection userStrings = new NameValueCollection(StringComparer.Ordinal);

        public ObjectAttributes()
        {
            ObjectColor = Color.Black;
        }

        protected ObjectAttributes(SerializationInfo info, StreamingContext context)
        {
            ObjectId = new Guid(info.GetString("ObjectId"));
            ObjectColor = Color.FromArgb(info.GetInt32("ObjectColor"));
            ColorSource = (ObjectColorSource)info.GetInt32("ColorSource");
            LayerIndex = info.GetInt32("LayerIndex");
            groups.AddRange((int[])info.GetValue("Groups", typeof(int[])));
            var keys = (string[])info.GetValue("Keys", typeof(string[]));
            var values = (string[])info.GetValue("Values", typeof(string[]));
            for (int i = 0; i < keys.Length; i++)
            {
                userStrings[keys[i]] = values[i];
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ObjectId", ObjectId.ToString());
            info.AddValue("ObjectColor", ObjectColor.ToArgb());
            info.AddValue("ColorSource", (int)ColorSource);
            info.AddValue("LayerIndex", LayerIndex);
            info.AddValue("Groups", groups.ToArray());
            info.AddValue("Keys", userStrings.AllKeys);
            var values = new string[userStrings.Count];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = userStrings[i];
            }
            info.AddValue("Values", values);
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

        internal static ObjectAttributes Read(BinaryReader r)
        {
            var a = new ObjectAttributes
            {
                ObjectId = new Guid(r.ReadString()),
                ObjectColor = Color.FromArgb(r.ReadInt32()),
                ColorSource = (ObjectColorSource)r.ReadInt32(),
                LayerIndex = r.ReadInt32()
            };
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                a.groups.Add(r.ReadInt32());
            }
            n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                string key = r.ReadString();
                a.userStrings[key] = r.ReadString();
            }
            return a;
        }
    }
}
