using MeldeRix;
using MeldeRix.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using UBVS.Model;
using UBVS.WpfUtils;
using VELDEREL.Model;
using CSV = UBVS.Model.ReportItemCSVFormatter;

namespace UBVS.ViewModels
{
    /// <summary>
    /// This is a subclass of <see cref="ChildViewModelBase"/>, which is used to implement
    /// the report display.
    /// <para>
    /// This class manages a set of mixed report errors of different types:
    ///  collisions, axis overruns, proximity alerts and tool orientations
    /// </para>
    /// </summary>
    /// <seealso cref="ReportItemGroup"/>
    /// <seealso cref="MeldeRix.ReportItem"/>
    /// <seealso cref="IMainViewModel"/>
    public class ReportViewModel : ChildViewModelBase
    {
        public IUbvsDataModel Data { get; private set; }

        #region List of ReportItemGroups (Backing fields and main property)

        private readonly object reportItemsLock = new object();
        /// <summary>
        /// Ordered by position, then by item, through the value tuple's default comparer. A pair
        /// already present is not added again.
        /// </summary>
        private readonly System.Collections.Generic.SortedSet<(SimulationPosition Position, MeldeRix.ReportItem Item)> reportItems = new SortedSet<(SimulationPosition Position, MeldeRix.ReportItem Item)>();
        /// <summary>
        /// Simulation_Report pushes here without taking reportItemsLock, and UpdateListView drains
        /// it under the lock. Pop order does not matter because the sorted set reorders everything.
        /// </summary>
        private readonly ConcurrentStack<(SimulationPosition Position, MeldeRix.ReportItem Item)> pendingReportItems = new ConcurrentStack<(SimulationPosition Position, MeldeRix.ReportItem Item)>();
        private bool reportItemsChanged;
        private bool disposed;

        private class ReportItemGroupsUpdate
        {
            public List<ReportItemGroup> Groups;
            public ReportItemGroup Selected;
        }

        /// <summary>
        /// Written by the background rebuild and taken by UpdateListView with Interlocked.Exchange;
        /// it holds only the latest finished result.
        /// </summary>
        private ReportItemGroupsUpdate groupsUpdate;

        private readonly MeldeRix.Util.AsyncUpdateQueue reportItemsUpdateQueue = new MeldeRix.Util.AsyncUpdateQueue();

        /// <summary>
        /// UpdateListView calls queued on the UI thread: at most one waits at a time.
        /// </summary>
        private readonly SkippingDispatcherTimer.IDomain updateListViewDomain;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReportViewModel" /> class.
        /// </summary>
        /// <param name="mainViewModel"></param>
        /// <param name="data"></param>
        /// <seealso cref="MainViewModel" />
        public ReportViewModel(IMainViewModel mainViewModel, IUbvsDataModel data) : base(mainViewModel)
        {
            Data = data;
            _reportItemGroups = new List<ReportItemGroup>();
            // The view wraps _reportItemGroups itself, so UpdateListView refills that list in
            // place and refreshes the view instead of replacing either.
            ReportItemGroupsView = new ListCollectionView(_reportItemGroups);
            data.simulation.Report += Simulation_Report;
            data.simulation.ResetReport += Simulation_ResetReport;
            updateListViewDomain = SkippingDispatcherTimer.CreateNewDomain();
            data.player.DidStep += Player_DidStep;
        }

        private readonly List<ReportItemGroup> _reportItemGroups;

        /// <summary>
        /// Gets the <see cref="List&lt;ReportItemGroup&gt;" /> that is displayed in the Report view.
        /// There is one ReportItemGroup for every contiguous range of indexes where there are the same set of report items.
        /// </summary>
        /// <value>The report item groups.</value>
        public IEnumerable<ReportItemGroup> ReportItemGroups => _reportItemGroups;

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    reportItemsUpdateQueue.Dispose();
                    // Unsubscribing stops the simulation's events from referencing this instance
                    // after disposal.
                    Data.simulation.Report -= Simulation_Report;
                    Data.simulation.ResetReport -= Simulation_ResetReport;
                    Data.player.DidStep -= Player_DidStep;
                    updateListViewDomain.Dispose();
                }

