/*
 * Holds one concentricity: its rotation center, an optional second center, a rotation axis plane,
 * the Guids of the two objects it joins, and links to neighbouring concentricities and a fixation.
 * Each neighbour link is kept both as an object reference and as a string id. It may also carry a
 * Brep and a face index into it, and GetFace resolves that pair to a BrepFace.
 */
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using System;

namespace DorriLin.Objects
{
    [Serializable]
    public class csConcentricity
    {
        public string name { get; set; }
        public string id { get; set; }
        public Point3d RotationCenterPoint { get; set; }
        public Point3d? OtherCenterPoint { get; set; }
        public Plane RotationAxisPlane { get; set; }
        /// <summary>
        /// Neighbour references start null; the full constructor sets only these references, so the
        /// matching string ids must be assigned separately.
        /// </summary>
        public csConcentricity rightNodeConcentricity { get; set; } = null;
        public csConcentricity leftNodeConcentricity { get; set; } = null;
        public string rightNodeConcentricityId { get; set; }
        public string leftNodeConcentricityId { get; set; }
        public csFixation FixationNode { get; set; } = null;
        public Guid firstObjectGuid { get; set; }
        public Guid secondObjectGuid { get; set; }
        /// <summary>
        /// Each instance gets a fresh Guid at construction, through either constructor, unless it
        /// is overwritten later.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Brep ConcentricityBrep { get; set; } = null;

        /// <summary>
        /// -1 means no face is chosen, and GetFace returns null for it.
        /// </summary>
        public int FaceIndex { get; set; } = -1;
        public int fixationId { get; set; }

        public bool isCircle { get; set; } = false;

        public csConcentricity()
        {
        }
        public csConcentricity(string _name, string _id, Point3d _rotationCenterPoint, Point3d? _otherCenterPoint, csConcentricity _rightNodeConcentricity, csConcentricity _leftNodeConcentricity, csFixation _fixNode, Guid _firstObject, Guid _secondObject, Plane _rotationAxis, Brep _concentricityBrep, int _faceIndex, int _fixationId)
        {
            this.name = _name;
            this.id = _id;
            this.RotationCenterPoint = _rotationCenterPoint;
            this.OtherCenterPoint = _otherCenterPoint;
            this.rightNodeConcentricity = _rightNodeConcentricity;
            this.leftNodeConcentricity = _leftNodeConcentricity;
            this.FixationNode = _fixNode;
            this.firstObjectGuid = _firstObject;
            this.secondObjectGuid = _secondObject;
            this.RotationAxisPlane = _rotationAxis;
            this.ConcentricityBrep = _concentricityBrep;
            this.FaceIndex = _faceIndex;
            this.fixationId = _fixationId;
        }

        public BrepFace GetFace()
        {
            // Out-of-range indexes give null rather than throwing; for example, FaceIndex 3 on a
            // three-face Brep fails the upper bound.
            if (ConcentricityBrep != null && FaceIndex >= 0 && FaceIndex < ConcentricityBrep.Faces.Count)
                return ConcentricityBrep.Faces[FaceIndex];

            return null;
        }

    }
}
