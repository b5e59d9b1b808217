/*
 * Runs a registered action whenever the watched object raises PropertyChanged for one of that
 * action's property names. IsFiring is true while an action runs. Dispose unsubscribes and empties
 * the map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MeldeRix.Util;

namespace UBVS.WpfUtils {
  static class PropertyChangedExtension {
    /// <summary>
    /// True when the event's property name equals the member name of any given expression.
    /// </summary>
    public static bool IsProperty<TResult>(this PropertyChangedEventArgs args, params System.Linq.Expressions.Expression<Func<TResult>>[] exprs) {
      return exprs.Any(expr => MemberName.For(expr).Equals(args.PropertyName));
    }
  }

  public class PropertyChangedHandler : IDisposable {
    private readonly INotifyPropertyChanged notifyPropertyChanged;
    public bool IsFiring { get; private set; }
    private readonly Dictionary<string, Action> map = new Dictionary<string, Action>();

    public PropertyChangedHandler(INotifyPropertyChanged notifyPropertyChanged) {
      this.notifyPropertyChanged = notifyPropertyChanged;
      this.notifyPropertyChanged.PropertyChanged += HandlePropertyChanged;
    }

    public void Add(Action changedAction, params string[] propertyNames) {
      // At least one property name is required.
      if (propertyNames.Length == 0) {
        throw new InvalidOperationException();
      }
      foreach (var propertyName in propertyNames) {
        // Each name maps to one action only. On a duplicate, names added earlier in the same call
        // stay registered.
        if (map.ContainsKey(propertyName)) {
          throw new InvalidOperationException();
        }
        this.map.Add(propertyName, changedAction);
        this.IsFiring = true;
        try {
          // The action runs once per name at registration, so passing two names runs it twice.
          changedAction();
        }
        finally {
          // Resets the flag even if the action throws.
          this.IsFiring = false;
        }
      }
    }

    private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e) {
      // A null name triggers no action.
      if (e.PropertyName != null && this.map.ContainsKey(e.PropertyName)) {
        IsFiring = true;
        try {
          this.map[e.PropertyName]();
        }
        finally {
          IsFiring = false;
        }
      }
    }

    public void Dispose() {
      notifyPropertyChanged.PropertyChanged -= HandlePropertyChanged;
      map.Clear();
    }
  }
}
