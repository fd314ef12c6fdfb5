/*
 * Removes constraint records (fixations and concentricities) along with their traces: user strings
 * on objects in the active Rhino document, tree view nodes, saved positions, and links between
 * records. Removing a fixation gathers object ids from its two nodes and deletes every
 * concentricity that touches those objects, then resets the fixation's slot. Each concentricity
 * deletion first unlinks it from other records, then strips its user string from both objects,
 * resets its list slot, and drops its tree node and saved position. Slots are overwritten with new
 * empty instances, so list lengths do not change.
 */
using Rhino.DocObjects;
using Rhino;
using System;
using DorriLin.Objects;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;



namespace DorriLin.Logic.Handlers
{
    internal class csDeleteHandler
    {
        /// <summary>
        /// Returns silently on a null or empty guid or an unknown object; the attributes are
        /// written back only when the key is present.
        /// </summary>
        internal static void RemoveConcentricityByKey(Guid? guid, string key)
        {
            if (!guid.HasValue || guid.Value == Guid.Empty) return;

            RhinoObject rhinoObject = RhinoDoc.ActiveDoc.Objects.FindId(guid.Value);
            if (rhinoObject == null) return;

            // Edits go to a copy, which ModifyAttributes then commits to the object.
            ObjectAttributes attrs = rhinoObject.Attributes.Duplicate();

            if (attrs.GetUserString(key) != null)
            {
                attrs.DeleteUserString(key);
                RhinoDoc.ActiveDoc.Objects.ModifyAttributes(rhinoObject, attrs, true);
            }
        }

        internal static void RemoveFixationAndRelatedObjects(
            string stringId,
            TreeView tvConstraints)
        {

            // Fixations are matched by their string id; an unknown id changes nothing.
            var fixation = csConnections.Fixations.FirstOrDefault(f => f.id == stringId);
            if (fixation == null) return;

            Guid fixationGuid = fixation.guid;

            var objectGuids = new List<Guid>();

            if (fixation.rightNode != null)
            {
                // The right node is collected with the left node's first object guid as the second
                // argument, and the left node with its own second object guid; empty guids are
                // dropped.
                foreach (var guid in csObjectCollectorHandler.CollectObjects(
                    fixation.rightNode, fixation.leftNode?.firstObjectGuid ?? Guid.Empty))
                {
                    if (guid != Guid.Empty) objectGuids.Add(guid);
                }
            }

            if (fixation.leftNode != null)
            {
                foreach (var guid in csObjectCollectorHandler.CollectObjects(
                    fixation.leftNode, fixation.leftNode?.secondObjectGuid ?? Guid.Empty))
                {
                    if (guid != Guid.Empty) objectGuids.Add(guid);
                }
            }

            DeleteConcentricitiesByObjectIds(objectGuids, tvConstraints);

            
            // The slot is reset only when the id parses as an index below Count. For example, id
            // "3" with five fixations resets slot 3, while a non-numeric id leaves the list as it
            // is even though its concentricities were already deleted.
            if (int.TryParse(stringId, out int index) && index < csConnections.Fixations.Count)
            {
                csConnections.Fixations[index] = new csFixation();
            }
        }

        internal static void DeleteConcentricitiesByObjectIds(
     IEnumerable<Guid> objectIds,
     TreeView tvConstraints)
        {
            // ToList takes a snapshot, since the loop assigns into Concentricities and List<T>
            // throws if it is changed while being enumerated.
            var concentricities = csConnections.Concentricities
                .Where(c => objectIds.Contains(c.firstObjectGuid) ||
                            objectIds.Contains(c.secondObjectGuid))
                .ToList();

            foreach (var conc in concentricities)
            {
                // For id "2" this gives "concentricity 2", which is used as the user-string key,
                // the tree node text and the savedPositions key.
                string concText = "concentricity " + conc.id;

                CleanConcentricityReferences(csConnections.Concentricities, conc);

                DeleteAttributeByGuid(conc.firstObjectGuid, concText, false);
                DeleteAttributeByGuid(conc.secondObjectGuid, concText, false);

                if (int.TryParse(conc.id, out int index))
                {
                    csConnections.Concentricities[index] = new csConcentricity();
                }

                // Only top-level nodes are searched, with surrounding spaces trimmed and case
                // ignored.
                var node = tvConstraints.Nodes
                    .Cast<TreeNode>()
                    .FirstOrDefault(n => n.Text.Trim()
                        .Equals(concText, StringComparison.OrdinalIgnoreCase));
                if (node != null) tvConstraints.Nodes.Remove(node);

                if (csConnections.savedPositions.ContainsKey(concText))
                    csConnections.savedPositions.Remove(concText);
            }
        }

        /// <summary>
        /// When isFixation is true, the fixed key "Fixation" replaces the given key. A user string
        /// with an empty value is treated as absent.
        /// </summary>
        internal static void DeleteAttributeByGuid(Guid? guid, string key, bool isFixation = false)
        {

            if (!guid.HasValue || guid == Guid.Empty)
                return;

            RhinoObject rhinoObject = RhinoDoc.ActiveDoc.Objects.FindId(guid.Value);
            if (rhinoObject == null) return;


            var attrs = rhinoObject.Attributes;
            if (attrs == null || attrs.UserStringCount == 0)
                return;

            string targetKey = isFixation ? "Fixation" : key;

            if (!string.IsNullOrEmpty(rhinoObject.Attributes.GetUserString(targetKey)))
            {
                var newAttrs = rhinoObject.Attributes.Duplicate();
                newAttrs.DeleteUserString(targetKey);

                RhinoDoc.ActiveDoc.Objects.ModifyAttributes(rhinoObject, newAttrs, true);
            }

            // The view is redrawn once the object is found with user strings, even if the key was
            // missing.
            RhinoDoc.ActiveDoc.Views.Redraw();

        }

        /// <summary>
        /// Links are matched by Id, not by reference. Every matching left or right link in all
        /// concentricities and fixations is set to null, and null entries are skipped.
        /// </summary>
        internal static void CleanConcentricityReferences(List<csConcentricity> allConcentricities, csConcentricity deletedConcentricity)
        {
            // 1️. Чистим все концентричности
            foreach (var conc in allConcentricities)
            {
                if (conc == null) continue;

                // Если левый узел совпадает с удаляемой — очищаем
                if (conc.leftNodeConcentricity != null && conc.leftNodeConcentricity.Id == deletedConcentricity.Id)
                {
                    conc.leftNodeConcentricity = null;
                }

                // Если правый узел совпадает с удаляемой — очищаем
                if (conc.rightNodeConcentricity != null && conc.rightNodeConcentricity.Id == deletedConcentricity.Id)
                {
                    conc.rightNodeConcentricity = null;
                }
            }

            // 2️. Чистим все фиксации
            foreach (var fix in csConnections.Fixations)
            {
                if (fix == null) continue;

                if (fix.leftNode != null)
                {
                    if (fix.leftNode != null && fix.leftNode.Id == deletedConcentricity.Id)
                    {
                        fix.leftNode = null;
                    }
                }

                if (fix.rightNode != null && fix.rightNode != null)
                {
                    if (fix.rightNode != null && fix.rightNode.Id == deletedConcentricity.Id)
                    {
                        fix.rightNode = null;
                    }
                }
            }
        }
    }
}
