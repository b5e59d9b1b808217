using System;
using System.ComponentModel;
using System.Reflection;

namespace UBVS.WpfUtils.PropertyGrid {
  /// <summary>
  /// Display name read from a resource table: the public static string property named by the key
  /// on the resource type, in the UI culture at the time it is read.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
  public class DisplayNameByResourceAttribute : DisplayNameAttribute {
    public DisplayNameByResourceAttribute(string resourceKey, Type resourceType) {
      ResourceKey = resourceKey;
      ResourceType = resourceType;
    }

    public string ResourceKey { get; }

    public Type ResourceType { get; }

    /// <summary>
    /// Throws when the resource type has no such string property, so a renamed key shows up
    /// at once instead of as a blank label.
    /// </summary>
    public override string DisplayName {
      get {
        var property = ResourceType.GetProperty(ResourceKey, BindingFlags.Public | BindingFlags.Static);
        if (property == null || property.PropertyType != typeof(string))
          throw new InvalidOperationException(string.Format("{0} has no string resource {1}.", ResourceType.FullName, ResourceKey));
        return (string)property.GetValue(null);
      }
    }
  }
}
