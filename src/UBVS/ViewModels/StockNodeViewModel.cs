using MeldeRix.Streaming.Model.MachineTree;
using System;

namespace UBVS.ViewModels
{
    /// <summary>
    /// A stock in the machine tree; its visibility follows the stock setting, except in solid
    /// simulation, where it is hidden.
    /// </summary>
    public class StockNodeViewModel : MachineNodeViewModel
    {
        #region Private Data

        private readonly StockNode _stockNode;

        #endregion

        #region Construction

        /// <summary>
        /// The parent must not be null, since the base constructor takes the redraw broadcaster
        /// from it.
        /// </summary>
        public StockNodeViewModel(StockNode stockNode, IMachineNodeViewModel parent)
            : base(stockNode, parent)
        {
            _stockNode = stockNode ?? throw new ArgumentNullException(nameof(stockNode));
            Id = _stockNode.Id;
            // A component with geometry can take part in a collision check.
            CanBeUsedInEditCollisionChecking = true;
        }

        /// <summary>
        /// The clone shares the same StockNode and parent, not copies of them.
        /// </summary>
        public override object Clone()
        {
            return new StockNodeViewModel(_stockNode, Parent);
        }

        #endregion
    }
}
