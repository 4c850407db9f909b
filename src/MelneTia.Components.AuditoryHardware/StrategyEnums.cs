namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>Whether a channel stimulates.</summary>
    public enum ModeType
    {
        Off = 0,
        Stim = 1
    }

    /// <summary>Analysis filter design; kept in the low five bits of the driver section's filter word.</summary>
    public enum FilterDesignType
    {
        Standard = 0,
        ExtendedLow = 1,
        Eas = 2
    }

    /// <summary>Low cutoff of the EAS filters (1 to 6); <c>None</c> when the design is not EAS.</summary>
    public enum EasCutoffFrequency
    {
        None = 0,
        Hz520 = 1,
        Hz690 = 2,
        Hz850 = 3,
        Hz1010 = 4,
        Hz1190 = 5,
        Hz1540 = 6
    }

    /// <summary>Whether the implant's DACs are discharged between pulses.</summary>
    public enum DacDischargeType
    {
        Off = 0,
        On = 1
    }

    /// <summary>Whether the implant's indifferent (return) electrode is connected.</summary>
    public enum IEConnectivityType
    {
        Disconnected = 0,
        Connected = 1
    }
}
