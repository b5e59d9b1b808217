/*
 * Machine node view model for a head node; it keeps the head node so that Clone builds a new view
 * model for the same node and parent.
 */
using MeldeRix.Streaming.Model.MachineTree;
using System;

namespace UBVS.ViewModels
{
    public class HeadNodeViewModel : MachineNodeViewModel
    {
        #region Private Data

        private readonly HeadNode _headNode;

        #endregion

        #region Construction

        public HeadNodeViewModel(HeadNode headNode, IMachineNodeViewModel parent)
            : base(headNode, parent)
        {
            _headNode = headNode ?? throw new ArgumentNullException(nameof(headNode));
            Id = _headNode.Id;
        }

        public override object Clone()
        {
            return new HeadNodeViewModel(_headNode, Parent);
        }

        #endregion
    }
}
