using System;

namespace UBVS.ViewModels
{
    /// <summary>
    /// One choice of what the stock is compared with: the workpiece, or an STL file. Two items
    /// are equal when they choose the same, so a rebuilt list still finds the selected one.
    /// </summary>
    public class StockCompareComboBoxItem : IEquatable<StockCompareComboBoxItem>
    {
        /// <summary>
        /// A null stlFilePath means the workpiece.
        /// </summary>
        public StockCompareComboBoxItem(string displayName, string stlFilePath)
        {
            DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
            StlFilePath = stlFilePath;
        }

        public string DisplayName { get; }

        public string StlFilePath { get; }

        public bool UseWorkpiece => StlFilePath == null;

        public bool Equals(StockCompareComboBoxItem other)
        {
            return other != null
                && string.Equals(StlFilePath, other.StlFilePath, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) => Equals(obj as StockCompareComboBoxItem);

        public override int GetHashCode() => StlFilePath == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(StlFilePath);

        public override string ToString() => DisplayName;
    }
}
