/*
 * Hosts an OpenGL viewer inside a WPF user control and connects it to data binding. Dependency
 * properties carry view settings, commands, bounding boxes and matrices, and their change
 * callbacks push each new value into the viewer; InitOpenGlViewerProperties pushes the current
 * values once at construction, because change callbacks run only when a value changes. In the
 * other direction, the Viewer_ handlers run the bound render and pick commands, read bounding
 * boxes and matrices back through wpfContext, and write the viewer's camera back into CameraView.
 * The isUpdateingCameraViewInternally flag stops these two camera paths from feeding each other.
 * Message overlays, a scale bar and a zoom-area rectangle are drawn after the scene in
 * Viewer_DrawCustomOverlay.
 */
using MeldeRix;
using MeldeRix.Core;
using MeldeRix.Exceptions;
using MeldeRix.Graphics;
using MeldeRix.Graphics.OpenGL;
using MeldeRix.Process;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UBVS.App;
using UBVS.WpfUtils;
using UBVS.WpfUtils.Collections;

namespace UBVS.Controls
{
  /// <summary>
  /// Interaction logic for OpenGlRenderingControl.xaml
  /// </summary>
  public partial class OpenGlRenderingControl : UserControl, IRenderingControl
  {
    /// <summary>
    /// Used by the Viewer_ handlers to run property reads and writes through InvokeIfRequired, so
    /// dependency properties are reached through this context rather than directly from the calling
    /// thread.
    /// </summary>
    private readonly WpfContext wpfContext;
    /// <summary>
    /// Shows the strings from OverlayStrings near the top left corner; its Messages list is rebuilt
    /// by UpdateOverlayStrings.
    /// </summary>
    private readonly OpenGLMessageOverlay overlay;
    /// <summary>
    /// Shows the strings from OverlayStringsPermanent as red text on a transparent background,
    /// centred horizontally at the top of the view.
    /// </summary>
    private readonly OpenGLMessageOverlay overlayPermanent;
    /// <summary>
    /// Scale bar in the bottom right corner; its text is the scene length the bar spans, computed
    /// in UpdateScaleOverlayString.
    /// </summary>
    private readonly ScaleDisplayOverlay scaleOverlay;
    /// <summary>
    /// Set whenever the camera or the viewer size changes; while it is set,
    /// Viewer_DrawCustomOverlay recomputes the scale text before drawing.
    /// </summary>
    private bool scaleInvalid;
    /// <summary>
    /// Re-entrancy guard shared by OnCameraViewChanged and Viewer_CameraViewChanged. Without it,
    /// pushing a camera into the viewer would raise the viewer's change event, which would write
    /// CameraView back, which would push it again.
    /// </summary>
    private bool isUpdateingCameraViewInternally;
    /// <summary>
    /// Collects the two corner points of a zoom area. It may be null: a SelectionMode change clears
    /// it and sets it to null, and Viewer_PickMouseDownCustom creates a new one on the next click
    /// in ZoomArea mode.
    /// </summary>
    internal ZoomWindow zoomWindow = new ZoomWindow();

    /// <summary>
    /// Binds two-way by default, so camera moves made in the viewer flow back to the bound source
    /// through Viewer_CameraViewChanged.
    /// </summary>
    public static readonly DependencyProperty CameraViewProperty =
      DependencyProperty.Register("CameraView", typeof (CameraView), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(new CameraView(), FrameworkPropertyMetadataOptions.AffectsRender |
                                                        FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
          OnCameraViewChanged));

    /// <summary>
    /// Read when a new CameraView is pushed into the viewer, to choose between an animated and an
    /// immediate camera change.
    /// </summary>
    public static readonly DependencyProperty IsCameraAnimatedProperty =
      DependencyProperty.Register("IsCameraAnimated", typeof (bool), typeof (OpenGlRenderingControl),
        new PropertyMetadata(false));

    public static readonly DependencyProperty IsInDynamicRotationModeProperty =
      DependencyProperty.Register("IsInDynamicRotationMode", typeof(bool), typeof(OpenGlRenderingControl),
        new PropertyMetadata(false, OnIsInDynamicRotationModeChanged));

    /// <summary>
    /// Binds two-way, because Viewer_PickMouseDownCustom switches the mode itself once a zoom area
    /// is complete.
    /// </summary>
    public static readonly DependencyProperty SelectionModeProperty =
      DependencyProperty.Register("SelectionMode", typeof (WelrivikUbvsSelectionMode), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(WelrivikUbvsSelectionMode.Off,
          FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
          OnSelectionModeChanged));

    /// <summary>
    /// Only read by UpdateCursor to show a move cursor while an item under the mouse can be
    /// dragged.
    /// </summary>
    public static readonly DependencyProperty CanDragItemUnderMouseProperty =
      DependencyProperty.Register("CanDragItemUnderMouse", typeof (bool), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Executed by Viewer_DrawCustom with the draw arguments, so the bound command does the actual
    /// scene drawing.
    /// </summary>
    public static readonly DependencyProperty RenderCommandProperty =
      DependencyProperty.Register("RenderCommand", typeof (ICommand), typeof (OpenGlRenderingControl),
        new PropertyMetadata(null));

    /// <summary>
    /// Executed with a null parameter by Viewer_BeginDrawCustom before each draw.
    /// </summary>
    public static readonly DependencyProperty PrepareRenderCommandProperty =
      DependencyProperty.Register("PrepareRenderCommand", typeof (ICommand), typeof (OpenGlRenderingControl),
        new PropertyMetadata(null));

    public static readonly DependencyProperty PickMouseDownCommandProperty =
      DependencyProperty.Register("PickMouseDownCommand", typeof (ICommand), typeof (OpenGlRenderingControl),
        new PropertyMetadata(null));

    public static readonly DependencyProperty PickMouseDragCommandProperty =
      DependencyProperty.Register("PickMouseDragCommand", typeof (ICommand), typeof (OpenGlRenderingControl),
        new PropertyMetadata(null));

    public static readonly DependencyProperty PickMouseOverCommandProperty =
      DependencyProperty.Register("PickMouseOverCommand", typeof (ICommand), typeof (OpenGlRenderingControl),
        new PropertyMetadata(null));

    public static readonly DependencyProperty ShowGnomonProperty =
      DependencyProperty.Register("ShowGnomon", typeof (bool), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnShowGnomonChanged));

