/*
 * Measures EFI through an EfiDriver running on a StandInProcessor that holds a synthetic
 * transimpedance matrix. The tests check the measured values, the RF level, shorts, fallback
 * paths, failure reasons, conditioning stimulation and monitor lock. Driver loads the matrix
 * before bringing the driver up through the rig's Online, so options set in a processor's
 * initializer are in place from the start. EfiDriver.ForceEfiFailure and its reason are static,
 * shared by every driver and test.
 */
using System;
using System.Threading;
using MelneTia.Components.AuditoryHardware.Advanced;
using MelneTia.Components.AuditoryHardware.Stubs;
using Xunit;

namespace MelneTia.Components.AuditoryHardware.HiRes.Tests
{
    public class EfiMeasurementTests : StandInRig
    {
        // One EFI count is about 249 ohms at the stand-in's 12 V tank reading.
        private const int Resolution = 250;

        // Electrodes of 5000 to 9500 ohms, coupling falling off with distance, electrodes 5 and 6 shorted.
        private static int[,] Implant()
        {
            var ohms = new int[16, 16];
            for (int e = 0; e < 16; e++)
            {
                for (int k = 0; k < 16; k++)
                {
                    // The diagonal runs from 5000 to 9500 ohms in 300 ohm steps. Coupling drops 60
                    // ohms per electrode of distance, from 1140 next door to 300 at distance 15,
                    // so the floor at 0 is never reached.
                    ohms[e, k] = e == k ? 5000 + 300 * e : Math.Max(1200 - 60 * Math.Abs(e - k), 0);
                }
            }
            // 6400 is below the own impedances of electrode 5 (6500) and electrode 6 (6800), so
            // the pair is expected to read as a short rather than as displaced data.
            ohms[5, 6] = ohms[6, 5] = 6400;
            return ohms;
        }

        private EfiDriver Driver(StandInProcessor processor)
        {
            processor.Transimpedance = Implant();
            return Online<EfiDriver>("C2EFI", processor);
        }

        private static void AssertMatrix(EfiData efi)
        {
            int[,] ohms = Implant();
            for (int e = 0; e < 16; e++)
            {
                for (int k = 0; k < 16; k++)
                {
                    // Each entry may differ from the implant by up to one Resolution either way,
                    // bounds included.
                    Assert.InRange(efi[e, k], ohms[e, k] - Resolution, ohms[e, k] + Resolution);
                }
            }
        }

        [Theory]
        [InlineData(ProcessorType.Milan, false, true)]
        [InlineData(ProcessorType.Milan, true, true)]
        [InlineData(ProcessorType.Naida, false, false)]
        public void MeasureEfiGivesTheImplantsMatrixAndFindsTheShort(ProcessorType type, bool blockReadFails, bool readsBlock)
        {
            // Three bad telemetry reads must still end in success. A Milan is expected to send
            // READ_IMP_PARAMS whether or not that block read fails; a Naida never sends it.
            var processor = new StandInProcessor(type) { BlockReadFails = blockReadFails, BadTelemetryReads = 3 };

            var efi = (CIIEfiData)Driver(processor).MeasureEfi();

            AssertMatrix(efi);
            Assert.Equal(15, efi.RFLevel);
            Assert.Equal(ShortsStatus.Valid, efi.GetShorts(5).Status);
            Assert.Equal(1, efi.GetShorts(5).Count);
            Assert.Equal(6, efi.GetShorts(5)[0]);
            // Electrode 0 has only the falling coupling, so it has no partner.
            Assert.Equal(0, efi.GetShorts(0).Count);
            Assert.Equal(readsBlock, processor.Commands.Contains(DspOpCode.READ_IMP_PARAMS));
            Assert.Equal((short)0xf7, processor.Commands[processor.Commands.Count - 1]);
        }

        [Theory]
        [InlineData(8, 4)]
        [InlineData(-1, -1)]
        public void BadBackTelemetryIsRetriedAtTheRfLevelThePoemSearchFinds(int backTelMaxRf, int expectedRfLevel)
        {
            // Back telemetry is good only up to RF 8 and lock holds from RF 4, so the retry is
            // expected to settle at 4. With -1 no level gives data, and NoEfiDataAvailable is
            // thrown.
            var processor = new StandInProcessor(ProcessorType.Milan) { BackTelMaxRf = backTelMaxRf, LowestLockRfLevel = 4 };
            EfiDriver driver = Driver(processor);

            if (expectedRfLevel < 0)
            {
                Assert.Equal(ReadEfiFailureReason.NoEfiDataAvailable, Assert.Throws<ReadEfiException>(() => driver.MeasureEfi()).FailureReason);
                return;
            }
            EfiData efi = driver.MeasureEfi();
            AssertMatrix(efi);
            Assert.Equal(expectedRfLevel, efi.RFLevel);
        }

