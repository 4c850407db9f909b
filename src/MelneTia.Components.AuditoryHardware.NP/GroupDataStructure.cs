using System;

namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// Stimulation groups of a HiRes program: sequential gives each enabled channel its own group; paired
    /// spreads the enabled channels over half as many groups (enabled channel k in group k mod groups).
    /// </summary>
    public class GroupDataStructure
    {
        private const int NumberOfChannels = 16;
        private const Int16 Unassigned = 15;

        private readonly bool[] enabled = new bool[NumberOfChannels];
        private readonly Int16[] pulseWidth = new Int16[NumberOfChannels];
        private readonly Int16[] ipi = new Int16[NumberOfChannels];

        public GroupDataStructure(StrategyParams parameters, bool paired)
        {
            for (int i = 0; i < NumberOfChannels; i++)
            {
                enabled[i] = parameters.Channel(i).Enabled;
                pulseWidth[i] = parameters.Channel(i).PulseWidth;
                ipi[i] = parameters.Channel(i).InterPulseInterval;
            }

            Calculate(paired);
        }

        /// <summary>
        /// Groups 16 channels given by whether each is enabled, its pulse width and its inter-pulse interval.
        /// </summary>
        public GroupDataStructure(bool paired, bool[] enabled, Int16[] pulseWidth, Int16[] ipi)
        {
            Array.Copy(enabled, this.enabled, NumberOfChannels);
            Array.Copy(pulseWidth, this.pulseWidth, NumberOfChannels);
            Array.Copy(ipi, this.ipi, NumberOfChannels);

            Calculate(paired);
        }

        public Int16 NumGroups { get; private set; }

        /// <summary>Group of each channel; 15 for a disabled channel.</summary>
        public Int16[] Groups { get; private set; }

        /// <summary>Filter index of each channel (its place among the enabled channels); 15 for a disabled channel.</summary>
        public Int16[] FilterIndices { get; private set; }

        /// <summary>Pulse width of a group: that of its first channel, 0 for an empty group.</summary>
        public Int16 GroupPulseWidth(int group)
        {
            int channel = FirstChannelInGroup(group);
            return (channel < 0) ? (Int16)0 : pulseWidth[channel];
        }

        /// <summary>Inter-pulse interval of a group: that of its first channel, 0 for an empty group.</summary>
        public Int16 GroupIpi(int group)
        {
            int channel = FirstChannelInGroup(group);
            return (channel < 0) ? (Int16)0 : ipi[channel];
        }

        private int FirstChannelInGroup(int group)
        {
            for (int i = 0; i < NumberOfChannels; i++)
            {
                if (enabled[i] && (Groups[i] == group))
                {
                    return i;
                }
            }
            return -1;
        }

        private void Calculate(bool paired)
        {
            Groups = new Int16[NumberOfChannels];
            FilterIndices = new Int16[NumberOfChannels];

            Int16 enabledCount = 0;
            for (int i = 0; i < NumberOfChannels; i++)
            {
                FilterIndices[i] = enabled[i] ? enabledCount++ : Unassigned;
            }

            NumGroups = paired ? (Int16)((enabledCount + 1) / 2) : enabledCount;

            Int16 group = 0;
            for (int i = 0; i < NumberOfChannels; i++)
            {
                if (enabled[i])
                {
                    Groups[i] = group;
                    group = (Int16)((group + 1) % NumGroups);
                }
                else
                {
                    Groups[i] = Unassigned;
                }
            }
        }
    }
}
