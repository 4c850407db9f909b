using System;

namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// Analysis filters of a HiRes (CII) program: the filter design and, for EAS, its low cutoff.
    /// </summary>
    [Serializable]
    public class CIIStrategyFilters : StrategyFilters
    {
        public FilterDesignType FilterDesign { get; set; } = FilterDesignType.Standard;

        public EasCutoffFrequency EasCutoff { get; set; } = EasCutoffFrequency.None;
    }
}
