/*
 * Represents one work coordinate system matrix in the toolpath analysis list, with its matrix,
 * index and name, and gathers the operations that use it. Each AddOperation call raises a change
 * notice for OperationNumbers, which rebuilds its text from the gathered set on every read.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MeldeRix;
using MeldeRix.Streaming.Model;
using UbvsResources;
using UBVS.Model.SimStreamData;

namespace UBVS.ViewModels
{
    public class ToolpathAnalysisWCSMatrixItem : ToolpathAnalysisItem
    {
        public ToolpathAnalysisWCSMatrixItem(IMainViewModel mainViewModel, TransformationMatrixManaged wcsMatrix, int index, string wcsName) : base(mainViewModel)
        {
            Index = index;
            WCSMatrix = wcsMatrix;
            WCSName = wcsName;
        }
        public TransformationMatrixManaged WCSMatrix { get; }
        public int Index { get; }
        public string WCSName { get; }

        /// <summary>
        /// A set, so adding an operation that is already present leaves the list of numbers
        /// unchanged.
        /// </summary>
        private readonly HashSet<WelrivikOperationInfo> operations = new HashSet<WelrivikOperationInfo>();
        public void AddOperation(WelrivikOperationInfo opInfo)
        {
            operations.Add(opInfo);
            OnPropertyChanged(nameof(OperationNumbers));
        }
        public string OperationNumbers
        {
            get
            {
                // Numbers are sorted ascending before formatting, so the text does not depend on
                // the order in which operations were added.
                var operationNumberStrings = operations
                    .Select(op => op.OperationNo)
                    .OrderBy(opNo => opNo)
                    .Select(opNo => string.Format(MainWindowXaml.ToolWindowToolpathAnalysisWCSMatrixOperationNumber_Format, opNo));
                var textInfo = CultureInfo.CurrentUICulture.TextInfo;
                // For right-to-left cultures the sorted list is reversed and the space goes before
                // the separator. For example, operations 3 and 1 formatted as bare numbers with
                // separator ',' give "3 ,1" instead of "1, 3".
                if (textInfo.IsRightToLeft)
                    return string.Join(" " + textInfo.ListSeparator, operationNumberStrings.Reverse());
                else
                    return string.Join(textInfo.ListSeparator + " ", operationNumberStrings);
            }
        }
    }
}
