// Stand-in for the Rhino 7 host (RhinoCommon / the Rhino program), written for this project.
// Display: conduits are run by ViewTable.Redraw, and each frame records what it was asked to draw.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public abstract class DisplayConduit
    {
        private static readonly List<DisplayConduit> enabled = new List<DisplayConduit>();

        public bool Enabled
        {
            get => enabled.Contains(this);
            set
            {
                enabled.Remove(this);
                if (value)
                {
                    enabled.Add(this);
                }
            }
        }

        protected virtual void PreDrawObject(DrawObjectEventArgs e)
        {
        }

        protected virtual void DrawForeground(DrawEventArgs e)
        {
        }

        internal static List<DisplayConduit> EnabledConduits => enabled.ToList();

        internal void CallPreDrawObject(DrawObjectEventArgs e)
        {
            PreDrawObject(e);
        }

        internal void CallDrawForeground(DrawEventArgs e)
        {
            DrawForeground(e);
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoDoc doc, DisplayPipeline display)
        {
            RhinoDoc = doc;
            Display = display;
        }

        public RhinoDoc RhinoDoc { get; }

        public DisplayPipeline Display { get; }
    }

    public class DrawObjectEventArgs : DrawEventArgs
    {
        internal DrawObjectEventArgs(RhinoDoc doc, DisplayPipeline display, RhinoObject obj)
            : base(doc, display)
        {
            RhinoObject = obj;
        }

        public RhinoObject RhinoObject { get; }

        public bool DrawObject { get; set; } = true;
    }

    // One frame. It keeps copies of the breps it was asked to draw.
    public class DisplayPipeline
    {
        internal DisplayPipeline()
        {
        }

        public void DrawBrepShaded(Brep brep, DisplayMaterial material)
        {
            if (brep != null)
            {
                DrawnBreps.Add(brep.DuplicateBrep());
            }
        }

        // Curves drawn are not recorded (nothing reads them).
        public void DrawCurve(Curve curve, Color color)
        {
        }

        // Host-side: the breps drawn shaded in this frame.
        public List<Brep> DrawnBreps { get; } = new List<Brep>();
    }

    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse, double transparency)
        {
            Diffuse = diffuse;
        }

        public Color Diffuse { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable
    {
        private readonly RhinoDoc doc;
        private bool drawing;

        internal ViewTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        // Runs each enabled conduit: PreDrawObject for every object, then DrawForeground. A redraw
        // asked for while a frame is being drawn is skipped.
        public void Redraw()
        {
            if (drawing)
            {
                return;
            }
            drawing = true;
            try
            {
                var frame = new DisplayPipeline();
                var conduits = DisplayConduit.EnabledConduits;
                foreach (var obj in doc.Objects)
                {
                    if (doc.Objects.FindId(obj.Id) != obj)
                    {
                        continue;
                    }
                    var e = new DrawObjectEventArgs(doc, frame, obj);
                    foreach (var c in conduits)
                    {
                        HostCall.Guard(() => c.CallPreDrawObject(e), "DisplayConduit.PreDrawObject");
                    }
                }
                foreach (var c in conduits)
                {
                    HostCall.Guard(() => c.CallDrawForeground(new DrawEventArgs(doc, frame)), "DisplayConduit.DrawForeground");
                }
                LastFrame = frame;
            }
            finally
            {
                drawing = false;
            }
        }

        // Host-side: the last frame drawn by Redraw (null before the first).
        public DisplayPipeline LastFrame { get; private set; }

        // Host-side: the frame drawn by the last Drag while its objects had their dynamic transform
        // (the drag preview; later redraws do not change it).
        public DisplayPipeline DragFrame { get; internal set; }
    }
}
