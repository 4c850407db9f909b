using System;

namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// Stimulation of a HiRes program: sequential, or paired (two channels of a group stimulated together).
    /// </summary>
    [Serializable]
    public class HiResStimulation : StrategyStimulation
    {
        public bool Paired { get; set; }
    }
}
