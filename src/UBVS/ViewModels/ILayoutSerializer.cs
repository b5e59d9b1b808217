/*
 * Declares steps for the layout file path and for default, loaded and saved dock-site layouts.
 */
namespace UBVS.ViewModels
{
  public interface ILayoutSerializer
  {
    void GetLayoutFilePath();
    void LoadDockSiteDefaultLayout();
    void SaveDockSiteLayout();
    void LoadDockSiteLayout();
  }
}
