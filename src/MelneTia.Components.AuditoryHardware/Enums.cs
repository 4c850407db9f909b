namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>Which ear the processor's Hi side is assigned to.</summary>
    public enum PalioHiSide
    {
        Left = 0,
        Right = 1
    }

    /// <summary>RF optimisation mode; the low four bits of the RF optimisation flag word.</summary>
    public enum RFOptType
    {
        Off = 0,
        AutoVoltage = 1,
        DefaultRFOpt = 2
    }

    /// <summary>Power mode; High sets bit 4 of the RF optimisation flag word.</summary>
    public enum PowerModeType
    {
        Low = 0,
        Medium = 1,
        High = 2
    }
}
