/*
 * Builds a four-level chain of machine node view models, root, X axis, head and tool, with one
 * RedrawRequiredBroadcaster on the root. Display attributes set on a node must spread to its
 * subtree, announcing only real changes and requesting one redraw per setting. Collision pair view
 * models must save as collcheck elements and write their groups back into CollisionPair models.
 * Each collision check of a MachineTree must turn into a pair whose edits reach both the model and
 * the saved file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using MeldeRix;
using MeldeRix.Graphics;
using MeldeRix.Streaming.Model.MachineTree;
using UBVS.ViewModels;
using Xunit;

namespace UBVS.Tests.ViewModels
{
    /// <summary>Machine node view models built as MachineViewModel builds them: root, X axis, head, tool.</summary>
    [Collection(nameof(Model.PlaybackStream))]
    public class MachineTreeViewModelTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so the tree and the redraw count start
        /// fresh each time.
        /// </summary>
        private readonly RedrawRequiredBroadcaster broadcaster = new RedrawRequiredBroadcaster();
        private readonly MachineNodeViewModel root, axis;
        private readonly HeadNodeViewModel head;
        private readonly ToolNodeViewModel tool;
        private int redraws;

        public MachineTreeViewModelTests()
        {
            broadcaster.RedrawRequired += (s, e) => redraws++;
            // Only the root receives the broadcaster, yet changes made on the axis are counted, so
            // children reach it through their parents.
            root = new MachineNodeViewModel(new RootNode("root"), null, broadcaster);
            axis = Add(root, new MachineNodeViewModel(new AxisNode("X"), root));
            head = Add(axis, new HeadNodeViewModel(new HeadNode("head"), axis));
            tool = Add(head, new ToolNodeViewModel(new ToolNode("tool"), head));
        }

        /// <summary>
        /// Returning the child as T lets the constructor keep the concrete view-model types in the
        /// typed fields.
        /// </summary>
        private static T Add<T>(MachineNodeViewModel parent, T child) where T : MachineNodeViewModel
        {
            parent.Children.Add(child);
            return child;
        }

        /// <summary>
        /// Depth order, root first, matching the order of the expected arrays.
        /// </summary>
        private IMachineNodeViewModel[] Nodes => new IMachineNodeViewModel[] { root, axis, head, tool };

        [Fact]
        public void VisibilityAndOpacitySetOnANodeReachItsSubtreeWithOneRedraw()
        {
            var announced = new List<object>();
            foreach (var node in Nodes)
                node.DisplayAttributesChanged += (s, e) => announced.Add(s);
            // Hiding the tool first, then clearing the list, sets up the case where a subtree
            // change meets an already hidden node.
            tool.Visibility = ComponentVisibility.Hidden;
            announced.Clear();

            axis.Visibility = ComponentVisibility.Hidden;
            axis.Opacity = 0.8f;

            // The root, above the axis, keeps ShownWithMesh; the setting spreads downwards only.
            Assert.Equal(new[] { ComponentVisibility.ShownWithMesh, ComponentVisibility.Hidden, ComponentVisibility.Hidden, ComponentVisibility.Hidden }, Nodes.Select(n => n.Visibility).ToArray());
            // The root keeps its opacity of 0.5 while the axis and everything below it take 0.8.
            Assert.Equal(new[] { 0.5f, 0.8f, 0.8f, 0.8f }, Nodes.Select(n => n.Opacity));
            // The tool was hidden already: only real changes are announced.
            Assert.Equal(new object[] { axis, head, axis, head, tool }, announced);
            // Three redraws: one each for hiding the tool, hiding the axis and setting the axis
            // opacity, however many nodes each setting reached.
            Assert.Equal(3, redraws);
        }

        private CollisionPairViewModel Pair(out CollisionPair model)
        {
            // The first group holds head and X, the second holds tool; the ids match the
            // view-model nodes passed in below.
            model = new CollisionPair("Spindle", new CollisionGroup(new[] { "head", "X" }), new CollisionGroup(new[] { "tool" }));
            return new CollisionPairViewModel(new CollisionsRootNodeViewModel(broadcaster), model, Nodes);
        }

        private static string Save(CollisionPairViewModel pair)
        {
            var text = new StringWriter();
            // Fragment conformance lets a lone element, or nothing at all, be written without a
            // document.
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                pair.Save(writer);
            return text.ToString();
        }

        [Fact]
        public void SavingACollisionPairWritesItsCheckAndItsGroupsToTheModel()
        {
            var pair = Pair(out var model);
            // Removing the axis leaves only head in the first group, which the save has to copy
            // into the model.
            pair.FirstCollisionObject.Nodes.Remove(axis);

            var check = XElement.Parse(Save(pair));

            Assert.Equal("collcheck", check.Name.LocalName);
            // The pair's id "Spindle" is written as both id and name.
            Assert.Equal(new[] { "Spindle", "Spindle" }, new[] { (string)check.Attribute("id"), (string)check.Attribute("name") });
            Assert.Equal(new[] { "head" }, model.First.Nodes);
            Assert.Equal(new[] { "tool" }, model.Second.Nodes);
            // Saving clears the dirty flag the edit set.
            Assert.False(pair.IsDirty);
        }

        [Fact]
        public void APairWhoseGroupsWereEmptiedWritesNothingButEmptiesItsModelGroups()
        {
            var pair = Pair(out var model);
            // With every node selected, the remove commands take every node out of both groups.
            foreach (var node in Nodes)
                node.IsSelected = true;
            pair.FirstCollisionObject.RemoveNodesCommand.Execute(null);
            pair.SecondCollisionObject.RemoveNodesCommand.Execute(null);
            Assert.True(pair.IsDirty);

            // A pair with both groups empty writes no element at all, yet the save still empties
            // the model's groups.
            Assert.Equal("", Save(pair));
            Assert.Empty(model.First.Nodes);
            Assert.Empty(model.Second.Nodes);
        }

        [Fact]
        public void EachCollisionCheckOfTheMachineTreeBecomesAPairWhoseEditReachesTheModel()
        {
            // The test body runs inside SimulationViewModelTests.Verify, which provides the
            // simulation view model.
            SimulationViewModelTests.Verify(simulation =>
            {
                var main = (TestMainViewModel)simulation.MainViewModel;
                main.SimulationViewModel = simulation;
                var tree = new MachineTree();
                tree.Root.AddChild(new ToolNode("tool"));
                tree.Root.AddChild(new FixtureNode("fixture"));
                tree.Collisions.Add(new CollisionPair("Tool", new CollisionGroup(new[] { "tool" }), new CollisionGroup()));
                tree.Collisions.Add(new CollisionPair("Fixture", new CollisionGroup(new[] { "fixture" }), new CollisionGroup()));
                main.SimulationData.SetMachineTree(tree, null);
                // A temp destination for the collision pairs, read back below and deleted at the
                // end.
                main.SimulationData.MachineCollisionPairsDestPath = Path.GetTempFileName();

                // As the main view model makes it when the tree arrives.
                var pairs = new MachineViewModel(main, broadcaster).CollisionsRoot.Children.Cast<CollisionPairViewModel>().ToList();
                Assert.Equal(new[] { "Tool", "Fixture" }, pairs.Select(pair => pair.Id));
                var group = pairs[0].SecondCollisionObject;
                // Adding nodes offers only fixture; tool already sits in the pair's first group.
                group.AddNodesCommand.Execute(null);
                Assert.Equal(new[] { "fixture" }, group.EditCollisionViewModel.Nodes.Select(node => node.Id));
                group.EditCollisionViewModel.Nodes[0].IsSelected = true;
                // Done writes the selection into the model's second group and saves it to the
                // destination as group2.
                group.DoneCommand.Execute(null);

                Assert.Equal(new[] { "fixture" }, tree.Collisions[0].Second.Nodes);
                Assert.Contains("group2=\"fixture\"", File.ReadAllText(main.SimulationData.MachineCollisionPairsDestPath));
                File.Delete(main.SimulationData.MachineCollisionPairsDestPath);
            });
        }
    }
}
