/*
 * Defines a user control whose float Value dependency property binds two-way by default, with its
 * layout loaded from the paired XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace UBVS.Controls
{
    /// <summary>Interaction logic for OpacityEditor.xaml</summary>
    public partial class OpacityEditor : UserControl
    {
        /// <summary>
        /// Defaults to 0, and bindings to Value write changes back to their source without setting
        /// Mode.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
             DependencyProperty.Register(
                 "Value",
                 typeof(float),
                 typeof(OpacityEditor),
                 new FrameworkPropertyMetadata(0.0f, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public float Value
        {
            get { return (float)this.GetValue(OpacityEditor.ValueProperty); }
            set { this.SetValue(OpacityEditor.ValueProperty, value); }
        }

        public OpacityEditor()
        {
            // Builds the child elements declared in the XAML.
            this.InitializeComponent();
        }
    }
}
