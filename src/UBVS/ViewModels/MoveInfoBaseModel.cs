using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using UbvsResources;

namespace UBVS.ViewModels
{
    /// <summary>
    /// Move Info Base Model Class.
    /// Resource names of format 'x_DisplayName', x' should be unique in this class,
    /// because it can be used in other derived class's resx resource names e.g. 
    /// [x_DisplayName] is used in [modelname]Moves.resx display names for 
    /// export view property grid.
    /// </summary>
    public abstract class MoveInfoBaseModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Public on an abstract type, so in practice only derived classes can call it.
        /// </summary>
        public MoveInfoBaseModel()
        {
        }

        /// <summary>
        /// The auto-properties below never raise this event themselves. Whoever sets them must call
        /// NotifyPropertyChanged, or bound property grid views will not refresh.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies that a property value has changed.
        /// </summary>
        /// <param name="propertyName">(Optional) The property name.</param>
        public virtual void NotifyPropertyChanged(string propertyName = null)
        {
            // A null name, the default, tells WPF bindings that every property may have changed.
            // The null-conditional operator reads the delegate once, so an unsubscribe between the
            // check and the call cannot cause a null reference.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region MoveInfo
        // The [Display] attribute parameters can be resource keys which are defined
        // in the resources for the projects where the model is used.
        [Display(Order = 1, Name = "ToolWindowMoveListMoveIDPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        // Move Id.
        public string MoveId { get; set; }
        /// <summary>
        /// Name and GroupName are resource keys, not text. DisplayAttribute looks them up as static
        /// properties on MainWindowXaml, so renaming a resource entry without updating the key
        /// makes the lookup throw instead of showing a label.
        /// </summary>
        [Display(Order = 2, Name = "ToolWindowMoveListElapsedTimePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        // Elapsed time.
        public string ElapsedTime { get; set; }
        [Display(Order = 3, Name = "ToolWindowMoveListInCutTimePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        // In cut time.
        public string InCutTime { get; set; }
        [Display(Order = 4, Name = "ToolWindowMoveListMachineNamePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        // Machine name.
        public string MachineName { get; set; }
        #endregion MoveInfo

        #region
        /// <summary>
        /// Order counts again from 1 within the toolpath group. The values are strings, so numbers
        /// and units must be formatted before assignment.
        /// </summary>
        [Display(Order = 1, Name = "ToolWindowMoveListFeedLengthPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListToolpathInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        // Feed length.
        public string FeedLength { get; set; }
        [Display(Order = 2, Name = "ToolWindowMoveListFeedTimePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListToolpathInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        // Feed time.
        public string FeedTime { get; set; }
        [Display(Order = 3, Name = "ToolWindowMoveListRapidLengthPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListToolpathInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        // Rapid length.
        public string RapidLength { get; set; }
        [Display(Order = 4, Name = "ToolWindowMoveListRapidTimePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListToolpathInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        // Rapid time.
        public string RapidTime { get; set; }
        [Display(Order = 5, Name = "ToolWindowMoveListTotalLengthPropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListToolpathInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        // Total length.
        public string TotalLength { get; set; }
        [Display(Order = 6, Name = "ToolWindowMoveListTotalTimePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListToolpathInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        // Total time.
        public string TotalTime { get; set; }
        #endregion
    }
}
