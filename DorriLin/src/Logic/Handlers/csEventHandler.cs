/*
 * Rhino document and command events are routed here into the plugin's shared connection data, held
 * in csConnections and csFlags. Command start and end, replace and transform events set or clear
 * one-shot flags in csFlags. Other flags are set elsewhere. DeleteRhinoObject consumes these
 * flags, so the deletes they stand for do not unlink concentricities. A real delete of an object
 * that is not a fixation detaches every concentricity that names it and blanks that
 * concentricity's list slot. New Breps get a ConduitData entry, and save and open write and read
 * the connection data under the document's file name. csObjectCollectorHandler walks the
 * concentricity tree to fill csConnections.collectedObjectIds with the objects linked to a
 * selection.
 */
using DorriLin.Objects;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DorriLin.Logic.Conduit;


namespace DorriLin.Logic.Handlers
{
    /// <summary>
    /// Static handlers that share state only through the static csFlags, csConnections and
    /// hideObject fields.
    /// </summary>
    class csEventHandler
    {
        internal static void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
        {
            // Removing the handler before adding it again means it is never attached twice. While
            // lastTransform runs, deletes do not reach DeleteRhinoObject. An event with no objects
            // leaves the handler as it is.
            if (e.ObjectCount == 0)
                return;
            RhinoDoc.DeleteRhinoObject -= DeleteRhinoObject;

            MechanismBrepConduit.lastTransform();
            // lastTransform's redraw may have attached it again through the conduit.
            RhinoDoc.DeleteRhinoObject -= DeleteRhinoObject;
            RhinoDoc.DeleteRhinoObject += DeleteRhinoObject;
        }
        internal static void OnBeginCommand(object sender, CommandEventArgs e)
        {
            // Each flag lets one following event skip its usual handling: undoReplaceFlag covers a
            // replace and undoFlag covers a delete.
            if (e.CommandEnglishName == "Undo")
            {
                csFlags.undoFlag = true;
                csFlags.undoReplaceFlag = true;
            }
            if (e.CommandEnglishName == "Drag")
            {
                // hideObject stays true and the conduit stays enabled until OnEndCommand sees the
                // same Drag command end.
                hideObject = true;
                csConduitHandler.Enable();
            }
        }

        internal static void OnEndCommand(object sender, CommandEventArgs e)
        {
            if (e.CommandEnglishName == "Drag")
            {
                hideObject = false;
                csConduitHandler.Disable();
                // The drag's selected id is cleared, so the next command starts with none.
                csFlags.selectObjectId = Guid.Empty;
                // The drag's own deletes never reach DeleteRhinoObject; their flags end with it.
                csFlags.pistonDeleteFlag = csFlags.onReplaceDeleteFlag = false;
            }
        }
        internal static void OnReplaceRhinoObject(object sender, RhinoReplaceObjectEventArgs e)
        {
            // Rhino follows a replace with the delete of the old object; that delete is swallowed.
            csFlags.onReplaceDeleteFlag = true;
            // The flag above is set before this check, so a replace with nothing selected still
            // swallows one delete.
            if (csFlags.selectedobject == null)
                return;

            // Only the first replace after an undo is passed over and clears the flag; a later
            // replace is handled normally.
            if (csFlags.undoReplaceFlag)
            {
                csFlags.undoReplaceFlag = false;
                return;
            }
            
            // RestoreFixation is called with the old and new objects only when the selected
            // object's id matches a fixation's guid.
            var fixation = csConnections.Fixations.Any(f => f.guid == csFlags.selectedobject.Id);
            if (fixation)
                MechanismBrepConduit.RestoreFixation(e.OldRhinoObject, e.NewRhinoObject);
        }
        internal static void DeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            if (e?.TheObject == null)
                return;

            // Flags are checked in this order and only the first set one is cleared, so each flag
            // swallows exactly one delete. If onReplaceDeleteFlag and undoFlag are both set, this
            // delete clears onReplaceDeleteFlag and the next delete clears undoFlag.
            if (csFlags.fixationNotFoundFlag)
            {
                RhinoApp.WriteLine("No Fixation found, please add one.");
                csFlags.fixationNotFoundFlag = false;
                return;
            }

