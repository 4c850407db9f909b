using System;

namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>A gain-control envelope gain in dB, one Palio gain parameter.</summary>
    [Serializable]
    public struct GcEkGainDb
    {
        private readonly short value;

        private GcEkGainDb(int value)
        {
            this.value = checked((short)value);
        }

        public static explicit operator GcEkGainDb(int value)
        {
            return new GcEkGainDb(value);
        }

        public static explicit operator int(GcEkGainDb gain)
        {
            return gain.value;
        }
    }

    /// <summary>The soft envelope knee level in dB, one Palio gain parameter.</summary>
    [Serializable]
    public struct EkSoftLevelDb
    {
        private readonly short value;

        private EkSoftLevelDb(int value)
        {
            this.value = checked((short)value);
        }

        public static explicit operator EkSoftLevelDb(int value)
        {
            return new EkSoftLevelDb(value);
        }

        public static explicit operator int(EkSoftLevelDb level)
        {
            return level.value;
        }
    }

    /// <summary>The mid envelope knee level in dB, one Palio gain parameter.</summary>
    [Serializable]
    public struct EkMidLevelDb
    {
        private readonly short value;

        private EkMidLevelDb(int value)
        {
            this.value = checked((short)value);
        }

        public static explicit operator EkMidLevelDb(int value)
        {
            return new EkMidLevelDb(value);
        }

        public static explicit operator int(EkMidLevelDb level)
        {
            return level.value;
        }
    }

    /// <summary>The last frequency band a program uses, one Palio gain parameter.</summary>
    [Serializable]
    public struct EndBand
    {
        private readonly short value;

        private EndBand(int value)
        {
            this.value = checked((short)value);
        }

        public static explicit operator EndBand(int value)
        {
            return new EndBand(value);
        }

        public static explicit operator int(EndBand band)
        {
            return band.value;
        }
    }

    /// <summary>A microphone input gain setting, one Palio gain parameter.</summary>
    [Serializable]
    public struct InputGain
    {
        private readonly short value;

        private InputGain(int value)
        {
            this.value = checked((short)value);
        }

        public static explicit operator InputGain(int value)
        {
            return new InputGain(value);
        }

        public static explicit operator int(InputGain gain)
        {
            return gain.value;
        }
    }

    /// <summary>
    /// A maximum power output (MPO) level in dB: a signed 16-bit value that the Palio gain parameters carry as
    /// two bytes, low byte first.
    /// </summary>
    [Serializable]
    public struct MpoLevelDb
    {
        private readonly short value;

        internal MpoLevelDb(short value)
        {
            this.value = value;
        }

        internal short Value
        {
            get { return value; }
        }

        public static explicit operator MpoLevelDb(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }
            if (bytes.Length != 2)
            {
                throw new ArgumentException("An MPO level is two bytes.", "bytes");
            }
            return new MpoLevelDb((short)(bytes[0] | (bytes[1] << 8)));
        }

        public static explicit operator byte[](MpoLevelDb level)
        {
            return new byte[] { (byte)(level.value & 0xFF), (byte)((level.value >> 8) & 0xFF) };
        }
    }
}
