using Rhino.Geometry;
using System;
using System.IO;

namespace DorriLin.Objects.Bin
{
    /// <summary>
    /// Serializable snapshot of a csConcentricity: geometry is flattened to double arrays and a 3dm
    /// byte blob, and linked objects are kept only as Guids.
    /// </summary>
    [Serializable]
    public class csConcentricityBin
    {
        public Guid Id { get; set; }
        public string name { get; set; }
        public string customId { get; set; }
        /// <summary>
        /// Always three values, X, Y, Z; ArrayToPoint3d reads indices 0 to 2 without a length
        /// check.
        /// </summary>
        public double[] RotationCenterPoint { get; set; }
        /// <summary>
        /// Null when the source had no other center point; FromBin maps null back to an empty
        /// Point3d?.
        /// </summary>
        public double[] OtherCenterPoint { get; set; }
        /// <summary>
        /// Nine values: origin, then X axis, then Y axis. The plane normal is not stored and is
        /// rebuilt from the two axes.
        /// </summary>
        public double[] RotationAxisPlane { get; set; }
        public Guid? rightNodeConcentricityId { get; set; }
        public Guid? leftNodeConcentricityId { get; set; }
        public Guid FixationNodeId { get; set; }
        public Guid firstObjectGuid { get; set; }
        public Guid secondObjectGuid { get; set; }
        public byte[] ConcentricityBrepBytes { get; set; }
        public int FaceIndex { get; set; }
        public int fixationId { get; set; }

        public static double[] Point3dToArray(Point3d p) => new double[] { p.X, p.Y, p.Z };
        public static Point3d ArrayToPoint3d(double[] arr) => new Point3d(arr[0], arr[1], arr[2]);

        public static double[] PlaneToArray(Plane p) => new double[]
        {
            p.Origin.X, p.Origin.Y, p.Origin.Z,
            p.XAxis.X, p.XAxis.Y, p.XAxis.Z,
            p.YAxis.X, p.YAxis.Y, p.YAxis.Z
        };

        public static Plane ArrayToPlane(double[] arr) => new Plane(
            new Point3d(arr[0], arr[1], arr[2]),
            new Vector3d(arr[3], arr[4], arr[5]),
            new Vector3d(arr[6], arr[7], arr[8]));

        /// <summary>
        /// Goes through a temporary 3dm file because File3dm is written to a path here; the finally
        /// block deletes the file even when the write throws.
        /// </summary>
        public static byte[] BrepToBytes(Brep brep)
        {
            if (brep == null) return null;
            string tempFile = Path.GetTempFileName();
            try
            {
                using (var file = new Rhino.FileIO.File3dm())
                {
                    file.Objects.AddBrep(brep);
                    // Writes as a version 6 3dm file.
                    file.Write(tempFile, 6);
                    return File.ReadAllBytes(tempFile);
                }
            }
            finally { if (File.Exists(tempFile)) File.Delete(tempFile); }
        }

        /// <summary>
        /// Returns only the first Brep found in the file; other geometry is ignored. Null or empty
        /// input gives null.
        /// </summary>
        public static Brep BrepFromBytes(byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            string tempFile = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(tempFile, data);
                var file = Rhino.FileIO.File3dm.Read(tempFile);
                if (file != null)
                    foreach (var obj in file.Objects)
                        if (obj.Geometry is Brep b) { return b; }
                return null;
            }
            finally { if (File.Exists(tempFile)) File.Delete(tempFile); }
        }

        /// <summary>
        /// A missing, invalid or failing Brep never aborts the save: it is stored as null bytes and
        /// the other fields are still written.
        /// </summary>
        public static csConcentricityBin ToBin(csConcentricity conc)
        {
            byte[] brepBytes = null;
            try
            {
                if (conc.ConcentricityBrep != null && conc.ConcentricityBrep.IsValid)
                {
                    // A duplicate is serialized so the live Brep is not handed to the file writer.
                    var dup = conc.ConcentricityBrep.DuplicateBrep();
                    brepBytes = DorriLin.Objects.SaveBin.SavedPositionItemBin.BrepToBytes(dup);
                }
            }
            catch (Exception) { brepBytes = null; }

            return new csConcentricityBin
            {
                Id = conc.Id,
                name = conc.name,
                customId = conc.id,
                RotationCenterPoint = Point3dToArray(conc.RotationCenterPoint),
                OtherCenterPoint = conc.OtherCenterPoint.HasValue ? Point3dToArray(conc.OtherCenterPoint.Value) : null,
                RotationAxisPlane = PlaneToArray(conc.RotationAxisPlane),
                rightNodeConcentricityId = conc.rightNodeConcentricity?.Id,
                leftNodeConcentricityId = conc.leftNodeConcentricity?.Id,
                FixationNodeId = conc.FixationNode != null ? conc.FixationNode.guid : Guid.Empty,
                firstObjectGuid = conc.firstObjectGuid,
                secondObjectGuid = conc.secondObjectGuid,
                ConcentricityBrepBytes = brepBytes,
                FaceIndex = conc.FaceIndex,
                fixationId = conc.fixationId
            };
        }

        /// <summary>
        /// Neighbour and fixation links are passed as null because only their Ids are stored; they
        /// must be resolved in a later pass. Only Id is set back from the Id fields.
        /// </summary>
        public static csConcentricity FromBin(csConcentricityBin bin)
        {
            return new csConcentricity(
                bin.name,
                bin.customId,
                ArrayToPoint3d(bin.RotationCenterPoint),
                bin.OtherCenterPoint != null ? ArrayToPoint3d(bin.OtherCenterPoint) : null,
                null, null, null,
                bin.firstObjectGuid,
                bin.secondObjectGuid,
                ArrayToPlane(bin.RotationAxisPlane),
                bin.ConcentricityBrepBytes != null ? DorriLin.Objects.SaveBin.SavedPositionItemBin.BrepFromBytes(bin.ConcentricityBrepBytes) : null,
                bin.FaceIndex,
                bin.fixationId)
            { Id = bin.Id };
        }
    }
}
