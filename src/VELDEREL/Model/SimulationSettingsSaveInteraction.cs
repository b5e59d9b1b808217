using MeldeRix;
using System.IO;
using UBVS.ViewModels.Interfaces;
using UBVS.Model;

namespace VELDEREL.Model
{
    /// <summary>Handles the interaction needed to save simulation settings.</summary>
    static class SimulationSettingsSaveInteraction
    {
        /// <summary>
        /// Saves the simulation settings (<see cref="SimulationSettings"/>) from the data provider, after asking the user to
        /// specify a file name. 
        /// </summary>
        /// <param name="dataProvider">The data provider.</param>
        /// <param name="windowService">The window service, used to ask the user for a file name to save the settings into.</param>
        /// <returns><c>true</c> if the settings were successfully saved, <c>false</c> otherwise.</returns>
        public static bool WriteSimulationParameters(DataProvider dataProvider, IWindowService windowService)
        {
            // The configured XML settings path supplies the suggested file name, folder and
            // extension, so the dialog opens where defaults normally live.
            string defaultFileName = WelrivikUtil.GetWelrivikStartupInfo(dataProvider).PathInfo.PathToXmlSettings;

            string selectedFileName = windowService.ShowSaveDialog(
                VelderelResources.Dialogs.FileDialogSaveDefaults_Filter,
                VelderelResources.Dialogs.FileDialogSaveDefaults_Title,
                Path.GetFileName(defaultFileName),
                Path.GetDirectoryName(defaultFileName),
                Path.GetExtension(defaultFileName),
                false,
                true);

            // A null result means the user cancelled the dialog; nothing is written and the method
            // reports false.
            if (selectedFileName != null)
            {
                // Any exception from opening or writing the file propagates to the caller instead
                // of turning into a false return.
                WriteSimulationParameters(dataProvider, selectedFileName);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Saves the simulation settings (<see cref="SimulationSettings"/>) from the data provider into the specified
        /// file.
        /// </summary>
        /// <param name="dataProvider">The data provider.</param>
        /// <param name="filePath">The file path to save the settings into.</param>
        public static void WriteSimulationParameters(DataProvider dataProvider, string filePath)
        {
            // StreamWriter creates the file or overwrites an existing one, and disposing it
            // flushes the serialized settings before returning.
            using (TextWriter xmlWriter = new StreamWriter(filePath))
            {
                dataProvider.Settings.Serialize(xmlWriter);
            }
        }
    }
}
