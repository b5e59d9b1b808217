using System;
using MeldeRix;

namespace UBVS.Model.Rendering
{
  using Simulations = MeldeRix.Simulations;

  public partial class Rendering
  {
    /// <summary>
    /// Draws one frame after the first: the simulation's own rendering, which draws its parts
    /// through RenderMeshRenderer and GetMeshRenderer, and then the additional meshes. Anything
    /// that cannot finish in this pass sets RedrawRequiredFlag.
    /// </summary>
    private void InternalDraw(Simulations.Simulation simulation, RenderingOptions options, ISimStreamParameterAdapter paramAdapter)
    {
      // A simulation that has not been initialized yet has no rendering and draws nothing; its
      // Initialized event creates one, and the viewport redraws after it.
      var simulationRendering = GetSimulationRendering(simulation);
      if (simulationRendering is null) return;

      simulationRendering.Draw(options, paramAdapter);

      // The additional meshes are not pickable: in a pass that identifies objects by colour their
      // own colours would be read as object ids, so they are left out of it.
      if (!(options.IsPicking && options.IdentifyObject))
      {
        DrawAdditionalMeshes();
      }
    }
  }

  /// <summary>
  /// Carries the rendering that was just made for a simulation.
  /// </summary>
  public class SimulationRenderingEventArgs : EventArgs
  {
    public SimulationRenderingEventArgs(SimulationRendering rendering)
    {
      Rendering = rendering;
    }

    public SimulationRendering Rendering { get; }
  }
}
