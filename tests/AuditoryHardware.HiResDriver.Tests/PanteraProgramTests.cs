using System.Linq;
using MelneTia.Components.AuditoryHardware.NP;
using MelneTia.Components.AuditoryHardware.Palio;
using MelneTia.Components.AuditoryHardware.Stubs;
using Xunit;

namespace MelneTia.Components.AuditoryHardware.HiRes.Tests
{
    /// <summary>HiRes programs with Palio settings written to stand-in Pantera-like processors and read back.</summary>
    public class PanteraProgramTests : StandInRig
    {
        private static CIIStrategyParams PalioProgram()
        {
            CIIStrategyParams program = HiResDriver.DefaultParams;
            StrategyCommon c = program.Common;
            c.PalioVersion = 3;
            c.PalioPairingID = 0x1234;
            c.PalioSyncFlags = 5;
            c.PalioCommFlags = 6;
            c.PalioConfig = 7;
            c.ZoomControlSlot = 2;
            c.DeviceID = 42;
            c.ProgramIconIndex1 = 11;
            c.ProgramIconIndex5 = 15;
            c.PalioCleanParamReverb = 3;
            c.PToneFreq = 1000;
            c.PToneNum = 3;
            c.VUpToneFreq = 500;
            c.BattBuzzer = 0x25; // LEDs: unlocked, low battery, AGC in compression
            c.AudioConfig.DataWord2 = 0x0a0b;
            c.PalioAudio.AcousticVolMax = 20;
            for (int p = 0; p < 15; p++)
            {
                HiProgramGain gains = c.PalioGainParameters.HiProgramGains[p];
                gains.InputGain2 = (InputGain)(p + 1);
                for (int b = 0; b < 5; b++)
                {
                    gains.FrequencyBandGains[b].GcEkSoft = (GcEkGainDb)(p * 10 + b);
                    gains.FrequencyBandGains[b].EkMid = (EkMidLevelDb)(-b);
                    // MPO is two bytes per band: 100 + b, then 0.
                    gains.FrequencyBandGains[b].Mpo = (MpoLevelDb)new byte[] { (byte)(100 + b), 0 };
                }
            }
            return program;
        }

        private static FrequencyBandGains Band(StrategyParams program, int p, int b)
        {
            return program.Common.PalioGainParameters.HiProgramGains[p].FrequencyBandGains[b];
        }

        // Writes the program as the host does, keeps the driver section and gives it back before reading.
        private StrategyParams WriteAndRead(StandInProcessor processor, System.Action beforeRead)
        {
            // Each call creates a new driver, brought online on the given processor.
            var driver = Online<HiResDriver>("HIRES", processor);
            driver.SetParams(PalioProgram(), GenericStructureDriver.WriteMode.CreateNewFile);
            short[] section = driver.GetDriverSectionData();
            // The hook runs after the section is saved and before it is restored, so its changes
            // to the processor are what ReadParams meets.
            beforeRead();
            driver.SetDriverSectionData(section);
            return driver.ReadParams();
        }

