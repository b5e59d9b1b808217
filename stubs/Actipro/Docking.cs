// Stand-in for Actipro's docking tool window: a plain content control that opens and closes.
using System.Windows;
using System.Windows.Controls;

namespace ActiproSoftware.Windows.Controls.Docking
{
    /// <summary>
    /// A tool window, open from the start. Closing collapses it; activating opens, shows and
    /// focuses it. There is no docking.
    /// </summary>
    public class ToolWindow : ContentControl
    {
        private static readonly DependencyPropertyKey IsOpenPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(IsOpen), typeof(bool), typeof(ToolWindow), new PropertyMetadata(true));

        public static readonly DependencyProperty IsOpenProperty = IsOpenPropertyKey.DependencyProperty;

        public bool IsOpen => (bool)GetValue(IsOpenProperty);

        public void Close()
        {
            SetValue(IsOpenPropertyKey, false);
            Visibility = Visibility.Collapsed;
        }

        public void Activate()
        {
            SetValue(IsOpenPropertyKey, true);
            Visibility = Visibility.Visible;
            Focus();
        }
    }
}
