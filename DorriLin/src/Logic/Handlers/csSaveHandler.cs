using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using DorriLin.Objects;
using DorriLin.Logic.Conduit;

namespace DorriLin.Logic.Handlers
{
    internal class csSaveHandler
    {
        /// <summary>
        /// Saves the current position of the mechanism attached to the given fixation.
        /// </summary>
        internal static void SaveCurrentPosition(string fixationKey, string positionName)
        {
            // The outer map is created on first save for a fixation, so later saves under the same
            // key add or overwrite named positions without touching other ones.
            if (!csConnections.savedPositions.ContainsKey(fixationKey))
                csConnections.savedPositions[fixationKey] = new Dictionary<string, List<(Guid ObjectId, Brep Geometry, ObjectAttributes Attributes)>>();

            var snapshot = new List<(Guid, Brep, ObjectAttributes)>();

            // Determine which mechanism is linked to this fixation
            int fixationIndex = int.Parse(new string(fixationKey.Where(char.IsDigit).ToArray()));
            // Objects from both sides of the fixation are added to the shared collectedObjectIds,
            // emptied first so that ids from earlier collections are not snapshotted too.
            csConnections.collectedObjectIds.Clear();
            foreach (var id in csObjectCollectorHandler.CollectObjects(csConnections.Fixations[fixationIndex].rightNode, csConnections.Fixations[fixationIndex].leftNode?.firstObjectGuid ?? Guid.Empty))
                csConnections.collectedObjectIds.Add(id);
            foreach (var id in csObjectCollectorHandler.CollectObjects(csConnections.Fixations[fixationIndex].leftNode, csConnections.Fixations[fixationIndex].leftNode?.secondObjectGuid ?? Guid.Empty))
                csConnections.collectedObjectIds.Add(id);

            // Save geometry and attributes of all connected objects
            foreach (var id in csConnections.collectedObjectIds)
            {
                var obj = RhinoDoc.ActiveDoc.Objects.Find(id);
                if (obj?.Geometry is Brep brep)
                {
                    // Geometry and attributes are duplicated so later edits to the document
                    // objects do not change the stored snapshot.
                    var dupBrep = brep.DuplicateBrep();
                    var dupAttrib = obj.Attributes.Duplicate();
                    snapshot.Add((id, dupBrep, dupAttrib));
                }
            }

            // Saving under an existing position name replaces the earlier snapshot.
            csConnections.savedPositions[fixationKey][positionName] = snapshot;
        }

        /// <summary>
        /// Loads a previously saved position for the specified fixation.
        /// </summary>
        internal static void LoadPosition(string fixationKey, string positionName)
        {
            if (csConnections.savedPositions.TryGetValue(fixationKey, out var posDict) &&
                posDict.TryGetValue(positionName, out var snapshot))
            {
                foreach (var (objId, brep, attr) in snapshot)
                {
                    // Remove old geometry if present
                    var oldObj = RhinoDoc.ActiveDoc.Objects.Find(objId);
                    if (oldObj != null)
                    {
                        // Set before each delete so the delete handler can tell a position reload
                        // from a user delete.
                        csFlags.loadPositionDeleteFlag = true;
                        RhinoDoc.ActiveDoc.Objects.Delete(objId, true);
                    }

                    // Add saved snapshot back into document
                    var addedId = RhinoDoc.ActiveDoc.Objects.AddBrep(brep, attr);
                    RhinoDoc.ActiveDoc.Objects.Select(addedId);
                }

                RhinoDoc.ActiveDoc.Views.Redraw();
            }
        }
    }
}
