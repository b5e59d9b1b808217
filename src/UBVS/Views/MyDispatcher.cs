/*
 * Runs actions through a WPF context on the UI thread when required. Any exception an action
 * throws is collected and rethrown on the calling side as an AggregateException.
 */
using MeldeRix.Util;
using System;
using System.Reflection;
using UBVS.WpfUtils;
using MeldeRix;
using System.Windows.Threading;

namespace UBVS.Views
{
  internal class MyDispatcher : IDispatcher
  {
    // wrapper around the WPF context to provide a uniform way of invoking code on the UI thread

    private readonly WpfContext context = new WpfContext();

    public void InvokeIfRequired(Action action)
    {
      var exceptionCache = new ExceptionCache();

      context.InvokeIfRequired(() =>
        {
          try
          {
            // DynamicInvoke wraps thrown exceptions in a TargetInvocationException, so the catch
            // unwraps the inner exception.
            action.DynamicInvoke();
          }
          catch (TargetInvocationException e)
          {
            ExceptionUtils.PreserveStackTrace(e.InnerException);
            exceptionCache.Cache(e.InnerException);
          }
        });

      // This is read only after the context call returns. Nothing is thrown when no exception was
      // cached.
      var exceptions = exceptionCache.GetCachedExceptions();
      if (exceptions != null)
        throw new AggregateException(exceptions);
    }

    public void InvokeIfRequired(Action<object> action, object param)
    {
      // The parameter is captured in a closure, so both overloads share one exception path.
      InvokeIfRequired(() => action(param));
    }
  }
}
