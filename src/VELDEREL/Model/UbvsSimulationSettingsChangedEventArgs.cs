/*
 * Flags telling handlers which parts of the simulation settings changed, all false by default.
 * Empty is a single shared static instance, so any flag set on it is seen by everyone who uses it.
 */
using System;

namespace VELDEREL.Model
{
    public class UbvsSimulationSettingsChangedEventArgs : EventArgs
    {
        public bool ConditionsUpdated = false;
        public bool UpdateAllProperties = false;
        public bool ColorSchemeUpdateRequired = false;
        public bool NeedRefreshRequired = false;
        public bool StockCompareGridRefreshRequired = false;
        public bool RegulatorChangeRequired = false;
        public bool SectionPlanesChanged = false;
        public bool WorkpieceSelectionChanged = false;
        public static UbvsSimulationSettingsChangedEventArgs Empty = new UbvsSimulationSettingsChangedEventArgs();
    }
}
