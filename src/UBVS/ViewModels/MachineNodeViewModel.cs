/*
 * Tree node view model for one machine model node, with its opacity and visibility. Setting either
 * through its property applies the value to this node and every machine node below it, and then
 * requests a redraw. ResetVisibility instead derives the visibility from the settings for this
 * node alone. Each actual change raises PropertyChanged and DisplayAttributesChanged, and that
 * event carries the node's Id.
 */
using MeldeRix;
using MeldeRix.Graphics;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;
using System;

namespace UBVS.ViewModels
{
    public class MachineNodeViewModel : TreeNodeViewModel, IMachineNodeViewModel
    {
        #region Private data

        private float _opacity;
        private ComponentVisibility _visibility;

        #endregion

        #region Construction

        public MachineNodeViewModel(Node node, IMachineNodeViewModel parent,
            IRedrawRequiredBroadcaster redrawRequiredBroadcaster)
            : base(parent, redrawRequiredBroadcaster)
        {
            Node = node ?? throw new ArgumentNullException(nameof(node));
            // Plain nodes (axes, geometry) are shown, found in collision groups and reset by their id too.
            Id = node.Id;
            // New nodes start half transparent and shown with their mesh.
            _opacity = 0.5f;
            _visibility = ComponentVisibility.ShownWithMesh;
        }

        /// <summary>
        /// The parent must not be null, since its broadcaster is read here.
        /// </summary>
        public MachineNodeViewModel(Node node, IMachineNodeViewModel parent)
            : this(node, parent, parent.RedrawRequiredBroadcaster)
        {
        }

        public virtual object Clone()
        {
            // The clone shares the same Node, parent and broadcaster, but its constructor resets
            // opacity and visibility to their defaults.
            return new MachineNodeViewModel(Node, Parent, RedrawRequiredBroadcaster);
        }
        #endregion

        #region MachineNodeViewModel Specific Functionalities

        public new IMachineNodeViewModel Parent => (IMachineNodeViewModel)base.Parent;

        public Node Node { get; }

        public float Opacity
        {
            get { return _opacity; }
            set
            {
                SetOpacity(value, true);
                // A redraw is requested even when the value is unchanged.
                RedrawRequiredBroadcaster.TriggerRedrawRequired();
            }
        }

        public ComponentVisibility Visibility
        {
            get { return _visibility; }
            set
            {
                SetVisibility(value, true);
                RedrawRequiredBroadcaster.TriggerRedrawRequired();
            }
        }

        /// <summary>
        /// This class never sets it, so it stays false unless a derived class sets it.
        /// </summary>
        public bool CanBeUsedInEditCollisionChecking { get; protected set; }

        public event NodeDisplayAttributesChangedDelegate DisplayAttributesChanged;

        public void RefreshDisplayAttributes()
        {
            OnDisplayAttributesChanged();
        }

        /// <summary>
        /// This affects only this node and requests no redraw; the opacity returns to 0.5 only for
        /// ShownNoMesh.
        /// </summary>
        public void ResetVisibility(IMachineVisibilities settings)
        {
            ComponentVisibility newVisibility = GetNodeVisibilityFromSettings(settings);
            SetVisibility(newVisibility, false);
            if (newVisibility == ComponentVisibility.ShownNoMesh)
            {
                SetOpacity(0.5f, false);
            }
        }

        protected void OnDisplayAttributesChanged()
        {
            DisplayAttributesChanged?.Invoke(this, new NodeDisplayAttributesChangedEventArgs(Id, this));
        }

        /// <summary>
        /// Both values must be ShownWithMesh to keep the mesh, and Hidden wins over anything else;
        /// for example, ShownWithMesh and ShownNoMesh give ShownNoMesh.
        /// </summary>
        private static ComponentVisibility MinVisibility(ComponentVisibility v1, ComponentVisibility v2)
        {
            if (v1 == ComponentVisibility.ShownWithMesh && v2 == ComponentVisibility.ShownWithMesh)
            {
                return ComponentVisibility.ShownWithMesh;
            }
            if (v1 == ComponentVisibility.Hidden || v2 == ComponentVisibility.Hidden)
            {
                return ComponentVisibility.Hidden;
            }
            return ComponentVisibility.ShownNoMesh;
        }

        private ComponentVisibility GetNodeVisibilityFromSettings(IMachineVisibilities settings)
        {
            // Tail stock nodes follow the fixture visibility.
            if (this is ToolNodeViewModel)
            {
                return settings.ToolVisibility;
            }
            if (this is FixtureNodeViewModel)
            {
                return settings.FixtureVisibility;
            }
            if (this is TailStockNodeViewModel)
            {
                return settings.FixtureVisibility;
            }
            if (this is WorkpieceNodeViewModel)
            {
                return settings.WorkpieceVisibility;
            }
            if (this is StockNodeViewModel) // always the last
            {
                return settings.CurrentSimType != SimulationType.Solid
                    ? settings.StockVisibility
                    : ComponentVisibility.Hidden;
            }
            // Plain machine nodes are visible only in material removal and collision simulation;
            // nodes whose Id starts with "mh_" also follow the housing setting through
            // MinVisibility.
            if (settings.CurrentSimType == SimulationType.MaterialRemoval || settings.CurrentSimType == SimulationType.Collision)
            {
                return Id.StartsWith("mh_")
                    ? MinVisibility(settings.MachineHousingVisibility, settings.MachineVisibility)
                    : settings.MachineVisibility;
            }
            return ComponentVisibility.Hidden; //no StockModel-Node in toolpath
        }

        private void SetOpacity(float value, bool includeChildren)
        {
            // Notifications fire only on a real change, but the walk down the tree happens
            // regardless of that when includeChildren is set.
            if (_opacity != value)
            {
                _opacity = value;
                OnPropertyChanged("Opacity");
                OnDisplayAttributesChanged();
            }

            if (includeChildren)
            {
                this.DoForEachBelow<MachineNodeViewModel>(child => { child.SetOpacity(value, true); });
            }
        }

        private void SetVisibility(ComponentVisibility value, bool includeChildren)
        {
            if (_visibility != value)
            {
                _visibility = value;
                OnPropertyChanged("Visibility");
                OnDisplayAttributesChanged();
            }

            if (includeChildren)
            {
                // Each child passes the value on with includeChildren set.
                this.DoForEachBelow<MachineNodeViewModel>(child => { child.SetVisibility(value, true); });
            }
        }

        #endregion
    }
}
