namespace UBVS.WpfUtils
{
  /// <summary>
  /// Mode of measuring. Similar in meaning to PointUnits in here: 
  /// https://github.com/mono/gtk-sharp/blob/master/poppler/Poppler/Page.cs
  /// </summary>
  public enum ScreenUnits
  {
    // Device independent units (1/96th inch per unit)
    DeviceIndependentUnits,
    /// <summary>
    /// Physical device pixels, which differ from device independent units when display scaling is
    /// not 100 percent.
    /// </summary>
    Pixel,
  }
}
