/*
 * Exposes a single read-only AllowClose flag.
 */
using MeldeRix.Util;

namespace UBVS.ViewModels.Interfaces
{
  public interface IWindowClosingController
  {
    bool AllowClose { get; }
  }
}
