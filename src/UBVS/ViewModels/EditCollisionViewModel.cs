/*
 * Holds the candidate nodes that a group fills while adding; the group then reads their selection
 * when adding ends.
 */
using System.Collections.ObjectModel;
using UBVS.WpfUtils;

namespace UBVS.ViewModels
{
    public class EditCollisionViewModel : ViewModelBase
    {
        #region Construction

        public EditCollisionViewModel()
        {
            Nodes = new ObservableCollection<IMachineNodeViewModel>();
        }

        #endregion

        public ObservableCollection<IMachineNodeViewModel> Nodes { get; private set; }
    }
}
