using MeldeRix.Streaming.Model;
using UbvsResources;
using UBVS.Model.SimStreamData;

namespace UBVS.ViewModels
{
    /// <summary>
    /// A view model for a single operation in the toolpath analysis window
    /// of the simulation. 
    /// </summary>
    public class ToolpathAnalysisOperationItem : ToolpathAnalysisItem
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="ToolpathAnalysisOperationItem"/> for
        /// the given <see cref="WelrivikOperationInfo"/> and index of the operation.
        /// </summary>
        /// <param name="opInfo">Operation in WELRIVIK file.</param>
        /// <param name="index">Index of the operation in the WELRIVIK file.</param>
        public ToolpathAnalysisOperationItem(IMainViewModel mainViewModel,
            WelrivikOperationInfo opInfo, int index)
            :base(mainViewModel)
        {
            // The item holds the given operation as is; Name and Number read it on each access.
            OperationInfo = opInfo;
            Index = index;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of the operation.
        /// </summary>
        public string Name
        {
            get { return OperationInfo.OperationName; }
        }

        /// <summary>
        /// Gets the number of the operation.
        /// </summary>
        public string Number
        {
            get
            {
                // OperationNo comes from the WELRIVIK data and may repeat or skip, so it is shown as
                // the operation's own number, unlike UniqueNumber.
                return string.Format(MainWindowXaml
                    .ToolWindowToolpathAnalysisOperationNumber_Format,
                    OperationInfo.OperationNo);
            }
        }

        /// <summary>
        /// Gets the unique number of the operation which is its index in the WELRIVIK file
        /// </summary>
        public string UniqueNumber
        {
            get
            {
                // Index is zero-based; adding one gives a one-based label, so index 0 is shown as
                // operation 1 in the same format as Number.
                return string.Format(MainWindowXaml
                    .ToolWindowToolpathAnalysisOperationNumber_Format,
                    Index + 1);
            }
        }

        /// <summary>
        /// Gets the operation associated with this item.
        /// </summary>
        public WelrivikOperationInfo OperationInfo { get; private set; }

        /// <summary>
        /// Gets the index of the operation.
        /// </summary>
        public int Index { get; }

        #endregion Properties
    }
}
