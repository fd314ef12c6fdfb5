/*
 * Defines the serializable containers for saved plugin state: lists of concentricity, fixation and
 * coincidence records, three counters, and position sets whose items carry a Brep and its object
 * attributes as byte arrays. A Brep becomes bytes by being written into a temporary 3dm file that
 * is then read back whole, and it is restored by the reverse path, which takes the first Brep
 * found. Object attributes go through BinaryFormatter, and reading them back uses a binder that
 * admits only the ObjectAttributes type name. Every conversion returns null on null input, and the
 * Brep conversions also return null on any exception.
 */
using DorriLin.Objects.Bin;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;

namespace DorriLin.Objects.SaveBin
{
    [Serializable]
    public class PluginSaveDataBin
    {
        public List<csConcentricityBin> Concentricities;
        public List<FixationBin> Fixations;
        public List<coincidenceBin> Coincidences;

        /// <summary>
        /// Saved items are reached through two levels of string keys before the item lists.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<SavedPositionItemBin>>> SavedPositions;

        public int LastConcentricityNumber { get; set; }
        public int LastFixationNumber { get; set; }
        public int LastCoincidenceNumber { get; set; }
    }
    [Serializable]
    public class SavedPositionItemBin
    {
        public Guid Id;
        public byte[] BrepBytes;

        public byte[] ObjectAttributesBytes;
        public static byte[] BrepToBytes(Brep brep)
        {
            if (brep == null || !brep.IsValid)
            {
                return null;
            }

            try
            {
                using (var tempBrep = brep.DuplicateBrep())
                {
                    // Validity is checked again on the duplicate, so a failed or invalid copy
                    // returns null before any temp file is created.
                    if (tempBrep == null || !tempBrep.IsValid)
                    {
                        return null;
                    }

                    // The finally block deletes the temp file even when writing or reading throws,
                    // and the outer catch turns any such error into a null result.
                    string tempPath = Path.GetTempFileName();
                    try
                    {
                        using (var file = new Rhino.FileIO.File3dm())
                        {
                            file.Objects.AddBrep(tempBrep);
                            file.Write(tempPath, 6);
                            // The result is the complete file as written, so BrepFromBytes must
                            // read it back as a 3dm file rather than as raw geometry.
                            byte[] result = System.IO.File.ReadAllBytes(tempPath);

                            return result;
                        }
                    }
                    finally
                    {
                        if (System.IO.File.Exists(tempPath))
                            System.IO.File.Delete(tempPath);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Brep BrepFromBytes(byte[] data)
        {
            if (data == null)
                return null;

            string tempPath = Path.GetTempFileName();
            try
            {
                System.IO.File.WriteAllBytes(tempPath, data);

                // Unreadable data that makes Read return null yields null, and the finally block
                // still removes the temp file.
                using (var file = Rhino.FileIO.File3dm.Read(tempPath))
                {
                    if (file == null)
                        return null;

                    // Only the first Brep among the file's objects is returned, duplicated so the
                    // result does not belong to the file object disposed by the using block; a
                    // file with no Brep falls through to the final null.
                    foreach (var obj in file.Objects)
                    {
                        if (obj.Geometry is Brep brep)
                        {
                            return brep.DuplicateBrep();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (System.IO.File.Exists(tempPath))
                    System.IO.File.Delete(tempPath);
            }

            return null;
        }
        public static byte[] ObjectAttributesToBytes(Rhino.DocObjects.ObjectAttributes attr)
        {
            if (attr == null)
                return null;

            using (var ms = new MemoryStream())
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // A duplicate is serialized, so the caller's attributes object is never handed to
                // the formatter.
                formatter.Serialize(ms, attr.Duplicate());
                return ms.ToArray();
            }
        }

        public static Rhino.DocObjects.ObjectAttributes ObjectAttributesFromBytes(byte[] data)
        {
            if (data == null)
                return null;

            using (var ms = new MemoryStream(data))
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The binder limits the types Deserialize may create to ObjectAttributes.
                formatter.Binder = new ObjectAttributesBinder();
                return (Rhino.DocObjects.ObjectAttributes)formatter.Deserialize(ms);
            }
        }

        private sealed class ObjectAttributesBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Only the full type name is compared and the assembly name is ignored, so data
            /// written by another build of the same assembly still binds; any other type name
            /// throws SerializationException.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var allowed = typeof(Rhino.DocObjects.ObjectAttributes);
                if (typeName == allowed.FullName)
                    return allowed;

                throw new System.Runtime.Serialization.SerializationException("Unexpected type in object attributes data: " + typeName);
            }
        }
    }

}
