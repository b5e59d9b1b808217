using System;
using System.Windows.Input;

namespace UBVS.WpfUtils {
  /// <summary>
  /// Command that runs a delegate. Without a canExecute delegate it can always execute.
  /// </summary>
  public class DelegateCommand : ICommand {
    private readonly Action<object> execute;
    private readonly Func<object, bool> canExecute;
    private EventHandler canExecuteChanged;

    public DelegateCommand(Action<object> execute, Func<object, bool> canExecute = null) {
      this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
      this.canExecute = canExecute;
    }

    /// <summary>
    /// Listeners hear RaiseCanExecuteChanged and, when there is a canExecute delegate, WPF's
    /// requery after user input, so conditions that change silently are picked up too.
    /// </summary>
    public event EventHandler CanExecuteChanged {
      add {
        canExecuteChanged += value;
        if (canExecute != null)
          AddRequery(value);
      }
      remove {
        canExecuteChanged -= value;
        if (canExecute != null)
          RemoveRequery(value);
      }
    }

    public bool CanExecute(object parameter) {
      return canExecute == null || canExecute(parameter);
    }

    public void Execute(object parameter) {
      execute(parameter);
    }

    public void RaiseCanExecuteChanged() {
      canExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    // CommandManager lives in PresentationCore; kept in their own methods so that code which
    // never subscribes (as off WPF) does not load it.
    private static void AddRequery(EventHandler handler) {
      CommandManager.RequerySuggested += handler;
    }

    private static void RemoveRequery(EventHandler handler) {
      CommandManager.RequerySuggested -= handler;
    }
  }
}
