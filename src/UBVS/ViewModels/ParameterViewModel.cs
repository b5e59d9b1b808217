/*
 * Exposes the stock-compare settings of the current session for binding. Values are read from and
 * written straight to the session's custom settings, and every change notifies the view and asks
 * for a redraw. The comparison target is picked from a list holding the workpiece and, when the
 * settings name one, an STL file. The colour bands become rows that each run from one value to the
 * next.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using MeldeRix;
using UBVS.Model;
using UBVS.WpfUtils;
using UbvsResources;

namespace UBVS.ViewModels
{
    /// <summary>
    /// The stock compare parameters of the session, read from and written to the custom settings:
    /// stock to leave, what the stock is compared with, the colour bands and what is shown.
    /// </summary>
    public class ParameterViewModel : ChildViewModelBase
    {
        /// <summary>
        /// Kept here because the settings store only a flag and a path, not the list item itself.
        /// </summary>
        private StockCompareComboBoxItem stockCompareComboBoxSelectedItem;

        public ParameterViewModel(IMainViewModel mainViewModel) : base(mainViewModel)
        {
            // The workpiece entry carries no file path and is always the first item in the list.
            var workpiece = new StockCompareComboBoxItem(TypeFormat.CollisionMachinePartWorkpiece, null);
            StockCompareComboBoxSource.Add(workpiece);
            if (!string.IsNullOrEmpty(Custom.StockCompareSTLFile))
                StockCompareComboBoxSource.Add(new StockCompareComboBoxItem(Path.GetFileName(Custom.StockCompareSTLFile), Custom.StockCompareSTLFile));
            // The initial selection follows the settings: the workpiece when its flag is set, else
            // the STL entry at index 1 (added just above) when a path exists, else nothing.
            stockCompareComboBoxSelectedItem = Custom.UseWorkpieceForCompare ? workpiece
                : string.IsNullOrEmpty(Custom.StockCompareSTLFile) ? null : StockCompareComboBoxSource[1];

            // Each band runs from the end of the one before it.
            float start = float.NegativeInfinity;
            foreach (var band in Custom.StockCompareColors)
            {
                // Example: bands ending at -0.1 and 0.2 give the rows negative infinity to -0.1
                // and -0.1 to 0.2. The first row always opens at negative infinity.
                StockCompareColors.Add(new StockCompareGrid(start, band.EndValue, band.col));
                start = band.EndValue;
            }

            ToggleStockVisibilityCommand = new DelegateCommand(_ =>
            {
                var rendering = MainViewModel.SimulationData.Settings.Instance.RenderingSettings;
                // Any state other than Hidden counts as shown and is switched to Hidden; only
                // Hidden is switched to Shaded.
                rendering.StockVis = StockVisibility == true ? ComponentVisibility.Hidden : ComponentVisibility.Shaded;
                Changed(nameof(StockVisibility));
            });
            ToggleStlCompareVisibilityCommand = new DelegateCommand(_ =>
            {
                Custom.ShowStlCompareMesh = !Custom.ShowStlCompareMesh;
                Changed(nameof(StlCompareVisibility));
            });
        }

        /// <summary>
        /// Fetched on every access, so the properties always act on the custom settings of the
        /// current simulation data.
        /// </summary>
        private UbvsCustomSettings Custom => WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData);

        private void Changed(string propertyName)
        {
            OnPropertyChanged(propertyName);
            // Every change is followed by a redraw request, so the viewer shows the new value
            // without waiting for other input.
            MainViewModel.SimulationData.Settings.FireRedrawRequired();
        }

        public Unit Units => MainViewModel.SimulationData.Units;

        public float StockToLeave
        {
            get { return Custom.StockToLeave; }
            set
            {
                Custom.StockToLeave = value;
                Changed(nameof(StockToLeave));
            }
        }

        /// <summary>
        /// Never null: true for any stock state other than Hidden.
        /// </summary>
        public bool? StockVisibility => MainViewModel.SimulationData.Settings.Instance.RenderingSettings.StockVis != ComponentVisibility.Hidden;

        public bool? StlCompareVisibility => Custom.ShowStlCompareMesh;

        public ObservableCollection<StockCompareComboBoxItem> StockCompareComboBoxSource { get; } = new ObservableCollection<StockCompareComboBoxItem>();

        /// <summary>What the stock is compared with; null switches the comparison off.</summary>
        public StockCompareComboBoxItem StockCompareComboBoxSelectedItem
        {
            get { return stockCompareComboBoxSelectedItem; }
            set
            {
                stockCompareComboBoxSelectedItem = value;
                // A null item clears both the workpiece flag and the file path.
                Custom.UseWorkpieceForCompare = value?.UseWorkpiece == true;
                Custom.StockCompareSTLFile = value?.StlFilePath;
                Changed(nameof(StockCompareComboBoxSelectedItem));
            }
        }

        public ObservableCollection<StockCompareGrid> StockCompareColors { get; } = new ObservableCollection<StockCompareGrid>();

        public ICommand ToggleStockVisibilityCommand { get; }

        public ICommand ToggleStlCompareVisibilityCommand { get; }
    }
}
