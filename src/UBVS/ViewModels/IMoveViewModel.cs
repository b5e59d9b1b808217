/*
 * One move: its id, its operation's id, a number, a settable collision flag, and its parts.
 */
using UBVS.ViewModels.MoveList.Columns;

namespace UBVS.ViewModels
{
  public interface IMoveViewModel
  {
    int Id { get; }
    int OperationId { get; }
    int Number { get; }
    bool HasCollisions { get; set; }
    MovePartsBase MoveParts { get; }
  }
}
