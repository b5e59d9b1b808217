/*
 * Handles events for combo boxes inside a TextBox's template by pushing the typed text to the
 * TextBox's Text binding and keeping a numerically sorted drop-down list. Any key other than
 * Return sets Tag to true to mark the text as edited. Return, or losing focus, then adds the
 * parsed value to the items and clears the flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Controls.Primitives;

namespace UBVS.Views
{
	/// <summary>
	/// Interaction logic for AxisControlComboBox.xaml
	/// </summary>
	public partial class AxisControlComboBox : ResourceDictionary
	{
		/// <summary>
		/// Numbers that are equal compare as 0, so the SortedSet keeps only one of "5" and "5.0".
		/// </summary>
		class DoubleStringComparer: IComparer<string>
		{
			public int Compare(string x, string y)
			{
				float xValue = (float)WpfUtils.NumericStringBinding<float>.GetValueFromText(x);
				float yValue = (float)WpfUtils.NumericStringBinding<float>.GetValueFromText(y);

				return xValue.CompareTo(yValue);
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public AxisControlComboBox()
		{
			InitializeComponent();
		}

		private void ComboBox_LostFocus(object sender, RoutedEventArgs e)
		{
			UpdateMostRecentlyUsedItems(sender as ComboBox);
		}

		private void ComboBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			ComboBox comboBox = sender as ComboBox;
			if (e.Key == Key.Return)
			{
				UpdateSource(comboBox);
				UpdateMostRecentlyUsedItems(comboBox);
				// Marking the key handled stops the combo box from also processing Return.
				e.Handled = true;
			}
			else
			{
				comboBox.Tag = true;
			}
		}

		private void PART_Popup_Closed(object sender, EventArgs e)
		{
			Popup popup = sender as Popup;
			// The combo box is found by walking up from the popup's logical parent.
			ComboBox comboBox = WpfUtils.WPFTreeUtil.FindVisualParent<ComboBox>(LogicalTreeHelper.GetParent(popup) as FrameworkElement);

			UpdateSource(comboBox);
		}

		private void UpdateSource(ComboBox cmbBox)
		{
			TextBox textBox = cmbBox.TemplatedParent as TextBox;
			BindingExpression binding = textBox.GetBindingExpression(TextBox.TextProperty);
			if (binding != null)
			{
				binding.UpdateSource();
			}
		}

		void UpdateMostRecentlyUsedItems(ComboBox cmbBox)
		{
			if (cmbBox.Tag != null && (bool)cmbBox.Tag)
			{
				Double? newValue = WpfUtils.NumericStringBinding<Single>.GetValueFromText(cmbBox.Text);
				if (newValue != null)
				{
					IEnumerable itemsSrc = cmbBox.ItemsSource;
					// Example: the items "1" and "5" plus the typed "2.5" give "1", "2.5", "5".
					SortedSet<string> strSet = new SortedSet<string>(new DoubleStringComparer());
					if (itemsSrc != null)
					{
						//This copies the items to the SortedSet;
						foreach (object item in itemsSrc)
						{
							strSet.Add(item as string);
						}
					}
					strSet.Add(cmbBox.Text);

					cmbBox.ItemsSource = strSet;
					// Clearing the flag stops a later LostFocus from adding the same text again.
					cmbBox.Tag = false;
				}
			}
		}
	}
}
