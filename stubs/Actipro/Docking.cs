// Stand-in for Actipro's docking: a dock site that holds its tool windows, and the tool window, a
// plain headered content control that opens and closes.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/docking", "ActiproSoftware.Windows.Controls.Docking")]

namespace ActiproSoftware.Windows.Controls.Docking
{
    /// <summary>The dock site: its tool windows one below the other. There is no docking.</summary>
    public class DockSite : ItemsControl
    {
    }

    /// <summary>
    /// A tool window, open from the start, with its title as header. Closing collapses it;
    /// activating opens, shows and focuses it.
    /// </summary>
    public class ToolWindow : GroupBox
    {
        private static readonly DependencyPropertyKey IsOpenPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(IsOpen), typeof(bool), typeof(ToolWindow), new PropertyMetadata(true));

        public static readonly DependencyProperty IsOpenProperty = IsOpenPropertyKey.DependencyProperty;

        public bool IsOpen => (bool)GetValue(IsOpenProperty);

        public string Title
        {
            get => Header as string;
            set => Header = value;
        }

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
