/*
 * Tells the simulation whether a verify move can be interpolated from the move before it in the
 * same operation, and into how many steps. The geometric checks are delegated to a
 * VerifyMoveInterpolator built from the previous and current move.
 */
using MeldeRix;

namespace UBVS.Model
{
    public class VerifyMoveInterpolation : IMoveInterpolation
    {
        private readonly OperationList<VerifyOperation, VerifyMove> _operations;
                
        public VerifyMoveInterpolation(OperationList<VerifyOperation, VerifyMove> operations)
        {
            _operations = operations;
        }

        public bool CanInterpolate(int operationIndex, int moveIndex)
        {
            // The first move of an operation has no predecessor, so it is never interpolated.
            if (moveIndex > 0)
            {
                var operation = _operations[operationIndex];

                VerifyMove move = operation[moveIndex];
                VerifyMove prevMove = operation[moveIndex - 1];

                // Both moves need move data before the interpolator is built to check kinematic
                // compatibility.
                if (move.MoveData.HasValue && prevMove.MoveData.HasValue &&
                    new VerifyMoveInterpolator(prevMove, move, false).IsKinematicallyCompatible())
                    return true;
            }

            return false;
        }

        public int GetNumInterpolationSteps(int operationIndex, int moveIndex, float maxLength, float maxAngle)
        {
            if (CanInterpolate(operationIndex, moveIndex))
            {
                var operation = _operations[operationIndex];

                VerifyMove move = operation[moveIndex];
                VerifyMove prevMove = operation[moveIndex - 1];

                return new VerifyMoveInterpolator(prevMove, move, false).GetNumInterpolationSteps(maxLength, false);
            }
            // A move that cannot be interpolated counts as a single step.
            return 1;
        }
    }
}
