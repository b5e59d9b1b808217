/*
 * Lifecycle stages from Starting through Running and Idle to Ended, valued 0–4.
 */
namespace UBVS
{
	public enum ProcessState
	{
		Starting = 0,
		Running = 1,
		Idle = 2,
		ShuttingDown = 3,
		Ended = 4
	}
}
