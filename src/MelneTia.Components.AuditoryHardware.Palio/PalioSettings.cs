using System;

namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>The device settings word of the Palio slot parameters.</summary>
    [Serializable]
    public class SlotDeviceSettings
    {
        public short DataWord { get; set; }
    }

    /// <summary>The two audio configuration words of the Palio slot parameters.</summary>
    [Serializable]
    public class AudioConfig
    {
        public short DataWord1 { get; set; }

        public short DataWord2 { get; set; }
    }

    /// <summary>The Palio audio classifier and beam-former settings.</summary>
    [Serializable]
    public class PalioAudio
    {
        public short CountEnterBF { get; set; }

        public short CountExitBF { get; set; }

        public short NfeThreshold { get; set; }

        public short SpNEnterThreshold { get; set; }

        public short SpNExitThreshold { get; set; }

        public short CountDebounceSpn { get; set; }

        public short CheckClasPropPeriod { get; set; }

        public short Flags { get; set; }

        public short AcousticVolMin { get; set; }

        public short AcousticVolMax { get; set; }
    }

    /// <summary>The ComPilot stream mix select code of the Palio parameters (before mini-v2.2).</summary>
    public enum AudioStreamMixSelType : short
    {
    }
}
