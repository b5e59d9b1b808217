using System;
using System.IO.Packaging;

namespace UBVS.WpfUtils {
  /// <summary>
  /// Addresses of the resources compiled into this assembly (build action Resource).
  /// </summary>
  public static class LocalResource {
    private static readonly string AssemblyName = typeof(LocalResource).Assembly.GetName().Name;

    /// <summary>
    /// The pack URI of a resource, from its path relative to the project folder; '\' and '/'
    /// both separate folders.
    /// </summary>
    public static Uri GetAbsoluteUri(string relativePath) {
      // Reading the scheme name registers "pack" with Uri, which outside a WPF application
      // may not have happened yet.
      string scheme = PackUriHelper.UriSchemePack;
      string path = relativePath.Replace('\\', '/').TrimStart('/');
      return new Uri(string.Format("{0}://application:,,,/{1};component/{2}", scheme, AssemblyName, path), UriKind.Absolute);
    }
  }
}
