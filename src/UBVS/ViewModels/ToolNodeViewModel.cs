using MeldeRix.Streaming.Model.MachineTree;
using System;

namespace UBVS.ViewModels
{
    /// <summary>
    /// A tool in the machine tree; its visibility follows the tool setting.
    /// </summary>
    public class ToolNodeViewModel : MachineNodeViewModel
    {
        #region Private Data

        private readonly ToolNode _toolNode;

        #endregion

        #region Construction

        /// <summary>
        /// The parent must not be null, since the base constructor takes the redraw broadcaster
        /// from it.
        /// </summary>
        public ToolNodeViewModel(ToolNode toolNode, IMachineNodeViewModel parent)
            : base(toolNode, parent)
        {
            _toolNode = toolNode ?? throw new ArgumentNullException(nameof(toolNode));
            Id = _toolNode.Id;
            // A component with geometry can take part in a collision check.
            CanBeUsedInEditCollisionChecking = true;
        }

        /// <summary>
        /// The clone shares the same ToolNode and parent, not copies of them.
        /// </summary>
        public override object Clone()
        {
            return new ToolNodeViewModel(_toolNode, Parent);
        }

        #endregion
    }
}
