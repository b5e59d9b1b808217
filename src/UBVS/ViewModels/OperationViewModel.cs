using System.Collections.Generic;
using System.Linq;
using MeldeRix.Streaming.Model;
using UBVS.Model.SimStreamData;

namespace UBVS.ViewModels
{
    /// <summary>
    /// An operation of the move list, from the information the stream sent for it, with its moves.
    /// </summary>
    public class OperationViewModel : IOperationViewModel
    {
        public OperationViewModel(int idx, OperationInfo operationInfo, IEnumerable<IMoveViewModel> moves)
        {
            var streamsInfos = (operationInfo as WelrivikOperationInfo)?.StreamsInfos;
            Idx = idx;
            // The stream of the operation's first stream information; 0 when it came without any.
            StreamId = streamsInfos?.Keys.FirstOrDefault() ?? 0;
            OperationName = (operationInfo as WelrivikOperationInfo)?.OperationName;
            SubOperationName = operationInfo?.OperationId?.SubOperationIndex?.ToString();
            Comment = new CommentViewModel(streamsInfos?.Values.Select(x => x.WelrivikOpComment) ?? Enumerable.Empty<string>());
            Moves = moves;
        }

        public int Idx { get; }

        public int StreamId { get; }

        public string OperationName { get; }

        public string SubOperationName { get; }

        public ICommentViewModel Comment { get; }

        public bool Selected { get; set; }

        public IEnumerable<IMoveViewModel> Moves { get; }
    }
}
