using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DorriLin.Objects;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static DorriLin.Tests.Harness;

namespace DorriLin.Tests
{
    public class DocumentEventTests
    {
        /// <summary>
        /// The plug-in's side files live here, named after the model plus "_mechSave.dat".
        /// </summary>
        static readonly string SaveFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MyRhinoPlugin");

        [Fact]
        public void SavingANewModelThenOpeningItBringsTheConstraintsBack()
        {
            var (plate, link) = ConstraintTests.FixedPlateAndLink();
            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");
            // A unique model name keeps this test's files apart from others in the shared folder,
            // and lets the cleanup delete only them.
            var name = "Arm" + Guid.NewGuid().ToString("N");
            var path = Path.Combine(Path.GetTempPath(), name + ".3dm");
            try
            {
                Run($"Save {path}");
                // Reset empties the lists, so everything asserted next must come back through
                // Open.
                Reset();
                Run($"Open {path}");

                var fixation = Assert.Single(csConnections.Fixations);
                Assert.Equal(plate, fixation.guid);
                var joint = Assert.Single(csConnections.Concentricities);
                Assert.Same(joint, fixation.leftNode);
                Assert.Equal((link, plate), (joint.firstObjectGuid, joint.secondObjectGuid));
                Assert.Equal("Concentricity 0", Tree.Nodes[0].Nodes[0].Text);

                // A save file cut short cannot be read; it is kept aside before the next save.
                var saved = Path.Combine(SaveFolder, name + "_mechSave.dat");
                var damaged = File.ReadAllBytes(saved).Take(100).ToArray();
                File.WriteAllBytes(saved, damaged);
                // The damaged bytes must reach ".bak" unchanged when the next save runs.
                Run($"Open {path}");
                Run($"Save {path}");
                Assert.Equal(damaged, File.ReadAllBytes(saved + ".bak"));
            }
            finally
            {
                // File.Delete does nothing for an absent file, so the cleanup works however far
                // the test got.
                File.Delete(path);
                File.Delete(Path.Combine(SaveFolder, name + "_mechSave.dat"));
                File.Delete(Path.Combine(SaveFolder, name + "_mechSave.dat.bak"));
            }
        }

        [Fact]
        public void DeletingAJointedPartRemovesItsJointFromTheChainAndThePartner()
        {
            var (plate, link) = ConstraintTests.FixedPlateAndLink();
            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");

            Doc.Objects.Delete(link, true);

            Assert.Null(Assert.Single(csConnections.Concentricities).name);
            Assert.Null(Obj(plate).Attributes.GetUserString("Concentricity 0"));
            Assert.Empty(Tree.Nodes[0].Nodes);

            // With the panel closed, every joint of the deleted part still goes.
            var (_, link1, _) = ConstraintTests.Chain();
            Rhino.UI.Panels.ClosePanel(PanelId);
            // link1 is in both of the chain's joints, so both lose their name.
            Doc.Objects.Delete(link1, true);
            Assert.All(csConnections.Concentricities, c => Assert.Null(c.name));
        }

        [Fact]
        public void APartDeletedAfterADragOrAConstraintClickStillLosesItsJoint()
        {
            foreach (var before in new Action<Guid>[] {
                link => Run($"Drag {link} 0,60,0"),
                link => PanelTests.ClickNode(Tree.Nodes[0].Nodes[1]) })
            {
                // Each round starts from a fresh chain, in which Tree.Nodes[0].Nodes[1] is the
                // node of the link-to-link2 joint.
                var (_, link, link2) = ConstraintTests.Chain();
                before(link);

                Doc.Objects.Delete(link2, true);

                Assert.Null(csConnections.Concentricities[1].name);
                Assert.Null(Obj(link).Attributes.GetUserString("Concentricity 1"));
                Assert.DoesNotContain(Tree.Nodes[0].Nodes.Cast<TreeNode>(), n => n.Text == "Concentricity 1");
            }
        }

        [Fact]
        public void ADraggedFixedPartIsPutBack()
        {
            var (plate, link) = ConstraintTests.FixedPlateAndLink();
            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");

            Run($"Drag {plate} 0,40,0");

            var fixedPart = Obj(csConnections.Fixations[0].guid);
            // The plate is back at its centre, and a count of 2 shows that no copy of it is left.
            Near(new Point3d(20, 20, 5), fixedPart.Geometry.GetBoundingBox(true).Center);
            Assert.Equal("0", fixedPart.Attributes.GetUserString("Fixation"));
            Assert.Equal(2, Doc.Objects.Count());
        }

        [Fact]
        public void AClickOnEmptySpaceClearsTheHighlightAndAClickOnAPartKeepsIt()
        {
            Reset();
            var part = Add(Bar(0, 0, 10, 10));
            Doc.Views.Redraw();
            var before = Doc.Views.LastFrame;
            Run($"Click {part}");
            // A click on a part must not redraw, so the last frame is still the same object.
            Assert.Same(before, Doc.Views.LastFrame);
            Assert.Equal(part, Assert.Single(Doc.Objects.GetSelectedObjects(false, false)).Id);

            // A miss while the part is selected.
            Run("Click");
            Assert.NotSame(before, Doc.Views.LastFrame);
            Assert.Empty(Doc.Objects.GetSelectedObjects(false, false));
        }

        [Fact]
        public void EachFlagSwallowsOneDeleteOnly()
        {
            var (plate, link) = ConstraintTests.FixedPlateAndLink();
            Run($"nmConcentricity {Hole(link, 110, 10)} {Hole(plate, 20, 20)}");
            var spare = Add(Bar(0, 100, 10, 110));

            csFlags.undoFlag = true;    // as an Undo's start sets it
            // This delete uses up the flag, so the link's delete below is handled in full.
            Doc.Objects.Delete(spare, true);
            Doc.Objects.Delete(link, true);

            Assert.Null(Obj(plate).Attributes.GetUserString("Concentricity 0"));
        }
    }
}
