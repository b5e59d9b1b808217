using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UBVS.Controls;
using UBVS.WpfUtils;

namespace UBVS.Views
{
	/// <summary>
	/// Interaction logic for SimulationProgressSliderTemplate.xaml
	/// </summary>
	public partial class SimulationProgressSliderTemplate : ResourceDictionary
	{
		/// <summary>
		/// Drag state is captured once at mouse down. Each move is measured from it, so truncation
		/// does not accumulate.
		/// </summary>
		private Point dragStartMousePos;
		private double dragStartSelectionStart;
		private double dragStartSelectionEnd;
		private bool isDragging;

		/// <summary>
		/// Handles the mouse down event for the timeline slider
		/// </summary>
		private void TimelineSliderSelectionRange_MouseDown(object sender, MouseButtonEventArgs e)
		{
			//Dragged selection range
			FrameworkElement rangeElement = sender as FrameworkElement;

			//Slider instance
			Slider slider = WpfUtils.WPFTreeUtil.FindVisualParent<Slider>(rangeElement);

			isDragging = true;
			Mouse.Capture(rangeElement);

			dragStartMousePos = e.GetPosition(slider);
			dragStartSelectionStart = slider.SelectionStart;
			dragStartSelectionEnd = slider.SelectionEnd;
		}

		/// <summary>
		/// Handles the mouse up event for the timeline slider
		/// </summary>
		private void TimelineSliderSelectionRange_MouseUp(object sender, MouseButtonEventArgs e)
		{
			isDragging = false;
			Mouse.Capture(null);
		}

		/// <summary>
		/// Handles the mouse move event for the timeline slider
		/// </summary>
		private void TimelineSliderSelectionRange_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// A release missed while the capture was lost leaves isDragging set; moves without the
			// button pressed drag nothing.
			if (isDragging && e.LeftButton == MouseButtonState.Pressed)
			{
				//Dragged selection range
				FrameworkElement rangeElement = sender as FrameworkElement;

				//Slider instance
				Slider slider = WpfUtils.WPFTreeUtil.FindVisualParent<Slider>(rangeElement);

				Point pos = e.GetPosition(slider);

				double movedDistance = pos.X - dragStartMousePos.X;
				double selectionRange = dragStartSelectionEnd - dragStartSelectionStart;
				// The dragged element's width spans selectionRange units. For example, 100 px over
				// a range of 20 is 5 px per unit, so a 23 px move gives 4 units, truncated toward
				// zero.
				int ticks = (int)(movedDistance / (rangeElement.ActualWidth / selectionRange));

				double endIndex = dragStartSelectionEnd + ticks;
				double startIndex = dragStartSelectionStart + ticks;

				// The selection must keep containing slider.Value, so it is shifted back while
				// keeping its length.
				if (startIndex > slider.Value)
				{
					startIndex = slider.Value;
					endIndex = startIndex + selectionRange;
				}
				else if (endIndex < slider.Value)
				{
					endIndex = slider.Value;
					startIndex = endIndex - selectionRange;
				}

				// This runs after the Value check, so Minimum and Maximum take precedence over
				// keeping Value inside.
				if (startIndex < slider.Minimum)
				{
					startIndex = slider.Minimum;
					endIndex = startIndex + selectionRange;
				}
				else if (endIndex > slider.Maximum)
				{
					endIndex = slider.Maximum;
					startIndex = endIndex - selectionRange;
				}

				slider.SelectionStart = startIndex;
				slider.SelectionEnd = endIndex;
			}
		}
	}
}
