using System;
using System.ComponentModel;
using MeldeRix.Util;
using UBVS.ViewModels.Interfaces;

namespace UBVS.WpfUtils {
  /// <summary>
  /// Base of the view models: property change notification, the UI context of the thread that
  /// created the view model, guarded execution of actions and the dispose pattern.
  /// </summary>
  public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable {
    /// <summary>
    /// UI context of the thread the view model was created on; work from other threads is
    /// marshalled through it.
    /// </summary>
    protected readonly WpfContext context = new WpfContext();

    private SkippingDispatcherTimer skippingDispatcherTimer;

    /// <summary>
    /// Runs redraw-like work on this view model's dispatcher, dropping stale requests; made when
    /// first used.
    /// </summary>
    protected SkippingDispatcherTimer SkippingDispatcherTimer => skippingDispatcherTimer ??= new SkippingDispatcherTimer(context.Dispatcher);

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// An empty property name tells bindings that every property of this object changed.
    /// </summary>
    protected void UpdateAllProperties() {
      OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Runs the action and returns whether it completed. A cancellation ends it quietly; any
    /// other exception goes to the global exception handler instead of the caller.
    /// </summary>
    protected bool ExecuteAction(Action action) {
      try {
        action();
        return true;
      }
      catch (OperationCanceledException) {
        return false;
      }
      catch (Exception e) {
        ExceptionHandler.GlobalInstance.ReportException(e);
        return false;
      }
    }

    /// <summary>
    /// Whether the validator accepts the value (returns no message). A rejected value's
    /// message is shown as an error, and the property is announced as changed so that the
    /// views show its kept value again.
    /// </summary>
    protected bool ValidateProperty(IWindowService windowService, string propertyName, Func<object, string> validator, object value) {
      var message = validator(value);
      if (message == null)
        return true;
      windowService?.ShowError(message, UbvsResources.Dialogs.ErrorDialogException_Title);
      OnPropertyChanged(propertyName);
      return false;
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Derived classes release what they hold and then call the base; nothing is held here.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
    }
  }
}
