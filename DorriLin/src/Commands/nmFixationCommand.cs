/*
 * Lets the user pick an object or sub-object and records a fixation on it. The object gets a
 * "Fixation" user string holding the current FixationsNumber. A csFixation, with points taken from
 * the circles found in its geometry, is added to the shared csConnections.Fixations list, and then
 * the panel view is refreshed. Block instances and objects that already carry a non-empty
 * "Fixation" string are refused with Cancel. A curve that is not a circle, or geometry that is
 * neither a Brep nor a curve, ends in Failure.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Linq;

namespace DorriLin.Commands
{
    public class nmFixationCommand : Command
    {
        public nmFixationCommand()
        {
            // Rhino only creates one instance of the RhinoCommand class
            // and remembers it as a singleton. 
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static nmFixationCommand Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "nmFixation";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The counter is read first but only advanced after the fixation is stored, so any
            // early return leaves it unchanged.
            int Internalnumber = csConnections.FixationsNumber;

            RhinoPanelManager.EnsurePanelOpen();
            ucMain panel = Panels.GetPanel(ucMain.PanelId) as ucMain;
            if (panel == null)
            {
                return Result.Failure;
            }

            GetObject getObject = new GetObject();
            getObject.SetCommandPrompt("Select object to create Fixation");
            // Sub-object picks are allowed, so a single edge or face of a larger object can be
            // chosen.
            getObject.SubObjectSelect = true;
            getObject.Get();
            if (getObject.CommandResult() != Result.Success)
                return getObject.CommandResult();

            ObjRef selectedSubObj = getObject.Object(0);
            if (selectedSubObj == null)
                return Result.Failure;

            RhinoObject obj = selectedSubObj.Object();
            Guid tempGUID = obj.Id;

            if (obj.ObjectType == ObjectType.InstanceReference)
            {
                RhinoApp.WriteLine("Block instances are not allowed. Please explode the block or select a valid geometry.");
                return Result.Cancel;
            }

            string existingUserStringFixation = obj.Attributes.GetUserString("Fixation");

            // A non-empty string means the object is already fixed, which limits each object to
            // one fixation.
            if (!string.IsNullOrEmpty(existingUserStringFixation))
            {
                RhinoApp.WriteLine("This object already has a Fixation.");
                return Result.Cancel;
            }
            RhinoApp.WriteLine($"Fixation Created");

            // Extract circles from selected edges
            var circles = new System.Collections.Generic.List<Circle>();
            Brep brep = selectedSubObj.Brep();
            if (brep != null)
            {
                // Every edge of the Brep the reference resolves to is tested, and each circular
                // one adds its circle; for example, a cylinder's two rim edges give two circles.
                foreach (var edge in brep.Edges)
                {
                    Curve curve = edge.DuplicateCurve();
                    if (curve != null && curve.TryGetCircle(out Circle circle))
                        circles.Add(circle);
                }
            }
            else if (selectedSubObj.Curve() != null)
            {
                var curve = selectedSubObj.Curve();
                // A picked curve must be a circle; anything else stops the command.
                if (curve.TryGetCircle(out Circle circle))
                    circles.Add(circle);
                else
                {
                    return Result.Failure;
                }
            }
            else
            {
                return Result.Failure;
            }

            var points = new System.Collections.Generic.List<Point3d>();
            // With no circles the point list stays empty, but the fixation is still recorded.
            if (circles.Count == 1)
            {
                var center = circles[0].BoundingBox.Center;
                points.Add(center);
            }

            if (circles.Count > 1)
            {
                // Example: centres (0,0,0) and (0,0,10) give (0,0,5); with four or more circles, a
                // second midpoint from circles 1 and 3 is added.
                var center = (circles[0].BoundingBox.Center + circles[1].BoundingBox.Center) / 2;
                points.Add(center);
            }
            if (circles.Count > 3)
            {
                var center = (circles[1].BoundingBox.Center + circles[3].BoundingBox.Center) / 2;
                points.Add(center);
            }

            // The string is set on the attributes before CommitChanges, which writes them back to
            // the document.
            obj.Attributes.SetUserString("Fixation", Internalnumber.ToString());
            csConnections.Fixations.Add(new csFixation("Fixation", Internalnumber.ToString(), tempGUID, points));
            panel.AddToView();
            csConnections.FixationsNumber++;
            obj.CommitChanges();


            return Result.Success;
        }
    }
}
