using System;
using System.Windows.Markup;

namespace UBVS.WpfUtils {
  /// <summary>
  /// Base of the value converters: as a markup extension a converter can be written inline in
  /// XAML, e.g. Converter={local:UnitStringConverter}, without a resource entry.
  /// </summary>
  public abstract class BaseConverter : MarkupExtension {
    public override object ProvideValue(IServiceProvider serviceProvider) {
      return this;
    }
  }
}
