using System;
using System.Linq;
using System.Resources;
using MelneTia.Components.AuditoryHardware.NP;
using MelneTia.Components.AuditoryHardware.Stubs;
using Xunit;

namespace MelneTia.Components.AuditoryHardware.HiRes.Tests
{
    /// <summary>HiRes programs written to and read back from a (non-Pantera) stand-in processor, as a host does.</summary>
    public class HiResProgramTests : StandInRig
    {
        private readonly StandInProcessor processor = new StandInProcessor(ProcessorType.Milan);
        private HiResDriver driver;

        // A program: channels 'off' disabled, paired or sequential, the filters, M = m(channel), T = M / 4.
        private static CIIStrategyParams Program(bool paired, int[] off, Func<int, int> m,
            FilterDesignType design = FilterDesignType.Standard, EasCutoffFrequency eas = EasCutoffFrequency.None)
        {
            CIIStrategyParams p = HiResDriver.DefaultParams;
            p.HiResStimulation.Paired = paired;
            ((CIIStrategyFilters)p.Filters).FilterDesign = design;
            ((CIIStrategyFilters)p.Filters).EasCutoff = eas;
            for (int i = 0; i < 16; i++)
            {
                StrategyChannel c = p.Channel(i);
                c.Enabled = !off.Contains(i);
                c.M = (short)m(i);
                // T is a quarter of M; for example, M 300 gives T 75.
                c.T = (short)(m(i) / 4);
            }
            return p;
        }

        private short[] Words(GenericStructureType type, int index = 0)
        {
            return processor.Structure(type, index);
        }

        private void Write(CIIStrategyParams p)
        {
            driver = driver ?? Online<HiResDriver>("HIRES", processor);
            driver.SetParams(p, GenericStructureDriver.WriteMode.CreateNewFile);
        }

        [Theory]
        [InlineData(false, new int[0], FilterDesignType.Standard, EasCutoffFrequency.None, "FILTER_STANDARD")]
        [InlineData(true, new[] { 2, 5 }, FilterDesignType.Eas, EasCutoffFrequency.Hz850, "FILTER_EAS_850HZ")]
        public void AProgramIsWrittenToTheProcessor(bool paired, int[] off, FilterDesignType design, EasCutoffFrequency eas, string filters)
        {
            Write(Program(paired, off, i => 100 + 10 * i, design, eas));

            // Enabled channels take the filter set for n channels. With channels 2 and 5 off, n =
            // 14, so filter structures 0-13 get the first 15 values of set index 13 and the last
            // five stay zero.
            int n = 16 - off.Length;
            var bands = (int[][][])new ResourceManager(typeof(HiResDriver).Namespace + ".HiResDriverFilters", typeof(HiResDriver).Assembly).GetObject(filters);
            for (int f = 0; f < 19; f++)
            {
                Assert.Equal(f < n ? bands[n - 1][f].Take(15).Select(x => (short)x) : new short[15], Words(GenericStructureType.FilterCoefficients, f));
            }
            for (int i = 0; i < 16; i++)
            {
                // Word 5 of a channel structure is nonzero exactly for the enabled channels.
                Assert.Equal(!off.Contains(i), Words(GenericStructureType.Channel, i)[5] != 0);
            }
            short[] common = Words(GenericStructureType.Common), stimFlags = Words(GenericStructureType.StimFlags);
            // common[1] is the group count. Paired groups hold two channels, so 14 channels make 7
            // groups, while sequential gives one group per channel.
            Assert.Equal(paired ? (n + 1) / 2 : n, common[1]);
            Assert.Equal(7, common[0]);
            Assert.Equal(1, stimFlags[0]);
            // stimFlags[1] is the DAC table length in words, and the table's last word must carry
            // 0x100.
            Assert.Equal(0x100, Words(GenericStructureType.DacTable)[stimFlags[1] - 1] & 0x100);
            Assert.Equal(n - 1, stimFlags[2]);
            Assert.Equal(n, Words(GenericStructureType.MrfControl)[0]);
            // A write stops stimulation once and then starts it once, in that order.
            Assert.Equal(new[] { DspOpCode.STOP_STIM, DspOpCode.START_STIM }, processor.Commands.Where(c => c == DspOpCode.STOP_STIM || c == DspOpCode.START_STIM));
            Assert.False(driver.IsSetToMonitorLock());
        }

        [Fact]
        public void AutoVoltageIsRefused()
        {
            CIIStrategyParams p = HiResDriver.DefaultParams;
            p.Common.EnableRFOptFlag = RFOptType.AutoVoltage;

            Assert.Throws<DriverException>(() => Write(p));
            // AutoVoltage is refused before any structure is sent.
            Assert.DoesNotContain(DspOpCode.SET_GENERIC_STRUCTURE, processor.Commands);
        }

