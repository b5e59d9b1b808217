// Stand-in for Actipro's property grid and its primitives: the factory lists an object's browsable
// properties, and the grid shows those of its selected object, each as its name and a text box.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/propgrid", "ActiproSoftware.Windows.Controls.PropertyGrid")]

namespace ActiproSoftware.Windows.Controls.PropertyGrid
{
    /// <summary>
    /// The property grid: one row per property its data factory lists for the selected object, the
    /// property's name beside a text box bound to it. There are no categories or other editors.
    /// </summary>
    public class PropertyGrid : ItemsControl
    {
        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register(
            nameof(SelectedObject), typeof(object), typeof(PropertyGrid), new PropertyMetadata(null, OnListChanged));

        public static readonly DependencyProperty DataFactoryProperty = DependencyProperty.Register(
            nameof(DataFactory), typeof(TypeDescriptorFactory), typeof(PropertyGrid), new PropertyMetadata(null, OnListChanged));

        public object SelectedObject
        {
            get => GetValue(SelectedObjectProperty);
            set => SetValue(SelectedObjectProperty, value);
        }

        public TypeDescriptorFactory DataFactory
        {
            get => (TypeDescriptorFactory)GetValue(DataFactoryProperty);
            set => SetValue(DataFactoryProperty, value);
        }

        private static void OnListChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var grid = (PropertyGrid)d;
            grid.Items.Clear();
            foreach (var property in grid.DataFactory?.ListProperties(grid.SelectedObject) ?? new List<IPropertyDataAccessor>())
            {
                var editor = new TextBox();
                editor.SetBinding(TextBox.TextProperty, new Binding(property.ValueName) { Source = property.Target });
                grid.Items.Add(new DockPanel { Children = { new TextBlock { Text = property.ValueName }, editor } });
            }
        }
    }
}

namespace ActiproSoftware.Windows.Controls.PropertyGrid.Primitives
{
    /// <summary>Options of a data factory call; the stand-in has none.</summary>
    public class DataFactoryOptions
    {
    }

    /// <summary>Access to one property of a target object.</summary>
    public interface IPropertyDataAccessor
    {
        /// <summary>The object that has the property.</summary>
        object Target { get; }

        /// <summary>The property's name.</summary>
        string ValueName { get; }
    }

    /// <summary>Builds the property list of an object from its type descriptor.</summary>
    public class TypeDescriptorFactory
    {
        /// <summary>The properties the grid shows for the value.</summary>
        internal IList<IPropertyDataAccessor> ListProperties(object value) => GetProperties(value, new DataFactoryOptions());

        /// <summary>
        /// The browsable properties of the value, in type descriptor order; null for no value.
        /// </summary>
        protected virtual IList<IPropertyDataAccessor> GetProperties(object value, DataFactoryOptions options)
        {
            if (value == null)
                return null;
            return TypeDescriptor.GetProperties(value).Cast<PropertyDescriptor>()
                .Where(p => p.IsBrowsable)
                .Select(p => (IPropertyDataAccessor)new PropertyDescriptorDataAccessor(value, p))
                .ToList();
        }

        private sealed class PropertyDescriptorDataAccessor : IPropertyDataAccessor
        {
            public PropertyDescriptorDataAccessor(object target, PropertyDescriptor descriptor)
            {
                Target = target;
                ValueName = descriptor.Name;
            }

            public object Target { get; }

            public string ValueName { get; }
        }
    }
}
