using MeldeRix.Streaming.Model.MachineTree;
using System;

namespace UBVS.ViewModels
{
    /// <summary>
    /// A fixture in the machine tree; its visibility follows the fixture setting.
    /// </summary>
    public class FixtureNodeViewModel : MachineNodeViewModel
    {
        #region Private Data

        private readonly FixtureNode _fixtureNode;

        #endregion

        #region Construction

        /// <summary>
        /// The parent must not be null, since the base constructor takes the redraw broadcaster
        /// from it.
        /// </summary>
        public FixtureNodeViewModel(FixtureNode fixtureNode, IMachineNodeViewModel parent)
            : base(fixtureNode, parent)
        {
            _fixtureNode = fixtureNode ?? throw new ArgumentNullException(nameof(fixtureNode));
            Id = _fixtureNode.Id;
            // A component with geometry can take part in a collision check.
            CanBeUsedInEditCollisionChecking = true;
        }

        /// <summary>
        /// The clone shares the same FixtureNode and parent, not copies of them.
        /// </summary>
        public override object Clone()
        {
            return new FixtureNodeViewModel(_fixtureNode, Parent);
        }

        #endregion
    }
}
