using System.Windows.Media;

namespace UBVS.ViewModels
{
    /// <summary>
    /// One row of the stock compare colour scale: deviations from StartValue up to EndValue are
    /// shown in Color. The first row starts at negative infinity, the last usually ends at
    /// positive infinity.
    /// </summary>
    public class StockCompareGrid
    {
        public StockCompareGrid(float startValue, float endValue, Color color)
        {
            StartValue = startValue;
            EndValue = endValue;
            Color = color;
        }

        public float StartValue { get; }

        public float EndValue { get; }

        public Color Color { get; }
    }
}
