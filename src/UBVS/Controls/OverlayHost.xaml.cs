using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MeldeRix.Util;
using UBVS.WpfUtils;

namespace UBVS.Controls
{
	/// <summary>
	/// Interaction logic for OverlayHost.xaml (Interaction logique pour OverlayHost.xaml)
	/// </summary>
	public partial class OverlayHost : UserControl
	{
		private readonly Window _overlayWindow;
		/// <summary>
		/// Screen rect last applied to the overlay window; used to skip repositioning when the
		/// host's layout pass yields the same rect.
		/// </summary>
		private Rect _currentOverlayWindowRect;
		private readonly ScreenMeasurements _measurements;

		private enum GetWindowLongItems
		{
			// ReSharper disable once InconsistentNaming
			GWL_EXSTYLE = -20
		}

		private enum SetWindowLongConstants
		{
			// ReSharper disable once InconsistentNaming
			WS_EX_TRANSPARENT = 0x20,
			// ReSharper disable once InconsistentNaming
			WS_EX_TOOLWINDOW = 0x80
		}
		
		private const int WM_MOUSEACTIVATE = 0x21;
		private static readonly IntPtr MA_NOACTIVATE = new IntPtr(3);
		
		/// <summary>
		/// A property that lets you specify a <seealso cref="FrameworkElement"/> that is supposed
		/// to be displayed on top of all other windows. This is perhaps the most
		/// important feature of this class since it allows the user to make a custom control overlap
		/// native Windows or native windows overlap WPF controls.
		/// </summary>
		public static readonly DependencyProperty OverlayChildProperty = DependencyProperty.Register(
			nameof(OverlayChild),
			typeof(FrameworkElement),
			typeof(OverlayHost),
			new PropertyMetadata(null, OnOverlayChildChanged)
		);

		/// <summary>
		/// Gets or sets the child to display in the transparent window on top of everything.
		/// </summary>
		public FrameworkElement OverlayChild
		{
			get => (FrameworkElement)GetValue(OverlayChildProperty);
			set => SetValue(OverlayChildProperty, value);
		}

		/// <summary>
		/// A property that let's you specify a <seealso cref="Window"/> that should be assigned to the
		/// overlay window as its owner.
		/// </summary>
		public static readonly DependencyProperty WindowOwnerProperty = DependencyProperty.Register(
			nameof(WindowOwner), 
			typeof(Window), 
			typeof(OverlayHost), 
			new PropertyMetadata(null, OnWindowOwnerChanged)
		);

		public Window WindowOwner
		{
			get => (Window) GetValue(WindowOwnerProperty);
			set => SetValue(WindowOwnerProperty, value);
		}

		public OverlayHost()
		{
			_measurements = new ScreenMeasurements(this);
			// Starts fully transparent (Opacity 0) so nothing flashes at a default position before
			// the first real rect is applied in SetOverlayWindowRect.
			_overlayWindow = new Window
			{
				WindowStartupLocation = WindowStartupLocation.Manual,
				WindowStyle = WindowStyle.None,
				ShowInTaskbar = false,
				AllowsTransparency = true,
				Background = new SolidColorBrush(Colors.Transparent),
				Focusable = false,
				ShowActivated = false,
				Opacity = 0
			};
			
			// Content and DataContext are bound one-way from this host, so the overlay shows
			// OverlayChild and inherits the host's data context.
			_overlayWindow.SetBinding(
				ContentProperty,
				new Binding(nameof(OverlayChild))
				{
					Source = this,
					Mode = BindingMode.OneWay
				}
			);
			
			_overlayWindow.SetBinding(
				DataContextProperty,
				new Binding(nameof(DataContext))
				{
					Source = this,
					Mode = BindingMode.OneWay
				}
			);

			FocusManager.SetIsFocusScope(_overlayWindow, false);
			
			var hwndHelper = new WindowInteropHelper(_overlayWindow);
			// EnsureHandle creates the native window before Show so the extended style and hook
			// can be applied up front.
			hwndHelper.EnsureHandle();
			var hwnd = hwndHelper.Handle;
			var startingWindowLong = Win32.GetWindowLong(hwnd, (int) GetWindowLongItems.GWL_EXSTYLE);
			// WS_EX_TOOLWINDOW keeps the overlay out of the Alt+Tab list, on top of ShowInTaskbar
			// = false.
			Win32.SetWindowLong(hwnd, (int) GetWindowLongItems.GWL_EXSTYLE, startingWindowLong | (int)SetWindowLongConstants.WS_EX_TOOLWINDOW);
			
			var source = HwndSource.FromHwnd(hwnd);
			// Hooked before the window is shown so mouse activation is intercepted from the first
			// click.
			source.AddHook(WndProc);
			
			InitializeComponent();
			Loaded += OnLoaded;
			IsVisibleChanged += OnIsVisibleChanged;
		}

