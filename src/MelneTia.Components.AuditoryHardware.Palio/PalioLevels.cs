using System;

namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>A gain-control envelope gain in dB, one Palio gain parameter.</summary>
    public enum GcEkGainDb : short
    {
    }

    /// <summary>The soft envelope knee level in dB, one Palio gain parameter.</summary>
    public enum EkSoftLevelDb : short
    {
    }

    /// <summary>The mid envelope knee level in dB, one Palio gain parameter.</summary>
    public enum EkMidLevelDb : short
    {
    }

    /// <summary>The last frequency band a program uses, one Palio gain parameter.</summary>
    public enum EndBand : short
    {
    }

    /// <summary>A microphone input gain setting, one Palio gain parameter.</summary>
    public enum InputGain : short
    {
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
