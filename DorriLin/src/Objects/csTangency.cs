/*
 * Holds one tangency with a name, an integer id, a rotation axis plane and a fixation id set by
 * the constructor, plus node, fixation and object Guid fields the caller fills later.
 */
using Rhino.Geometry;
using Rhino.Runtime;
using System;

namespace DorriLin.Objects
{
    class csTangency
    {
        public string name { get; set; }
        public int id { get; set; }
        public Plane RotationAxisPlane { get; set; }
        public csConcentricity NodeConcentricity { get; set; }
        public string NodeConcentricityId { get; set; }
        public csFixation FixationNode { get; set; } = null;
        public Guid firstObjectGuid { get; set; }
        public Guid secondObjectGuid { get; set; }

        /// <summary>
        /// Stays -1 until a face index is assigned.
        /// </summary>
        public int FaceIndex { get; set; } = -1;
        public int fixationId { get; set; }

        public csTangency(string name, int number, Plane plane, int fixationId)
        {
            this.name = name;
            id = number;
            RotationAxisPlane = plane;
            this.fixationId = fixationId;
        }
    }
}