		private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		
		{
			// Answering MA_NOACTIVATE lets the overlay receive clicks without stealing activation
			// from the owner window.
			if (msg == WM_MOUSEACTIVATE)
			{
				handled = true;
				return MA_NOACTIVATE;
			}

			return IntPtr.Zero;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			var hwnd = new WindowInteropHelper(_overlayWindow).Handle;
			
            // Only a child that is not hit-test visible makes the whole window click-through;
            // otherwise the overlay keeps mouse input.
            if (OverlayChild != null && OverlayChild.IsHitTestVisible == false)
            {
                // Sets the WS_EX_TRANSPARENT style to allow the mouse clicks to pass through.
                var windowLong = Win32.GetWindowLong(hwnd, (int)GetWindowLongItems.GWL_EXSTYLE);
                Win32.SetWindowLong(hwnd, (int)GetWindowLongItems.GWL_EXSTYLE, windowLong | (int)SetWindowLongConstants.WS_EX_TRANSPARENT);
            }

            // Subscribed only after load, because the rect is measured relative to this host and
            // needs it in a presentation source.
            LayoutUpdated += OnLayoutUpdated;

            if (OverlayChild != null)
            {
                OverlayChild.Visibility = Visibility;
            }
        }

		private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			var oldValue = (bool)e.OldValue;
			var newValue = (bool)e.NewValue;

			if (_overlayWindow.Content is FrameworkElement content)
			{
				if (newValue && !oldValue)
				{
					content.Visibility = Visibility.Visible;
				}
				else if (!newValue && oldValue)
				{
					// Hidden rather than Collapsed keeps the child's size while the window stays
					// open.
					content.Visibility = Visibility.Hidden;
				}
			}
		}

        private void OnLayoutUpdated(object sender, System.EventArgs e)
        {
            // Layout can still fire while the host is detached from a window; there is nothing to
            // measure then.
            if (PresentationSource.FromVisual(this) == null)
            {
                return;
            }
            SetOverlayWindowRect(_measurements.GetRect(this, ScreenUnits.DeviceIndependentUnits));
            _overlayWindow.UpdateLayout();
        }

		private void SetOverlayWindowRect(Rect rect)
		{
			if (_currentOverlayWindowRect == rect)
			{
				return;
			}

			_overlayWindow.Left = rect.X;
			_overlayWindow.Top = rect.Y;
			_overlayWindow.Width = rect.Width;
			_overlayWindow.Height = rect.Height;

			// First real placement makes the window visible; Opacity is never reset to 0
			// afterwards.
			_overlayWindow.Opacity = 1;

			_currentOverlayWindowRect = rect;
		}

		private static void OnOverlayChildChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
            // The new child takes the host's current Visibility so it does not show while the host
            // is hidden.
            var overlayHost = d as OverlayHost;

            if (e.NewValue != null)
            {
                (e.NewValue as FrameworkElement).Visibility = overlayHost.Visibility;
            }
        }

		private static void OnWindowOwnerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var overlayHost = d as OverlayHost;
			var newOwner = e.NewValue as Window;
			// The overlay is only owned and shown once the owner's native handle exists: at once
			// for an owner already shown, else when its handle is made. A replaced owner no longer
			// takes it.
			if (e.OldValue is Window oldOwner)
			{
				oldOwner.SourceInitialized -= overlayHost.Owner_SourceInitialized;
			}
			if (newOwner == null)
			{
				return;
			}
			if (new WindowInteropHelper(newOwner).Handle != IntPtr.Zero)
			{
				overlayHost.Owner_SourceInitialized(newOwner, EventArgs.Empty);
			}
			else
			{
				newOwner.SourceInitialized += overlayHost.Owner_SourceInitialized;
			}
		}

		private void Owner_SourceInitialized(object sender, System.EventArgs e)
		{
			// set the owner.
			_overlayWindow.Owner = sender as Window;
			// Show is called once per SourceInitialized of the owner; visibility after that is
			// driven through the content's Visibility.
			_overlayWindow.Show();
		}
	}
}
