using System;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// Stimulation settings of a program; each strategy derives its own.
    /// </summary>
    [Serializable]
    public abstract class StrategyStimulation
    {
    }
}
