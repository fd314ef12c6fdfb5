using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DorriLin.Commands;
using DorriLin.Logic.Conduit;
using DorriLin.Logic.Handlers;
using DorriLin.Objects;
using DorriLin.Objects.Bolt;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace DorriLin.Tests
{
    /// <summary>
    /// Starts the plug-in behind its licence check the way its load does (the plug-in object, its
    /// commands, its document handlers), resets the document and the plug-in's state between
    /// tests, and makes parts.
    /// </summary>
    internal static class Harness
    {
        internal static readonly Guid PanelId = csFlags.PanelId;
        static bool joined;

        internal static void Reset()
        {
            if (!joined)
            {
                var plugin = new DorriLinPlugin();
                new nmFixationCommand(); new nmConcentricityCommand(); new nmCoincidenceCommand();
                new nmTangencyCommand(); new DebugCommand(); new Nt_BoltingUI(); new Nt_BoltEdit();
                // OnLoad's steps after the licence check: the panel lookup and the event handlers.
                typeof(DorriLinPlugin).GetMethod("EventHandlers", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
                joined = true;
            }
            // As after a fresh load: the handlers the plug-in detaches and reattaches, attached once.
            for (int i = 0; i < 3; i++)
            {
                RhinoDoc.DeleteRhinoObject -= csEventHandler.DeleteRhinoObject;
                RhinoDoc.ReplaceRhinoObject -= csEventHandler.OnReplaceRhinoObject;
            }
            RhinoDoc.DeleteRhinoObject += csEventHandler.DeleteRhinoObject;
            RhinoDoc.ReplaceRhinoObject += csEventHandler.OnReplaceRhinoObject;
            Panels.ClosePanel(PanelId);
            RhinoDoc.New();
            csConnections.Fixations = new List<csFixation>();
            csConnections.Concentricities = new List<csConcentricity>();
            csConnections.Coincidences = new List<csCoincidence>();
            csConnections.Tangencies = new List<csTangency>();
            csConnections.savedPositions.Clear();
            csConnections.lastBreps.Clear();
            csConnections.lastCurves.Clear();
            csConnections.collectedObjectIds.Clear();
            csConnections.FixationsNumber = csConnections.ConcentricitiesNumber = 0;
            csConnections.CoincidenceNumber = csConnections.TangencyNumber = csConnections.MechanismId = 0;
            csConnections.safeFileName = "Untitled";
            foreach (var f in typeof(csFlags).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(bool)))
                f.SetValue(null, false);
            csFlags.selectedobject = null;
            csFlags.selectObjectId = Guid.Empty;
            MechanismBrepConduit.previousAngle = 0;
            MechanismBrepConduit._lockedAngle = double.NaN;
            MechanismBrepConduit.mainPanel = null;
            RhinoApp.HostErrors.Clear();
        }

        internal static RhinoDoc Doc => RhinoDoc.ActiveDoc;
        internal static ucMain Panel => Panels.GetPanel(PanelId) as ucMain;

        /// <summary>A control of the panel by its field name, e.g. "tvConstraints".</summary>
        internal static T Part<T>(string name) => (T)typeof(ucMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Panel);

        internal static TreeView Tree => Part<TreeView>("tvConstraints");

        /// <summary>Runs a script as typed on Rhino's command line and returns what was printed.</summary>
        internal static string Run(string script)
        {
            var saved = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { RhinoApp.RunScript(script, false); }
            finally { Console.SetOut(saved); }
            if (RhinoApp.HostErrors.Count > 0) throw new AggregateException(RhinoApp.HostErrors);
            return output.ToString();
        }

        internal static void Near(Point3d expected, Point3d actual) =>
            Xunit.Assert.True(expected.DistanceTo(actual) < 1e-6, $"expected {expected}, got {actual}");

        /// <summary>A box from corner to corner, with optional vertical holes of radius 3.</summary>
        internal static Brep Bar(double x0, double y0, double x1, double y1, params double[] holesXY)
        {
            var brep = new Box(Plane.WorldXY, new[] { new Point3d(x0, y0, 0), new Point3d(x1, y1, 10) }).ToBrep();
            for (int i = 0; i + 1 < holesXY.Length; i += 2)
            {
                var cutter = Brep.CreateFromCylinder(new Cylinder(new Circle(new Plane(new Point3d(holesXY[i], holesXY[i + 1], -20), Vector3d.ZAxis), 3), 50), true, true);
                brep = Brep.CreateBooleanDifference(brep, cutter, 0.001)[0];
            }
            return brep;
        }

        internal static Guid Add(Brep brep) => Doc.Objects.AddBrep(brep, new ObjectAttributes());

        internal static RhinoObject Obj(Guid id) => Doc.Objects.FindId(id);

        internal static Point3d Center(Guid id) => Obj(id).Geometry.GetBoundingBox(true).Center;

        /// <summary>The pick "id/face/i" of the hole face whose axis passes through (x, y).</summary>
        internal static string Hole(Guid id, double x, double y)
        {
            var faces = ((Brep)Obj(id).Geometry).Faces;
            for (int i = 0; i < faces.Count; i++)
            {
                var c = faces[i].GetBoundingBox(true).Center;
                if (!faces[i].TryGetPlane(out _, 0.001) && Math.Abs(c.X - x) < 1e-6 && Math.Abs(c.Y - y) < 1e-6)
                    return $"{id}/face/{i}";
            }
            throw new InvalidOperationException($"no hole at {x},{y}");
        }

        /// <summary>The pick "id/face/i" of the flat face whose centre is nearest to a point.</summary>
        internal static string Face(Guid id, Point3d near)
        {
            var faces = ((Brep)Obj(id).Geometry).Faces;
            var best = Enumerable.Range(0, faces.Count).Where(i => faces[i].TryGetPlane(out _, 0.001))
                .OrderBy(i => faces[i].GetBoundingBox(true).Center.DistanceTo(near)).First();
            return $"{id}/face/{best}";
        }

        /// <summary>
        /// Runs an action while a timer answers each modal window it opens; answer returns the
        /// text of the button to press (null closes the window). Returns the texts shown.
        /// </summary>
        internal static List<string> AnswerDialogs(Action action, Func<Form, string> answer)
        {
            // Messages left queued by earlier windows are handled first; else the dialog's own loop
            // can take one of them as its answer and close before the timer sees it.
            Application.DoEvents();
            var shown = new List<string>();
            var seen = new HashSet<Form>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && seen.Add(f)).ToList())
                    {
                        var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string;
                        shown.Add(text ?? form.GetType().Name);
                        var button = answer(form);
                        var found = form.Controls.OfType<Button>().FirstOrDefault(b => b.Text == button);
                        // Pressed after the tick returns, so a window it opens gets ticks too.
                        form.BeginInvoke((Action)(() => { if (found != null) found.PerformClick(); else form.Close(); }));
                    }
                };
                timer.Start();
                action();
            }
            return shown;
        }
    }

    /// <summary>A command that runs a test's steps, so prompts take the script's answers.</summary>
    internal class StepsCommand : Command
    {
        internal static Action Steps;
        public override string EnglishName => "TestSteps";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Steps();
            return Result.Success;
        }
    }
}
