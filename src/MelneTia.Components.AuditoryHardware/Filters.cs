using System;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// One filter design: a <see cref="FilterSet"/> for each number of enabled channels, 1 to 32.
    /// </summary>
    /// <remarks>
    /// <see cref="ToArray"/> gives, and the array constructor takes, the plain form stored in the filter resources:
    /// <c>array[n - 1][c]</c> is channel c (0-based) of the set for n channels, 17 ints: the 15 coefficients,
    /// then the low and the high corner frequency (Hz).
    /// </remarks>
    public sealed class FilterSetList
    {
        private const int MaxChannels = 32;
        private const int CoefficientCount = 15;

        private readonly FilterSet[] filterSets;

        public FilterSetList()
        {
            filterSets = new FilterSet[MaxChannels];
        }

        public FilterSetList(int[][][] coefficientsAndCorners)
        {
            filterSets = new FilterSet[coefficientsAndCorners.Length];
            for (int set = 0; set < filterSets.Length; set++)
            {
                int[][] channels = coefficientsAndCorners[set];
                filterSets[set] = new FilterSet(channels.Length);
                for (int channel = 0; channel < channels.Length; channel++)
                {
                    int[] row = channels[channel];
                    if (row.Length != CoefficientCount + 2)
                    {
                        throw new ArgumentException("Invalid filter entry length: " + row.Length, "coefficientsAndCorners");
                    }

                    var coefficients = new int[CoefficientCount];
                    Array.Copy(row, coefficients, CoefficientCount);
                    filterSets[set].SetFilterChannel(channel + 1,
                        new FilterChannel(channel + 1, row[CoefficientCount], row[CoefficientCount + 1], coefficients));
                }
            }
        }

        /// <summary>The set for <paramref name="numberOfChannels"/> enabled channels (1-based).</summary>
        public FilterSet GetFilterSet(int numberOfChannels)
        {
            return filterSets[numberOfChannels - 1];
        }

        public void SetFilterSet(int numberOfChannels, FilterSet filterSet)
        {
            filterSets[numberOfChannels - 1] = filterSet;
        }

        /// <summary>The plain form described on the class; the array constructor's inverse.</summary>
        public int[][][] ToArray()
        {
            var result = new int[filterSets.Length][][];
            for (int set = 0; set < filterSets.Length; set++)
            {
                result[set] = new int[filterSets[set].NumberOfChannels][];
                for (int channel = 0; channel < result[set].Length; channel++)
                {
                    FilterChannel filterChannel = filterSets[set].FilterChannel(channel);
                    int[] row = new int[CoefficientCount + 2];
                    for (int j = 0; j < CoefficientCount; j++)
                    {
                        row[j] = filterChannel.Coefficient(j);
                    }

                    row[CoefficientCount] = filterChannel.LowFrequencyCorner;
                    row[CoefficientCount + 1] = filterChannel.HighFrequencyCorner;
                    result[set][channel] = row;
                }
            }

            return result;
        }
    }

    /// <summary>The band-pass filters of one filter design for a given number of channels.</summary>
    public sealed class FilterSet
    {
        private readonly FilterChannel[] channels;

        public FilterSet(int numberOfChannels)
        {
            channels = new FilterChannel[numberOfChannels];
        }

        public int NumberOfChannels
        {
            get { return channels.Length; }
        }

        /// <summary>The filter of channel <paramref name="index"/> (0-based).</summary>
        public FilterChannel FilterChannel(int index)
        {
            return channels[index];
        }

        /// <summary>Sets the filter of <paramref name="channel"/> (1-based).</summary>
        public void SetFilterChannel(int channel, FilterChannel filterChannel)
        {
            channels[channel - 1] = filterChannel;
        }
    }

    /// <summary>
    /// One channel's band-pass filter: 15 fixed-point coefficients (three second-order sections) and its corners in Hz.
    /// </summary>
    public sealed class FilterChannel
    {
        private readonly int[] coefficients;

        public FilterChannel(int channel, int lowFrequencyCorner, int highFrequencyCorner, int[] coefficients)
        {
            if (coefficients.Length != 15)
            {
                throw new ArgumentException("A filter channel has 15 coefficients.", "coefficients");
            }

            Channel = channel;
            LowFrequencyCorner = lowFrequencyCorner;
            HighFrequencyCorner = highFrequencyCorner;
            this.coefficients = (int[])coefficients.Clone();
        }

        /// <summary>Channel number (1-based) within its set.</summary>
        public int Channel { get; private set; }

        public int LowFrequencyCorner { get; private set; }

        public int HighFrequencyCorner { get; private set; }

        public int Coefficient(int index)
        {
            return coefficients[index];
        }
    }

    /// <summary>Corner frequencies (Hz) of one channel's filter as shown to the host; disabled channels have none.</summary>
    public sealed class FilterInfo
    {
        public static readonly FilterInfo Disabled = new FilterInfo(0, 0, false);

        public FilterInfo(int lowFrequencyCorner, int highFrequencyCorner, bool enabled)
        {
            LowFrequencyCorner = lowFrequencyCorner;
            HighFrequencyCorner = highFrequencyCorner;
            Enabled = enabled;
        }

        public int LowFrequencyCorner { get; private set; }

        public int HighFrequencyCorner { get; private set; }

        public bool Enabled { get; private set; }
    }
}