            if (csFlags.pistonDeleteFlag)
            {
                csFlags.pistonDeleteFlag = false;
                return;
            }

            if (csFlags.deleteFlag)
            {
                csFlags.deleteFlag = false;
                return;
            }

            if (csFlags.loadPositionDeleteFlag)
            {
                csFlags.loadPositionDeleteFlag = false;
                return;
            }

            if (csFlags.onReplaceDeleteFlag)
            {
                csFlags.onReplaceDeleteFlag = false;
                return;
            }

            if (csFlags.undoFlag)
            {
                csFlags.undoFlag = false;
                return;
            }

            // The panel is looked up again on each real delete, so mainPanel is null when the
            // panel is closed or is not a ucMain.
            MechanismBrepConduit.mainPanel = Panels.GetPanel(MechanismBrepConduit.PanelId) as ucMain;

            var deletedId = e.TheObject.Attributes.ObjectId;
            // Deleting a fixation leaves every concentricity untouched.
            var fixationExists = csConnections.Fixations.Any(fix => fix.guid == e.TheObject.Id);
            if (fixationExists)
                return;

            // Only concentricities that name the deleted object on either side are unlinked, and
            // ordering by id runs the removals from the lowest id up.
            var concentricities = csConnections.Concentricities
                .Where(c => c != null && (c.firstObjectGuid == deletedId || c.secondObjectGuid == deletedId))
                .OrderBy(c => c.id)
                .ToList();
            
            // A snapshot is needed because the loop below overwrites slots of the live list. An
            // old object kept in the snapshot is then no longer found by IndexOf.
            var allConcentricities = csConnections.Concentricities.ToList();

            foreach (var concentricity in concentricities)
            {
                if (concentricity == null)
                    continue;
                var nodeIdText = "Concentricity " + concentricity.id;

                foreach (var other in allConcentricities)
                {
                    if (other == null || other == concentricity) continue;

                    var idx = csConnections.Concentricities.IndexOf(other);
                    // idx is -1 for a concentricity already replaced in an earlier pass of the
                    // outer loop, so that one is skipped.
                    if (idx < 0) continue;

                    // A concentricity whose left or right child is the one being removed loses
                    // that link. RemoveConcentricityByKey is called with the node's text for both
                    // of its objects.
                    if (other.leftNodeConcentricity == concentricity)
                    {
                        csDeleteHandler.RemoveConcentricityByKey(other.firstObjectGuid, nodeIdText);
                        csDeleteHandler.RemoveConcentricityByKey(other.secondObjectGuid, nodeIdText);

                        csConnections.Concentricities[idx].leftNodeConcentricity = null;
                    }

                    if (other.rightNodeConcentricity == concentricity)
                    {
                        csDeleteHandler.RemoveConcentricityByKey(other.firstObjectGuid, nodeIdText);
                        csDeleteHandler.RemoveConcentricityByKey(other.secondObjectGuid, nodeIdText);

                        csConnections.Concentricities[idx].rightNodeConcentricity = null;
                    }
                }

                // The removed concentricity's own two objects get the same key removal.
                csDeleteHandler.RemoveConcentricityByKey(concentricity.firstObjectGuid, nodeIdText);
                csDeleteHandler.RemoveConcentricityByKey(concentricity.secondObjectGuid, nodeIdText);

                // id is used as the position in Concentricities: id 3 overwrites
                // Concentricities[3] with an empty csConcentricity. The list keeps its length, and
                // the other entries keep their indexes.
                var IntId = Convert.ToInt32(concentricity.id);
                csConnections.Concentricities[IntId] = new csConcentricity();
                // A closed panel has nothing to refresh.
                MechanismBrepConduit.mainPanel?.AddToView();
            }
        }

