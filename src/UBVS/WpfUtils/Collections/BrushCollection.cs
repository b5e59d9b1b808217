using System.Collections.ObjectModel;
using System.Windows.Media;

namespace UBVS.WpfUtils.Collections {
  /// <summary>
  /// Observable list of brushes, e.g. the colours of the intervals of a bar, so that XAML can
  /// fill it and controls redraw when it changes.
  /// </summary>
  public class BrushCollection : ObservableCollection<Brush> {
  }
}
