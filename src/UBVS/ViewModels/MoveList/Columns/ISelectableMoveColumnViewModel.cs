/*
 * A move column with a read-only checked flag and an event for changes to it.
 */
using System;

namespace UBVS.ViewModels.MoveList.Columns
{
  public interface ISelectableMoveColumnViewModel : IMoveColumnViewModel
  {
    bool IsChecked { get; }
    event EventHandler IsCheckedChanged;
  }
}
