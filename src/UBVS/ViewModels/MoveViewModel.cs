using UBVS.ViewModels.MoveList.Columns;

namespace UBVS.ViewModels
{
    /// <summary>
    /// A move of the move list: its index over all operations, its operation's index and its parts.
    /// </summary>
    public class MoveViewModel : IMoveViewModel
    {
        public MoveViewModel(int id, int operationId, MovePartsBase moveParts)
        {
            Id = id;
            OperationId = operationId;
            MoveParts = moveParts;
        }

        public int Id { get; }

        public int OperationId { get; }

        /// <summary>One-based, as the timeline and the report count moves.</summary>
        public int Number => Id + 1;

        public bool HasCollisions { get; set; }

        public MovePartsBase MoveParts { get; }
    }
}
