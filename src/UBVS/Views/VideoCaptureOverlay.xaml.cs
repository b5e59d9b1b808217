/*
 * Code-behind for the overlay: the constructor builds the XAML content. The control exposes a
 * VisualState dependency property of type ProcessState whose default is Ended.
 */
namespace UBVS.Views
{
	/// <summary>
	/// Interaction logic for VideoCaptureOverlay.xaml
	/// </summary>
	public partial class VideoCaptureOverlay
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public VideoCaptureOverlay()
		{
			InitializeComponent();
		}

		#region VisualState
		/// <summary>
		/// Identifies the VisualState.
		/// </summary>
		public static readonly System.Windows.DependencyProperty VisualStateProperty =
			System.Windows.DependencyProperty.Register(nameof(VisualState), typeof(ProcessState), typeof(VideoCaptureOverlay), new System.Windows.PropertyMetadata(ProcessState.Ended));

		/// <summary>
		/// Reads and writes go through the dependency property, so a value set by a binding or a
		/// style is seen here.
		/// </summary>
		public ProcessState VisualState
		{
			get => (ProcessState)base.GetValue(VisualStateProperty);
			set => base.SetValue(VisualStateProperty, value);
		}
		#endregion
	}
}
