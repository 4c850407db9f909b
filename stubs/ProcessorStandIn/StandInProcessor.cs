// STAND-IN, NOT THE REAL DEVICE: a plain software stand-in for a sound processor (SGS1672 DSP program) with a
// HiRes implant behind it, used in place of the real hardware by the example and the tests. It keeps the DSP RAM,
// generic structures and implant registers that the driver writes and answers reads from them; the implant's
// EFI words come from the electrode transimpedance matrix given to it. It never decides for the driver.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;

namespace MelneTia.Components.AuditoryHardware.Stubs
{
    /// <summary>
    /// Stand-in sound processor with implant: it runs the DSP program's user commands on stored state.
    /// </summary>
    public class StandInProcessor : IDspDevice
    {
        private const short MeasureEfiCmd = 0xf4, ReadImpParamsCmd = 0xf5, GetImpDataCmd = 0xf6, DoneWithBackTelCmd = 0xf7, StartStimModeCmd = 0x68;
        private const int ImpBlockOffset = 368, EfiWords = 136, FullBlockReadCount = 0x1F8;
        private const short IcsAddressReg = 4, IcsDataReg = 0x3f, TankVoltageReg = 0x20, AliasReg = 0x3e, AliasSeriesReg = 0x40;

        private static readonly Dictionary<short, int> ArgumentCounts = new Dictionary<short, int>
        {
            { DspOpCode.SET_GENERIC_STRUCTURE, 3 }, { DspOpCode.GET_GENERIC_STRUCTURE, 4 }, { DspOpCode.READ_RAM, 2 },
            { DspOpCode.SET_S2_REG, 2 }, { DspOpCode.GET_S2_REG, 1 }, { DspOpCode.SET_RF, 1 }, { DspOpCode.SET_POWER_MODE, 2 },
            { DspOpCode.SET_HI_SIDE, 1 }, { DspOpCode.GET_COMMAND_STATUS, 1 }
        };

        private readonly short[] ram = new short[0x10000];
        private readonly short[] icsRegisters = new short[0x100];
        private readonly short[] implantRam = new short[0x200];
        private readonly Dictionary<int, List<short>> structures = new Dictionary<int, List<short>>();
        private NameValueCollection symbols;
        private int[] aliasSeriesResistance;
        private DateTime relockAt = DateTime.MinValue;
        private bool wasLocked, measuring, measured;
        private int lockCount, pendingPolls;

        public StandInProcessor(ProcessorType processorType)
        {
            ProcessorType = processorType;
            Transimpedance = new int[16, 16];
            TankVoltage = 12;
            RfLevel = 15;
            BackTelMaxRf = 15;
            ImpMeasurePendingPolls = 1;
            RelockTime = TimeSpan.FromMilliseconds(150);
            LoseLockAtCommand = -1;
            LoseLockAfterCommands = -1;
            FailCommand = -1;
            FailResult = DspProgramReturnCode.Failure;
            Commands = new List<short>();
            ThreadIds = new HashSet<int>();
        }

        public ProcessorType ProcessorType { get; private set; }

        #region Inputs

        /// <summary>Electrode transimpedances (ohms): [e, e] each electrode's impedance, [e, k] the value between two.</summary>
        public int[,] Transimpedance { get; set; }

        /// <summary>The implant's ICS ID; the processor holds it in common structure words 0x15 and 0x16 once its program is loaded.</summary>
        public int IcsId { get; set; }

        /// <summary>Voltage (V) in the implant's tank, as the implant reads it back.</summary>
        public double TankVoltage { get; set; }

        /// <summary>Whether a ComPilot is linked to the (Palio) processor.</summary>
        public bool ComPilotLinked { get; set; }

        /// <summary>The implant has lost lock and does not relock while this is set.</summary>
        public bool LockLost { get; set; }

        /// <summary>The implant loses lock while this op code runs (-1: never).</summary>
        public short LoseLockAtCommand { get; set; }

        /// <summary>The implant loses lock after this many more commands (-1: never).</summary>
        public int LoseLockAfterCommands { get; set; }

        /// <summary>Lowest RF level at which the implant locks.</summary>
        public int LowestLockRfLevel { get; set; }

