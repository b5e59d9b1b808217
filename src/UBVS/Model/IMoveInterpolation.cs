namespace UBVS.Model
{
	/// <summary>
	/// Indices refer to an operation and a move within it.
	/// </summary>
	public interface IMoveInterpolation
	{
		// You should never call these get accessors more than once for the same operation/move, as
		// they are computationally expensive. It is recommended to save the results of these accessors
		// in a variable.


		/// <summary>
		/// Returns if the current move can be interpolated, i.e., if the move is a rapid or feed.
		/// <remarks>
		/// This would be a great candidate for being made into a get accessor, however,
		/// passing in the operation and move index into an Accessor is awkward.
		/// </remarks>
		/// </summary>
		/// <param name="operationIndex">The current operation</param>
		/// <param name="moveIndex">The current move</param>
		bool CanInterpolate(int operationIndex, int moveIndex);

		/// <summary>
		/// Next time you call get_MoveInterpolationSteps (on the next move), the result will be this many
		/// steps (assuming the same maxDraw and maxAngle)
		/// </summary>
		int GetNumInterpolationSteps(int operationIndex, int moveIndex, float maxLength, float maxAngle);
	}
}
