/*
 * View model for the collision report tool window, which shows the simulation's collision
 * intervals in a list and lets the user jump playback to the move where a selected collision
 * starts. UpdateCollisionsListView merges the report into the backing list in place and refreshes
 * the view that wraps that list. When the selected row disappears during a merge, the selection
 * moves to a surviving row that covers it.
 */
using MeldeRix;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using UbvsResources;
using System.Windows.Input;
using UBVS.WpfUtils;
using UBVS.Model;

namespace UBVS.ViewModels
{
  public class CollisionReportListItem
  {
    public string Collision { set; get; }
    public string Move { set; get; }
    public CollisionMoveInterval Value { set; get; }
  }

  public class CollisionReportViewModel : ChildViewModelBase
  {
    #region Members

    #region CollisionList

    List<CollisionReportListItem> _collisions;
    public UbvsDataModel Data { private set; get; }

    #endregion

    #region Collision Summary
    /// <summary>
    /// Starts at -1 so the first update always rebuilds the list, as long as the report's count is
    /// never -1.
    /// </summary>
    private int lastCollisionSummaryModificationCount = -1;
    #endregion
    #endregion

    #region Constructor

    public CollisionReportViewModel(IMainViewModel mainViewModel, UbvsDataModel data)
      : base(mainViewModel)
    {
      Data = data;
      _collisions = new List<CollisionReportListItem>();
      // The view wraps the same list that the merge edits. A plain List raises no change events,
      // so the view only shows edits after Refresh.
      CollisionList = new ListCollectionView(_collisions);
    }
    #endregion

    #region Properties

    #region Collision Report

    #region CollisionList

    ListCollectionView _CollisionList;
    public ListCollectionView CollisionList
    {
      get { return _CollisionList; }
      set
      {
        _CollisionList = value;
        OnPropertyChanged("CollisionList");
      }
    }
    #endregion

    #region CollisionListSelectedItem

    CollisionReportListItem _CollisionListSelectedItem;
    public CollisionReportListItem CollisionListSelectedItem
    {
      get { return _CollisionListSelectedItem; }
      set
      {
        _CollisionListSelectedItem = value;
        OnPropertyChanged("CollisionListSelectedItem");
        (RunToCollisionCommand as DelegateCommand).RaiseCanExecuteChanged();
      }
    }
    #endregion

    #region RunToCollisionCommand

    DelegateCommand _RunToCollisionCommand;
    public ICommand RunToCollisionCommand
    {
      get
      {
        // Created lazily and cached, so the selection setter always finds the same instance when
        // it raises CanExecuteChanged.
        if (_RunToCollisionCommand == null)
          _RunToCollisionCommand = new DelegateCommand(ApplyRunToCollision, ApplyCanRunToCollision);
        return _RunToCollisionCommand;
      }
    }

    bool ApplyCanRunToCollision(object parameter)
    {
      return true;
    }

    void ApplyRunToCollision(object parameter)
    {
      ExecuteAction(() =>
      {
        int moveIndex = (parameter as CollisionReportListItem).Value.From - 1; // the move number shown in the UI is one higher than the index in the simulation
        // The player jumps only if GoTo yields a position through Match.
        Data.simulation.CurrentPosition.GoTo(moveIndex).Match(collisionPosition =>
        {
          Data.player.JumpTo(collisionPosition, true, false);
        });
      });
    }
    #endregion

    #region Methods

    public void UpdateCollisionsListView()
    {
      Simulation simulation = Data.simulation;
      // The merge is skipped when the report has not changed since the last call.
      if (simulation.CollisionReport.ModificationCount != lastCollisionSummaryModificationCount)
      {
        lastCollisionSummaryModificationCount = simulation.CollisionReport.ModificationCount;

        // The selection is captured before rows are removed, so a removed selection can still be
        // detected and replaced afterwards.
        CollisionReportListItem selectedListItem = CollisionListSelectedItem;
        int index = 0;
        bool selectionRemoved = false;
        // This is a merge of two sequences ordered by CompareTo. The report and the list are
        // walked together, and index marks the first list row not yet matched.
        foreach (var item in simulation.CollisionReport)
        {
          bool found = false;
          while (index < _collisions.Count)
          {
            CollisionMoveInterval itemInList = _collisions[index].Value;
            // A negative result means the list row sorts before the report item and has no match,
            // so the row is removed. A positive result means the report item is new, so it is
            // inserted here.
            int compareResult = itemInList.CompareTo(item);
            if (compareResult == 0)
            {
              index++;
              found = true;
              break;
            }
            else if (compareResult < 0)
            {
              //This collision is not in the simulation anymore
              if (selectedListItem != null && itemInList == selectedListItem.Value)
                selectionRemoved = true;
              _collisions.RemoveAt(index);
              // The index stays put, so the next list row is compared with the same report item.
              continue;
            }
            else
            {
              _collisions.Insert(index, new CollisionReportListItem()
              {
                Move = string.Format(MainWindowXaml.ToolWindowCollisionReportMoveColumn_Template, item.From, item.To),
                Collision = TypeToText.CollisionMoveIntervalToText(item.CollisionPairs),
                Value = item
              });
              found = true;
              index++;
              break;
            }
          }
          // The list ran out before this report item was placed, so the item is appended.
          if (!found)
          {
            _collisions.Add(new CollisionReportListItem()
            {
              Move = string.Format(MainWindowXaml.ToolWindowCollisionReportMoveColumn_Template, item.From, item.To),
              Collision = TypeToText.CollisionMoveIntervalToText(item.CollisionPairs),
              Value = item
            });
            found = true;
            index++;
          }
        }
        // Rows past the index had no match in the report. For example, if the list is [A, C] and
        // the report is [A, B], then A matches, B is inserted before C, index becomes 2, and C is
        // removed.
        _collisions.RemoveRange(index, _collisions.Count - index);

        if (CollisionList != null)
          CollisionList.Refresh();

        if (selectionRemoved == true)
        {
          foreach (var col in _collisions)
          {
            var intersection = col.Value.CollisionPairs.Intersect(selectedListItem.Value.CollisionPairs).ToList();
            // The replacement is the first row whose move range encloses the old one and whose
            // collision pairs include all of the old row's pairs.
            if (selectedListItem.Value.From >= col.Value.From && selectedListItem.Value.To <= col.Value.To && intersection.Count == selectedListItem.Value.CollisionPairs.Count)
            {
              // The setter raises the property change and refreshes the command's executable
              // state.
              CollisionListSelectedItem = col;
              break;
            }
          }
        }
      }
    }
    #endregion
    #endregion
    #endregion
  }
}
