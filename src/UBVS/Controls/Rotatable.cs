using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace UBVS.Controls
{
    /// <summary>
    /// A border whose child is turned by Angle (degrees, clockwise) about its centre; the face of an
    /// IndefiniteRotary, which sets Angle while the user drags it.
    /// </summary>
    public class Rotatable : Border
    {
        public static readonly DependencyProperty AngleProperty = DependencyProperty.Register(
            nameof(Angle), typeof(double), typeof(Rotatable), new PropertyMetadata(0.0, OnAngleChanged));

        private readonly RotateTransform rotation = new RotateTransform();

        public Rotatable()
        {
            RenderTransformOrigin = new Point(0.5, 0.5);
            RenderTransform = rotation;
            // A transparent background makes the whole face hit-testable for the drag.
            Background = Brushes.Transparent;
        }

        public double Angle
        {
            get => (double)GetValue(AngleProperty);
            set => SetValue(AngleProperty, value);
        }

        private static void OnAngleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Rotatable)d).rotation.Angle = (double)e.NewValue;
        }
    }
}
