/*
 * Brackets expensive work for callers. Entering an area may enter a busy-cursor area, and the job
 * overload also raises ProgressChanged with progress 0. The returned notifier holds the matching
 * leave action: it leaves the busy area and, for jobs, then raises progress 1 with the same job,
 * thread flag and id.
 */
using MeldeRix;
using System;

namespace UBVS.Model
{
  public class ExpensiveComputationHandler : IExpensiveComputationHandler
  {
    private readonly IBusyCursorContext busyCursorContext;
    private readonly Func<bool> showBusyCursor;

    public ExpensiveComputationHandler(IBusyCursorContext busyCursorContext, Func<bool> showBusyCursor)
    {
      this.busyCursorContext = busyCursorContext;
      this.showBusyCursor = showBusyCursor;
    }

    public ExpensiveAreaLeaveNotifier EnterExpensiveArea(bool isUiThread)
    {
      // The callback is read once here and the captured result is reused on leave, so
      // EnterBusyArea and LeaveBusyArea stay paired even if the callback's answer changes in
      // between.
      bool showBusyCursor = this.showBusyCursor.Invoke();
      DoEnterExpensiveArea(isUiThread, showBusyCursor);

      return new MyExpensiveAreaLeaveNotifier(() => DoLeaveExpensiveArea(isUiThread, showBusyCursor));
    }

    public ExpensiveAreaLeaveNotifier EnterExpensiveArea(bool isUiThread, ExpensiveComputationJobType job, object id)
    {
      // Reuses the plain overload so the busy-cursor handling is done once and is undone by
      // disposing this inner notifier.
      var innerLeaveNotifier = EnterExpensiveArea(isUiThread);
      DoEnterExpensiveArea(isUiThread, job, id);

      return new MyExpensiveAreaLeaveNotifier(() =>
      {
        // The busy area is left before progress 1 is reported, the same order in which entering
        // did busy cursor first, then progress 0.
        innerLeaveNotifier.Dispose();
        DoLeaveExpensiveArea(isUiThread, job, id);
      });
    }

    private void DoEnterExpensiveArea(bool isUiThread, bool showBusyCursor)
    {
      if (showBusyCursor)
        busyCursorContext.EnterBusyArea(isUiThread);
    }

    private void DoLeaveExpensiveArea(bool isUiThread, bool showBusyCursor)
    {
      if (showBusyCursor)
        busyCursorContext.LeaveBusyArea(isUiThread);
    }

    private void DoEnterExpensiveArea(bool isUiThread, ExpensiveComputationJobType job, object id)
    {
      ProgressChanged?.Invoke(this, new ExpensiveComputationProgressEventArgs { Job = job, IsUIThread = isUiThread, Progress = 0, Id = id });
    }

    private void DoLeaveExpensiveArea(bool isUiThread, ExpensiveComputationJobType job, object id)
    {
      ProgressChanged?.Invoke(this, new ExpensiveComputationProgressEventArgs { Job = job, IsUIThread = isUiThread, Progress = 1, Id = id });
    }

    public event EventHandler<ExpensiveComputationProgressEventArgs> ProgressChanged;

    /// <summary>
    /// Adapts a lambda to the abstract notifier so each overload can capture its own leave steps.
    /// </summary>
    private class MyExpensiveAreaLeaveNotifier : ExpensiveAreaLeaveNotifier
    {
      private readonly Action leaveAction;

      public MyExpensiveAreaLeaveNotifier(Action leaveAction)
      {
        this.leaveAction = leaveAction;
      }

      protected override void DoLeaveExpensiveArea()
      {
        leaveAction.Invoke();
      }
    }
  }
}
