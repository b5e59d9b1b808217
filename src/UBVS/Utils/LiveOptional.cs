using System;
using MeldeRix.Util;

namespace UBVS.Utils
{
  /// <summary>
  /// An optional read from its source each time it is asked, so whoever holds it sees a value
  /// that arrives later.
  /// </summary>
  public class LiveOptional<T> : IOptional<T>
  {
    private readonly Func<Optional<T>> read;

    public LiveOptional(Func<Optional<T>> read)
    {
      this.read = read;
    }

    public bool HasValue => read().HasValue;
    public T Value => read().Value;
    public void Match(Action<T> some) => read().Match(some);
    public void Match(Action<T> some, Action none) => read().Match(some, none);
    public TResult Match<TResult>(Func<T, TResult> some, Func<TResult> none) => read().Match(some, none);
    public T GetValueOrDefault() => read().GetValueOrDefault();
  }
}
