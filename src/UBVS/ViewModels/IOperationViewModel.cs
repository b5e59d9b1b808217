/*
 * One operation: index, stream id, operation and sub-operation names, a comment, a settable
 * selection flag, and its moves.
 */
using System.Collections.Generic;

namespace UBVS.ViewModels
{
  public interface IOperationViewModel
  {
    int Idx { get; }
    int StreamId { get; }
    string OperationName { get; }
    string SubOperationName { get; }
    ICommentViewModel Comment { get; }
    bool Selected { get; set; }
    IEnumerable<IMoveViewModel> Moves { get; }
  }
}
