/*
 * Colours toolpaths by operation, tool, feed rate, segment length or coordinate system, and
 * publishes the active colouring through the Changed event. A nested walker runs over the
 * simulation's operations in the background. On the UI context it adds operation, tool and
 * coordinate-system items, measures polyline lengths, and at the end sets the length bounds and
 * the feed-rate range for each move type. Colour or interval edits on the bound items raise
 * PropertyChanged. The handlers turn that into a new Changed event only when the item's mode is
 * active and internalUpdate is false. InitializeTPLineCreator starts the walk; until it completes,
 * the segment-length bands rest on zero bounds.
 */
using MeldeRix;
using MeldeRix.Rendering.Toolpath;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using MeldeRix.Util.AsyncOperationWalker;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using UBVS.Model;
using UBVS.WpfUtils;
using WpfColor = System.Windows.Media.Color;
using UBVS.Model.SimStreamData;

namespace UBVS.ViewModels
{
	/// <summary>
	/// Implements the notifier interface through the Changed event. The item collections below are
	/// bound to the view, so they are changed only on the UI context.
	/// </summary>
	public class ToolpathAnalysisViewModel : ChildViewModelBase, IToolpathAnalysisChangedNotifier
	{
		/// <summary>
		/// Anchor colours used by ResetSegmentLengthColors; COLOR2 is also the blend target in
		/// ApplyAddRow when the split band has no neighbour.
		/// </summary>
		public static readonly WpfColor COLOR1 = System.Windows.Media.Colors.Red;
		public static readonly WpfColor COLOR2 = System.Windows.Media.Colors.Yellow;
		public static readonly WpfColor COLOR3 = WpfColor.FromRgb(0x60, 0xE0, 0x00);
		public static readonly WpfColor COLOR4 = System.Windows.Media.Colors.Blue;

