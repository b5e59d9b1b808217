// Stand-in for Actipro's edit boxes and their data grid column: the colour shows and edits as text.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ActiproSoftware.Windows.Controls.Editors
{
    /// <summary>
    /// An edit box made of parts: here a text box. The default part group's visibility is kept; the
    /// stand-in draws no part groups.
    /// </summary>
    public class PartEditBox : TextBox
    {
        public static readonly DependencyProperty DefaultPartGroupVisibilityProperty = DependencyProperty.Register(
            nameof(DefaultPartGroupVisibility), typeof(Visibility), typeof(PartEditBox), new PropertyMetadata(Visibility.Visible));

        public Visibility DefaultPartGroupVisibility
        {
            get => (Visibility)GetValue(DefaultPartGroupVisibilityProperty);
            set => SetValue(DefaultPartGroupVisibilityProperty, value);
        }
    }
}

namespace ActiproSoftware.Windows.Controls.Editors.Interop.DataGrid
{
    using ActiproSoftware.Windows.Controls.Editors;

    /// <summary>
    /// Data grid column of colours. Each cell is an edit box bound to the column's binding, read
    /// only outside editing; WPF's colour converter turns the colour into text and back.
    /// </summary>
    public class DataGridColorColumn : DataGridBoundColumn
    {
        protected virtual PartEditBox GenerateEditBox(bool isEditing, DataGridCell cell)
        {
            var box = new PartEditBox { IsReadOnly = !isEditing };
            if (Binding != null)
                BindingOperations.SetBinding(box, TextBox.TextProperty, Binding);
            return box;
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            return GenerateEditBox(false, cell);
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            return GenerateEditBox(true, cell);
        }
    }
}
