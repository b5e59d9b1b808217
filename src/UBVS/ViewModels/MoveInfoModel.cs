/*
 * Holds one move's details as preformatted strings for display, with no parsing or validation of
 * what is assigned. Display metadata sorts the properties into four groups: move, operation,
 * toolpath and verbose. Because ResourceType is set, each Name and GroupName is a key looked up on
 * MainWindowXaml rather than literal text. Order only ranks entries within their own group, so the
 * same number in two groups, such as 5 for MoveType and OperationName, is not a clash. The
 * auto-properties raise no change notification when set.
 */
using System.ComponentModel.DataAnnotations;
using UbvsResources;

namespace UBVS.ViewModels
{
    public class MoveInfoModel : MoveInfoBaseModel
    {
        #region [ MoveInfo ]

        /// <summary>
        /// In this class the move group uses orders 5 to 11, so nothing here fills 1 to 4 of that
        /// group.
        /// </summary>
        [Display(Order = 5, Name = "ToolWindowMoveListMoveTypePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string MoveType { get; set; }

        /// <summary>
        /// The key is spelled exactly as the resource entry, so renaming it on one side only makes
        /// the label lookup fail when the name is read.
        /// </summary>
        [Display(Order = 6, Name = "ToolWindowMoveListToolNumbertPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string Tool { get; set; }

        [Display(Order = 7, Name = "ToolWindowMoveListToolOrientationPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string ToolOrientation { get; set; }

        [Display(Order = 8, Name = "ToolWindowMoveListToolPositionPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string ToolPosition { get; set; }

        [Display(Order = 9, Name = "ToolWindowMoveListToolPositionTplanePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string ToolPositionTplane { get; set; }

        /// <summary>
        /// Like every value here, this is shown as given, with no unit or number formatting applied
        /// by this class.
        /// </summary>
        [Display(Order = 10, Name = "ToolWindowMoveListBaxisAnglePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string BaxisAngle { get; set; }

        /// <summary>
        /// Ends the move group at order 11, after the tool and angle entries.
        /// </summary>
        [Display(Order = 11, Name = "ToolWindowMoveListAxisValuesPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string AxisValues { get; set; }

        #endregion [ MoveInfo ]

        #region [ OperationInfo ]

        /// <summary>
        /// The operation group runs from order 1 to 7, with the name first.
        /// </summary>
        [Display(Order = 1, Name = "ToolWindowMoveListOperationNamePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListOperationInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string OperationName { get; set; }

        [Display(Order = 2, Name = "ToolWindowMoveListOperationNumberPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListOperationInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string OperationNumber { get; set; }

        [Display(Order = 3, Name = "ToolWindowMoveListOperationCommentGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListOperationInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string OperationComment { get; set; }

        /// <summary>
        /// Feed and rapid figures come in length and time pairs at orders 4 to 7, each kept as its
        /// own string.
        /// </summary>
        [Display(Order = 4, Name = "ToolWindowMoveListFeedLengthOperationPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListOperationInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string FeedLengthOperation { get; set; }

        [Display(Order = 5, Name = "ToolWindowMoveListFeedTimeOperationPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListOperationInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string FeedTimeOperation { get; set; }

        [Display(Order = 6, Name = "ToolWindowMoveListRapidLengthOperationPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListOperationInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string RapidLengthOperation { get; set; }

        /// <summary>
        /// Closes the operation group; a new entry placed after it needs order 8 or higher.
        /// </summary>
        [Display(Order = 7, Name = "ToolWindowMoveListRapidTimeOperationPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListOperationInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string RapidTimeOperation { get; set; }

        #endregion [ OperationInfo ]

        #region [ ToolpathInfo ]

        /// <summary>
        /// The toolpath group starts at 7 rather than 1; only relative order counts, so X, Y and Z
        /// still appear in that sequence.
        /// </summary>
        [Display(Order = 7, Name = "ToolWindowMoveListMinMaxXPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListToolpathInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string TpBoxMinMaxX { get; set; }

        [Display(Order = 8, Name = "ToolWindowMoveListMinMaxYPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListToolpathInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string TpBoxMinMaxY { get; set; }

        /// <summary>
        /// Each axis keeps its minimum and maximum together in one string instead of two separate
        /// properties.
        /// </summary>
        [Display(Order = 9, Name = "ToolWindowMoveListMinMaxZPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListToolpathInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string TpBoxMinMaxZ { get; set; }

        #endregion [ ToolpathInfo ]

        #region [ Verbose ]

        /// <summary>
        /// The verbose group uses orders 1 to 6 under its own category key.
        /// </summary>
        [Display(Order = 1, Name = "ToolWindowMoveListCoolantPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListVerbosePropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string Coolant { get; set; }

        /// <summary>
        /// Compensation type and direction are separate entries at orders 2 and 3, so they can
        /// differ independently.
        /// </summary>
        [Display(Order = 2, Name = "ToolWindowMoveListCutterCompTypePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListVerbosePropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string CutterCompType { get; set; }

        [Display(Order = 3, Name = "ToolWindowMoveListCutterCompDirPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListVerbosePropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string CutterCompDir { get; set; }

        [Display(Order = 4, Name = "ToolWindowMoveListFeedRatePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListVerbosePropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string FeedRate { get; set; }

        [Display(Order = 5, Name = "ToolWindowMoveListGCodePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListVerbosePropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string GCode { get; set; }

        /// <summary>
        /// Spindle speed closes the verbose group at order 6, after the G-code entry.
        /// </summary>
        [Display(Order = 6, Name = "ToolWindowMoveListSpindleSpeedPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListVerbosePropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public string SpindleSpeed { get; set; }

        #endregion [ Verbose ]
    }
}
