using System.Collections.ObjectModel;

namespace UBVS.WpfUtils.Collections
{
    /// <summary>
    /// Observable collection that holds each item at most once: adding, inserting or setting an
    /// item it already holds leaves the collection unchanged.
    /// </summary>
    public class UniqueObservableCollection<T> : ObservableCollection<T>
    {
        protected override void InsertItem(int index, T item)
        {
            if (!Contains(item))
                base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            if (!Contains(item))
                base.SetItem(index, item);
        }
    }
}
