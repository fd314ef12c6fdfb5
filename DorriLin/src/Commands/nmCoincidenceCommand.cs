/*
 * Moves one closed polysurface so that a reference point on it lands on a reference plane taken
 * from a second closed polysurface, then records the link as a numbered coincidence. Each part's
 * reference plane sits at the surface point closest to its bounding-box centre, oriented by the
 * surface normal there. The second part must already belong to a stored concentricity, and the new
 * coincidence reuses that concentricity's fixation id. The shared coincidence counter in
 * csConnections is read at the start and increased only after the new coincidence is stored, so a
 * cancelled or failed run leaves the numbering unchanged.
 */
using DorriLin.Objects;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Linq;

namespace DorriLin.Commands
{
    public class nmCoincidenceCommand : Command
    {
        public nmCoincidenceCommand()
        {
            Instance = this;
        }

        ///<summary>The only instance of the nmCoincidenceCommand command.</summary>
        public static nmCoincidenceCommand Instance { get; private set; }

        public override string EnglishName => "nmCoincidence";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Guid secondObjId;
            int coincidenceNum = csConnections.CoincidenceNumber;

            // The panel is needed at the end to show the new entry, so the command fails before
            // any prompt if it cannot be found.
            RhinoPanelManager.EnsurePanelOpen();
            if (!(Panels.GetPanel(ucMain.PanelId) is ucMain panel))
            {
                return Result.Failure;
            }
            GetObject getFirstObject = new GetObject();
            getFirstObject.SetCommandPrompt("Select first object to create Coincidence");
            getFirstObject.GeometryFilter = ObjectType.Surface;
            getFirstObject.GeometryAttributeFilter = GeometryAttributeFilter.ClosedPolysrf;
            getFirstObject.Get();
            if (getFirstObject.CommandResult() != Result.Success)
            {
                return getFirstObject.CommandResult();
            }

            //Checks if object is a block instance
            ObjRef firstObjRef = getFirstObject.Object(0);
            if (firstObjRef == null)
            {
                return Result.Failure;
            }
            RhinoObject firstObj = firstObjRef.Object();
            // A block instance makes the command return Nothing, so no geometry or connection data
            // is changed.
            if (firstObj.ObjectType == ObjectType.InstanceReference)
            {
                RhinoApp.WriteLine("Block instances are not allowed. Please select a surface.");
                return Result.Nothing;
            }

            Surface surface1 = firstObjRef.Surface();
            Point3d surfaceCenter1 = surface1.GetBoundingBox(true).Center;

            // The bounding-box centre usually lies off the surface, so it is projected onto the
            // surface and the plane is built from that point and the normal there.
            surface1.ClosestPoint(surfaceCenter1, out double u1, out double v1);
            Vector3d normal1 = surface1.NormalAt(u1, v1);
            Point3d closestPoint1 = surface1.PointAt(u1, v1);
            Plane plane1 = new Plane(closestPoint1, normal1);

            GetObject getSecondObject = new GetObject();
            getSecondObject.SetCommandPrompt("Select second object to create Coincidence");
            getSecondObject.GeometryFilter = ObjectType.Surface;
            getSecondObject.GeometryAttributeFilter = GeometryAttributeFilter.ClosedPolysrf;
            // With preselection turned off, the second pick is always made interactively and
            // ignores anything still selected from the first pick.
            getSecondObject.EnablePreSelect(false, true);
            getSecondObject.EnablePostSelect(true);
            getSecondObject.Get();
            if (getSecondObject.CommandResult() != Result.Success)
            {
                return getSecondObject.CommandResult();
            }

            //Checks if object is a block instance
            ObjRef secondObjRef = getSecondObject.Object(0);
            if (secondObjRef == null)
            {
                return Result.Failure;
            }
            RhinoObject secondObj = secondObjRef.Object();
            if (secondObj.ObjectType == ObjectType.InstanceReference)
            {
                RhinoApp.WriteLine("Block instances are not allowed. Please select a surface.");
                return Result.Nothing;
            }
            secondObjId = secondObjRef.ObjectId;

            // Null when no concentric link names the second part as either member; the command then
            // stops before the first part is moved.
            csConcentricity concentricity = csConnections.Concentricities.FirstOrDefault(c => c.firstObjectGuid == secondObjId || c.secondObjectGuid == secondObjId);
            if (concentricity == null)
            {
                RhinoApp.WriteLine("The second object has no Concentricity. Coincidence cannot be created.");
                return Result.Failure;
            }

            RhinoApp.WriteLine("Coincidence Created");
            Surface fixatedSurface = secondObjRef.Surface();
            Point3d surfaceCenter2 = fixatedSurface.GetBoundingBox(true).Center;

            fixatedSurface.ClosestPoint(surfaceCenter2, out double u2, out double v2);
            Vector3d normal2 = fixatedSurface.NormalAt(u2, v2);
            Point3d closestPoint2 = fixatedSurface.PointAt(u2, v2);
            Plane plane2 = new Plane(closestPoint2, normal2);


            Point3d fixedPlaneCenter = plane1.Origin;
            // The offset from plane1's origin to its projection onto plane2 runs along plane2's
            // normal, so the move is a pure translation with no rotation; for example, a plane2 at
            // z = 5 and an origin at (1,2,0) give a projection at (1,2,5) and a move of (0,0,5).
            Point3d closestFixedPoint = plane2.ClosestPoint(fixedPlaneCenter);

            Vector3d translationVector = closestFixedPoint - fixedPlaneCenter;
            Transform translation = Transform.Translation(translationVector);
            // Passing true replaces the original object with the moved one instead of adding a
            // copy.
            _ = RhinoDoc.ActiveDoc.Objects.Transform(firstObj.Id, translation, true);
            RhinoDoc.ActiveDoc.Views.Redraw();

            // The coincidence takes its fixation id from the concentricity found for the second
            // part, which joins the two connections together.
            csCoincidence coincidence = new csCoincidence(string.Format("Coincidence {0}", coincidenceNum), coincidenceNum.ToString(), concentricity.fixationId);
            coincidence.name = "Coincidence " + coincidenceNum.ToString();
            csConnections.Coincidences.Add(coincidence);
            csConnections.CoincidenceNumber++;

            // The panel is refreshed only after the coincidence is added, so the new entry appears
            // in its list.
            panel.AddToView();
            return Result.Success;
        }
    }
}
