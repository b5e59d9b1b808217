using System;
using System.Windows;
using System.Windows.Media;

namespace UBVS.WpfUtils {
  /// <summary>
  /// Searches of the visual tree.
  /// </summary>
  public static class WPFTreeUtil {
    /// <summary>
    /// The nearest visual ancestor of type T, not the element itself; null if there is none or
    /// the element is null.
    /// </summary>
    public static T FindVisualParent<T>(DependencyObject element) where T : DependencyObject {
      var parent = element == null ? null : GetParent(element);
      while (parent != null && !(parent is T))
        parent = GetParent(parent);
      return (T)parent;
    }

    /// <summary>
    /// The first descendant of type T matching the predicate, searched depth first; null if none.
    /// </summary>
    public static T FindVisualChild<T>(DependencyObject element, Func<T, bool> predicate) where T : DependencyObject {
      if (element == null)
        return null;
      int count = VisualTreeHelper.GetChildrenCount(element);
      for (int i = 0; i < count; i++) {
        var child = VisualTreeHelper.GetChild(element, i);
        if (child is T typed && predicate(typed))
          return typed;
        var found = FindVisualChild(child, predicate);
        if (found != null)
          return found;
      }
      return null;
    }

    /// <summary>
    /// Visual parent where there is one; elements outside a visual tree, such as content of a
    /// popup or of a flow document, fall back to their logical parent.
    /// </summary>
    private static DependencyObject GetParent(DependencyObject element) {
      if (element is Visual || element is System.Windows.Media.Media3D.Visual3D) {
        var parent = VisualTreeHelper.GetParent(element);
        if (parent != null)
          return parent;
      }
      return LogicalTreeHelper.GetParent(element);
    }
  }
}
