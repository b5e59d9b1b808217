using System;
using System.Windows.Input;
using ActiproSoftware.Windows.Controls.Docking;
using UBVS.WpfUtils;

namespace UBVS.Controls
{
    /// <summary>
    /// Custom tool window that you can toggle to active/deactivate.
    /// This is done by hooking into the tool window label in the tabwell.
    /// Extending the functionality.
    /// </summary>
    public class ToggleToolWindow : ToolWindow
    {
        public ICommand ToggleCommand { get; set; }

        /// <summary>
        /// Called when this control is initialized and when the window owner is set
        /// for the first time.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInitialized(EventArgs e)
        {
            // Created in OnInitialized so the command exists before bindings in the tab label read
            // it.
            ToggleCommand = new DelegateCommand(param =>
            {
                // Toggles: an open window is closed, otherwise it is activated.
                if (IsOpen)
                {
                    Close();
                }
                else
                {
                    Activate();
                }
            });

            base.OnInitialized(e);
        }
    }
}
