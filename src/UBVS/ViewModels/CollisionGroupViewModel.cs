/*
 * Wraps one model collision group: it resolves the group's stored node names to machine node view
 * models and lets the user add and remove nodes. Load fills Nodes from the model and registers
 * each node in a caller-supplied list, which may be shared with other groups. AddNodes toggles an
 * adding mode and fills EditCollisionViewModel with every machine node whose Id is not in that
 * list. Done or Cancel then ends adding mode through FinishEditing, which moves any still-selected
 * candidates into Nodes. Save writes the Ids of Nodes back into the model group.
 */
using ActiproSoftware.Windows.Extensions;
using MeldeRix.Graphics;
using MeldeRix.Streaming.Model.MachineTree;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using System.Xml;
using UBVS.WpfUtils;

namespace UBVS.ViewModels
{
    public class CollisionGroupViewModel : ViewModelBase, ILoadDataViewModel, IEditDataViewModel
    {
        #region Private data

        private bool _isDirty;
        private bool _isEditingMode;
        private bool _isEditingAllowed;

        private SolidColorBrush _nodesColor;
        private bool _isAddingNodes;

        private DelegateCommand _addNodesCommand;
        private DelegateCommand _removeNodesCommand;

        private DelegateCommand _doneCommand;
        private DelegateCommand _cancelCommand;

        private readonly CollisionGroup _collisionGroup;
        private readonly IRedrawRequiredBroadcaster _redrawRequiredBroadcaster;

        /// <summary>
        /// The full set of machine nodes, searched by Id in Load and filtered for candidates in
        /// AddNodes.
        /// </summary>
        private readonly IEnumerable<IMachineNodeViewModel> _machineNodes;

        /// <summary>
        /// Supplied by the caller and possibly shared with other groups; Load, RemoveNodes and
        /// FinishEditing keep it in step with Nodes, so AddNodes never offers a node already listed
        /// here.
        /// </summary>
        private readonly IList<IMachineNodeViewModel> _alreadyAddedNodes;

        #endregion

        #region Construction

        public CollisionGroupViewModel(CollisionGroup collisionGroup, IRedrawRequiredBroadcaster redrawRequiredBroadcaster,
            IEnumerable<IMachineNodeViewModel> machineNodes, IList<IMachineNodeViewModel> alreadyAddedNodes)
        {
            _collisionGroup = collisionGroup ?? throw new ArgumentNullException(nameof(collisionGroup));
            _redrawRequiredBroadcaster = redrawRequiredBroadcaster ??
                                         throw new ArgumentNullException(nameof(redrawRequiredBroadcaster));
            _machineNodes = machineNodes ?? throw new ArgumentNullException(nameof(machineNodes));
            _alreadyAddedNodes = alreadyAddedNodes ?? throw new ArgumentNullException(nameof(alreadyAddedNodes));

            Nodes = new ObservableCollection<IMachineNodeViewModel>();
            EditCollisionViewModel = new EditCollisionViewModel();

            // If any stored name is not found, Load throws InvalidOperationException, so
            // construction itself fails.
            Load();
        }

        public void Load()
        {
            Nodes.Clear();
            foreach (string nodeName in _collisionGroup.Nodes)
            {
                // Matching is by exact Id, and the first match wins.
                IMachineNodeViewModel foundNode =
                    _machineNodes.FirstOrDefault(machineNode => machineNode.Id == nodeName)
                    ?? throw new InvalidOperationException($"Can't find collision object \"{nodeName}\" in machine!");

                Nodes.Add(foundNode);
                // Registering the node here keeps it out of the candidates of every group that
                // shares this list.
                _alreadyAddedNodes.Add(foundNode);
            }
        }

        #endregion

        #region CollisionGroupViewModel Specific Functionalities

