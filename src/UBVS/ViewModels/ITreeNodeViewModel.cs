/*
 * Tree node with a parent link, observable children, a settable string id, selection, highlight
 * and expansion state, a highlight-changed event, and typed traversals over the nodes below it.
 */
using System;
using System.Collections.ObjectModel;

namespace UBVS.ViewModels
{
  public interface ITreeNodeViewModel
  {
    ITreeNodeViewModel Parent { get; }
    ObservableCollection<ITreeNodeViewModel> Children { get; }
    string Id { get; set; }
    bool IsSelected { get; set; }
    bool IsHighlighted { get; set; }
    bool IsExpanded { get; set; }
    event EventHandler IsHighlightedChanged;

    /// <summary>
    /// The predicate is optional and defaults to null.
    /// </summary>
    void DoForEachBelow<TNode>(Action<TNode> action, Predicate<TNode> predicate = null)
      where TNode : ITreeNodeViewModel;

    /// <summary>
    /// The predicate is optional and defaults to null; the result has type TNode.
    /// </summary>
    TNode FindFirstBelow<TNode>(Predicate<TNode> predicate = null)
      where TNode : ITreeNodeViewModel;

    bool IsAnyParentHighlighted();
  }
}
