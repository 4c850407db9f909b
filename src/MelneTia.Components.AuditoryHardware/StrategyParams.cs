/*
 * Serves as the base of every strategy's program. The constructor builds fresh common settings and
 * one new channel object per channel, and it keeps the filter, ICS and stimulation objects that
 * the derived strategy passes in. The channel array keeps its length for the object's life, while
 * Common can be replaced whole. Clone gives an independent copy of the whole object graph, of the
 * derived runtime type.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// A fitting program: common settings, one <see cref="StrategyChannel"/> per channel, filters, ICS configuration
    /// and stimulation; each strategy derives its own.
    /// </summary>
    [Serializable]
    public abstract partial class StrategyParams
    {
        protected StrategyParams(
            int numberOfChannels,
            StrategyFilters filters,
            StrategyIcsConfig icsConfig,
            StrategyStimulation stimulation)
        {
            Common = new StrategyCommon();
            // A count of 0 gives an empty array, so NumberOfEnabledChannels is 0; a negative count
            // throws OverflowException.
            Channels = new StrategyChannel[numberOfChannels];
            for (int i = 0; i < numberOfChannels; i++)
            {
                Channels[i] = new StrategyChannel();
            }

            // Stored as passed, with no null checks, so the caller and this program share these
            // objects until Clone separates them.
            Filters = filters;
            IcsConfig = icsConfig;
            Stimulation = stimulation;
        }

        public StrategyCommon Common { get; set; }

        public StrategyChannel[] Channels { get; private set; }

        public StrategyFilters Filters { get; private set; }

        public StrategyIcsConfig IcsConfig { get; private set; }

        public StrategyStimulation Stimulation { get; private set; }

        public int NumberOfChannels
        {
            get { return Channels.Length; }
        }

        public int NumberOfEnabledChannels
        {
            get
            {
                int count = 0;
                for (int i = 0; i < Channels.Length; i++)
                {
                    if (Channels[i].Enabled)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// channelNumber is a zero-based index: with 12 channels, 0 to 11 work and 12 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public StrategyChannel Channel(int channelNumber)
        {
            return Channels[channelNumber];
        }

        /// <summary>
        /// Gives a deep copy of the program (by binary serialization), of the same type.
        /// </summary>
        public StrategyParams Clone()
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, this);
                // The stream must be rewound here, or Deserialize would start reading at the end
                // of the data just written.
                stream.Position = 0;
                return (StrategyParams)formatter.Deserialize(stream);
            }
        }
    }
}
