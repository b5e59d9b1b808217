using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MeldeRix.Streaming.Model;
using UbvsResources;
using UBVS.Model.SimStreamData;

namespace UBVS.ViewModels
{
    /// <summary>
    /// A view model for a single tool in the toolpath analysis window
    /// of the simulation. 
    /// </summary>
    public class ToolpathAnalysisToolItem : ToolpathAnalysisItem
    {
	    /// <summary>
	    /// A set, so adding the same operation twice lists its number only once.
	    /// </summary>
	    readonly HashSet<WelrivikOperationInfo> operations = new HashSet<WelrivikOperationInfo>();
        
        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="ToolpathAnalysisToolItem"/> for
        /// the given <see cref="WelrivikToolInfo"/> and the tool color index.
        /// </summary>
        /// <param name="toolInfo">Tool in WELRIVIK file.</param>
        /// <param name="toolColorIndex">Index of the color of the tool in the WELRIVIK file.</param>
        public ToolpathAnalysisToolItem(IMainViewModel mainViewModel,WelrivikToolInfo toolInfo, int toolColorIndex)
            :base(mainViewModel)
        {
            ToolInfo = toolInfo;
            ToolColorIndex = toolColorIndex;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Add the given <see cref="WelrivikOperationInfo"/> to the item.
        /// </summary>
        /// <param name="opInfo">The operation to use the tool.</param>
        public void AddOperation(WelrivikOperationInfo opInfo)
        {
	        operations.Add(opInfo);

	        // OperationNumbers is computed on demand, so bindings must be told to re-read it after
	        // each addition.
	        OnPropertyChanged("OperationNumbers");
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the name of the tool.
        /// </summary>
        public string Name
        {
            get { return ToolInfo.ToolName; }
        }

        /// <summary>
        /// Gets the number of the tool.
        /// </summary>
        public string Number
        {
            get
            {
                return string.Format(MainWindowXaml
                    .ToolWindowToolpathAnalysisToolNumber_Format,
                    ToolInfo.ToolNumber);
            }
        }

        /// <summary>
        /// Gets the operation numbers associated with the tool, separated by commas.
        /// </summary>
        public string OperationNumbers
        {
            get
            {
                // Sorted by operation number rather than insertion order; for operations 5, 2 and
                // 9 the text lists 2, 5, 9.
                var numbersOnly = operations.Select(op => op.OperationNo)
                    .OrderBy(opNo => opNo);
                var numberStrings = numbersOnly
                    .Select(opNo =>
                        string.Format(MainWindowXaml
                            .ToolWindowToolpathAnalysisToolOperationNumber_Format,
                            opNo));
                var textInfo = CultureInfo.CurrentUICulture.TextInfo;
                // For right-to-left cultures the sequence is reversed and the separator goes
                // before the space, so the numbers still read in increasing order as the text is
                // laid out.
                if (textInfo.IsRightToLeft)
                {
                    // We need this to display the numbers in increasing order from right to left
                    return string.Join(" " + textInfo.ListSeparator, numberStrings.Reverse());
                }

                // With a comma list separator, numbers 2 and 5 join as "2, 5" after formatting;
                // with no operations the result is an empty string.
                return string.Join(textInfo.ListSeparator + " ", numberStrings);
            }
        }

        /// <summary>
        /// Gets the tool associated with this item.
        /// </summary>
        public WelrivikToolInfo ToolInfo { get; private set; }

        /// <summary>
        /// Gets the index of the tool color associated with this item.
        /// </summary>
        public int ToolColorIndex { get; }

        #endregion Properties
    }
}
