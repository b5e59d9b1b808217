using MeldeRix;
using MeldeRix.Streaming.Model.Enums;

namespace UBVS.ViewModels
{
    /// <summary>
    /// A row of the feed rate mode: the moves of one move type, with the range of feed rates
    /// found for that type once the toolpaths were read.
    /// </summary>
    public class ToolpathAnalysisFeedRateItem : ToolpathAnalysisItem
    {
        private Range<int> feedRates;

        public ToolpathAnalysisFeedRateItem(IMainViewModel mainViewModel, MoveType moveType)
            : base(mainViewModel)
        {
            MoveType = moveType;
        }

        public MoveType MoveType { get; }

        /// <summary>
        /// Null until the feed rates were read; the range is whole numbers, as read.
        /// </summary>
        public Range<int> FeedRates
        {
            get { return feedRates; }
            set
            {
                feedRates = value;
                OnPropertyChanged("FeedRates");
            }
        }
    }
}
