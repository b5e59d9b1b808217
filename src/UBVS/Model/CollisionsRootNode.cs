/*
 * An empty class with only a parameterless constructor and no state.
 */
using MeldeRix.Streaming.Model.MachineTree;

namespace UBVS.Model
{
    public class CollisionsRootNode
    {
        public CollisionsRootNode()
        { }
    }
}