		/// <summary>
		/// An async parLoop that read the verify data of a simulation and streams the tool paths into the miscellaneous tab UI components
		/// </summary>
		private class AsyncTPStreamer : 
			TypedAsyncOperationWalker<IOperation<IMove>, IMove, AsyncTPStreamer.MySettings, AsyncTPStreamer.Walk, AsyncTPStreamer.Walk>
		{
			/// <summary>
			/// Bundles the view model, UI context and data provider into the settings object that
			/// each walk is built on.
			/// </summary>
			public AsyncTPStreamer(ToolpathAnalysisViewModel vm, WpfContext uiContext, DataProvider dataProvider, IOperationList<IOperation<IMove>, IMove> operations, IExceptionHandler exceptionHandler)
				: base(new MySettings(operations, exceptionHandler, vm, uiContext, dataProvider))
			{
			}

			protected override Walk CreateTypedWalk(MySettings settings)
			{
				// The walk reads the view model, the UI context and the line creators from these
				// settings.
				return new Walk(settings);
			}

			/// <summary>
			/// Start async read operation
			/// </summary>
			public void Start(IEnumerable<IToolpathLineCreator> tpLineCreators)
			{
                // The callback stores the line creators on the settings, where
                // OperationCompleteAsync reads them to measure polylines.
                Start(x => x.TpLineCreators = tpLineCreators);
			}

			/// <summary>
			/// The settings are the communication interface for each parallel job. They are not mutable for the job and are mainly
			/// interaction objects that allow each single job to communicate with the caller of the async operation
			/// </summary>
			public class MySettings : OperationWalkerSettings<IOperation<IMove>, IMove>
			{
				public MySettings(IOperationList<IOperation<IMove>, IMove> operationList, IExceptionHandler exceptionHandler,
					ToolpathAnalysisViewModel vm, WpfContext uiContext, MeldeRix.DataProvider dataProvider)
					: base(operationList, exceptionHandler, 0)
				{
					this.Vm = vm;
					this.UiContext = uiContext;
					this.DataProvider = dataProvider;
				}

				public ToolpathAnalysisViewModel Vm { get; private set; }

				public WpfContext UiContext { get; private set; }

				public MeldeRix.DataProvider DataProvider { get; private set; }

				/// <summary>
				/// The only writable member, because Start fills it rather than the constructor; it
				/// is null until Start runs.
				/// </summary>
				public IEnumerable<IToolpathLineCreator> TpLineCreators { get; set; }
			}

			/// <summary>
			/// A walk is the object that exists once per parallel operation and is used for communicating with the async
			/// operation walker. This walk iterates tool paths to and gets verify data from them. The verify data are used for creating
			/// the user visible GUI data (see UpdateUI).
			/// </summary>
			public class Walk : OperationWalk<IOperation<IMove>, IMove>
			{
				/// <summary>
				/// Shortest and longest whole-polyline length seen by this walk: reset in
				/// SetUpAsync, widened in OperationCompleteAsync, published in Complete.
				/// </summary>
				private double minMoveLength;
				private double maxMoveLength;

				public Walk(MySettings settings)
					: base(settings)
				{
				}

				protected MySettings Settings => (MySettings)base.Settings;

				public override async Task SetUpAsync(CancellationToken token)
				{
					// These start inverted so that the first measured polyline sets both bounds.
					// If no polyline is ever measured, Complete publishes zero for both.
					minMoveLength = double.MaxValue;
					maxMoveLength = double.MinValue;
					// Marshalled to the UI context because FeedRates is a bound collection; it
					// rebuilds the feed-rate items and republishes if FeedRate mode is active.
					await Settings.UiContext.InvokeAsync(() => {
						Settings.Vm.CreateDefaultFeedRateItems();
                        Settings.Vm.UpdateToolpathVisualsForMode(ToolpathAnalysisMode.FeedRate);
					});
				}
				
				public override async Task OperationBeginAsync(IOperation<IMove> operation, int opIdx, CancellationToken token)
				{
					await Settings.UiContext.InvokeAsync(() => 
					{
						// The cast info object also serves as the identity that stops the same
						// operation from being added twice.
						var opInfo = (WelrivikOperationInfo)operation.OperationInfo;
						// A count of zero means no item exists for this operation yet, so a
						// repeated begin for the same operation adds nothing.
						if (Settings.Vm.Operations.Count(opItem => opItem.OperationInfo == opInfo) == 0)
						{
							// The colour is taken from the colour loop at the operation index and
							// wraps when there are more operations than colours.
							var op = new ToolpathAnalysisOperationItem(Settings.Vm.MainViewModel, opInfo, opIdx) {
								Color = Settings.Vm.GetColorLoopItem(opIdx)
							};
							Settings.Vm.Operations.Add(op);
							// Hooked up so that user colour edits on this item republish when
							// Operation mode is active.
							op.PropertyChanged += Settings.Vm.OperationItem_PropertyChanged;
                            Settings.Vm.UpdateToolpathVisualsForMode(ToolpathAnalysisMode.Operation);
						}

                        // Operations without a WCS matrix get no coordinate-system item.
                        if (operation.WCSMatrix.HasValue)
                        {
                            // Items are matched by matrix equality, so operations that share a
                            // matrix gather under one item whose index and colour come from the
                            // first of them.
                            var wcsMatrixItem = Settings.Vm.WCSMatrixes.FirstOrDefault(item => item.WCSMatrix.Equals(operation.WCSMatrix.Value));
                            if(wcsMatrixItem == null)
                            {
                                // A missing transform view name is passed on as null.
                                wcsMatrixItem = new ToolpathAnalysisWCSMatrixItem(Settings.Vm.MainViewModel, operation.WCSMatrix.Value, opIdx, operation.TransformViewName.HasValue ? operation.TransformViewName.Value : null)
                                {
                                    Color = Settings.Vm.GetColorLoopItem(opIdx)
                                };
                                Settings.Vm.WCSMatrixes.Add(wcsMatrixItem);
                                wcsMatrixItem.PropertyChanged += Settings.Vm.WCSMatrixItem_PropertyChanged;
                                Settings.Vm.UpdateToolpathVisualsForMode(ToolpathAnalysisMode.WCSMatrix);
                            }
                            // Runs for both new and existing items, so each operation that has a
                            // matrix is recorded on its matrix's item.
                            wcsMatrixItem.AddOperation((WelrivikOperationInfo)operation.OperationInfo);
                        }
					});
				}

                /// <summary>
                /// Finds or creates the tool item for this tool's colour index and links the
                /// operation to it; it runs on the UI context from OperationCompleteAsync. Tools
                /// that share a colour index share one item, which keeps the first tool's info.
                /// </summary>
                private void CreateToolpathAnalysisToolItem(ITool tool, IOperation<IMove> operation)
				{
					
					// The colour index, looked up by tool id, both identifies the item and picks
					// its colour from the loop.
					var toolColorIdx = Settings.OperationList.ToolColorIndex[tool.ToolId];
					// search for already existing tool item
                    var toolItem = Settings.Vm.Tools.FirstOrDefault(item => item.ToolColorIndex == toolColorIdx);
                    if (toolItem == null)
                    {
                        toolItem = new ToolpathAnalysisToolItem(Settings.Vm.MainViewModel, (WelrivikToolInfo)tool.ToolInfo, toolColorIdx)
                        {
                            Color = Settings.Vm.GetColorLoopItem(toolColorIdx)
                        };
                        toolItem.PropertyChanged += Settings.Vm.ToolItem_PropertyChanged;
                        Settings.Vm.Tools.Add(toolItem);
                        Settings.Vm.UpdateToolpathVisualsForMode(ToolpathAnalysisMode.Tool);
                    }
                    toolItem.AddOperation((WelrivikOperationInfo)operation.OperationInfo);
				}

				public override async Task OperationCompleteAsync(IOperation<IMove> operation, int opIdx, CancellationToken token)
				{
					await Settings.UiContext.InvokeAsync((() =>
					{
						var tools = operation.GetTools();

						// MC-14157 here we check for imported operations 
						bool found = false;
						// Only a MachineOperation is checked for target stock; any other operation
						// falls through to the loop that adds all of its tools.
						if (operation is MachineOperation op)
						{
							foreach (var tool in tools)
							{
								// if we found a tool job with target stock we assume this is an imported operation and no tool needs to be added
								if (op.Tools.FirstOrDefault(x => x.Value.Tool.ToolInfo.ToolNumber == tool.ToolInfo.ToolNumber).Value.TargetStockId != null)
								{
									// Once any tool has target stock, only those tools get items,
									// and the all-tools loop below is skipped.
									found = true;
									CreateToolpathAnalysisToolItem(tool, operation);
								}
							}
						}

						// no target stock involved -> add tools
                        if (!found) {
							// Reached when the operation is not a MachineOperation or none of its
							// tools has target stock.
							foreach (var tool in tools)
							{
								CreateToolpathAnalysisToolItem(tool, operation);
							}
						}
					}));

                    // Determine polyline lengths
                    if (operation.Count > 1)
                    {
                        // Runs outside the UI context and only for operations with more than one
                        // move. ToArray fixes the set of creators before the awaits below.
                        foreach(IToolpathLineCreator tpLineCreator in Settings.TpLineCreators.ToArray())
                        {
                            // Asks for the polylines of the whole operation, moves 0 through Count
                            // - 1, with the count read from the operation list at opIdx.
                            foreach(Optional<Vectorf[]> polyline in await tpLineCreator.GetPolylinesAsync(opIdx, 0, Settings.OperationList[opIdx].Count - 1, false, token))
                            {
                                // Empty optionals are skipped and do not affect the bounds.
                                if(polyline.HasValue)
                                {
                                    // Accumulates ~ applied to the difference of each pair of
                                    // consecutive points. The first point only seeds lastPt, so a
                                    // one-point polyline has length 0.
                                    Vectorf lastPt = null;
                                    double polyLineLength = 0.0;
                                    foreach(Vectorf pt in polyline.Value)
                                    {
                                        if(lastPt != null)
                                            polyLineLength += ~(-lastPt + pt);
                                        lastPt = pt;
                                    }
                                    // The bounds compare whole-polyline totals, not the lengths of
                                    // single segments.
                                    minMoveLength = Math.Min(polyLineLength, minMoveLength);
                                    maxMoveLength = Math.Max(polyLineLength, maxMoveLength);
                                }
                            }
                        }
                    }
				}

				/// <summary>
				/// Runs after the walk. It publishes the length bounds and rebuilds the bands from
				/// them, then scans the verify data for feed-rate ranges and pushes these to the
				/// UI. It uses the blocking Invoke because it is synchronous.
				/// </summary>
				public override void Complete()
				{
					Settings.UiContext.Invoke(() => {
                        // The bounds must be stored before CreateDefaultSegmentLengthItems,
                        // because DefaultSegmentLengthIntervals reads them for the second band and
                        // the last band.
                        Settings.Vm.TPMinMoveLength = minMoveLength <= maxMoveLength ? minMoveLength : 0;
                        Settings.Vm.TPMaxMoveLength = minMoveLength <= maxMoveLength ? maxMoveLength : 0;

                        Settings.Vm.CreateDefaultSegmentLengthItems();
                        Settings.Vm.UpdateToolpathVisualsForMode(ToolpathAnalysisMode.SegmentLength);
					});

					// if OperationList has no operation, there is no need to calculate feedrates
					if (Settings.OperationList.Any())
					{
						// Keyed by move type. Each range holds the smallest and largest feed rate
						// seen, truncated to int.
						var feedRates = new Dictionary<MeldeRix.Streaming.Model.Enums.MoveType, Range<int>>();
						// Scans every verify move of every verify operation from the data
						// provider, not the streamed operation list.
						foreach (var op in Settings.DataProvider.VerifyOperations)
						{
							foreach (var verifyMove in op)
							{
								// Pairs each move datum with the move type at the same position in
								// MoveInfo.
								verifyMove.MoveData
												.Zip(verifyMove.MoveInfo.Select(mi => mi.type), Tuple.Create)
												.Match(tup =>
												{
													var verifyMoveData = tup.Item1;
													var moveType = tup.Item2;
													// Undefined moves are left out, just as the
													// feed-rate items never include Undefined.
													if (moveType != MeldeRix.Streaming.Model.Enums.MoveType.Undefined)
													{
														var feedRate = verifyMoveData.CNCData.FeedRate;
														if (!feedRates.ContainsKey(moveType))
														{
															// The first rate of a type seeds both ends. For
															// example, Line rates 1200.7, 800 and 1500 give
															// Minimum 800 and Maximum 1500, with 1200.7 counted
															// as 1200.
															feedRates[moveType] = new Range<int>((int)feedRate, (int)feedRate);
														}
														else
														{
															// Assigning to a member of an indexer result
															// compiles only for reference types, so Range<int>
															// is a class and the stored range is widened in
															// place.
															feedRates[moveType].Maximum = Math.Max(feedRates[moveType].Maximum, (int)feedRate);
															feedRates[moveType].Minimum = Math.Min(feedRates[moveType].Minimum, (int)feedRate);
														}
													}
												});

							}
						}

						// All ranges are pushed to the bound items in one UI call.
						Settings.UiContext.Invoke(() =>
						{
							foreach (var kvp in feedRates)
							{
								// Looks up the item created in SetUpAsync for each move type and
								// replaces its whole range.
								Settings.Vm.FeedRates.First(item => item.MoveType == kvp.Key).FeedRates = kvp.Value;
							}
						});
					}
				}
			}
		}

