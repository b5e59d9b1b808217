using MeldeRix.Streaming.Model.MachineTree;
using System;

namespace UBVS.ViewModels
{
    /// <summary>
    /// The tail stock in the machine tree; its visibility follows the fixture setting.
    /// </summary>
    public class TailStockNodeViewModel : MachineNodeViewModel
    {
        #region Private Data

        private readonly TailStockNode _tailStockNode;

        #endregion

        #region Construction

        /// <summary>
        /// The parent must not be null, since the base constructor takes the redraw broadcaster
        /// from it.
        /// </summary>
        public TailStockNodeViewModel(TailStockNode tailStockNode, IMachineNodeViewModel parent)
            : base(tailStockNode, parent)
        {
            _tailStockNode = tailStockNode ?? throw new ArgumentNullException(nameof(tailStockNode));
            Id = _tailStockNode.Id;
            // A component with geometry can take part in a collision check.
            CanBeUsedInEditCollisionChecking = true;
        }

        /// <summary>
        /// The clone shares the same TailStockNode and parent, not copies of them.
        /// </summary>
        public override object Clone()
        {
            return new TailStockNodeViewModel(_tailStockNode, Parent);
        }

        #endregion
    }
}
