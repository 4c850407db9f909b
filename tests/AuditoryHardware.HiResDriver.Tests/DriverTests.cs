/*
 * Checks two rules of HiResDriver through its public members. One test builds the driver's channel
 * verifier and shows that a single enabled channel is rejected, while two are accepted unchanged.
 * The other test turns off two channels of the default parameters and picks a filter design and
 * EAS cutoff. It then checks that the filter list keeps one entry per channel, and that the
 * enabled bands run contiguously from the design's low corner to 5500 Hz in equal ratios.
 */
using System;
using System.Linq;
using MelneTia.Components.AuditoryHardware.NP;
using MelneTia.CoreEngine;
using Xunit;

// HiResDriver loads its filter tables into static fields on first use, unguarded; the tests run one at a time
// so that no two of them load the tables at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelneTia.Components.AuditoryHardware.HiRes.Tests
{
    public class DriverTests
    {
        [Fact]
        public void ChannelConfigurationNeedsTwoChannels()
        {
            ChannelConfigurationVerifier verifier = new HiResDriver(null).GetChannelVerifier();
            bool[] enabled = new bool[16];
            enabled[4] = true;
            bool[] proposed;

            // With only channel 4 enabled and no changes allowed, the verifier must reject the
            // configuration.
            Assert.Equal(VerifyChannelConfigurationResult.InvalidNumberOfActiveChannels,
                verifier.VerifyChannelConfiguration(enabled, enabled, VerifyChannelAllowableChanges.None, out proposed));
            enabled[9] = true;
            Assert.Equal(VerifyChannelConfigurationResult.Verified,
                verifier.VerifyChannelConfiguration(enabled, enabled, VerifyChannelAllowableChanges.None, out proposed));
            // No changes are allowed, so a verified configuration comes back unchanged as the
            // proposal.
            Assert.Equal(enabled, proposed);
        }

        // Corners of the filters for the enabled channels 1, 3 and 5..16 (14 channels) in the given design.
        private static FilterInfo[] Filters(FilterDesignType design, EasCutoffFrequency easCutoff)
        {
            CIIStrategyParams parameters = HiResDriver.DefaultParams;
            parameters.Channel(1).Enabled = false;
            parameters.Channel(3).Enabled = false;
            var filters = (CIIStrategyFilters)parameters.Filters;
            filters.FilterDesign = design;
            filters.EasCutoff = easCutoff;
            return HiResDriver.GetFilters(parameters);
        }

        [Theory]
        [InlineData(FilterDesignType.Standard, EasCutoffFrequency.None, 350)]
        [InlineData(FilterDesignType.ExtendedLow, EasCutoffFrequency.None, 250)]
        [InlineData(FilterDesignType.Eas, EasCutoffFrequency.Hz520, 520)]
        [InlineData(FilterDesignType.Eas, EasCutoffFrequency.Hz1540, 1540)]
        public void FilterListSpansTheDesignLogSpaced(FilterDesignType design, EasCutoffFrequency easCutoff, int low)
        {
            FilterInfo[] filters = Filters(design, easCutoff);
            FilterInfo[] bands = filters.Where(f => f.Enabled).ToArray();

            Assert.Equal(16, filters.Length);
            // Disabled channels keep their places in the list as the shared FilterInfo.Disabled
            // entry, so the indices still match the channels.
            Assert.Same(FilterInfo.Disabled, filters[1]);
            Assert.Same(FilterInfo.Disabled, filters[3]);
            Assert.Equal(14, bands.Length);
            Assert.Equal(low, bands[0].LowFrequencyCorner);
            Assert.Equal(5500, bands[13].HighFrequencyCorner);
            // Every band spans the same ratio, the 14th root of high over low. For 350 Hz that is
            // (5500/350)^(1/14), about 1.22, and each band is checked to within 1% of it.
            double ratio = Math.Pow(5500.0 / low, 1 / 14.0);
            for (int i = 0; i < 14; i++)
            {
                Assert.InRange((double)bands[i].HighFrequencyCorner / bands[i].LowFrequencyCorner, ratio * 0.99, ratio * 1.01);
                // Bands must touch: each low corner equals the previous band's high corner.
                Assert.True(i == 0 || bands[i].LowFrequencyCorner == bands[i - 1].HighFrequencyCorner);
            }
        }
    }
}
