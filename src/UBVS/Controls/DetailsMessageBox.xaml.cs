/*
 * Shows a modal dialog with a message, a details text box and a system icon, and returns the
 * button the user pressed. The static Show creates the window and calls the private ShowDialog
 * overload. That overload fills the controls, sets which buttons are visible, then blocks in
 * Window.ShowDialog. Each button handler stores its result in enumDialogResult before closing, and
 * that field is returned once the window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Icon = System.Drawing.Icon;
using System.Drawing;
using MessageBox = System.Windows.MessageBox;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace UBVS.Controls
{
    public partial class DetailsMessageBox : Window
    {
        /// <summary>
        /// Stays at its default, MessageBoxResult.None, if the window closes without any button
        /// handler running.
        /// </summary>
        MessageBoxResult enumDialogResult;

        public static MessageBoxResult Show(Window owner, string message, string title, string details, MessageBoxButton buttons, MessageBoxImage image)
        {
            DetailsMessageBox messageBoxDialog = new DetailsMessageBox();
            return messageBoxDialog.ShowDialog(owner, message, title, details, buttons, image);
        }

        private DetailsMessageBox()
        {
            this.InitializeComponent();
        }

        #region Event Handlers

        //capture the buttons clicked then close the window
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.enumDialogResult = MessageBoxResult.OK;
            this.Close();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            this.enumDialogResult = MessageBoxResult.Yes;
            this.Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            this.enumDialogResult = MessageBoxResult.No;
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.enumDialogResult = MessageBoxResult.Cancel;
            this.Close();
        }
        #endregion Event Handlers

        private MessageBoxResult ShowDialog(Window owner, string message, string title, string details, MessageBoxButton buttons, MessageBoxImage image)
        {
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // A null owner is accepted; Owner is then left unset.
            if (owner != null)
            {
                this.Owner = owner;
            }
            this.Title = title;

            this.MessageTextBlock.Text = message;
            this.DetailsTextBox.Text = details;
            this.Image.Source = this.GetImage(image);

            // Runs before the window is shown, so an unsupported button set throws without the
            // dialog ever appearing.
            this.EnableButtons(buttons);

            // Blocks until the window closes, either from a button handler or by the user.
            this.ShowDialog();

            return this.enumDialogResult;
        }

        private void EnableButtons(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                // Only the OK layout is handled: OK is visible and the other three buttons are
                // collapsed; any other MessageBoxButton value throws NotImplementedException.
                case MessageBoxButton.OK:
                    this.OKButton.Visibility = Visibility.Visible;
                    this.NoButton.Visibility = Visibility.Collapsed;
                    this.CancelButton.Visibility = Visibility.Collapsed;
                    this.YesButton.Visibility = Visibility.Collapsed;
                    break;

                default:
                    throw new NotImplementedException("button setting not implemented");
            }
        }

        private ImageSource GetImage(MessageBoxImage image)
        {
            Icon icon;
            // MessageBoxImage aliases share values (Information equals Asterisk, Error and Stop
            // equal Hand, Warning equals Exclamation), so these five cases match every named
            // member, and only an unnamed value reaches the default case.
            switch (image)
            {
                case MessageBoxImage.Asterisk:
                    icon = SystemIcons.Information;
                    break;
                case MessageBoxImage.Hand:
                    icon = SystemIcons.Error;
                    break;
                case MessageBoxImage.Exclamation:
                    icon = SystemIcons.Warning;
                    break;
#pragma warning disable 0618
                case MessageBoxImage.None:
#pragma warning restore 0618
                    icon = SystemIcons.WinLogo;
                    break;
                case MessageBoxImage.Question:
                    icon = SystemIcons.Question;
                    break;
                default:
                    throw new InvalidOperationException("invalid message box icon");
            }

            // Converts the GDI icon handle into a WPF ImageSource at the icon's own size, since
            // Int32Rect.Empty takes the whole image and the empty size options apply no scaling.
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
        }
    }
}
