using System;
using System.Linq;

namespace UBVS.WpfUtils {
  /// <summary>
  /// One value per simulation stream, indexed by the stream number. As text it lists the values
  /// in stream order, separated by " | ", an unset value as empty.
  /// </summary>
  public class StreamDependingData<T> {
    private readonly T[] values;

    public StreamDependingData(int streamCount) {
      if (streamCount < 0)
        throw new ArgumentOutOfRangeException(nameof(streamCount));
      values = new T[streamCount];
    }

    public int Count => values.Length;

    public T this[int stream] {
      get => values[stream];
      set => values[stream] = value;
    }

    public override string ToString() {
      return string.Join(" | ", values.Select(x => x?.ToString() ?? string.Empty));
    }
  }
}
