/*
 * Exposes a read-only Name and Value string pair.
 */
namespace UBVS.ViewModels
{
	public interface IMovePart
	{
		string Name { get; }

		string Value { get; }
	}
}
