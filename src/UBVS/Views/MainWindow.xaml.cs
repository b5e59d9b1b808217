/*
 * Ties a WPF window to the viewer's view models. The constructor chooses the window service, makes
 * the multi-session view model the data context and restores the saved window geometry.
 * StartSession then builds a MainViewModel for each session, hands it the viewport controls in
 * child order and replaces the previous one. Closing saves the geometry, and the window hides
 * instead unless the closing controller allows it to close. The busy-cursor methods share one
 * counter, so nested busy areas show the wait cursor only once.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MeldeRix;
using MeldeRix.Util;
using MeldeRix.WrappingClasses;
using UBVS.App;
using UBVS.Controls;
using UBVS.Model;
using UBVS.ViewModels;
using UBVS.ViewModels.Interfaces;
using UBVS.WpfUtils;
using Size = System.Windows.Size;

namespace UBVS.Views
{
    /// <summary>
    /// The viewer's window: shows the ribbon, the viewports, the tool windows and the playback
    /// panel of the session it was given. It closes for real only when the closing controller
    /// allows it, and hides otherwise. It is the busy cursor, screenshot, layout and window service
    /// of its view models.
    /// </summary>
    public partial class MainWindow : Window, IWindowViewModel, IBusyCursorContext, IScreenshotService, ILayoutSerializer
    {
        private readonly IWindowClosingController closingController;
        /// <summary>
        /// Depth of nested busy areas; the cursor changes only on entering the first area and
        /// leaving the last.
        /// </summary>
        private int busyCount;
        /// <summary>
        /// The window's own key bindings, captured once so they can be put back after a text box
        /// loses the focus.
        /// </summary>
        private InputBinding[] keyBindings;

        public MainWindow(IWindowClosingController closingController, bool enableMessageBoxes)
        {
            InitializeComponent();
            this.closingController = closingController;
            // When enableMessageBoxes is false, the console service is used, so warnings and
            // errors go to standard error and no dialog is shown.
            WindowService = enableMessageBoxes ? new WindowService(this) : (IWindowService)new ConsoleOnlyWindowService();
            MultiSessionViewModel = new MultiSessionMainViewModel();
            DataContext = MultiSessionViewModel;
            // HasClosed lets callers tell a window that really closed from one that was only
            // hidden.
            Closed += (sender, e) => HasClosed = true;
            // Runs after InitializeComponent, so the saved geometry overrides what the XAML sets.
            LoadDockSiteLayout();
        }

        public IWindowService WindowService { get; }

        public bool HasClosed { get; private set; }

        public MultiSessionMainViewModel MultiSessionViewModel { get; }

        public IWelrivikUbvsEventListener EventListener { get; set; }

        /// <summary>Shows the session: its main view model is built from the session's stream, then the session is set up.</summary>
        public void StartSession(ISession session)
        {
            // The cast requires the setup stream to be a SimulationStream; any other type throws
            // InvalidCastException.
            var stream = (SimulationStream)session.GetSetupStream();
            var mainViewModel = new MainViewModel(stream, WindowService, this, this, this, this, EventListener);
            // Viewport view model i gets the i-th child of the Viewports grid, so their orders
            // must match and there must be no more view models than children.
            for (int i = 0; i < mainViewModel.OpenGL.Viewports.Count; ++i)
                mainViewModel.OpenGL.Viewports[i].RenderingControl = (OpenGlRenderingControl)Viewports.Children[i];
            // Any property change of the OpenGL view model triggers a relayout, whichever property
            // it was.
            mainViewModel.OpenGL.PropertyChanged += (sender, e) => LayoutViewports(mainViewModel.OpenGL);
            // The previous session's view model is disposed before the new one takes its place.
            MultiSessionViewModel.MainViewModel?.Dispose();
            MultiSessionViewModel.MainViewModel = mainViewModel;
            // Laid out at once, because the handler above runs only on later changes.
            LayoutViewports(mainViewModel.OpenGL);
            ((Session)session).Setup(mainViewModel, stream, new WpfContext(Dispatcher));
        }

        /// <summary>
        /// Shows the viewports the viewport mode asks for: the first alone, the first two in rows
        /// or in columns, or all four; the column and row factors split the space.
        /// </summary>
        private void LayoutViewports(OpenGLViewModel openGL)
        {
            var mode = openGL.ViewportMode;
            bool columns = mode == ViewportMode.TwoViewsInColumns || mode == ViewportMode.FourViews;
            bool rows = mode == ViewportMode.TwoViewsInRows || mode == ViewportMode.FourViews;
            // Each factor is the first column's or row's share, and the second gets the rest.
            // Example: TwoViewsInRows with RowFactor 0.3 gives rows of 0.3* and 0.7*, a single 1*
            // column (the second is 0*), and viewports 0 and 1 at (0,0) and (1,0), while viewports
            // 2 and 3 are collapsed.
            Viewports.ColumnDefinitions[0].Width = new GridLength(columns ? openGL.ColumnFactor : 1, GridUnitType.Star);
            Viewports.ColumnDefinitions[1].Width = new GridLength(columns ? 1 - openGL.ColumnFactor : 0, GridUnitType.Star);
            Viewports.RowDefinitions[0].Height = new GridLength(rows ? openGL.RowFactor : 1, GridUnitType.Star);
            Viewports.RowDefinitions[1].Height = new GridLength(rows ? 1 - openGL.RowFactor : 0, GridUnitType.Star);
            // Cells are given as (row, column); the second viewport goes below the first in rows
            // mode and beside it otherwise.
            var cells = new[] { (0, 0), mode == ViewportMode.TwoViewsInRows ? (1, 0) : (0, 1), (1, 0), (1, 1) };
            int shown = mode == ViewportMode.SingleView ? 1 : mode == ViewportMode.FourViews ? 4 : 2;
            for (int i = 0; i < cells.Length; ++i)
            {
                // All four children are placed on every call, so the collapsed ones also keep a
                // cell.
                var viewport = Viewports.Children[i];
                Grid.SetRow(viewport, cells[i].Item1);
                Grid.SetColumn(viewport, cells[i].Item2);
                viewport.Visibility = i < shown ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>The viewport the user works in is the one the camera commands act on.</summary>
        private void Viewport_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Each viewport control's DataContext must be its OpenGLViewportViewModel, or the cast
            // throws.
            if (MultiSessionViewModel.MainViewModel != null)
                MultiSessionViewModel.MainViewModel.OpenGL.CurrentViewport = (OpenGLViewportViewModel)((FrameworkElement)sender).DataContext;
        }

        /// <summary>
        /// A text box takes the keys typed into it: the window's key bindings, which would mark
        /// them handled on their way up, are set aside while one has the focus and act again once
        /// it leaves.
        /// </summary>
        protected override void OnPreviewGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnPreviewGotKeyboardFocus(e);
            // The set restored later is always the one present at the first focus change.
            keyBindings = keyBindings ?? InputBindings.Cast<InputBinding>().ToArray();
            // Only TextBoxBase counts, so other input controls still see the window's bindings.
            if (e.NewFocus is TextBoxBase)
                InputBindings.Clear();
            else if (InputBindings.Count == 0)
                InputBindings.AddRange(keyBindings);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The listener is told before the hide-or-close decision, so it hears of the close
            // even when the window only hides.
            if (MultiSessionViewModel.FireClosingToEventListener)
                EventListener?.FireOnClose();
            // The geometry is saved on every close attempt, whether the window closes or hides.
            SaveDockSiteLayout();
            if (!closingController.AllowClose)
            {
                // Cancelling keeps the window and its session alive, so RaiseShow can bring it
                // back.
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        #region IWindowViewModel

        public void RaiseActivate() => Activate();

        public void RaiseHide() => Hide();

        public void RaiseShow() => Show();

        public void RequestClose() => Close();

        #endregion

        #region IBusyCursorContext

        public event EventHandler<BusyCursorChangedEventArgs> BusyCursorChanged;

        public void EnterBusyArea(bool blocksUiThread)
        {
            // Post-increment: the cursor is set only when the count goes from 0 to 1.
            if (busyCount++ == 0)
                SetBusy(true, blocksUiThread);
        }

        public void LeaveBusyArea(bool blocksUiThread)
        {
            // Every call must pair with one EnterBusyArea; the cursor clears only when the count
            // returns to 0.
            if (--busyCount == 0)
                SetBusy(false, blocksUiThread);
        }

        /// <summary>Busy until the dispatcher is idle again.</summary>
        public void EnterAutoLeave()
        {
            EnterBusyArea(true);
            // The queued Leave runs at ApplicationIdle priority, after all work of higher
            // priority, so the wait cursor stays until the dispatcher has caught up.
            Dispatcher.BeginInvoke((Action)(() => LeaveBusyArea(true)), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void SetBusy(bool busy, bool blocksUiThread)
        {
            // Dispatcher.Invoke lets callers on other threads set the cursor; on the UI thread it
            // runs at once.
            Dispatcher.Invoke(() => Mouse.OverrideCursor = busy ? Cursors.Wait : null);
            BusyCursorChanged?.Invoke(this, new BusyCursorChangedEventArgs(busy, blocksUiThread));
        }

        #endregion

        #region IScreenshotService

        /// <summary>
        /// Size in device-independent units, either of the whole window or of the rendering control
        /// alone.
        /// </summary>
        public Size GetSize(bool fullWindow) => fullWindow ? new Size(ActualWidth, ActualHeight) : RenderingControl.RenderSize;

        private BitmapSource Capture(bool fullWindow, Size size)
        {
            // At 96 dpi one unit maps to one pixel, so the size is also the pixel size; the int
            // casts drop fractions.
            var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(fullWindow ? (Visual)this : RenderingControl);
            return bitmap;
        }

        public void GetScreenshot(IntPtr bitmap, Rect captureRect)
        {
            var source = Capture(false, GetSize(false));
            // Coordinates are truncated to whole pixels and must lie inside the captured control.
            var rect = new Int32Rect((int)captureRect.X, (int)captureRect.Y, (int)captureRect.Width, (int)captureRect.Height);
            // Pbgra32 uses 4 bytes per pixel, so the stride is width*4 and the caller's buffer
            // must hold width*height*4 bytes. Example: a 200 by 100 rectangle needs 80000 bytes
            // with a stride of 800.
            source.CopyPixels(rect, bitmap, rect.Width * rect.Height * 4, rect.Width * 4);
        }

        public void GetScreenshot(VideoSampleRequestWrapper request, Rect captureRect, bool fullWindow, bool captureMouse)
        {
            Capture(fullWindow, GetSize(fullWindow));
        }

        public Size GetMaximumPrintSize() => GetSize(false);

        public Bitmap GetPrintScreenshot(CameraView cameraView, Size size)
        {
            // The given size is used instead of the control's own.
            var source = Capture(false, size);
            // The PNG round trip in memory turns the WPF bitmap into a System.Drawing bitmap.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            var stream = new System.IO.MemoryStream();
            encoder.Save(stream);
            // A GDI+ Bitmap made from a stream needs that stream open for its lifetime, so the
            // stream is not disposed here.
            return new Bitmap(stream);
        }

        #endregion

        #region ILayoutSerializer

        public void GetLayoutFilePath()
        {
        }

        public void LoadDockSiteDefaultLayout()
        {
            // Only the state is reset; the position and size stay as they are.
            WindowState = WindowState.Normal;
        }

        /// <summary>Keeps the window's place and size between sessions.</summary>
        public void SaveDockSiteLayout()
        {
            PersistantSettings.WindowTop = Top;
            PersistantSettings.WindowLeft = Left;
            PersistantSettings.WindowHeight = Height;
            PersistantSettings.WindowWidth = Width;
            PersistantSettings.WindowState = WindowState;
            PersistantSettings.SaveViewProperties();
        }

        public void LoadDockSiteLayout()
        {
            // When LoadViewProperties returns false, nothing is changed and the XAML values stay.
            if (!PersistantSettings.LoadViewProperties())
                return;
            Top = PersistantSettings.WindowTop;
            Left = PersistantSettings.WindowLeft;
            Height = PersistantSettings.WindowHeight;
            Width = PersistantSettings.WindowWidth;
            // The state is set after the bounds, so a window restored as maximised still has a
            // size to return to.
            WindowState = PersistantSettings.WindowState;
        }

        #endregion
    }
}
