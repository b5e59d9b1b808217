using System.Collections.ObjectModel;
using System.Linq;
using MeldeRix;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.ViewModels.MoveList.Columns;
using UBVS.WpfUtils;

namespace UBVS.ViewModels
{
    /// <summary>The move list: its selectable columns for the kind of simulation, rebuilt on Invalidate.</summary>
    public class MoveListViewModel : ViewModelBase
    {
        private readonly UbvsDataModel data;

        public MoveListViewModel(UbvsDataModel data)
        {
            this.data = data;
            Invalidate();
        }

        public ObservableCollection<SelectableMoveColumnViewModel> Columns { get; } = new ObservableCollection<SelectableMoveColumnViewModel>();

        public void Invalidate()
        {
            var dataProvider = data.DataProvider;
            var columns = data.IsMachineSimulation || data.IOFFlavour
                ? MachineMoveParts.GetColumns(dataProvider.IOFData.ManualControlAxes, Optional.None<System.Collections.Generic.List<string>>(), data.IOFFlavour)
                : VerifyMoveParts.GetColumns();
            Columns.Clear();
            foreach (var column in columns.Select((definition, position) => new SelectableMoveColumnViewModel(definition, position)))
                Columns.Add(column);
        }
    }
}
