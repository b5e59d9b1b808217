/*
 * Top tree node for collisions, with no parent; its Id is the localized collision root title.
 */
using MeldeRix.Graphics;

namespace UBVS.ViewModels
{
    public class CollisionsRootNodeViewModel : TreeNodeViewModel
    {
        #region Construction

        public CollisionsRootNodeViewModel(IRedrawRequiredBroadcaster broadcaster)
            : base(null, broadcaster)
        {
            Id = UbvsResources.MainWindowXaml.CollisionRootNode_Title;
        }

        #endregion
    }
}
