namespace UBVS
{
	/// <summary>
	/// Indicates the quality in the Viewer when not interacting.
	/// </summary>
	public enum QualitySetting
	{
		/// <summary>
		/// Declaration order gives Low = 0, Medium = 1 and High = 2.
		/// </summary>
		Low,
		Medium,
		High
	}
}
