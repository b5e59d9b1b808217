using System;
using System.Windows;
using System.Windows.Controls;

namespace UBVS.Controls
{
    /// <summary>
    /// Arranges its children on a circle, on an arc from BeginAngle to EndAngle (degrees, clockwise
    /// from the +X axis, screen Y down). Neighbours are at most MaxAngle apart: when the arc would
    /// space them wider, the items close up around the middle of the arc. An arc of a full turn
    /// or more spaces the items evenly around the circle.
    /// </summary>
    public class CircularPanel : Panel
    {
        public static readonly DependencyProperty BeginAngleProperty = DependencyProperty.Register(
            nameof(BeginAngle), typeof(double), typeof(CircularPanel),
            new FrameworkPropertyMetadata(135.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        public static readonly DependencyProperty EndAngleProperty = DependencyProperty.Register(
            nameof(EndAngle), typeof(double), typeof(CircularPanel),
            new FrameworkPropertyMetadata(405.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        public static readonly DependencyProperty MaxAngleProperty = DependencyProperty.Register(
            nameof(MaxAngle), typeof(double), typeof(CircularPanel),
            new FrameworkPropertyMetadata(45.0, FrameworkPropertyMetadataOptions.AffectsArrange));

        public double BeginAngle
        {
            get => (double)GetValue(BeginAngleProperty);
            set => SetValue(BeginAngleProperty, value);
        }

        public double EndAngle
        {
            get => (double)GetValue(EndAngleProperty);
            set => SetValue(EndAngleProperty, value);
        }

        public double MaxAngle
        {
            get => (double)GetValue(MaxAngleProperty);
            set => SetValue(MaxAngleProperty, value);
        }

        /// <summary>
        /// Angle step between neighbours (signed like EndAngle - BeginAngle) and the angle of the
        /// first item. A single item sits in the middle of the arc.
        /// </summary>
        private static void GetLayout(int count, double beginAngle, double endAngle, double maxAngle, out double start, out double step)
        {
            double span = endAngle - beginAngle;
            double middle = beginAngle + span / 2;
            if (count <= 1)
            {
                start = middle;
                step = 0;
                return;
            }

            // On a full turn the last item must not land on the first one.
            int gaps = Math.Abs(span) >= 360 ? count : count - 1;
            double size = Math.Abs(span) / gaps;
            if (maxAngle > 0 && size > maxAngle)
            {
                size = maxAngle;
            }
            step = span < 0 ? -size : size;
            start = middle - step * (count - 1) / 2;
        }

        /// <summary>
        /// The angle in degrees of item <paramref name="index"/> of <paramref name="count"/>.
        /// </summary>
        public static double AngleFromIndex(int index, int count, double beginAngle, double endAngle, double maxAngle)
        {
            GetLayout(count, beginAngle, endAngle, maxAngle, out double start, out double step);
            return start + index * step;
        }

        /// <summary>
        /// The index of the item nearest to <paramref name="angle"/> (degrees, any turn), or -1 when
        /// the angle lies more than half a step outside the items, e.g. in the gap of the arc.
        /// </summary>
        public static int IndexFromAngle(double angle, int count, double beginAngle, double endAngle, double maxAngle)
        {
            if (count <= 0)
            {
                return -1;
            }

            GetLayout(count, beginAngle, endAngle, maxAngle, out double start, out double step);
            if (count == 1)
            {
                return 0;
            }

            // Measured from the first item in the arc's direction, wrapped into 0..360.
            double size = Math.Abs(step);
            double rel = (step < 0 ? start - angle : angle - start) % 360;
            if (rel < 0)
            {
                rel += 360;
            }

            int index = (int)Math.Round(rel / size);
            if (index < count)
            {
                return index;
            }

            // Just before the first item: within half a step of it from below.
            return Math.Round((rel - 360) / size) == 0 ? 0 : -1;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double largest = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                largest = Math.Max(largest, Math.Max(child.DesiredSize.Width, child.DesiredSize.Height));
            }

            // Without a given size the circle is three items across.
            double width = double.IsInfinity(availableSize.Width) ? largest * 3 : availableSize.Width;
            double height = double.IsInfinity(availableSize.Height) ? largest * 3 : availableSize.Height;
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int count = InternalChildren.Count;
            Point centre = new Point(finalSize.Width / 2, finalSize.Height / 2);
            double outer = Math.Min(finalSize.Width, finalSize.Height) / 2;

            for (int i = 0; i < count; i++)
            {
                UIElement child = InternalChildren[i];
                Size size = child.DesiredSize;
                // Each child's centre lies inside the rim by half its larger side.
                double radius = Math.Max(0, outer - Math.Max(size.Width, size.Height) / 2);
                double radians = AngleFromIndex(i, count, BeginAngle, EndAngle, MaxAngle) * Math.PI / 180;
                double x = centre.X + radius * Math.Cos(radians) - size.Width / 2;
                double y = centre.Y + radius * Math.Sin(radians) - size.Height / 2;
                child.Arrange(new Rect(new Point(x, y), size));
            }

            return finalSize;
        }
    }
}