        [Theory]
        [InlineData(true, -1, -1, ReadEfiFailureReason.LossOfLockBeforeActivation)]
        [InlineData(false, 0xf6, -1, ReadEfiFailureReason.LossOfLockAfterActivation)]
        [InlineData(false, -1, 0xf4, ReadEfiFailureReason.ImpedancesNotMeasured)]
        public void MeasurementFailuresReachTheCallerWithTheirReason(bool lockLost, short loseLockAt, short failCommand, ReadEfiFailureReason reason)
        {
            // Each case breaks one step: lock missing from the start, lock lost at command 0xf6,
            // or command 0xf4 answering BackTelImpedancesNotMeasured.
            var processor = new StandInProcessor(ProcessorType.Milan)
            {
                LockLost = lockLost,
                LoseLockAtCommand = loseLockAt,
                FailCommand = failCommand,
                FailResult = DspProgramReturnCode.BackTelImpedancesNotMeasured
            };
            EfiDriver driver = Driver(processor);

            Assert.Equal(reason, Assert.Throws<ReadEfiException>(() => driver.MeasureEfi()).FailureReason);
        }

        [Fact]
        public void ForceEfiFailureFailsOneMeasurement()
        {
            EfiDriver driver = Driver(new StandInProcessor(ProcessorType.Milan));
            // The forced failure is taken once and clears the flag. The finally block puts the
            // reason back to NoEfiDataAvailable, so static state does not carry into later tests.
            EfiDriver.ForceEfiFailureReason = ReadEfiFailureReason.ImpedancesNotMeasured;
            EfiDriver.ForceEfiFailure = true;
            try
            {
                Assert.Equal(ReadEfiFailureReason.ImpedancesNotMeasured, Assert.Throws<ReadEfiException>(() => driver.MeasureEfi()).FailureReason);
                Assert.False(EfiDriver.ForceEfiFailure);
            }
            finally
            {
                EfiDriver.ForceEfiFailureReason = ReadEfiFailureReason.NoEfiDataAvailable;
            }
        }

        [Fact]
        public void AnAliasedImplantsDataIsCorrectedBySeriesResistance()
        {
            var series = new int[16];
            for (int e = 0; e < 16; e++)
            {
                series[e] = 2000 + 100 * e;
            }

            AssertMatrix(Driver(new StandInProcessor(ProcessorType.Milan) { AliasSeriesResistance = series }).MeasureEfi());
        }

        [Theory]
        [InlineData(ProcessorType.Milan)]
        [InlineData(ProcessorType.Naida)]
        public void ConditioningStimulatesMonitorsAndStops(ProcessorType type)
        {
            var processor = new StandInProcessor(type);
            EfiDriver driver = Driver(processor);

            driver.ConditioningStimOn();
            Assert.True(processor.Stimulating);
            Assert.Equal((short)StimType.ImpedDemod, processor.Structure(GenericStructureType.BackTelParams, 0)[BackTelParameters.StimType]);
            Assert.Equal(0x124, processor.Structure(GenericStructureType.DacTable, 0)[0]);
            // With the event unset and lock held, the monitor runs its 300 ms and returns without
            // throwing.
            driver.ConditioningMonitorForLostLock(new ManualResetEvent(false), TimeSpan.FromMilliseconds(300));
            driver.ConditioningStimOff();
            Assert.False(processor.Stimulating);
        }

        [Fact]
        public void ConditioningMonitorStopsOnCancel()
        {
            EfiDriver driver = Driver(new StandInProcessor(ProcessorType.Milan));

            // An event that is already set cancels at once, well inside the 10 second limit.
            Assert.Throws<HardwareOperationCanceledException>(() => driver.ConditioningMonitorForLostLock(new ManualResetEvent(true), TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void ConditioningMonitorReportsLostLock()
        {
            var processor = new StandInProcessor(ProcessorType.Milan);
            EfiDriver driver = Driver(processor);
            // This is set only after Online, so the lock loss comes during monitoring, which
            // reports it as LossOfLockAfterActivation.
            processor.LoseLockAfterCommands = 1;

            var error = Assert.Throws<ReadEfiException>(() => driver.ConditioningMonitorForLostLock(new ManualResetEvent(false), TimeSpan.FromSeconds(10)));
            Assert.Equal(ReadEfiFailureReason.LossOfLockAfterActivation, error.FailureReason);
        }

        [Fact]
        public void MonitorLockSetsTheRfLevelAndPowerMode()
        {
            var processor = new StandInProcessor(ProcessorType.Milan);
            EfiDriver driver = Driver(processor);
            // These values are set first so the test can see that enabling monitor lock replaces
            // them with RF 15, the default RF option and medium power.
            driver.SetRF(3);
            driver.SetPowerMode(RFOptType.Off, PowerModeType.Low);

            driver.MonitorLockEnabled = true;

            Assert.True(driver.IsMonitorLockActive());
            Assert.Equal(15, processor.RfLevel);
            Assert.Equal(new short[] { (short)RFOptType.DefaultRFOpt, (short)PowerModeType.Medium }, processor.PowerMode);
        }
    }
}
