using System;

namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// A HiRes program for the CII / HiRes 90K implant: 16 channels and the DAC range rules of its stimulator.
    /// </summary>
    [Serializable]
    public class CIIStrategyParams : StrategyParams
    {
        private const int CIINumberOfChannels = 16;
        private const Int16 DefaultPulseWidth = 2;      // update intervals per phase
        private const Int16 DefaultInterPulseInterval = 0;
        private const Int16 DefaultClip = 2040;         // uA; the disabled clipping level
        private const Int16 DefaultIdr = 60;            // dB
        private const int MaximumLevel = 2048;          // DAC units at the full range

        /// <summary>
        /// Creates the default program: all channels enabled with zero levels, the shortest update
        /// interval <paramref name="minUI"/> (at most <paramref name="maxUI"/>), sequential or
        /// <paramref name="paired"/>, standard filters.
        /// </summary>
        public CIIStrategyParams(Int16 minUI, Int16 maxUI, bool paired)
            : base(CIINumberOfChannels, new CIIStrategyFilters(), new CIIStrategyIcsConfig(), new HiResStimulation())
        {
            if ((minUI < 1) || (maxUI < minUI))
            {
                throw new ArgumentOutOfRangeException("minUI", minUI, "update interval range must be 1 <= minUI <= maxUI");
            }

            IcsConfig.UpdateInterval = minUI;
            HiResStimulation.Paired = paired;

            for (int i = 0; i < NumberOfChannels; i++)
            {
                StrategyChannel channel = Channel(i);
                channel.Mode = ModeType.Stim;
                channel.PulseWidth = DefaultPulseWidth;
                channel.InterPulseInterval = DefaultInterPulseInterval;
                channel.T = 0;
                channel.M = 0;
                channel.Clip = DefaultClip;
                channel.Gain = 0;
                channel.IDR = DefaultIdr;
            }

            GroupDataStructure groupData = new GroupDataStructure(this, paired);
            Common.NumGroups = groupData.NumGroups;
            for (int i = 0; i < NumberOfChannels; i++)
            {
                Channel(i).Group = groupData.Groups[i];
                Channel(i).FiltIndex = groupData.FilterIndices[i];
            }
        }

        public HiResStimulation HiResStimulation
        {
            get { return (HiResStimulation)Stimulation; }
        }

        /// <summary>
        /// DAC range of the implant (1, 3, 7 or 15) that holds the largest M level of all channels
        /// (each M taken no lower than its T and no higher than 2048).
        /// </summary>
        public Int16 GetCalculatedDacRange()
        {
            int maxLevel = 0;
            for (int i = 0; i < NumberOfChannels; i++)
            {
                int level = Math.Min(Math.Max((int)Channel(i).M, Channel(i).T), MaximumLevel);
                maxLevel = Math.Max(maxLevel, level);
            }

            if (maxLevel >= 512)
            {
                return 15;
            }
            if (maxLevel >= 256)
            {
                return 7;
            }
            if (maxLevel >= 128)
            {
                return 3;
            }
            return 1;
        }

        /// <summary>
        /// Largest level of the calculated DAC range: 256, 512, 1024 or 2048.
        /// </summary>
        public Int16 GetCalculatedDacMaxLevel()
        {
            return (Int16)((GetCalculatedDacRange() + 1) * 128);
        }

        /// <summary>
        /// Divider of the DAC range for the channel: 1 when its M is at least a quarter of the DAC maximum,
        /// 2 when at least an eighth, else 4.
        /// </summary>
        public Int16 GetMclDiv(int channelNumber)
        {
            int dacMax = GetCalculatedDacMaxLevel();
            int m = Channel(channelNumber).M;
            if (m >= dacMax / 4)
            {
                return 1;
            }
            if (m >= dacMax / 8)
            {
                return 2;
            }
            return 4;
        }

        /// <summary>
        /// Range field of the channel: 2 (full), 1 (half) or 0 (quarter) for a divider of 1, 2 or 4.
        /// </summary>
        public Int16 GetChannelRange(int channelNumber)
        {
            switch (GetMclDiv(channelNumber))
            {
                case 1:
                    return 2;
                case 2:
                    return 1;
                default:
                    return 0;
            }
        }
    }
}
