/*
 * Dialog view model that edits the SmartMeasure font name and size from the rendering settings.
 * The constructor copies both values into private fields and lists the installed font families.
 * The bindable properties change only these copies. OK writes the copies back and closes. Cancel
 * restores the settings through the base class's tracker, fires a settings-changed event with
 * ConditionsUpdated set, and closes.
 */
using System.Collections.ObjectModel;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Input;
using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.WpfUtils;
using UbvsResources;
using VELDEREL.Model;

namespace UBVS.ViewModels
{
    public class SmartMeasureFontSettingsViewModel : SettingsViewModelBase
    {
        private string dialogWindowFont;
        private int dialogWindowFontSize;
        private DelegateCommand _OkCommand;
        private DelegateCommand _CancelCommand;

        public ObservableCollection<string> AvailableFonts { get; private set; }

        public string SelectedFont
        {
            get => dialogWindowFont;
            set
            {
                dialogWindowFont = value;
                OnPropertyChanged(nameof(SelectedFont));
            }
        }

        public int FontSize
        {
            get => dialogWindowFontSize;
            set
            {
                dialogWindowFontSize = value;
                OnPropertyChanged(nameof(FontSize));
            }
        }

        public SmartMeasureFontSettingsViewModel(IMainViewModel mainViewModel, DataProvider dataProvider)
          : base(mainViewModel, dataProvider)
        {
            // If the stored size has a fractional part, the cast drops it; 10.5 shows as 10.
            dialogWindowFontSize = (int)dataProvider.Settings.Instance.RenderingSettings.SmartMeasureFontSize;
            dialogWindowFont = dataProvider.Settings.Instance.RenderingSettings.SmartMeasureFont.ToString();
            LoadFonts();
        }

        private void LoadFonts()
        {
            using (InstalledFontCollection installedFonts = new InstalledFontCollection())
            {
                // The family names are copied into strings, so the list stays usable after the
                // font collection is disposed.
                AvailableFonts = new ObservableCollection<string>(installedFonts.Families.Select(f => f.Name).ToList());
                // This goes through the setter so the change is raised once AvailableFonts exists.
                // The saved font is not checked against the list.
                SelectedFont = dialogWindowFont;
            }
        }

        private bool ApplyCanOk(object parameter)
        {
            return true;
        }

        private void ApplyOk(object parameter)
        {
            // Only this method writes the edited copies into the settings.
            dataProvider.Settings.Instance.RenderingSettings.SmartMeasureFont = new StringSettingsWrapper(dialogWindowFont);
            dataProvider.Settings.Instance.RenderingSettings.SmartMeasureFontSize = dialogWindowFontSize;
            RequestClose();
        }

        private void ApplyCancel(object parameter)
        {
            ExecuteAction(() =>
            {
                // The restored settings are announced through the changed event so that listeners
                // pick up the reverted values.
                versionizedSettings.Restore();
                settingsProvider.FireSimulationSettingsChanged(new UbvsSimulationSettingsChangedEventArgs()
                {
                    ConditionsUpdated = true
                });
                RequestClose();
            });
        }

        public ICommand OkCommand
        {
            get
            {
                // The command is created on first access and reused after that. ApplyCanOk always
                // allows OK.
                if (_OkCommand == null)
                {
                    _OkCommand = new DelegateCommand(ApplyOk, ApplyCanOk);
                }

                return _OkCommand;
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (_CancelCommand == null)
                {
                    // Cancel has no can-execute check.
                    _CancelCommand = new DelegateCommand(ApplyCancel);
                }

                return _CancelCommand;
            }
        }
    }
}