		/// <summary>
		/// Guards Dispose so that the owned items are disposed only once.
		/// </summary>
		private bool disposed;

		/// <summary>
		/// Backing field for Mode, on which every command's CanExecute and the published options
		/// depend.
		/// </summary>
		private ToolpathAnalysisMode mode;

		private DelegateCommand resetColorsCommand;
		private DelegateCommand recalculateSegmentLengthsCommand;
		private DelegateCommand refreshCommand;
		private DelegateCommand addRowCommand;
		private DelegateCommand deleteRowCommand;
		private DelegateCommand resetAllCommand;

		private ToolpathAnalysisSegmentLengthItem selectedSegmentLength;

		public ObservableCollection<ToolpathAnalysisOperationItem> Operations { get; } = new ObservableCollection<ToolpathAnalysisOperationItem>();

		public ObservableCollection<ToolpathAnalysisToolItem> Tools { get; } = new ObservableCollection<ToolpathAnalysisToolItem>();

		public ObservableCollection<ToolpathAnalysisFeedRateItem> FeedRates { get; } = new ObservableCollection<ToolpathAnalysisFeedRateItem>();

        public ObservableCollection<ToolpathAnalysisWCSMatrixItem> WCSMatrixes { get; } = new ObservableCollection<ToolpathAnalysisWCSMatrixItem>();

