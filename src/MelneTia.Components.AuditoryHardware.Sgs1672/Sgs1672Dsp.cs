namespace MelneTia.Components.AuditoryHardware.Sgs1672
{
    /// <summary>
    /// The SGS1672 DSP; its assembly holds the DSP image resources (Sgs1672DspResources).
    /// </summary>
    public static class Sgs1672Dsp
    {
    }
}
