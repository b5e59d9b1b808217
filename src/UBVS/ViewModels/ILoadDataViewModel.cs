/*
 * Declares one parameterless Load method that returns nothing.
 */
namespace UBVS.ViewModels
{
	public interface ILoadDataViewModel
	{
		void Load();
	}
}
