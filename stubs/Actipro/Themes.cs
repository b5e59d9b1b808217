// Stand-in for Actipro's theme manager: keeps the chosen settings, applies no theme.
namespace ActiproSoftware.Windows.Themes
{
    /// <summary>
    /// Theme settings. The stand-in keeps the plain WPF look whatever is set, so an update batch
    /// (BeginUpdate to EndUpdate) has nothing to apply.
    /// </summary>
    public static class ThemeManager
    {
        public static bool AreNativeThemesEnabled { get; set; }

        public static string CurrentTheme { get; set; }

        public static void BeginUpdate()
        {
        }

        public static void EndUpdate()
        {
        }
    }
}
