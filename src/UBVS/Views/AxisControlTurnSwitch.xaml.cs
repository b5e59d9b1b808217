using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using UBVS.Controls;
using UBVS.WpfUtils;

namespace UBVS.Views
{
	/// <summary>
	/// Interaction logic for AxisControlTurnSwitch.xaml
	/// </summary>
	public partial class AxisControlTurnSwitch : ResourceDictionary
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public AxisControlTurnSwitch()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Gets the Stating Angle
		/// </summary>
		double BeginAngle
		{
			get
			{
				// The angles come from resources in this dictionary. The cast throws if a key
				// holds something other than a double.
				return (double)this["CircularPanelBeginAngle"];
			}
		}

		/// <summary>
		/// Gets the Ending Angle
		/// </summary>
		double EndAngle
		{
			get
			{
				return (double)this["CircularPanelEndAngle"];
			}
		}

		/// <summary>
		/// Gets the Maximum Angle
		/// </summary>
		double MaxAngle
		{
			get
			{
				return (double)this["CircularPanelMaxAngle"];
			}
		}

		/// <summary>
		/// Updates the switch outer dimension.
		/// </summary>
		private void UpdateSwitchSize(ListBox listBox)
		{
			//Find the size the container over all the child items.
			double itemMargin = 0;
			// The tallest item sets the margin, so the items arranged around the circle fit
			// outside the switch hole.
			foreach (var item in listBox.Items)
			{
				ListBoxItem lbItem = listBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;

				if (lbItem.ActualHeight > itemMargin)
					itemMargin = lbItem.ActualHeight;
			}

			//item margin is just extra space
			Grid switchHole = WPFTreeUtil.FindVisualChild<Grid>(listBox, (grid) => grid.Name.Equals("SwitchContainer"));
			if (switchHole != null)
			{
				switchHole.Margin = new Thickness(itemMargin);
			}
		}

		/// <summary>
		/// Updates the switch pointer angle
		/// </summary>
		private void UpdateSwitchAngle(ListBox listBox)
		{
			int selectedIndex = listBox.SelectedIndex;
			double angle = 0;
			if (selectedIndex >= 0)
			{
				angle = CircularPanel.AngleFromIndex(selectedIndex, listBox.Items.Count, BeginAngle, EndAngle, MaxAngle);
			}
			else
			{
				// With no selection the pointer rests at the begin angle.
				angle = BeginAngle;
			}

			Grid switchPointer = WPFTreeUtil.FindVisualChild<Grid>(listBox, (grid) => grid.Name.Equals("PointerContainer"));
			if (switchPointer != null)
			{
				switchPointer.RenderTransform = new RotateTransform(angle);
			}
		}

		/// <summary>
		/// Updates the angle of existing Item Containers.
		/// </summary>
		private void UpdateItemAngles(ListBox listBox)
		{
			//Set Item angle
			foreach (object item in listBox.Items)
			{
				// IndexOf returns the first match, so duplicate items get the same angle.
				var index = listBox.Items.IndexOf(item);
				if (index >= 0)
				{
					double angle = CircularPanel.AngleFromIndex(index, listBox.Items.Count, BeginAngle, EndAngle, MaxAngle);
					ListBoxItem listBoxItem = listBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
					// The item is rotated 90 degrees beyond its slot angle.
					listBoxItem.LayoutTransform = new RotateTransform(angle + 90);
				}
			}
		}

