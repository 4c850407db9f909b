/*
 * Accepts a channel-enable mask only when at least two of its first sixteen channels are on, and
 * never proposes a different mask.
 */
using MelneTia.CoreEngine;

namespace MelneTia.Components.AuditoryHardware.HiRes
{
    public class HiResChannelConfigurationVerifier : ChannelConfigurationVerifier
    {
        public HiResChannelConfigurationVerifier()
        {

        }

        /******************** IChannelConfigurationVerifier interface ********************/

        public override VerifyChannelConfigurationResult VerifyChannelConfiguration(bool[] enabled, bool[] preferedEnabled, VerifyChannelAllowableChanges changesAllowed, out bool[] proposedEnabled)
        {
            // The proposal is a copy of the input, so callers get the same mask whether it is
            // verified or rejected.
            proposedEnabled = (bool[])enabled.Clone();
            if (GetEnabledCount(enabled) < 2)
            {
                return VerifyChannelConfigurationResult.InvalidNumberOfActiveChannels;
            }
            return VerifyChannelConfigurationResult.Verified;
        }

        private int GetEnabledCount(bool[] enabled)
        {
            int count = 0;
            // Only indices 0 to 15 are counted, so enabled needs at least sixteen entries and any
            // later ones are ignored.
            for (int ii = 0; ii < 16; ii++)
            {
                count += enabled[ii] ? 1 : 0;
            }
            return count;
        }

    }
}
