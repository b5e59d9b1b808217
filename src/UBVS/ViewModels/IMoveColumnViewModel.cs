/*
 * Pairs a column definition with a settable integer position.
 */
using UBVS.ViewModels.MoveList.Columns;

namespace UBVS.ViewModels
{
  public interface IMoveColumnViewModel
  {
    ColumnDefinition Definition { get; }
    int Position { get; set; }
  }
}
