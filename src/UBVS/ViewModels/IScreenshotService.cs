using System.Drawing;
using System.Windows;
using MeldeRix.Util;
using MeldeRix.WrappingClasses;
using Size = System.Windows.Size;

namespace UBVS.ViewModels
{
  /// <summary>
  /// Captures the application window or the OpenGL view into bitmaps, video samples or print
  /// images.
  /// </summary>
  public interface IScreenshotService
  {
    /// <summary>
    /// Get the screen dimensions for a capture of the application window.
    /// </summary>
    /// <param name="fullWindow">the size of the capture: full application window or just opengl control</param>
    Size GetSize(bool fullWindow);

    /// <summary>
    /// Capture a screenshot of the application window and copy into bitmap.
    /// </summary>
    /// <param name="bitmap">destination bitmap where the capture is to be copied</param>
    /// <param name="captureRect">area with the application window that should be captured</param>
    void GetScreenshot(System.IntPtr bitmap, Rect captureRect);

    /// <summary>
    /// Capture a screenshot of the application window and give it to the SampleRequest.
    /// </summary>
    /// <param name="request">destination</param>
    /// <param name="captureRect">area with the application window that should be captured</param>
    void GetScreenshot(VideoSampleRequestWrapper request, Rect captureRect, bool fullWindow, bool captureMouse);
    
    /// <summary>
    /// Get the maximum screenshot size allowed for a screen snapshot file (e.g. for bmp, png or jpeg elaboration).
    /// </summary>
    Size GetMaximumPrintSize();

    /// <summary>
    /// Get the screenshot of model according to current camera.
    /// </summary>
    Bitmap GetPrintScreenshot(CameraView cameraView, Size size);
  }
}
