using MelneTia.CoreEngine;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// Checks which channels of a program may be enabled together; each driver gives its own.
    /// </summary>
    public abstract class ChannelConfigurationVerifier
    {
        /// <summary>
        /// Checks the channels in <paramref name="enabled"/> and gives in <paramref name="proposedEnabled"/> the
        /// configuration the verifier proposes, changed only as <paramref name="changesAllowed"/> allows and
        /// towards <paramref name="preferedEnabled"/>.
        /// </summary>
        public abstract VerifyChannelConfigurationResult VerifyChannelConfiguration(bool[] enabled, bool[] preferedEnabled, VerifyChannelAllowableChanges changesAllowed, out bool[] proposedEnabled);
    }
}
