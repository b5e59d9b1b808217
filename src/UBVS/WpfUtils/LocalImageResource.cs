using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UBVS.WpfUtils {
  /// <summary>
  /// Images from the resources compiled into the assemblies.
  /// </summary>
  public static class LocalImageResource {
    /// <summary>
    /// Loads the image at once and freezes it, so any thread may use it.
    /// </summary>
    public static ImageSource GetImageSource(Uri uri) {
      var image = new BitmapImage();
      image.BeginInit();
      image.UriSource = uri;
      image.CacheOption = BitmapCacheOption.OnLoad;
      image.EndInit();
      image.Freeze();
      return image;
    }
  }
}
