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


        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            if (e.MouseButton != MouseButton.Left)
            {
                base.OnMouseDown(e);
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (!doc.Objects.GetSelectedObjects(false, false)      // no geometry IS selected ⇒ user missed
                        .Any())
            {
                _clearHighlightAction?.Invoke();      // reset highlight
            }

            base.OnMouseDown(e);   // always let Rhino handle the click too
        }
    }
}
