using System;
using System.Globalization;
using System.Text;
using static MelneTia.Components.AuditoryHardware.NP.PulseTableStructure;

namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// The DSP structures of an NG2 strategy driver that every such strategy has (common, groups, channels, map
    /// parameters, stimulation flags), with the helpers that fill them from a program and extract a program from
    /// them; each strategy derives its own with its further structures.
    /// </summary>
    public abstract class NG2DspParameters
    {
        private const short DefaultStimRF = 7;
        private const short MonitorLockStimRF = 15;
        private const short HalfWaveRectification = 1;
        /// <summary>
        /// Keeps the type in bits 0-3, so no type value can set HighPowerFlag (bit 4).
        /// </summary>
        private const int RFOptTypeMask = 0x0f;
        protected const int HighPowerFlag = 0x10;
        /// <summary>
        /// Tank words are linear from 3 V (word 0) to 3 + 17.5 = 20.5 V (word 255).
        /// </summary>
        private const double MinimumTankVoltage = 3.0;
        private const double TankVoltageSpan = 17.5;
        private const int NumberOfElectrodes = 16;
        private const int NumberOfRanges = 4;

        private readonly GenericStructureDriver driver;

        protected NG2DspParameters(GenericStructureDriver driver, int numberOfChannels)
        {
            this.driver = driver;
            NumberOfChannels = numberOfChannels;

            Common = new CommonStructure(driver);
            Groups = new GroupStructure[numberOfChannels];
            Channels = new ChannelStructure[numberOfChannels];
            MapParams = new MapParamsStructure[numberOfChannels];
            for (int i = 0; i < numberOfChannels; i++)
            {
                Groups[i] = new GroupStructure(driver, i);
                Channels[i] = new ChannelStructure(driver, i);
                // Map parameters start as zero words and are not bound to the driver like the
                // other structures. Write sends them with SetMapParams, and Read replaces their
                // words from the MapParams structure.
                MapParams[i] = new MapParamsStructure(0, 0, 0, 0, 0, 0);
            }
            StimFlags = new StimFlagsStructure(driver);
        }

        public int NumberOfChannels { get; private set; }

        public CommonStructure Common { get; private set; }

        /// <summary>One group structure a channel (a program has at most as many groups as channels).</summary>
        public GroupStructure[] Groups { get; private set; }

        public ChannelStructure[] Channels { get; private set; }

        /// <summary>The map parameters of each channel, kept in the DSP's MapParams structure of the channel.</summary>
        public MapParamsStructure[] MapParams { get; private set; }

        public StimFlagsStructure StimFlags { get; private set; }

        #region Strategy specific

        public abstract void Update(GenericStructureDriver driver, StrategyParams parameters, ProcessorType processorType);

        public abstract void Extract(StrategyParams parameters, DriverSectionData driverSectionData, ProcessorType processorType);

        public abstract bool IsSetToMonitorLock(ProcessorType processorType);

        protected abstract short GetDacRange(StrategyParams parameters);

        protected abstract short GetStimLimit();

        protected abstract short GetDacDischargeControl(StrategyIcsConfig icsConfig);

        protected abstract short GetShortZero(StrategyIcsConfig icsConfig);

        protected abstract short GetIEConn(StrategyIcsConfig icsConfig);

        protected abstract short GetIcsIDHigh(StrategyIcsConfig icsConfig);

        protected abstract short GetIcsIDLow(StrategyIcsConfig icsConfig);

        protected abstract short GetCaseIE2(StrategyIcsConfig icsConfig);

        protected abstract short GetPulseWidth(StrategyChannel channel);

        protected abstract void ExtractIcsConfigFromCommon(StrategyIcsConfig icsConfig);

        #endregion

        #region Read and write

        /// <summary>
        /// Writes the structures: all words for <see cref="GenericStructureDriver.WriteMode.CreateNewFile"/>, else the
        /// changed ones; the map parameters go through <see cref="GenericStructureDriver.SetMapParams"/>, whole.
        /// </summary>
        public virtual void Write(GenericStructureDriver.WriteMode writeMode, ProcessorType processorType)
        {
            Common.Write(writeMode);
            for (int i = 0; i < NumberOfChannels; i++)
            {
                Groups[i].Write(writeMode);
                Channels[i].Write(writeMode);
                // Sent on every Write whatever writeMode is, not only when changed.
                driver.SetMapParams(i, MapParams[i], 1);
            }
            StimFlags.Write(writeMode);
        }

        public virtual void Read()
        {
            Common.Read();
            for (int i = 0; i < NumberOfChannels; i++)
            {
                Groups[i].Read();
                Channels[i].Read();
                MapParams[i].Data = driver.ReadGenericStructure(GenericStructureType.MapParams, i, 0, MapParamsStructure.SizeInWords);
            }
            StimFlags.Read();
        }

        /// <summary>Whether writing needs stimulation stopped: a new file, or a changed structure that requires it.</summary>
        public virtual bool WriteRequiresStopStim(GenericStructureDriver.WriteMode writeMode)
        {
            // A new file always needs stimulation stopped. Map parameters are never consulted
            // here, so changing only them does not by itself require it.
            if (writeMode == GenericStructureDriver.WriteMode.CreateNewFile || Common.WriteRequiresStopStim() || StimFlags.WriteRequiresStopStim())
            {
                return true;
            }
            for (int i = 0; i < NumberOfChannels; i++)
            {
                if (Groups[i].WriteRequiresStopStim() || Channels[i].WriteRequiresStopStim())
                {
                    return true;
                }
            }
            return false;
        }

        public virtual DumpStructure GetStructureDump()
        {
            var structure = new DumpStructure("NG2DspParameters", 0);
            structure.AddSubStructure(Common.GetFieldDump());

            var groups = new DumpStructure("GroupsArray", 0);
            var channels = new DumpStructure("ChannelsArray", 0);
            var mapParams = new DumpStructure("MapParamsArray", 0);
            for (int i = 0; i < NumberOfChannels; i++)
            {
                groups.AddSubStructure(Groups[i].GetFieldDump());
                channels.AddSubStructure(Channels[i].GetFieldDump());

                var channelMapParams = new DumpStructure(typeof(MapParamsStructure).Name, i);
                // The map parameters are dumped as raw words, field j holding word j.
                short[] words = MapParams[i].Data;
                for (int j = 0; j < words.Length; j++)
                {
                    channelMapParams.AddField(j, words[j]);
                }
                mapParams.AddSubStructure(channelMapParams);
            }
            structure.AddSubStructure(groups);
            structure.AddSubStructure(channels);
            structure.AddSubStructure(mapParams);
            structure.AddSubStructure(StimFlags.GetFieldDump());
            return structure;
        }

        #endregion

        #region Common and group structures

        /// <summary>
        /// Fills the common structure from <paramref name="parameters"/>; the stimulation RF level is the
        /// monitor-lock level (15) when <paramref name="monitorLock"/> is set, else the default level (7).
        /// </summary>
        protected void UpdateCommonStructure(StrategyParams parameters, ProcessorType processorType, bool monitorLock)
        {
            StrategyIcsConfig icsConfig = parameters.IcsConfig;
            short dacRange = GetDacRange(parameters);

            // All checks run before any field is set, so a rejected program leaves Common
            // unchanged. NumGroups cannot exceed the channel count, since there is one group
            // structure per channel.
            CheckArgument("Common:NumGroups", parameters.Common.NumGroups, 1, NumberOfChannels);
            CheckArgument("Common:DACrange", dacRange, 1, 15);
            CheckArgument("Common:UpdateInterval", icsConfig.UpdateInterval, 1, short.MaxValue);

            Common.StimRF = monitorLock ? MonitorLockStimRF : DefaultStimRF;
            Common.NumGroups = parameters.Common.NumGroups;
            Common.UseGemini = (short)(parameters.Common.UseGemini ? 1 : 0);
            Common.DACrange = dacRange;
            Common.StimLimit = GetStimLimit();
            Common.RectType = HalfWaveRectification;
            Common.DACdischCtrl = GetDacDischargeControl(icsConfig);
            Common.ShortZero = GetShortZero(icsConfig);
            Common.IEconn = GetIEConn(icsConfig);
            // Only a CII ICS configuration carries a high compliance mode; any other configuration
            // writes 0.
            var ciiIcsConfig = icsConfig as CIIStrategyIcsConfig;
            Common.HighComplianceMode = (ciiIcsConfig != null) ? ciiIcsConfig.HighComplianceMode : (short)0;
            Common.UpdateInterval = icsConfig.UpdateInterval;
            Common.CaseIE2 = GetCaseIE2(icsConfig);
            Common.ICSID_High = GetIcsIDHigh(icsConfig);
            Common.ICSID_Low = GetIcsIDLow(icsConfig);
            Common.BattBuzzer = parameters.Common.BattBuzzer;
        }

        /// <summary>
        /// Fills group structure i with the timing of channel i, as the drivers read it back (channel i from
        /// structure i); a group's timing is that of its first channel (see <see cref="GroupDataStructure"/>).
        /// </summary>
        protected void UpdateGroupStructure(StrategyParams parameters)
        {
            // Fills every channel's group structure, not only the first NumGroups.
            for (int i = 0; i < NumberOfChannels; i++)
            {
                Groups[i].PulseWidth = GetPulseWidth(parameters.Channel(i));
                Groups[i].InterPulseInterval = parameters.Channel(i).InterPulseInterval;
            }
        }

        /// <summary>Recovers from the common structure what <see cref="UpdateCommonStructure"/> took from the program.</summary>
        protected void ExtractFromCommonStructure(StrategyParams parameters, ProcessorType processorType)
        {
            // StimRF, DACrange, StimLimit and RectType are not read back here; the ICS values go
            // through ExtractIcsConfigFromCommon.
            parameters.Common.NumGroups = Common.NumGroups;
            parameters.Common.UseGemini = Common.UseGemini != 0;
            parameters.Common.BattBuzzer = Common.BattBuzzer;
            ExtractIcsConfigFromCommon(parameters.IcsConfig);
        }

        #endregion

        #region Pulse table

        /// <summary>
        /// Checks that, over one run of the cyclic pulse <paramref name="table"/> (format: see
        /// <see cref="PulseTableStructure"/>), each electrode is driven as many time slots negative as positive at
        /// each amplitude and range; throws <see cref="DriverException"/> when not.
        /// </summary>
        protected static void VerifyPulseTableBalance(short[] table, int amplitudes)
        {
            // Each entry is read as table[i] and table[i + 1], so a partial last entry would read
            // past the end of the array; it is rejected here instead.
            if (table.Length % WordsPerEntry != 0)
            {
                throw new DriverException("The pulse table has an odd number of words (" + table.Length + ").");
            }

            // Per electrode: sign is +1 for positive drive, -1 for negative drive and 0 when not
            // driven. Level is the balance column amplitude * NumberOfRanges + range, e.g.
            // amplitude 2, range 1 gives column 9.
            var sign = new int[NumberOfElectrodes];
            var level = new int[NumberOfElectrodes];
            var balance = new int[NumberOfElectrodes, amplitudes * NumberOfRanges];

            // The first run finds the states the table ends with, which hold at its start; the second counts.
            for (int run = 0; run < 2; run++)
            {
                for (int i = 0; i < table.Length; i += WordsPerEntry)
                {
                    int control = table[i];
                    int address = table[i + 1];
                    // Delay entries change no electrode's state; every other entry sets the state
                    // of the electrode it addresses.
                    if ((control & ControlDelay) == 0)
                    {
                        int electrode = address & AddressElectrodeMask;
                        int amplitude = (address & AddressAmplitudeMask) >> AddressAmplitudeShift;
                        // An amplitude of the given count or more has no balance column, so it is
                        // rejected before indexing.
                        if (amplitude >= amplitudes)
                        {
                            throw new DriverException("Pulse table word " + (i + 1) + " uses amplitude " + amplitude + " of " + amplitudes + ".");
                        }
                        bool drive = (control & ControlDrive) != 0;
                        // An electrode that is not driven counts 0, whatever the negative bit
                        // says.
                        sign[electrode] = !drive ? 0 : ((control & ControlNegative) != 0) ? -1 : 1;
                        level[electrode] = amplitude * NumberOfRanges + ((control & ControlRangeMask) >> ControlRangeShift);
                    }
                    // A pause or delay entry closes a time slot, and every electrode's current
                    // state counts once for it. The first run only sets states, so nothing is
                    // counted there. E.g. two slots driven positive and two driven negative at the
                    // same level sum to 0.
                    if (run == 1 && (control & (ControlPause | ControlDelay)) != 0)
                    {
                        for (int electrode = 0; electrode < NumberOfElectrodes; electrode++)
                        {
                            balance[electrode, level[electrode]] += sign[electrode];
                        }
                    }
                    // A hold entry ends the cycle: entries after it are never counted, and the
                    // next run starts again at the first entry.
                    if ((address & AddressHold) != 0)
                    {
                        break;
                    }
                }
            }

            for (int electrode = 0; electrode < NumberOfElectrodes; electrode++)
            {
                for (int i = 0; i < balance.GetLength(1); i++)
                {
                    // Any non-zero column fails. The message splits the column into amplitude i /
                    // 4 and range i % 4 and negates the sum, so a surplus of one positive slot
                    // reads as -1.
                    if (balance[electrode, i] != 0)
                    {
                        throw new DriverException(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pulse table not charge balanced: electrode {0}, amplitude {1}, range {2}: negative minus positive time slots is {3}.",
                            electrode,
                            i / NumberOfRanges,
                            i % NumberOfRanges,
                            -balance[electrode, i]));
                    }
                }
            }
        }

        /// <summary>
        /// Writes the pulse table (hexadecimal [control, address] entries) with the groups' timing and the frame
        /// length to the driver's SPI log when SPI logging is enabled.
        /// </summary>
        protected void DumpPulseTableAndRelatedInfo(string name, bool paired, short[] table)
        {
            // Nothing is formatted when SPI logging is off.
            if (!driver.IsSpiLoggingEnabled)
            {
                return;
            }

            var text = new StringBuilder();
            text.AppendFormat(
                CultureInfo.InvariantCulture,
                "{0} pulse table ({1}): {2} words, update interval {3}, frame {4} words + {5} bits",
                name,
                paired ? "paired" : "sequential",
                table.Length,
                Common.UpdateInterval,
                StimFlags.CISframeLen,
                StimFlags.GapBits).AppendLine();
            for (int i = 0; i < NumberOfChannels; i++)
            {
                text.AppendFormat(CultureInfo.InvariantCulture, "channel {0}: pulse width {1}, IPI {2}", i, Groups[i].PulseWidth, Groups[i].InterPulseInterval).AppendLine();
            }
            for (int i = 0; i < table.Length; i++)
            {
                text.Append(table[i].ToString("x4", CultureInfo.InvariantCulture));
                // Sixteen words a line, and the last line is always ended: 20 words give a line of
                // 16 and one of 4. An empty table adds no word lines.
                text.Append((i % 16 == 15 || i == table.Length - 1) ? Environment.NewLine : " ");
            }
            driver.AppendToSpiLog(text.ToString());
        }

        #endregion

        #region RF optimisation

        /// <summary>
        /// The RF optimisation flag word: the <paramref name="rfOpt"/> type in bits 0-3, and bit 4 for high power on
        /// the Pantera and Raystar platforms.
        /// </summary>
        protected short GetEnableRFOptFlagWord(RFOptType rfOpt, PowerModeType powerMode, ProcessorType processorType)
        {
            // E.g. type 3 in high power gives 0x13 on a Pantera and 0x03 on any platform other
            // than Pantera or Raystar.
            int word = (int)rfOpt & RFOptTypeMask;
            DSPPlatformType platform = GetProcessorPlatform(processorType);
            if (powerMode == PowerModeType.High &&
                (platform == DSPPlatformType.Pantera || platform == DSPPlatformType.Raystar))
            {
                word |= HighPowerFlag;
            }
            return (short)word;
        }

        protected short GetEnableRFOptFlagWord(StrategyCommon common, ProcessorType processorType)
        {
            return GetEnableRFOptFlagWord(common.EnableRFOptFlag, common.PowerMode, processorType);
        }

        /// <summary>The tank voltage word: 0..255 for 3 to 20.5 V.</summary>
        protected static short GetTankVoltageWord(double volts)
        {
            // Math.Round rounds halves to even. E.g. 12 V gives 9 / 17.5 * 255 = 131.1, so 131.
            // Voltages that round outside 0..255 (a little below 3 V or above 20.5 V) make
            // CheckArgument throw.
            int word = (int)Math.Round((volts - MinimumTankVoltage) / TankVoltageSpan * 255);
            CheckArgument("RFOpt:TargetTankV", word, 0, 255);
            return (short)word;
        }

        #endregion

        protected static DSPPlatformType GetProcessorPlatform(ProcessorType processorType)
        {
            // An unknown processor type throws rather than falling back to some platform.
            ProcessorInfo info = ProcessorInfo.FindByType(processorType);
            if (info == null)
            {
                throw new ArgumentOutOfRangeException("processorType", processorType, "unknown processor type");
            }
            return info.Platform;
        }

        /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> when <paramref name="value"/> is not within min..max.</summary>
        public static void CheckArgument(string name, int value, int min, int max)
        {
            // Both bounds are inclusive: for 1 to 15, the values 1 and 15 pass and 0 and 16 throw.
            if (value < min || value > max)
            {
                throw new ArgumentOutOfRangeException(
                    name,
                    value,
                    string.Format(CultureInfo.InvariantCulture, "{0} must be {1} to {2}", name, min, max));
            }
        }
    }
}
