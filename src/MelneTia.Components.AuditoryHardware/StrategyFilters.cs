using System;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// Analysis filter settings of a program; each strategy derives its own.
    /// </summary>
    [Serializable]
    public abstract class StrategyFilters
    {
    }
}
