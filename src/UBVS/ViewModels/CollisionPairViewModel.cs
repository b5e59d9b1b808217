/*
 * Pairs two collision groups, shown in red and blue, under one tree node. It writes the pair as a
 * collcheck XML element when saving. Both groups share one list of unavailable nodes, so a node in
 * either group, or one unusable for collision checking, is never offered as a candidate. The pair
 * forwards editing flags to its groups. While one group is adding nodes, the other group's editing
 * is switched off. Data changes in either group mark the pair dirty.
 */
using MeldeRix.Graphics;
using MeldeRix.Streaming.Model.MachineTree;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Windows.Media;
using System.Xml;

namespace UBVS.ViewModels
{
    public class CollisionPairViewModel : TreeNodeViewModel, IEditDataViewModel
    {
        #region Private data

        private bool _isEditingMode;
        private bool _isEditingAllowed;

        private readonly CollisionPair _collisionPair;

        private readonly IEnumerable<IMachineNodeViewModel> _nodes;

        /// <summary>
        /// This list is seeded with the nodes that cannot be used in collision checking, and both
        /// groups then add and remove their own nodes in it.
        /// </summary>
        private readonly IList<IMachineNodeViewModel> _alreadyAddedNodes;

        #endregion

        #region Construction

        public CollisionPairViewModel(CollisionsRootNodeViewModel parent, CollisionPair collisionPair, IEnumerable<IMachineNodeViewModel> nodes)
            : base(parent, parent.RedrawRequiredBroadcaster)
        {
            _collisionPair = collisionPair ?? throw new ArgumentNullException(nameof(collisionPair));
            _nodes = nodes ?? throw new ArgumentNullException(nameof(nodes));

            // ToList takes a separate list, so later changes by the groups do not alter the
            // incoming node sequence.
            _alreadyAddedNodes = nodes.Where(node => !node.CanBeUsedInEditCollisionChecking).ToList();

            GetNodeData();
        }

        #endregion

        #region CollisionPairViewModel Specific Functionalities

        public CollisionGroupViewModel FirstCollisionObject { get; private set; }

        public CollisionGroupViewModel SecondCollisionObject { get; private set; }

        public event EventHandler DataChanged;

        public bool IsDirty { get; protected set; }

        public override string Id
        {
            get { return base.Id; }
            set
            {
                base.Id = value;
                // Every Id change marks the pair dirty; GetNodeData's initial one from the model
                // does not pass here.
                ChangeData(EventArgs.Empty);
            }
        }

        protected void ChangeData(EventArgs e)
        {
            // DataChanged is raised before IsDirty becomes true, so handlers still see the old
            // flag.
            DataChanged?.Invoke(this, e);
            IsDirty = true;
        }

        public bool IsEditingMode
        {
            get { return _isEditingMode; }
            set
            {
                _isEditingMode = value;
                OnPropertyChanged("IsEditingMode");

                // This needs both groups to exist, and GetNodeData creates them in the
                // constructor.
                FirstCollisionObject.IsEditingMode = _isEditingMode;
                SecondCollisionObject.IsEditingMode = _isEditingMode;
            }
        }

        public bool IsEditingAllowed
        {
            get { return _isEditingAllowed; }
            set
            {
                _isEditingAllowed = value;
                OnPropertyChanged("IsEditingAllowed");

                FirstCollisionObject.IsEditingAllowed = _isEditingAllowed;
                SecondCollisionObject.IsEditingAllowed = _isEditingAllowed;
            }
        }

        public void Save(XmlWriter writer)
        {
            IsDirty = false;

            // A pair with both groups empty is left out of the XML entirely, but its groups still
            // copy their (now empty) node Ids back into the model.
            if (!FirstCollisionObject.Nodes.Any() && !SecondCollisionObject.Nodes.Any())
            {
                FirstCollisionObject.Save(writer);
                SecondCollisionObject.Save(writer);
                return;
            }

            writer.WriteStartElement("collcheck");

            // The pair's Id is written as both the id and the name attribute.
            writer.WriteAttributeString("id", Id);
            writer.WriteAttributeString("name", Id);
            // Only nodes usable in collision checking are written, joined by commas; for example,
            // group nodes x and y give group1="x,y".
            writer.WriteAttributeString("group1", string.Join(",", FirstCollisionObject.Nodes.Where(node => node.CanBeUsedInEditCollisionChecking).Select(n => n.Id)));
            writer.WriteAttributeString("group2", string.Join(",", SecondCollisionObject.Nodes.Where(node => node.CanBeUsedInEditCollisionChecking).Select(n => n.Id)));
            writer.WriteEndElement();

            // The groups save after the element is written; they clear their dirty flags and
            // refresh the model's node lists.
            FirstCollisionObject.Save(writer);
            SecondCollisionObject.Save(writer);
        }

        private void GetNodeData()
        {
            // The loaded name is set through the base, so a pair fresh from the model is not
            // dirty and raises no DataChanged.
            base.Id = _collisionPair.Name;

            // The first group is built and loaded before the second, so its nodes are already in
            // the shared list when the second one loads.
            FirstCollisionObject = new CollisionGroupViewModel(_collisionPair.First, RedrawRequiredBroadcaster, _nodes, _alreadyAddedNodes)
            {
                NodesColor = Brushes.Red
            };

            SecondCollisionObject = new CollisionGroupViewModel(_collisionPair.Second, RedrawRequiredBroadcaster, _nodes, _alreadyAddedNodes)
            {
                NodesColor = Brushes.Blue
            };

            // This must run after both groups exist, because the setter forwards to them; a
            // read-only pair disables add and remove in both groups.
            IsEditingAllowed = !_collisionPair.ReadOnly;

            ConnectEvents();
        }

        private void ConnectEvents()
        {
            // A change in either group then reaches ChangeData, which marks the pair dirty.
            FirstCollisionObject.DataChanged += OnDataChanged;
            SecondCollisionObject.DataChanged += OnDataChanged;

            FirstCollisionObject.AddingNodes += OnAddingNodes;
            SecondCollisionObject.AddingNodes += OnAddingNodes;
        }

        private void OnDataChanged(object sender, EventArgs e)
        {
            ChangeData(e);
        }

        private void OnAddingNodes(object sender, bool isAddingNodes)
        {
            // While one group is adding, the other is locked; once adding ends, both groups are
            // enabled again.
            if (isAddingNodes)
            {
                if (sender == FirstCollisionObject)
                {
                    SecondCollisionObject.IsEditingAllowed = false;
                }
                else
                {
                    FirstCollisionObject.IsEditingAllowed = false;
                }
            }
            else
            {
                FirstCollisionObject.IsEditingAllowed = true;
                SecondCollisionObject.IsEditingAllowed = true;
            }
        }

        #endregion
    }
}
