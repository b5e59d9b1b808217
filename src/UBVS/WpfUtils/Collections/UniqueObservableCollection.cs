using System.Collections.ObjectModel;

namespace UBVS.WpfUtils.Collections {
  /// <summary>
  /// An observable collection that holds each item once: adding an item it already holds does
  /// nothing.
  /// </summary>
  public class UniqueObservableCollection<T> : ObservableCollection<T> {
    protected override void InsertItem(int index, T item) {
      if (!Contains(item)) {
        base.InsertItem(index, item);
      }
    }
  }
}