        public bool IsDirty
        {
            get { return _isDirty; }
            private set
            {
                _isDirty = value;
                OnPropertyChanged("IsDirty");
                // DataChanged fires only on becoming dirty; Save, which clears the flag, raises
                // only PropertyChanged.
                if (_isDirty)
                {
                    DataChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool IsEditingMode
        {
            get { return _isEditingMode; }
            set
            {
                _isEditingMode = value;
                OnPropertyChanged("IsEditingMode");
                // Leaving editing mode also ends adding mode, but it raises no AddingNodes event,
                // so listeners are not told.
                if (!_isEditingMode)
                {
                    _isAddingNodes = _isEditingMode;
                    OnPropertyChanged("IsAddingNodes");
                }
            }
        }

        public bool IsEditingAllowed
        {
            get { return _isEditingAllowed; }
            set
            {
                _isEditingAllowed = value;
                OnPropertyChanged("IsEditingAllowed");
                // Both commands' CanExecute return IsEditingAllowed, so the bound controls are
                // refreshed here.
                AddNodesCommand.RaiseCanExecuteChanged();
                RemoveNodesCommand.RaiseCanExecuteChanged();
            }
        }

        public event EventHandler DataChanged;

        public event EventHandler<bool> AddingNodes;

        /// <summary>
        /// The writer is not used; the model group's node list is replaced by the Ids of Nodes, in
        /// their order.
        /// </summary>
        public void Save(XmlWriter writer)
        {
            IsDirty = false;
            _collisionGroup.Nodes.Clear();
            _collisionGroup.Nodes.AddRange(Nodes.Select(node => node.Id));
        }

        public ObservableCollection<IMachineNodeViewModel> Nodes { get; set; }

        public EditCollisionViewModel EditCollisionViewModel { get; private set; }

        public SolidColorBrush NodesColor
        {
            get { return _nodesColor; }
            set
            {
                _nodesColor = value;
                OnPropertyChanged("NodesColor");
            }
        }

        public bool IsAddingNodes
        {
            get { return _isAddingNodes; }
            set
            {
                _isAddingNodes = value;
                OnPropertyChanged("IsAddingNodes");
            }
        }

        public DelegateCommand AddNodesCommand
        {
            get { return _addNodesCommand ?? (_addNodesCommand = new DelegateCommand(AddNodes, CanAddNodes)); }
        }

        private void AddNodes(object parameter)
        {
            // This is a toggle: the first call turns adding on and the next turns it off, and
            // AddingNodes carries the new state.
            _isAddingNodes = !_isAddingNodes;
            OnPropertyChanged("IsAddingNodes");

            AddingNodes?.Invoke(this, _isAddingNodes);

            // Example: machine nodes A, B, C and D, with D, A and B already in the list, leave
            // only C as a candidate.
            IEnumerable<IMachineNodeViewModel> restNodes = _machineNodes.Where(node => !_alreadyAddedNodes.Any(colNode => colNode.Id == node.Id));
            EditCollisionViewModel.Nodes.Clear();
            EditCollisionViewModel.Nodes.AddRange(restNodes);
        }

        private bool CanAddNodes(object parameter)
        {
            return IsEditingAllowed;
        }

        public DelegateCommand RemoveNodesCommand
        {
            get
            {
                return _removeNodesCommand ??
                       (_removeNodesCommand = new DelegateCommand(RemoveNodes, CanRemoveNodes));
            }
        }

        private void RemoveNodes(object parameter)
        {
            // This query is deferred, so _alreadyAddedNodes must be pruned before Nodes.RemoveAll;
            // after that removal the query would be empty.
            IEnumerable<IMachineNodeViewModel> selectedNodes = Nodes.Where(node => node.IsSelected);
            _alreadyAddedNodes.RemoveAll(node => selectedNodes.Any(selectedNode => selectedNode.Id == node.Id));
            // The group is marked dirty and a redraw is triggered only if at least one node was
            // actually removed.
            if (Nodes.RemoveAll(node => node.IsSelected) > 0)
            {
                IsDirty = true;
                _redrawRequiredBroadcaster.TriggerRedrawRequired();
            }
        }

        private bool CanRemoveNodes(object parameter)
        {
            return IsEditingAllowed;
        }

        public DelegateCommand DoneCommand
        {
            get { return _doneCommand ?? (_doneCommand = new DelegateCommand(ExecuteDone, CanExecuteDone)); }
        }

        private void ExecuteDone(object parameter)
        {
            // FinishEditing runs before the selection is cleared, so the selected candidates are
            // added to the group.
            FinishEditing();

            foreach (IMachineNodeViewModel node in EditCollisionViewModel.Nodes)
            {
                node.IsSelected = false;
            }
        }

        private bool CanExecuteDone(object parameter)
        {
            return true;
        }

        public DelegateCommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new DelegateCommand(ExecuteCancel, CanExecuteCancel)); }
        }

        private void ExecuteCancel(object parameter)
        {
            // The selection is cleared first, so FinishEditing finds nothing to add and only ends
            // adding mode.
            foreach (IMachineNodeViewModel node in EditCollisionViewModel.Nodes)
            {
                node.IsSelected = false;
            }

            FinishEditing();
        }

        private bool CanExecuteCancel(object parameter)
        {
            return true;
        }

        private void FinishEditing()
        {
            _isAddingNodes = false;
            OnPropertyChanged("IsAddingNodes");

            AddingNodes?.Invoke(this, false);

            IEnumerable<IMachineNodeViewModel> selectedNodes = EditCollisionViewModel.Nodes.Where(node => node.IsSelected);
            // If nothing is selected, the group stays clean and no redraw is triggered.
            if (selectedNodes.Any())
            {
                Nodes.AddRange(selectedNodes);
                _alreadyAddedNodes.AddRange(selectedNodes);

                IsDirty = true;

                _redrawRequiredBroadcaster.TriggerRedrawRequired();
            }
        }

        #endregion
    }
}
