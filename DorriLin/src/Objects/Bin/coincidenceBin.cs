/*
 * Converts csCoincidence objects to and from a flat serializable record that holds only their
 * name, id and fixation id, so coincidences can be stored inside the saved plugin data.
 */
using System;

namespace DorriLin.Objects.Bin
{
    [Serializable]
    public class coincidenceBin
    {
        public string name;
        public string id;
        public int fixationId;
        public static coincidenceBin ToBin(csCoincidence coincidence)
        {
            return new coincidenceBin
            {
                name = coincidence.name,
                id = coincidence.id,
                fixationId = coincidence.fixationId
            };
        }
        public static csCoincidence FromBin(coincidenceBin bin)
        {
            return new csCoincidence(bin.name, bin.id, bin.fixationId);
        }
    }
}
