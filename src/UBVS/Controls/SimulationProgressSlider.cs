/*
 * Extends the WPF Slider with five dependency properties: a bookmark sequence, its template, a
 * brush collection and two doubles. The class holds no logic and registers no change callbacks, so
 * the values only matter to bindings or templates that read them.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using UBVS.WpfUtils.Collections;

namespace UBVS.Controls
{
    class SimulationProgressSlider : Slider
    {
        /// <summary>Bookmarks </summary>
        public static readonly DependencyProperty BookmarksProperty = DependencyProperty.Register(
            nameof(Bookmarks), typeof(IEnumerable), typeof(SimulationProgressSlider), new PropertyMetadata(null));

        /// <summary>Bookmark Template </summary>
        public static readonly DependencyProperty BookmarkTemplateProperty = DependencyProperty.Register(
            nameof(BookmarkTemplate), typeof(DataTemplate), typeof(SimulationProgressSlider),
            new PropertyMetadata(null));

        /// <summary>IntervalBrushes</summary>
        public static readonly DependencyProperty IntervalBrushesProperty = DependencyProperty.Register(
            nameof(IntervalBrushes), typeof(BrushCollection), typeof(SimulationProgressSlider),
            new PropertyMetadata(null));
        
        /// <summary>
        /// Defaults to 0 and has no validation or coercion, so any double, including negative
        /// values or NaN, is stored as given.
        /// </summary>
        public static readonly DependencyProperty GrayValueProperty = DependencyProperty.Register(
            nameof(GrayValue), typeof(double), typeof(SimulationProgressSlider),
            new PropertyMetadata(0d));

        public static readonly DependencyProperty DesaturateValueProperty = DependencyProperty.Register(
            nameof(DesaturateValue), typeof(double), typeof(SimulationProgressSlider),
            new PropertyMetadata(0d));

        /// <summary>
        /// Typed as non-generic IEnumerable, so any collection or sequence fits; null by default.
        /// </summary>
        public IEnumerable Bookmarks
        {
            get => (IEnumerable)GetValue(BookmarksProperty);
            set => SetValue(BookmarksProperty, value);
        }

        public DataTemplate BookmarkTemplate
        {
            get => (DataTemplate)GetValue(BookmarkTemplateProperty);
            set => SetValue(BookmarkTemplateProperty, value);
        }

        /// <summary>
        /// Property to get/set IntervalBrushes
        /// </summary>
        public BrushCollection IntervalBrushes
        {
            // The hard cast is safe because the registered property type already limits stored
            // values to BrushCollection or null.
            get => (BrushCollection)GetValue(IntervalBrushesProperty);
            set => SetValue(IntervalBrushesProperty, value);
        }

        /// <summary>
        /// Like the other wrappers this only forwards to GetValue and SetValue; XAML bindings write
        /// the dependency property directly, so logic added to these setters would be skipped.
        /// </summary>
        public double GrayValue
        {
            get => (double)GetValue(GrayValueProperty);
            set => SetValue(GrayValueProperty, value);
        }

        public double DesaturateValue
        {
            get => (double)GetValue(DesaturateValueProperty);
            set => SetValue(DesaturateValueProperty, value);
        }
    }
}