                disposed = true;
            }
            base.Dispose(disposing);
        }

        public int ReportItemGroupsVersionId { get; private set; } = 0;

        public IAsyncUpdateQueue ReportItemsUpdateQueue => reportItemsUpdateQueue;
        /// <summary>
        /// Null items are ignored. Nothing is shown until UpdateListView next drains the stack.
        /// </summary>
        void Simulation_Report(object sender, ReportEventArgs e)
        {
            if (e.ReportItem != null)
            {
                pendingReportItems.Push((e.SimulationPosition, e.ReportItem));
            }
        }

        /// <summary>
        /// The list follows the simulation: after each step, on the player's thread or another,
        /// UpdateListView is queued on the UI thread, where it must run.
        /// </summary>
        void Player_DidStep(object sender, SimulationStepEventArgs e)
        {
            QueueUpdateListView();
        }

        private void QueueUpdateListView()
        {
            SkippingDispatcherTimer.InvokeAsync(updateListViewDomain, UpdateListView, DispatcherPriority.Background);
        }

        /// <summary>
        /// Marks the set changed so the next UpdateListView publishes an empty list.
        /// </summary>
        void Simulation_ResetReport(object sender, EventArgs e)
        {
            pendingReportItems.Clear();
            lock (reportItemsLock)
            {
                reportItems.Clear();
                reportItemsChanged = true;
            }
        }

        #region Report Specific Backing Fields

        private System.Windows.Data.ListCollectionView _ReportItemGroupsView;


        private ReportItemGroup _SelectedReportItemGroup = null;


        #endregion

        #region MVVM Properties

        /// <summary>
        /// Gets or sets the <c>ICollectionView</c> that provides the contents of the ReportItemGroupped Lists subView.
        /// <para>
        /// This property is bound to the xmal <see cref="System.Windows.Controls.ListView"/> (often via a <see cref="System.Windows.Controls.ListBox"/>)
        /// and contains the data for <see cref="ReportItemGroup"/> objects.
        /// </para>
        /// </summary>
        /// <value>The data view.</value>
        public System.Windows.Data.ListCollectionView ReportItemGroupsView
        {
            get
            {
                return _ReportItemGroupsView;
            }
            set
            {
                this._ReportItemGroupsView = value;
                this.OnPropertyChanged("ReportItemGroupsView");
            }
        }

        /// <summary>
        /// Gets or sets the <c>selected report item index range</c> that is selected in the report display.
        /// <para>
        /// This property is bound to the xmal <see cref="System.Windows.Controls.ListView"/> (often via a <see cref="System.Windows.Controls.ListBox"/>)
        /// and controls which <see cref="ReportItemGroup"/> is currently selected in the view.
        /// </para>
        /// </summary>
        /// <value>The selected report item group.</value>
        public ReportItemGroup SelectedReportItemGroup
        {
            get { return _SelectedReportItemGroup; }
            set
            {
                _SelectedReportItemGroup = value;
                this.OnPropertyChanged("SelectedReportItemGroup");
                ((DelegateCommand)RunToItemCommand).RaiseCanExecuteChanged();
            }
        }

        private ICommand _RunToItemCommand = null;
        /// <summary>
        /// Gets the <c>ApplyRunToItem</c> command which jumps the viewmodel to the position of the clicked ReportItemGroup in the listview.
        /// <para>
        /// This property is bound to the xmal UI in many item controls as Command="{Binding RunToItemCommand}"
        /// </para>
        /// </summary>
        /// <value>The run to item command.</value>
        public ICommand RunToItemCommand => _RunToItemCommand ?? (_RunToItemCommand = new DelegateCommand(ApplyRunToItem, ApplyCanRunToItem));
        private bool ApplyCanRunToItem(object parameter)
        {
            return true;
        }
        private void ApplyRunToItem(object parameter)
        {
            ExecuteAction(() =>
            {
                // Jumps to the group passed as the parameter, not to SelectedReportItemGroup.
                ReportItemGroup reportItemGroup = parameter as ReportItemGroup;
                // The slider index count starts at 1, but the simulation position indexing
                // starts at zero. Hence subtract 1 from the (one based) slider index to ensure
                // that a consistent simulation position is used.
                int simulationPositionIndex = reportItemGroup.RangeFrom - 1;
                // When GoTo yields no position, no jump happens.
                Optional<SimulationPosition> optionalNewState = Data.simulation.CurrentPosition.GoTo(simulationPositionIndex, reportItemGroup.InterpolationFactorFrom);
                optionalNewState.Match(
                    (pos) =>
                    {
                        Data.player.JumpTo(pos, true);
                    });
            });
        }
        #endregion // MVVM Properties

        /// <summary>
        /// Creates the list of <see cref="ReportItemGroup"/> objects from scratch.
        /// </summary>
        public void UpdateListView()
        {
            // Pending items are drained under the lock. A rebuild is scheduled only when the set
            // gained an item, was reset, or a filter command forced it; otherwise only a finished
            // result is applied.
            lock (reportItemsLock)
            {
                while(pendingReportItems.TryPop(out var item))
                {
                    if(reportItems.Add(item))
                    {
                        reportItemsChanged = true;
                    }
                }

                if (reportItemsChanged)
                {
                    reportItemsChanged = false;
                    // Captured now so the selection can be matched to the new groups when the
                    // result is applied.
                    var selectedItem = SelectedReportItemGroup;
                    // The background rebuild works on this array copy, so later Add or Clear calls
                    // on the set cannot disturb it.
                    var copiedReportItems = reportItems.ToArray();

                    reportItemsUpdateQueue.ScheduleUpdate((token) =>
                    {
                        var groups = new List<ReportItemGroup>();
                        ReportItemGroup currentGroup = null;
                        // The filter flags are read when the rebuild runs, not when it was
                        // scheduled. Keys are one-based (Index + 1) to match RangeFrom, so several
                        // positions at one index share a key.
                        foreach (var group in copiedReportItems
                            .Where(x => (!(x.Item is CollisionReportItem) || IsCollisionFilterChecked) 
                                && (!(x.Item is AxisOverrunReportItem) || IsAxisOverrunFilterChecked) 
                                && (!(x.Item is ProximityAlertReportItem) || IsProximityAlertFilterChecked) 
                                && (!(x.Item is ToolOrientationReportItem) || IsToolOrientationFilterChecked))
                            .GroupBy(x => x.Position.Index + 1, x => x))
                        {
                            // A cancelled rebuild throws here and never assigns groupsUpdate.
                            token.ThrowIfCancellationRequested();
                            // Distinct drops an item reported at several positions of one index.
                            // Sorting gives a fixed order, so the element-wise comparison below
                            // does not depend on arrival order.
                            var items = group.Select(x => x.Item).Distinct().ToList();
                            items.Sort();
                            // A key extends the current group only when it is adjacent to RangeTo
                            // and has exactly the same items. Example: group 3-4 holding {A} and
                            // key 5 holding {A} give 3-5, but key 7 holding {A} starts a new group
                            // because 4 < 6. Positions removed by a filter therefore split runs.
                            if (currentGroup != null && currentGroup.RangeTo >= group.Key - 1 && currentGroup.Items.Count == items.Count())
                            {
                                if (currentGroup.Items.Zip(items, (a, b) => a.CompareTo(b) == 0).All(x => x))
                                {
                                    currentGroup.RangeTo = group.Key;
                                    continue;
                                }
                            }
                            // InterpolationFactorFrom comes from the first snapshot entry at this
                            // key, in set order.
                            currentGroup = new ReportItemGroup()
                            {
                                RangeFrom = group.Key,
                                RangeTo = group.Key,
                                InterpolationFactorFrom = group.First().Position.InterpolationFactor,
                                Items = items
                            };
                            groups.Add(currentGroup);
                        }

                        // The result is not applied here; it waits until a later UpdateListView
                        // call picks it up, such as the one queued here.
                        groupsUpdate = new ReportItemGroupsUpdate()
                        {
                            Groups = groups,
                            Selected = selectedItem
                        };
                        QueueUpdateListView();
                    });
                }
            }

            // Exchange takes the result and clears the field in one step, so each result is
            // applied once. A result replaced before it is taken is never shown.
            var copiedUpdate = Interlocked.Exchange(ref groupsUpdate, null);
            if (copiedUpdate != null)
            {
                _reportItemGroups.Clear();
                _reportItemGroups.AddRange(copiedUpdate.Groups);
                // Increments once per applied rebuild, even when the groups come out the same.
                ReportItemGroupsVersionId++;
                _ReportItemGroupsView.Refresh();
                if (copiedUpdate.Selected != null)
                {
                    // Reselects the first new group whose range overlaps the old selection, or
                    // null when none does. Example: an old selection of 10-12 with new groups 8-10
                    // and 11-15 selects 8-10.
                    SelectedReportItemGroup = _reportItemGroups.FirstOrDefault(x => x.RangeFrom <= copiedUpdate.Selected.RangeTo && x.RangeTo >= copiedUpdate.Selected.RangeFrom);
                }
            }
        }

        private bool isCollisionFilterChecked = true;
        public bool IsCollisionFilterChecked
        {
            get => isCollisionFilterChecked;
            set
            {
                // Setting the flag alone does not rebuild the list; the toggle commands force the
                // rebuild. An event is signalled only when a category is hidden.
                isCollisionFilterChecked = value;
                if (!isCollisionFilterChecked)
                {
                    MainViewModel.EventListener.SignalEvent(Data.simulation.GetCategory(), "Hide Collisions in Report");
                }
                OnPropertyChanged(nameof(IsCollisionFilterChecked));
            }
        }

        private ICommand toggleCollisionFilterCommand = null;
        /// <summary>
        /// Toggles the collisions filter check box on and off
        /// </summary>
        /// <value>The toggle collision filter command.</value>
        public ICommand ToggleCollisionFilterCommand => toggleCollisionFilterCommand ??
            (toggleCollisionFilterCommand = new DelegateCommand(p =>
            {
                IsCollisionFilterChecked = !IsCollisionFilterChecked;
                // The item set is unchanged, so the flag is forced to make UpdateListView regroup
                // with the new filter.
                reportItemsChanged = true;
                UpdateListView();
            }));

        private ICommand _WriteReportCSVCommand = null;
        /// <summary>
        /// Write all report items to a csv file.
        /// </summary>
        /// <value>The write to CSV file command.</value>
        public ICommand WriteReportCSVCommand => _WriteReportCSVCommand ?? (_WriteReportCSVCommand = new DelegateCommand(ApplyWriteReportCSV));
        private void ApplyWriteReportCSV(object parameter)
        {
            ExecuteAction(() =>
            {
                var startupInfo = WelrivikUtil.GetWelrivikStartupInfo(MainViewModel.SimulationData);
                // Suggests the sample file's name without extension, in the sample file's folder.
                string fileName = MainViewModel.WindowService.ShowSaveDialog(UbvsResources.Dialogs.FileDialogSaveReport_Filter,
                                                                                 UbvsResources.Dialogs.FileDialogSaveReport_Title,
                                                                                 System.IO.Path.ChangeExtension(startupInfo.PathInfo.SampleFileName, null),
                                                                                 System.IO.Path.GetDirectoryName(startupInfo.PathInfo.SampleFileNamePath),
                                                                                 ".csv",
                                                                                 true,
                                                                                 true);
                if (fileName != null)
                {
                    try
                    {
                        // WriteAllText replaces any existing file with the header, then the rows
                        // are appended. Only the displayed, filtered groups are exported.
                        System.IO.File.WriteAllText(fileName, CSV.GetCSVHeader(), Encoding.UTF8);
                        System.IO.File.AppendAllLines(fileName, CSV.GetCSVLines(ReportItemGroups), Encoding.UTF8);
                    }
                    catch
                    {
                        // Any exception while writing shows this warning, not only a file held
                        // open elsewhere.
                        MainViewModel.WindowService.ShowWarning(UbvsResources.MainWindowXaml.ToolWindowReportSaveCollisionsOpenedFileWarning_Text, UbvsResources.MainWindowXaml.ToolWindowReportSaveCollisions_Label, null);
                    }
                }
            });
        }

        private bool isProximityAlertFilterChecked = true;
        public bool IsProximityAlertFilterChecked
        {
            get => isProximityAlertFilterChecked;
            set
            {
                isProximityAlertFilterChecked = value;
                if (!isProximityAlertFilterChecked)
                {
                    MainViewModel.EventListener.SignalEvent(Data.simulation.GetCategory(), "Hide Proximity Alerts in Report");
                }
                OnPropertyChanged(nameof(IsProximityAlertFilterChecked));
            }
        }

        private ICommand toggleProximityAlertFilterCommand = null;
        public ICommand ToggleProximityAlertFilterCommand => toggleProximityAlertFilterCommand ??
            (toggleProximityAlertFilterCommand = new DelegateCommand(p =>
            {
                IsProximityAlertFilterChecked = !IsProximityAlertFilterChecked;
                reportItemsChanged = true;
                UpdateListView();
            }));

        private bool isAxisOverrunFilterChecked = true;
        public bool IsAxisOverrunFilterChecked
        {
            get => isAxisOverrunFilterChecked;
            set
            {
                isAxisOverrunFilterChecked = value;
                if (!isAxisOverrunFilterChecked)
                {
                    MainViewModel.EventListener.SignalEvent(Data.simulation.GetCategory(), "Hide Axis Overruns in Report");
                }
                OnPropertyChanged(nameof(IsAxisOverrunFilterChecked));
            }
        }

        private ICommand toggleAxisOverrunFilterCommand = null;
        public ICommand ToggleAxisOverrunFilterCommand => toggleAxisOverrunFilterCommand ??
            (toggleAxisOverrunFilterCommand = new DelegateCommand(p =>
            {
                IsAxisOverrunFilterChecked = !IsAxisOverrunFilterChecked;
                reportItemsChanged = true;
                UpdateListView();
            }));

        private bool isToolOrientationFilterChecked = true;
        public bool IsToolOrientationFilterChecked
        {
            get => isToolOrientationFilterChecked;
            set
            {
                isToolOrientationFilterChecked = value;
                if (!isToolOrientationFilterChecked)
                {
                    MainViewModel.EventListener.SignalEvent(Data.simulation.GetCategory(), "Hide Tool Orientations in Report");
                }
                OnPropertyChanged(nameof(IsToolOrientationFilterChecked));
            }
        }

        private ICommand toggleToolOrientationFilterCommand = null;
        public ICommand ToggleToolOrientationFilterCommand => toggleToolOrientationFilterCommand ??
            (toggleToolOrientationFilterCommand = new DelegateCommand(p =>
            {
                IsToolOrientationFilterChecked = !IsToolOrientationFilterChecked;
                reportItemsChanged = true;
                UpdateListView();
            }));
    }
}
