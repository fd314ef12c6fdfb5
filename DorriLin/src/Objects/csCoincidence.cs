/*
 * Holds one coincidence as a name, a string id and the id of its fixation, all set by the
 * constructor and writable afterwards.
 */
using System;

namespace DorriLin.Objects
{
    [Serializable]
    public class csCoincidence
    {
        public string name { get; set; }
        public string id { get; set; }
        public int fixationId { get; set; }


        public csCoincidence(string name, string id, int fixationId)
        {
            this.name = name;
            this.id = id;
            this.fixationId = fixationId;
        }
    }
}
