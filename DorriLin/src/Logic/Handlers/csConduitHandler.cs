using DorriLin.Logic.Conduit;
using Rhino;

namespace DorriLin.Logic.Handlers
{
    internal class csConduitHandler
    {
        /// <summary>
        /// Hides the current conduit and redraws so the preview disappears right away.
        /// </summary>
        internal static void Disable()
        {
            Conduit.Enabled = false;
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        internal static void Enable()
        {
            // Each Enable builds a new conduit, so its preview reflects the current state; the
            // previous one is turned off first, so only one ever draws.
            Conduit.Enabled = false;
            Conduit = new MechanismBrepConduit();
            Conduit.Enabled = true;
            RhinoDoc.ActiveDoc.Views.Redraw();
        }
        private static MechanismBrepConduit Conduit = new MechanismBrepConduit();
    }
}
