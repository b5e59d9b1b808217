/*
 * Mirrors the session's machine tree as view models. A view model of the matching kind is made for
 * every model node, depth first. Under a separate collisions root, one pair view model is made for
 * each collision check, and each pair may choose from every node. A change to any one pair saves
 * all of them. The node visibilities come from the current rendering settings, which this class
 * itself provides when ResetVisibility hands itself to the nodes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using MeldeRix;
using MeldeRix.Graphics;
using MeldeRix.Streaming.Model.MachineTree;

namespace UBVS.ViewModels
{
    /// <summary>
    /// The machine tree of the session as node view models, and the visibilities the rendering
    /// settings give its nodes.
    /// </summary>
    public class MachineViewModel : ChildViewModelBase, IMachineDisplayAttributes, IMachineVisibilities
    {
        public MachineViewModel(IMainViewModel mainViewModel, IRedrawRequiredBroadcaster redrawRequiredBroadcaster) : base(mainViewModel)
        {
            var root = mainViewModel.SimulationData.MachineTree.Root;
            // Only the root is given the redraw broadcaster; AddChildren builds everything below
            // it from the model's own children.
            Root = new MachineNodeViewModel(root, null, redrawRequiredBroadcaster);
            // The whole tree must exist before the node list below is gathered, because the pairs
            // can only choose from nodes that are already in it.
            AddChildren(Root);
            CollisionsRoot = new CollisionsRootNodeViewModel(redrawRequiredBroadcaster);
            // One pair per collision check of the tree; its groups choose from every machine node.
            var nodes = new List<IMachineNodeViewModel> { Root };
            // The root comes first, then every node below it in the order DoForEachBelow visits
            // them.
            Root.DoForEachBelow<IMachineNodeViewModel>(nodes.Add);
            foreach (var pair in mainViewModel.SimulationData.MachineTree.Collisions)
            {
                var pairViewModel = new CollisionPairViewModel(CollisionsRoot, pair, nodes);
                // Editing any one pair rewrites all of them, so the output always holds the full
                // set rather than only the changed pair.
                pairViewModel.DataChanged += (sender, e) => SaveCollisionPairs();
                CollisionsRoot.Children.Add(pairViewModel);
            }
            // Runs last, so that every node view model built above starts with the visibility the
            // settings give it.
            ResetVisibility();
        }

        /// <summary>
        /// An edited pair is saved with the others: their groups go into the model, and their
        /// collision checks to the file the host named for them, if it named one.
        /// </summary>
        private void SaveCollisionPairs()
        {
            var path = MainViewModel.SimulationData.MachineCollisionPairsDestPath;
            // Fragment conformance lets the pairs be written as several top-level elements, with
            // no common root element.
            var settings = new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, Indent = true };
            // With no destination path, the pairs are still written, but to TextWriter.Null, so
            // Save still runs for every pair and only the output is discarded.
            using (var writer = string.IsNullOrEmpty(path) ? XmlWriter.Create(TextWriter.Null, settings) : XmlWriter.Create(path, settings))
            {
                foreach (var pair in CollisionsRoot.Children.OfType<CollisionPairViewModel>())
                    pair.Save(writer);
            }
        }

        public MachineNodeViewModel Root { get; }

        public CollisionsRootNodeViewModel CollisionsRoot { get; }

        /// <summary>
        /// Recursive and depth first: each child of the parent's model node gets a view model of
        /// its kind, in the order the model lists them, and then gets its own children before the
        /// next sibling is handled.
        /// </summary>
        private static void AddChildren(MachineNodeViewModel parent)
        {
            foreach (var node in parent.Node.Children)
            {
                // The first matching case wins, and any node type not listed gets a plain
                // MachineNodeViewModel.
                var child = node switch
                {
                    HeadNode head => new HeadNodeViewModel(head, parent),
                    ToolNode tool => new ToolNodeViewModel(tool, parent),
                    FixtureNode fixture => new FixtureNodeViewModel(fixture, parent),
                    TailStockNode tailStock => new TailStockNodeViewModel(tailStock, parent),
                    WorkpieceNode workpiece => new WorkpieceNodeViewModel(workpiece, parent),
                    StockNode stock => new StockNodeViewModel(stock, parent),
                    _ => new MachineNodeViewModel(node, parent),
                };
                parent.Children.Add(child);
                AddChildren(child);
            }
        }

        /// <summary>Every node takes the visibility the settings give its kind.</summary>
        public void ResetVisibility()
        {
            // As with the node list in the constructor, the root is handled on its own and
            // DoForEachBelow covers the nodes under it.
            Root.ResetVisibility(this);
            Root.DoForEachBelow<MachineNodeViewModel>(node => node.ResetVisibility(this));
        }

        /// <summary>
        /// Read anew on every access, so the visibilities below always follow the current settings
        /// instance rather than one captured at construction.
        /// </summary>
        private MeldeRix.SimulationSettings.RenderingSettings Rendering => MainViewModel.SimulationData.Settings.Instance.RenderingSettings;

        public SimulationType CurrentSimType => MainViewModel.SimulationViewModel.data.simulation.SimType;
        /// <summary>
        /// Tools have no visibility setting of their own: the boolean FluteVis gives ShownWithMesh
        /// when set and Hidden otherwise, so tools never get any other state.
        /// </summary>
        public ComponentVisibility ToolVisibility => Rendering.FluteVis ? ComponentVisibility.ShownWithMesh : ComponentVisibility.Hidden;
        public ComponentVisibility FixtureVisibility => Rendering.FixtureVis;
        public ComponentVisibility StockVisibility => Rendering.StockVis;
        public ComponentVisibility InitialStockVisibility => Rendering.InitialStockVis;
        public ComponentVisibility MachineVisibility => Rendering.MachineVis;
        public ComponentVisibility MachineHousingVisibility => Rendering.MachineHousingVis;
        public ComponentVisibility WorkpieceVisibility => Rendering.WorkpieceVis;
    }
}
