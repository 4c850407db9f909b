namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// The generic structures of the DSP image; each is addressed by its type and an index.
    /// </summary>
    public enum GenericStructureType : short
    {
        Common = 1,
        Group,
        Channel,
        MapParams,
        StimFlags,
        DacTable,
        MapRecord,
        FilterCoefficients,
        MrfControl,
        EnvelopeDetectionFunction,
        EnvelopeScalingFunction,
        RfOptParams,
        FseControl,
        FigParams,
        BackTelParams,
        PalioParams,
        PalioGainParams,
        PalioSoundParams,
        InternalAlarms,
        FrameDescrParams,
        SlotParams,
        PalioAudioParams
    }
}
