// Stand-in for the Rhino 7 host (RhinoCommon / the Rhino program), written for this project.
// Prompts. Here they are answered by the tokens of the script RhinoApp.RunScript is running.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Point = 4,
        Object = 10
    }
}

namespace Rhino.Input.Custom
{
    [Flags]
    public enum GeometryAttributeFilter : uint
    {
        ClosedPolysrf = 0x8
    }

    // Answers: "<guid>", "<guid>/face/<i>", "<guid>/edge/<i>", "Enter" (ends a multiple pick; a single
    // pick gives Nothing), "Cancel" or no answer left (cancels). A refused answer cancels.
    public class GetObject
    {
        private readonly List<ObjRef> picked = new List<ObjRef>();
        private GetResult result = GetResult.NoResult;
        private string prompt = "";
        private bool preSelect = true;
        private bool postSelect = true;

        public void SetCommandPrompt(string prompt)
        {
            this.prompt = prompt ?? "";
        }

        public bool SubObjectSelect { get; set; } = true;

        public ObjectType GeometryFilter { get; set; }

        public GeometryAttributeFilter GeometryAttributeFilter { get; set; }

        public bool DeselectAllBeforePostSelect { get; set; } = true;

        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects)
        {
            // The second argument is ignored: Pick always drops preselected objects that Accept
            // refuses. In RhinoCommon, passing false for it makes unacceptable preselected objects
            // stop the get instead of being skipped.
            preSelect = enable;
        }

        public void EnablePostSelect(bool enable)
        {
            postSelect = enable;
        }

        public GetResult Get()
        {
            return Pick(1, 1);
        }

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            return Pick(minimumNumber, maximumNumber);
        }

        public Result CommandResult()
        {
            switch (result)
            {
                case GetResult.Object:
                case GetResult.Point:
                    return Result.Success;
                case GetResult.Cancel:
                    return Result.Cancel;
                case GetResult.Nothing:
                    return Result.Nothing;
                default:
                    return Result.Failure;
            }
        }

        public ObjRef Object(int index)
        {
            return index >= 0 && index < picked.Count ? picked[index] : null;
        }

        public int ObjectCount => picked.Count;

        // maximum 0 means no limit.
        private GetResult Pick(int minimum, int maximum)
        {
            picked.Clear();
            var objects = RhinoDoc.ActiveDoc.Objects;
            if (preSelect)
            {
                var pre = objects.GetSelectedObjects(false, false).Select(o => Accept(o, -1, -1)).Where(r => r != null).ToList();
                if (pre.Count > 0)
                {
                    picked.AddRange(maximum > 0 ? pre.Take(maximum) : pre);
                    return Finish(GetResult.Object);
                }
            }
            if (!postSelect)
            {
                return Finish(GetResult.Cancel);
            }
            if (DeselectAllBeforePostSelect)
            {
                objects.UnselectAll();
            }
            while (true)
            {
                string answer = ScriptRunner.NextAnswer();
                if (answer == null || answer.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
                {
                    return Finish(GetResult.Cancel);
                }
                if (answer.Equals("Enter", StringComparison.OrdinalIgnoreCase))
                {
                    if (picked.Count == 0)
                    {
                        return Finish(GetResult.Nothing);
                    }
                    return Finish(picked.Count >= minimum ? GetResult.Object : GetResult.Cancel);
                }
                var pick = Parse(answer);
                if (pick == null)
                {
                    RhinoApp.WriteLine($"{prompt}: answer \"{answer}\" refused");
                    return Finish(GetResult.Cancel);
                }
                if (!picked.Any(p => p.ObjectId == pick.ObjectId && p.FaceIndex == pick.FaceIndex && p.EdgeIndex == pick.EdgeIndex))
                {
                    picked.Add(pick);
                }
                objects.Select(pick.ObjectId, true);
                ScriptRunner.NotePostSelected(pick.ObjectId);
                if (maximum > 0 && picked.Count >= maximum)
                {
                    return Finish(GetResult.Object);
                }
            }
        }

        private GetResult Finish(GetResult r)
        {
            if (r != GetResult.Object)
            {
                picked.Clear();
            }
            result = r;
            return r;
        }

        private ObjRef Parse(string answer)
        {
            var parts = answer.Split('/');
            if (!Guid.TryParse(parts[0], out var id))
            {
                return null;
            }
            var obj = RhinoDoc.ActiveDoc.Objects.FindId(id);
            if (obj == null)
            {
                return null;
            }
            if (parts.Length == 1)
            {
                return Accept(obj, -1, -1);
            }
            if (parts.Length != 3 || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) || index < 0)
            {
                return null;
            }
            if (parts[1].Equals("face", StringComparison.OrdinalIgnoreCase))
            {
                return Accept(obj, index, -1);
            }
            if (parts[1].Equals("edge", StringComparison.OrdinalIgnoreCase))
            {
                return Accept(obj, -1, index);
            }
            return null;
        }

        // Checks a pick against the filters. A face counts as a surface and an edge as a curve; when
        // only the whole brep is acceptable (or SubObjectSelect is off) the pick becomes the object.
        private ObjRef Accept(RhinoObject obj, int face, int edge)
        {
            var filter = GeometryFilter;
            var brep = obj.Geometry as Brep;
            if (face >= 0 || edge >= 0)
            {
                if (brep == null || (face >= 0 && face >= brep.Faces.Count) || (edge >= 0 && edge >= brep.Edges.Count))
                {
                    return null;
                }
                var subType = face >= 0 ? ObjectType.Surface : ObjectType.Curve;
                if (!SubObjectSelect || (filter != 0 && (filter & subType) == 0))
                {
                    face = edge = -1;
                }
            }
            if (face < 0 && edge < 0 && filter != 0 && (filter & obj.ObjectType) == 0)
            {
                return null;
            }
            if ((GeometryAttributeFilter & GeometryAttributeFilter.ClosedPolysrf) != 0 && (brep == null || !brep.IsSolid))
            {
                return null;
            }
            return new ObjRef(obj.Id, face, edge);
        }
    }

    // Answers: "x,y,z" (invariant culture), "Enter" (Nothing), "Cancel" or no answer left (Cancel).
    public class GetPoint
    {
        private string prompt = "";
        private Point3d point = Point3d.Unset;

        public void SetCommandPrompt(string prompt)
        {
            this.prompt = prompt ?? "";
        }

        // The point is taken as given: the only caller allows points off the surface.
        public bool Constrain(Surface surface, bool allowPickingPointsNotOnObject)
        {
            return surface != null;
        }

        public GetResult Get()
        {
            point = Point3d.Unset;
            string answer = ScriptRunner.NextAnswer();
            if (answer == null || answer.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
            {
                return GetResult.Cancel;
            }
            if (answer.Equals("Enter", StringComparison.OrdinalIgnoreCase))
            {
                return GetResult.Nothing;
            }
            if (!ScriptRunner.TryParsePoint(answer, out var p))
            {
                RhinoApp.WriteLine($"{prompt}: answer \"{answer}\" refused");
                return GetResult.Cancel;
            }
            point = p;
            return GetResult.Point;
        }

        public Point3d Point()
        {
            return point;
        }
    }
}
