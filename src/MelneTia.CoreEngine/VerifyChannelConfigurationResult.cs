namespace MelneTia.CoreEngine
{
    /// <summary>
    /// Outcome of a channel configuration check.
    /// </summary>
    public enum VerifyChannelConfigurationResult
    {
        Verified = 0,
        InvalidNumberOfActiveChannels = 1
    }

    /// <summary>
    /// Which changes a verifier may make to the channel configuration it proposes.
    /// </summary>
    [System.Flags]
    public enum VerifyChannelAllowableChanges
    {
        None = 0,
        EnableChannels = 1,
        DisableChannels = 2
    }
}