        [Fact]
        public void PalioProgramIsWrittenToNaidaWithItsFrameDescriptorAndReadBack()
        {
            var processor = new StandInProcessor(ProcessorType.Naida);
            StrategyParams read = WriteAndRead(processor, () => { });

            short[] table = processor.Structure(GenericStructureType.DacTable, 0);
            int pauses = 0;
            // Walks the two-word entries up to and including the one whose second word carries
            // 0x100, counting the first words flagged 0x002.
            for (int i = 0; i == 0 || (table[i - 1] & 0x100) == 0; i += 2)
            {
                pauses += (table[i] & 0x002) != 0 ? 1 : 0;
            }
            short[] frame = processor.Structure(GenericStructureType.FrameDescrParams, 0);
            Assert.Equal(pauses, frame[5]);
            // frame[5] must equal the pause count, and frame[3] must be 16.
            Assert.Equal(16, frame[3]);
            // each frame less 192 bits of overhead, in NOP words and gap bits; update interval 12, calibration frame[0]
            Assert.Equal(pauses * 12 - 192, frame[1] * 12 + frame[2]);
            // The same relation holds with the calibration value frame[0] in place of the update
            // interval of 12.
            Assert.Equal(pauses * frame[0] - 192, frame[7] * 12 + frame[8]);
            Assert.Equal(512 - frame[0], processor.Structure(GenericStructureType.StimFlags, 0)[6]);
            // PalioGainParams structure 3 holds program 3. Its band gains start at word 7, so band
            // 4 reads 34.
            Assert.Equal(3 * 10 + 4, processor.Structure(GenericStructureType.PalioGainParams, 3)[7 + 4]);

            StrategyCommon c = read.Common;
            CIIStrategyParams expected = PalioProgram();
            Assert.Equal(new object[] { 3, 0x1234, 5, 6, 7, 2, 42, 11, 15, 3, 1000, 3, 500, 0x0a0b, 20 }.Select(o => (short)(int)o),
                new[] { c.PalioVersion, c.PalioPairingID, c.PalioSyncFlags, c.PalioCommFlags, c.PalioConfig, c.ZoomControlSlot, c.DeviceID,
                    c.ProgramIconIndex1, c.ProgramIconIndex5, c.PalioCleanParamReverb, c.PToneFreq, c.PToneNum, c.VUpToneFreq,
                    c.AudioConfig.DataWord2, c.PalioAudio.AcousticVolMax });
            for (int p = 0; p < 15; p++)
            {
                Assert.Equal(p + 1, (int)c.PalioGainParameters.HiProgramGains[p].InputGain2);
                for (int b = 0; b < 5; b++)
                {
                    Assert.Equal((int)Band(expected, p, b).GcEkSoft, (int)Band(read, p, b).GcEkSoft);
                    Assert.Equal(-b, (int)Band(read, p, b).EkMid);
                    Assert.Equal((byte[])Band(expected, p, b).Mpo, (byte[])Band(read, p, b).Mpo);
                }
            }

            // 0x25 sets bits 0, 2 and 5, which read back as the first, third and sixth LED
            // features in the order listed below.
            Assert.Equal(0x25, c.BattBuzzer);
            var leds = (NaidaBaseProcessorFeatures)read.ProcessorFeaturesSet.Get(ProcessorType.Naida);
            Assert.Equal(
                new[] { ProcessorFeature.Enabled, ProcessorFeature.Disabled, ProcessorFeature.Enabled, ProcessorFeature.Disabled, ProcessorFeature.Disabled, ProcessorFeature.Enabled },
                new[] { leds.UnlockedLED, leds.UnassociatedImplantLED, leds.LowBatteryLED, leds.SleepModeLED, leds.SystemErrorLED, leds.AgcInCompressionLED });
        }

        [Fact]
        public void GainCodeStoresOfAnOlderBaseAssemblyAreShuffledWhenProgramFourHasCommandVersionZero()
        {
            var processor = new StandInProcessor(ProcessorType.Naida);
            // After the section is saved, program four's gain structure is written with zero words
            // after its index, the state the test name calls command version zero.
            StrategyParams read = WriteAndRead(processor, () => processor.Execute(
                DspOpCode.SET_GENERIC_STRUCTURE, new short[] { (short)GenericStructureType.PalioGainParams, 4, 0, 0 }));

            // Read program p gets what was written for program storedAt[p]; for example, program 2
            // reads 41, which was written for program 4.
            int[] storedAt = { 0, 1, 4, 5, 6, 2, 3, 7, 8, 9, 10, 11, 12, 13, 14 };
            for (int p = 0; p < 15; p++)
            {
                Assert.Equal(storedAt[p] * 10 + 1, (int)Band(read, p, 1).GcEkSoft);
            }
        }

        [Fact]
        public void WolverineStoresCompensatedMpoAndReadsBackTheFittedLevel()
        {
            var processor = new StandInProcessor(ProcessorType.Wolverine);
            StrategyParams read = WriteAndRead(processor, () => { });

            // Structure 9, words 22-31, holds compensated MPO pairs. Fitted values 100-104 are
            // stored as 102, 103, 105, 107 and 110, adding 2, 2, 3, 3 and 6 by band, while
            // ReadParams returns the fitted values.
            Assert.Equal(new short[] { 102, 0, 103, 0, 105, 0, 107, 0, 110, 0 }, processor.Structure(GenericStructureType.PalioGainParams, 9).Skip(22).Take(10));
            for (int b = 0; b < 5; b++)
            {
                var fitted = (MpoLevelDb)new byte[] { (byte)(100 + b), 0 };
                Assert.Equal((byte[])fitted, (byte[])Band(read, 9, b).Mpo);
                var low = (MpoLevelDb)new byte[] { 0xF6, 0xFF }; // -10 dB
                // Applying and then removing compensation must give back the same bytes for each
                // band.
                Assert.Equal((byte[])low, (byte[])MpoCompensation.RemoveCompensation(
                    MpoCompensation.ApplyCompensation(low, ProcessorType.Wolverine, b), ProcessorType.Wolverine, b));
            }
        }
    }
}
