using System;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// Implant (ICS) configuration of a program; each strategy derives its own.
    /// </summary>
    [Serializable]
    public abstract class StrategyIcsConfig
    {
        /// <summary>Update interval in ICS bit times.</summary>
        public Int16 UpdateInterval { get; set; }
    }
}
