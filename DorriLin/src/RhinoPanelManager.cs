using System;
using System.Drawing;
using Rhino.PlugIns;
using Rhino.UI;

using DorriLin;
using DorriLin.View;

namespace DorriLin
{
    /// <summary>
    /// RhinoPanelManager - Manages the visibility of the main panel window.
    /// 
    /// This class provides methods to ensure the panel is open when needed and can close it when done.
    /// It encapsulates Rhino's panel management so that other commands do not need to know
    /// the specifics of opening or checking the panel state.
    /// </summary>
    public static class RhinoPanelManager
    {
        // GUID uniquely identifies the panel in Rhino's Panels system
        private static readonly Guid PanelId = ucMain.PanelId;

        // Panel type
        private static readonly Type PanelType = typeof(ucMain);

        // Panel title shown in Rhino's UI
        private static readonly string PanelTitle = "DorriLin";

        // Panel icon - load from Resources folder
        private static readonly Icon PanelIcon = Properties.Resources.ValvivelIcon;

        // Reference to the plugin – used in RegisterPanel(...)
        private static readonly PlugIn PluginInstance = DorriLinPlugin.Instance;

        /// <summary>
        /// EnsurePanelOpen - Guarantees that the main panel window is visible.
        /// If it is already visible, nothing happens.
        /// If not, it registers the panel and opens it.
        /// </summary>
        public static void EnsurePanelOpen()
        {
            // Check if the panel is already visible
            if (Panels.IsPanelVisible(PanelId))
            {
                // Already open - nothing more to do
                return;
            }

            // Register the panel type (Rhino requires this before opening)
            Panels.RegisterPanel(PluginInstance, PanelType, PanelTitle, PanelIcon);

            Guid[] openPanelIds = Panels.GetOpenPanelIds();
            try {
                // Dock the main control here – e.g. next to the first panel in the doc bar
                Panels.OpenPanel(Rhino.UI.Panels.PanelDockBar(openPanelIds[0]), PanelType);
            }
            catch {
                // Fallback: just open it somewhere safe
                Panels.OpenPanel(PanelId, true);
            }
        }

        /// <summary>
        /// ClosePanel - Hides the main panel.
        /// </summary>
        public static void ClosePanel()
        {
            // Only try to close if it's currently visible
            if (Panels.IsPanelVisible(PanelId))
            {
                Panels.ClosePanel(PanelId);
            }
        }
    }
}
