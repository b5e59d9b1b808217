/*
 * View model for an OpenGL viewport. It exposes bounding boxes, focus and WCS matrices, the
 * background and display toggles, all read from the simulation settings and the renderer, and
 * gives the viewer commands to prepare and draw a frame. SetDataModel attaches a data model; until
 * then most getters return defaults and both commands do little or nothing. Redraw requests from
 * the player and the rendering broadcaster are either folded into a single queued invalidation or
 * sent as refreshes through a skipping timer domain. A draw that reports itself incomplete arms a
 * 500 ms timer that adds an "updating asynchronously" overlay message, and a later complete draw
 * removes it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using MeldeRix;
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Util;
using UBVS.Model;
using UBVS.WpfUtils;
using MeldeRix.Util.Extensions;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using MeldeRix.Exceptions;
using UbvsResources;

namespace UBVS.ViewModels
{
    public class OpenGLViewportViewModel : ChildViewModelBase
    {
        /// <summary>
        /// Set by the first Dispose so cleanup runs once; queued invalidations also check it and
        /// abort after disposal.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Armed by ApplyRender when a draw comes back incomplete and disarmed by a complete draw,
        /// so the overlay message appears only if completion takes longer than the interval.
        /// </summary>
        private readonly DispatcherTimer drawDelayTimer = new DispatcherTimer();
        private IRenderingControl renderingControl;
        private UbvsDataModel dataModel;
        private CameraView _CameraView;
        private DelegateCommand _PrepareRenderCommand;
        private DelegateCommand _RenderCommand;
        /// <summary>
        /// True from the moment Invalidate posts its callback until that callback runs; Invalidate
        /// calls in that window return at once, so a burst of redraw requests causes one control
        /// invalidation.
        /// </summary>
        private bool invalidateInQueue = false;
        /// <summary>
        /// Holds the inverted per-operation WCS matrix keyed by (operation index, verify-move
        /// index); WcsMatrix computes a new value only when HasValueForState reports no value for
        /// the current key, then reads Value back.
        /// </summary>
        readonly ObjectCache<TransformationMatrixManagedD, (int operationIdx, int moveIdx)> wcsCache;
        /// <summary>
        /// Domain on the shared SkippingDispatcherTimer used for full refreshes requested by the
        /// player; disposed in Dispose.
        /// </summary>
        readonly SkippingDispatcherTimer.IDomain redrawDomain;
        /// <summary>
        /// SetDefaultCameraView and SetWelrivikView clear this before assigning CameraView, so
        /// those camera jumps are not animated.
        /// </summary>
        private bool _AnimateCameraView = true;

        /// <summary>
        /// Subscribes to settings changes and to renderer redraw broadcasts; Dispose removes both
        /// handlers.
        /// </summary>
        public OpenGLViewportViewModel(IMainViewModel mainViewModel, OpenGLViewModel openGlViewModel, ViewportDefaultView defaultView) : base(mainViewModel)
        {
            DefaultView = defaultView;

            this.redrawDomain = this.SkippingDispatcherTimer.CreateNewDomain();
            // Half a second; the timer starts disabled and only ApplyRender enables it.
            this.drawDelayTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            this.drawDelayTimer.IsEnabled = false;
            this.drawDelayTimer.Tick += this.DrawDelayTimer_Tick;

            MouseInteraction = new OpenGLMouseInteractionViewModel(this);

            wcsCache = new ObjectCache<TransformationMatrixManagedD, (int, int)>();

            mainViewModel.SimulationData.Settings.SimulationSettingsChanged += this.Settings_SimulationSettingsChanged;
            ((IRedrawRequiredNotifier)openGlViewModel.Rendering.Broadcaster).RedrawRequired += this.Broadcaster_RedrawRequired;
        }

        /// <summary>
        /// On the first call with disposing true, detaches from the data model, timer, settings and
        /// broadcaster, then disposes the mouse interaction and the redraw domain; base.Dispose
        /// runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    if (this.dataModel != null)
                    {
                        this.dataModel.simulation.Initialized -= this.Simulation_Initialized;
                        this.dataModel.player.RedrawRequired -= this.Player_RedrawRequired;
                    }
                    this.drawDelayTimer.Tick -= this.DrawDelayTimer_Tick;
                    this.drawDelayTimer.Stop();

                    MainViewModel.SimulationData.Settings.SimulationSettingsChanged -= this.Settings_SimulationSettingsChanged;
                    ((IRedrawRequiredNotifier)MainViewModel.OpenGL.Rendering.Broadcaster).RedrawRequired -= this.Broadcaster_RedrawRequired;

                    MouseInteraction.Dispose();
                    this.redrawDomain.Dispose();
                }

                this.disposed = true;
            }

            base.Dispose(disposing);
        }

        public IRenderingControl RenderingControl
        {
            get { return renderingControl; }
            set { renderingControl = value; OnPropertyChanged("RenderingControl"); }
        }

        /// <summary>
        /// Moves the event handlers from the old model to the new one, so events from a replaced
        /// model no longer reach this view; passing null only detaches.
        /// </summary>
        public void SetDataModel(UbvsDataModel value)
        {
            if (this.dataModel != null)
            {
                this.dataModel.simulation.Initialized -= this.Simulation_Initialized;
                this.dataModel.player.RedrawRequired -= this.Player_RedrawRequired;
            }

            this.dataModel = value;
            MouseInteraction.SetDataModel(value);

            if (this.dataModel != null)
            {
                this.dataModel.simulation.Initialized += this.Simulation_Initialized;
                this.dataModel.player.RedrawRequired += this.Player_RedrawRequired;

                // Bindings must re-read the boxes and overlay collections because they come from
                // the newly attached model; no notifications are raised when null is passed.
                OnPropertyChanged("CoordinateAxesBoundingBox");
                OnPropertyChanged("CompleteBoundingBox");
                OnPropertyChanged("OverlayMessages");
                OnPropertyChanged("OverlayMessagesPermanent");
            }
        }

        public OpenGLMouseInteractionViewModel MouseInteraction { get; private set; }

        public ViewportDefaultView DefaultView { get; set; }

        public CameraView CameraView
        {
            get { return _CameraView; }
            set { _CameraView = value; OnPropertyChanged("CameraView"); }
        }

        public bool AnimateCameraView
        {
            get { return _AnimateCameraView; }
            set { _AnimateCameraView = value; OnPropertyChanged("AnimateCameraView"); }
        }

        /// <summary>
        /// Gets the overlay text messages currently displayed inside the viewport.
        /// </summary>
        public ObservableCollection<string> OverlayMessages
        {
            get
            {
                // Null while no data model is attached.
                return this.dataModel?.overlay;
            }
        }

        /// <summary>
        /// Gets the permanent overlay text messages currently displayed inside the viewport.
        /// </summary>
        public ObservableCollection<string> OverlayMessagesPermanent
        {
            get
            {
                return this.dataModel?.overlayPermanent;
            }
        }

        public bool ShowGnomon
        {
            get
            {
                return (bool)WelrivikUtil.GetSimulationSettings(this.MainViewModel.SimulationData).RenderingSettings.ShowGnomon;
            }
        }

        public bool ShowGnomonWorld
        {
            get
            {
                // Reads the same ShowWorldAxes setting as ShowCoordinateSystemWorld.
                return WelrivikUtil.GetCustomSettings(this.MainViewModel.SimulationData).ShowWorldAxes;
            }
        }

        public bool ShowCoordinateSystem
        {
            get
            {
                return (bool)WelrivikUtil.GetSimulationSettings(this.MainViewModel.SimulationData).RenderingSettings.ShowCoordinateSystem;
            }
        }

        public bool ShowCoordinateSystemWorld
        {
            get
            {
                return WelrivikUtil.GetCustomSettings(this.MainViewModel.SimulationData).ShowWorldAxes;
            }
        }

        /// <summary>
        /// Asks the renderer's simulation rendering for the box that includes the model; the lambda
        /// writes retVal through the closure, and it stays null when there is no data model, the
        /// renderer is cleaned up, or no simulation rendering exists.
        /// </summary>
        public BoundingBoxf BoundingBox
        {
            get
            {
                BoundingBoxf retVal = null;

                if(this.dataModel != null)
                {
                    this.MainViewModel.OpenGL.Rendering.InvokeIfNotCleanedUp((rendering) => 
                    {
                        var renderingSimulation = rendering.GetSimulationRendering(this.dataModel.simulation);
                        if (renderingSimulation != null)
                        {
                            retVal = renderingSimulation.GetBoundingBox(SimulationBoundingBoxType.IncludingModel);
                        }
                    });
                }

                // Callers always get a box object, an empty default one in any of those null
                // cases.
                return retVal ?? new BoundingBoxf();
            }
        }

        /// <summary>
        /// Same lookup as BoundingBox but with SimulationBoundingBoxType.Complete;
        /// SetDefaultCameraView uses it for near/far planes and for fitting the Dorriria view.
        /// </summary>
        public BoundingBoxf CompleteBoundingBox
        {
            get
            {
                BoundingBoxf retVal = null;

                if (this.dataModel != null)
                {
                    this.MainViewModel.OpenGL.Rendering.InvokeIfNotCleanedUp((rendering) =>
                    {
                        var renderingSimulation = rendering.GetSimulationRendering(this.dataModel.simulation);
                        if (renderingSimulation != null)
                        {
                            retVal = renderingSimulation.GetBoundingBox(SimulationBoundingBoxType.Complete);
                        }
                    });
                }

                return retVal ?? new BoundingBoxf();
            }
        }

        /// <summary>
        /// Same lookup with SimulationBoundingBoxType.CoordinateAxesOnly.
        /// </summary>
        public BoundingBoxf CoordinateAxesBoundingBox
        {
            get
            {
                BoundingBoxf retVal = null;

                if (this.dataModel != null)
                {
                    this.MainViewModel.OpenGL.Rendering.InvokeIfNotCleanedUp((rendering) =>
                    {
                        var renderingSimulation = rendering.GetSimulationRendering(this.dataModel.simulation);
                        if (renderingSimulation != null)
                        {
                            retVal = renderingSimulation.GetBoundingBox(SimulationBoundingBoxType.CoordinateAxesOnly);
                        }
                    });
                }

                return retVal ?? new BoundingBoxf();
            }
        }

        public TransformationMatrixManaged FocusMatrix
        {
            get
            {
                if (this.dataModel != null)
                {
                    // The second argument is the value returned when the rendering has been
                    // cleaned up.
                    return this.MainViewModel.OpenGL.Rendering.InvokeIfNotCleanedUp(rendering =>
                        rendering.GetSimulationRendering(this.dataModel.simulation)?.GetFocusTransform(), new TransformationMatrixManaged());
                }

                return new TransformationMatrixManaged();
            }
        }

        /// <summary>
        /// Uses a per-operation WCS only when a current position exists, the model is not the IOF
        /// flavour and per-operation WCS gnomons are enabled; otherwise returns SimulationData.Wcs,
        /// and a new matrix if the rendering has been cleaned up.
        /// </summary>
        public TransformationMatrixManagedD WcsMatrix
        {
            get
            {
                return this.MainViewModel.OpenGL.Rendering.InvokeIfNotCleanedUp(rendering =>
                {
                    SimulationPosition verifyPosition = dataModel?.simulation.CurrentPosition;
                    if (verifyPosition != null && !dataModel.IOFFlavour &&
                        WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).IsShowWCSGnomonPerOperationEnabled)
                    {
                        // A VerifyMove supplies its own index, a MachineMove maps to its verify
                        // move through VerifyMoveIdx, and any other move type leaves moveIndex
                        // empty so the global Wcs is used; for example, position (2, 7) on a
                        // MachineMove with VerifyMoveIdx 5 gives key (2, 5).
                        IMove currentMove = dataModel.simulation.Operations[verifyPosition.OperationIndex][verifyPosition.MoveIndex];
                        Optional<int> moveIndex = Optional.None<int>();
                        if (currentMove is VerifyMove verifyMove)
                        {
                            moveIndex = verifyPosition.MoveIndex;
                        }
                        else if (currentMove is MachineMove machineMove)
                        {
                            moveIndex = machineMove.VerifyMoveIdx;
                        }

                        if (moveIndex.HasValue)
                        {
                            (int operationIdx, int moveIdx) key = (verifyPosition.OperationIndex, moveIndex.Value);
                            if (!wcsCache.HasValueForState(key))
                            {
                                // The verify-operation WCS is cast and inverted only on a cache
                                // miss, so repeated reads at positions that map to the same key
                                // reuse one matrix.
                                TransformationMatrixManagedD value = MainViewModel.SimulationData.VerifyOperations[key.operationIdx][key.moveIdx].WCSMatrix.Cast().Inverted();
                                wcsCache.SetValue(value, key);
                            }

                            return wcsCache.Value;
                        }
                    }

                    return MainViewModel.SimulationData.Wcs;
                }, new TransformationMatrixManagedD());
            }
        }

        /// <summary>
        /// Uses the gradient received with the simulation data when UseReceivedColors is set,
        /// otherwise the configured rendering background.
        /// </summary>
        public UBVSColorGradient Background
        {
            get
            {
                if ((bool)WelrivikUtil.GetSimulationSettings(this.MainViewModel.SimulationData).RenderingSettings.UseReceivedColors)
                {
                    return this.MainViewModel.SimulationData.BackgroundColorGradient;
                }

                return WelrivikUtil.GetSimulationSettings(this.MainViewModel.SimulationData).RenderingSettings.Background.Value;
            }
        }

        public Unit Unit
        {
            get { return this.MainViewModel.SimulationData.Settings.Units; }
        }

        /// <summary>
        /// Created lazily on first access and then reused.
        /// </summary>
        public ICommand PrepareRenderCommand
        {
            get
            {
                if (_PrepareRenderCommand == null)
                {
                    _PrepareRenderCommand = new DelegateCommand(ApplyPrepareRender);
                }
                return _PrepareRenderCommand;
            }
        }
        /// <summary>
        /// Prepares the draw for the current simulation, then notifies BoundingBox, FocusMatrix and
        /// WcsMatrix so bindings re-read values that depend on the prepared rendering; the
        /// notifications are raised even without a data model.
        /// </summary>
        void ApplyPrepareRender(Object parameter)
        {
            ExecuteAction(() =>
            {
                if (dataModel != null)
                    this.MainViewModel.OpenGL.Rendering.InvokeIfNotCleanedUp(rendering => rendering.PrepareDraw(dataModel.simulation));

                OnPropertyChanged("BoundingBox");
                OnPropertyChanged("FocusMatrix");
                OnPropertyChanged("WcsMatrix");
            });
        }

        public ICommand RenderCommand
        {
            get
            {
                if (_RenderCommand == null)
                {
                    _RenderCommand = new DelegateCommand(ApplyRender);
                }
                return _RenderCommand;
            }
        }

        /// <summary>
        /// The parameter is cast to OpenGLViewer.DrawHandlerEventArgs; a wrong type throws inside
        /// the lambda and ends in the catch below, like any other draw failure.
        /// </summary>
        void ApplyRender(Object parameter)
        {
            try
            {
                if (dataModel == null)
                    return;

                this.MainViewModel.OpenGL.Rendering.InvokeIfNotCleanedUp(rendering =>
                {
                    var args = (OpenGLViewer.DrawHandlerEventArgs)parameter;
                    // Render options combine the picking request from the draw arguments with the
                    // control's DIP scaling factor, so RenderingControl must be set before
                    // drawing.
                    var options = OpenGLMouseInteractionViewModel.GetRenderOptions(args.CustomPickingInfo, args.Picking,
                        RenderingControl.GetDIPScalingFactor());
                    bool renderComplete = rendering.Draw(
                        dataModel.simulation, dataModel.paramAdapter, options);

                    // Setting IsEnabled to true on a running DispatcherTimer does not restart it,
                    // so a series of incomplete draws counts from the first one; incomplete at 0
                    // ms and 200 ms, then complete at 300 ms, shows no message.
                    if (!renderComplete)
                    {
                        drawDelayTimer.IsEnabled = true;
                    }
                    else
                    {
                        drawDelayTimer.IsEnabled = false;
                        // Clears the message the timer may have added once drawing catches up.
                        dataModel.overlay.Remove(UbvsResources.Dialogs.ViewerOverlayUpdatingAsynchronouslyText);
                    }
                });
            }
            catch(Exception ex)
            {
                // Use the global exception handler as this is called from the OpenGL rendering context
                ExceptionHandler.GlobalInstance.ReportException(new GenericOpenGLException("Exception in OpenGL.", ex));
            }
        }

        /// <summary>
        /// Starts from a clone of the current view (or a new one), sets near and far planes from
        /// the complete box, then positions the camera according to DefaultView; an unlisted
        /// DefaultView value throws. Passing false skips the IOF host input-view update.
        /// </summary>
        public void SetDefaultCameraView(bool requestDefaultView = true)
        {
            if (dataModel == null)
                return;

            if (requestDefaultView && DefaultView == ViewportDefaultView.Dorriria && MainViewModel.SimulationData.IOFFlavour)
            {
                MainViewModel.EventListener.UpdateCodeExpertIOFInputView();
                // Clearing the eye makes the Dorriria case below fit the complete bounding box
                // instead of using the host camera.
                MainViewModel.SimulationData.SceneView.Eye = null;
            }

            // The new view is applied immediately rather than animated.
            AnimateCameraView = false;

            var woMatrix = MainViewModel.SimulationData.Wcs;
            CameraView newView = CameraView == null? new CameraView() : CameraView.Clone();
            newView = newView.UpdateFarNearPlane(CompleteBoundingBox);

            switch (DefaultView)
            {
                // Without a host eye the complete box is fitted; with one, the host scene camera
                // is applied to the model box.
                case ViewportDefaultView.Dorriria:
                    if (MainViewModel.SimulationData.SceneView.Eye == null)
                    {
                        newView = newView.FitToScreen(CompleteBoundingBox);
                    }
                    else
                    {
                        newView = GetWelrivikCameraView(newView, BoundingBox);
                    }
                    break;
                // Each fixed view passes the global WCS matrix and the model box to SetCameraMode,
                // so the direction is taken relative to the WCS.
                case ViewportDefaultView.Isometric:
                    newView = newView.SetCameraMode(CameraMode.Isometric, woMatrix, BoundingBox);
                    break;
                case ViewportDefaultView.Top:
                    newView = newView.SetCameraMode(CameraMode.Top, woMatrix, BoundingBox);
                    break;
                case ViewportDefaultView.Bottom:
                    newView = newView.SetCameraMode(CameraMode.Bottom, woMatrix, BoundingBox);
                    break;
                case ViewportDefaultView.Front:
                    newView = newView.SetCameraMode(CameraMode.Front, woMatrix, BoundingBox);
                    break;
                case ViewportDefaultView.Back:
                    newView = newView.SetCameraMode(CameraMode.Back, woMatrix, BoundingBox);
                    break;
                case ViewportDefaultView.Left:
                    newView = newView.SetCameraMode(CameraMode.Left, woMatrix, BoundingBox);
                    break;
                case ViewportDefaultView.Right:
                    newView = newView.SetCameraMode(CameraMode.Right, woMatrix, BoundingBox);
                    break;
                default:
                    throw new InvalidOperationException();
            }

            CameraView = newView;
        }

        /// <summary>
        /// One-shot: the tick disables the timer before adding the overlay message, so each armed
        /// period adds it at most once.
        /// </summary>
        private void DrawDelayTimer_Tick(object sender, EventArgs e)
        {
            drawDelayTimer.IsEnabled = false;
            if (dataModel != null)
                dataModel.overlay.Add(UbvsResources.Dialogs.ViewerOverlayUpdatingAsynchronouslyText);
        }

        /// <summary>
        /// BoundingBox is notified before being read so bindings and this call see the current
        /// model box.
        /// </summary>
        internal void SetWelrivikView()
        {
            this.AnimateCameraView = false;
            this.OnPropertyChanged("BoundingBox");
            CameraView currentView = CameraView ?? new CameraView();
            CameraView = GetWelrivikCameraView(currentView, BoundingBox);
        }

        /// <summary>
        /// Takes eye, center and up from the host scene view; a positive virtual screen width is
        /// applied directly, while zero or less fits the given box instead, so a width of 0 gives a
        /// FitToScreen view.
        /// </summary>
        private CameraView GetWelrivikCameraView(CameraView currentView, BoundingBoxf bbox)
        {
            var simulationData = MainViewModel.SimulationData;
            var eyePos = new Vectorf(simulationData.SceneView.Eye);
            var centerPos = new Vectorf(simulationData.SceneView.Center);
            var upDir = new Vectorf(simulationData.SceneView.Up);
            var viewWidth = simulationData.SceneView.VirtualScreenWidth;

            CameraView updateView = currentView.SetEyeCenterUp(eyePos, centerPos, upDir);
            if (viewWidth > 0f)
            {
                updateView = updateView.SetVirtualWidth(viewWidth);
            }
            else
            {
                updateView = updateView.FitToScreen(bbox);
            }
            return updateView;
        }

        /// <summary>
        /// Runs on the view model's context at Normal priority: refreshes all three bounding boxes,
        /// then resets the camera without requesting the host default view.
        /// </summary>
        void Simulation_Initialized(object sender, EventArgs e)
        {
            context.InvokeAsyncIfRequired(() =>
            {
                ExecuteAction(() =>
                {
                    OnPropertyChanged("CoordinateAxesBoundingBox");
                    OnPropertyChanged("CompleteBoundingBox");
                    OnPropertyChanged("BoundingBox");
                    SetDefaultCameraView(false);
                });
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Marshalled to the context so bindings re-read every value that depends on simulation
        /// settings, including WcsMatrix, whose per-operation mode is a setting.
        /// </summary>
        void Settings_SimulationSettingsChanged(object sender, EventArgs e)
        {
            context.InvokeAsyncIfRequired(() =>
            {
                ExecuteAction(() =>
                {
                    OnPropertyChanged("Background");
                    OnPropertyChanged("ShowGnomon");
                    OnPropertyChanged("ShowCoordinateSystem");
                    OnPropertyChanged("WcsMatrix");
                    OnPropertyChanged("ShowGnomonWorld");
                    OnPropertyChanged("ShowCoordinateSystemWorld");
                });
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Broadcaster redraws always take the coalesced invalidate path.
        /// </summary>
        private void Broadcaster_RedrawRequired(object sender, EventArgs e)
        {
            this.Invalidate();
        }

        /// <summary>
        /// InvalidateOnly requests take the coalesced invalidate path; all others schedule a full
        /// Refresh of the control through the redraw domain at Background priority.
        /// </summary>
        private void Player_RedrawRequired(object sender, RedrawEventArgs args)
        {
            if (args.InvalidateOnly)
            {
                this.Invalidate();
            }
            else
            {
                this.SkippingDispatcherTimer.InvokeAsync(this.redrawDomain, () => 
                { 
                    this.RenderingControl?.Refresh();
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Posts at most one pending invalidation at Background priority; the flag keeps further
        /// calls from posting until it runs.
        /// </summary>
        private void Invalidate()
        {
            if (this.invalidateInQueue == true)
            {
                return;
            }

            this.invalidateInQueue = true;

            this.context.InvokeAsync(() =>
            {
                this.ExecuteAction(() =>
                    {
                        if (this.disposed == true)
                        {
                            // After disposal the callback throws inside ExecuteAction and leaves
                            // invalidateInQueue true, so any later Invalidate call returns without
                            // posting.
                            throw new OperationCanceledException();
                        }

                        // Cleared before invalidating so a request arriving after this point
                        // schedules a new pass rather than being dropped.
                        this.invalidateInQueue = false;
                        this.RenderingControl?.Invalidate();
                    }
                );

            }, DispatcherPriority.Background);
        }
    }
}
