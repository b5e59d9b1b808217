/*
 * Owns the scene rendering and four viewport view models, and exposes commands that change the
 * current viewport's camera, the viewport layout, the focus component and the selection mode. The
 * main viewport's camera is kept in step with the host through the event listener, in both
 * directions. When the main viewport's CameraView changes, a 30 ms timer is enabled; on its next
 * tick, if syncing is on, it sends the main camera to the listener and stops itself. Views coming
 * from the host are written into SceneView and applied with isUpdatingViewFromWelrivik set, so the
 * resulting CameraView change leaves the timer off and the view is not echoed back. dataModel
 * stays null until SetDataModel is called, and ZoomWindow and FitToScreen read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using UBVS.WpfUtils;
using MeldeRix;
using MeldeRix.Util;
using UBVS.Model.Rendering;
using UBVS.Model;

namespace UBVS.ViewModels
{
    /// <summary>
    /// Serves as the ISyncViewHandler through UpdateView, RequestView and
    /// UpdateCodeExpertIOFInputView; the constructor registers it with the event listener when one
    /// exists.
    /// </summary>
    public class OpenGLViewModel : ChildViewModelBase, ISyncViewHandler, MeldeRix.IGraphicsResource
    {
        /// <summary>
        /// Makes Dispose idempotent, so the timer, handlers, viewports and Rendering are released
        /// only on the first call.
        /// </summary>
        private bool disposed = false;

        public OpenGLViewModel(IMainViewModel mainViewModel)
            : base(mainViewModel)
        {
            Rendering = new Rendering(context, mainViewModel.SimulationData, mainViewModel.SimulationData.Settings.Instance.Tolerances.ToolMeshProfileTolerance);

            // Create the viewports
            List<OpenGLViewportViewModel> viewports = new List<OpenGLViewportViewModel>
            {
                new OpenGLViewportViewModel(MainViewModel, this, ViewportDefaultView.Dorriria),
                new OpenGLViewportViewModel(MainViewModel, this, ViewportDefaultView.Right),
                new OpenGLViewportViewModel(MainViewModel, this, ViewportDefaultView.Front),
                new OpenGLViewportViewModel(MainViewModel, this, ViewportDefaultView.Isometric),
            };
            // The list order matters: index 0 becomes MainViewport, the only viewport whose camera
            // is synced with the host and whose changes drive the timer.
            Viewports = viewports;
            MainViewport = viewports[0];
            // Commands act on CurrentViewport, so which viewport they change follows whatever
            // later sets this property.
            CurrentViewport = MainViewport;

            // Create the timer that will periodically check/send the welrivik view into UBVS
            welrivikViewUpdater.Interval = 30;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread.
            welrivikViewUpdater.Elapsed += WelrivikViewUpdater_Elapsed;
            // Starts disabled so nothing is sent until the main camera actually changes.
            welrivikViewUpdater.Enabled = false;
            // AutoReset keeps the timer ticking; a tick that sends disables it, but if syncing is
            // off the tick does nothing and the timer goes on firing every 30 ms until disabled.
            welrivikViewUpdater.AutoReset = true;

            // Monitor the camera view in the main viewport so that we can start/stop the timer
            MainViewport.PropertyChanged += MainViewport_PropertyChanged;

            // Setup the callback functions for updating views
            if (MainViewModel.EventListener != null)
            {
                // FreeResources passes null here to undo this registration; without a listener
                // there is no host syncing and ToggleSynchronizeViews stays disabled.
                MainViewModel.EventListener.SetUpdateViewFromWelrivikCallback(this);
            }
        }

        /// <summary>
        /// Unhooks the timer and main-viewport handlers before disposing the objects they touch, so
        /// neither can call into this object afterwards. The listener callback is cleared in
        /// FreeResources, not here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    welrivikViewUpdater.Elapsed -= WelrivikViewUpdater_Elapsed;
                    welrivikViewUpdater.Dispose();
                    MainViewport.PropertyChanged -= MainViewport_PropertyChanged;
                    MeldeRix.Util.DisposeHelper.DisposeAll(Viewports);
                    Rendering.Dispose();
                }
                disposed = true;
            }
            base.Dispose(disposing);
        }

        public void FreeResources()
        {
            // Clears the callback first so the listener no longer holds this object while its
            // rendering resources are freed.
            MainViewModel.EventListener?.SetUpdateViewFromWelrivikCallback(null);
            // Make sure an OpenGL context is current. This is used to free the displaylist
            // resources in the Rendering.cs class.
            MainViewport.RenderingControl?.MakeCurrent();
            // Runs even when RenderingControl is null, in which case no context was made current
            // by the line above.
            Rendering.FreeResources();
        }

        /// <summary>
        /// Every viewport gets the same model; later calls replace it everywhere.
        /// </summary>
        public void SetDataModel(UbvsDataModel dataModel)
        {
            this.dataModel = dataModel;

            // Update the data model in the viewports
            foreach (OpenGLViewportViewModel viewport in Viewports)
            {
                viewport.SetDataModel(dataModel);
            }
        }

        public virtual IRendering Rendering
        {
            get;
            private set;
        }

        public OpenGLViewportViewModel MainViewport
        {
            get;
            private set;
        }

        private OpenGLViewportViewModel _CurrentViewport;
        /// <summary>
        /// Raises the notification on every set, even when the same viewport is assigned again.
        /// </summary>
        public OpenGLViewportViewModel CurrentViewport
        {
            get { return _CurrentViewport; }
            set
            {
                _CurrentViewport = value;
                OnPropertyChanged("CurrentViewport");
            }
        }

        private List<OpenGLViewportViewModel> _Viewports;
        public List<OpenGLViewportViewModel> Viewports
        {
            get { return _Viewports; }
            set
            {
                _Viewports = value;
                OnPropertyChanged("Viewports");
            }
        }

        private DelegateCommand _ZoomWindowCommand;
        public ICommand ZoomWindowCommand
        {
            get
            {
                if (_ZoomWindowCommand == null)
                {
                    _ZoomWindowCommand = new DelegateCommand(ApplyZoomWindow, ApplyCanZoomWindow);
                }
                return _ZoomWindowCommand;
            }
        }

        /// <summary>
        /// The zoom window is unavailable while the simulation view model reports that a stock STL
        /// is being saved.
        /// </summary>
        private bool ApplyCanZoomWindow(object parameter)
        {
            return !MainViewModel.SimulationViewModel.IsSavingStockSTL;
        }

        private void ApplyZoomWindow(object parameter)
        {
            ExecuteAction(() =>
            {
                // Changes the selection mode on the data model itself, unlike the pick commands,
                // which change only the current viewport's mouse interaction.
                dataModel.SelectionMode = WelrivikUbvsSelectionMode.ZOOM_CALLBACK;
            });
        }

        private DelegateCommand _SetCameraModeCommand;
        public ICommand SetCameraModeCommand
        {
            get
            {
                if (_SetCameraModeCommand == null)
                {
                    _SetCameraModeCommand = new DelegateCommand(ApplySetCameraMode, ApplyCanSetCameraMode);
                }
                return _SetCameraModeCommand;
            }
        }

        private bool ApplyCanSetCameraMode(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Animated variant: AnimateCameraView is set before CameraView is replaced, so the
        /// viewport already has the flag when the new view arrives. The parameter must be a
        /// CameraMode; anything else fails the cast inside ExecuteAction.
        /// </summary>
        private void ApplySetCameraMode(object parameter)
        {
            ExecuteAction(() =>
            {
                CurrentViewport.AnimateCameraView = true;
                CameraMode mode = (CameraMode)parameter;
                TransformationMatrixManagedD wcs = MainViewModel.SimulationData.Wcs;
                CurrentViewport.CameraView = CurrentViewport.CameraView.SetCameraMode(mode, wcs, null);
            });
        }

        private DelegateCommand _SetCameraModeInstantCommand;
        public ICommand SetCameraModeInstantCommand
        {
            get
            {
                if (_SetCameraModeInstantCommand == null)
                {
                    _SetCameraModeInstantCommand = new DelegateCommand(ApplySetCameraModeInstant, ApplyCanSetCameraModeInstant);
                }
                return _SetCameraModeInstantCommand;
            }
        }

        private bool ApplyCanSetCameraModeInstant(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Same as ApplySetCameraMode except that AnimateCameraView is false, so the mode is
        /// applied without animation.
        /// </summary>
        private void ApplySetCameraModeInstant(object parameter)
        {
            ExecuteAction(() =>
            {
                CurrentViewport.AnimateCameraView = false;
                CameraMode mode = (CameraMode)parameter;
                TransformationMatrixManagedD wcs = MainViewModel.SimulationData.Wcs;
                CurrentViewport.CameraView = CurrentViewport.CameraView.SetCameraMode(mode, wcs, null);
            });
        }

        private DelegateCommand _FitToScreenCommand;
        public ICommand FitToScreenCommand
        {
            get
            {
                if (_FitToScreenCommand == null)
                {
                    _FitToScreenCommand = new DelegateCommand(ApplyFitToScreen, ApplyCanFitToScreen);
                }
                return _FitToScreenCommand;
            }
        }

        private bool ApplyCanFitToScreen(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Fits the current viewport to the whole simulation: the bounding box of all parts is
        /// taken, its two corners are moved by the focus transform, and the resulting box is passed
        /// to FitToScreen. Nothing happens if no simulation rendering exists for
        /// dataModel.simulation.
        /// </summary>
        private void ApplyFitToScreen(object parameter)
        {
            ExecuteAction(() =>
            {
                CurrentViewport.AnimateCameraView = true;
                Rendering.InvokeIfNotCleanedUp(rendering =>
                {
                    SimulationRendering simRendering = rendering.GetSimulationRendering(dataModel.simulation);

                    if (simRendering != null)
                    {
                        TransformationMatrixManaged focusTransform = simRendering.GetFocusTransform();
                        MeldeRix.BoundingBoxf boundingBox = simRendering.GetBoundingBox(SimulationBoundingBoxType.ALL);

                        boundingBox.LowerLeft.TransformPoint(focusTransform);
                        boundingBox.UpperRight.TransformPoint(focusTransform);
                        // Transforming the corners one by one can reverse an axis; for example a
                        // mirror in x turns corners with x = -1 and x = 2 into 1 and -2, and
                        // sorting puts the smaller value back into LowerLeft.
                        boundingBox.Sort();

                        CurrentViewport.CameraView = CurrentViewport.CameraView.FitToScreen(boundingBox);
                    }
                });
            });
        }

        /// <summary>
        /// The value lives in the simulation data's custom settings; this property only forwards to
        /// them and raises the notification, so a change made there directly is not announced here.
        /// </summary>
        public ViewportMode ViewportMode
        {
            get
            {
                return WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).Viewports;
            }
            set
            {
                WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).Viewports = value;
                OnPropertyChanged("ViewportMode");
            }
        }

        private DelegateCommand _SelectViewportModeCommand;
        public ICommand SelectViewportModeCommand
        {
            get
            {
                if (_SelectViewportModeCommand == null)
                {
                    _SelectViewportModeCommand = new DelegateCommand(ApplySelectViewportMode);
                }
                return _SelectViewportModeCommand;
            }
        }

        private void ApplySelectViewportMode(object parameter)
        {
            ExecuteAction(() =>
            {
                this.ViewportMode = (ViewportMode)parameter;
            });
        }

        private DelegateCommand _RestoreViewportDefaultsCommand;
        public ICommand RestoreViewportDefaultsCommand
        {
            get
            {
                if (_RestoreViewportDefaultsCommand == null)
                {
                    _RestoreViewportDefaultsCommand = new DelegateCommand(ApplyRestoreViewportDefaults);
                }
                return _RestoreViewportDefaultsCommand;
            }
        }

        /// <summary>
        /// Resets every viewport's camera, not just the current one, and returns RowFactor and
        /// ColumnFactor to 0.5, their starting values.
        /// </summary>
        private void ApplyRestoreViewportDefaults(object parameter)
        {
            ExecuteAction(() =>
            {
                foreach (OpenGLViewportViewModel viewport in Viewports)
                {
                    viewport.SetDefaultCameraView(true);
                }

                RowFactor = 0.5;
                ColumnFactor = 0.5;
            });
        }

        /// <summary>
        /// Stored in the same custom settings the timer and UpdateView read, so turning it off
        /// stops syncing in both directions.
        /// </summary>
        public bool SynchronizeViews
        {
            get
            {
                return WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).SyncViews;
            }
            set
            {
                WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).SyncViews = value;
                OnPropertyChanged("SynchronizeViews");
            }
        }

        /// <summary>
        /// No range check is made here; whatever value arrives is stored and announced.
        /// </summary>
        private double _ColumnFactor = 0.5;
        public double ColumnFactor
        {
            get { return _ColumnFactor; }
            set
            {
                _ColumnFactor = value;
                OnPropertyChanged("ColumnFactor");
            }
        }

        private double _RowFactor = 0.5;
        public double RowFactor
        {
            get { return _RowFactor; }
            set
            {
                _RowFactor = value;
                OnPropertyChanged("RowFactor");
            }
        }

        private DelegateCommand _ToggleSynchronizeViewsCommand;
        public ICommand ToggleSynchronizeViewsCommand
        {
            get
            {
                if (_ToggleSynchronizeViewsCommand == null)
                {
                    _ToggleSynchronizeViewsCommand = new DelegateCommand(ApplyToggleSynchronizeViews, ApplyCanToggleSynchronizeViews);
                }
                return _ToggleSynchronizeViewsCommand;
            }
        }

        private bool ApplyCanToggleSynchronizeViews(object param)
        {
            // Enabled only when an event listener exists, since syncing has nowhere to go without
            // one.
            return MainViewModel.EventListener != null;
        }

        private void ApplyToggleSynchronizeViews(object parameter)
        {
            // Called directly rather than through ExecuteAction, unlike the other commands.
            SynchronizeViews = !SynchronizeViews;
        }

        private DelegateCommand _PickMotionControllerPoint;
        public ICommand PickMotionControllerPoint
        {
            get
            {
                if (_PickMotionControllerPoint == null)
                {
                    _PickMotionControllerPoint = new DelegateCommand(ApplyPickMotionControllerPoint);
                }
                return _PickMotionControllerPoint;
            }
        }

        private void ApplyPickMotionControllerPoint(object parameter)
        {
            ExecuteAction(() =>
            {
                // Only CurrentViewport's mouse interaction changes; the other viewports keep their
                // selection mode.
                CurrentViewport.MouseInteraction.SelectionMode = WelrivikUbvsSelectionMode.PICK_CONTROLLER_POINT;
            });
        }

        private DelegateCommand _PickDynamicRotationPoint;
        public ICommand PickDynamicRotationPoint
        {
            get
            {
                if (_PickDynamicRotationPoint == null)
                {
                    _PickDynamicRotationPoint = new DelegateCommand(ApplyPickDynamicRotationPoint);
                }
                return _PickDynamicRotationPoint;
            }
        }

        private void ApplyPickDynamicRotationPoint(object parameter)
        {
            ExecuteAction(() =>
            {
                CurrentViewport.MouseInteraction.SelectionMode = WelrivikUbvsSelectionMode.PICK_DYNAMIC_ROTATION_POINT;
            });
        }

        private DelegateCommand _SetFocusCommand;
        /// <summary>
        /// The component the view follows (a ComponentFocus: tool, stock or none), kept in the
        /// rendering settings.
        /// </summary>
        public ICommand SetFocusCommand
        {
            get
            {
                if (_SetFocusCommand == null)
                {
                    _SetFocusCommand = new DelegateCommand(ApplySetFocus);
                }
                return _SetFocusCommand;
            }
        }

        private void ApplySetFocus(object parameter)
        {
            ExecuteAction(() =>
            {
                // The parameter must be a ComponentFocus; the redraw that follows makes the new
                // focus take effect on screen.
                WelrivikUtil.GetSimulationSettings(MainViewModel.SimulationData).RenderingSettings.autoFocus = (ComponentFocus)parameter;
                MainViewModel.SimulationData.Settings.FireRedrawRequired();
            });
        }

        private void MainViewport_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Note: Since the PropertyChanged event handler is called by UBVS on a task thread, all changes
            // to UI elements need to be done on the main UI thread.
            ExecuteAction(() =>
            {
                if (e.PropertyName == "CameraView")
                {
                    // A CameraView change made while isUpdatingViewFromWelrivik is true disables
                    // the timer instead of enabling it, so a view received from the host is not
                    // sent back.
                    welrivikViewUpdater.Enabled = !isUpdatingViewFromWelrivik;
                }
            });
        }

        /// <summary>
        /// Runs on a thread-pool thread. Sends only when SyncViews, EnableSyncViewToWelrivik and a
        /// listener are all present; otherwise it returns and the timer stays enabled.
        /// </summary>
        private void WelrivikViewUpdater_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).SyncViews
                && UbvsIniParams.EnableSyncViewToWelrivik
                && MainViewModel.EventListener != null)
            {
                // Stopping the timer before the view is read means each burst of camera changes
                // goes to the host once, not every 30 ms. A CameraView change from here on restarts
                // it, so a change made while this view is being sent goes on the next tick.
                welrivikViewUpdater.Enabled = false;
                CameraView cameraCopy = MainViewport.CameraView.Clone();
                // The argument order is center, eye, up, width, matching the order in which
                // UpdateView receives a view.
                MainViewModel.EventListener.UpdateViewToWelrivik(cameraCopy.CameraCenter, cameraCopy.CameraEye, cameraCopy.CameraUpDir, cameraCopy.GetVirtualWidth());
            }
        }

        /// <summary>
        /// Host-to-view path. Nothing is applied unless SyncViews and EnableSyncViewFromWelrivik are
        /// both on.
        /// </summary>
        public void UpdateView(MeldeRix.Vectorf center, MeldeRix.Vectorf view, MeldeRix.Vectorf up, float width)
        {
            MeldeRix.DataProvider dataProvider = this.MainViewModel.SimulationData;
            // Needs both the per-simulation SyncViews flag and the ini-level
            // EnableSyncViewFromWelrivik; either one off discards the incoming view entirely.
            if (WelrivikUtil.GetCustomSettings(dataProvider).SyncViews && MeldeRix.UbvsIniParams.EnableSyncViewFromWelrivik)
            {
                // The parameter named view carries the eye position, so it goes into Eye.
                dataProvider.SceneView.Eye = view;
                dataProvider.SceneView.Center = center;
                dataProvider.SceneView.Up = up;
                dataProvider.SceneView.VirtualScreenWidth = width;

                // When the WindowViewModel is active that means that UBVS has requested the
                // update from welrivik, therefore need to set the flag here to prevent the reverse
                // from happening.
                if (!this.MainViewModel.WindowViewModel.IsActive)
                {
                    // This flag must stay set for the whole SetWelrivikView call. The PropertyChanged
                    // handler reads it to decide whether to start the timer.
                    isUpdatingViewFromWelrivik = true;
                    this.MainViewport.SetWelrivikView();
                    isUpdatingViewFromWelrivik = false;
                }
            }
        }

        /// <summary>
        /// Sends the main camera as the last view used, regardless of SyncViews; nothing is sent
        /// when the main viewport has no CameraView.
        /// </summary>
        public void RequestView()
        {
            if (MainViewport.CameraView != null)
            {
                CameraView cameraCopy = MainViewport.CameraView.Clone();
                MainViewModel.EventListener.UpdateLastViewUsed(cameraCopy.CameraCenter, cameraCopy.CameraEye, cameraCopy.CameraUpDir, cameraCopy.GetVirtualWidth());
            }
        }

        /// <summary>
        /// Like UpdateView but with no SyncViews, ini or window-activity checks: the view is always
        /// written to SceneView and applied to the main viewport with the echo guard set.
        /// </summary>
        public void UpdateCodeExpertIOFInputView(MeldeRix.Vectorf center, MeldeRix.Vectorf view, MeldeRix.Vectorf up, float width)
        {
            MeldeRix.DataProvider dataProvider = this.MainViewModel.SimulationData;
            dataProvider.SceneView.Eye = view;
            dataProvider.SceneView.Center = center;
            dataProvider.SceneView.Up = up;
            dataProvider.SceneView.VirtualScreenWidth = width;

            // Set around SetWelrivikView so the CameraView change it causes leaves the timer off.
            isUpdatingViewFromWelrivik = true;
            this.MainViewport.SetWelrivikView();
            isUpdatingViewFromWelrivik = false;
        }

        /// <summary>
        /// Set to true while updating the view from Welrivik to prevent it from sending
        /// the view back to Welrivik.
        /// </summary>
        private bool isUpdatingViewFromWelrivik = false;
        /// <summary>
        /// Created at field initialisation so the constructor can configure it and hook Elapsed.
        /// </summary>
        private readonly System.Timers.Timer welrivikViewUpdater = new System.Timers.Timer();
        /// <summary>
        /// Null until SetDataModel; set there and passed on to every viewport.
        /// </summary>
        private UbvsDataModel dataModel;
    }
}
