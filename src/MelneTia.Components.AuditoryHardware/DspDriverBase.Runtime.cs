/*
 * Runs a DSP driver against its processor. Connect stores the device chain; BringOnline then loads
 * the DSP image and symbol map from the driver's resources into the device and marks the driver
 * online; TakeOffline reverses that. Every hardware access (lock polling, RAM and implant register
 * reads, RF and power settings) goes through SendUserCommand, which waits out pending answers,
 * records the lock flag and rejects invalid results. GetMapAddress reads the symbol map kept by
 * BringOnline, so it only succeeds after that call. GetImageFromFile reads the same kind of image
 * and map from files but does not load them into the device.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Threading;
using MelneTia.Components.AuditoryHardware.Advanced;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware
{
    public abstract partial class DspDriverBase
    {
        /// <summary>
        /// A value of zero or below here, including the -1 that ICSreg returns on a failed read,
        /// means the implant has no alias.
        /// </summary>
        private const short ImplantAliasRegister = 0x3e;
        /// <summary>
        /// First of 16 consecutive registers, 0x40 to 0x4F, each holding one series resistance of
        /// the alias.
        /// </summary>
        private const short AliasSeriesResistanceRegister = 0x40;
        /// <summary>
        /// Milliseconds that WaitForLock sleeps between lock status polls.
        /// </summary>
        private const int LockPollingDelay = 20;

        /// <summary>
        /// Null until BringOnline succeeds; until then GetMapAddress reports every symbol as
        /// unknown.
        /// </summary>
        private NameValueCollection mapData;
        private bool monitorLockEnabled;

        public DspProgramInfo ProgramInfo { get; private set; }

        internal LockStatusFailureHandler LockStatusFailureHandler { get; set; }

        public bool WasLockedAfterLastCommand { get; private set; }

        #region Connection

        /// <summary>Connects the driver to the processor at the end of <paramref name="deviceChain"/>.</summary>
        [Proxy]
        public virtual void Connect(DriverDeviceChain deviceChain)
        {
            // Going offline first lets GoOffline run against the old chain before it is replaced.
            // Connect does not bring the driver back online, so BringOnline must follow.
            if (IsOnline)
            {
                TakeOffline();
            }
            DriverDeviceChain = deviceChain;
        }

        /// <summary>Loads the DSP image and symbol map of the connected processor into it and takes the driver online.</summary>
        [Proxy]
        public virtual void BringOnline()
        {
            if (DriverDeviceChain == null)
            {
                throw new DriverException("The driver is not connected to a processor.");
            }
            ProcessorInfo processor = ConnectedProcessorInfo;
            // The base GetDriverResourceManager returns null, so a derived driver has to supply
            // the resource manager used from here on.
            ResourceManager resources = GetDriverResourceManager(processor);
            resources.IgnoreCase = true;
            // An empty file name from the derived driver falls back to the resource entry named by
            // Resources.ImageName; e.g. a processor type of value 5 reads entry IMAGE_NAME_5.
            string imageName = GetImageFileName(processor);
            if (string.IsNullOrEmpty(imageName))
            {
                imageName = resources.GetString(Resources.ImageName(processor.Type));
            }
            var image = (short[])resources.GetObject(imageName);
            // The map and the version are stored beside the image under the same name, with _MAP
            // and _VERSION appended.
            mapData = (NameValueCollection)resources.GetObject(imageName + "_MAP");
            if (image == null || mapData == null)
            {
                throw new DriverException("No DSP image " + imageName + " for " + processor.Type);
            }
            // A missing or malformed version entry makes the Version constructor throw before
            // anything is loaded into the device.
            ProgramInfo = new DspProgramInfo(new Version(resources.GetString(imageName + "_VERSION")));
            // Cleared first so that maps of a previously connected processor do not survive; only
            // Pantera-like processors on the Raystar platform get X and Y maps.
            mapDataX = mapDataY = null;
            if (ProcessorInfo.IsPanteraLike(processor.Type) && processor.Platform == DSPPlatformType.Raystar)
            {
                string wolverineName = GetWolverineImageFileName(processor);
                mapDataX = (NameValueCollection[])resources.GetObject(wolverineName + "_X_MAP");
                mapDataY = (NameValueCollection[])resources.GetObject(wolverineName + "_Y_MAP");
            }
            // IsOnline is set only after the image loads, so a failing LoadImage leaves the driver
            // offline; GoOnline runs last and already sees the driver online.
            DriverDeviceChain.Device.LoadImage(image, mapData);
            IsOnline = true;
            GoOnline();
        }

        /// <summary>Takes the driver offline.</summary>
        [Proxy]
        public virtual void TakeOffline()
        {
            if (IsOnline)
            {
                // GoOffline runs while IsOnline is still true; a second call does nothing.
                GoOffline();
                IsOnline = false;
            }
        }

        /// <summary>Whether the driver keeps the implant at monitor-lock RF settings.</summary>
        [Proxy]
        public virtual bool MonitorLockEnabled
        {
            get { return monitorLockEnabled; }
            set
            {
                // The hook fires only on a real change, not when the same value is set again.
                if (monitorLockEnabled != value)
                {
                    monitorLockEnabled = value;
                    OnMonitorLockEnabledChanged();
                }
            }
        }

        public bool IsMonitorLockActive()
        {
            return MonitorLockEnabled && IsOnline;
        }

        #endregion

        #region User commands

        /// <summary>
        /// Sends a user command to the DSP program, waits out a pending answer as the command's
        /// <see cref="PendingPolicy"/> allows, and checks the lock policy in force.
        /// </summary>
        [Proxy]
        public virtual UserCommandResponse SendUserCommand(short command, short[] arguments)
        {
            if (DriverDeviceChain == null)
            {
                throw new DriverException("The driver is not connected to a processor.");
            }
            IDspDevice device = DriverDeviceChain.Device;
            UserCommandResponse response = device.Execute(command, arguments);
            // With the base GetPendingPolicy a Pending answer is never allowed, so it throws at
            // once. A derived policy can instead poll GET_COMMAND_STATUS for this command until
            // the answer is no longer Pending.
            if (response.ResultCode == DspProgramReturnCode.Pending)
            {
                PendingPolicy policy = GetPendingPolicy(command);
                if (!policy.AllowPending)
                {
                    throw new UserCommandException(command, response.ResultCode);
                }
                Stopwatch waited = Stopwatch.StartNew();
                while (response.ResultCode == DspProgramReturnCode.Pending)
                {
                    // The timeout is checked before each sleep and counts from the first Pending
                    // answer; e.g. a timeout of 100 with a polling delay of 20 allows about five
                    // polls before the DriverException.
                    if (waited.ElapsedMilliseconds > policy.Timeout)
                    {
                        throw new DriverException(string.Format(CultureInfo.InvariantCulture, "{0} timed out after {1} ms.", CommandTraceName(command), policy.Timeout));
                    }
                    Thread.Sleep(policy.PollingDelay);
                    response = device.Execute(DspOpCode.GET_COMMAND_STATUS, new short[] { command });
                }
            }
            Logger.Log(CategoryDefinitions.CategoryCommand, "{0}({1}) -> {2}", CommandTraceName(command), string.Join(",", arguments), response.ResultCode);
            // Recorded before the result check below, so it reflects this response even when that
            // check throws.
            WasLockedAfterLastCommand = response.Locked;
            // Only these three codes throw. Failure and the lock-related BackTel codes go to the
            // lock handler and are then returned to the caller.
            if (response.ResultCode == DspProgramReturnCode.InvalidCommand ||
                response.ResultCode == DspProgramReturnCode.InvalidArgument ||
                response.ResultCode == DspProgramReturnCode.BackTelStimModeInactive)
            {
                throw new UserCommandException(command, response.ResultCode);
            }
            if (LockStatusFailureHandler != null)
            {
                LockStatusFailureHandler.Check(response);
            }
            return response;
        }

        /// <summary>The name of a command in the trace.</summary>
        protected virtual string CommandTraceName(short command)
        {
            // Matches the value against each public constant of DspOpCode. Some constants share a
            // value (SET_S2_REG and WriteHiResICSRegCmd), so either name may appear. An unmatched
            // command prints as hex; e.g. 0x91 gives "0x91".
            foreach (FieldInfo field in typeof(DspOpCode).GetFields())
            {
                if ((short)field.GetValue(null) == command)
                {
                    return field.Name;
                }
            }
            return "0x" + command.ToString("x", CultureInfo.InvariantCulture);
        }

        #endregion

        #region Lock

        /// <summary>The SGS implants are powered by the RF link: stopping stimulation restarts them, so they relock.</summary>
        protected virtual bool ImplantLosesLockAfterStopStimulation
        {
            get { return true; }
        }

        /// <summary>Polls the lock status until the implant is locked or <paramref name="timeout"/> has passed.</summary>
        public bool WaitForLock(TimeSpan timeout)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                // At least one GET_LOCK_STATUS is sent even with a zero timeout. The result is the
                // lock flag of the last response, and the wait can exceed the timeout by about one
                // polling delay plus one command.
                SendUserCommand(DspOpCode.GET_LOCK_STATUS, new short[] { });
                if (WasLockedAfterLastCommand || waited.Elapsed >= timeout)
                {
                    return WasLockedAfterLastCommand;
                }
                Thread.Sleep(LockPollingDelay);
            }
        }

        /// <summary>Reads how many times the implant has locked.</summary>
        public int ReadLockCount()
        {
            // The count is the first word that GET_LOCK_STATUS returns.
            return SendUserCommand(DspOpCode.GET_LOCK_STATUS, new short[] { })[0];
        }

        #endregion

        #region Memory, registers, implant

        /// <summary>The address of a symbol of the loaded DSP image.</summary>
        public int GetMapAddress(string symbol)
        {
            string address = mapData == null ? null : mapData[symbol];
            if (address == null)
            {
                throw new DriverException("Unknown DSP symbol " + symbol);
            }
            // Addresses in the map are decimal strings; e.g. "4096" gives 4096.
            return Convert.ToInt32(address, 10);
        }

        public void ReadRam(int address, int count, out short[] data)
        {
            // The casts keep the low 16 bits of address and count; e.g. address 0x8000 goes out as
            // the word -32768.
            UserCommandResponse response = SendUserCommand(DspOpCode.READ_RAM, new short[] { (short)address, (short)count });
            // Needs a Success code and at least one returned word; otherwise it throws.
            if (!response.HasValidResult(true, true))
            {
                throw new DriverException("Reading DSP RAM failed: " + response.ResultCode);
            }
            data = response.ReturnData;
        }

        /// <summary>Reads an implant (ICS) register; -1 when it could not be read.</summary>
        public short ICSreg(short address)
        {
            UserCommandResponse response = SendUserCommand(DspOpCode.GET_S2_REG, new short[] { address });
            // A failed read or an empty answer gives -1 instead of throwing.
            return response.HasValidResult(true, true) ? response[0] : (short)-1;
        }

        /// <summary>Splits an ICS ID into the two words the DSP keeps it in.</summary>
        public void UnpackIcsID(int icsId, out short icsHigh, out short icsLow)
        {
            // The high word takes bits 8 to 15, and the low word takes bits 0 to 7 doubled; e.g.
            // 0x1234 gives 0x12 and 0x68.
            icsHigh = (short)((icsId / 0x100) & 0xff);
            icsLow = (short)((icsId % 0x100) * 2);
        }

        /// <summary>The alias of the connected implant, or null when it reports none.</summary>
        public ImplantAlias GetImplantAlias()
        {
            if (ICSreg(ImplantAliasRegister) <= 0)
            {
                return null;
            }
            var seriesResistance = new int[16];
            for (short i = 0; i < 16; i++)
            {
                // Each register value is scaled by 10, so a failed read gives -10.
                seriesResistance[i] = ICSreg((short)(AliasSeriesResistanceRegister + i)) * 10;
            }
            return new ImplantAlias(seriesResistance);
        }

        public void SetRF(int rfLevel)
        {
            SendUserCommand(DspOpCode.SET_RF, new short[] { (short)rfLevel });
        }

        public void SetPowerMode(RFOptType rfOpt, PowerModeType powerMode)
        {
            // The enum values go out as two arguments in this order: RF optimisation first, then
            // power mode.
            SendUserCommand(DspOpCode.SET_POWER_MODE, new short[] { (short)rfOpt, (short)powerMode });
        }

        public void SendAssignedHiSide(PalioHiSide hiSide)
        {
            SendUserCommand(DspOpCode.SET_HI_SIDE, new short[] { (short)hiSide });
        }

        protected StimulationPeakData CreateNewInstanceOfStimulationPeakData(int numberOfChannels, short[] positivePeaks, short[] negativePeaks)
        {
            return new StimulationPeakData(numberOfChannels, positivePeaks, negativePeaks);
        }

        #endregion

        #region Images

        /// <summary>The image file suffix of a processor.</summary>
        protected static string GetDefaultDspFileNameProcessorSuffix(ProcessorType processorType)
        {
            // Koel and uKoel share the BTE image; any other processor type throws.
            switch (processorType)
            {
                case ProcessorType.Milan:
                    return "PSP";
                case ProcessorType.Koel:
                case ProcessorType.uKoel:
                    return "BTE";
                case ProcessorType.Tekla:
                    return "TKL";
                case ProcessorType.Naida:
                    return "NEP";
                case ProcessorType.Wolverine:
                    return "B2X";
                case ProcessorType.Cochlear:
                    return "Auria";
                default:
                    throw new ArgumentOutOfRangeException("processorType", processorType, "No DSP image for this processor");
            }
        }

        /// <summary>
        /// Reads a processor's DSP image from <paramref name="folder"/>: "NAME.img" holds the version on its first line,
        /// then one hexadecimal word a line; "NAME.map" holds a "symbol=address" line (decimal) a symbol.
        /// </summary>
        public DspProgramInfo GetImageFromFile(string folder, ProcessorInfo processorInfo, out short[] image, out NameValueCollection map, out string fileName)
        {
            string name = Path.Combine(folder, GetImageFileName(processorInfo));
            fileName = name + ".img";
            string[] lines = File.ReadAllLines(fileName);
            // The image gets one word fewer than the file has lines. An empty file makes that size
            // -1, and allocating the array then throws.
            image = new short[lines.Length - 1];
            for (int i = 1; i < lines.Length; i++)
            {
                // Parsed as unsigned and then reinterpreted, so "FFFF" gives -1 and "8000" gives
                // -32768.
                image[i - 1] = unchecked((short)Convert.ToUInt16(lines[i].Trim(), 16));
            }
            map = new NameValueCollection();
            foreach (string line in File.ReadAllLines(name + ".map"))
            {
                string[] pair = line.Split('=');
                // Lines without exactly one '=' are skipped. A repeated symbol adds a second
                // value, which the collection's indexer returns joined by a comma.
                if (pair.Length == 2)
                {
                    map.Add(pair[0].Trim(), pair[1].Trim());
                }
            }
            // The version is parsed last, so a malformed first line throws only after both files
            // have been read.
            return new DspProgramInfo(new Version(lines[0].Trim()));
        }

        #endregion
    }
}
