/*
 * Hosts the plugin panel that lists fixations with their linked concentricity, coincidence and
 * tangency constraints, and the saved positions of the selected fixation. Other code calls
 * AddToView to rebuild the constraint tree from the lists in csConnections. Clicking a fixation
 * node highlights its geometry in the active Rhino document and records its node text as
 * selectedFixationKey. That key selects the position set used by the save, load and rename
 * handlers. Reset and Delete clear constraint data from both object user strings and
 * csConnections, then update the trees directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using DorriLin.Logic.Conduit;
using DorriLin.Logic.Handlers;
using DorriLin.Objects;
using DorriLin.Properties;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace DorriLin
{
    [Guid("275544AC-7F2D-4A0C-85EE-FA4AEF2B70A4")]
    public partial class ucMain : UserControl
    {
        /// <summary>
        /// Filled from csConnections when the panel is built; AddToView reads all three lists again
        /// on every call before building nodes from them.
        /// </summary>
        public List<csFixation> fixationList = csConnections.Fixations;
        public List<csConcentricity> concentricitiesList = csConnections.Concentricities;
        public List<csCoincidence> coincidenceList = csConnections.Coincidences;

        /// <summary>
        /// Null until a fixation node is clicked; then it holds that node's full text, such as
        /// "Fixation 3", which is the key into csConnections.savedPositions for saving, loading and
        /// renaming positions.
        /// </summary>
        private string selectedFixationKey = null;

        public ucMain()
        {
            InitializeComponent();
            // All three group boxes share one custom painter, which replaces the default frame
            // with a coloured border and a larger bold title.
            groupBox1.Paint += PaintBorderGroupBox;
            groupBox2.Paint += PaintBorderGroupBox;
            groupBox3.Paint += PaintBorderGroupBox;
            // Wired here rather than in InitializeComponent; this handler does the highlighting
            // and sets the position list.
            tvConstraints.NodeMouseClick += tv_NodeMouseClick;
            lblVersion.ForeColor = Color.FromArgb(152, 77, 158);
            lblTutorial.ForeColor = Color.FromArgb(152, 77, 158);
        }
        /// <summary>
        /// Read from the Guid attribute on the class, so the value stays the same across sessions.
        /// </summary>
        public static Guid PanelId => typeof(ucMain).GUID;
        private void PaintBorderGroupBox(object sender, PaintEventArgs p)
        {
            GroupBox groupBox = (GroupBox)sender;

            Color borderColor = System.Drawing.Color.FromArgb(152, 77, 158);
            Font titleFont = new Font(groupBox.Font.FontFamily, groupBox.Font.Size + 2, FontStyle.Bold);

            // Clearing first removes the default GroupBox frame and title, so only the lines below
            // remain.
            p.Graphics.Clear(SystemColors.Control);

            SizeF titleSize = p.Graphics.MeasureString(groupBox.Text, titleFont);
            using (Pen pen = new Pen(borderColor))
            using (Brush textBrush = new SolidBrush(borderColor))
            {
                // The top edge is drawn at half the title height and leaves a gap for the title;
                // with a title 60 px wide and 18 px high, the line runs at y = 9 from x = 1 to 5,
                // then from 65 to the right edge.
                int textLeft = 5;
                int textWidth = (int)titleSize.Width;

                // Sol çizgi
                p.Graphics.DrawLine(pen, 1, (int)(titleSize.Height / 2), 1, groupBox.Height - 2);

                // Sağ çizgi
                p.Graphics.DrawLine(pen, groupBox.Width - 2, (int)(titleSize.Height / 2),
                                     groupBox.Width - 2, groupBox.Height - 2);

                // Alt çizgi
                p.Graphics.DrawLine(pen, 1, groupBox.Height - 2,
                                     groupBox.Width - 2, groupBox.Height - 2);

                // Üst çizgi (başlık etrafı boşluklu)
                p.Graphics.DrawLine(pen, 1, (int)(titleSize.Height / 2), textLeft,
                                     (int)(titleSize.Height / 2));
                p.Graphics.DrawLine(pen, textLeft + textWidth, (int)(titleSize.Height / 2),
                                     groupBox.Width - 2, (int)(titleSize.Height / 2));
                p.Graphics.DrawString(groupBox.Text, titleFont, textBrush, textLeft, 0);
            }
            // Disposed by hand because it is created outside the using block.
            titleFont.Dispose();
        }
        /// <summary>
        /// Clears the list first, so a fixation with no saved positions shows an empty list rather
        /// than the previous one.
        /// </summary>
        private void LoadFixationPositionsIntoTreeView(string fixationKey)
        {
            tvPosition.Nodes.Clear();
            if (csConnections.savedPositions.TryGetValue(fixationKey, out var positions))
            {
                // Ordinal sort compares characters, so "Position 10" is listed before "Position
                // 2".
                foreach (var posKey in positions.Keys.OrderBy(p => p, StringComparer.Ordinal))
                {
                    TreeNode node = new TreeNode(posKey);
                    tvPosition.Nodes.Add(node);
                }
            }
        }

        /// <summary>
        /// Highlights the geometry behind a clicked Fixation or Concentricity node by adding a
        /// yellow temporary copy, selecting it, redrawing and deleting it again. Other node types
        /// return early.
        /// </summary>
        private void tv_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // The delete handler is detached, and deleteFlag set, while the temporary copy is
            // deleted, so that deletion is not handled as the user removing a constrained object;
            // the finally block re-attaches it on every exit path.
            RhinoDoc.DeleteRhinoObject -= csEventHandler.DeleteRhinoObject;
            try
            {
                string fullText = e.Node.Text;
                // Splits the text into a non-digit prefix and trailing digits; "Fixation 3" gives
                // type "Fixation" and index 3, and text without trailing digits returns here.
                var match = Regex.Match(fullText, @"(\D+)\s*(\d+)$");
                if (!match.Success)
                    return;
                csFlags.deleteFlag = true;
                string type = match.Groups[1].Value.Trim();
                // The trailing number is used as a position in the list, not matched against an
                // id, so it picks the right item only while list order matches those numbers.
                int index = int.Parse(match.Groups[2].Value);
                Guid guid;
                int? faceIndex = null;

                if (type.Equals("Concentricity", StringComparison.OrdinalIgnoreCase))
                {
                    var concentricity = csConnections.Concentricities[index];
                    if (concentricity == null) return;
                    guid = concentricity.secondObjectGuid;
                    // Only a concentricity supplies a face index; for a fixation it stays null and
                    // the whole object is copied.
                    faceIndex = concentricity.FaceIndex;
                }
                else if (type.Equals("Fixation", StringComparison.OrdinalIgnoreCase))
                {
                    var fixation = csConnections.Fixations[index];
                    if (fixation == null) return;
                    guid = fixation.guid;
                }
                else
                    return;

                RhinoObject targetObj = RhinoDoc.ActiveDoc.Objects.Find(guid);
                if (targetObj == null) return;
                RhinoDoc.ActiveDoc.Objects.UnselectAll();
                var yellow = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.Yellow };
                if (targetObj.Geometry is Brep brep)
                {
                    var targetBrep = brep;
                    // A valid face index highlights only that face of the second object; a missing
                    // or out-of-range index falls back to the whole Brep.
                    if (faceIndex.HasValue && faceIndex.Value >= 0 && faceIndex.Value < brep.Faces.Count)
                    {
                        var face = brep.Faces[faceIndex.Value];
                        targetBrep = face.DuplicateFace(false);
                    }

                    var tempId = RhinoDoc.ActiveDoc.Objects.AddBrep(targetBrep, yellow);
                    RhinoDoc.ActiveDoc.Objects.Select(tempId, true);
                    RhinoDoc.ActiveDoc.Views.Redraw();
                    // The copy lives only for the redraw; it is deleted quietly right after, so
                    // the document keeps no extra object.
                    RhinoDoc.ActiveDoc.Objects.Delete(tempId, true);
                }
                else if (targetObj.Geometry is Curve curve)
                {
                    var tempId = RhinoDoc.ActiveDoc.Objects.AddCurve(curve, yellow);
                    RhinoDoc.ActiveDoc.Objects.Select(tempId, true);
                    RhinoDoc.ActiveDoc.Views.Redraw();
                    RhinoDoc.ActiveDoc.Objects.Delete(tempId, true);
                }
                // Only fixation clicks change the position context; a concentricity click leaves
                // selectedFixationKey and the position list as they were.
                if (type.Equals("Fixation", StringComparison.OrdinalIgnoreCase))
                {
                    selectedFixationKey = fullText;
                    LoadFixationPositionsIntoTreeView(selectedFixationKey);
                }
            }
            finally
            {
                csFlags.deleteFlag = false;
                RhinoDoc.DeleteRhinoObject += csEventHandler.DeleteRhinoObject;
            }
        }

        /// <summary>
        /// Rebuilds the constraint tree from scratch on each call; the image list and font are
        /// recreated every time, and the previous image list is disposed. Fixations with blank names, and children with blank names, are
        /// left out of the tree.
        /// </summary>
        public void AddToView()
        {
            // Read again so nodes reflect whatever csConnections holds at the time of the call.
            fixationList = csConnections.Fixations;
            concentricitiesList = csConnections.Concentricities;
            coincidenceList = csConnections.Coincidences;
            var tangencyList = csConnections.Tangencies;

            var imageList = new System.Windows.Forms.ImageList();
            imageList.ImageSize = new System.Drawing.Size(18, 18);
            tvConstraints.Font = new System.Drawing.Font("Tahoma", 10);
            // Three icons are decoded from byte resources through a MemoryStream; the tangency
            // icon is already an image resource and is added directly.
            imageList.Images.Add("fixation",
                      System.Drawing.Image.FromStream(
                          new MemoryStream(Resources.Fixation))
                    );
            imageList.Images.Add("concentricity",
                      System.Drawing.Image.FromStream(
                          new MemoryStream(global::DorriLin.Properties.Resources.Concentric))
                    );
            imageList.Images.Add("coincidence",
                      System.Drawing.Image.FromStream(
                          new MemoryStream(global::DorriLin.Properties.Resources.Align))
                    );
            imageList.Images.Add("tangency",
                      Resources.tangent_icon_2);

            // The previous image list is released once the new one is in place.
            var previousImages = tvConstraints.ImageList;
            tvConstraints.ImageList = imageList;
            previousImages?.Dispose();
            tvConstraints.Nodes.Clear();
            foreach (var fixation in fixationList)
            {
                if (string.IsNullOrWhiteSpace(fixation.name))
                    continue;
                // Fixation labels are name plus id, the same text that tv_NodeMouseClick parses
                // and that keys savedPositions.
                var treeNode = new TreeNode(fixation.name + " " + fixation.id)
                { ImageKey = "fixation", SelectedImageKey = "fixation" };

                // Children are matched by comparing the constraint's fixationId, turned into a
                // string, to the fixation's string id; constraints whose fixationId matches no
                // listed fixation appear nowhere in the tree.
                var linkedConcentricities = concentricitiesList.Where(c => c.fixationId.ToString() == fixation.id).ToList();
                foreach (var concentricity in linkedConcentricities)
                {
                    if (string.IsNullOrWhiteSpace(concentricity.name))
                        continue;
                    var childNode = new TreeNode(concentricity.name)
                    { ImageKey = "concentricity", SelectedImageKey = "concentricity" };
                    treeNode.Nodes.Add(childNode);
                }
                var linkedCoincidences = coincidenceList.Where(c => c.fixationId.ToString() == fixation.id).ToList();
                foreach (var coincidence in linkedCoincidences)
                {
                    if (string.IsNullOrWhiteSpace(coincidence.name))
                        continue;
                    var childNode = new TreeNode(coincidence.name)
                    { ImageKey = "coincidence", SelectedImageKey = "coincidence" };
                    treeNode.Nodes.Add(childNode);
                }
                var linkedTangencies = tangencyList.Where(t => t.fixationId.ToString() == fixation.id).ToList();
                foreach (var tangency in linkedTangencies)
                {
                    if (string.IsNullOrWhiteSpace(tangency.name))
                        continue;
                    // Tangency labels add the id, while concentricity and coincidence labels use
                    // the name only.
                    var childNode = new TreeNode(tangency.name + " " + tangency.id.ToString())
                    { ImageKey = "tangency", SelectedImageKey = "tangency" };
                    treeNode.Nodes.Add(childNode);
                }
                tvConstraints.Nodes.Add(treeNode);

                // Each fixation is expanded so its constraints are visible without clicking.
                treeNode.Expand();
            }
        }

        /// <summary>
        /// Saves the current state under the next free "Position N" name for the selected fixation
        /// and refreshes the list.
        /// </summary>
        private void btnSavePosition_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(selectedFixationKey))
            {
                MessageBox.Show("Please select a fixation from the list first.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The new number is one past the highest existing "Position N"; with keys "Position
            // 1", "Position 4" and "Home" it is 5, gaps are not reused, and with no saved
            // positions it is 1.
            int suffix = 1;
            if (csConnections.savedPositions.TryGetValue(selectedFixationKey, out var fixationPositions))
            {
                foreach (var key in fixationPositions.Keys)
                {
                    if (key.StartsWith("Position "))
                    {
                        var suffixPart = key.Substring("Position ".Length);
                        // Renamed positions whose suffix is not a whole number are ignored when
                        // choosing the number.
                        if (int.TryParse(suffixPart, out int number))
                        {
                            if (number >= suffix)
                                suffix = number + 1;
                        }
                    }
                }
            }

            string positionName = $"Position {suffix}";
            DorriLin.Logic.Handlers.csSaveHandler.SaveCurrentPosition(selectedFixationKey, positionName);
            LoadFixationPositionsIntoTreeView(selectedFixationKey);
        }

        private void btnLoad_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(selectedFixationKey))
            {
                MessageBox.Show("Please select a fixation from the list first.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Loading needs both a fixation and a position node; the node text is the position key
            // passed to LoadPosition.
            if (tvPosition.SelectedNode == null)
            {
                MessageBox.Show("Please select a position from the list to load.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string positionName = tvPosition.SelectedNode.Text;
            DorriLin.Logic.Handlers.csSaveHandler.LoadPosition(selectedFixationKey, positionName);
        }

        private void tvPosition_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                var clickedNode = tvPosition.GetNodeAt(e.X, e.Y);
                if (clickedNode != null)
                {
                    // The node under the cursor is selected before the menu opens, so Rename works
                    // on the node that was right-clicked.
                    tvPosition.SelectedNode = clickedNode;
                    cmsTreeView.Show(tvPosition, e.Location);
                }
            }
        }

        private void tsmiRename_Click(object sender, EventArgs e)
        {
            if (tvPosition.SelectedNode != null)
            {
                // Label editing is switched on only here, so nodes cannot be renamed by clicking
                // the label; tvPosition_AfterLabelEdit handles the result.
                tvPosition.LabelEdit = true;
                tvPosition.SelectedNode.BeginEdit();
            }
        }

        private void tvPosition_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            // A null label means the edit ended without a new text, so nothing changes.
            if (e.Label == null)
                return;

            string oldName = e.Node.Text;
            string newName = e.Label.Trim();
            if (string.IsNullOrEmpty(newName))
            {
                MessageBox.Show("Position name cannot be empty.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.CancelEdit = true;
                return;
            }
            // Only root nodes are compared, which is all the position list holds; the node under
            // edit is excluded so keeping the same name is allowed.
            if (tvPosition.Nodes.Cast<TreeNode>().Any(n => n != e.Node && n.Text == newName))
            {
                MessageBox.Show("A position with this name already exists.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.CancelEdit = true;
                return;
            }
            // The saved data moves from the old key to the trimmed new key; if the old name is not
            // stored, only the tree label changes.
            if (csConnections.savedPositions.TryGetValue(selectedFixationKey, out var savedPositions))
            {
                if (savedPositions.ContainsKey(oldName))
                {
                    var positionData = savedPositions[oldName];
                    savedPositions.Remove(oldName);
                    savedPositions[newName] = positionData;
                }
            }
        }

        /// <summary>
        /// Loads the double-clicked position just like the Load button, but without the check for a
        /// selected fixation.
        /// </summary>
        private void tvPosition_DoubleClick(object sender, EventArgs e)
        {
            if (tvPosition.SelectedNode == null)
                return;
            string positionName = tvPosition.SelectedNode.Text;
            DorriLin.Logic.Handlers.csSaveHandler.LoadPosition(selectedFixationKey, positionName);
        }

        /// <summary>
        /// Lets other code empty the position list without reaching into the control.
        /// </summary>
        public void TvPositionNodesClear()
        {
            tvPosition.Nodes.Clear();
        }

        /// <summary>
        /// Leaving the position list clears it, except toward the Load button, which needs the
        /// selected position; it is filled again only when a fixation is clicked or a position is
        /// saved.
        /// </summary>
        private void tvPosition_Leave(object sender, EventArgs e)
        {
            if (ActiveControl != btnLoad)
                tvPosition.Nodes.Clear();
        }

        /// <summary>
        /// After confirmation, removes constraint data from every document object and resets all
        /// lists and counters in csConnections.
        /// </summary>
        private void btnReset_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to reset all constraints? This action cannot be undone.", "Reset Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // Matching is by substring and case-sensitive, so a user string key such as
            // "ConnectedFirst_2" or "Tangency1" is removed too.
            string[] keywords = { "Fixation", "Concentricity", "Coincidence", "ConnectedFirst", "NMmechanismaId", "piston", "Tangency" };

            foreach (var obj in RhinoDoc.ActiveDoc.Objects.GetObjectList(ObjectType.AnyObject))
            {
                if (obj == null) continue;

                bool modified = false;
                var keys = obj.Attributes.GetUserStrings().Keys;

                foreach (string key in keys.Cast<string>())
                {
                    if (keywords.Any(k => key.Contains(k)))
                    {
                        obj.Attributes.DeleteUserString(key);
                        modified = true;
                    }
                }

                // Attributes are written back only for objects that lost a key, so untouched
                // objects are not modified.
                if (modified)
                    RhinoDoc.ActiveDoc.Objects.ModifyAttributes(obj, obj.Attributes, true);
            }
            // Saved positions, constraint lists and numbering counters are all reset, so numbering
            // starts again from zero.
            csConnections.savedPositions.Clear();
            csConnections.Coincidences.Clear();
            csConnections.Concentricities.Clear();
            csConnections.Fixations.Clear();
            csConnections.Tangencies.Clear();
            csConnections.FixationsNumber = 0;
            csConnections.ConcentricitiesNumber = 0;
            csConnections.CoincidenceNumber = 0;
            csConnections.TangencyNumber = 0;
            csConnections.MechanismId = 0;
            tvPosition.Nodes.Clear();
            tvConstraints.Nodes.Clear();
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        private void pictureBox2_Click(object sender, EventArgs e)
        {
            try
            {
                // UseShellExecute hands the address to the system's default handler; any exception
                // is caught and ignored, so a failure leaves the click with no effect.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://vendor.example/product/mechs",
                    UseShellExecute = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Deletes the selected constraint after confirmation: first its entry in csConnections,
        /// then any saved positions keyed by its text, then the related user strings, and finally
        /// the tree node.
        /// </summary>
        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var selectedNode = tvConstraints.SelectedNode;
            if (selectedNode == null)
            {
                MessageBox.Show("Please select an item to delete.", "No Selection",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            DialogResult result = MessageBox.Show(
                "Are you sure you want to delete the selected item?",
                "Confirm Deletion",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
                return;
            string nodeText = selectedNode.Text.Trim();

            // The label must be exactly two space-separated parts, type and id, as in "Fixation
            // 3"; labels with extra spaces or no id return without deleting.
            string[] split = nodeText.Split(' ');
            if (split.Length != 2)
                return;

            string type = split[0].ToLower();
            string id = split[1];

            Guid? firstObjId = null;
            Guid? secondObjId = null;


            // Types not listed here, such as tangency, change no constraint data; they only lose
            // saved positions under the label and the tree node.
            switch (type)
            {
                case "concentricity":
                    var conIndex = csConnections.Concentricities.FindIndex(c => c.id == id);

                    if (conIndex != -1)
                    {
                        MechanismBrepConduit.UpdateRotationCenters(csConnections.Concentricities);
                        var deleted = csConnections.Concentricities[conIndex];

                        csDeleteHandler.CleanConcentricityReferences(
                            csConnections.Concentricities, deleted);

                        firstObjId = deleted.firstObjectGuid;
                        secondObjId = deleted.secondObjectGuid;

                        // The slot is overwritten instead of removed, so later concentricities
                        // keep their list positions, which tv_NodeMouseClick uses as indexes;
                        // fixationId -1 keeps AddToView from listing the slot under a fixation.
                        csConnections.Concentricities[conIndex] = new csConcentricity();
                        csConnections.Concentricities[conIndex].fixationId = -1;
                    }
                    break;

                case "fixation":
                    // Null when no fixation has this id; the guid is taken before
                    // RemoveFixationAndRelatedObjects is called.
                    firstObjId = csConnections.Fixations.FirstOrDefault(f => f.id == id)?.guid;
                    csDeleteHandler.RemoveFixationAndRelatedObjects(id, tvConstraints);
                    break;

                case "coincidence":
                    var coinc = csConnections.Coincidences.FirstOrDefault(c => c.id == id);
                    if (coinc != null)
                    {
                        // Unlike concentricities, coincidences are removed outright, which shifts
                        // the positions of later entries.
                        csConnections.Coincidences.Remove(coinc);
                    }
                    break;
            }
            // Only fixation labels are used as savedPositions keys by this control, so this
            // removes the positions of a deleted fixation.
            if (csConnections.savedPositions.ContainsKey(nodeText))
            {
                csConnections.savedPositions.Remove(nodeText);
            }
            switch (type)
            {
                // Concentricity cleanup runs on both linked objects and passes the node text and
                // false; fixation cleanup passes an empty key and true instead.
                case "concentricity":
                    csDeleteHandler.DeleteAttributeByGuid(firstObjId, nodeText, false);
                    csDeleteHandler.DeleteAttributeByGuid(secondObjId, nodeText, false);
                    break;

                case "fixation":
                    // For a fixation, firstObjId is the fixed part, which loses its "Fixation"
                    // marker; secondObjId stays null.
                    csDeleteHandler.DeleteAttributeByGuid(firstObjId, "", true);
                    csDeleteHandler.DeleteAttributeByGuid(secondObjId, "", true);
                    break;
            }
            // Only the one node is removed; the tree is not rebuilt, so other nodes keep their
            // labels until AddToView runs again.
            tvConstraints.Nodes.Remove(selectedNode);
            MessageBox.Show("The selected item and its associated data have been deleted.", "Deleted",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Right-clicking selects the node under the cursor and opens the Delete menu for it.
        /// </summary>
        private void tvConstraints_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                var node = tvConstraints.GetNodeAt(e.X, e.Y);
                if (node == null)
                    return;
                tvConstraints.SelectedNode = node;
                string nodeText = node.Text.ToLower();

                // Concentricity nodes, matched case-insensitively by their label prefix, get no
                // menu, so they cannot be deleted from here.
                if (nodeText.StartsWith("concentricity"))
                    return;
                cmsTvConstraint.Show(tvConstraints, e.Location);
            }
        }
    }
}
