/*
 * Extends the Actipro data grid color column so that each edit box it generates hides its default
 * part group, while the base column builds the rest.
 */
using ActiproSoftware.Windows;
using ActiproSoftware.Windows.Controls;
using ActiproSoftware.Windows.Controls.DataGrid;
using ActiproSoftware.Windows.Controls.Editors;
using ActiproSoftware.Windows.Controls.Editors.Interop.DataGrid;
using ActiproSoftware.Windows.Data;
using System.Windows;
using System.Windows.Threading;

namespace UBVS.Controls
{
  public class MyDataGridColorColumn : DataGridColorColumn
  {
    protected override PartEditBox GenerateEditBox(bool isEditing, System.Windows.Controls.DataGridCell cell)
    {
      var result = base.GenerateEditBox(isEditing, cell);
      // The setting is applied to every generated box, whether or not the cell is editing.
      result.DefaultPartGroupVisibility = Visibility.Collapsed;
      return result;
    }
  }
}
