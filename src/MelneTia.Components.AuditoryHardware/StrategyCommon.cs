using System;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// Program settings that are not per channel: grouping, electrode order and RF power.
    /// </summary>
    [Serializable]
    public partial class StrategyCommon
    {
        /// <summary>Number of stimulation groups (the channels of a group are stimulated together).</summary>
        public Int16 NumGroups { get; set; }

        /// <summary>Whether electrodes 1-8 are wired in reverse order (Gemini implant).</summary>
        public bool UseGemini { get; set; }

        public RFOptType EnableRFOptFlag { get; set; } = RFOptType.DefaultRFOpt;

        public PowerModeType PowerMode { get; set; } = PowerModeType.Low;

        /// <summary>Target implant tank voltage in volts (3 to 20.5 V).</summary>
        public double TargetTankV { get; set; } = 10.0;
    }
}