        /// <summary>How long the implant takes to relock after stimulation stops (it restarts) or a forced relock.</summary>
        public TimeSpan RelockTime { get; set; }

        /// <summary>RF levels at which back-telemetry works; outside, each EFI word read slips to the word before it.</summary>
        public int BackTelMinRf { get; set; }

        public int BackTelMaxRf { get; set; }

        /// <summary>A started impedance measurement answers Pending and completes at this status poll (0: at once).</summary>
        public int ImpMeasurePendingPolls { get; set; }

        /// <summary>The DSP's block read of the impedance data breaks off (the driver then reads word by word).</summary>
        public bool BlockReadFails { get; set; }

        /// <summary>The next this many EFI word reads come with the back-telemetry error bit (0x200) set.</summary>
        public int BadTelemetryReads { get; set; }

        /// <summary>This op code answers <see cref="FailResult"/> (-1: none).</summary>
        public short FailCommand { get; set; }

        public DspProgramReturnCode FailResult { get; set; }

        /// <summary>The 32 words the DSP program leaves at ScratchPad: positive peaks, then negative peaks by group order.</summary>
        public short[] StimulationPeaks { get; set; }

        /// <summary>Series resistance (ohms) of each contact of an aliased implant; null for a plain 16-contact implant.</summary>
        public int[] AliasSeriesResistance
        {
            get { return aliasSeriesResistance; }
            set
            {
                aliasSeriesResistance = value;
                icsRegisters[AliasReg] = (short)(value == null ? 0 : 1);
                for (int i = 0; i < 16; i++)
                {
                    icsRegisters[AliasSeriesReg + i] = (short)(value == null ? 0 : value[i] / 10);
                }
            }
        }

        #endregion

        #region State

        public short[] Image { get; private set; }

        public NameValueCollection SymbolMap { get { return symbols; } }

        public short[] Ram { get { return ram; } }

        public short[] IcsRegisters { get { return icsRegisters; } }

        public int RfLevel { get; private set; }

        public bool Stimulating { get; private set; }

        public PalioHiSide? HiSide { get; private set; }

        public short[] PowerMode { get; private set; }

        public int LockCount { get { return lockCount; } }

        /// <summary>Op codes in the order they ran, and the managed threads they ran on.</summary>
        public List<short> Commands { get; private set; }

        public HashSet<int> ThreadIds { get; private set; }

        public short[] Structure(GenericStructureType type, int index)
        {
            return Words((short)type, (short)index, 0).ToArray();
        }

        #endregion

        public void LoadImage(short[] image, NameValueCollection symbolMap)
        {
            Image = image;
            symbols = symbolMap;
            Array.Clear(ram, 0, ram.Length);
            image.CopyTo(ram, 0);
            structures.Clear();
            measuring = measured = Stimulating = false;
            List<short> common = Words((short)GenericStructureType.Common, 0, 0x17);
            common[0x15] = (short)((IcsId >> 8) & 0xff);
            common[0x16] = (short)((IcsId & 0xff) * 2);
        }

        public UserCommandResponse Execute(short command, short[] arguments)
        {
            lock (ram)
            {
                Commands.Add(command);
                ThreadIds.Add(Thread.CurrentThread.ManagedThreadId);
                if (command == LoseLockAtCommand || (LoseLockAfterCommands >= 0 && LoseLockAfterCommands-- == 0))
                {
                    LockLost = true;
                }
                bool locked = !LockLost && RfLevel >= LowestLockRfLevel && DateTime.UtcNow >= relockAt;
                if (locked && !wasLocked)
                {
                    lockCount++;
                }
                wasLocked = locked;
                short[] data = null;
                arguments = arguments ?? new short[0];
                int needed;
                DspProgramReturnCode result = command == FailCommand ? FailResult
                    : ArgumentCounts.TryGetValue(command, out needed) && arguments.Length < needed ? DspProgramReturnCode.InvalidArgument
                    : Run(command, arguments, locked, ref data);
                return new UserCommandResponse(command, result, data, locked);
            }
        }

