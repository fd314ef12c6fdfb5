/*
 * Tests the constraints panel: saving, loading and renaming positions for a clicked fixation,
 * deleting a fixation from the tree's menu, and the Reset button. Each test builds a fixed plate
 * and a link joined by a concentricity, drives panel controls found by field name through
 * Harness.Part, and answers the windows they open with AnswerDialogs.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static DorriLin.Tests.Harness;

namespace DorriLin.Tests
{
    public class PanelTests
    {
        /// <summary>
        /// Joins the link's hole at (110, 10) to the plate's hole at (20, 20), so the tree's first
        /// node is the plate's fixation with this joint under it.
        /// </summary>
        static (Guid plate, Guid link) Jointed()
        {
            var (plate, link) = ConstraintTests.FixedPlateAndLink();
            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");
            return (plate, link);
        }

        /// <summary>
        /// OnNodeMouseClick is protected, so it is invoked through reflection to raise
        /// NodeMouseClick the way a real left click does; setting SelectedNode alone does not raise
        /// that event.
        /// </summary>
        internal static void ClickNode(TreeNode node) =>
            typeof(TreeView).GetMethod("OnNodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(node.TreeView, new object[] { new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 1, 0, 0) });

        /// <summary>
        /// Confirms with Yes wherever a window offers it and closes any other window with OK.
        /// </summary>
        static string YesThenOk(Form form) => form.Controls.OfType<Button>().Any(b => b.Text == "Yes") ? "Yes" : "OK";

        [Fact]
        public void ClickedFixationGetsPositionsSavedLoadedAndRenamed()
        {
            var (plate, link) = Jointed();
            // A second mechanism far from the first: plate2 has a hole at (20, 320) and link2 has
            // holes at (110, 310) and (150, 310). Once it is fixed and jointed it becomes tree
            // node 1, the node that is clicked before saving.
            var plate2 = Add(Bar(0, 300, 40, 340, 20, 320));
            var link2 = Add(Bar(100, 300, 160, 320, 110, 310, 150, 310));
            Run($"nmFixation {plate2}");
            Run($"nmConcentricity {Hole(link2, 110, 310)} {Hole(plate2, 20, 320)}");
            var positions = Part<TreeView>("tvPosition");

            // The other mechanism's drag before the save leaves its parts out of the snapshot.
            Run($"Drag {link} 0,60,0");
            ClickNode(Tree.Nodes[1]);
            // The saved position is listed as "Position 1", and the count of four objects shows
            // that saving adds no copies to the document.
            Part<Button>("btnSavePosition").PerformClick();
            Assert.Equal("Position 1", positions.Nodes.Cast<TreeNode>().Single().Text);
            Assert.Equal(4, Doc.Objects.Count());

            // link2's centre at save time is kept. Both links then move: link after the save, and
            // link2 after that.
            var saved = Center(link2);
            Run($"Drag {link} 0,-40,0");
            var moved = Center(link);
            Run($"Drag {link2} 0,60,0");
            // Picked in the list, then the Load button clicked, which takes the focus from the list.
            positions.Focus();
            positions.SelectedNode = positions.Nodes[0];
            Part<Button>("btnLoad").Focus();
            // Load opens no window. link2 returns to its saved centre, while link, outside this
            // snapshot, stays where it was last dragged. The joint's user string, name and tree
            // node read "Concentricity 1" afterwards.
            Assert.Empty(AnswerDialogs(Part<Button>("btnLoad").PerformClick, f => "OK"));
            Near(saved, Center(link2));
            Near(moved, Center(link));
            Assert.Equal("1", Obj(link2).Attributes.GetUserString("Concentricity 1"));
            Assert.Equal("Concentricity 1", csConnections.Concentricities[1].name);
            Assert.Contains(Tree.Nodes[1].Nodes.Cast<TreeNode>(), n => n.Text == "Concentricity 1");

            // The label handler is invoked directly with text padded by spaces; the stored key
            // becomes the trimmed "Open" and replaces "Position 1".
            typeof(ucMain).GetMethod("tvPosition_AfterLabelEdit", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Harness.Panel, new object[] { positions, new NodeLabelEditEventArgs(positions.Nodes[0], " Open ") });
            Assert.Equal(new[] { "Open" }, csConnections.savedPositions["Fixation 1"].Keys);

            // A fixation with no joint yet saves a position with no parts.
            Run($"nmFixation {Add(Bar(0, 600, 40, 640, 20, 620))}");
            // Node 2 is the third fixation; saving it yields an empty part list under "Position
            // 1".
            ClickNode(Tree.Nodes[2]);
            Part<Button>("btnSavePosition").PerformClick();
            Assert.Empty(csConnections.savedPositions["Fixation 2"]["Position 1"]);
        }

        [Fact]
        public void DeletingAFixationFromTheTreeFreesItsPart()
        {
            var (plate, link) = Jointed();
            Tree.SelectedNode = Tree.Nodes[0];

            var shown = AnswerDialogs(Part<ToolStripMenuItem>("deleteToolStripMenuItem").PerformClick, YesThenOk);

            // Two windows are answered, and afterwards the tree is empty and both parts have lost
            // their constraint user strings.
            Assert.Equal(2, shown.Count);
            Assert.Empty(Tree.Nodes);
            Assert.Null(Obj(plate).Attributes.GetUserString("Fixation"));
            Assert.Null(Obj(link).Attributes.GetUserString("Concentricity 0"));
            // nmFixation on the same plate succeeds again, so no Fixation mark is left on it.
            Assert.Contains("Fixation Created", Run($"nmFixation {plate}"));
        }

        [Fact]
        public void ResetRemovesEveryConstraintAndItsUserStrings()
        {
            var (plate, link) = Jointed();

            AnswerDialogs(Part<Button>("btnReset").PerformClick, f => "Yes");

            Assert.Empty(csConnections.Fixations);
            Assert.Empty(csConnections.Concentricities);
            Assert.Empty(Tree.Nodes);
            // Reset removes every key naming a concentricity or NMmechanismaId from the link, as
            // well as the plate's Fixation string.
            Assert.DoesNotContain(Obj(link).Attributes.GetUserStrings().AllKeys, k => k.Contains("Concentricity") || k.Contains("NMmechanismaId"));
            Assert.Null(Obj(plate).Attributes.GetUserString("Fixation"));
        }
    }
}