		/// <summary>
		/// Replaced as a whole by CreateDefaultSegmentLengthItems through the private setter, which
		/// disposes the old items.
		/// </summary>
		private ObservableCollection<ToolpathAnalysisSegmentLengthItem> segmentLengths = new ObservableCollection<ToolpathAnalysisSegmentLengthItem>();

		/// <summary>
		/// Created once in the constructor, started by InitializeTPLineCreator and disposed with
		/// this view model.
		/// </summary>
		private readonly AsyncTPStreamer asyncTPStreamer;

        /// <summary>
        /// Written by the walk's Complete; both stay 0 until then, and the constructor builds its
        /// default bands from these zeros.
        /// </summary>
        private double TPMaxMoveLength;
        private double TPMinMoveLength;

		/// <summary>
		/// Set while this class changes item properties itself, so the PropertyChanged handlers
		/// skip republishing. Every place that sets it clears it again in a finally block.
		/// </summary>
		private bool internalUpdate;

		public ToolpathAnalysisViewModel(IMainViewModel mainViewModel, IOperationList<IOperation<IMove>, IMove> simulationOperations)
			: base(mainViewModel)
		{
			// The inherited context is handed to the walks as their UI context.
			asyncTPStreamer = new AsyncTPStreamer(this, context, mainViewModel.SimulationData, simulationOperations, ExceptionHandler.GlobalInstance);

            // Publishes the initial options for the default Mode before any items exist.
            UpdateToolpathVisuals();
			
            // The bands start from zero bounds; Complete rebuilds them once real lengths are
            // known.
            CreateDefaultSegmentLengthItems();
		}

		/// <summary>
		/// After the first call, later calls skip item disposal but still reach base.Dispose.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
                    asyncTPStreamer?.Dispose();
					DisposeHelper.DisposeAll(SegmentLengths);
					DisposeHelper.DisposeAll(Tools);
					DisposeHelper.DisposeAll(Operations);
					DisposeHelper.DisposeAll(FeedRates);
					DisposeHelper.DisposeAll(WCSMatrixes);
				}

