// Stand-in for Actipro's product services: licence registration and the per-product string tables.
using System.Collections.Concurrent;

namespace ActiproSoftware.Products
{
    /// <summary>
    /// Takes the licence registration call and registers nothing: the stand-in holds no licences
    /// and grants none.
    /// </summary>
    public static class ActiproLicenseManager
    {
        public static void RegisterLicense(string licensee, string licenseKey)
        {
        }
    }

    /// <summary>
    /// A product's string table. The stand-in has no built-in strings: a string id reads back as
    /// its custom string once one is set, else as the id itself.
    /// </summary>
    internal sealed class StringTable
    {
        private readonly ConcurrentDictionary<string, string> customStrings = new ConcurrentDictionary<string, string>();

        public void SetCustomString(string id, string value)
        {
            customStrings[id] = value;
        }

        public string GetString(string id)
        {
            return customStrings.TryGetValue(id, out var value) ? value : id;
        }
    }
}

namespace ActiproSoftware.Products.Grids
{
    public static class SR
    {
        private static readonly StringTable Table = new StringTable();

        public static void SetCustomString(string id, string value) => Table.SetCustomString(id, value);

        public static string GetString(string id) => Table.GetString(id);
    }

    /// <summary>The product's built-in string ids: the stand-in has none.</summary>
    public enum SRName
    {
    }
}

namespace ActiproSoftware.Products.Ribbon
{
    public static class SR
    {
        private static readonly StringTable Table = new StringTable();

        public static void SetCustomString(string id, string value) => Table.SetCustomString(id, value);

        public static string GetString(string id) => Table.GetString(id);
    }

    /// <summary>The product's built-in string ids: the stand-in has none.</summary>
    public enum SRName
    {
    }
}

namespace ActiproSoftware.Products.Docking
{
    public static class SR
    {
        private static readonly StringTable Table = new StringTable();

        public static void SetCustomString(string id, string value) => Table.SetCustomString(id, value);

        public static string GetString(string id) => Table.GetString(id);
    }

    /// <summary>The product's built-in string ids: the stand-in has none.</summary>
    public enum SRName
    {
    }
}

namespace ActiproSoftware.Products.Editors
{
    public static class SR
    {
        private static readonly StringTable Table = new StringTable();

        public static void SetCustomString(string id, string value) => Table.SetCustomString(id, value);

        public static string GetString(string id) => Table.GetString(id);
    }

    /// <summary>The product's built-in string ids: the stand-in has none.</summary>
    public enum SRName
    {
    }
}