        internal static void RhinoDoc_AddRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            // Only Breps get conduit data; other object types are ignored.
            if (e.TheObject.ObjectType == ObjectType.Brep)
            {
                Brep brep = (Brep)e.TheObject.Geometry;
                Guid brepID = e.TheObject.Id;
                // An id already in the dictionary keeps its existing data; a new id gets a
                // ConduitData holding just this Brep.
                if (csConnections.ConduitDataDictionary.ContainsKey(brepID))
                {
                    ConduitData brepData = csConnections.ConduitDataDictionary[brepID];
                }
                else
                {
                    //add
                    ConduitData newBrepData = new ConduitData(new List<Brep> { brep });
                    csConnections.ConduitDataDictionary[brepID] = newBrepData;
                }
            }
        }

        internal static void EndSaveDocument(object sender, DocumentSaveEventArgs e)
        {
            // Saved under the file's name, as OnEndOpenDocument loads it: "Arm.3dm" gives "Arm".
            if (!string.IsNullOrEmpty(e.FileName))
                csConnections.safeFileName = Path.GetFileNameWithoutExtension(e.FileName);
            // When the event has no file name, the name from the last save or open is reused.
            csConnectionsExtensions.SaveToFile(csConnections.safeFileName);
        }

        internal static void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // A merge leaves safeFileName and the loaded connection data as they are. Otherwise
            // the name stays empty when the event has no file name, and that empty name is then
            // stored and loaded.
            string safeFileName = "";
            //Merge - no save here and no load here
            if (e.Merge)
            {

            }
            else
            {
                if (!string.IsNullOrEmpty(e.FileName))
                    safeFileName = Path.GetFileNameWithoutExtension(e.FileName);

                csConnections.safeFileName = safeFileName;

                // Data is loaded before the panel is opened and filled, so AddToView shows the
                // file's connections.
                csConnectionsExtensions.LoadFromFile(csConnections.safeFileName);

                RhinoPanelManager.EnsurePanelOpen();
                var panel = Panels.GetPanel(ucMain.PanelId) as ucMain;
                if (panel != null)
                {
                    panel.AddToView();
                }
            }
        }
        /// <summary>
        /// Starts true; each Drag sets it true at its start and false at its end.
        /// </summary>
        public static bool hideObject = true;
    }



    class csLogger
    {
        // Logger
        public static void log(string log)
        {
            // Every log line carries the [DorriLin] prefix on Rhino's command line.
            RhinoApp.WriteLine("[DorriLin] " + log);
        }
        internal static void msgBox(string msg)
        {
            // The owner form is TopMost so the message box shows above the Rhino window and is
            // centred on the screen. It is disposed once the box is closed.
            using var parent = new System.Windows.Forms.Form
            {
                TopMost = true,
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen
            };
            System.Windows.Forms.MessageBox.Show(parent, msg, "DorriLin");
        }
    }

    /// <summary>
    /// Fills the shared csConnections.collectedObjectIds for a selected object from the
    /// concentricity tree.
    /// </summary>
    class csObjectCollectorHandler
    {
        /// <summary>
        /// Matches any user-string key that contains the text, so a key such as "Fixation 2"
        /// counts. Missing attributes or user strings give false.
        /// </summary>
        private static bool HasUserStringKey(RhinoObject obj, string keyContains)
        {
            var us = obj?.Attributes?.GetUserStrings();
            if (us == null) return false;

            foreach (var k in us.Keys)
            {
                if (k is string s && !string.IsNullOrEmpty(s) && s.Contains(keyContains))
                    return true;
            }
            return false;
        }

        internal static void UpdateCollectedObjectIds(string nodeIdText, csConcentricity concentricity, Rhino.DocObjects.RhinoObject selectedobject)
        {
            // The shared collection is cleared first, so every early return leaves it empty.
            csConnections.collectedObjectIds.Clear();
            if (selectedobject == null)
                return;

            if (HasUserStringKey(selectedobject, "Fixation"))
                return;

            // The two arrow checks must come before the plain "root" check, because both texts
            // contain "root". A "root -> right" node gathers the left subtree and a "root -> left"
            // node the right subtree, each falling back to the selection alone. Text without
            // "root" leaves the collection empty.
            if (nodeIdText.Contains("root -> right"))
            {
                AddFromNodeOrSelf(concentricity.leftNodeConcentricity, concentricity.Id, selectedobject);
            }
            else if (nodeIdText.Contains("root -> left"))
            {
                AddFromNodeOrSelf(concentricity.rightNodeConcentricity, concentricity.Id, selectedobject);
            }
            else if (nodeIdText.Contains("root"))
            {
                // For the root, the right subtree is kept only if it contains the selection.
                // Otherwise the left subtree is used, and if that is empty too, the selection's
                // group members or the selection itself.
                AddFromNode(concentricity.rightNodeConcentricity, concentricity.Id);
                if (!csConnections.collectedObjectIds.Contains(selectedobject.Id))
                {
                    csConnections.collectedObjectIds.Clear();
                    AddFromNode(concentricity.leftNodeConcentricity, concentricity.Id);
                    if (csConnections.collectedObjectIds.Count == 0)
                        AddFromGroupOrSelf(selectedobject);
                }
            }
        }

        private static void AddFromNodeOrSelf(csConcentricity node, Guid id, RhinoObject selected)
        {
            AddFromNode(node, id);
            if (csConnections.collectedObjectIds.Count == 0)
                csConnections.collectedObjectIds.Add(selected.Id);
        }

        private static void AddFromNode(csConcentricity node, Guid id)
        {
            foreach (var objId in CollectObjects(node, id))
                csConnections.collectedObjectIds.Add(objId);
        }

        private static void AddFromGroupOrSelf(RhinoObject selected)
        {
            // Members of every group the object belongs to are added; an ungrouped object adds
            // only itself.
            var groups = selected.Attributes.GetGroupList();
            if (groups != null && groups.Length > 0)
            {
                foreach (var g in groups)
                {
                    var members = RhinoDoc.ActiveDoc.Groups.GroupMembers(g);
                    foreach (var m in members)
                        csConnections.collectedObjectIds.Add(m.Id);
                }
            }
            else
            {
                csConnections.collectedObjectIds.Add(selected.Id);
            }
        }

        /// <summary>
        /// Walks depth-first over left and right links. Both sets are shared down the recursion and
        /// the same collectedObjectIds is returned, so callers get one merged set. Reaching limitId
        /// stops that branch, and visitedNodes stops cycles: if A's left is B and B's left is A,
        /// the second visit to A returns at once.
        /// </summary>
        internal static HashSet<Guid> CollectObjects(
        csConcentricity node,
        Guid limitId,
        HashSet<Guid> visitedNodes = null,
        HashSet<Guid> collectedObjectIds = null)
        {
            if (visitedNodes == null) visitedNodes = new HashSet<Guid>();
            if (collectedObjectIds == null) collectedObjectIds = new HashSet<Guid>();

            if (node == null || node.Id == limitId || visitedNodes.Contains(node.Id))
                return collectedObjectIds;

            // Mark as visited
            visitedNodes.Add(node.Id);

            // Both objects of the node are added together with their group members.
            foreach (var objGuid in new[] { node.firstObjectGuid, node.secondObjectGuid })
            {
                AddObjectAndGroups(objGuid, collectedObjectIds);
            }

            CollectObjects(node.leftNodeConcentricity, limitId, visitedNodes, collectedObjectIds);
            CollectObjects(node.rightNodeConcentricity, limitId, visitedNodes, collectedObjectIds);

            return collectedObjectIds;
        }

        private static void AddObjectAndGroups(Guid objGuid, HashSet<Guid> collectedObjectIds)
        {
            if (objGuid == Guid.Empty) return;

            var obj = RhinoDoc.ActiveDoc.Objects.FindId(objGuid);
            if (obj == null) return;

            var groups = obj.Attributes.GetGroupList();
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    var members = RhinoDoc.ActiveDoc.Groups.GroupMembers(group);
                    if (members == null) continue;

                    foreach (var member in members)
                        collectedObjectIds.Add(member.Id);
                }
            }

            // The object itself is left out when it has a non-empty "Fixation" user string, but
            // its group members were already added above, whatever their user strings. This checks
            // the exact key, unlike the substring match in HasUserStringKey.
            if (string.IsNullOrEmpty(obj.Attributes.GetUserString("Fixation")))
                collectedObjectIds.Add(objGuid);
        }
    }
}
