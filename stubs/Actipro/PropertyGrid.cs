// Stand-in for Actipro's property grid primitives: the factory lists an object's browsable properties.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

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