				disposed = true;
			}

			base.Dispose(disposing);
		}

        /// <summary>
        /// Initializes the tool paths used for toolpath analysis. Also initiates asynchronous reading of the verify data for GUI data
        /// </summary>
        public void InitializeTPLineCreator(IEnumerable<IToolpathLineCreator> tpLineCreators)
        {
            // Starts the streamer with these creators. The flag means only that streaming has
            // started; TPStreamingFinished reports completion.
            asyncTPStreamer.Start(tpLineCreators);
            TPLineCreatorsInitialized = true;
        }

        public event EventHandler<ToolpathAnalysisChangedEventArgs> Changed;

		public bool TPLineCreatorsInitialized { get; private set; }

		/// <summary>
		/// Builds a new collection on every read; under IOFFlavour the WCSMatrix mode is left out.
		/// </summary>
		public ObservableCollection<ToolpathAnalysisMode> Modes
		{
			get
			{
				if (!MainViewModel.IOFFlavour)
				{
					return new ObservableCollection<ToolpathAnalysisMode>(Enum.GetValues(typeof(ToolpathAnalysisMode)).Cast<ToolpathAnalysisMode>());
				}
				else
				{
					return new ObservableCollection<ToolpathAnalysisMode>(Enum.GetValues(typeof(ToolpathAnalysisMode)).Cast<ToolpathAnalysisMode>().Where(mode => mode != ToolpathAnalysisMode.WCSMatrix));
				}
			}
		}

		public ToolpathAnalysisMode Mode
		{
			get { return this.mode; }
			set
			{
				// The order is store, notify, then refresh CanExecute on every command, since each
				// one tests Mode, and finally republish the colouring for the new mode.
				this.mode = value;
				OnPropertyChanged("Mode");
				AddRowCommand.RaiseCanExecuteChanged();
				DeleteRowCommand.RaiseCanExecuteChanged();
				RecalculateSegmentLengthsCommand.RaiseCanExecuteChanged();
				RefreshCommand.RaiseCanExecuteChanged();
				ResetAllCommand.RaiseCanExecuteChanged();
				ResetColorsCommand.RaiseCanExecuteChanged();
                UpdateToolpathVisuals();
			}
		}

		public DelegateCommand ResetColorsCommand
		{
			get
			{
                // Created on first access and cached; the Mode setter touches all six commands, so
                // they exist after the first Mode change.
                if (resetColorsCommand == null)
                {
                    resetColorsCommand = new DelegateCommand(ApplyResetColors, ApplyCanResetColors);
				}

				return resetColorsCommand;
			}
		}

		private bool ApplyCanResetColors(object obj)
		{
			// Enabled in every mode except None.
			return Mode != ToolpathAnalysisMode.None;
		}

		private void ApplyResetColors(object parameter)
		{
			ExecuteAction(() =>
			{
				// Modes not listed here reset nothing, but the colouring is still republished.
				switch (Mode)
				{
                    case ToolpathAnalysisMode.Operation:
						ResetOperationColors();
						break;
                    case ToolpathAnalysisMode.Tool:
						ResetToolColors();
						break;
                    case ToolpathAnalysisMode.FeedRate:
						ResetFeedRateColors();
						break;
                    case ToolpathAnalysisMode.SegmentLength:
						ResetSegmentLengthColors();
						break;
                    case ToolpathAnalysisMode.WCSMatrix:
                        ResetWCSColors();
						break;
				}

                UpdateToolpathVisuals();
			});
		}

		public DelegateCommand RecalculateSegmentLengthsCommand
		{
            get
            {
                if (recalculateSegmentLengthsCommand == null)
                {
                    recalculateSegmentLengthsCommand = new DelegateCommand(ApplyRecalculateSegmentLengths, ApplyCanRecalculateSegmentLengths);
                }

                return recalculateSegmentLengthsCommand;
            }
		}

		private bool ApplyCanRecalculateSegmentLengths(object obj)
		{
			// Enabled only in SegmentLength mode, like the other band commands.
			return Mode == ToolpathAnalysisMode.SegmentLength;
		}

		private void ApplyRecalculateSegmentLengths(object obj)
		{
			ExecuteAction(() =>
			{
				// Keeps the starts of the second band and the last band, and spaces the bands
				// between them evenly.
				SmoothSegmentLengthIntervals();
                UpdateToolpathVisuals();
			});
		}

        public DelegateCommand RefreshCommand
        {
            get
            {
                if (refreshCommand == null)
                {
                    refreshCommand = new DelegateCommand(ApplyRefresh, ApplyCanRefresh);
                }

                return refreshCommand;
            }
        }

		private bool ApplyCanRefresh(object obj)
		{
			return Mode == ToolpathAnalysisMode.SegmentLength;
		}

		private void ApplyRefresh(object o)
		{
            ExecuteAction(() =>
            {
                // Unlike recalculate, this also restores the default gradient colours before
                // respacing.
                ResetSegmentLengthColors();
                SmoothSegmentLengthIntervals();

                UpdateToolpathVisuals();
            });
		}

		public DelegateCommand AddRowCommand
		{
            get
            {
                if (addRowCommand == null)
                {
                    addRowCommand = new DelegateCommand(ApplyAddRow, ApplyCanAddRow);
                }

                return addRowCommand;
            }
		}

		private bool ApplyCanAddRow(object parameter)
		{
			return Mode == ToolpathAnalysisMode.SegmentLength;
		}

		/// <summary>
		/// Splits the selected band, or the first band when none is selected, into two. itemA keeps
		/// the start and itemB starts halfway to the end. The pair replaces the old item at its
		/// position, the Next links are rewired, and itemA becomes the selection.
		/// </summary>
		private void ApplyAddRow(object parameter)
		{
			ExecuteAction(() =>
			{
				try
				{
					internalUpdate = true;
					ToolpathAnalysisSegmentLengthItem selectedItem = SelectedSegmentLength == null ? SegmentLengths.First() : SelectedSegmentLength;
					int selectedIdx = SegmentLengths.IndexOf(selectedItem);
					var itemA = new ToolpathAnalysisSegmentLengthItem(MainViewModel);
					var itemB = new ToolpathAnalysisSegmentLengthItem(MainViewModel);

					itemA.Start = selectedItem.Start;
					// When one end is infinite, the other end is used for both. So a first band
					// from -inf to 10 puts itemB at 10, while a band from 2 to 6 gives 2 + (6 - 2)
					// * 0.5 = 4.
					itemB.Start = Interpolate(selectedItem.Start == double.NegativeInfinity ? selectedItem.End : selectedItem.Start, selectedItem.End == double.PositiveInfinity ? selectedItem.Start : selectedItem.End, 
						0.5f);

					// When a band follows, itemA keeps the colour and itemB blends halfway toward
					// the next band. For the last band, itemB keeps the colour and itemA blends
					// toward the previous band. A lone band blends toward COLOR2.
					if (selectedIdx + 1 < SegmentLengths.Count)
					{
						itemA.Color = selectedItem.Color;
						itemB.Color = InterpolateColor(itemA.Color, SegmentLengths[selectedIdx + 1].Color, 0.5f);
					}
					else if (selectedIdx > 0)
					{
						itemB.Color = selectedItem.Color;
						itemA.Color = InterpolateColor(itemB.Color, SegmentLengths[selectedIdx - 1].Color, 0.5f);
					}
					else
					{
						itemA.Color = selectedItem.Color;
						itemB.Color = InterpolateColor(itemA.Color, COLOR2, 0.5f);
					}

					// Links itemA to itemB and itemB to the old successor, then points the
					// predecessor at itemA, so the Next chain walked by the ordering handler stays
					// continuous.
					itemA.Next = itemB;
					itemB.Next = selectedItem.Next;

					if (selectedIdx > 0)
					{
						SegmentLengths[selectedIdx - 1].Next = itemA;
					}

					itemA.PropertyChanged += SegmentLenghtItem_PropertyChanged;
					itemB.PropertyChanged += SegmentLenghtItem_PropertyChanged;

					// Removing the old item and then inserting itemB and itemA at the same index
					// leaves itemA before itemB.
					SegmentLengths[selectedIdx].Dispose();
					SegmentLengths.RemoveAt(selectedIdx);
					SegmentLengths.Insert(selectedIdx, itemB);
					SegmentLengths.Insert(selectedIdx, itemA);

					SelectedSegmentLength = itemA;
				}
				finally
				{
					// Cleared before republishing, so the new colours are published once, even if
					// the split throws.
					internalUpdate = false;
					UpdateToolpathVisuals();
				}
			});
		}

		public DelegateCommand DeleteRowCommand
		{
            get
            {
                if (deleteRowCommand == null)
                {
                    deleteRowCommand = new DelegateCommand(ApplyDeleteRow, ApplyCanDeleteRow);
                }

                return deleteRowCommand;
            }
		}

		private bool ApplyCanDeleteRow(object parameter)
		{
			return Mode == ToolpathAnalysisMode.SegmentLength;
		}

		/// <summary>
		/// Removes the selected band only while more than two remain. The band that moves into its
		/// place inherits its start, so no gap opens; with starts 0, 5 and 10, deleting the 5 band
		/// makes the 10 band start at 5. If the removed band was last, the selection is cleared.
		/// </summary>
		private void ApplyDeleteRow(object parameter)
		{
			ExecuteAction(() =>
			{
				try
				{
					internalUpdate = true;
					var item = SelectedSegmentLength;

					if (item != null && SegmentLengths.Count > 2)
					{
						int index = SegmentLengths.IndexOf(item);
						SegmentLengths.Remove(item);
						if (index > 0)
						{
							// Relinks the predecessor past the removed item, keeping the Next
							// chain whole.
							SegmentLengths[index - 1].Next = item.Next;
						}
						if (SegmentLengths.Count > index)
						{
							var newVal = SegmentLengths[index];
							newVal.Start = item.Start;
							SelectedSegmentLength = newVal;
						}
						else
						{
							SelectedSegmentLength = null;
						}
						item.Dispose();
					}
				}
				finally
				{
					internalUpdate = false;
				}
				// Republishes even when nothing was removed.
				UpdateToolpathVisuals();
			});
		}

		public DelegateCommand ResetAllCommand
		{
            get
            {
                if (resetAllCommand == null)
                {
					resetAllCommand = new DelegateCommand(ApplyResetAll, ApplyCanResetAll);
                }

                return resetAllCommand;
            }
		}

		private bool ApplyCanResetAll(object obj)
		{
			return Mode == ToolpathAnalysisMode.SegmentLength;
		}

		private void ApplyResetAll(object obj)
		{
			ExecuteAction(() =>
			{
				// Rebuilds every band, which replaces the collection and disposes the old items.
				CreateDefaultSegmentLengthItems();
                UpdateToolpathVisuals();
			});
		}

		public ObservableCollection<ToolpathAnalysisSegmentLengthItem> SegmentLengths
		{
			get { return segmentLengths; }
			private set
			{
				// The old items are disposed before the swap, so callers must not reuse them.
				DisposeHelper.DisposeAll(segmentLengths);
				segmentLengths = value;
				OnPropertyChanged("SegmentLengths");
			}
		}

		public ToolpathAnalysisSegmentLengthItem SelectedSegmentLength
		{
			get { return selectedSegmentLength; }
			set
			{
				selectedSegmentLength = value;
				OnPropertyChanged("SelectedSegmentLength");
			}
		}

        public MeldeRix.Unit Units => MainViewModel.ParameterViewModel.Units;

		/// <summary>
		/// Wait for async streaming of tool paths and its verify data and update of GUI components with a timeout duration
		/// </summary>
		public bool WaitForTPStreamer(TimeSpan timeout)
        {
            // Blocks for at most the timeout and returns the streamer's result.
            return asyncTPStreamer.Wait(timeout);
        }

        public bool TPStreamingFinished => asyncTPStreamer.IsComplete;

		private void CreateDefaultFeedRateItems()
		{
			// Under IOFFlavour only Arc and Line get items; otherwise every move type except
			// Undefined gets one.
			var present = MainViewModel.SimulationData.IOFFlavour ? new[] { MeldeRix.Streaming.Model.Enums.MoveType.Arc, MeldeRix.Streaming.Model.Enums.MoveType.Line } : 
				Enum.GetValues(typeof(MeldeRix.Streaming.Model.Enums.MoveType)).Cast<MeldeRix.Streaming.Model.Enums.MoveType>().Where(type => type != MeldeRix.Streaming.Model.Enums.MoveType.Undefined);
            // Old items are disposed and removed before the new set is added.
            DisposeHelper.DisposeAll(FeedRates);
			FeedRates.Clear();
			foreach (var item in present)
			{
				FeedRates.Add(new ToolpathAnalysisFeedRateItem(MainViewModel, item));
				FeedRates.Last().PropertyChanged += FeedRateItem_PropertyChanged;
			}

			ResetFeedRateColors();
		}

		private void ResetFeedRateColors()
		{
			try
			{
				internalUpdate = true;
				foreach (var item in FeedRates)
				{
					// Default colours come from the simulation's display attributes for each move
					// type, converted to a WPF colour.
					item.Color = MainViewModel.SimulationData.ToolpathDisplayAttributes[item.MoveType].LineDisplayAttributes.Color.CastToWindows();
				}
			}
			finally
			{
				internalUpdate = false;
			}
		}

		private void ResetOperationColors()
		{
			try
			{
				internalUpdate = true;
				for (int i = 0; i < Operations.Count; i++)
				{
					// Uses the list position as the colour-loop index.
					Operations[i].Color = GetColorLoopItem(i);
				}
			}
			finally
			{
				internalUpdate = false;
			}
		}
		
        private void ResetWCSColors()
		{
			try
			{
				internalUpdate = true;
				for (int i = 0; i < WCSMatrixes.Count; i++)
				{
					// Uses the index each item was created with, which is the first operation
					// index that used its matrix.
					WCSMatrixes[i].Color = GetColorLoopItem(WCSMatrixes[i].Index);
				}
			}
			finally
			{
				internalUpdate = false;
			}
		}

		private void ResetToolColors()
		{
			try
			{
				internalUpdate = true;
				foreach (var item in Tools)
				{
					// Uses each tool's colour index, the same value used when the item was
					// created.
					item.Color = GetColorLoopItem(item.ToolColorIndex);
				}
			}
			finally
			{
				internalUpdate = false;
			}
		}

		/// <summary>
		/// Builds nine bands chained through Next, with the first starting at negative infinity.
		/// The ninth links to a tenth item that starts at positive infinity and is held only as its
		/// Next, not in the collection. The bands are then installed, given the measured bounds and
		/// coloured with the default gradient.
		/// </summary>
		private void CreateDefaultSegmentLengthItems()
		{
			var items = new ObservableCollection<ToolpathAnalysisSegmentLengthItem>();
			var firstItem = new ToolpathAnalysisSegmentLengthItem(MainViewModel) {
                Start = double.NegativeInfinity
            };
			items.Add(firstItem);
            for (int i = 1; i < 9; i++)
			{
				var item = new ToolpathAnalysisSegmentLengthItem(MainViewModel);
				items[i - 1].Next = item;
				items.Add(item);
			}
			items.Last().Next = new ToolpathAnalysisSegmentLengthItem(MainViewModel) { 
				Start = double.PositiveInfinity
			};
			foreach (var item in items)
			{
				item.PropertyChanged += SegmentLenghtItem_PropertyChanged;
			}

			SegmentLengths = items;
			DefaultSegmentLengthIntervals();
			ResetSegmentLengthColors();
		}

		private void DefaultSegmentLengthIntervals()
		{
			try
			{
				internalUpdate = true;
				// Band 1 starts at the shortest measured length and the last band at the longest,
				// while band 0 keeps negative infinity.
				SegmentLengths[1].Start = TPMinMoveLength;
				SegmentLengths.Last().Start = TPMaxMoveLength;
			}
			finally
			{
				internalUpdate = false;
			}

			// Runs after the flag is cleared, but SmoothSegmentLengthIntervals sets the flag again
			// itself.
			SmoothSegmentLengthIntervals();
		}

		private void SmoothSegmentLengthIntervals()
		{
			try
			{
				internalUpdate = true;
				var N = SegmentLengths.Count;
                double maxLength = SegmentLengths.Last().Start;
                double minLength = SegmentLengths[1].Start;

                // Splits the span between band 1 and the last band into N - 2 equal steps. With N
                // = 9, min 2 and max 16, delta is 14 / 7 = 2, so bands 1 to 8 start at 2, 4, ...,
                // 16 and the last start is unchanged.
                double delta = (maxLength - minLength) / (N - 2);
                double val = minLength;
				for (int i = 1; i < N; i++)
				{
					SegmentLengths[i].Start = val;
					val += delta;
				}
			}
			finally
			{
				internalUpdate = false;
			}
		}

		private void ResetSegmentLengthColors()
		{
			try
			{
				internalUpdate = true;
				var N = SegmentLengths.Count;
				var middle = N / 2;
				for (int i = 0; i < N; ++i)
				{
					// The bands split into two halves. The first half ramps from COLOR1 to COLOR2
					// and the second from COLOR3 to COLOR4. With N = 9 the middle is 4, so items
					// 0..3 use factors 0, 1/3, 2/3 and 1, and items 4..8 use 0, 0.25, ..., 1. A
					// half with a single item takes the first colour of its ramp.
					var col = i < middle ? InterpolateColor(COLOR1, COLOR2, ((float)i / Math.Max(middle - 1, 1)))
						: InterpolateColor(COLOR3, COLOR4, ((float)(i - middle) / Math.Max(N - middle - 1, 1)));
					SegmentLengths[i].Color = col;
				}
			}
			finally
			{
				internalUpdate = false;
			}
		}

		private WpfColor InterpolateColor(WpfColor c1, WpfColor c2, float factor)
		{
			// Blends each channel separately and sets no alpha, so the result is opaque; red and
			// yellow at factor 0.5 give (255, 127, 0).
			return WpfColor.FromRgb(Interpolate(c1.R, c2.R, factor), Interpolate(c1.G, c2.G, factor), Interpolate(c1.B, c2.B, factor));
		}

		private T Interpolate<T>(T v1, T v2, float factor)
		{
			dynamic d1 = v1;
			dynamic d2 = v2;
			// With dynamic, one routine serves both bytes and doubles. The arithmetic runs in
			// float or double and the cast back to byte truncates, so bytes 0 and 255 at 0.5 give
			// 127.
			return (T)(d1 + (d2 - d1) * factor);
		}

        private WpfColor GetColorLoopItem(int idx)
		{
			// Reads the colour loop from the custom settings on every call. The index wraps modulo
			// its size, so with 8 colours index 10 picks the third.
			var colors = WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).GetColorLoop();
			var size = colors.Count();
			return (WpfColor)colors.ElementAt(idx % size);
		}

		private void OperationItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			ExecuteAction(() =>
			{
				// Skipped while internalUpdate is set, so a batch colour reset republishes only
				// once, at its end.
				if (!internalUpdate)
				{
                    UpdateToolpathVisualsForMode(ToolpathAnalysisMode.Operation);
				}
			});
		}

		private void WCSMatrixItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ExecuteAction(() =>
            {
                if (!internalUpdate)
                {
                    UpdateToolpathVisualsForMode(ToolpathAnalysisMode.WCSMatrix);
                }
            });
        }

		private void ToolItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			ExecuteAction(() =>
			{
				if (!internalUpdate)
				{
                    UpdateToolpathVisualsForMode(ToolpathAnalysisMode.Tool);
				}
			});
		}
		
		private void FeedRateItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			ExecuteAction(() =>
			{
				if (!internalUpdate)
				{
                    UpdateToolpathVisualsForMode(ToolpathAnalysisMode.FeedRate);
				}
			});
		}

		/// <summary>
		/// When a band's Start is edited, this keeps the starts ordered along the Next chain.
		/// Earlier bands above the new value and later bands below it are set to it, so with starts
		/// 2, 4 and 6, setting the middle to 7 also makes the last start 7.
		/// </summary>
		private void SegmentLenghtItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			ExecuteAction(() =>
			{
				if (!internalUpdate)
				{
					var item = sender as ToolpathAnalysisSegmentLengthItem;
					if (e.PropertyName.Equals("Start"))
					{
						try
						{
							internalUpdate = true;
							var val = item.Start;
							var str = item.StartAsString;
							var x = SegmentLengths.First();
							while (x != null && x != item)
							{
								if (val < x.Start)
								{
									// also update string value so that it won't change back with focus loss
                                    x.StartAsString.CopyValueAndString(str);
								}
								x = x.Next;
							}
							while (x != null)
							{
								if (val > x.Start)
								{
									// also update string value so that it won't change back with focus loss
                                    x.StartAsString.CopyValueAndString(str);
								}
								x = x.Next;
							}
						}
						finally
						{
							internalUpdate = false;
						}
					}
                    // Republishes for any property change on a band, not only for Start.
                    UpdateToolpathVisualsForMode(ToolpathAnalysisMode.SegmentLength);
				}
			});
		}

		/// <summary>
		/// Fills only the colour map of the active mode and raises Changed.
		/// </summary>
		public void UpdateToolpathVisuals()
		{
            	var options = new ToolpathAnalysisOptions { Mode = this.Mode };
				switch(Mode)
				{
					case ToolpathAnalysisMode.Operation:
						// Keyed by operation index, which the renderer matches against each
						// operation.
						options.Operations = Operations.ToDictionary(x => x.Index, x => x.Color.CastToDrawing());
						break;
					case ToolpathAnalysisMode.Tool:
						options.Tools = Tools.ToDictionary(x => x.ToolColorIndex, x => x.Color.CastToDrawing());
						break;
					case ToolpathAnalysisMode.SegmentLength:
                        // Each band becomes a float range from Start to End with its colour;
                        // infinite ends stay infinite after the cast to float.
                        options.SegmentLengths = SegmentLengths.Select(x => Tuple.Create(new Range<float>((float)x.Start, (float)x.End), x.Color.CastToDrawing())).ToList();
						break;
					case ToolpathAnalysisMode.FeedRate:
						options.MoveTypes = FeedRates.ToDictionary(x => x.MoveType, x => x.Color.CastToDrawing());
						break;
                    case ToolpathAnalysisMode.WCSMatrix:
                        // Keyed by matrix, the same equality used to merge items in
                        // OperationBeginAsync.
                        options.WCSMatrices = WCSMatrixes.ToDictionary(x => x.WCSMatrix, x => x.Color.CastToDrawing());
						break;
				}

				Changed?.Invoke(this, new ToolpathAnalysisChangedEventArgs(options));
		}

        private void UpdateToolpathVisualsForMode(ToolpathAnalysisMode mode)
        {
            // Background updates and item edits republish only when they concern the mode
            // currently shown.
            if (Mode == mode)
            {
                UpdateToolpathVisuals();
            }
        }
	}
}
