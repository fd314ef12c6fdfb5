/*
 * Turns a csFixation into a serializable record that keeps its neighbouring concentricities only
 * as Guids, and rebuilds a csFixation from that record by resolving those Guids through a
 * caller-supplied lookup.
 */
using DorriLin.Objects;
using System;
using System.Collections.Generic;

[Serializable]
public class FixationBin
{
    public Guid guid;
    public string name;
    public string id;
    public Guid? leftNodeId;
    public Guid? rightNodeId;

    public static FixationBin ToBin(csFixation fix)
    {
        return new FixationBin
        {
            guid = fix.guid,
            name = fix.name,
            id = fix.id,
            leftNodeId = fix.leftNode?.Id,
            rightNodeId = fix.rightNode?.Id
        };
    }

    public static csFixation FromBin(FixationBin bin, Dictionary<Guid, csConcentricity> concLookup)
    {
        // A null id is looked up as Guid.Empty; when nothing matches, TryGetValue leaves the node
        // null, and the rebuilt points list starts empty.
        concLookup.TryGetValue(bin.leftNodeId ?? Guid.Empty, out var left);
        concLookup.TryGetValue(bin.rightNodeId ?? Guid.Empty, out var right);

        return new csFixation(bin.name, bin.id, bin.guid, new List<Rhino.Geometry.Point3d>())
        {
            leftNode = left,
            rightNode = right
        };
    }

    public FixationBin()
    {

    }

}
