using System;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// One channel of a program: whether it stimulates, its timing and its levels.
    /// </summary>
    [Serializable]
    public class StrategyChannel
    {
        public ModeType Mode { get; set; }

        /// <summary>True when the channel stimulates; the same as <see cref="Mode"/> being <see cref="ModeType.Stim"/>.</summary>
        public bool Enabled
        {
            get { return Mode == ModeType.Stim; }
            set { Mode = value ? ModeType.Stim : ModeType.Off; }
        }

        /// <summary>Stimulation group of the channel (15 when disabled).</summary>
        public Int16 Group { get; set; }

        /// <summary>Band-pass filter index of the channel (15 when disabled).</summary>
        public Int16 FiltIndex { get; set; }

        /// <summary>Phase duration in update intervals.</summary>
        public Int16 PulseWidth { get; set; }

        /// <summary>Pause after the pulse in update intervals.</summary>
        public Int16 InterPulseInterval { get; set; }

        /// <summary>Most comfortable level in DAC units (uA at the full range).</summary>
        public Int16 M { get; set; }

        /// <summary>Threshold level in DAC units.</summary>
        public Int16 T { get; set; }

        /// <summary>Clipping level in DAC units (2040 = no clipping).</summary>
        public Int16 Clip { get; set; }

        /// <summary>Channel gain in tenths of a dB.</summary>
        public Int16 Gain { get; set; }

        /// <summary>Input dynamic range in dB.</summary>
        public Int16 IDR { get; set; }
    }
}
