using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace UBVS.WpfUtils {
  /// <summary>
  /// The UI thread's dispatcher, for running code there from any thread.
  /// </summary>
  public class WpfContext {
    /// <summary>
    /// Binds to the dispatcher of the calling thread, so create it on the UI thread.
    /// </summary>
    public WpfContext() : this(Dispatcher.CurrentDispatcher) {
    }

    public WpfContext(Dispatcher dispatcher) {
      Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public Dispatcher Dispatcher { get; }

    private bool IsUiThread => Dispatcher.CheckAccess();

    /// <summary>
    /// Runs the action on the UI thread and waits for it; its exception reaches the caller.
    /// </summary>
    public void Invoke(Action action) {
      if (IsUiThread)
        action();
      else
        Dispatcher.Invoke(DispatcherPriority.Send, action);
    }

    /// <summary>
    /// Same as Invoke: runs directly on the UI thread, else waits for the dispatcher.
    /// </summary>
    public void InvokeIfRequired(Action action) {
      Invoke(action);
    }

    public T InvokeIfRequired<T>(Func<T> func) {
      if (IsUiThread)
        return func();
      return (T)Dispatcher.Invoke(DispatcherPriority.Send, func);
    }

    /// <summary>
    /// Queues the action on the UI thread, even when called from it; the task completes or
    /// faults with the action.
    /// </summary>
    public Task InvokeAsync(Action action, DispatcherPriority priority = DispatcherPriority.Normal) {
      return Dispatcher.InvokeAsync(action, priority).Task;
    }

    /// <summary>
    /// Runs the action at once on the UI thread (its exception reaches the caller), else queues
    /// it there without waiting.
    /// </summary>
    public Task InvokeAsyncIfRequired(Action action, DispatcherPriority priority = DispatcherPriority.Normal) {
      if (!IsUiThread)
        return InvokeAsync(action, priority);
      action();
      return Task.CompletedTask;
    }
  }
}