        private DspProgramReturnCode Run(short command, short[] a, bool locked, ref short[] data)
        {
            switch (command)
            {
                case DspOpCode.SET_GENERIC_STRUCTURE:
                    List<short> words = Words(a[0], a[1], a[2] + a.Length - 3);
                    for (int i = 3; i < a.Length; i++)
                    {
                        words[a[2] + i - 3] = a[i];
                    }
                    if (a[0] == (short)GenericStructureType.RfOptParams && a[1] == 0 && a[2] <= 17 && a[2] + a.Length - 3 > 17)
                    {
                        relockAt = DateTime.UtcNow + RelockTime; // word 17 resets the relock: the implant relocks
                    }
                    return DspProgramReturnCode.Success;
                case DspOpCode.GET_GENERIC_STRUCTURE:
                    data = Words(a[0], a[1], a[2] + a[3]).GetRange(a[2], a[3]).ToArray();
                    return DspProgramReturnCode.Success;
                case DspOpCode.READ_RAM:
                    data = new short[a[1]];
                    for (int i = 0; i < a[1]; i++)
                    {
                        data[i] = ram[(ushort)(a[0] + i)];
                    }
                    return DspProgramReturnCode.Success;
                case DspOpCode.SET_S2_REG:
                    icsRegisters[a[0] & 0xff] = a[1];
                    if (a[0] == IcsDataReg)
                    {
                        implantRam[icsRegisters[IcsAddressReg] & 0x1ff] = a[1];
                    }
                    return DspProgramReturnCode.Success;
                case DspOpCode.GET_S2_REG:
                    data = new[] { a[0] == IcsDataReg ? BackTelWord(icsRegisters[IcsAddressReg]) : icsRegisters[a[0] & 0xff] };
                    return DspProgramReturnCode.Success;
                case DspOpCode.SET_RF:
                    RfLevel = a[0];
                    return DspProgramReturnCode.Success;
                case DspOpCode.START_STIM:
                case StartStimModeCmd:
                    StartStimulation();
                    return DspProgramReturnCode.Success;
                case DspOpCode.STOP_STIM:
                    Stimulating = false;
                    relockAt = DateTime.UtcNow + RelockTime; // the implant restarts when stimulation stops
                    return DspProgramReturnCode.Success;
                case DspOpCode.RESET_INT_STATUS:
                    return DspProgramReturnCode.Success;
                case DspOpCode.SET_POWER_MODE:
                    PowerMode = a;
                    return DspProgramReturnCode.Success;
                case DspOpCode.SET_HI_SIDE:
                    HiSide = (PalioHiSide)a[0];
                    return DspProgramReturnCode.Success;
                case DspOpCode.GET_LOCK_STATUS:
                    data = new[] { (short)lockCount };
                    return DspProgramReturnCode.Success;
                case DspOpCode.GET_COMMAND_STATUS:
                    if (a[0] == MeasureEfiCmd && measuring && --pendingPolls > 0)
                    {
                        return DspProgramReturnCode.Pending;
                    }
                    return CompleteMeasurement(a[0], locked);
                case DspOpCode.ReadTankVoltageCmd:
                    icsRegisters[TankVoltageReg] = TankWord;
                    return DspProgramReturnCode.Success;
                case DspOpCode.DspiReadScratchpadCmd:
                    (StimulationPeaks ?? new short[32]).CopyTo(ram, Symbol("ScratchPad"));
                    data = new short[] { 0 };
                    return DspProgramReturnCode.Success;
                case DspOpCode.ReadPalioStatusCmd:
                    if (!ProcessorInfo.IsPanteraLike(ProcessorType))
                    {
                        return DspProgramReturnCode.InvalidCommand;
                    }
                    data = new[] { (short)(ComPilotLinked ? 1 : 0) };
                    return DspProgramReturnCode.Success;
                case MeasureEfiCmd:
                    if (Words((short)GenericStructureType.BackTelParams, 0, 2)[1] != 1)
                    {
                        return DspProgramReturnCode.BackTelStimModeInactive;
                    }
                    if (!locked)
                    {
                        return DspProgramReturnCode.BackTelS2LockNotDetected;
                    }
                    measuring = true;
                    measured = false;
                    ram[Symbol("MeasImpFlag")] = 1;
                    pendingPolls = ImpMeasurePendingPolls;
                    return pendingPolls > 0 ? DspProgramReturnCode.Pending : CompleteMeasurement(command, locked);
                case ReadImpParamsCmd:
                    return measured ? DspProgramReturnCode.Success : DspProgramReturnCode.BackTelImpedancesNotMeasured;
                case GetImpDataCmd:
                    if (!measured)
                    {
                        return DspProgramReturnCode.BackTelImpedancesNotMeasured;
                    }
                    ram[Symbol("ImpReadCntr")] = (short)(BlockReadFails ? 0 : FullBlockReadCount);
                    for (int i = 0; i < EfiWords && !BlockReadFails; i++)
                    {
                        ram[Symbol("Ptable") + ImpBlockOffset + i] = BackTelWord(EfiAddress(i));
                    }
                    ram[Symbol("Ptable") + ImpBlockOffset + EfiWords] = ram[Symbol("ImpVPreading")];
                    return DspProgramReturnCode.Success;
                case DoneWithBackTelCmd:
                    measuring = measured = false;
                    return DspProgramReturnCode.Success;
                default:
                    return DspProgramReturnCode.InvalidCommand;
            }
        }

