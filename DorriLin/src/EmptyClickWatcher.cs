using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Linq;

namespace DorriLin
{
    internal class EmptyClickWatcher : MouseCallback
    {
        /* ---------- constructor ---------- */
        private readonly Action _clearHighlightAction;
        public EmptyClickWatcher(Action clearHighlightAction)
            => _clearHighlightAction = clearHighlightAction;


        // Read once Rhino has handled the click, so the selection already shows what it hit.
        protected override void OnEndMouseUp(MouseCallbackEventArgs e)
        {
            if (e.MouseButton != MouseButton.Left)
            {
                base.OnEndMouseUp(e);
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (!doc.Objects.GetSelectedObjects(false, false)      // no geometry IS selected ⇒ user missed
                        .Any())
            {
                _clearHighlightAction?.Invoke();      // reset highlight
            }

            base.OnEndMouseUp(e);
        }
    }
}
