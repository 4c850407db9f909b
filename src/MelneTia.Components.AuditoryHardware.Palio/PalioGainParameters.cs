using System;

namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>The Palio gain parameters of the fitting: one <see cref="HiProgramGain"/> per program slot.</summary>
    [Serializable]
    public class PalioGainParameters
    {
        public const int ProgramCount = 15;

        public PalioGainParameters()
        {
            HiProgramGains = new HiProgramGain[ProgramCount];
            for (short i = 0; i < ProgramCount; i++)
            {
                HiProgramGains[i] = new HiProgramGain(i);
            }
        }

        public HiProgramGain[] HiProgramGains { get; private set; }
    }

    /// <summary>The Palio gains of one program: its five frequency bands, end band and input gains.</summary>
    [Serializable]
    public class HiProgramGain
    {
        public const int FrequencyBandCount = 5;

        /// <summary>
        /// Creates the gains of program <paramref name="programIndex"/> with the current gain command version
        /// (2; 0 marks an older base assembly's layout, 1 the 3.1 layout).
        /// </summary>
        public HiProgramGain(short programIndex)
        {
            CommandVersion = 2;
            ProgramIndex = programIndex;
            FrequencyBandGains = new FrequencyBandGains[FrequencyBandCount];
            for (int i = 0; i < FrequencyBandCount; i++)
            {
                FrequencyBandGains[i] = new FrequencyBandGains();
            }
        }

        public short CommandVersion { get; set; }

        public short ProgramIndex { get; set; }

        public FrequencyBandGains[] FrequencyBandGains { get; private set; }

        public EndBand EndBand { get; set; }

        public InputGain InputGain1 { get; set; }

        public InputGain InputGain2 { get; set; }
    }

    /// <summary>The gains, knee levels and MPO of one frequency band of a program.</summary>
    [Serializable]
    public class FrequencyBandGains
    {
        public GcEkGainDb GcEkQuiet { get; set; }

        public GcEkGainDb GcEkSoft { get; set; }

        public GcEkGainDb GcEkMid { get; set; }

        public GcEkGainDb GcEkLoud { get; set; }

        public MpoLevelDb Mpo { get; set; }

        public EkSoftLevelDb EkSoft { get; set; }

        public EkMidLevelDb EkMid { get; set; }

        public GcEkGainDb GMax { get; set; }
    }
}
