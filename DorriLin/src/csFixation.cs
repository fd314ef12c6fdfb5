/*
 * Describes a fixation by name, id, Guid and a list of points, with optional references to the
 * concentricity on each side; both references start as null.
 */
using DorriLin.Objects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

[Serializable]
public class csFixation
{
    public string name { set; get; }
    public string id { set; get; }
    public Guid guid { set; get; }
    public List<Point3d> points { get; set; }
    public csConcentricity leftNode { set; get; } = null;
    public csConcentricity rightNode { set; get; } = null;

    public csFixation(string _name, string _id, Guid _guid, List<Point3d> _points)
    {
        name = _name;
        id = _id;
        guid = _guid;
        points = _points;
    }

    public csFixation() { }
}