		/// <summary>
		/// Sets the listbox.selectedIndex to the item depending on mouse position.
		/// The selected index isnt' set if the mouse pointer distance from the parent center is too small.
		/// </summary>
		private void SetSelectedIndexFromMousePos(ListBox listBox, Point pos)
		{
			// This maps the point so the centre is 0 and the shorter side's edge is 1. For
			// example, on a 200x100 list box the radius is 50, and (150,50) becomes (1,0).
			double radius = Math.Min(listBox.ActualWidth, listBox.ActualHeight) / 2.0;

			pos.X = (pos.X - listBox.ActualWidth / 2.0) / radius;
			pos.Y = (pos.Y - listBox.ActualHeight / 2.0) / radius;

			//The threshold of 0.2 (i.e 20%)
			int switchIndex = -1;
			// This is a dead zone near the hub. A point within 0.2 on both axes (a square, not a
			// circle) leaves the selection unchanged.
			if (Math.Abs(pos.X) > 0.2 || Math.Abs(pos.Y) > 0.2)
			{
				// Atan2 gives -180..180 degrees, shifted here to 0..360. Screen Y grows downward,
				// so angles run clockwise: a point straight below the centre is 90.
				double angle = (Math.Atan2(pos.Y, pos.X) / Math.PI * 180);
				if (angle < 0)
				{
					angle += 360;
				}
				switchIndex = CircularPanel.IndexFromAngle(angle, listBox.Items.Count, BeginAngle, EndAngle, MaxAngle);
			}

			//This check is required because the angle returned from mouse (0-360) may not get translated into (0-switchCount) because the switch may have gaps (radiancebegin - radianceEnd)
			if (switchIndex >= 0 && switchIndex < listBox.Items.Count)
			{
				listBox.SelectedIndex = switchIndex;
			}
		}



		/// <summary>
		/// Handles the 'Loaded' routed event for an item in a turn switch
		/// </summary>
		private void ListBoxItem_Loaded(object sender, RoutedEventArgs e)
		{
			ListBox listBox = WpfUtils.WPFTreeUtil.FindVisualParent<ListBox>(sender as ListBoxItem);

			// The size is updated before the item angles, each time any item loads.
			UpdateSwitchSize(listBox);
			UpdateItemAngles(listBox);
		}

		/// <summary>
		/// Handles the 'SizeChanged' routed event for an item in a turn switch
		/// </summary>
		private void ListBoxItem_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			ListBox listBox = WpfUtils.WPFTreeUtil.FindVisualParent<ListBox>(sender as ListBoxItem);

			UpdateSwitchSize(listBox);
		}

		/// <summary>
		/// Handles the 'SelectionChanged' routed event for a turn switch
		/// </summary>
		private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateSwitchAngle(sender as ListBox);
		}

		/// <summary>
		/// Handles the loaded event for a pointer
		/// </summary>
		private void PointerContainer_Loaded(object sender, RoutedEventArgs e)
		{
			ListBox listBox = WpfUtils.WPFTreeUtil.FindVisualParent<ListBox>(sender as FrameworkElement);

			UpdateSwitchAngle(listBox);
		}

		/// <summary>
		/// Handles the 'MouseLeftButtonUp' event for the switch outer container
		/// </summary>
		private void SwitchContainer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			FrameworkElement container = sender as FrameworkElement;
			ListBox listBox = WpfUtils.WPFTreeUtil.FindVisualParent<ListBox>(container);

			Point pos = e.GetPosition(listBox);

			SetSelectedIndexFromMousePos(listBox, pos);
		}

		/// <summary>
		/// Handles the 'MouseLeftButtonDown' event for the switch pointer
		/// </summary>
		private void PointerContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			FrameworkElement pointerContainer = sender as FrameworkElement;
			// Capture keeps MouseMove arriving while the pointer is dragged off the element.
			Mouse.Capture(pointerContainer, CaptureMode.Element);
		}

		/// <summary>
		/// Handles the 'MouseLeftButtonUp' event for the switch pointer
		/// </summary>
		private void PointerContainer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			FrameworkElement pointerContainer = sender as FrameworkElement;
			Mouse.Capture(pointerContainer, CaptureMode.None);
		}

		/// <summary>
		/// Handles the 'MouseMove' event for the switch pointer.
		/// </summary>
		private void PointerContainer_MouseMove(object sender, MouseEventArgs e)
		{
			FrameworkElement pointerContainer = sender as FrameworkElement;

			// The selection follows the mouse only between button down and button up on this
			// element.
			if (Mouse.Captured == pointerContainer)
			{
				ListBox listBox = WpfUtils.WPFTreeUtil.FindVisualParent<ListBox>(pointerContainer);

				Point pos = e.GetPosition(listBox);

				//Called only if mouse is captured. If user wants to move away
				//while holding the button, they have to recapture it again
				SetSelectedIndexFromMousePos(listBox, pos);
			}
		}
	}
}
