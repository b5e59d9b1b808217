using System;
using System.Globalization;

namespace UBVS.WpfUtils {
  /// <summary>
  /// Reads numbers of type T from text the user typed.
  /// </summary>
  public static class NumericStringBinding<T> where T : struct, IConvertible {
    /// <summary>
    /// The number in the text, in the current culture or else the invariant one, rounded to the
    /// precision of T; null when the text is no finite number or does not fit into T.
    /// </summary>
    public static double? GetValueFromText(string text) {
      if (string.IsNullOrWhiteSpace(text))
        return null;
      const NumberStyles styles = NumberStyles.Float;
      if (!double.TryParse(text, styles, CultureInfo.CurrentCulture, out double value)
        && !double.TryParse(text, styles, CultureInfo.InvariantCulture, out value))
        return null;
      try {
        var typed = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        var result = Convert.ToDouble(typed, CultureInfo.InvariantCulture);
        return double.IsNaN(result) || double.IsInfinity(result) ? (double?)null : result;
      }
      catch (OverflowException) {
        return null;
      }
    }
  }
}