        [Fact]
        public void AMonitorLockDriverWritesTheMonitorLockRfSettings()
        {
            driver = Online<HiResDriver>("HIRES", processor);
            driver.MonitorLockEnabled = true;
            Write(HiResDriver.DefaultParams);

            // Under monitor lock common[0] is 15 instead of the 7 seen for a plain write, and the
            // RF option word is 0.
            Assert.Equal(15, Words(GenericStructureType.Common)[0]);
            Assert.Equal(0, Words(GenericStructureType.RfOptParams)[0]);
            Assert.True(driver.IsSetToMonitorLock());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TheProgramIsReadBackWithTheDriverSection(bool paired)
        {
            CIIStrategyParams p = Program(paired, new[] { 1, 6, 11 }, i => 40 + 23 * i, FilterDesignType.Eas, EasCutoffFrequency.Hz1190);
            for (int i = 0; i < 16; i++)
            {
                p.Channel(i).Clip = (short)(500 + i);
                p.Channel(i).Gain = (short)(-40 + 7 * i);
                p.Channel(i).IDR = (short)(30 + 3 * i);
                p.Channel(i).PulseWidth = (short)(2 + i % 3);
                p.Channel(i).InterPulseInterval = (short)(i % 2);
            }
            Write(p);
            // Reads are compared with the driver's cached copy of what it wrote.
            var written = (CIIStrategyParams)driver.CachedParameters;
            short[] image = driver.GetDriverSectionData();
            // Handing back the same image must leave it unchanged and let ReadParams rebuild the
            // channels from it.
            driver.SetDriverSectionData(image);
            var read = (CIIStrategyParams)driver.ReadParams();

            Assert.Equal(image, driver.GetDriverSectionData());
            Assert.Equal(paired, read.HiResStimulation.Paired);
            Assert.Equal(FilterDesignType.Eas, ((CIIStrategyFilters)read.Filters).FilterDesign);
            Assert.Equal(EasCutoffFrequency.Hz1190, ((CIIStrategyFilters)read.Filters).EasCutoff);
            Func<StrategyChannel, object> values = c => new { c.Enabled, c.T, c.M, c.Clip, c.Gain, c.IDR, c.PulseWidth, c.InterPulseInterval, c.Group, c.FiltIndex };
            Assert.Equal(written.Channels.Select(values), read.Channels.Select(values));
            Assert.Equal(HiResDriver.CalculateRepRate(p), HiResDriver.CalculateRepRate(read));
            // Every processor call ran on the driver thread.
            Assert.Equal(new[] { DriverThreadId }, processor.ThreadIds);
        }

        [Fact]
        public void RepetitionRateDefaultParamsAndVirtualChannels()
        {
            driver = Online<HiResDriver>("HIRES", processor);
            var defaults = (CIIStrategyParams)driver.GetDefaultParams();
            // Channels 4-15 are off and pairing is on, so four channels fall into two groups and
            // count as four virtual channels.
            CIIStrategyParams four = Program(true, Enumerable.Range(4, 12).ToArray(), i => 0);

            Assert.Equal(16, defaults.NumberOfEnabledChannels);
            Assert.Equal(12, defaults.IcsConfig.UpdateInterval);
            Assert.False(defaults.HiResStimulation.Paired);
            // 16 groups of 2 phases of 2 x 12 bit times (0.898 us): 1 / 689.6 us
            Assert.Equal(1450, HiResDriver.CalculateRepRate(defaults));
            // 2 groups of 48 bit times, padded to 216: 1 / 194.0 us
            Assert.Equal(5156, driver.CalculateRepetitionRate(four));
            Assert.Equal(4, HiResDriver.CalculateVirtualChannelCount(four));
        }

        [Fact]
        public void PeaksComeFromTheScratchPadInGroupOrder()
        {
            var peaks = new short[32];
            for (int k = 0; k < 16; k++)
            {
                // Positive peaks come out in channel order as the negated first 16 words. The
                // second 16 words hold 15 * position under a 0x7f00 high part that does not appear
                // in the result.
                peaks[k] = (short)(-100 - k);
                peaks[16 + k] = (short)(0x7f00 | (15 * k));
            }
            processor.StimulationPeaks = peaks;
            Write(Program(true, new int[0], i => i == 5 ? 200 : 300));

            StimulationPeakData data = driver.Peaks;
            for (int i = 0; i < 16; i++)
            {
                // paired: group g holds channels g and g + 8; dacMax 1024 for M 300; divider 2 for M 200
                int position = 2 * (i % 8) + i / 8;
                Assert.Equal(100 + i, data.PositivePeaks[i]);
                // For example, channel 9 sits at position 3, giving 45 / 255 * 1024 = 180. Channel
                // 5, at position 10 with M 200, gives 150 / 255 * 1024 / 2 = 301.
                Assert.Equal((short)(15 * position / 255.0 * 1024 / (i == 5 ? 2 : 1)), data.NegativePeaks[i]);
            }
        }

        [Fact]
        public void DspParameterDumpHoldsTheStructures()
        {
            Write(HiResDriver.DefaultParams);
            DumpStructure dump = driver.GetDspParameterDump();

            Assert.Equal(new[] { "CommonStructure", "GroupsArray", "ChannelsArray", "MapParamsArray", "StimFlagsStructure", "FilterCoefficientsArray", "MrfControlStructure", "PulseTableStructure", "MapRecordsArray", "EnvelopeDetectionFunctionStructure", "EnvelopeScalingFunctionStructure", "RFOptimizationStructure" },
                dump.SubStructures.Select(s => s.Name));
            // With the default program, field 1 of CommonStructure is 16 and MapRecordsArray holds
            // 32 records.
            Assert.Equal(16, dump.SubStructures[0].Fields[1].Value);
            Assert.Equal(32, dump.SubStructures[8].SubStructures.Count);
        }

        [Theory]
        [InlineData(16, false, 160, 64)]
        [InlineData(16, true, 128, 32)]
        [InlineData(2, false, 40, 18)] // 8 pauses padded with 10 delays to 216 bit times
        public void ThePulseTableFollowsTheGroups(int enabled, bool paired, int words, int pauses)
        {
            // Each table entry takes two words. The first holds flags, with 0x002 counted as a
            // pause and 0x080 as a delay. The second holds the electrode in bits 0-3 and the
            // amplitude index in bits 4-7. For example, 16 paired channels give 128 words, that is
            // 64 entries, 32 of them pauses, and stimFlags[4] must match that count.
            Write(Program(paired, Enumerable.Range(enabled, 16 - enabled).ToArray(), i => 200));
            short[] stimFlags = Words(GenericStructureType.StimFlags), table = Words(GenericStructureType.DacTable);

            Assert.Equal(words, stimFlags[1]);
            Assert.Equal(pauses, Enumerable.Range(0, words / 2).Count(e => (table[2 * e] & 0x002) != 0));
            Assert.Equal(pauses, stimFlags[4]);
            // every entry of an electrode (delays aside) takes the electrode's one amplitude index
            Assert.All(Enumerable.Range(0, words / 2).Where(e => (table[2 * e] & 0x080) == 0).GroupBy(e => table[2 * e + 1] & 0x00F),
                entries => Assert.Single(entries.Select(e => table[2 * e + 1] & 0x0F0).Distinct()));
        }

        [Theory]
        [InlineData(127, 1)]
        [InlineData(128, 3)]
        [InlineData(511, 7)]
        [InlineData(512, 15)]
        public void TheDacRangeHoldsTheLargestM(int m, int dacRange)
        {
            // common[2] follows the largest M while the other channels stay at 20: 127 gives 1,
            // 128 gives 3, 511 gives 7 and 512 gives 15.
            Write(Program(false, new int[0], i => i == 3 ? m : 20));

            Assert.Equal(dacRange, Words(GenericStructureType.Common)[2]);
        }

        [Theory]
        [InlineData(512, 4)]
        [InlineData(256, 2)]
        [InlineData(255, 1)]
        public void TheChannelRangeFollowsMAgainstTheDacMaximum(int m, int enabled)
        {
            // Channel 0 at M 1024 fixes the range at 15. Channel 1's word 5 then goes 4, 2, 1 as
            // its M goes 512, 256, 255, so that word is a range step and not only an enable flag.
            Write(Program(false, new int[0], i => i == 0 ? 1024 : i == 1 ? m : 600));

            Assert.Equal(15, Words(GenericStructureType.Common)[2]);
            Assert.Equal(enabled, Words(GenericStructureType.Channel, 1)[5]);
        }

        [Fact]
        public void GroupsNeitherSequentialNorPairedAreRefusedOnRead()
        {
            Write(Program(false, new int[0], i => 200));
            short[] image = driver.GetDriverSectionData();
            // The image holds 9 leading words, then channel records of 19 words with the group at
            // offset 11. Swapping the groups of channels 0 and 1 fits neither the sequential nor
            // the paired layout.
            image[9 + 11] = 1;      // channel 0 in group 1
            image[9 + 19 + 11] = 0; // channel 1 in group 0
            driver.SetDriverSectionData(image);

            Assert.Throws<DriverException>(() => driver.ReadParams());
        }

        [Fact]
        public void ADriverSectionWithoutACisSectionIsRefused()
        {
            driver = Online<HiResDriver>("HIRES", processor);

            // The exact type is compared, so a subclass of ApplicationException would fail.
            Assert.Equal(typeof(ApplicationException), Record.Exception(() => driver.SetDriverSectionData(new short[] { 0x0100, 0x4269, 0, 0x0007, -1 })).GetType());
        }
    }
}
