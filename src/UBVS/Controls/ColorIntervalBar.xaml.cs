/*
 * Draws a horizontal bar of colored rectangles with one grid column per interval between tick
 * values, where each column's star width is proportional to the part of its interval that lies
 * between Minimum and Maximum. Setting Ticks, or editing a Ticks collection that raises change
 * notifications, rebuilds all columns and rectangles. Changing Minimum or Maximum only recomputes
 * the widths. Setting or editing Brushes only refills the existing rectangles. UpdateIntervals is
 * the full rebuild and ends by running the width and color passes, which both rely on it having
 * created matching columns and children.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows;
using System.Collections.Specialized;


namespace UBVS.Controls
{
    /// <summary>
    /// Interaction logic for ColorIntervalBar.xaml
    /// </summary>
    public partial class ColorIntervalBar : UserControl
    {
        /// <summary>
        /// N tick values split the bar into N+1 intervals; a null Ticks leaves the grid empty.
        /// </summary>
        public static readonly DependencyProperty TicksProperty = DependencyProperty.Register("Ticks",
            typeof(DoubleCollection), typeof(ColorIntervalBar), new PropertyMetadata(null, OnTicksChanged));

        /// <summary>
        /// Minimum and Maximum clip every interval; both default to 0, which gives every column
        /// zero width until they are set.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum",
            typeof(double), typeof(ColorIntervalBar), new PropertyMetadata(0.0, OnMinMaxChanged));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum",
            typeof(double), typeof(ColorIntervalBar), new PropertyMetadata(0.0, OnMinMaxChanged));

        /// <summary>
        /// Brushes are applied by column index and cycle when there are fewer brushes than columns.
        /// </summary>
        public static readonly DependencyProperty BrushesProperty = DependencyProperty.Register("Brushes",
            typeof(UBVS.WpfUtils.Collections.BrushCollection), typeof(ColorIntervalBar),
            new PropertyMetadata(null, OnBrushesChanged));


        public ColorIntervalBar()
        {
            InitializeComponent();
        }

        public DoubleCollection Ticks
        {
            get { return (DoubleCollection)GetValue(TicksProperty); }
            set { SetValue(TicksProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public UBVS.WpfUtils.Collections.BrushCollection Brushes
        {
            get { return (UBVS.WpfUtils.Collections.BrushCollection)GetValue(BrushesProperty); }
            set { SetValue(BrushesProperty, value); }
        }

        private static void OnBrushesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var colorbar = d as ColorIntervalBar;
            // Unhooking the previous collection stops later edits to it from still redrawing this
            // bar; edits to collections without change notification are only picked up at the next
            // update.
            if (e.OldValue != null && (e.OldValue is INotifyCollectionChanged))
            {
                (e.OldValue as INotifyCollectionChanged).CollectionChanged -= colorbar.OnBrushesCollectionChanged;
            }
            if (e.NewValue != null && (e.NewValue is INotifyCollectionChanged))
            {
                (e.NewValue as INotifyCollectionChanged).CollectionChanged += colorbar.OnBrushesCollectionChanged;
            }
            colorbar.UpdateColors();
        }

        private void OnBrushesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            //redraw the colors
            UpdateColors();
        }

        private static void OnTicksChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var colorbar = d as ColorIntervalBar;
            if (e.OldValue != null && (e.OldValue is INotifyCollectionChanged))
            {
                (e.OldValue as INotifyCollectionChanged).CollectionChanged -= colorbar.OnTicksCollectionChanged;
            }
            if (e.NewValue != null && (e.NewValue is INotifyCollectionChanged))
            {
                (e.NewValue as INotifyCollectionChanged).CollectionChanged += colorbar.OnTicksCollectionChanged;
            }
            // The tick count decides the column count, so a new collection needs a full rebuild
            // rather than just new widths.
            colorbar.UpdateIntervals();
        }
        
        private void OnTicksCollectionChanged(object sender,NotifyCollectionChangedEventArgs e)
        {
            //redraw interval widths and colors
            UpdateIntervals();
        }

        private static void OnMinMaxChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var colorbar = d as ColorIntervalBar;
            // The column count depends only on Ticks, so a range change just resizes the existing
            // columns.
            colorbar.UpdateIntervalWidths();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            // Builds the columns for whatever Ticks holds when initialization completes.
            UpdateIntervals();
        }

        private void UpdateColors()
        {
            // Expects every child to be a Rectangle, as AddInterval creates them.
            for (var i = 0; i < ColorGrid.Children.Count; i++)
            {
                (ColorGrid.Children[i] as Rectangle).Fill = GetBrush(i);
            }
        }

        private void UpdateIntervalWidths()
        {
            for (var i = 0; i < ColorGrid.ColumnDefinitions.Count; i++)
            {
                // Star units make the widths relative: with Minimum 0, Maximum 10 and Ticks {3,
                // 7}, the three columns get 3*, 4* and 3* and share the bar in that ratio.
                ColorGrid.ColumnDefinitions[i].Width = new GridLength(GetRelativeIntervalWidth(i), GridUnitType.Star);
            }
        }

        private void UpdateIntervals()
        {
            // Clearing both collections together keeps child i in column i, which UpdateColors
            // relies on.
            ColorGrid.ColumnDefinitions.Clear();
            ColorGrid.Children.Clear();

            if (Ticks != null)
            {
                foreach (var tick in Ticks)
                {
                    AddInterval();
                }
                // Adds one more interval after the last tick, so N ticks give N+1 columns.
                AddInterval();
            }

            UpdateIntervalWidths();
            UpdateColors();
        }

        private Brush GetBrush(int columnIdx)
        {
            Brush brush = new SolidColorBrush(Colors.Black);
            // With no brushes every column is black; otherwise, with 3 brushes, column 5 uses
            // brush 5 % 3 = 2.
            if (Brushes != null && Brushes.Count() > 0)
            {
                brush = Brushes[columnIdx % Brushes.Count];
            }

            return brush;
        }

        private double GetRelativeIntervalWidth(int columnIdx)
        {
            // The upper end is the tick at this index, clipped to Maximum; the last column has no
            // tick of its own and runs to Maximum.
            var dblCellMax = columnIdx < Ticks.Count ? Math.Min(Ticks[columnIdx], Maximum) : Maximum;
            // The lower end is the previous tick, raised to Minimum; the first column starts at
            // Minimum.
            var dblCellMin = columnIdx > 0 ? Math.Max(Ticks[columnIdx - 1], Minimum) : Minimum;
            // Negative spans from ticks outside the range become 0: with Minimum 0, Maximum 10 and
            // Ticks {12}, column 0 spans 0 to 10, and column 1 spans 12 to 10, which is clamped to
            // width 0.
            return Math.Max(dblCellMax - dblCellMin, 0);
        }

        private void AddInterval()
        {
            ColorGrid.ColumnDefinitions.Add(new ColumnDefinition());
            var rect = new Rectangle();
            ColorGrid.Children.Add(rect);
            // Places the rectangle in the column just added, so the child index and the column
            // index stay equal.
            Grid.SetColumn(rect, ColorGrid.ColumnDefinitions.Count - 1);

        }

    }
}
