using System;
using System.Collections.ObjectModel;
using MeldeRix.Graphics;
using UBVS.WpfUtils;

namespace UBVS.ViewModels
{
    /// <summary>
    /// Base of the tree nodes of the machine and collision trees: parent, children, Id and the
    /// selection, expansion and highlight state. The node does not add itself to its parent's
    /// children; whoever builds the tree does that.
    /// </summary>
    public class TreeNodeViewModel : ViewModelBase, ITreeNodeViewModel
    {
        #region Private data

        private string _id;
        private bool _isSelected;
        private bool _isExpanded;
        private bool _isHighlighted;

        #endregion

        #region Construction

        /// <summary>
        /// A null parent makes this node a root.
        /// </summary>
        public TreeNodeViewModel(ITreeNodeViewModel parent, IRedrawRequiredBroadcaster redrawRequiredBroadcaster)
        {
            Parent = parent;
            RedrawRequiredBroadcaster = redrawRequiredBroadcaster;
            Children = new ObservableCollection<ITreeNodeViewModel>();
        }

        #endregion

        #region TreeNodeViewModel Specific Functionalities

        public ITreeNodeViewModel Parent { get; }

        public ObservableCollection<ITreeNodeViewModel> Children { get; }

        public IRedrawRequiredBroadcaster RedrawRequiredBroadcaster { get; }

        public virtual string Id
        {
            get { return _id; }
            set
            {
                _id = value;
                OnPropertyChanged("Id");
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }
            }
        }

        /// <summary>
        /// A change is announced to bindings and through IsHighlightedChanged, and the scene is
        /// asked to redraw, since highlighted nodes are drawn differently.
        /// </summary>
        public bool IsHighlighted
        {
            get { return _isHighlighted; }
            set
            {
                if (_isHighlighted != value)
                {
                    _isHighlighted = value;
                    OnPropertyChanged("IsHighlighted");
                    IsHighlightedChanged?.Invoke(this, EventArgs.Empty);
                    RedrawRequiredBroadcaster?.TriggerRedrawRequired();
                }
            }
        }

        public event EventHandler IsHighlightedChanged;

        public bool IsAnyParentHighlighted()
        {
            for (ITreeNodeViewModel parent = Parent; parent != null; parent = parent.Parent)
            {
                if (parent.IsHighlighted)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks the whole subtree depth first, in child order; nodes of another type are not
        /// acted on, but their children are still visited.
        /// </summary>
        public void DoForEachBelow<TNode>(Action<TNode> action, Predicate<TNode> predicate = null)
            where TNode : ITreeNodeViewModel
        {
            foreach (ITreeNodeViewModel child in Children)
            {
                if (child is TNode node && (predicate == null || predicate(node)))
                {
                    action(node);
                }
                child.DoForEachBelow(action, predicate);
            }
        }

        /// <summary>
        /// Depth first, in child order: a match deep in an earlier child wins over a later
        /// sibling. Returns default (null for reference types) when nothing matches.
        /// </summary>
        public TNode FindFirstBelow<TNode>(Predicate<TNode> predicate = null)
            where TNode : ITreeNodeViewModel
        {
            foreach (ITreeNodeViewModel child in Children)
            {
                if (child is TNode node && (predicate == null || predicate(node)))
                {
                    return node;
                }
                TNode found = child.FindFirstBelow(predicate);
                if (found != null)
                {
                    return found;
                }
            }
            return default(TNode);
        }

        #endregion
    }
}
