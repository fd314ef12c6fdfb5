// Stand-in for the Rhino 7 host (RhinoCommon / the Rhino program), written for this project.
// Panels (a WinForms control shown in a top-level window), mouse callbacks and the Eto main window.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static class Panels
    {
        private sealed class PanelEntry
        {
            internal Type Type;
            internal string Caption;
            internal System.Drawing.Icon Icon;
            internal System.Windows.Forms.Control Instance;
            internal System.Windows.Forms.Form Window;
        }

        private static readonly Dictionary<Guid, PanelEntry> panels = new Dictionary<Guid, PanelEntry>();

        // The one dock bar of the stand-in.
        private static readonly Guid dockBarId = new Guid("0B5D3C1E-2F4A-4C6B-9E8D-7A1F2B3C4D5E");

        public static void RegisterPanel(PlugIn plugin, Type type, string caption, System.Drawing.Icon icon)
        {
            if (type == null)
            {
                return;
            }
            var id = type.GUID; // the [Guid] attribute's value
            if (!panels.TryGetValue(id, out var entry))
            {
                panels[id] = entry = new PanelEntry();
            }
            entry.Type = type;
            entry.Caption = caption;
            entry.Icon = icon;
        }

        public static bool IsPanelVisible(Guid panelId)
        {
            return panels.TryGetValue(panelId, out var e) && e.Window != null && e.Window.Visible;
        }

        public static Guid[] GetOpenPanelIds()
        {
            return panels.Where(p => p.Value.Instance != null).Select(p => p.Key).ToArray();
        }

        public static Guid PanelDockBar(Guid panelId)
        {
            return panels.TryGetValue(panelId, out var e) && e.Instance != null ? dockBarId : Guid.Empty;
        }

        /// <summary>
        /// The dock bar argument does not place anything: the panel opens in its own window and the
        /// same id is returned. Rhino would dock the panel in that bar.
        /// </summary>
        public static Guid OpenPanel(Guid dockBarId, Type panelType)
        {
            if (panelType == null)
            {
                return Guid.Empty;
            }
            return Open(panelType.GUID) ? dockBarId : Guid.Empty;
        }

        /// <summary>
        /// makeSelectedPanel is ignored here. In Rhino it decides whether the panel becomes the
        /// active tab of its container.
        /// </summary>
        public static void OpenPanel(Guid panelId, bool makeSelectedPanel)
        {
            Open(panelId);
        }

        public static void ClosePanel(Guid panelId)
        {
            if (!panels.TryGetValue(panelId, out var e) || e.Window == null)
            {
                return;
            }
            var window = e.Window;
            e.Window = null;
            e.Instance = null;
            window.Close();
            window.Dispose();
        }

        public static object GetPanel(Guid panelId)
        {
            return panels.TryGetValue(panelId, out var e) ? e.Instance : null;
        }

        // Makes the one instance of a registered panel (if there is none yet) and shows its window.
        private static bool Open(Guid panelId)
        {
            if (!panels.TryGetValue(panelId, out var e) || e.Type == null)
            {
                return false;
            }
            if (e.Instance == null)
            {
                System.Windows.Forms.Control control = null;
                HostCall.Guard(() => control = (System.Windows.Forms.Control)Activator.CreateInstance(e.Type), "panel " + e.Type.Name);
                if (control == null)
                {
                    return false;
                }
                var window = new System.Windows.Forms.Form { Text = e.Caption ?? e.Type.Name, ClientSize = control.Size };
                if (e.Icon != null)
                {
                    window.Icon = e.Icon;
                }
                control.Dock = System.Windows.Forms.DockStyle.Fill;
                window.Controls.Add(control);
                window.FormClosed += (s, a) =>
                {
                    if (e.Window == window)
                    {
                        e.Window = null;
                        e.Instance = null;
                    }
                };
                e.Instance = control;
                e.Window = window;
            }
            e.Window.Show();
            return true;
        }
    }

    public enum MouseButton
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 4
    }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(MouseButton button)
        {
            MouseButton = button;
        }

        public MouseButton MouseButton { get; }
    }

    public abstract class MouseCallback
    {
        private static readonly List<MouseCallback> enabled = new List<MouseCallback>();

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

        // Called once the host has handled a mouse-up, e.g. changed the selection after a click.
        protected virtual void OnEndMouseUp(MouseCallbackEventArgs e)
        {
        }

        // The end of a handled mouse-up, given to every enabled callback.
        internal static void SendEndMouseUp(MouseButton button)
        {
            foreach (var cb in enabled.ToList())
            {
                HostCall.Guard(() => cb.OnEndMouseUp(new MouseCallbackEventArgs(button)), "MouseCallback.OnEndMouseUp");
            }
        }
    }

    public static class RhinoEtoApp
    {
        // Rhino's Eto main window; there is no Eto platform here.
        public static Eto.Forms.Window MainWindow => null;
    }
}
