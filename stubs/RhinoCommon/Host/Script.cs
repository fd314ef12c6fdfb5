// Stand-in for the Rhino 7 host (RhinoCommon / the Rhino program), written for this project.
// RhinoApp.RunScript: runs commands, whose prompts take the script's following tokens, and Rhino's
// own commands Drag, Save, Open, Click, Group and Undo.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino
{
    internal static class ScriptRunner
    {
        private static readonly string[] builtIns = { "Drag", "Save", "Open", "Click", "Group", "Undo" };
        private static Queue<string> answers = new Queue<string>();
        private static List<Guid> postSelected = new List<Guid>();

        internal static string NextAnswer()
        {
            return answers.Count > 0 ? answers.Dequeue() : null;
        }

        // Objects picked while a command runs are unselected when it ends, as in Rhino.
        internal static void NotePostSelected(Guid id)
        {
            postSelected.Add(id);
        }

        internal static bool Run(string script, bool echo)
        {
            if (echo)
            {
                RhinoApp.WriteLine("Command: " + script);
            }
            var savedAnswers = answers;
            var savedSelection = postSelected;
            answers = new Queue<string>(Tokenize(script ?? ""));
            bool ok = true;
            try
            {
                // Tokens left after a command start the next one; a command that does not succeed
                // ends the script.
                while (answers.Count > 0)
                {
                    string name = answers.Dequeue().TrimStart('_', '-');
                    if (name.Length == 0)
                    {
                        continue;
                    }
                    ok &= RunCommand(name);
                    if (RhinoApp.LastCommandResult != Result.Success && answers.Count > 0)
                    {
                        RhinoApp.WriteLine("Script stopped; unused: " + string.Join(" ", answers));
                        break;
                    }
                }
            }
            finally
            {
                answers = savedAnswers;
                postSelected = savedSelection;
            }
            return ok;
        }

        // Splits on white space; a double-quoted token may hold spaces.
        private static IEnumerable<string> Tokenize(string script)
        {
            var token = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in script)
            {
                if (ch == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (any)
                    {
                        yield return token.ToString();
                    }
                    token.Clear();
                    any = false;
                }
                else
                {
                    token.Append(ch);
                    any = true;
                }
            }
            if (any)
            {
                yield return token.ToString();
            }
        }

        private static bool RunCommand(string name)
        {
            var command = Command.Lookup(name);
            string englishName = command?.EnglishName ?? builtIns.FirstOrDefault(b => b.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (englishName == null)
            {
                RhinoApp.WriteLine("Unknown command: " + name);
                RhinoApp.LastCommandResult = Result.Failure;
                return false;
            }
            if (command == null && englishName == "Drag")
            {
                SelectForDrag();
            }
            postSelected = new List<Guid>();
            Command.RaiseBegin(englishName);
            Result result;
            try
            {
                result = command != null ? command.Execute(RhinoDoc.ActiveDoc, RunMode.Scripted) : RunBuiltIn(englishName);
            }
            catch (Exception ex)
            {
                RhinoApp.Report(ex, "command " + englishName);
                result = Result.Failure;
            }
            RhinoApp.LastCommandResult = result;
            foreach (var id in postSelected)
            {
                RhinoDoc.ActiveDoc.Objects.Select(id, false);
            }
            Command.RaiseEnd(englishName);
            return true;
        }

        private static Result RunBuiltIn(string name)
        {
            var doc = RhinoDoc.ActiveDoc;
            switch (name)
            {
                case "Drag":
                    return Drag(doc);
                case "Save":
                    return Save(doc, NextAnswer());
                case "Open":
                    return Open(NextAnswer());
                case "Click":
                    MouseCallback.SendMouseDown(MouseButton.Left);
                    return Result.Success;
                case "Group":
                    return Group(doc);
                default:
                    return Result.Success;
            }
        }

        internal static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Unset;
            var parts = (text ?? "").Split(',');
            var v = new double[3];
            if (parts.Length != 3)
            {
                return false;
            }
            for (int i = 0; i < 3; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                {
                    return false;
                }
            }
            point = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        // Pressing the mouse on an object: an unselected object becomes the only selected one.
        private static void SelectForDrag()
        {
            var objects = RhinoDoc.ActiveDoc.Objects;
            if (answers.Count > 0 && Guid.TryParse(answers.Peek(), out var id) && objects.FindId(id) != null
                && !objects.GetSelectedObjects(false, false).Any(o => o.Id == id))
            {
                objects.UnselectAll();
                objects.Select(id, true);
            }
        }

        // Drag <guid> <dx,dy,dz>: the selected objects get a dynamic translation, the views are redrawn,
        // BeforeTransformObjects is raised, then the objects taken at the start are transformed (which
        // does nothing for any the plug-in has replaced meanwhile).
        private static Result Drag(RhinoDoc doc)
        {
            string target = NextAnswer();
            if (!Guid.TryParse(target ?? "", out var id) || doc.Objects.FindId(id) == null
                || !TryParsePoint(NextAnswer(), out var delta))
            {
                return Result.Cancel;
            }
            var xform = Rhino.Geometry.Transform.Translation(delta - Point3d.Origin);
            var moving = doc.Objects.GetSelectedObjects(false, false).ToList();
            try
            {
                foreach (var obj in moving)
                {
                    doc.Objects.DynamicTransforms[obj] = xform;
                }
                doc.Views.Redraw();
                doc.Views.DragFrame = doc.Views.LastFrame;
                doc.RaiseBeforeTransform(moving.Count);
                foreach (var obj in moving)
                {
                    doc.Objects.Transform(obj, xform, true);
                }
            }
            finally
            {
                doc.Objects.DynamicTransforms.Clear();
            }
            return Result.Success;
        }

        // Group <guid> <guid> ... [Enter]: a new group holding the given objects.
        private static Result Group(RhinoDoc doc)
        {
            var members = new List<RhinoObject>();
            while (answers.Count > 0)
            {
                if (answers.Peek().Equals("Enter", StringComparison.OrdinalIgnoreCase))
                {
                    answers.Dequeue();
                    break;
                }
                if (!Guid.TryParse(answers.Peek(), out var id))
                {
                    break;
                }
                answers.Dequeue();
                var obj = doc.Objects.FindId(id);
                if (obj == null)
                {
                    return Result.Cancel;
                }
                members.Add(obj);
            }
            if (members.Count == 0)
            {
                return Result.Cancel;
            }
            int index = doc.Groups.AddGroup();
            foreach (var obj in members)
            {
                obj.Attributes.AddToGroup(index);
            }
            return Result.Success;
        }

        private const string FileTag = "Rhino stand-in document 1";

        // Save <path>: block definitions, then every object (id and attributes, geometry or block instance).
        private static Result Save(RhinoDoc doc, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return Result.Cancel;
            }
            path = Path.GetFullPath(path);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(FileTag);
                var defs = doc.InstanceDefinitions.All;
                w.Write(defs.Count);
                foreach (var def in defs)
                {
                    w.Write(def.Name);
                    w.Write(def.Description ?? "");
                    w.Write(def.Geometry.Count);
                    foreach (var g in def.Geometry)
                    {
                        GeometryIO.Write(w, g);
                    }
                    w.Write(def.Attributes.Count);
                    foreach (var a in def.Attributes)
                    {
                        a.Write(w);
                    }
                }
                var objects = doc.Objects.ToList();
                w.Write(objects.Count);
                foreach (var obj in objects)
                {
                    obj.Attributes.Write(w);
                    if (obj.Geometry is InstanceReferenceGeometry instance)
                    {
                        w.Write(true);
                        w.Write(instance.Definition.Index);
                        for (int k = 0; k < 16; k++)
                        {
                            w.Write(instance.Xform[k / 4, k % 4]);
                        }
                    }
                    else
                    {
                        w.Write(false);
                        GeometryIO.Write(w, obj.Geometry);
                    }
                }
            }
            doc.RaiseEndSave(path);
            return Result.Success;
        }

        // Open <path>: a fresh document filled from the file (ids kept), then EndOpenDocument.
        private static Result Open(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return Result.Cancel;
            }
            path = Path.GetFullPath(path);
            if (!File.Exists(path))
            {
                RhinoApp.WriteLine("File not found: " + path);
                return Result.Failure;
            }
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (r.ReadString() != FileTag)
                {
                    RhinoApp.WriteLine("Not a stand-in document: " + path);
                    return Result.Failure;
                }
                var doc = RhinoDoc.New();
                int defCount = r.ReadInt32();
                for (int i = 0; i < defCount; i++)
                {
                    string name = r.ReadString();
                    string description = r.ReadString();
                    var parts = new List<GeometryBase>();
                    int n = r.ReadInt32();
                    for (int k = 0; k < n; k++)
                    {
                        parts.Add(GeometryIO.Read(r));
                    }
                    var attrs = new List<ObjectAttributes>();
                    n = r.ReadInt32();
                    for (int k = 0; k < n; k++)
                    {
                        attrs.Add(ObjectAttributes.Read(r));
                    }
                    doc.InstanceDefinitions.AddDefinition(name, description, parts, attrs);
                }
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var attrs = ObjectAttributes.Read(r);
                    GeometryBase geometry;
                    if (r.ReadBoolean())
                    {
                        var def = doc.InstanceDefinitions.ByIndex(r.ReadInt32());
                        var m = new double[16];
                        for (int k = 0; k < 16; k++)
                        {
                            m[k] = r.ReadDouble();
                        }
                        geometry = new InstanceReferenceGeometry(def, RigidTransform(m));
                    }
                    else
                    {
                        geometry = GeometryIO.Read(r);
                    }
                    var obj = doc.Objects.AddObject(geometry, attrs);
                    foreach (var g in obj.Attributes.GetGroupList() ?? new int[0])
                    {
                        doc.Groups.Count = Math.Max(doc.Groups.Count, g + 1);
                    }
                }
                doc.RaiseEndOpen(path, false);
            }
            return Result.Success;
        }

        // Rebuilds a row-major rigid transform (rotation and translation, what block instances use here)
        // from its axes and origin.
        private static Rhino.Geometry.Transform RigidTransform(double[] m)
        {
            var plane = new Plane(new Point3d(m[3], m[7], m[11]), new Vector3d(m[0], m[4], m[8]), new Vector3d(m[1], m[5], m[9]));
            return Rhino.Geometry.Transform.PlaneToPlane(Plane.WorldXY, plane);
        }
    }
}
