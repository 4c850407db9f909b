/*
 * Adds the Palio part of a program's common settings as plain auto-properties with no checks, so
 * any Int16 is accepted. Value fields start at 0 and ComPilotStreamMix starts at its enum's zero
 * value. The four settings objects are created on construction, so a fresh instance never has them
 * null. StrategyParams.Clone copies programs by binary serialization, so every type held here has
 * to be serializable too.
 */
using System;
using MelneTia.Components.AuditoryHardware.Palio;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// The Palio settings of a program on Pantera-like processors: Palio parameters, program icons, gains,
    /// clean-sound parameters, internal alarms, LED word, slot and audio set-up.
    /// </summary>
    public partial class StrategyCommon
    {
        public Int16 PalioVersion { get; set; }

        public Int16 PalioPairingID { get; set; }

        public Int16 PalioSyncFlags { get; set; }

        public Int16 PalioCommFlags { get; set; }

        public Int16 PalioConfig { get; set; }

        public Int16 ZoomControlSlot { get; set; }

        public Int16 DeviceID { get; set; }

        public PalioHiSide PalioHiSide { get; set; }

        /// <summary>
        /// The five icon indexes are separate properties rather than an array, so another icon
        /// would need another property.
        /// </summary>
        public Int16 ProgramIconIndex1 { get; set; }

        public Int16 ProgramIconIndex2 { get; set; }

        public Int16 ProgramIconIndex3 { get; set; }

        public Int16 ProgramIconIndex4 { get; set; }

        public Int16 ProgramIconIndex5 { get; set; }

        /// <summary>
        /// Created for each instance, but the setter still lets a caller replace it with null, so
        /// readers can rely on it only for a freshly built instance.
        /// </summary>
        public PalioGainParameters PalioGainParameters { get; set; } = new PalioGainParameters();

        public Int16 PalioCleanParamStaticBF { get; set; }

        public Int16 PalioCleanParamAdaptBF { get; set; }

        public Int16 PalioCleanParamNoise { get; set; }

        public Int16 PalioCleanParamWindNoise { get; set; }

        public Int16 PalioCleanParamReverb { get; set; }

        /// <summary>
        /// From here on, seven groups share one pattern of five values (option, tone frequency,
        /// tone duration, dB SNR and tone count) for the prefixes P, L, V, VMin, VMid, VUp and
        /// VDwn. The V group pairs a VOption with VMax-named fields.
        /// </summary>
        public Int16 POption { get; set; }

        public Int16 PToneFreq { get; set; }

        public Int16 PToneDuration { get; set; }

        public Int16 PDbSnr { get; set; }

        public Int16 PToneNum { get; set; }

        public Int16 LOption { get; set; }

        public Int16 LToneFreq { get; set; }

        public Int16 LToneDuration { get; set; }

        public Int16 LDbSnr { get; set; }

        public Int16 LToneNum { get; set; }

        public Int16 VOption { get; set; }

        public Int16 VMaxToneFreq { get; set; }

        public Int16 VMaxToneDuration { get; set; }

        public Int16 VMaxDbSnr { get; set; }

        public Int16 VMaxToneNum { get; set; }

        public Int16 VMinOption { get; set; }

        public Int16 VMinToneFreq { get; set; }

        public Int16 VMinToneDuration { get; set; }

        public Int16 VMinDbSnr { get; set; }

        public Int16 VminToneNum { get; set; }

        public Int16 VMidOption { get; set; }

        public Int16 VMidToneFreq { get; set; }

        public Int16 VMidToneDuration { get; set; }

        public Int16 VMidDbSnr { get; set; }

        public Int16 VmidToneNum { get; set; }

        public Int16 VUpOption { get; set; }

        public Int16 VUpToneFreq { get; set; }

        public Int16 VUpToneDuration { get; set; }

        public Int16 VUpDbSnr { get; set; }

        public Int16 VupToneNum { get; set; }

        public Int16 VDwnOption { get; set; }

        public Int16 VDwnToneFreq { get; set; }

        public Int16 VDwnToneDuration { get; set; }

        public Int16 VDwnDbSnr { get; set; }

        public Int16 VdwnToneNum { get; set; }

        /// <summary>The LED enable bits (0 unlocked, 1 unassociated implant, 2 low battery, 3 sleep, 4 system error, 5 AGC).</summary>
        public Int16 BattBuzzer { get; set; }

        /// <summary>
        /// These three objects are created per instance, like the gain parameters, so two programs
        /// share one only if a caller assigns the same object to both.
        /// </summary>
        public SlotDeviceSettings SlotDeviceSettings { get; set; } = new SlotDeviceSettings();

        public AudioConfig AudioConfig { get; set; } = new AudioConfig();

        public PalioAudio PalioAudio { get; set; } = new PalioAudio();

        public AudioStreamMixSelType ComPilotStreamMix { get; set; }
    }
}
