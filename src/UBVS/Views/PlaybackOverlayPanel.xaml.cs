/*
 * Forwards a slider's drag-start, drag-move and drag-end events from the XAML to the simulation
 * view model, reached through the MultiSessionMainViewModel held as DataContext.
 */
using System.Windows.Controls;
using UBVS.ViewModels;

namespace UBVS.Views
{
    public partial class PlaybackOverlayPanel : UserControl
    {
        public PlaybackOverlayPanel()
        {
            // Loads the XAML markup, which attaches the slider to the three drag handlers below.
            this.InitializeComponent();
        }

        /// <summary>
        /// Runs between DragStarted and DragCompleted, once for each move of the slider's thumb.
        /// </summary>
        private void BookmarkedSlider_DragDelta(object sender, System.Windows.RoutedEventArgs e)
        {
            (this.DataContext as MultiSessionMainViewModel).MainViewModel.SimulationViewModel.OperationSlider_DragDelta();
        }

        private void BookmarkedSlider_DragStarted(object sender, System.Windows.RoutedEventArgs e)
        {
            (this.DataContext as MultiSessionMainViewModel).MainViewModel.SimulationViewModel.OperationSlider_DragStarted();
        }

        private void BookmarkedSlider_DragCompleted(object sender, System.Windows.RoutedEventArgs e)
        {
            (this.DataContext as MultiSessionMainViewModel).MainViewModel.SimulationViewModel.OperationSlider_DragCompleted();
        }
    }
}