    public static readonly DependencyProperty ShowGnomonWorldProperty =
      DependencyProperty.Register("ShowGnomonWorld", typeof (bool), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender,
          OnShowGnomonWorldChanged));

    public static readonly DependencyProperty ShowCoordinateSystemProperty =
      DependencyProperty.Register("ShowCoordinateSystem", typeof (bool), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender,
          OnShowCoordinateSystemChanged));

    public static readonly DependencyProperty ShowCoordinateSystemWorldProperty =
      DependencyProperty.Register("ShowCoordinateSystemWorld", typeof (bool), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender,
          OnShowCoordinateSystemWorldChanged));

    /// <summary>
    /// Box sized for the coordinate axes; the callback forwards it to the viewer unchanged.
    /// </summary>
    public static readonly DependencyProperty CoordinateAxesBoundingBoxProperty =
      DependencyProperty.Register("CoordinateAxesBoundingBox", typeof (BoundingBoxf), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(new BoundingBoxf(), FrameworkPropertyMetadataOptions.AffectsRender,
          OnCoordinateAxesBoundingBoxChanged));

    /// <summary>
    /// Default is a fan gradient from light grey to white. The same gradient also becomes the WPF
    /// Background brush through UpdateBackground.
    /// </summary>
    public static readonly DependencyProperty SceneBackgroundProperty =
      DependencyProperty.Register("SceneBackground", typeof (UBVSColorGradient), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(
          new UBVSColorGradient(UBVSColorGradientType.LeftRightFanInverted, System.Drawing.Color.FromArgb(215, 215, 215),
            System.Drawing.Color.White), FrameworkPropertyMetadataOptions.AffectsRender, OnSceneBackgroundChanged));

    public static readonly DependencyProperty MotionControlRotationCenterProperty =
      DependencyProperty.Register("MotionControlRotationCenter", typeof (Vectord), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(new Vectord(), FrameworkPropertyMetadataOptions.AffectsRender,
          OnMotionControlRotationCenterChanged));

    /// <summary>
    /// Bounds of the whole scene. A change also recomputes the camera's near and far planes, which
    /// sets CameraView again.
    /// </summary>
    public static readonly DependencyProperty CompleteBoundingBoxProperty =
      DependencyProperty.Register("CompleteBoundingBox", typeof (BoundingBoxf), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(new BoundingBoxf(), FrameworkPropertyMetadataOptions.AffectsRender,
          OnCompleteBoundingBoxChanged));

    /// <summary>
    /// Has no change callback; the viewer pulls it on demand through Viewer_BoundingBoxCustom.
    /// </summary>
    public static readonly DependencyProperty BoundingBoxProperty =
      DependencyProperty.Register("BoundingBox", typeof (BoundingBoxf), typeof (OpenGlRenderingControl),
        new PropertyMetadata(new BoundingBoxf()));

    /// <summary>
    /// Pulled on demand by Viewer_FocusCustom rather than pushed, so a change only takes effect on
    /// the viewer's next request.
    /// </summary>
    public static readonly DependencyProperty FocusMatrixProperty =
      DependencyProperty.Register("FocusMatrix", typeof (TransformationMatrixManaged), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(new TransformationMatrixManaged(),
          FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Double-precision world coordinate system matrix, pulled on demand by Viewer_WcsCustom.
    /// </summary>
    public static readonly DependencyProperty WCSMatrixProperty =
      DependencyProperty.Register("WCSMatrix", typeof(TransformationMatrixManagedD), typeof(OpenGlRenderingControl),
        new FrameworkPropertyMetadata(new TransformationMatrixManagedD(),
          FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Chooses the scale bar text: Mm gives millimetres with three decimals, any other unit gives
    /// inches with four.
    /// </summary>
    public static readonly DependencyProperty UnitProperty =
      DependencyProperty.Register("Unit", typeof (MeldeRix.Unit), typeof (OpenGlRenderingControl),
        new PropertyMetadata(MeldeRix.Unit.Inch));

    /// <summary>
    /// This property and OverlayStringsPermanent share one callback, which subscribes to the new
    /// collection if it raises change notifications.
    /// </summary>
    public static readonly DependencyProperty OverlayStringsProperty =
      DependencyProperty.Register("OverlayStrings", typeof (IEnumerable), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnOverlayStringsChanged));

    public static readonly DependencyProperty OverlayStringsPermanentProperty =
      DependencyProperty.Register("OverlayStringsPermanent", typeof (IEnumerable), typeof (OpenGlRenderingControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnOverlayStringsChanged));

    /// <summary>
    /// Only replacing the whole collection runs the callback. Items added later to the same
    /// collection reach the viewer only when UpdateMouseMoveBindings runs again.
    /// </summary>
    public static readonly DependencyProperty MouseMoveBindingsProperty =
      DependencyProperty.Register("MouseMoveBindings", typeof (MouseMoveBindingCollection),
        typeof (OpenGlRenderingControl),
        new PropertyMetadata(new MouseMoveBindingCollection(), OnMouseMoveBindingsCollectionChanged));

    public static readonly DependencyProperty MouseWheelBindingsProperty =
      DependencyProperty.Register("MouseWheelBindings", typeof (MouseWheelBindingCollection),
        typeof (OpenGlRenderingControl),
        new PropertyMetadata(new MouseWheelBindingCollection(), OnMouseWheelBindingsChanged));

    /// <summary>
    /// When true, the scale bar sits 60 instead of 8 units above the bottom edge, before DPI
    /// scaling.
    /// </summary>
    public static readonly DependencyProperty OffsetForScaleDisplayProperty =
      DependencyProperty.Register("OffsetForScaleDisplay", typeof (bool), typeof (OpenGlRenderingControl),
        new PropertyMetadata(false));

    /// <summary>
    /// The order matters: UpdateBackground runs before InitializeComponent with the default
    /// SceneBackground, and the viewer properties are initialised last, once the XAML elements
    /// exist.
    /// </summary>
    public OpenGlRenderingControl()
    {
      // OpenTK static setting that makes newly created graphics contexts share resources with each
      // other.
      OpenTK.Graphics.GraphicsContext.ShareContexts = true;
      MouseWheelRedirector.Active = true;

      // SceneBackground still holds its default value here, so the brush matches the default
      // gradient until a bound value arrives.
      UpdateBackground();

      InitializeComponent();

      this.wpfContext = new WpfContext();

      // Overlay sizes are given in device pixels, so physical lengths are converted with the
      // current pixels per inch.
      DpiScale dpi = VisualTreeHelper.GetDpi(this);

      // One inch wide and a quarter inch high; for example, at 96 pixels per inch this is 96 by 24
      // pixels.
      Size messageOverlaySize = new Size(1.00*dpi.PixelsPerInchX, 0.25*dpi.PixelsPerInchY);

      this.overlay = new OpenGLMessageOverlay();
      this.overlayPermanent = new OpenGLMessageOverlay(Colors.Transparent, Colors.Red, true);
      this.scaleOverlay = new ScaleDisplayOverlay(messageOverlaySize, Colors.Black);

      // The viewer is told its WPF parent is loaded only once the Loaded event fires, not at
      // construction.
      this.Loaded += (sender, args) => viewer.ParentLoaded = true;

      // Property change callbacks have not run for default values, so the current values are
      // copied into the viewer here.
      InitOpenGlViewerProperties();
    }


    public void Invalidate()
    {
      viewer.Invalidate(false);
    }

    public void Refresh()
    {
      viewer.Refresh();
    }

    /// <summary>
    /// The picking-mode draw setting is refreshed from the ini parameters each time, before the
    /// context is made current.
    /// </summary>
    public void MakeCurrent()
    {
      viewer.DrawInPickingMode = UbvsIniParams.DrawInPickingMode;

      viewer.MakeCurrent();
    }

    /// <summary>
    /// Gets the number of device pixels per DIP by mapping two screen points one pixel apart into
    /// control coordinates. At 150% scaling, one pixel is about 0.667 DIP, so the difference is
    /// about -0.667 and Abs(1/difference) gives 1.5. The larger of the X and Y values is returned.
    /// </summary>
    public float GetDIPScalingFactor()
    {
      Point o = this.PointFromScreen(new Point(0, 0));
      Point maxRes = this.PointFromScreen(new Point(1, 1));
      Vector difference = o - maxRes;
      return (float) Math.Max(Math.Abs(1/difference.X), Math.Abs(1/difference.Y));
    }

    public void RegisterBusyCursorContext(IBusyCursorContext context)
    {
      viewer.RegisterBusyCursorContext(context);
    }

    public void HandleSpaceBallInput(Vectord translation, Vectord rotation)
    {
      // The bound rotation center is passed with each input, so a changed
      // MotionControlRotationCenter applies to the next space ball event.
      viewer.HandleSpaceBallInput(this.MotionControlRotationCenter, translation, rotation);
    }

    public MyWindowsFormsHost GetWindowsFormsHost()
    {
      return this.winformshost;
    }

    #region dependency properties

    public CameraView CameraView
    {
      get { return (CameraView) GetValue(CameraViewProperty); }
      set { SetValue(CameraViewProperty, value); }
    }

    /// <summary>
    /// Pushes a camera that came from binding into the viewer. Nothing happens when the new value
    /// is null, when no DataContext is set yet, or while the viewer itself is writing CameraView.
    /// </summary>
    private static void OnCameraViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      CameraView cameraView = e.NewValue as CameraView;
      if (cameraView != null && openGlRenderingControl.DataContext != null &&
          !openGlRenderingControl.isUpdateingCameraViewInternally)
      {
        // The flag stays set while SetCameraView runs, so a camera change event raised by the
        // viewer during that call is not written back into CameraView.
        openGlRenderingControl.isUpdateingCameraViewInternally = true;

        // The camera is first fitted to the viewer's current pixel size, so its projection matches
        // the drawing area.
        cameraView.UpdateSize(openGlRenderingControl.viewer.Width, openGlRenderingControl.viewer.Height);
        openGlRenderingControl.viewer.SetCameraView(cameraView, openGlRenderingControl.IsCameraAnimated);

        openGlRenderingControl.isUpdateingCameraViewInternally = false;
      }
    }

    public bool IsCameraAnimated
    {
      get { return (bool) GetValue(IsCameraAnimatedProperty); }
      set { SetValue(IsCameraAnimatedProperty, value); }
    }

    public bool IsInDynamicRotationMode
    {
      get { return (bool)GetValue(IsInDynamicRotationModeProperty); }
      set { SetValue(IsInDynamicRotationModeProperty, value); }
    }

    private static void OnIsInDynamicRotationModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      openGlRenderingControl.viewer.IsInDynamicRotationMode = (bool)e.NewValue;
    }

    public WelrivikUbvsSelectionMode SelectionMode
    {
      get { return (WelrivikUbvsSelectionMode) GetValue(SelectionModeProperty); }
      set { SetValue(SelectionModeProperty, value); }
    }

    /// <summary>
    /// A mode change always drops a zoom area in progress. This also runs when
    /// Viewer_PickMouseDownCustom finishes a zoom and switches to PanIn3DView, so each zoom starts
    /// from a fresh ZoomWindow.
    /// </summary>
    private static void OnSelectionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;

      if (openGlRenderingControl.zoomWindow != null)
      {
        openGlRenderingControl.zoomWindow.ClearPoints();
        openGlRenderingControl.zoomWindow = null;
      }
    }

    public bool CanDragItemUnderMouse
    {
      get { return (bool) GetValue(CanDragItemUnderMouseProperty); }
      set { SetValue(CanDragItemUnderMouseProperty, value); }
    }

    public ICommand RenderCommand
    {
      get { return (ICommand) GetValue(RenderCommandProperty); }
      set { SetValue(RenderCommandProperty, value); }
    }

    public ICommand PrepareRenderCommand
    {
      get { return (ICommand) GetValue(PrepareRenderCommandProperty); }
      set { SetValue(PrepareRenderCommandProperty, value); }
    }

    public ICommand PickMouseDownCommand
    {
      get { return (ICommand) GetValue(PickMouseDownCommandProperty); }
      set { SetValue(PickMouseDownCommandProperty, value); }
    }

    public ICommand PickMouseDragCommand
    {
      get { return (ICommand) GetValue(PickMouseDragCommandProperty); }
      set { SetValue(PickMouseDragCommandProperty, value); }
    }

    public ICommand PickMouseOverCommand
    {
      get { return (ICommand) GetValue(PickMouseOverCommandProperty); }
      set { SetValue(PickMouseOverCommandProperty, value); }
    }

    public bool ShowGnomon
    {
      get { return (bool) GetValue(ShowGnomonProperty); }
      set { SetValue(ShowGnomonProperty, value); }
    }

    private static void OnShowGnomonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      openGlRenderingControl.viewer.ShowGnomon = (bool) e.NewValue;
    }

    public bool ShowGnomonWorld
    {
      get { return (bool) GetValue(ShowGnomonWorldProperty); }
      set { SetValue(ShowGnomonWorldProperty, value); }
    }

    private static void OnShowGnomonWorldChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      openGlRenderingControl.viewer.ShowGnomonWorld = (bool) e.NewValue;
    }

    public bool ShowCoordinateSystem
    {
      get { return (bool) GetValue(ShowCoordinateSystemProperty); }
      set { SetValue(ShowCoordinateSystemProperty, value); }
    }

    private static void OnShowCoordinateSystemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      openGlRenderingControl.viewer.ShowCoordinateSystem = (bool) e.NewValue;
    }

    public bool ShowCoordinateSystemWorld
    {
      get { return (bool) GetValue(ShowCoordinateSystemWorldProperty); }
      set { SetValue(ShowCoordinateSystemWorldProperty, value); }
    }

    private static void OnShowCoordinateSystemWorldChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      openGlRenderingControl.viewer.ShowCoordinateSystemWorld = (bool) e.NewValue;
    }

    public BoundingBoxf CoordinateAxesBoundingBox
    {
      get { return (BoundingBoxf) GetValue(CoordinateAxesBoundingBoxProperty); }
      set { SetValue(CoordinateAxesBoundingBoxProperty, value); }
    }

    private static void OnCoordinateAxesBoundingBoxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      openGlRenderingControl.viewer.CoordinateAxesBoundingBox = e.NewValue as BoundingBoxf;
    }

    public UBVSColorGradient SceneBackground
    {
      get { return (UBVSColorGradient) GetValue(SceneBackgroundProperty); }
      set { SetValue(SceneBackgroundProperty, value); }
    }

    /// <summary>
    /// A null gradient is ignored. Otherwise both the OpenGL clear background and the WPF
    /// Background brush are updated, so they stay the same.
    /// </summary>
    private static void OnSceneBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      if (e.NewValue != null)
      {
        openGlRenderingControl.viewer.Background = (UBVSColorGradient)e.NewValue;
        openGlRenderingControl.UpdateBackground();
      }
    }

    public Vectord MotionControlRotationCenter
    {
      get { return (Vectord)GetValue(MotionControlRotationCenterProperty); }
      set { SetValue(MotionControlRotationCenterProperty, value); }
    }

    /// <summary>
    /// The viewer takes single-precision vectors, so each double component is narrowed to float.
    /// </summary>
    private static void OnMotionControlRotationCenterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      if (e.NewValue != null)
      {
        Vectord v = (Vectord)e.NewValue;
        openGlRenderingControl.viewer.MotionControlRotationCenter = new Vectorf((float)v.X, (float)v.Y, (float)v.Z);
      }
    }

    public BoundingBoxf CompleteBoundingBox
    {
      get { return (BoundingBoxf)GetValue(CompleteBoundingBoxProperty); }
      set { SetValue(CompleteBoundingBoxProperty, value); }
    }

    /// <summary>
    /// After the viewer gets the new scene bounds, the camera's far and near planes are recomputed
    /// for them. The replacement CameraView then goes through OnCameraViewChanged to the viewer.
    /// </summary>
    private static void OnCompleteBoundingBoxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      if (e.NewValue != null)
      {
        openGlRenderingControl.viewer.CompleteSceneBoundingBox = (BoundingBoxf)e.NewValue;

        if (openGlRenderingControl.CameraView != null)
        {
          openGlRenderingControl.CameraView =
            openGlRenderingControl.CameraView.UpdateFarNearPlane((BoundingBoxf) e.NewValue);
        }
      }
    }

    public BoundingBoxf BoundingBox
    {
      get { return (BoundingBoxf) GetValue(BoundingBoxProperty); }
      set { SetValue(BoundingBoxProperty, value); }
    }

    public TransformationMatrixManaged FocusMatrix
    {
      get { return (TransformationMatrixManaged) GetValue(FocusMatrixProperty); }
      set { SetValue(FocusMatrixProperty, value); }
    }

    public TransformationMatrixManagedD WCSMatrix
    {
      get { return (TransformationMatrixManagedD)GetValue(WCSMatrixProperty); }
      set { SetValue(WCSMatrixProperty, value); }
    }

    public MeldeRix.Unit Unit
    {
      get { return (MeldeRix.Unit) GetValue(UnitProperty); }
      set { SetValue(UnitProperty, value); }
    }

    public IEnumerable OverlayStrings
    {
      get { return (IEnumerable) GetValue(OverlayStringsProperty); }
      set { SetValue(OverlayStringsProperty, value); }
    }

    public IEnumerable OverlayStringsPermanent
    {
      get { return (IEnumerable) GetValue(OverlayStringsPermanentProperty); }
      set { SetValue(OverlayStringsPermanentProperty, value); }
    }

    /// <summary>
    /// Shared by both overlay string properties. The handler is moved from the old collection to
    /// the new one, so edits to the old one no longer redraw, and both message lists are then
    /// rebuilt at once.
    /// </summary>
    private static void OnOverlayStringsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      if (e.OldValue != null && e.OldValue is INotifyCollectionChanged)
      {
        (e.OldValue as INotifyCollectionChanged).CollectionChanged -=
          openGlRenderingControl.OverlayStrings_CollectionChanged;
      }
      if (e.NewValue != null && e.NewValue is INotifyCollectionChanged)
      {
        (e.NewValue as INotifyCollectionChanged).CollectionChanged +=
          openGlRenderingControl.OverlayStrings_CollectionChanged;
      }
      openGlRenderingControl.UpdateOverlayStrings();
    }

    private void OverlayStrings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      this.UpdateOverlayStrings();
    }

    /// <summary>
    /// Rebuilds both overlay message lists from scratch on any change. Items that are not strings
    /// are dropped by OfType, and a null collection gives an empty list.
    /// </summary>
    private void UpdateOverlayStrings()
    {
      List<String> messages = new List<string>();
      if (this.OverlayStrings != null)
      {
        foreach (string message in this.OverlayStrings.OfType<string>())
        {
          messages.Add(message);
        }
      }
      overlay.Messages = messages;

      List<String> messagesPermanent = new List<string>();
      if (this.OverlayStringsPermanent != null)
      {
        foreach (string message in this.OverlayStringsPermanent.OfType<string>())
        {
          messagesPermanent.Add(message);
        }
      }
      overlayPermanent.Messages = messagesPermanent;

      // Both the WPF visual and the OpenGL viewer are invalidated, because the messages are drawn
      // in the viewer's overlay pass.
      this.InvalidateVisual();
      this.viewer.Invalidate();
    }

    /// <summary>
    /// Computes how much scene length the scale bar spans. For example, with a camera range of 200
    /// scene units, a control 800 DIP wide at 96 pixels per inch and 1 pixel per DIP, the control
    /// is 8.333 inches wide. A 1-inch bar then spans 200 / 8.333 * 1 = 24, shown as "24.000" plus
    /// the millimetre unit text when Unit is Mm.
    /// </summary>
    private void UpdateScaleOverlayString()
    {
      CameraView cameraView = this.CameraView;

      if (cameraView != null && scaleOverlay != null)
      {
        var dpi = VisualTreeHelper.GetDpi(this);
        // Width of the scale bar in inches: its pixel width divided by pixels per inch.
        var messageLength = scaleOverlay.ScaleSize.Width / dpi.PixelsPerInchX;

        // convert camera view from pixels to desired length

        float sceneRange = (cameraView.Right - cameraView.Left);
        // ActualWidth is in DIPs, so it is converted to pixels and then to inches with the same
        // pixels per inch as the bar.
        double controlInInches = (this.ActualWidth * dpi.PixelsPerDip) / dpi.PixelsPerInchX;
        double messageOverSceneRangeRatio = sceneRange / controlInInches * messageLength;

        if (this.Unit == Unit.Mm)
        {
          scaleOverlay.Messages = new string[]
          {
            String.Format("{0:n3} {1}", messageOverSceneRangeRatio, UbvsResources.TypeFormat.LengthUnitMillimeter)
          };
        }
        else
        {
          scaleOverlay.Messages = new string[]
          {
            String.Format("{0:n4} {1}", messageOverSceneRangeRatio, UbvsResources.TypeFormat.LengthUnitInch)
          };
        }
      }
    }

    public MouseMoveBindingCollection MouseMoveBindings
    {
      get { return (MouseMoveBindingCollection) GetValue(MouseMoveBindingsProperty); }
      set { SetValue(MouseMoveBindingsProperty, value); }
    }

    private static void OnMouseMoveBindingsCollectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      openGlRenderingControl.UpdateMouseMoveBindings();
    }

    public MouseWheelBindingCollection MouseWheelBindings
    {
      get { return (MouseWheelBindingCollection) GetValue(MouseWheelBindingsProperty); }
      set { SetValue(MouseWheelBindingsProperty, value); }
    }

    private static void OnMouseWheelBindingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      OpenGlRenderingControl openGlRenderingControl = d as OpenGlRenderingControl;
      openGlRenderingControl.UpdateMouseWheelBindings();
    }

    /// <summary>
    /// Replaces all wheel gestures in the viewer with those in MouseWheelBindings, in collection
    /// order.
    /// </summary>
    private void UpdateMouseWheelBindings()
    {
      viewer.InteractionsOnMouseWheel.Clear();
      foreach (var binding in MouseWheelBindings)
      {
        viewer.InteractionsOnMouseWheel.Add(binding.Gesture, binding.Action);
      }
    }

    /// <summary>
    /// Replaces all mouse move gestures in the viewer with those in MouseMoveBindings, in
    /// collection order.
    /// </summary>
    private void UpdateMouseMoveBindings()
    {
      viewer.InteractionsOnMouseMove.Clear();
      foreach (var binding in MouseMoveBindings)
      {
        viewer.InteractionsOnMouseMove.Add(binding.Gesture, binding.Action);
      }
    }

    public bool OffsetForScaleDisplay
    {
      get { return (bool) GetValue(OffsetForScaleDisplayProperty); }
      set { SetValue(OffsetForScaleDisplayProperty, value); }
    }

    #endregion

    #region private methods

    /// <summary>
    /// Sets a global ambient level of 0.3, five fixed lights and separate front and back materials.
    /// The back faces get a lower specular level and shininess than the front faces.
    /// </summary>
    private void InitLighting()
    {
      viewer.GlobalAmbientLight = OpenGLUtilities.LightColorFromIntensity(0.3f);

      viewer.Lights = new List<OpenGLLight> {
              new OpenGLLight
              { // Light from top right far
                Position = new Vectorf(2.0f, 0.65f, -4.0f),
                Diffuse = OpenGLUtilities.LightColorFromIntensity(0.9f),
                Specular = OpenGLUtilities.LightColorFromIntensity(0.3f)
              },
              new OpenGLLight
              { // Light from top right far
                Position = new Vectorf(3.0f, 3.30f, -8.0f),
                Diffuse = OpenGLUtilities.LightColorFromIntensity(0.9f),
                Specular = OpenGLUtilities.LightColorFromIntensity(0.3f)
              },
              new OpenGLLight
              { // Light from top right far
                Position = new Vectorf(4.0f, 1.25f, -8.0f),
                Diffuse = OpenGLUtilities.LightColorFromIntensity(0.7f),
                Specular = OpenGLUtilities.LightColorFromIntensity(0.3f)
              },
              new OpenGLLight
              {
                Position = new Vectorf(-3.0f, 2.65f, 4.0f),
                Diffuse = OpenGLUtilities.LightColorFromIntensity(0.6f),
                Specular = OpenGLUtilities.LightColorFromIntensity(0.7f)
              },
              new OpenGLLight
              {
                Position = new Vectorf(4.0f, -6.0f, -5.0f),
                Diffuse = OpenGLUtilities.LightColorFromIntensity(0.3f),
                Specular = OpenGLUtilities.LightColorFromIntensity(0.3f)
              },
            };

      viewer.FrontMaterial = new OpenGLMaterial
      {
        Ambient = OpenGLUtilities.LightColorFromIntensity(0.1f),
        Diffuse = OpenGLUtilities.LightColorFromIntensity(0.1f),
        Specular = OpenGLUtilities.LightColorFromIntensity(0.5f),
        Shininess = 40
      };

      viewer.BackMaterial = new OpenGLMaterial
      {
        Ambient = OpenGLUtilities.LightColorFromIntensity(0.1f),
        Diffuse = OpenGLUtilities.LightColorFromIntensity(0.1f),
        Specular = OpenGLUtilities.LightColorFromIntensity(0.4f),
        Shininess = 25
      };
    }

    /// <summary>
    /// Copies the current property values and the ini settings into the viewer, then sets up
    /// lighting and input bindings and requests a redraw.
    /// </summary>
    private void InitOpenGlViewerProperties()
    {
      viewer.ShowCheckerboard = false;
      viewer.ShowAxisValues = false;

      // The ini setting only hides the host; the host still takes up its layout space.
      this.winformshost.Visibility = UbvsIniParams.HideWinFormsHost ? Visibility.Hidden : Visibility.Visible;

      viewer.Background = this.SceneBackground;
      viewer.ShowGnomon = this.ShowGnomon;
      viewer.ShowGnomonWorld = this.ShowGnomonWorld;
      viewer.ShowCoordinateSystem = this.ShowCoordinateSystem;
      viewer.ShowCoordinateSystemWorld = this.ShowCoordinateSystemWorld;

      viewer.AutoInvalidate = UbvsIniParams.OglAutoInvalidate;
      viewer.ShowFPS = UbvsIniParams.OglShowFPS;
      // The ini flag disables anti-aliasing, so the viewer setting is its inverse.
      viewer.AntiAliasingEnabled = !UbvsIniParams.OglDisableAntiAliasing;
      viewer.MotionControlRotationCenter = new Vectorf((float)this.MotionControlRotationCenter.X,
                                                       (float)this.MotionControlRotationCenter.Y,
                                                       (float)this.MotionControlRotationCenter.Z);

      viewer.CompleteSceneBoundingBox = this.CompleteBoundingBox;
      viewer.CoordinateAxesBoundingBox = this.CoordinateAxesBoundingBox;

      InitLighting();

      UpdateMouseMoveBindings();
      UpdateMouseWheelBindings();

      viewer.Invalidate();
    }

    private void Viewer_BeginDrawCustom(object sender, EventArgs e)
    {
      if (PrepareRenderCommand != null && PrepareRenderCommand.CanExecute(null))
      {
        PrepareRenderCommand.Execute(null);
      }
    }

    /// <summary>
    /// In ZoomArea mode, clicks collect zoom corners instead of picking. The second point zooms the
    /// camera to the rectangle, and switching to PanIn3DView then clears the zoom window through
    /// OnSelectionModeChanged. In all other modes the click goes to PickMouseDownCommand.
    /// </summary>
    private void Viewer_PickMouseDownCustom(object sender, OpenGLViewer.PickingMouseDownCustomHandlerEventArgs args)
    {
      if (SelectionMode == WelrivikUbvsSelectionMode.ZoomArea)
      {
        if (zoomWindow == null)
        {
          zoomWindow = new ZoomWindow();
        }
        zoomWindow.AddPoint(args.Args.Location);

        if (zoomWindow.PointCount == 2)
        {
          // The zoomed camera goes straight into the viewer; CameraView is updated later through
          // the viewer's camera change event.
          viewer.SetCameraView(CameraView.ZoomToWindow(zoomWindow.GetRectangle()));
          SelectionMode = WelrivikUbvsSelectionMode.PanIn3DView;
        }
      }
      else
      {
        if (PickMouseDownCommand!=null && PickMouseDownCommand.CanExecute(args))
        {
          PickMouseDownCommand.Execute(args);
        }
      }
    }

    private void Viewer_PickMouseMoveCustom(object sender, OpenGLViewer.PickingMouseMoveCustomHandlerEventArgs args)
    {
      if (PickMouseDragCommand!=null && PickMouseDragCommand.CanExecute(args))
      {
        PickMouseDragCommand.Execute(args);
      }
    }

    private void Viewer_MouseOverCustom(object sender, OpenGLViewer.MouseOverCustomEventArgs args)
    {
      if (PickMouseOverCommand!=null && PickMouseOverCommand.CanExecute(args))
      {
        PickMouseOverCommand.Execute(args);
      }
    }

    /// <summary>
    /// Writes the viewer's camera back into the bound CameraView through wpfContext. The guard
    /// skips this while OnCameraViewChanged is pushing a camera, and the scale text is marked for
    /// recomputation.
    /// </summary>
    private void Viewer_CameraViewChanged(object sender, OpenGLViewer.CameraViewEventArgs args)
    {
      this.wpfContext.InvokeIfRequired(() =>
      {
        if (!isUpdateingCameraViewInternally)
        {
          isUpdateingCameraViewInternally = true;
          this.CameraView = viewer.GetCameraView();
          scaleInvalid = true;
          isUpdateingCameraViewInternally = false;
        }
      });
    }

    /// <summary>
    /// An out parameter cannot be captured by a lambda, so the value is read into a local first and
    /// then assigned.
    /// </summary>
    private void Viewer_BoundingBoxCustom(object sender, out BoundingBoxf bbox)
    {
      BoundingBoxf bboxTemp = null;
      this.wpfContext.InvokeIfRequired(() => bboxTemp = this.BoundingBox);
      bbox = bboxTemp;
    }

    private void Viewer_CompleteBoundingBoxCustom(object sender, out BoundingBoxf bbox)
    {
      BoundingBoxf bboxTemp = null;
      this.wpfContext.InvokeIfRequired(() => bboxTemp = this.CompleteBoundingBox);
      bbox = bboxTemp;
    }

    private void UpdateBackground()
    {
      this.Background = LinearGradientBrushFactory.CreateForWindowsMedia(this.SceneBackground);
    }

    private void Viewer_SizeChanged(object sender, EventArgs e)
    {
      scaleInvalid = true;
    }

    /// <summary>
    /// When FocusMatrix is null, the matrix passed in by reference is left as the viewer supplied
    /// it.
    /// </summary>
    private void Viewer_FocusCustom(object sender, ref OpenTK.Matrix4 matrix)
    {
      TransformationMatrixManaged focusMatrix = this.wpfContext.InvokeIfRequired<TransformationMatrixManaged>(() => this.FocusMatrix);

      if (focusMatrix != null)
      {
        matrix =
          ManagedConverters.ConvertToOpenGL(focusMatrix);
      }
    }

    /// <summary>
    /// The double-precision matrix is cast with TransformationMatrixManagedExtensions.Cast before
    /// conversion to an OpenTK matrix. A null WCSMatrix leaves the passed-in matrix unchanged.
    /// </summary>
    private void Viewer_WcsCustom(object sender, ref OpenTK.Matrix4 wcsMatrix)
    {
      TransformationMatrixManagedD boundWcsMatrix = this.wpfContext.InvokeIfRequired<TransformationMatrixManagedD>(() => this.WCSMatrix);

      if (boundWcsMatrix != null)
      {
        wcsMatrix =
          ManagedConverters.ConvertToOpenGL(TransformationMatrixManagedExtensions.Cast(boundWcsMatrix));
      }
    }

    /// <summary>
    /// While exactly one zoom corner is set, each mouse move redraws, so the rubber-band rectangle
    /// follows the cursor.
    /// </summary>
    void Viewer_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      UpdateCursor();

      if (zoomWindow != null && zoomWindow.PointCount == 1)
      {
        this.viewer.Invalidate();
      }
    }

    /// <summary>
    /// Priority is ZoomArea first, then dragging, then the default cursor. The default is only
    /// assigned when the cursor differs from it.
    /// </summary>
    private void UpdateCursor()
    {
      if (SelectionMode == WelrivikUbvsSelectionMode.ZoomArea)
      {
        this.viewer.Cursor = System.Windows.Forms.Cursors.Cross;
      }
      else if (CanDragItemUnderMouse)
      {
        this.viewer.Cursor = System.Windows.Forms.Cursors.SizeAll;
      }
      else if (this.viewer.Cursor != System.Windows.Forms.Cursors.Default)
      {
        this.viewer.Cursor = System.Windows.Forms.Cursors.Default;
      }
    }

    /// <summary>
    /// After the bound command draws, a picking pass can be saved as a PNG when the ini flag is on
    /// and the dump folder path is not empty. The folder is created if needed, and the file name
    /// uses the current tick count, so successive dumps get different names.
    /// </summary>
    void Viewer_DrawCustom(object sender, OpenGLViewer.DrawHandlerEventArgs args)
    {
      if (RenderCommand != null && RenderCommand.CanExecute(args))
      {
        RenderCommand.Execute(args);
      }

      if (args.Picking && UbvsIniParams.DumpPickingImages)
      {
        string dirPath = DebugEngine.PathToImageDumpFolder;
        if (!string.IsNullOrEmpty(dirPath))
        {
          if (!System.IO.Directory.Exists(dirPath))
          {
            System.IO.Directory.CreateDirectory(dirPath);
          }
          String filePath = System.IO.Path.Combine(dirPath, "pickimage - " + DateTime.Now.Ticks + ".png");
          using (var screenshot = viewer.GrabScreenshotUsingReadPixels())
          {
            screenshot.Save(filePath);
          }
        }
      }
    }

    /// <summary>
    /// Draws all overlays after the scene. Any exception here is reported rather than thrown, so an
    /// overlay failure does not escape the draw call.
    /// </summary>
    void Viewer_DrawCustomOverlay(object sender, EventArgs e)
    {
      try
      {
        if (scaleInvalid)
        {
          UpdateScaleOverlayString();
        }

        Size size = OpenGLUtilities.GetInstance().GetScreenSize();

        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        
        // The message overlay offset of 20 by 40 is scaled with DPI; at 150% it lands at 30 by 60
        // pixels.
        overlay.Overlay(new System.Windows.Point(20*dpi.DpiScaleX, 40*dpi.DpiScaleY));

        // Centred horizontally using the measured text width; the top offset of 20 is not
        // DPI-scaled.
        overlayPermanent.Overlay
          (new System.Windows.Point((size.Width - overlayPermanent.TextArea.Width)/2, 20));

        // For example, with the offset enabled at a DPI scale of 1.5, the bar is placed 90 pixels
        // above the bottom and 15 pixels from the right edge.
        double scaleBottomOffset = OffsetForScaleDisplay ? 60 : 8;
        double scaleBottomOffsetDpi = scaleBottomOffset*dpi.DpiScaleY;
        double scaleRightOffset = 10;
        double scaleRightOffsetDpi = scaleRightOffset*dpi.DpiScaleX;

        scaleOverlay.Overlay(new System.Windows.Point(size.Width - scaleOverlay.ScaleSize.Width - scaleRightOffsetDpi, size.Height - scaleOverlay.ScaleSize.Height - scaleBottomOffsetDpi));

        // The second corner of the rectangle is the current mouse position, converted from screen
        // to viewer client coordinates.
        if (zoomWindow != null && zoomWindow.HasFirstPoint)
        {
          var pt = System.Windows.Forms.Control.MousePosition;
          pt = viewer.PointToClient(pt);
          var rectangle = zoomWindow.GetRectangle(pt);
          
          // Line attributes are saved before changing the line width and restored after drawing,
          // so the width change does not reach later drawing.
          OpenTK.Graphics.OpenGL.GL.PushAttrib(OpenTK.Graphics.OpenGL.AttribMask.LineBit);

          OpenTK.Graphics.OpenGL.GL.LineWidth(1.0f);
          OpenTK.Graphics.OpenGL.GL.Color3(System.Drawing.Color.Yellow);

          //--> Draw rectangle
          OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.LineLoop);

          OpenTK.Graphics.OpenGL.GL.Vertex2(rectangle.Left, rectangle.Top);
          OpenTK.Graphics.OpenGL.GL.Vertex2(rectangle.Right, rectangle.Top);
          OpenTK.Graphics.OpenGL.GL.Vertex2(rectangle.Right, rectangle.Bottom);
          OpenTK.Graphics.OpenGL.GL.Vertex2(rectangle.Left, rectangle.Bottom);

          OpenTK.Graphics.OpenGL.GL.End();

          OpenTK.Graphics.OpenGL.GL.PopAttrib();
        }
      }
      catch (Exception ex)
      {
        this.ReportOpenGLException(ex);
      }
    }

    private void ReportOpenGLException(Exception ex)
    {
      // Wraps the exception in GenericOpenGLException and passes it to the global exception
      // handler.
      MeldeRix.Util.ExceptionHandler.GlobalInstance.ReportException(new GenericOpenGLException("Exception in OpenGL.", ex));
    }

    #endregion
  }
}
