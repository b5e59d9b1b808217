using MeldeRix.Streaming.Model.MachineTree;
using System;

namespace UBVS.ViewModels
{
    /// <summary>
    /// A workpiece in the machine tree; its visibility follows the workpiece setting.
    /// </summary>
    public class WorkpieceNodeViewModel : MachineNodeViewModel
    {
        #region Private Data

        private readonly WorkpieceNode _workpieceNode;

        #endregion

        #region Construction

        /// <summary>
        /// The parent must not be null, since the base constructor takes the redraw broadcaster
        /// from it.
        /// </summary>
        public WorkpieceNodeViewModel(WorkpieceNode workpieceNode, IMachineNodeViewModel parent)
            : base(workpieceNode, parent)
        {
            _workpieceNode = workpieceNode ?? throw new ArgumentNullException(nameof(workpieceNode));
            Id = _workpieceNode.Id;
            // A component with geometry can take part in a collision check.
            CanBeUsedInEditCollisionChecking = true;
        }

        /// <summary>
        /// The clone shares the same WorkpieceNode and parent, not copies of them.
        /// </summary>
        public override object Clone()
        {
            return new WorkpieceNodeViewModel(_workpieceNode, Parent);
        }

        #endregion
    }
}
