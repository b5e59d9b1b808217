/*
 * Registers the Actipro licence and then replaces the built-in UI strings of the Actipro grids,
 * ribbon, docking and editors controls with entries from the application's own resource files for
 * the current UI culture. Each entry's key is passed on as the Actipro string id and its value as
 * the replacement text.
 */
using UBVS.WpfUtils;
using UbvsResources;
using UBVS.ViewModels.Interfaces;

namespace UBVS.Model
{
  public static class ActiProAccess
  {
    public static void Setup()
    {
      string ActiPro_Product = "LICENSE_KEY_PLACEHOLDER";
      string ActiPro_Vendor = "LICENSEE_PLACEHOLDER";
      ActiproSoftware.Products.ActiproLicenseManager.RegisterLicense(ActiPro_Vendor, ActiPro_Product);

      //  setup ActiPro resources from translation dictionaries
      foreach (System.Collections.DictionaryEntry entry in ActiProPropertyGridStrings.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.CurrentUICulture, true, true))
        ActiproSoftware.Products.Grids.SR.SetCustomString(entry.Key.ToString(), entry.Value.ToString());
      // The two true arguments create the resource set if it is not loaded yet and let a parent
      // culture's set stand in when the exact UI culture has none.
      foreach (System.Collections.DictionaryEntry entry in ActiProRibbonStrings.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.CurrentUICulture, true, true))
        ActiproSoftware.Products.Ribbon.SR.SetCustomString(entry.Key.ToString(), entry.Value.ToString());
      foreach (System.Collections.DictionaryEntry entry in ActiProDockingStrings.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.CurrentUICulture, true, true))
        ActiproSoftware.Products.Docking.SR.SetCustomString(entry.Key.ToString(), entry.Value.ToString());
      foreach (System.Collections.DictionaryEntry entry in ActiProEditorsStrings.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.CurrentUICulture, true, true))
        ActiproSoftware.Products.Editors.SR.SetCustomString(entry.Key.ToString(), entry.Value.ToString());
    }
  }
}
