/*
 * A property grid descriptor factory that reorders the base factory's properties by the class
 * hierarchy of their declaring types. Properties declared on a base class come before those
 * declared on a derived class.
 */
using ActiproSoftware.Windows.Controls.PropertyGrid.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UBVS.WpfUtils.PropertyGrid {
  public class OrderingTypeDescriptorFactory : TypeDescriptorFactory {
    protected override IList<IPropertyDataAccessor> GetProperties(object value, DataFactoryOptions options) {
      var properties = base.GetProperties(value, options);
      if (properties == null)
        return null;

      // ordering the properties by the class hierarchy of their declaring types
      var propertiesOrdered = properties.OrderBy(x => x.Target.GetType().GetProperty(x.ValueName).DeclaringType, new ClassHierarchyOrderer());
      if (propertiesOrdered == null)
        return null;
      return propertiesOrdered.ToList();
    }

    private class ClassHierarchyOrderer : IComparer<Type> {
      public int Compare(Type x, Type y) {
        // For example, Compare(Derived, Base) returns 1, so properties declared on Derived sort
        // after those declared on Base.
        if (x.IsSubclassOf(y))
          return 1;
        if (y.IsSubclassOf(x))
          return -1;
        return 0;
      }
    }
  }
}
