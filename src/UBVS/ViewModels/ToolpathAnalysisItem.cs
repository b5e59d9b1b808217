using WpfColor = System.Windows.Media.Color;

namespace UBVS.ViewModels
{
    /// <summary>
    /// Base of the rows of the toolpath analysis window: each row has the colour its part of the
    /// toolpath is drawn in. Disposable, so rows that listen to other objects can let go of them.
    /// </summary>
    public abstract class ToolpathAnalysisItem : ChildViewModelBase
    {
        private WpfColor color;

        protected ToolpathAnalysisItem(IMainViewModel mainViewModel)
            : base(mainViewModel)
        {
        }

        /// <summary>
        /// Announced only on a real change; the analysis view model redraws on it.
        /// </summary>
        public WpfColor Color
        {
            get { return color; }
            set
            {
                if (color != value)
                {
                    color = value;
                    OnPropertyChanged("Color");
                }
            }
        }
    }
}
