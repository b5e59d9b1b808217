/*
 * Holds per-stream move data (move type, operation name and tool) as three
 * StreamDependingData<string> collections sized by the stream count the constructor receives.
 * Display metadata places them at orders 100, 200 and 300 in one shared group, whose label is a
 * key resolved on MainWindowXaml.
 */
using System.ComponentModel.DataAnnotations;
using UBVS.WpfUtils;
using UBVS.WpfUtils.PropertyGrid;
using UbvsResources;

namespace UBVS.ViewModels
{
    public class MoveInfoIOFModel : MoveInfoBaseModel
    {
        /// <summary>
        /// All three collections are built with the same streamCount so they line up per stream,
        /// but the public setters can later swap in a collection of another size.
        /// </summary>
        public MoveInfoIOFModel(int streamCount)
        {
            MoveTypes = new StreamDependingData<string>(streamCount);
            OperationNames = new StreamDependingData<string>(streamCount);
            Tools = new StreamDependingData<string>(streamCount);
        }

        [Display(Order = 100, Name = "ToolWindowMoveListMoveTypePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public StreamDependingData<string> MoveTypes { get; set; }

        [Display(Order = 200, Name = "ToolWindowMoveListOperationNamePropertyGridPropertyItem_DisplayName", GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public StreamDependingData<string> OperationNames { get; set; }

        /// <summary>
        /// The label comes from DisplayNameByResource instead of Display.Name, while Display still
        /// supplies order 300 and the group key.
        /// </summary>
        [DisplayNameByResource("ToolWindowMoveListToolNumbertPropertyGridPropertyItem_DisplayName", typeof(MainWindowXaml))]
        [Display(Order = 300, GroupName = "ToolWindowMoveListMoveInfoPropertyGridPropertyItem_Category", ResourceType = typeof(MainWindowXaml))]
        public StreamDependingData<string> Tools { get; set; }

        /// <summary>
        /// Adds nothing of its own and passes the name, null included, straight to the base
        /// implementation.
        /// </summary>
        public override void NotifyPropertyChanged(string propertyName = null)
        {
            base.NotifyPropertyChanged(propertyName);
        }
    }
}
