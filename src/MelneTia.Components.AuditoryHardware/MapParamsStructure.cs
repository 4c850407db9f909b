using System;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// The mapping values of one channel (MCL, threshold, ULCL, raw clip level, gain, IDR); its <see cref="Data"/>
    /// words are what the DSP's MapParams structure of the channel holds, in the constructor's order.
    /// </summary>
    public class MapParamsStructure
    {
        private const int MclOffset = 0;
        private const int ThresholdOffset = 1;
        private const int UlclOffset = 2;
        private const int UlclRawOffset = 3;
        private const int GainOffset = 4;
        private const int IdrOffset = 5;
        public const int SizeInWords = 6;

        public MapParamsStructure(int mcl, int threshold, int ulcl, int ulclRaw, int gain, int idr)
        {
            Mcl = mcl;
            Threshold = threshold;
            Ulcl = ulcl;
            UlclRaw = ulclRaw;
            Gain = gain;
            Idr = idr;
        }

        public int Mcl { get; set; }

        public int Threshold { get; set; }

        public int Ulcl { get; set; }

        /// <summary>Clipping level as the program gives it (DAC units).</summary>
        public int UlclRaw { get; set; }

        public int Gain { get; set; }

        public int Idr { get; set; }

        /// <summary>The six words; setting takes each value as an unsigned word.</summary>
        public short[] Data
        {
            get
            {
                var words = new short[SizeInWords];
                words[MclOffset] = unchecked((short)Mcl);
                words[ThresholdOffset] = unchecked((short)Threshold);
                words[UlclOffset] = unchecked((short)Ulcl);
                words[UlclRawOffset] = unchecked((short)UlclRaw);
                words[GainOffset] = unchecked((short)Gain);
                words[IdrOffset] = unchecked((short)Idr);
                return words;
            }

            set
            {
                if (value == null || value.Length != SizeInWords)
                {
                    throw new ArgumentException("MapParams data must hold " + SizeInWords + " words.", "value");
                }
                Mcl = (ushort)value[MclOffset];
                Threshold = (ushort)value[ThresholdOffset];
                Ulcl = (ushort)value[UlclOffset];
                UlclRaw = (ushort)value[UlclRawOffset];
                Gain = (ushort)value[GainOffset];
                Idr = (ushort)value[IdrOffset];
            }
        }
    }
}
