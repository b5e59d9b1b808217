/*
 * A titled comment whose detail lines sit in an observable collection.
 */
using System.Collections.ObjectModel;

namespace UBVS.ViewModels
{
  public interface ICommentViewModel
  {
    string Title { get; }
    ObservableCollection<string> Details { get; }
  }
}
