// Stand-in for the Rhino 7 host (RhinoCommon / the Rhino program), written for this project.
// RhinoApp.RunScript: runs commands, whose prompts take the script's following tokens, and Rhino's
// own commands Drag, Save, Open, Click and Group.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;

namespace Rhino
{
    internal static class ScriptRunner
    {
        private static readonly string[] builtIns = { "Drag", "Save", "Open", "Click", "Group" };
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

        /// <summary>
        /// Tokens are split on white space only, so a quoted path that contains spaces becomes
        /// several tokens; Rhino macros keep a quoted string as one token.
        /// </summary>
        internal static bool Run(string script, bool echo)
        {
            if (echo)
            {
                RhinoApp.WriteLine("Command: " + script);
            }
            // Tokens are separated by white space. Tokens left after a command start the next one;
            // a command that does not succeed ends the script.
            answers = new Queue<string>((script ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            bool ok = true;
            while (answers.Count > 0)
            {
                ok &= RunCommand(answers.Dequeue());
                if (RhinoApp.LastCommandResult != Result.Success && answers.Count > 0)
                {
                    RhinoApp.WriteLine("Script stopped; unused: " + string.Join(" ", answers));
                    break;
                }
            }
            return ok;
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
                    return Click(doc);
                default: // Group, the last built-in
                    return Group(doc);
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

        // Click [<guid>]: a left click on the object, which then is the only one selected, or on
        // empty space, which unselects everything; callbacks see the handled release.
        private static Result Click(RhinoDoc doc)
        {
            Guid id = Guid.Empty;
            if (answers.Count > 0 && Guid.TryParse(answers.Peek(), out id))
            {
                answers.Dequeue();
            }
            doc.Objects.UnselectAll();
            if (id != Guid.Empty)
            {
                doc.Objects.Select(id, true);
            }
            MouseCallback.SendEndMouseUp(MouseButton.Left);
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

        private const string FileTag = "Rhino stand-in document 2";

        // Save <path>: every object (id, attributes and geometry). Block instances are not stored.
        private static Result Save(RhinoDoc doc, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return Result.Cancel;
            }
            var objects = doc.Objects.ToList();
            // Rhino's Save stores block instances together with their definitions; here any
            // instance in the document makes Save throw.
            if (objects.Any(o => o is InstanceObject))
            {
                throw new NotSupportedException("The stand-in's Save does not store block instances.");
            }
            path = Path.GetFullPath(path);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(FileTag);
                w.Write(objects.Count);
                foreach (var obj in objects)
                {
                    obj.Attributes.Write(w);
                    GeometryIO.Write(w, obj.Geometry);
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
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    var attrs = new ObjectAttributes();
                    attrs.Read(r);
                    var obj = doc.Objects.AddObject(GeometryIO.Read(r), attrs);
                    foreach (var g in obj.Attributes.GetGroupList() ?? new int[0])
                    {
                        doc.Groups.Count = Math.Max(doc.Groups.Count, g + 1);
                    }
                }
                doc.RaiseEndOpen(path, false);
            }
            return Result.Success;
        }
    }
}
