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
        static (Guid plate, Guid link) Jointed()
        {
            var (plate, link) = ConstraintTests.FixedPlateAndLink();
            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");
            return (plate, link);
        }

        internal static void ClickNode(TreeNode node) =>
            typeof(TreeView).GetMethod("OnNodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(node.TreeView, new object[] { new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 1, 0, 0) });

        static string YesThenOk(Form form) => form.Controls.OfType<Button>().Any(b => b.Text == "Yes") ? "Yes" : "OK";

        [Fact]
        public void J10_ClickedFixationGetsPositionsSavedLoadedAndRenamed()
        {
            var (plate, link) = Jointed();
            var positions = Part<TreeView>("tvPosition");

            ClickNode(Tree.Nodes[0]);
            Part<Button>("btnSavePosition").PerformClick();
            Assert.Equal("Position 1", positions.Nodes.Cast<TreeNode>().Single().Text);
            Assert.Equal(2, Doc.Objects.Count());

            var saved = Center(link);
            Run($"Drag {link} 0,60,0");
            positions.SelectedNode = positions.Nodes[0];
            Part<Button>("btnLoad").PerformClick();
            Near(saved, Center(link));
            Assert.Equal("0", Obj(link).Attributes.GetUserString("Concentricity 0"));
            Assert.Equal("Concentricity 0", csConnections.Concentricities[0].name);
            Assert.Contains(Tree.Nodes[0].Nodes.Cast<TreeNode>(), n => n.Text == "Concentricity 0");

            typeof(ucMain).GetMethod("tvPosition_AfterLabelEdit", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Harness.Panel, new object[] { positions, new NodeLabelEditEventArgs(positions.Nodes[0], " Open ") });
            Assert.Equal(new[] { "Open" }, csConnections.savedPositions["Fixation 0"].Keys);
        }

        [Fact]
        public void DeletingAFixationFromTheTreeFreesItsPart()
        {
            var (plate, link) = Jointed();
            Tree.SelectedNode = Tree.Nodes[0];

            var shown = AnswerDialogs(Part<ToolStripMenuItem>("deleteToolStripMenuItem").PerformClick, YesThenOk);

            Assert.Equal(2, shown.Count);
            Assert.Empty(Tree.Nodes);
            Assert.Null(Obj(plate).Attributes.GetUserString("Fixation"));
            Assert.Null(Obj(link).Attributes.GetUserString("Concentricity 0"));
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
            Assert.DoesNotContain(Obj(link).Attributes.GetUserStrings().AllKeys, k => k.Contains("Concentricity") || k.Contains("NMmechanismaId"));
            Assert.Null(Obj(plate).Attributes.GetUserString("Fixation"));
        }
    }
}