        private DspProgramReturnCode CompleteMeasurement(short command, bool locked)
        {
            if (command != MeasureEfiCmd || !measuring)
            {
                return DspProgramReturnCode.Success;
            }
            measuring = false;
            ram[Symbol("MeasImpFlag")] = 0;
            if (!locked)
            {
                return DspProgramReturnCode.BackTelS2LockLost;
            }
            // The implant measures and keeps its words at the addresses the driver reads; the DSP keeps the tank reading.
            short vp = TankWord;
            double ohmsPerCount = 2.5 / 255.0 / (1.5 * (1 - 0.03 * (vp / 255.0 * 17.5 + 3) / 2)) / 3.2e-5;
            for (int e = 0, i = 0; e < 16; e++)
            {
                for (int k = e; k >= 0; k--, i++)
                {
                    int ohms = Transimpedance[e, k];
                    if (ohms > 0 && aliasSeriesResistance != null)
                    {
                        ohms += e == k ? aliasSeriesResistance[e] : Math.Min(aliasSeriesResistance[e], aliasSeriesResistance[k]);
                    }
                    implantRam[EfiAddress(i)] = (short)Math.Min(Math.Round(Math.Max(ohms, 0) / ohmsPerCount), 0x1ff);
                }
            }
            ram[Symbol("ImpVPreading")] = vp;
            measured = true;
            return DspProgramReturnCode.Success;
        }

        private void StartStimulation()
        {
            Stimulating = true;
            // The DSP's RF search counts the locks it sees at each RF level (FigParams words 0..15).
            List<short> fig = Words((short)GenericStructureType.FigParams, 0, 16);
            for (int level = 0; level < 16; level++)
            {
                fig[level] = (short)(!LockLost && level >= LowestLockRfLevel ? 1 : 0);
            }
        }

        // Where the implant keeps EFI word i: electrode e's row (e, e-1 .. 0) is contiguous from its row start.
        private static int EfiAddress(int i)
        {
            int e = 0;
            while (i > e)
            {
                i -= ++e;
            }
            return (e < 15 ? 47 + 15 * e : 288) + i;
        }

        private short BackTelWord(int address)
        {
            if (RfLevel < BackTelMinRf || RfLevel > BackTelMaxRf)
            {
                address--;
            }
            short word = implantRam[address & 0x1ff];
            if (BadTelemetryReads > 0)
            {
                BadTelemetryReads--;
                word |= 0x200;
            }
            return word;
        }

        private short TankWord
        {
            get { return (short)Math.Max(0, Math.Min(255, Math.Round((TankVoltage - 3) / 17.5 * 255))); }
        }

        private int Symbol(string name)
        {
            if (symbols == null || symbols[name] == null)
            {
                throw new InvalidOperationException("The loaded image has no symbol " + name);
            }
            return Convert.ToInt32(symbols[name], 10);
        }

        private List<short> Words(short type, short index, int size)
        {
            List<short> words;
            if (!structures.TryGetValue((type << 16) | (ushort)index, out words))
            {
                structures[(type << 16) | (ushort)index] = words = new List<short>();
            }
            while (words.Count < size)
            {
                words.Add(0);
            }
            return words;
        }
    }
}
