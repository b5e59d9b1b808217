using System;

namespace VELDEREL.Model
{
    /// <summary>
    /// Contains information about the manual control axes being set.
    /// </summary>
    public class ManualControlAxesSetArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ManualControlAxesSetArgs"/> class.
        /// </summary>
        /// <param name="usedCachedOperations">Whether the cached operations were used.</param>
        internal  ManualControlAxesSetArgs(bool usedCachedOperations)
        {
            // Stored unchanged; false means axis motions were recomputed, which handlers may treat
            // as needing a broader refresh than a cached run.
            UsedCachedOperations = usedCachedOperations;
        }

        /// <summary>
        /// If true, then the tool path was re-simulated, but the axes motions were not changed.
        /// 
        /// If false, then the tool path was re-simulated and the axes motions were re-computed.
        /// </summary>
        public bool UsedCachedOperations
        {
            get;
        }
    }
}
