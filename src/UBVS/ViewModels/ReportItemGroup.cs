using MeldeRix;
using System.Collections.Generic;
using System.Text;

namespace UBVS.ViewModels
{
    /// <summary>
    /// This is a model class for the group of report items that occurred in one program index range:
    /// i.e. single or contiguous smaller index intervals.
    /// </summary>
    public class ReportItemGroup
    {
        public ReportItemGroup()
        {
        }

        /// <summary>
        /// One-based, inclusive program indexes. A single-index group has RangeFrom equal to
        /// RangeTo.
        /// </summary>
        public int RangeFrom { get; set; }

        public int RangeTo { get; set; }

        /// <summary>
        /// Interpolation factor of the first recorded position at RangeFrom, used when jumping to
        /// the group.
        /// </summary>
        public float InterpolationFactorFrom { get; set; }

        public List<ReportItem> Items { get; set; }

        public string RangeText => string.Format("{0} - {1}", RangeFrom, RangeTo);

        public string ItemsText
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (var item in Items)
                {
                    sb.AppendLine(item.ToDebugString());
                }
                return sb.ToString();
            }
        }
    }

}
