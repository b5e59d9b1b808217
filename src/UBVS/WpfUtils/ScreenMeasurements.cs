using System.Windows;
using System.Windows.Media;

namespace UBVS.WpfUtils {
  /// <summary>
  /// Screen positions of elements, in physical pixels or in device independent units of the
  /// display the reference visual is shown on.
  /// </summary>
  public class ScreenMeasurements {
    private readonly Visual reference;

    /// <summary>
    /// The reference visual's presentation source gives the display scaling.
    /// </summary>
    public ScreenMeasurements(Visual reference) {
      this.reference = reference;
    }

    /// <summary>
    /// The element's bounds on the screen. The element must be shown in a presentation source.
    /// </summary>
    public Rect GetRect(FrameworkElement element, ScreenUnits units) {
      var topLeft = element.PointToScreen(new Point(0, 0));
      var bottomRight = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
      var pixels = new Rect(topLeft, bottomRight);
      return units == ScreenUnits.Pixel ? pixels : ToDeviceIndependentUnits(pixels, element);
    }

    /// <summary>
    /// Uses the element's source while the reference visual is not shown.
    /// </summary>
    private Rect ToDeviceIndependentUnits(Rect pixels, Visual element) {
      var source = PresentationSource.FromVisual(reference) ?? PresentationSource.FromVisual(element);
      var target = source?.CompositionTarget;
      if (target == null)
        return pixels;
      return Rect.Transform(pixels, target.TransformFromDevice);
    }
  }
}
