using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace UBVS.Controls
{
    /// <summary>
    /// Represents a Slider that can be used in a 'lazy' fashion in which only the user-determined
    /// value is delivered when the thumb is dragged.
    /// 
    /// In normal Slider behavior when the thumb is dragged the 'ValueChanged' event is raised repeatedly.
    /// Since the intended function of this Slider is to not have this behavior, as well as the need to use binding,
    /// the 'LazyValue' property was introduced and provides the final Slider value.
    /// </summary>
    class LazySlider : Slider
    {
        /// <summary>
        /// While set, Value follows the thumb and LazyValue is held back until the drag completes.
        /// </summary>
        bool isDragging;
        /// <summary>
        /// Lets a drag that ends where it began leave LazyValue untouched.
        /// </summary>
        double dragStartValue;

        /// <summary>
        /// Identfies the LazyValue dependency property.
        /// </summary>
        public static readonly DependencyProperty LazyValueProperty =
            DependencyProperty.Register(nameof(LazyValue), typeof(double), typeof(LazySlider),
                new FrameworkPropertyMetadata(0.0, OnLazyValueChanged));

        /// <summary>
        /// A binding or code writing LazyValue also moves the thumb.
        /// </summary>
        private static void OnLazyValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((LazySlider)d).Value = (double)e.NewValue;
        }

        /// <summary>
        /// The Value-equivalent that only changes when the drag (ie. mouse button) is released.
        /// </summary>
        public double LazyValue
        {
            get { return (double)GetValue(LazyValueProperty); }
            set { SetValue(LazyValueProperty, value); }
        }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            base.OnValueChanged(oldValue, newValue);

            // Changes made without a drag, such as keyboard, track clicks or LazyValue itself, are
            // published at once; the equal-value test stops the update loop with
            // OnLazyValueChanged.
            if (!isDragging && oldValue != newValue)
            {
                UpdateLazyValue();
            }
        }

        protected override void OnThumbDragStarted(DragStartedEventArgs e)
        {
            isDragging = true;
            dragStartValue = Value;

            base.OnThumbDragStarted(e);
        }

        protected override void OnThumbDragCompleted(DragCompletedEventArgs e)
        {
            // The base call runs first so Value already holds the final thumb position.
            base.OnThumbDragCompleted(e);

            if (dragStartValue != Value)
            {
                UpdateLazyValue();
            }

            // Cleared last so the Value writes inside UpdateLazyValue do not publish a second time
            // through OnValueChanged.
            isDragging = false;
        }

        private void UpdateLazyValue()
        {
            LazyValue = Value;
            // Reads back LazyValue in case a coercion or binding changed it, so thumb and
            // LazyValue agree.
            Value = LazyValue;
        }
    }
}
