/*
 * Read-only settings: the current SimulationType and one ComponentVisibility each for tool,
 * fixture, stock, initial stock, machine, machine housing and workpiece;
 * IMachineNodeViewModel.ResetVisibility takes an instance of this.
 */
using MeldeRix;
using MeldeRix.Util;

namespace UBVS.ViewModels
{
  public interface IMachineVisibilities
  {
    SimulationType CurrentSimType { get; }
    ComponentVisibility ToolVisibility { get; }
    ComponentVisibility FixtureVisibility { get; }
    ComponentVisibility StockVisibility { get; }
    ComponentVisibility InitialStockVisibility { get; }
    ComponentVisibility MachineVisibility { get; }
    ComponentVisibility MachineHousingVisibility { get; }
    ComponentVisibility WorkpieceVisibility { get; }
  }
}
