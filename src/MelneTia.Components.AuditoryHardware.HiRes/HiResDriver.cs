/*
 * Translates 16-channel stimulation strategy parameters to and from the DSP's structure images,
 * and issues the related device commands. Parameters live in the base class's CachedParameters.
 * PreprocessParams settles the groups, then SgsDspParameters.Update turns the parameters into
 * common, group, filter, channel, pulse-table, map-record, stim-flag, RF and Pantera-like
 * structures, and Write sends them in a fixed order. The reverse path reads the structures back,
 * combines them with the driver section parsed by SetDriverSectionData, and extracts a fresh
 * parameter set. Filter coefficient sets are static and loaded once from embedded resources, which
 * WriteFilterResources builds from text files, while WriteResourceFile packages DSP images per
 * processor type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Collections.Specialized;
using MelneTia.Components.AuditoryHardware.Palio;
using MelneTia.Components.Core;
using MelneTia.Components.AuditoryHardware.NP;

namespace MelneTia.Components.AuditoryHardware.HiRes
{
    /// <summary>
    /// class <c>HiResDriver</c>
    /// </summary>
    public class HiResDriver : NG2StrategyDriver, IPanteraConnectionStateProvider
    {
        #region Driver information constants
        /// <summary>
        /// Identifier passed into the DriverInfo built by both constructors; the same text is
        /// returned as the program DSP type and prefixes the image file names.
        /// </summary>
        private const string DspID = "sgs1672";
        private const string DriverID = "sgs1672";
        private const string DriverName = "HiResDriver";
        private const string DriverDescription = "sgs Stimulation";
        private const string SlotProgramDescription = "HiRes HRS:C2";
        #endregion

        #region Strategy specific constants
        /// <summary>
        /// Update-interval bounds handed to the CIIStrategyParams built by DefaultParams; they
        /// equal FittingConstants.MinimumUpdateInterval and MaximumUpdateInterval.
        /// </summary>
        private const Int16 MIN_UI = 12;
        private const Int16 MAX_UI = 255;
        /// <summary>
        /// Channel count that sizes the DSP parameter set, the driver-section data, the peak arrays
        /// and the driver-section image loop.
        /// </summary>
        private const Int16 MAX_NUM_CHANS = 16;
        private const Int16 DEFAULT_RF = 7;
        #endregion

        /// <summary>
        /// Sentinel returned by GetWolverineMapAddress when a symbol is in neither map; callers
        /// compare the result against it to detect a failed lookup.
        /// </summary>
        private const int INVALID_ADDRESS = Int32.MaxValue;

        #region Structure fields
        /// <summary>
        /// Last ICS ID known to the driver: while online the IcsID getter refreshes it from the
        /// device, offline it is returned as last set.
        /// </summary>
        private int icsID;
        /// <summary>
        /// Structure set that Update fills, Write sends, and Read/Extract read back; created in
        /// ThreadSafeInitialize, so it exists once either constructor returns.
        /// </summary>
        private SgsDspParameters moParamsDSP;
        /// <summary>
        /// Per-channel values parsed from the driver section by SetDriverSectionData and consumed
        /// by Extract during RefreshFromDsp.
        /// </summary>
        private SgsDriverSectionData driverSectionData;
        #endregion

        #region Filter references
        /// <summary>
        /// Filter tables shared by every instance and loaded once from embedded resources by
        /// LoadFilters; easFilters holds six lists indexed by EasCutoff minus one.
        /// </summary>
        private static FilterSetList standardFilters;
        private static FilterSetList extendedLowFilters;
        private static FilterSetList[] easFilters;
        #endregion

        #region Events
        /// <summary>
        /// Raised by AfterRefreshDsp after each DSP refresh, once SPI logging has been switched
        /// off.
        /// </summary>
        public event EventHandler RefreshDSPcompleted;
        #endregion

        #region Constructors
        /// <summary>
        /// ThreadSafeInitialize must run before anything reads CachedParameters or moParamsDSP;
        /// LoadFilters then fills the static filter tables only if one of them is still null.
        /// </summary>
        public HiResDriver(InvokeQueueThread driverThread, PalioHiSide assignedHiSide)
            : base(new DriverInfo(DspID, 3, 0, 0, DriverName, DriverDescription), driverThread)
        {
            this.AssignedHiSide = assignedHiSide;

            ThreadSafeInitialize();
            LoadFilters();
        }

        /// <summary>
        /// Same setup with the hi side defaulting to Left; WriteResourceFile uses this form with a
        /// null thread.
        /// </summary>
        public HiResDriver(InvokeQueueThread driverThread)
            : base(new DriverInfo(DspID, 3, 0, 0, DriverName, DriverDescription), driverThread)
        {
            this.AssignedHiSide = PalioHiSide.Left;

            ThreadSafeInitialize();
            LoadFilters();
        }
        #endregion

        /// <summary>
        /// Resources are looked up in the assembly and namespace of Sgs1672Dsp rather than this
        /// class, and the processor info is not used to choose between them.
        /// </summary>
        protected override ResourceManager GetDriverResourceManager(ProcessorInfo processorInfo)
        {
            return new ResourceManager(
                typeof(Sgs1672.Sgs1672Dsp).Namespace + ".Sgs1672DspResources",
                typeof(Sgs1672.Sgs1672Dsp).Assembly);
        }

        /// <summary>
        /// Proxied method
        /// </summary>
        [Proxy]
        protected virtual void ThreadSafeInitialize()
        {
            // Seeding the cache with defaults gives DriverParameters, DriverChannel and
            // DriverFilters values before any program is loaded; the structure set and
            // driver-section data are both sized to MAX_NUM_CHANS.
            CIIStrategyParams defaultCIIStrategyParameters = (CIIStrategyParams)GetDefaultParams();
            CachedParameters = defaultCIIStrategyParameters;
            moParamsDSP = new SgsDspParameters(this, MAX_NUM_CHANS);
            driverSectionData = new SgsDriverSectionData(MAX_NUM_CHANS);
        }

        /// <summary>
        /// Image names join a fixed prefix with the processor-specific suffix supplied by the base
        /// class.
        /// </summary>
        protected override string GetImageFileName(ProcessorInfo processorInfo)
        {
            return "sgs1672_" + GetDefaultDspFileNameProcessorSuffix(processorInfo.Type);
        }

        #region Driver Resource methods
        public override string GetProgramDspType(ProcessorType processorType)
        {
            return "sgs1672";
        }

        /// <summary>
        /// Loads the three static tables only when any of them is null, so later constructions and
        /// GetFilters calls reuse the first load.
        /// </summary>
        private static void LoadFilters()
        {
            if ((standardFilters == null) || (extendedLowFilters == null) || (easFilters == null))
            {
                GetFilters(out standardFilters, out extendedLowFilters, out easFilters);
            }
        }
        #endregion

        #region Driver Resource properties
        protected override string DriverResourceRootName
        {
            get { return DriverName; }
        }
        /// <summary>
        /// Joins this class's namespace with DriverName.
        /// </summary>
        protected override string DriverResourceFullName
        {
            get { return typeof(HiResDriver).Namespace + "." + DriverResourceRootName; }
        }
        /// <summary>
        /// File that BeforeRefreshDsp truncates when SPI logging is on; the name is relative, so it
        /// resolves against the process's current directory.
        /// </summary>
        protected override string SpiLogFileName
        {
            get { return "SgsParams.txt"; }
        }
        #endregion

        #region Driver Section Image
        /// <summary>
        /// The Driver Section image is highly dependent on the software Version, make sure any
        /// changes be made with an understanding of that relationship.
        /// </summary>
        public override short[] GetDriverSectionData()
        {
            // Size is 9 header words, 19 words for each of the 16 channels, and one end marker: 9
            // + 16 × 19 + 1 = 314, so idx reaches exactly the array length.
            var driverImageBufferUshorts = new ushort[314];
            var idx = 0;

            // The nine leading words are fixed constants written before the channel blocks; after
            // them idx is 9, where channel 0's block begins.
            driverImageBufferUshorts[idx++] = 0x100; // [0]
            driverImageBufferUshorts[idx++] = 0x4269; // [1]
            driverImageBufferUshorts[idx++] = 0x5068; // [2]
            driverImageBufferUshorts[idx++] = 0x6173; // [3]
            driverImageBufferUshorts[idx++] = 0x6963; // [4]
            driverImageBufferUshorts[idx++] = 0x0000; // [5]
            driverImageBufferUshorts[idx++] = 0x0003; // [6]
            driverImageBufferUshorts[idx++] = 0x0013; // [7]
            driverImageBufferUshorts[idx++] = 0x0010; // [8]

            // Channel i's block starts at word 9 + 19 × i, so channel 2 starts at 47. The 19 words
            // line up one for one with the fields SetDriverSectionData reads per group: Clip lands
            // in ulclraw, Ulcl in ulclmap, the fixed word in bpfilter1, the packed filter word in
            // bpfilter2, and so on.
            for (var i = 0; i < MAX_NUM_CHANS; i++)
            {
                driverImageBufferUshorts[idx++] = (UInt16)moParamsDSP.MapParams[i].Threshold;
                driverImageBufferUshorts[idx++] = (UInt16)moParamsDSP.MapParams[i].Mcl;
                // Clip comes from the cached strategy parameters, while the neighbouring values
                // come from moParamsDSP.MapParams.
                driverImageBufferUshorts[idx++] = (UInt16)DriverParameters.Channel(i).Clip;
                driverImageBufferUshorts[idx++] = (UInt16)moParamsDSP.MapParams[i].Ulcl;
                driverImageBufferUshorts[idx++] = (UInt16)moParamsDSP.MapParams[i].Idr;
                driverImageBufferUshorts[idx++] = (UInt16)moParamsDSP.MapParams[i].Gain;
                driverImageBufferUshorts[idx++] = 0x0940;
                // Packs the filter design into bits 0–4, a set bit 5, the EAS cutoff from bit 6
                // and the channel index from bit 10; ProcessDriverSectionData takes the design
                // back with & 0x1f and the cutoff with (>> 6) & 0xf. Example: design 2, cutoff 3,
                // channel 5 gives 2 | 32 | 192 | 5120 = 5346.
                driverImageBufferUshorts[idx++] = (UInt16)((ushort)DriverFilters.FilterDesign
                    | (1 << 5)
                    | ((ushort)DriverFilters.EasCutoff << 6)
                    | ((ushort)i << 10));
                driverImageBufferUshorts[idx++] = (UInt16)DriverChannel(i).FiltIndex;
                driverImageBufferUshorts[idx++] = 0xffff;
                // The filtmap position holds the filter index plus one, so a channel with
                // FiltIndex 0 stores 1.
                driverImageBufferUshorts[idx++] = (UInt16)(DriverChannel(i).FiltIndex + 1);
                driverImageBufferUshorts[idx++] = (UInt16)DriverChannel(i).Group;
                // Range code that ExtractFromChannelStructures turns back into an MCL divisor with
                // GetMCLdivFromLocalRange (2 → 1, 1 → 2, 0 → 4).
                driverImageBufferUshorts[idx++] = (UInt16)DriverParameters.GetChannelRange(i);
                driverImageBufferUshorts[idx++] = (UInt16)i;
                driverImageBufferUshorts[idx++] = 0xffff;
                driverImageBufferUshorts[idx++] = 0;
                driverImageBufferUshorts[idx++] = 1;
                driverImageBufferUshorts[idx++] = 0;
                // Every channel block carries the same common RectType value.
                driverImageBufferUshorts[idx++] = (UInt16)moParamsDSP.Common.RectType;
            }
            // End marker after the last channel block.
            driverImageBufferUshorts[idx++] = 0xFFFF;

            // BlockCopy reinterprets the bits, so 0xFFFF becomes −1 instead of overflowing as a
            // checked numeric cast would; the caller sees the same bit pattern as signed words.
            var driverImageBuffer = new Int16[driverImageBufferUshorts.Length];
            Buffer.BlockCopy(driverImageBufferUshorts, 0, driverImageBuffer, 0, Buffer.ByteLength(driverImageBufferUshorts));

            return driverImageBuffer;
        }

        /// <summary>
        /// The raw bit copy turns −1 back into 0xFFFF, so section tags compare against the enum
        /// values as written; a null array stays null and is passed on unchanged.
        /// </summary>
        public override void SetDriverSectionData(Int16[] driverData)
        {
            ushort[] uintDriverData = null;
            if (driverData != null)
            {
                uintDriverData = new ushort[driverData.Length];
                Buffer.BlockCopy(driverData, 0, uintDriverData, 0, System.Buffer.ByteLength(driverData));
            }
            SetDriverSectionData(uintDriverData);
        }

        /// <summary>
        /// Walks the driver section as tagged blocks until DRIVER_END_OF_SEC. A CIS block fills
        /// driverSectionData; a reserved block is skipped up to and past a zero word; any other tag
        /// ends parsing, and throws only if no CIS block has been seen yet. Reading past the end of
        /// the array raises IndexOutOfRangeException.
        /// </summary>
        private void SetDriverSectionData(ushort[] driverData)
        {
            int driverupdateaddr = 0;
            bool CISpatternfound = false;
            // driverupdateaddr always points at the next unread word; each read consumes one word.
            ushort nextSection = driverData[driverupdateaddr++];
            while (nextSection != (int)(DRIVER_SECTION.DRIVER_END_OF_SEC))
            {
                switch (nextSection)
                {
                    case (int)(DRIVER_SECTION.DRIVER_CIS):
                        {
                            CISpatternfound = true;
                            // The version word is consumed to keep the cursor aligned but plays no
                            // further part.
                            ushort version = driverData[driverupdateaddr++];
                            // numgroups blocks of 19 words follow, stored into entries
                            // 0..numgroups−1. Entries at numgroups and above keep their earlier
                            // values, and a count above 16 throws IndexOutOfRangeException from
                            // the indexer.
                            ushort numgroups = driverData[driverupdateaddr++];
                            for (int i = 0; i < numgroups; i++)
                            {
                                driverSectionData[i].thresh = driverData[driverupdateaddr++];
                                driverSectionData[i].mcl = driverData[driverupdateaddr++];
                                driverSectionData[i].ulclraw = driverData[driverupdateaddr++];
                                driverSectionData[i].ulclmap = driverData[driverupdateaddr++];
                                driverSectionData[i].idr = driverData[driverupdateaddr++];
                                driverSectionData[i].gain = driverData[driverupdateaddr++];

                                driverSectionData[i].bpfilter1 = driverData[driverupdateaddr++];

                                driverSectionData[i].bpfilter2 = driverData[driverupdateaddr++];
                                driverSectionData[i].filtindex = driverData[driverupdateaddr++];
                                driverSectionData[i].filtindexcs = driverData[driverupdateaddr++];
                                driverSectionData[i].filtmap = driverData[driverupdateaddr++];
                                driverSectionData[i].group = driverData[driverupdateaddr++];
                                driverSectionData[i].range = driverData[driverupdateaddr++];
                                driverSectionData[i].elecs1 = driverData[driverupdateaddr++];
                                driverSectionData[i].elecs2 = driverData[driverupdateaddr++];
                                driverSectionData[i].pol1 = driverData[driverupdateaddr++];
                                driverSectionData[i].pol2 = driverData[driverupdateaddr++];
                                driverSectionData[i].mode = driverData[driverupdateaddr++];
                                driverSectionData[i].recttype = driverData[driverupdateaddr++];
                            }
                            // The word after the last group block is the tag of the next section.
                            nextSection = driverData[driverupdateaddr++];
                        }
                        break;
                    case (int)(DRIVER_SECTION.DRIVER_RESERVED_SETTING):
                        // Skips words until a zero terminator, then steps past the zero so the
                        // next tag comes from the following word. Example: RESERVED, 5, 7, 0, X
                        // makes X the next tag.
                        while (driverData[driverupdateaddr] != 0)
                        {
                            driverupdateaddr++;
                        }
                        driverupdateaddr++;
                        nextSection = driverData[driverupdateaddr++];
                        break;
                    // DRIVER_AGC_SETTINGS and DRIVER_MP_SETTINGS are no longer supported
                    // DRIVER_WEIGHTING is no longer supported
                    // DRIVER_MAPPING is no longer supported
                    default:
                        // An unknown tag before any CIS block means the slot holds no usable
                        // driver section; after a CIS block, an unknown tag just stops parsing.
                        if (!CISpatternfound)
                        {
                            throw new ApplicationException("Could not find valid Driver Section info in slot being run (SetDriverSectionData)");
                        }
                        nextSection = (int)DRIVER_SECTION.DRIVER_END_OF_SEC;    // terminate while loop
                        break;
                }
            }
        }
        #endregion

        #region ICS ID
        /// <summary>
        /// While online, the getter reads two common fields from the device and rebuilds the ID;
        /// offline it returns the cached icsID. The setter splits the value with UnpackIcsID,
        /// writes it to the device only when online, and updates the cached IcsConfig and icsID in
        /// either case.
        /// </summary>
        protected override int IcsID
        {
            get
            {
                if (IsDriverOnline)
                {
                    // Extract the handles
                    Int16 nICSHigh, nICSLow;

                    // Reads into a separate CommonStructure instance rather than into
                    // moParamsDSP.Common.
                    var cachedCommon = new CommonStructure(this);

                    // Reads the two fields from which the next lines take ICSID_High and
                    // ICSID_Low.
                    cachedCommon.ReadFields(0x15, 0x2);
                    nICSHigh = cachedCommon.ICSID_High;
                    nICSLow = cachedCommon.ICSID_Low;

                    if ((nICSHigh == 0) && nICSLow == 0)
                    {
                        icsID = 0;
                    }
                    else
                    {
                        // ID = (low byte of the high word) × 256 + (bits 1–8 of the low word) / 2.
                        // Example: high 0x0012 and low 0x0068 give 18 × 256 + 104 / 2 = 4608 + 52
                        // = 4660.
                        icsID = (nICSHigh & 0x00FF) * 0x100 + (nICSLow & 0x01FE) / 2;
                    }
                }

                return icsID;
            }

            set
            {
                Int16 nICSHigh, nICSLow;

                this.UnpackIcsID(value, out nICSHigh, out nICSLow);

                if (IsDriverOnline)
                {
                    moParamsDSP.Common.ICSID_High = nICSHigh;
                    moParamsDSP.Common.ICSID_Low = nICSLow;

                    // Writes the two fields back at the same location the getter reads them from.
                    moParamsDSP.Common.WriteFields(true, 0x15, 0x2);

                    // need this since the Update ICSid needs to reset the relock variables
                    moParamsDSP.RFOptimization.WriteField(true, 17);
                }

                // Kept in the cached IcsConfig even when offline; GetIcsIDHigh and GetIcsIDLow
                // read these values when structures are built.
                DriverIcsConfig.ICSID_High = nICSHigh;
                DriverIcsConfig.ICSID_Low = nICSLow;
                icsID = value;
            }
        }

        /// <summary>
        /// Rewrites RFOptimization field 17, the same write the IcsID setter issues after changing
        /// the ID.
        /// </summary>
        protected override void ForceRelock()
        {
            moParamsDSP.RFOptimization.WriteField(true, 17);
        }

        /// <summary>
        /// Delegates to the structure set, which tests for the StimRF and RF-opt flag values that
        /// UpdateToMonitorLock writes.
        /// </summary>
        public override bool IsSetToMonitorLock()
        {
            return moParamsDSP.IsSetToMonitorLock(ConnectedProcessorType);
        }
        #endregion

        /// <summary>
        /// The list is built from the cached parameters' filter design, EAS cutoff and
        /// enabled-channel count.
        /// </summary>
        public override FilterInfo[] GetFilterList()
        {
            return GetFilters(DriverParameters);
        }

        /// <summary>
        /// Asks the DSP to fill its scratchpad. A nonzero status word yields all-zero peaks;
        /// otherwise 32 words are read from the ScratchPad map address, positive peaks from the
        /// first 16 and negative-peak bytes from the second 16.
        /// </summary>
        public override StimulationPeakData Peaks
        {
            get
            {
                Int16[] PPpos = new Int16[MAX_NUM_CHANS];
                Int16[] PPneg = new Int16[MAX_NUM_CHANS];

                // Sent with an empty argument list; the first returned word is a status, where
                // zero means the scratchpad can be read.
                UserCommandResponse result = SendUserCommand(DspOpCode.DspiReadScratchpadCmd, new Int16[] { });
                if (result.ReturnData[0] != 0)
                {
                    for (int i = 0; i <= 15; i++)
                    {
                        PPpos[i] = 0;
                        PPneg[i] = 0;
                    }
                }
                else
                {
                    int iAddrMax = GetMapAddress("ScratchPad");
                    Int16[] ppdata;
                    ReadRam(iAddrMax, 32, out ppdata);

                    // Numbers channels in group order: each group in turn hands the next counter
                    // value to every channel in it. With channels 0 and 8 in group 0 and channels
                    // 1 and 9 in group 1, they get 0, 1, 2 and 3; channels outside every group
                    // keep 0.
                    Int16[] firstChannelInGroup = new Int16[16];
                    Int16 counter = 0;
                    for (int group = 0; group < moParamsDSP.Common.NumGroups; group++)
                    {
                        for (int i = 0; i < MAX_NUM_CHANS; i++)
                        {
                            if (DriverChannel(i).Group == group)
                            {
                                firstChannelInGroup[i] = counter++;
                            }
                        }
                    }

                    // Positive peaks are taken in channel order and the index advances only over
                    // enabled channels, so the third enabled channel reads ppdata[2] whatever its
                    // channel number.
                    int firstPeakIndex = 0;
                    Int16 dacMax = DriverParameters.GetCalculatedDacMaxLevel();
                    for (int i = 0; i < MAX_NUM_CHANS; i++)
                    {
                        if (DriverChannel(i).Enabled)
                        {
                            int mclDiv = DriverParameters.GetMclDiv(i);
                            PPpos[i] = (Int16)Math.Abs(ppdata[firstPeakIndex]);
                            // Negative peak is the low byte scaled from 0–255 onto 0–dacMax, then
                            // divided by the channel's MCL divisor. Example: byte 128, dacMax 1024
                            // and divisor 2 give 128 / 255 × 1024 / 2 ≈ 257.
                            PPneg[i] = (Int16)(((ppdata[MAX_NUM_CHANS + firstChannelInGroup[i]] & 0xff) / 255.0) * dacMax / mclDiv);
                            firstPeakIndex++;
                        }
                        else
                        {
                            PPpos[i] = 0;
                            PPneg[i] = 0;
                        }
                    }

                }
                return CreateNewInstanceOfStimulationPeakData(MAX_NUM_CHANS, PPpos, PPneg);
            }
        }

        public override double GetTankVoltage()
        {
            SendUserCommand(DspOpCode.ReadTankVoltageCmd, new short[] { });

            // Register 0x20 is read after the tank-voltage command has been sent. Readings 0..255
            // map linearly onto 3..20.5 V (v = data / 255 × 17.5 + 3), so 128 gives about 11.78 V;
            // ExtractFromTankVoltageWord uses the same formula.
            Int16 data = ICSreg(0x20);
            if (data < 0)
            {
                throw new DriverException("Failed Getting Tank Voltage");
            }

            // Convert MonitorLock reading to volts
            return (data / 255.0) * 17.5 + 3;
        }

        /// <summary>
        /// Sends the address and value as a two-word argument to the ICS register write command;
        /// the response is not examined.
        /// </summary>
        [Proxy]
        protected internal virtual void Write_ICS_Reg(Int16 addr, Int16 data)
        {
            short[] icsArgument = new Int16[2];
            icsArgument[0] = addr;
            icsArgument[1] = data;
            SendUserCommand(DspOpCode.WriteHiResICSRegCmd, icsArgument);
        }

        /// <summary>
        /// Reads one ICS register; the result is the first word of the command's returned data,
        /// with no status check.
        /// </summary>
        [Proxy]
        protected internal virtual void Read_ICS_Reg(Int16 addr, out Int16 ICSdata)
        {
            UserCommandResponse userResponse;

            // Read the ICS chip register that has that address.
            userResponse = SendUserCommand(DspOpCode.ReadHiResICSRegCmd,
                new short[] { addr });

            // return that value to the caller
            ICSdata = userResponse.ReturnData[0];
        }

        /// <summary>
        /// Builds image resources for five processor types from one source path. For each type,
        /// GetImageFromFile loads the image, map, source name and version, which are added under a
        /// base key, and an image-name entry points at that key. The writer is closed at the end,
        /// so the caller cannot add to it afterwards.
        /// </summary>
        public static void WriteResourceFile(string fileNamePath, IResourceWriter imageResourceWriter)
        {
            Int16[] imageBuffer = null;
            string fileName = String.Empty;
            NameValueCollection mapData = null;

            // A driver instance with no thread is needed only to call GetImageFromFile;
            // constructing it also loads the static filters from resources.
            var driver = new HiResDriver(null);

            DspProgramInfo parameters = driver.GetImageFromFile(fileNamePath, ProcessorInfo.FindByType(ProcessorType.Milan), out imageBuffer, out mapData, out fileName);
            // The image-name key for a processor type maps to the base key under which that type's
            // image, map, source file and version are stored.
            imageResourceWriter.AddResource(Resources.ImageName(ProcessorType.Milan), "SGS1672_PSP");
            imageResourceWriter.AddResource("SGS1672_PSP_SOURCE_FILE", fileName);
            imageResourceWriter.AddResource("SGS1672_PSP", imageBuffer);
            imageResourceWriter.AddResource("SGS1672_PSP_MAP", mapData);
            imageResourceWriter.AddResource("SGS1672_PSP_VERSION", parameters.Version.ToString());

            parameters = driver.GetImageFromFile(fileNamePath, ProcessorInfo.FindByType(ProcessorType.Koel), out imageBuffer, out mapData, out fileName);
            // Koel and uKoel both map to the same BTE image, so one loaded image serves both
            // types.
            imageResourceWriter.AddResource(Resources.ImageName(ProcessorType.Koel), "SGS1672_BTE");
            imageResourceWriter.AddResource(Resources.ImageName(ProcessorType.uKoel), "SGS1672_BTE");
            imageResourceWriter.AddResource("SGS1672_BTE_SOURCE_FILE", fileName);
            imageResourceWriter.AddResource("SGS1672_BTE", imageBuffer);
            imageResourceWriter.AddResource("SGS1672_BTE_MAP", mapData);
            imageResourceWriter.AddResource("SGS1672_BTE_VERSION", parameters.Version.ToString());

            parameters = driver.GetImageFromFile(fileNamePath, ProcessorInfo.FindByType(ProcessorType.Cochlear), out imageBuffer, out mapData, out fileName);
            imageResourceWriter.AddResource(Resources.ImageName(ProcessorType.Cochlear), "SGS1672_Auria");
            imageResourceWriter.AddResource("SGS1672_Auria_SOURCE_FILE", fileName);
            imageResourceWriter.AddResource("SGS1672_Auria", imageBuffer);
            imageResourceWriter.AddResource("SGS1672_Auria_MAP", mapData);
            imageResourceWriter.AddResource("SGS1672_Auria_VERSION", parameters.Version.ToString());

            parameters = driver.GetImageFromFile(fileNamePath, ProcessorInfo.FindByType(ProcessorType.Tekla), out imageBuffer, out mapData, out fileName);
            imageResourceWriter.AddResource(Resources.ImageName(ProcessorType.Tekla), "SGS1672_TKL");
            imageResourceWriter.AddResource("SGS1672_TKL_SOURCE_FILE", fileName);
            imageResourceWriter.AddResource("SGS1672_TKL", imageBuffer);
            imageResourceWriter.AddResource("SGS1672_TKL_MAP", mapData);
            imageResourceWriter.AddResource("SGS1672_TKL_VERSION", parameters.Version.ToString());

            parameters = driver.GetImageFromFile(fileNamePath, ProcessorInfo.FindByType(ProcessorType.Naida), out imageBuffer, out mapData, out fileName);
            imageResourceWriter.AddResource(Resources.ImageName(ProcessorType.Naida), "SGS1672_NEP");
            imageResourceWriter.AddResource("SGS1672_NEP_SOURCE_FILE", fileName);
            imageResourceWriter.AddResource("SGS1672_NEP", imageBuffer);
            imageResourceWriter.AddResource("SGS1672_NEP_MAP", mapData);
            imageResourceWriter.AddResource("SGS1672_NEP_VERSION", parameters.Version.ToString());
          
            imageResourceWriter.Close();
        }

        /// <summary>
        /// Reads 32 files, 01CH.INI through 32CH.INI, one per channel count, and stores each set
        /// under its channel count.
        /// </summary>
        private static FilterSetList ReadFilterSetList(string filterSetListName, string filePath)
        {
            FilterSetList filterSetList = new FilterSetList();

            for (int i = 1; i <= 32; i++)
            {
                // The "d2" format pads to two digits: 1 gives 01CH.INI, 12 gives 12CH.INI.
                string fileName = i.ToString("d2", CultureInfo.InvariantCulture) + "CH.INI";
                FilterSet filterSet = ReadFilterSet(i, filePath, fileName);
                filterSetList.SetFilterSet(i, filterSet);
            }

            return filterSetList;
        }

        /// <summary>
        /// Expects a fixed layout: a [Filter Coefficients] header, 32 lines of n=c1,...,c15, one
        /// line that is skipped, a [Filter Corners] header, then 32 lines of n=low,high. Only the
        /// first numberOfChannels lines of each block are parsed; the rest are read and ignored.
        /// </summary>
        private static FilterSet ReadFilterSet(int numberOfChannels, string filePath, string fileName)
        {
            string fileNamePath = Path.Combine(filePath, fileName);

            FilterSet filterSet = new FilterSet(numberOfChannels);

            // The whole file is read into memory and then walked line by line.
            var streamReader = new StringReader(File.ReadAllText(fileNamePath));
            string line = streamReader.ReadLine();
            if (line != "[Filter Coefficients]")
            {
                throw new AuditoryHardwareException("Invalid filter file.  '[Filter Coefficients]' is missing.");
            }

            // Rows are sized to numberOfChannels; channel k is stored in row k−1.
            int[,] coefficient = new Int32[numberOfChannels, 15];
            int[,] corner = new Int32[numberOfChannels, 2];

            // process the coefficients
            for (int channel = 1; channel <= 32; channel++)
            {
                line = streamReader.ReadLine();
                if (channel <= numberOfChannels)
                {
                    string[] keyValueSplit = line.Split('=');
                    // Each line's key must equal its expected 1-based channel number, so lines out
                    // of order, or with a space before '=', are rejected with the line text in the
                    // message.
                    if ((keyValueSplit.Length == 2) && (keyValueSplit[0] == channel.ToString(CultureInfo.InvariantCulture)))
                    {
                        string[] coefficientArray = keyValueSplit[1].Split(',');
                        if (coefficientArray.Length == 15)
                        {
                            for (int index = 0; index < 15; index++)
                            {
                                coefficient[channel - 1, index] =
                                    Convert.ToInt32(coefficientArray[index], CultureInfo.InvariantCulture);
                            }
                        }
                        else
                        {
                            throw new AuditoryHardwareException("Invalid number of coefficient entries: " + line);
                        }
                    }
                    else
                    {
                        throw new AuditoryHardwareException("Invalid filter entry: " + line);
                    }
                }
            }

            // process the corners
            line = streamReader.ReadLine();
            // The line read just before this is discarded, so exactly one separator line must sit
            // between the coefficient block and the corners header.
            line = streamReader.ReadLine();
            if (line != "[Filter Corners]")
            {
                throw new AuditoryHardwareException("Invalid filter file.  '[Filter Corners]' is missing.");
            }

            for (int channel = 1; channel <= 32; channel++)
            {
                line = streamReader.ReadLine();
                if (channel <= numberOfChannels)
                {
                    string[] keyValueSplit = line.Split('=');
                    if ((keyValueSplit.Length == 2) && (keyValueSplit[0] == channel.ToString(CultureInfo.InvariantCulture)))
                    {
                        string[] cornerArray = keyValueSplit[1].Split(',');
                        if (cornerArray.Length == 2)
                        {
                            for (int index = 0; index < 2; index++)
                            {
                                corner[channel - 1, index] =
                                    Convert.ToInt32(cornerArray[index], CultureInfo.InvariantCulture);
                            }
                        }
                        else
                        {
                            throw new AuditoryHardwareException("Invalid number of corner entries: " + line);
                        }
                    }
                    else
                    {
                        throw new AuditoryHardwareException("Invalid filter entry: " + line);
                    }
                }
            }

            // use the data to construct a new FilterSet
            for (int channel = 1; channel <= numberOfChannels; channel++)
            {
                // Builds each FilterChannel with its 1-based channel number, a copy of its row's
                // 15 coefficients, and its lower and upper corners.
                int[] coeffs = new int[15];
                for (int index = 0; index < 15; index++)
                {
                    coeffs[index] = coefficient[channel - 1, index];
                }

                int lowerCorner = corner[channel - 1, 0];
                int upperCorner = corner[channel - 1, 1];

                FilterChannel filterChannel = new FilterChannel(channel, lowerCorner, upperCorner, coeffs);
                filterSet.SetFilterChannel(channel, filterChannel);
            }

            return filterSet;
        }

        /// <summary>
        /// Reads eight filter directories under filterPath and stores each list, flattened by
        /// ToArray, under a fixed key that GetFilters later reads back; the keys here and there
        /// must stay identical. filterPath is concatenated directly, so it needs its own trailing
        /// separator.
        /// </summary>
        public static void WriteFilterResources(string filterPath, IResourceWriter imageResourceWriter)
        {
            string path;
            FilterSetList filterSetList;
            int[][][] coefficientsAndCorners;

            // 6 channels standard electrode filters
            path = filterPath + "BUTTERWORTH_LOG350Hz-5500Hz_6_17400Hz";
            filterSetList = ReadFilterSetList("Butterworth Standard", path);
            coefficientsAndCorners = filterSetList.ToArray();
            imageResourceWriter.AddResource("FILTER_STANDARD", coefficientsAndCorners);

            // 6 channels extended low electrode filters
            path = filterPath + "BUTTERWORTH_LOG250Hz-5500Hz_6_17400Hz";
            filterSetList = ReadFilterSetList("Butterworth Extended Low", path);
            coefficientsAndCorners = filterSetList.ToArray();
            imageResourceWriter.AddResource("FILTER_EXTENDED_LOW", coefficientsAndCorners);

            // 6 channels EAS 520Hz
            path = filterPath + "Pantera_EAS_520Hz-5500Hz";
            // The six EAS lists are written in ascending cutoff order, matching easFilters slots
            // 0–5 in GetFilters.
            filterSetList = ReadFilterSetList("Butterworth EAS 520Hz", path);
            coefficientsAndCorners = filterSetList.ToArray();
            imageResourceWriter.AddResource("FILTER_EAS_520HZ", coefficientsAndCorners);

            // 6 channels EAS 690Hz
            path = filterPath + "Pantera_EAS_690Hz-5500Hz";
            filterSetList = ReadFilterSetList("Butterworth EAS 690Hz", path);
            coefficientsAndCorners = filterSetList.ToArray();
            imageResourceWriter.AddResource("FILTER_EAS_690HZ", coefficientsAndCorners);

            // 6 channels EAS 850Hz
            path = filterPath + "Pantera_EAS_850Hz-5500Hz";
            filterSetList = ReadFilterSetList("Butterworth EAS 850Hz", path);
            coefficientsAndCorners = filterSetList.ToArray();
            imageResourceWriter.AddResource("FILTER_EAS_850HZ", coefficientsAndCorners);

            // 6 channels EAS 1010Hz
            path = filterPath + "Pantera_EAS_1010Hz-5500Hz";
            filterSetList = ReadFilterSetList("Butterworth EAS 1010Hz", path);
            coefficientsAndCorners = filterSetList.ToArray();
            imageResourceWriter.AddResource("FILTER_EAS_1010HZ", coefficientsAndCorners);

            // 6 channels EAS 1190Hz
            path = filterPath + "Pantera_EAS_1190Hz-5500Hz";
            filterSetList = ReadFilterSetList("Butterworth EAS 1190Hz", path);
            coefficientsAndCorners = filterSetList.ToArray();
            imageResourceWriter.AddResource("FILTER_EAS_1190HZ", coefficientsAndCorners);

            // 6 channels EAS 1540Hz
            path = filterPath + "Pantera_EAS_1540Hz-5500Hz";
            filterSetList = ReadFilterSetList("Butterworth EAS 1540Hz", path);
            coefficientsAndCorners = filterSetList.ToArray();
            imageResourceWriter.AddResource("FILTER_EAS_1540HZ", coefficientsAndCorners);

            imageResourceWriter.Close();
        }

        /// <summary>
        /// Loads the embedded lists written by WriteFilterResources. The out parameters share the
        /// names of the static fields; LoadFilters passes those fields, so they are assigned
        /// through these outs.
        /// </summary>
        private static void GetFilters(out FilterSetList standardFilters, out FilterSetList extendedLowFilters, out FilterSetList[] easFilters)
        {
            string resourceName = typeof(HiResDriver).Namespace + ".HiResDriverFilters";
            Assembly myAssembly = typeof(HiResDriver).Assembly;
            ResourceManager filterResourceManager = new ResourceManager(resourceName, myAssembly);

            // standard butterworth filters
            // initialize them to null first to eliminate the C# warning "use of 
            // unassigned local variables"
            standardFilters = null;
            extendedLowFilters = null;
            // Six slots, one per EAS cutoff; GetFilterSetList maps cutoff value n to slot n−1.
            easFilters = new FilterSetList[6];

            int[][][] coefficientsAndCorners = (int[][][])filterResourceManager.GetObject("FILTER_STANDARD");
            standardFilters = new FilterSetList(coefficientsAndCorners);

            // extended low butterworth filters
            coefficientsAndCorners = (int[][][])filterResourceManager.GetObject("FILTER_EXTENDED_LOW");
            extendedLowFilters = new FilterSetList(coefficientsAndCorners);

            // EAS 520Hz butterworth filters
            coefficientsAndCorners = (int[][][])filterResourceManager.GetObject("FILTER_EAS_520HZ");
            easFilters[0] = new FilterSetList(coefficientsAndCorners);

            // EAS 690Hz butterworth filters
            coefficientsAndCorners = (int[][][])filterResourceManager.GetObject("FILTER_EAS_690HZ");
            easFilters[1] = new FilterSetList(coefficientsAndCorners);

            // EAS 850Hz butterworth filters
            coefficientsAndCorners = (int[][][])filterResourceManager.GetObject("FILTER_EAS_850HZ");
            easFilters[2] = new FilterSetList(coefficientsAndCorners);

            // EAS 1010Hz butterworth filters
            coefficientsAndCorners = (int[][][])filterResourceManager.GetObject("FILTER_EAS_1010HZ");
            easFilters[3] = new FilterSetList(coefficientsAndCorners);

            // EAS 1190Hz butterworth filters
            coefficientsAndCorners = (int[][][])filterResourceManager.GetObject("FILTER_EAS_1190HZ");
            easFilters[4] = new FilterSetList(coefficientsAndCorners);

            // EAS 1540Hz butterworth filters
            coefficientsAndCorners = (int[][][])filterResourceManager.GetObject("FILTER_EAS_1540HZ");
            easFilters[5] = new FilterSetList(coefficientsAndCorners);
        }

        /// <summary>
        /// Standard and ExtendedLow ignore easCutoff. Eas needs a cutoff value from 1 to 6, so
        /// cutoff 3 selects easFilters[2]; any other cutoff or design throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static FilterSetList GetFilterSetList(
            FilterDesignType filterDesign, EasCutoffFrequency easCutoff)
        {
            switch (filterDesign)
            {
                case FilterDesignType.Standard:
                    return standardFilters;
                case FilterDesignType.ExtendedLow:
                    return extendedLowFilters;
                case FilterDesignType.Eas:
                    int easIndex = (int)easCutoff;
                    if ((easIndex < 1) || (easIndex > 6))
                    {
                        throw new ArgumentOutOfRangeException("EasCutoff", easCutoff, "in HiResDriver:GetFilterSetList");
                    }

                    return easFilters[easIndex - 1];
            }

            throw new ArgumentOutOfRangeException("FilterSet", filterDesign, "in HiResDriver:GetFilterSetList");
        }

        /// <summary>
        /// Returns the set built for exactly that channel count; the lists hold sets for 1 to 32
        /// channels, as ReadFilterSetList wrote them.
        /// </summary>
        private static FilterSet GetFilterSet(
            FilterDesignType filterDesign, EasCutoffFrequency easCutoff, int channels)
        {
            FilterSetList filterSetList = GetFilterSetList(filterDesign, easCutoff);
            return filterSetList.GetFilterSet(channels);
        }

        #region Driver Structure methods
        // The server calls this method, so we know that the Driver.Structure is initialized
        public override DumpStructure GetDspParameterDump()
        {
            return moParamsDSP.GetStructureDump();
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Clamps Data into [Min, Max]; for example, MinMax(300, 0, 255) is 255.
        /// </summary>
        private static int MinMax(int Data, int Min, int Max)
        {
            if (Data < Min) return Min;
            if (Data > Max) return Max;
            return Data;
        }

        /// <summary>
        /// Finds the largest M across channels, each first clamped between its T and 2048, and
        /// picks the smallest DAC range code that covers it: ≥ 512 gives 15, ≥ 256 gives 7, ≥ 128
        /// gives 3, otherwise 1. dacMax comes from the same code; for example, a largest M of 300
        /// gives code 7 and dacMax 1024.
        /// </summary>
        private int GetDacRange(CIIStrategyParams parameters, out int dacMax)
        {
            int maxAmpli = 0;
            for (int i = 0; i < parameters.NumberOfChannels; ++i)
            {
                // MinMax raises an M below T up to T, so a threshold above M counts toward the
                // maximum.
                maxAmpli = Math.Max(maxAmpli, MinMax(parameters.Channel(i).M, parameters.Channel(i).T, 2048));
            }

            int dacRange;
            if (maxAmpli >= 512)
            {
                dacRange = 15;
            }
            else if (maxAmpli >= 256)
            {
                dacRange = 7;
            }
            else if (maxAmpli >= 128)
            {
                dacRange = 3;
            }
            else
            {
                dacRange = 1;
            }
            dacMax = GetDacMaxFromDacRange(dacRange);
            return dacRange;
        }

        /// <summary>
        /// Codes 1, 3, 7 and 15 double the maximum from 256 up to 2048;
        /// ExtractFromChannelStructures uses this to turn Common.DACrange back into dacMax. Any
        /// other code throws.
        /// </summary>
        private static int GetDacMaxFromDacRange(int dacRange)
        {
            switch (dacRange)
            {
                case 1:
                    return 256;
                case 3:
                    return 512;
                case 7:
                    return 1024;
                case 15:
                    return 2048;
            }
            throw new ArgumentOutOfRangeException("dacRange", dacRange, "bad value for dacRange argument in GetDacMaxFromDacRange");
        }

        /// <summary>
        /// Inverse of DivToRangeField: range field 2, 1 or 0 gives divisor 1, 2 or 4; other values
        /// throw.
        /// </summary>
        private static int GetMCLdivFromLocalRange(int localrange)
        {
            switch (localrange)
            {
                case 2:
                    return 1;
                case 1:
                    return 2;
                case 0:
                    return 4;
            }
            throw new ArgumentOutOfRangeException("localrange", localrange, "bas value for localrange in GetMCLdivFromLocalRange");
        }

        /// <summary>
        /// MCL of at least dacMax / 4 gives divisor 1, at least dacMax / 8 gives 2, otherwise 4.
        /// With dacMax 1024, MCL 300 gives 1, 200 gives 2 and 100 gives 4.
        /// </summary>
        private int GetMCLdiv(int mcl, int dacMax)
        {
            if (mcl >= dacMax / 4)
            {
                return 1;
            }
            if (mcl >= dacMax / 8)
            {
                return 2;
            }
            return 4;
        }
        #endregion

        /// <summary>
        /// Any divisor other than 1, 2 or 4 throws.
        /// </summary>
        private static int DivToRangeField(int mcldiv)
        {
            int range;                                   // 2=full, 1=half, 0=quarter

            switch (mcldiv)
            {
                case 1:
                    range = 2;                  // full range
                    break;
                case 2:
                    range = 1;                  // half range
                    break;
                case 4:
                    range = 0;                  // quarter range
                    break;
                default:
                    throw new ArgumentOutOfRangeException("mcldiv", mcldiv, "in routine DivToRangeField");
            }
            return range;
        }

        /// <summary>
        /// Maps range field 0, 1 or 2 to the one-hot value 1, 2 or 4 stored in the channel's
        /// Enabled field; UpdateChannelStructure checks the result against 0..4.
        /// </summary>
        private static int EnableField(int range)
        {
            switch (range)
            {
                case 0:
                    return 1;
                case 1:
                    return 2;
                case 2:
                    return 4;
            }
            throw new ArgumentOutOfRangeException("range", range, "in routine EnableField");
        }

        /// <summary>
        /// Pushes the cached parameters through the shared refresh path, using this driver's
        /// structure set.
        /// </summary>
        protected override void RefreshDsp(GenericStructureDriver.WriteMode writeMode)
        {
            RefreshDsp(DriverParameters, moParamsDSP, writeMode);
        }

        #region Structure Specific RefreshDsp methods
        /// <summary>
        /// With SPI logging on, truncates the log file to empty and forces CreateNewFile mode; that
        /// mode makes WriteRequiresStopStim return true and makes Write invalidate the pulse table.
        /// </summary>
        protected override void BeforeRefreshDsp(ref GenericStructureDriver.WriteMode writeMode)
        {
            if (IsSpiLoggingEnabled)
            {
                var outfile = new StreamWriter(SpiLogFileName);
                outfile.Close();

                // force a stop stim
                writeMode = GenericStructureDriver.WriteMode.CreateNewFile;
            }
        }

        /// <summary>
        /// SPI logging is turned off after every refresh, so each logged refresh must enable it
        /// again; the event is raised only when it has subscribers.
        /// </summary>
        protected override void AfterRefreshDsp(StrategyParams parameters)
        {
            IsSpiLoggingEnabled = false;
            if (RefreshDSPcompleted != null)
            {
                RefreshDSPcompleted(this, new EventArgs());
            }
        }
        #endregion

        #region Extraction methods

        /// <summary>
        /// Starts from defaults, reads every structure from the device, extracts them together with
        /// the last parsed driver-section data, and caches a clone. If SetDriverSectionData has not
        /// run, the freshly constructed driver-section entries, all zero, are used.
        /// </summary>
        protected override void RefreshFromDsp()
        {
            CIIStrategyParams extractedStrategyParams = (CIIStrategyParams)GetDefaultParams();

            // Pantera-like structures are read only for those processor types.
            moParamsDSP.Read(ConnectedProcessorType);
            moParamsDSP.Extract(extractedStrategyParams, driverSectionData, ConnectedProcessorType);

            DriverParameters = (CIIStrategyParams)(extractedStrategyParams.Clone());
        }

        #endregion

        #region Validate methods

        protected override void ValidateDspParameters()
        {
        }

        /// <summary>
        /// Reads only the first 16 records of the array passed in.
        /// </summary>
        private void ReadMapRecords(MapRecordStructure[] mapRecords)
        {
            for (Int16 i = 0; i < 16; i++)
            {
                mapRecords[i].Read();
            }
        }

        /// <summary>
        /// Reads every group structure in the array.
        /// </summary>
        private void ReadGroups(GroupStructure[] groups)
        {
            for (Int16 i = 0; i < groups.Length; i++)
            {
                groups[i].Read();
            }
        }
        #endregion

        #region Driver helpers
        /// <summary>
        /// Typed view of the base class's CachedParameters; the cast throws InvalidCastException
        /// when the cache holds another StrategyParams type.
        /// </summary>
        private CIIStrategyParams DriverParameters
        {
            get
            {
                return (CIIStrategyParams)CachedParameters;
            }

            set
            {
                CachedParameters = value;
            }
        }

        private StrategyCommon DriverCommon
        {
            get
            {
                return CachedParameters.Common;
            }

            set
            {
                CachedParameters.Common = value;
            }
        }

        private CIIStrategyFilters DriverFilters
        {
            get
            {
                return (CIIStrategyFilters)CachedParameters.Filters;
            }
        }

        private CIIStrategyIcsConfig DriverIcsConfig
        {
            get
            {
                return (CIIStrategyIcsConfig)CachedParameters.IcsConfig;
            }
        }

        private StrategyChannel DriverChannel(int channelNumber)
        {
            return CachedParameters.Channel(channelNumber);
        }

        private GroupDataStructure DriverGroups
        {
            get
            {
                return moParamsDSP.GroupData;
            }
        }
        #endregion

        #region MAPcommands methods
        /// <summary>
        /// Writes the cached parameters in CreateNewFile mode, for which WriteRequiresStopStim
        /// returns true.
        /// </summary>
        internal void SetParams()
        {
            SetParams(DriverParameters, GenericStructureDriver.WriteMode.CreateNewFile);
        }
        #endregion

        /// <summary>
        /// Computes group data from the stimulation's Paired flag and rejects AutoVoltage RF
        /// optimization. It then copies the group count and each channel's group and filter index
        /// back into the parameters, so the pulse-table build sees the same groups. The Stimulation
        /// cast throws if it is not HiResStimulation.
        /// </summary>
        protected override void PreprocessParams(StrategyParams parameters)
        {
            HiResStimulation stimulation = (HiResStimulation)parameters.Stimulation;
            moParamsDSP.GroupData = new GroupDataStructure(parameters, stimulation.Paired);

            var ciiParameters = parameters as CIIStrategyParams;
            // A parameter object that is not CIIStrategyParams skips the AutoVoltage check instead
            // of failing.
            if ((ciiParameters != null) && (ciiParameters.Common.EnableRFOptFlag == RFOptType.AutoVoltage))
            {
                throw new DriverException("AutoVoltage is not supported by this driver/strategy");
            }

            UpdateGroups(parameters, moParamsDSP.GroupData);
        }

        /// <summary>
        /// Overwrites Group and FiltIndex for the first 16 channels from the computed group data.
        /// </summary>
        private void UpdateGroups(StrategyParams parameters, GroupDataStructure groupData)
        {
            parameters.Common.NumGroups = groupData.NumGroups;
            for (int i = 0; i < 16; i++)
            {
                parameters.Channels[i].Group = groupData.Groups[i];
                parameters.Channels[i].FiltIndex = groupData.FilterIndices[i];
            }
        }

        /// <summary>
        /// Each call returns a newly built default object, so callers may change it freely.
        /// </summary>
        public override StrategyParams GetDefaultParams()
        {
            return DefaultParams;
        }

        public override int CalculateRepetitionRate(StrategyParams parameters)
        {
            return CalculateRepRate(parameters);
        }

        public static CIIStrategyParams DefaultParams
        {
            get
            {
                return new CIIStrategyParams(MIN_UI, MAX_UI, false);
            }
        }

        #region ChannelConfigurationVerifier

        public override ChannelConfigurationVerifier GetChannelVerifier()
        {
            return new HiResChannelConfigurationVerifier();
        }

        protected override bool SupportsGemini
        {
            get
            {
                return true;
            }
        }

        protected override bool SupportsEasFilters
        {
            get
            {
                return true;
            }
        }
        #endregion ChannelConfigurationVerifier

        #region Strategy specific calculations
        /// <summary>
        /// Frame length is the sum over groups of two pulse widths plus the inter-pulse interval,
        /// each times UpdateInterval. It is padded in steps of UpdateInterval to at least 216,
        /// converted to microseconds and inverted. Example: 8 groups with pulse width 2 and IPI 0
        /// at interval 12 give 8 × 48 = 384, 384 × 0.898 ≈ 344.8 µs, about 2900 frames per second.
        /// </summary>
        public static int CalculateRepRate(StrategyParams strategyParams)
        {
            HiResStimulation stimulation = (HiResStimulation)strategyParams.Stimulation;
            GroupDataStructure groupData = new GroupDataStructure(strategyParams, stimulation.Paired);

            Int64 icsFrameLength = 0;
            for (int i = 0; i < groupData.NumGroups; i++)
            {
                for (int j = 0; j < 16; j++)
                {
                    // This assumes a paired stimulus.  The pulse width and IPD should be
                    // the same on all the channels in a group.
                    if (groupData.Groups[j] == i)
                    {
                        Int64 thisPairPulseWidth = 2 * groupData.GroupPulseWidth(i) * (Int64)strategyParams.IcsConfig.UpdateInterval;
                        Int64 thisGroupIpd = groupData.GroupIpi(i) * (Int64)strategyParams.IcsConfig.UpdateInterval;
                        icsFrameLength += thisPairPulseWidth + thisGroupIpd;
                        // Stops at the first member of the group, so each group adds its length
                        // once however many channels it holds.
                        break;
                    }
                }
            }

            // Adjust the ICSFrameLength so it is equal or larger than 216us
            while (icsFrameLength < 216)
            {
                // Pads in whole update intervals; with interval 12, a frame of 200 becomes 212,
                // then 224.
                icsFrameLength += strategyParams.IcsConfig.UpdateInterval;
            }

            // The 0.898 is the ICS bit time in us
            double repRateInverseInSeconds = icsFrameLength * FittingConstants.MicrosecondsPerBaseUpdateInterval / 1000000.0;

            // Convert.ToInt32 rounds to the nearest integer, with halves going to the even value.
            return Convert.ToInt32(1 / repRateInverseInSeconds);
        }

        public static int CalculateVirtualChannelCount(StrategyParams fp)
        {
            return fp.NumberOfEnabledChannels;
        }

        public static FilterInfo[] GetFilters(StrategyParams fp)
        {
            // Ensures the static tables are loaded even when no driver instance has been
            // constructed.
            LoadFilters();

            var result = new FilterInfo[16];
            FilterSet filterSet = GetFilterSet(
                ((CIIStrategyFilters)fp.Filters).FilterDesign,
                ((CIIStrategyFilters)fp.Filters).EasCutoff,
                fp.NumberOfEnabledChannels);

            // Enabled channels take the filter-set entries in order: with channels 0, 2 and 5
            // enabled, they get entries 0, 1 and 2, and every other channel gets
            // FilterInfo.Disabled.
            int firstValidChannelIndex = 0;
            for (int i = 0; i < 16; ++i)
            {
                if (fp.Channel(i).Enabled)
                {
                    FilterChannel filterChannel = filterSet.FilterChannel(firstValidChannelIndex);
                    result[i] = new FilterInfo(filterChannel.LowFrequencyCorner, filterChannel.HighFrequencyCorner, true);
                    ++firstValidChannelIndex;
                }
                else
                {
                    result[i] = FilterInfo.Disabled;
                }
            }
            return result;
        }

        /// <summary>
        /// Static helper that rebuilds the group layouts for sequential and paired firing; the
        /// private constructor prevents instances.
        /// </summary>
        private class StrategyCalculator
        {
            private StrategyCalculator()
            {
            }

            /// <summary>
            /// Tries the sequential layout first, then the paired one, and returns whichever equals
            /// the given groups exactly; if neither matches, it throws. When both match, as with a
            /// single enabled channel, sequential wins.
            /// </summary>
            internal static bool DetermineIfPaired(bool[] channelEnabled, Int16[] channelGroup, Int16[] channelFiltIndex)
            {
                Int16[] seqGroup;
                Int16[] seqIdx;

                GetStrategyGroups(false, channelEnabled, out seqIdx, out seqGroup);
                if (CompareGroups(channelGroup, seqGroup))
                {
                    return false;
                }

                GetStrategyGroups(true, channelEnabled, out seqIdx, out seqGroup);
                if (CompareGroups(channelGroup, seqGroup))
                {
                    return true;
                }

                throw new DriverException("Program has firing order not consistent with either sequential or paired.");
            }

            /// <summary>
            /// Gives enabled channels filter indices 0, 1, 2… in order and disabled ones 15, then
            /// deals groups round-robin over the enabled channels. Sequential firing uses one group
            /// per enabled channel; paired firing uses ceil(n/2), so 6 enabled channels get groups
            /// 0,1,2,0,1,2. Returns the group count.
            /// </summary>
            internal static int GetStrategyGroups(bool isPaired, bool[] channelEnabled, out Int16[] channelFilterIndices, out Int16[] channelGroups)
            {
                channelGroups = new Int16[16];
                channelFilterIndices = new Int16[16];
                Int16 lastFilterIndex = 0;

                for (int i = 0; i < 16; i++)
                {
                    channelFilterIndices[i] = (channelEnabled[i]) ? lastFilterIndex : (Int16)15;
                    // lastFilterIndex ends as the count of enabled channels.
                    lastFilterIndex += (Int16)(channelEnabled[i] ? 1 : 0);
                }

                Int16 numChanGroups = isPaired ? Convert.ToInt16(Math.Ceiling(Convert.ToDouble(lastFilterIndex) / 2.0)) : lastFilterIndex;
                Int16 curChanGroup = 0;

                for (int j = 0; j < 16; j++)
                {
                    if (channelEnabled[j])
                    {
                        channelGroups[j] = curChanGroup;
                        // The modulo runs only for enabled channels, so with none enabled the zero
                        // group count is never used as a divisor.
                        curChanGroup = (Int16)((curChanGroup + 1) % numChanGroups);
                    }
                    else
                    {
                        // Disabled channels get group 15, the same marker used for their filter
                        // index.
                        channelGroups[j] = 15;
                    }
                }

                return numChanGroups;
            }

            private static bool CompareGroups(Int16[] firstGroups, Int16[] secondGroups)
            {
                // Both arrays must hold exactly 16 entries, otherwise this throws; the result is
                // true only when every position matches.
                if (firstGroups.Length != 16 || firstGroups.Length != secondGroups.Length)
                {
                    throw new DriverException("Invalid sizes for group arrays passed into CompareGroups");
                }

                for (int i = 0; i < 16; i++)
                {
                    if (firstGroups[i] != secondGroups[i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        #endregion Strategy specific calculations

        #region Wolverine
        protected override string GetWolverineImageFileName(ProcessorInfo processorInfo)
        {
            return "sgs1672Wolverine_" + GetDefaultDspFileNameProcessorSuffix(processorInfo.Type);
        }

        /// <summary>
        /// Map data is returned only while online; offline callers get null.
        /// </summary>
        public override NameValueCollection[] GetWolverineMapDataX()
        {
            if (IsOnline)
            {
                return mapDataX;
            }
            return null;
        }

        public override NameValueCollection[] GetWolverineMapDataY()
        {
            if (IsOnline)
            {
                return mapDataY;
            }
            return null;
        }

        /// <summary>
        /// Looks the symbol up in the X map of the given DSP, then in the Y map, and parses the
        /// first value as a base-10 integer. The first matching key wins, and INVALID_ADDRESS is
        /// returned when neither map has the symbol.
        /// </summary>
        public override int GetWolverineMapAddress(string symbol, int DspIndex)
        {
            int address = INVALID_ADDRESS;
            for (int i = 0; i < mapDataX[DspIndex].Count; i++)
            {
                if (symbol == mapDataX[DspIndex].GetKey(i).ToString())
                {
                    address = Convert.ToInt32(mapDataX[DspIndex].GetValues(i)[0], 10);
                    break;
                }
            }

            if (INVALID_ADDRESS == address)
            {
                for (int i = 0; i < mapDataY[DspIndex].Count; i++)
                {
                    if (symbol == mapDataY[DspIndex].GetKey(i).ToString())
                    {
                        address = Convert.ToInt32(mapDataY[DspIndex].GetValues(i)[0], 10);
                        break;
                    }
                }
            }

            return address;
        }
        #endregion

        #region Pantera connection state
        public override bool AlternateIcsIdEnabled
        {
            get
            {
                return ProcessorInfo.IsPanteraLike(ConnectedProcessorType);
            }
        }

        /// <summary>
        /// Reads the status word and returns its bit 0; a response that fails HasValidResult throws
        /// with its result code.
        /// </summary>
        public virtual bool IsComPilotLinked()
        {
            UserCommandResponse response = SendUserCommand(DspOpCode.ReadPalioStatusCmd, new short[] { });
            if (!response.HasValidResult(true, true))
            {
                throw new AuditoryHardwareException("Palio read failed (" + response.ResultCode.ToString() + ").");
            }

            return (response[0] & 1) > 0;
        }
        #endregion

        /// <summary>
        /// The update-interval bounds match MIN_UI and MAX_UI, and the microsecond factor equals
        /// SgsDspParameters.ICSBitTimeUs.
        /// </summary>
        internal class FittingConstants
        {
            /// <summary>
            /// CalculateRepRate converts frame lengths in update-interval counts to microseconds
            /// with this factor.
            /// </summary>
            public const double MicrosecondsPerBaseUpdateInterval = 0.8979591836734694; // us
            public const int MinimumUpdateInterval = 12; // counts of base update interval
            public const int MaximumUpdateInterval = 255; // counts of base update interval
            public const Int16 MaximumStimulationLevelInMicroamps = 2040; // uA
            public const double MaximumStimulationLevelInClinicalUnits = 6000; // cu
            public const Int16 DisabledClippingLevelInMicroamps = 2040; // uA
            public const Int16 MaximumClippingLevelInMicroamps = 2039; // uA
            public const double ClinicalUnitsPerPicoCoulomb = 0.012851009591049404; // cu/pC
        }

        /// <summary>
        /// One parsed channel block of the driver section; the fields are in the order
        /// SetDriverSectionData reads them.
        /// </summary>
        private sealed class SgsDriverSectionChannel
        {
            public UInt16 thresh;
            public UInt16 mcl;
            public UInt16 ulclraw;
            public UInt16 ulclmap;
            public UInt16 idr;
            public UInt16 gain;
            public UInt16 bpfilter1;
            public UInt16 bpfilter2;
            public UInt16 filtindex;
            public UInt16 filtindexcs;
            public UInt16 filtmap;
            public UInt16 group;
            public UInt16 range;
            public UInt16 elecs1;
            public UInt16 elecs2;
            public UInt16 pol1;
            public UInt16 pol2;
            public UInt16 mode;
            public UInt16 recttype;

            /// <summary>
            /// Passes mcl before thresh and ulclmap before ulclraw; the order must match
            /// MapParamsStructure's constructor parameters.
            /// </summary>
            public MapParamsStructure MapParams
            {
                get
                {
                    return new MapParamsStructure(
                        mcl,
                        thresh,
                        ulclmap,
                        ulclraw,
                        gain,
                        idr);
                }
            }
        }

        /// <summary>
        /// Every entry is created up front, so SetDriverSectionData can assign fields without null
        /// checks.
        /// </summary>
        private sealed class SgsDriverSectionData : DriverSectionData
        {
            private SgsDriverSectionChannel[] channelData;

            public SgsDriverSectionData(int NumberOfChannels)
            {
                channelData = new SgsDriverSectionChannel[NumberOfChannels];

                for (int i = 0; i < NumberOfChannels; i++)
                {
                    channelData[i] = new SgsDriverSectionChannel();
                }
            }

            /// <summary>
            /// Valid indices are 0..NumberOfChannels−1; others throw IndexOutOfRangeException.
            /// </summary>
            public SgsDriverSectionChannel this[int channelNumber]
            {
                get { return channelData[channelNumber]; }
            }
        }

        /// <summary>
        /// inner class <c>Structure</c> holds the structures for one USPL version
        /// see <see cref="GenericStructureDriver.GenericStructure"/>
        /// </summary>
        /// <remarks>
        /// In general, any structure in the hi-res driver can be read/write with a 
        /// four byte offset of the same value for different software versions. (excluding 
        /// the Pantera structures which are version 10.0 or later).  However, different 
        /// structures read by different strategies will not have any offsets.
        /// 
        /// If any structure is being used with new or conflicting types, a new version of 
        /// this class should be created and inherit some (or all) structures from the previous 
        /// implementation.  This will keep the clients using the new driver and keep the older 
        /// drivers unchanged
        /// 
        /// 
        /// SO
        /// 
        /// You must not add new fields to this class.
        /// </remarks>
        private class SgsDspParameters : NG2DspParameters
        {
            /// <summary>
            /// Starting calibration interval; UpdatePulseTableAndRelatedStructures raises it until
            /// pauses × interval reaches 216.
            /// </summary>
            private const int HiResCalibrationUpdateInterval = 12;
            private const double ICSBitTimeUs = 0.8979591836734694;
            /// <summary>
            /// Amplitude slot count: it sizes the electrode index table and sets the pulse-table
            /// balance check, the SEQzeroes count and AmplitudeWords1.
            /// </summary>
            private const int HiResNumAmplitudes = 16;
            /// <summary>
            /// Splits idle frame time into whole NOP words and leftover gap bits in
            /// UpdateFrameDescriptorParams.
            /// </summary>
            private const int BitsPerAmplitude = 12;
            private const int MinimumNumberOfNops = 2;

            /// <summary>
            /// Kept here so the monitor-lock and Pantera-like code can query the driver's state and
            /// capabilities.
            /// </summary>
            public GenericStructureDriver Driver;

            // Pantera, USPL Version 8.0
            public GroupDataStructure GroupData;
            public FilterCoefficientsStructure[] FilterCoefficients;
            public MrfControlStructure MrfControl;
            public PulseTableStructure PulseTable;
            public MapRecordStructure[] MapRecords;
            public EnvelopeDetectionFunctionStructure EnvelopeDetectionFunction;
            public EnvelopeScalingFunctionStructure EnvelopeScalingFunction;
            public RFOptimizationStructure RFOptimization;

            // Pantera
            public PalioParamsStructure PalioParams;
            public PalioGainParamsStructure[] PalioGainParams;
            public PalioSoundParamsStructure PalioSoundParams;
            public List<InternalAlarmsStructure> InternalAlarms;
            public FrameDescrParamsStructure FrameDescrParams;
            public SlotParamsStructure SlotParams;
            public PalioAudioParamsStructure PalioAudioParams;

            /// <summary>
            /// Builds every structure up front: NumberOfChannels + 3 filter-coefficient blocks,
            /// twice as many map records as channels, and the Pantera-like structures, whatever the
            /// connected processor.
            /// </summary>
            public SgsDspParameters(GenericStructureDriver driver, int numberOfChannels)
                : base(driver, numberOfChannels)
            {
                Driver = driver;

                FilterCoefficients = new FilterCoefficientsStructure[NumberOfFilterCoefficients];
                for (int i = 0; i < NumberOfFilterCoefficients; i++)
                {
                    FilterCoefficients[i] = new FilterCoefficientsStructure(driver, i);
                }

                MrfControl = new MrfControlStructure(driver);

                PulseTable = new PulseTableStructure(driver);

                // 32 map records for 16 channels; the address fill in
                // UpdatePulseTableAndRelatedStructures walks all 32.
                MapRecords = new MapRecordStructure[2 * numberOfChannels];
                for (int i = 0; i < 2 * numberOfChannels; i++)
                {
                    MapRecords[i] = new MapRecordStructure(driver, i);
                }

                EnvelopeDetectionFunction = new EnvelopeDetectionFunctionStructure(driver);
                EnvelopeScalingFunction = new EnvelopeScalingFunctionStructure(driver);
                RFOptimization = new RFOptimizationStructure(driver);

                PanteraPartOfConstructor(driver);
            }

            #region Helper methods
            public int NumberOfFilterCoefficients
            {
                get
                {
                    // Three more coefficient blocks than channels, so 19 for 16 channels.
                    return base.NumberOfChannels + 3;
                }
            }
            #endregion

            /// <summary>
            /// Fills the structures in a fixed order: common and groups, envelope functions only
            /// off the Pantera platform, then filters, MRF control, channels, the pulse table with
            /// map records and stim flags, RF optimization, and the Pantera-like extras. The
            /// monitor-lock override comes last, so it can overwrite StimRF and the RF-opt flag.
            /// </summary>
            public override void Update(GenericStructureDriver driver, StrategyParams parameters, ProcessorType processorType)
            {
                if (driver.IsDisconnectedStructureCaptureEnabled)
                {
                    Common.ReconfigureForDisconnectedUse();
                }

                CIIStrategyParams CIIParams = (CIIStrategyParams)parameters;
                UpdateCommonStructure(parameters, processorType, false);
                UpdateGroupStructure(parameters);
                if (GetProcessorPlatform(processorType) != DSPPlatformType.Pantera)
                {
                    UpdateEnvelopeDetectionFunctionStructure(driver, EnvelopeDetectionFunction, CIIParams);
                    UpdateEnvelopeScalingFunctionStructure(driver, EnvelopeScalingFunction, CIIParams);
                }
                UpdateFilterCoefficientsStructure(FilterCoefficients, CIIParams);
                UpdateMrfControlStructure(driver, MrfControl, parameters.NumberOfEnabledChannels);
                UpdateChannelStructure(this, CIIParams);
                UpdatePulseTableAndRelatedStructures(driver, this, CIIParams, processorType);

                // A changed pulse table is checked for balance and dumped from a copy of exactly
                // PulseTableWordCount words.
                if (PulseTable.DirtyFieldCount > 0)
                {
                    Int16[] tempPulseTable = new Int16[PulseTable.PulseTableWordCount];
                    Array.Copy(PulseTable.Data, tempPulseTable, tempPulseTable.Length);
                    VerifyPulseTableBalance(tempPulseTable, HiResNumAmplitudes);
                    DumpPulseTableAndRelatedInfo("HiRes", CIIParams.HiResStimulation.Paired, tempPulseTable);
                }

                UpdateRFOptStructure(this, CIIParams, processorType);

                if (ProcessorInfo.IsPanteraLike(processorType))
                {
                    UpdatePantera(parameters.Common, processorType);
                }

                UpdateToMonitorLock(processorType);
            }

            /// <summary>
            /// When monitor lock is active, forces StimRF to 15 and turns RF optimization off at
            /// high power, which is the state IsSetToMonitorLock tests for.
            /// </summary>
            private void UpdateToMonitorLock(ProcessorType processorType)
            {
                if (Driver.IsMonitorLockActive())
                {
                    Common.StimRF = 15;
                    RFOptimization.EnableRFOptFlag = GetEnableRFOptFlagWord(
                        RFOptType.Off,
                        PowerModeType.High,
                        processorType);
                }
            }

            /// <summary>
            /// True when StimRF is 15 and the low five bits of the RF-opt flag equal HighPowerFlag
            /// on the Pantera and Raystar platforms, or zero on all others.
            /// </summary>
            public override bool IsSetToMonitorLock(ProcessorType processorType)
            {
                int relevantHighPowerMask;
                if ((GetProcessorPlatform(processorType) == DSPPlatformType.Pantera) ||
                    (GetProcessorPlatform(processorType) == DSPPlatformType.Raystar))
                {
                    relevantHighPowerMask = HighPowerFlag;
                }
                else
                {
                    relevantHighPowerMask = 0;
                }

                return (Common.StimRF == 15) &&
                       ((RFOptimization.EnableRFOptFlag & 0x1f) == relevantHighPowerMask);
            }

            /// <summary>
            /// Takes the DAC range from the parameters' own calculation rather than from the
            /// driver's GetDacRange.
            /// </summary>
            protected override Int16 GetDacRange(StrategyParams parameters)
            {
                return ((CIIStrategyParams)parameters).GetCalculatedDacRange();
            }

            protected override Int16 GetStimLimit()
            {
                return 511;
            }

            protected override Int16 GetDacDischargeControl(StrategyIcsConfig icsConfig)
            {
                return (Int16)((CIIStrategyIcsConfig)icsConfig).DACdischarge;
            }

            protected override Int16 GetShortZero(StrategyIcsConfig icsConfig)
            {
                return (Int16)((CIIStrategyIcsConfig)icsConfig).ShortZero;
            }

            protected override Int16 GetIEConn(StrategyIcsConfig icsConfig)
            {
                return (Int16)((CIIStrategyIcsConfig)icsConfig).IEconn;
            }

            protected override Int16 GetIcsIDHigh(StrategyIcsConfig icsConfig)
            {
                return (Int16)((CIIStrategyIcsConfig)icsConfig).ICSID_High;
            }

            protected override Int16 GetIcsIDLow(StrategyIcsConfig icsConfig)
            {
                return (Int16)((CIIStrategyIcsConfig)icsConfig).ICSID_Low;
            }

            protected override Int16 GetCaseIE2(StrategyIcsConfig icsConfig)
            {
                return (Int16)((CIIStrategyIcsConfig)icsConfig).CaseIE2;
            }

            protected override Int16 GetPulseWidth(StrategyChannel channel)
            {
                return (Int16)channel.PulseWidth;
            }

            /// <summary>
            /// Points each channel's detection entry at the single HWrect address from the map.
            /// </summary>
            private void UpdateEnvelopeDetectionFunctionStructure(
                DspDriverBase driver,
                EnvelopeDetectionFunctionStructure edFunction,
                CIIStrategyParams parameters)
            {
                Int16 eDrect = (Int16)driver.GetMapAddress("HWrect");

                for (Int16 i = 0; i < parameters.NumberOfChannels; i++)
                {
                    edFunction.SetAddress(i, eDrect);
                }
            }

            /// <summary>
            /// Points each channel's scaling entry at the single ScaleOneEnv address from the map.
            /// </summary>
            private void UpdateEnvelopeScalingFunctionStructure(
                DspDriverBase driver,
                EnvelopeScalingFunctionStructure esFunction,
                CIIStrategyParams parameters)
            {
                Int16 esEnv = (Int16)driver.GetMapAddress("ScaleOneEnv");

                for (Int16 i = 0; i < parameters.NumberOfChannels; i++)
                {
                    esFunction.SetAddress(i, esEnv);
                }
            }

            /// <summary>
            /// Loads the first n blocks from the filter set built for n enabled channels, and
            /// zeroes every block from n up to NumberOfChannels + 3. Example: 6 enabled channels
            /// fill blocks 0–5 and zero blocks 6–18.
            /// </summary>
            private void UpdateFilterCoefficientsStructure(FilterCoefficientsStructure[] filterCoefficients, CIIStrategyParams parameters)
            {
                int numberOfEnabledChannels = parameters.NumberOfEnabledChannels;

                // set the first numberOfEnabledChannels structures to the values
                // associated with the FilterDesignType using the number of enabled
                // channels
                FilterSet filterSet = GetFilterSet(
                    ((CIIStrategyFilters)parameters.Filters).FilterDesign,
                    ((CIIStrategyFilters)parameters.Filters).EasCutoff,
                    numberOfEnabledChannels);

                for (int i = 0; i < numberOfEnabledChannels; i++)
                {
                    for (int j = 0; j < 15; j++)
                    {
                        filterCoefficients[i].SetCoefficient(j, (Int16)filterSet.FilterChannel(i).Coefficient(j));
                    }
                }

                // set all the other channels to zero
                for (int i = numberOfEnabledChannels; i < NumberOfChannels + 3; i++)
                {
                    for (int coefficient = 0; coefficient < 15; coefficient++)
                    {
                        filterCoefficients[i].SetCoefficient(coefficient, 0);
                    }
                }
            }

            /// <summary>
            /// Uses a single-state table; the filter count is the enabled-channel count, one fewer
            /// of them runs at full rate, input entries 0–16 all point at FiltIn, and entries 17
            /// and 18 point just past FiltOut + 0x10.
            /// </summary>
            private void UpdateMrfControlStructure(
                DspDriverBase driver,
                MrfControlStructure mrfControl,
                int numberOfEnabledChannels)
            {
                mrfControl.ClearStateTable();

                // NOTE: This chip forces max range selections on all channels.
                // Therefore we need only one branch in the state table, with all
                // times selected.
                mrfControl.SetStateTableEntry(0, -1); // F-X-X
                mrfControl.StateTableLength = 1;
                mrfControl.NumFilters = (Int16)numberOfEnabledChannels;
                // With zero enabled channels this stores −1.
                mrfControl.NumFullRateBPFs = (Int16)(numberOfEnabledChannels - 1);

                // Set up the table of INPUT buffer destinations
                Int16 filtIn = (Int16)driver.GetMapAddress("FiltIn");
                Int16 filtOut = (Int16)driver.GetMapAddress("FiltOut");

                for (Int16 i = 0; i < 17; i++)
                {
                    mrfControl.SetITableEntry(i, filtIn);
                }

                mrfControl.SetITableEntry(17, (short)(filtOut + 0x0010));
                mrfControl.SetITableEntry(18, (short)(filtOut + 0x0011));
            }

            /// <summary>
            /// For each channel, scales M, T and Clip to DSP units using its MCL divisor and the
            /// calculated DAC maximum, converts gain and IDR, checks every value against its range,
            /// and then derives the fields of the channel structure.
            /// </summary>
            private void UpdateChannelStructure(HiResDriver.SgsDspParameters dspParameters, CIIStrategyParams parameters)
            {
                for (int i = 0; i < NumberOfChannels; i++)
                {
                    ChannelStructure iChannel = dspParameters.Channels[i];
                    MapParamsStructure iMapParams = dspParameters.MapParams[i];
                    StrategyChannel iParamChannel = parameters.Channel(i);

                    Int16 maxAmpli = parameters.GetCalculatedDacMaxLevel();
                    Int16 localFactor = parameters.GetMclDiv(i);
                    int localRange = DivToRangeField(localFactor);
                    // Example: M 500 with divisor 1 and dacMax 1024 gives 500 × 32767 / 1024 ≈
                    // 16000; M 100 with divisor 4 gives 400 × 32767 / 1024 ≈ 12800, so a smaller
                    // divisor range spreads low MCLs over more of 0..32767.
                    iMapParams.Mcl = (int)Math.Round(((double)iParamChannel.M * localFactor * 32767) / maxAmpli, 0);
                    iMapParams.Threshold = (int)Math.Round(((double)iParamChannel.T * localFactor * 32767) / maxAmpli, 0);
                    // Clip is scaled onto 0..256 of dacMax and then clamped to 0..255.
                    iMapParams.Ulcl = MinMax((int)Math.Round((double)(iParamChannel.Clip * localFactor * 256) / maxAmpli, 0), 0, 255);
                    // Gain 60 gives 10^0.3 × 4096 ≈ 8173; the check below allows 256 to 0x4000.
                    iMapParams.Gain = (int)Math.Round(System.Math.Pow(10, iParamChannel.Gain / 200.0) * 4096, 0);
                    // IDR is stored × 100, so 60 becomes 6000; the check below allows 2000–8000,
                    // that is IDR 20–80.
                    iMapParams.Idr = 100 * iParamChannel.IDR;
                    Int16 channelEnabled = iParamChannel.Enabled ? (Int16)EnableField(localRange) : (Int16)0;

                    // Every value is checked against its range before anything is written into the
                    // channel structure.
                    CheckArgument("MapParams:channel", i, 0, 15);
                    CheckArgument("MapParams:thresh", iMapParams.Threshold, 0, 0x7fff);
                    CheckArgument("MapParams:MCL", iMapParams.Mcl, 0, 0x7fff);
                    CheckArgument("MapParams:ULCL", iMapParams.Ulcl, 0, 0x7fff);
                    CheckArgument("MapParams:gain", iMapParams.Gain, 256, 0x4000);
                    CheckArgument("MapParams:IDR", iMapParams.Idr, 2000, 8000);
                    CheckArgument("MapParams:Enable", channelEnabled, 0, 0x04);

                    iChannel.ULCL = (Int16)iMapParams.Ulcl;
                    // Threshold divided by 4 through the shift.
                    iChannel.TCALC = (Int16)(iMapParams.Threshold >> 2);
                    // GCALC = 0.25 × log2(gain / 4096) × 4096, which is 1024 × log2 of the linear
                    // gain: 8192 gives 1024 and 4096 gives 0.
                    iChannel.GCALC = (Int16)Convert.ToInt32((float)0.25 * (Math.Log(iMapParams.Gain / Math.Pow(2, 12)) / Math.Log(2)) * Math.Pow(2, 12));
                    // With Mcl − Threshold 10000 and Idr 6000: 1 − 260 × log10(2) / 60 ≈ −0.3045,
                    // so KCALC ≈ 0.25 × −3045 ≈ −761.
                    iChannel.KCALC = (Int16)Convert.ToInt32((float)0.25 * ((iMapParams.Mcl - iMapParams.Threshold) * (1 - (260 * (Math.Log(2) / Math.Log(10))) / (iMapParams.Idr / 100.0))));
                    // ACALC = (Mcl − Threshold) × 20 × log10(2) / (Idr / 100); for example, 10000
                    // × 6.0206 / 60 ≈ 1003.
                    iChannel.ACALC = (Int16)Convert.ToInt32((iMapParams.Mcl - iMapParams.Threshold) * 20.0 * (Math.Log(2) / Math.Log(10)) / (iMapParams.Idr / 100.0));
                    iChannel.Enabled = channelEnabled;
                }
            }

            /// <summary>
            /// Sums the pause counts over groups; each group's count is set by its first channel.
            /// </summary>
            private Int16 CalculatePulseTablePauses(PulseTableGroups[] groups)
            {
                Int16 numPauses = 0;
                for (Int32 iGroup = 0; iGroup < groups.Length; iGroup++)
                {
                    numPauses += (Int16)(groups[iGroup].numPauses);
                }

                return numPauses;
            }

            /// <summary>
            /// Collects one group's electrodes and builds its state list from the first electrode
            /// only. For pulse width w and interval d, the states are Negative, Pause and w−1
            /// Continue/Pause pairs; then Positive, Pause and w−1 more pairs; then Zero and d pause
            /// slots, giving numPauses = 2w + d. Example: w 2, d 1 gives N,P,C,P,+,P,C,P,Z,P.
            /// </summary>
            private class PulseTableGroups
            {
                internal int numPauses;
                public ArrayList electrodesList = new ArrayList();
                public ArrayList states = new ArrayList();
                public void Add(StrategyChannel channel, int electrodeIndex)
                {
                    electrodesList.Add(electrodeIndex);
                    if (electrodesList.Count == 1)
                    {
                        int remainingPulseWidth1 = channel.PulseWidth;
                        int remainingPulseWidth2 = channel.PulseWidth;
                        int remainingIpd = channel.InterPulseInterval;
                        numPauses = channel.PulseWidth * 2 + channel.InterPulseInterval;

                        if (remainingPulseWidth1 > 0)
                        {
                            states.Add(PulseTableState.Negative);
                            states.Add(PulseTableState.Pause);
                            remainingPulseWidth1--;

                            while (remainingPulseWidth1-- > 0)
                            {
                                states.Add(PulseTableState.Continue);
                                states.Add(PulseTableState.Pause);
                            }
                        }

                        if (remainingPulseWidth2 > 0)
                        {
                            states.Add(PulseTableState.Positive);
                            states.Add(PulseTableState.Pause);
                            remainingPulseWidth2--;

                            while (remainingPulseWidth2-- > 0)
                            {
                                states.Add(PulseTableState.Continue);
                                states.Add(PulseTableState.Pause);
                            }
                        }

                        states.Add(PulseTableState.Zero);
                        if (remainingIpd > 0)
                        {
                            states.Add(PulseTableState.Pause);
                            remainingIpd--;

                            while (remainingIpd-- > 0)
                            {
                                states.Add(PulseTableState.Continue);
                                states.Add(PulseTableState.Pause);
                            }
                        }
                    }
                }
            }

            private enum PulseTableState
            {
                Negative,
                Positive,
                Zero,
                Continue,
                Pause
            }

            /// <summary>
            /// Builds the pulse table group by group from each group's state list, pads the frame
            /// to at least 216 with delay words, fills the map records in group order, and derives
            /// the stim-flag frame lengths and the Pantera-like frame descriptor from the resulting
            /// pause count.
            /// </summary>
            private void UpdatePulseTableAndRelatedStructures(DspDriverBase driver, HiResDriver.SgsDspParameters dspParameters, CIIStrategyParams parameters, ProcessorType processorType)
            {
                #region Update the pulse table
                PulseTableStructure pulseTable = dspParameters.PulseTable;
                pulseTable.ClearTable();

                Int16 nextGroupValue = 0;
                Int16 groupsFirstTableIndex = 0;

                // Gives each electrode its position in group order: groups {0: 0, 8; 1: 1, 9} map
                // 0 → 0, 8 → 1, 1 → 2 and 9 → 3. Electrodes in no valid group stay −1.
                Int16[] electrodeToFirstTableIndex = new Int16[HiResNumAmplitudes];
                Int16 i;
                for (i = 0; i < HiResNumAmplitudes; i++)
                {
                    electrodeToFirstTableIndex[i] = -1;
                }

                int currentGroup, currentElectrode;
                for (currentGroup = 0; currentGroup < parameters.Common.NumGroups; currentGroup++)
                {
                    for (currentElectrode = 0; currentElectrode <= 15; currentElectrode++)
                    {
                        if ((parameters.Channel(currentElectrode).Group == currentGroup) &&
                            (electrodeToFirstTableIndex[currentElectrode] == -1))
                        {
                            electrodeToFirstTableIndex[currentElectrode] = groupsFirstTableIndex;
                            groupsFirstTableIndex++;
                        }
                    }
                }

                PulseTableGroups[] groups = new PulseTableGroups[parameters.Common.NumGroups];
                int iElectrode;
                int iGroup;
                for (iGroup = 0; iGroup < parameters.Common.NumGroups; iGroup++)
                {
                    groups[iGroup] = new PulseTableGroups();
                    for (iElectrode = 0; iElectrode < HiResNumAmplitudes; iElectrode++)
                    {
                        // if they are in the same group, append each to the appropriate
                        // table
                        if (parameters.Channels[iElectrode].Group == iGroup)
                        {
                            groups[iGroup].Add(parameters.Channels[iElectrode], iElectrode);
                            // Ends as the interval of the last electrode found in the last group.
                            if (iGroup == (parameters.Common.NumGroups - 1))
                            {
                                nextGroupValue = parameters.Channels[iElectrode].InterPulseInterval;
                            }
                        }
                    }
                }

                Int16 numberOfPauses = CalculatePulseTablePauses(groups);

                Int16 numDelayWords = 0;
                // Adds pause slots one at a time until pauses × UpdateInterval reaches 216,
                // counting each as a delay word. Example: 10 pauses at interval 12 give 120, so 8
                // are added (18 × 12 = 216).
                if ((numberOfPauses * parameters.IcsConfig.UpdateInterval) < 216)
                {
                    while ((numberOfPauses * parameters.IcsConfig.UpdateInterval) < 216)
                    {
                        numberOfPauses++;
                        numDelayWords++;
                    }
                }
                // Keeps the delay-word count for the frame descriptor, because numDelayWords is
                // counted down when the padding is appended.
                Int16 padCount = numDelayWords;

                bool addZeroTheLongWay = false;
                // With no padding and a zero interval on the last group, the last group's Zero
                // entries are written first, at the start of the table, and skipped when that
                // group is reached; otherwise each Zero is written in place.
                if ((numDelayWords == 0) && (nextGroupValue == 0))
                {
                    // really don't need a delay.  Append a zero on the last group
                    var group = groups[parameters.Common.NumGroups - 1];
                    for (var iZero = 0; iZero < group.electrodesList.Count; iZero++)
                    {
                        var electrode = (int)group.electrodesList[iZero];
                        int electrodeIndex;
                        if (parameters.Common.UseGemini)
                        {
                            // With UseGemini, electrodes 0–7 are mirrored (0↔7, 1↔6, …) and 8–15
                            // are unchanged, so electrode 2 becomes table electrode 5.
                            electrodeIndex = (electrode < 8) ? (7 - electrode) : electrode;
                        }
                        else
                        {
                            electrodeIndex = electrode;
                        }
                        pulseTable.AppendZero(electrodeToFirstTableIndex[electrode], electrodeIndex, 0);
                    }
                    addZeroTheLongWay = true;
                }

                for (int groupIndex = 0; groupIndex < parameters.Common.NumGroups; groupIndex++)
                {
                    var group = groups[groupIndex];
                    // in the last group, the zero is skipped when it was already
                    // appended the long way
                    bool isLastGroup = (groupIndex == (parameters.Common.NumGroups - 1));
                    // Equals isLastGroup: only the last group can skip its Zero entries.
                    bool delayShortcut;
                    if (isLastGroup == true)
                    {
                        delayShortcut = true;
                    }
                    else
                    {
                        delayShortcut = false;
                    }
                    // Negative, Positive and Zero states append one entry per electrode in the
                    // group; after the electrode loop, a Continue state appends one delay word and
                    // a Pause state sets the pause mark once, not once per electrode.
                    for (int state = 0; state < group.states.Count; state++)
                    {
                        bool isPauseRequired = false;
                        bool isContinueRequired = false;

                        // for this state append one state for each electrode in group
                        for (int electrodeDex = 0; electrodeDex < group.electrodesList.Count; electrodeDex++)
                        {
                            var electrode = (int)group.electrodesList[electrodeDex];
                            int tableElectrode;
                            if (parameters.Common.UseGemini)
                            {
                                tableElectrode = (electrode < 8) ? (7 - electrode) : electrode;
                            }
                            else
                            {
                                tableElectrode = electrode;
                            }
                            switch ((PulseTableState)group.states[state])
                            {
                                case PulseTableState.Negative:
                                    pulseTable.AppendNegative(electrodeToFirstTableIndex[electrode], tableElectrode, 0,
                                                              parameters.GetChannelRange(electrode));
                                    break;
                                case PulseTableState.Positive:
                                    pulseTable.AppendPositive(electrodeToFirstTableIndex[electrode], tableElectrode, 0,
                                                              parameters.GetChannelRange(electrode));
                                    break;
                                case PulseTableState.Zero:
                                    // if this is the last group to append and the zero was already
                                    // added to the table, skip this zero.
                                    if (delayShortcut)
                                    {
                                        if (addZeroTheLongWay == true)
                                        {
                                            // skip the zero this time
                                        }
                                        else
                                        {
                                            pulseTable.AppendZero(electrodeToFirstTableIndex[electrode], tableElectrode, 0);
                                        }
                                    }
                                    else
                                    {
                                        pulseTable.AppendZero(electrodeToFirstTableIndex[electrode], tableElectrode, 0);
                                    }
                                    break;
                                case PulseTableState.Pause:
                                    isPauseRequired = true;
                                    break;
                                default:
                                    // do not append anything
                                    break;
                                case PulseTableState.Continue:
                                    // do not append anything
                                    isContinueRequired = true;
                                    break;
                            }
                        }
                        // no matter how many channels were looped through, append a delay
                        // this state isn't needed for any channel
                        if (isContinueRequired)
                        {
                            pulseTable.AppendDelay();
                        }
                        else if (isPauseRequired)
                        {
                            pulseTable.SetPause();
                        }
                    }
                }
                // Padding delay words go after the last group, and SetHold then closes the table.
                while (numDelayWords > 0)
                {
                    pulseTable.AppendDelay();
                    numDelayWords--;
                }

                pulseTable.SetHold();
                #endregion

                #region Update the Map Records
                MapRecordStructure[] mapRecords = dspParameters.MapRecords;
                // Clears all 32 records first, so records past the last used one stay zero.
                for (i = 0; i < mapRecords.Length; i++)
                {
                    mapRecords[i].FiltIndex = 0;
                    mapRecords[i].ChanAddr = 0;
                    mapRecords[i].WeightAddr = 0;
                }

                Int16 nextRecord = 0;
                Int16 currentGroupIndex;
                Int16 currentElectrodeIndex;
                // Fills one record per grouped channel, in group order, using the channel index
                // and its FiltIndex as both filter and weight index; nextRecord ends as the number
                // of grouped channels.
                for (currentGroupIndex = 0; currentGroupIndex < parameters.Common.NumGroups; currentGroupIndex++)
                {
                    for (currentElectrodeIndex = 0; currentElectrodeIndex <= 15; currentElectrodeIndex++)
                    {
                        if ((parameters.Channel(currentElectrodeIndex).Group == currentGroupIndex))
                        {
                            mapRecords[nextRecord].FiltIndex = parameters.Channel(currentElectrodeIndex).FiltIndex;
                            mapRecords[nextRecord].ChanAddr = currentElectrodeIndex;
                            mapRecords[nextRecord].WeightAddr = parameters.Channel(currentElectrodeIndex).FiltIndex;
                            nextRecord++;
                        }
                    }
                }

                // Off Pantera-like processors, records hold absolute addresses: the Channels base
                // + 8 × channel index, and the MapWeights base + filter index. Example: channel 3
                // with base 0x200 gives 0x218; cleared records get the bare base addresses.
                if (!ProcessorInfo.IsPanteraLike(processorType))
                {
                    // call GetMapAddress once and store the addresses
                    var chanAddr = driver.GetMapAddress("Channels");
                    Int16 weightAddr = (Int16)driver.GetMapAddress("MapWeights");
                    for (Int32 i3 = 0; i3 < 32; i3++)
                    {
                        mapRecords[i3].ChanAddr = (Int16)(chanAddr + 8 * mapRecords[i3].ChanAddr);
                        mapRecords[i3].WeightAddr = (Int16)(weightAddr + mapRecords[i3].WeightAddr);
                    }
                }

                StimFlagsStructure stimFlags = dspParameters.StimFlags;
                // Frame length in units of 12, with GapBits below as the remainder: 20 pauses at
                // interval 13 give 260, so 21 units and 8 left over.
                stimFlags.CISframeLen = (Int16)((numberOfPauses * parameters.IcsConfig.UpdateInterval) / 12);
                // Starts at 12 and grows until pauses × interval reaches 216; with 10 pauses it
                // becomes 22.
                stimFlags.PestUpdateInt = HiResCalibrationUpdateInterval;
                while ((numberOfPauses * stimFlags.PestUpdateInt) < 216)
                {
                    stimFlags.PestUpdateInt++;
                }
                stimFlags.PestCISframeLen = (Int16)((numberOfPauses * stimFlags.PestUpdateInt) / 12);
                stimFlags.PestGapBits = (Int16)(numberOfPauses * stimFlags.PestUpdateInt - stimFlags.PestCISframeLen * 12);
                // The calibration period is stored before PestUpdateInt is replaced with 512 minus
                // itself, and before UpdateFrameDescriptorParams reads it.
                if (ProcessorInfo.IsPanteraLike(processorType))
                {
                    dspParameters.FrameDescrParams.CalibrationPulseTablePeriod = stimFlags.PestUpdateInt;
                }
                // Stored as 512 minus the interval, so 22 becomes 490.
                stimFlags.PestUpdateInt = (Int16)(512 - stimFlags.PestUpdateInt);
                stimFlags.GapBits = (Int16)(numberOfPauses * parameters.IcsConfig.UpdateInterval - stimFlags.CISframeLen * 12);
                if (ProcessorInfo.IsPanteraLike(processorType))
                {
                    UpdateFrameDescriptorParams(dspParameters, parameters, numberOfPauses, padCount);
                }
                stimFlags.nChans = 0;
                stimFlags.BinAvgScale = 0;
                stimFlags.FiringOrder = 0;
                stimFlags.FrameT = 0;
                stimFlags.PTlength = (Int16)pulseTable.PulseTableWordCount;
                // SEQlength is the index of the last record and SEQzeroes the number of unused
                // amplitude slots: 12 grouped channels give 11 and 4.
                stimFlags.SEQlength = (Int16)(nextRecord - 1);
                stimFlags.SEQzeroes = (Int16)(HiResNumAmplitudes - nextRecord);
                stimFlags.StimTableValid = 1;
                #endregion Update the map records and stimflags
            }

            /// <summary>
            /// The flag word and target tank voltage come from the common parameters; the update
            /// interval, hysteresis and charge-pump fields are set to fixed values.
            /// </summary>
            private void UpdateRFOptStructure(HiResDriver.SgsDspParameters dspParameters, CIIStrategyParams parameters, ProcessorType processorType)
            {
                StrategyCommon common = parameters.Common;

                RFOptimizationStructure rfOptimization = dspParameters.RFOptimization;
                rfOptimization.EnableRFOptFlag = GetEnableRFOptFlagWord(common, processorType);
                rfOptimization.RFUpdateInterval = 1;
                rfOptimization.DownHysteresis = 100;
                rfOptimization.TargetTankV = GetTankVoltageWord(common.TargetTankV);
                rfOptimization.ChargePumpFlag = 0;
                rfOptimization.ChargePumpValue = 100;
            }

            /// <summary>
            /// CreateNewFile mode requires stopping every time; otherwise each structure is asked
            /// in turn and the first that answers yes decides.
            /// </summary>
            public override bool WriteRequiresStopStim(GenericStructureDriver.WriteMode writeMode)
            {
                if (writeMode == GenericStructureDriver.WriteMode.CreateNewFile)
                {
                    return true;
                }

                if (Common.WriteRequiresStopStim())
                {
                    return true;
                }
                //Groups
                for (int iGroups = 0; iGroups < NumberOfChannels; iGroups++)
                {
                    if (Groups[iGroups].WriteRequiresStopStim())
                    {
                        return true;
                    }
                }
                //EnvelopeDetectionFunction
                if (EnvelopeDetectionFunction.WriteRequiresStopStim())
                {
                    return true;
                }
                //EnvelopeScalingFunction
                if (EnvelopeScalingFunction.WriteRequiresStopStim())
                {
                    return true;
                }
                //FilterCoefficients
                for (int iCoefficients = 0; iCoefficients < NumberOfFilterCoefficients; iCoefficients++)
                {
                    if (FilterCoefficients[iCoefficients].WriteRequiresStopStim())
                    {
                        return true;
                    }
                }
                //MrfControl
                if (MrfControl.WriteRequiresStopStim())
                {
                    return true;
                }
                //Channels
                for (int iChannels = 0; iChannels < NumberOfChannels; iChannels++)
                {
                    if (Channels[iChannels].WriteRequiresStopStim())
                    {
                        return true;
                    }
                }
                //PulseTable
                if (PulseTable.WriteRequiresStopStim())
                {
                    return true;
                }
                //MapRecords
                for (int iMapRecords = 0; iMapRecords < MapRecords.Length; iMapRecords++)
                {
                    if (MapRecords[iMapRecords].WriteRequiresStopStim())
                    {
                        return true;
                    }
                }
                //StimFlags
                if (StimFlags.WriteRequiresStopStim())
                {
                    return true;
                }
                //RFOptimization
                if (RFOptimization.WriteRequiresStopStim())
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Writes in a fixed order. Whenever the mode is CreateNewFile or the table has
            /// changed, InvalidatePulseTable is called before PulseTable.Write, and StimFlags
            /// itself is written only after the table and map records.
            /// </summary>
            public override void Write(GenericStructureDriver.WriteMode writeMode, ProcessorType processorType)
            {
                Common.Write(writeMode);
                for (int i = 0; i < NumberOfChannels; i++)
                {
                    Groups[i].Write(writeMode);
                }
                if (GetProcessorPlatform(processorType) != DSPPlatformType.Pantera)
                {
                    EnvelopeDetectionFunction.Write(writeMode);
                    EnvelopeScalingFunction.Write(writeMode);
                }
                for (int i = 0; i < NumberOfFilterCoefficients; i++)
                {
                    FilterCoefficients[i].Write(writeMode);
                }
                MrfControl.Write(writeMode);

                for (int i = 0; i < NumberOfChannels; i++)
                {
                    Channels[i].Write(writeMode);
                }

                if (writeMode == GenericStructureDriver.WriteMode.CreateNewFile || PulseTable.DirtyFieldCount > 0)
                {
                    StimFlags.InvalidatePulseTable();
                }

                PulseTable.Write(writeMode);

                for (int i = 0; i < MapRecords.Length; i++)
                {
                    MapRecords[i].Write(writeMode);
                }

                StimFlags.Write(writeMode);
                RFOptimization.Write(writeMode);
                if (ProcessorInfo.IsPanteraLike(processorType))
                {
                    PanteraWrite(writeMode);
                }
            }

            /// <summary>
            /// Pantera-like structures are read only for those processors, and PanteraRead swallows
            /// hardware errors.
            /// </summary>
            public void Read(ProcessorType processorType)
            {
                Read();
                if (ProcessorInfo.IsPanteraLike(processorType))
                {
                    PanteraRead();
                }
            }

            /// <summary>
            /// Reads the common structure, groups, channels, the first NumberOfChannels map
            /// records, stim flags and RF optimization.
            /// </summary>
            public override void Read()
            {
                Common.Read();
                for (int i = 0; i < NumberOfChannels; i++)
                {
                    Groups[i].Read();
                }
                for (int i = 0; i < NumberOfChannels; i++)
                {
                    Channels[i].Read();
                }
                for (int i = 0; i < NumberOfChannels; i++)
                {
                    MapRecords[i].Read();
                }
                StimFlags.Read();
                RFOptimization.Read();
            }

            /// <summary>
            /// Order matters: group pulse widths and intervals are extracted before
            /// ProcessDriverSectionData, which uses them to rebuild GroupData. MapParams are filled
            /// from the driver section before ExtractFromChannelStructures converts them.
            /// </summary>
            public override void Extract(
                StrategyParams parameters,
                DriverSectionData driverSectionData,
                ProcessorType processorType)
            {
                ExtractFromCommonStructure(parameters, processorType);
                ExtractFromGroupStructure(parameters);
                ProcessDriverSectionData((SgsDriverSectionData)driverSectionData, Common.NumGroups, (CIIStrategyParams)parameters);
                ExtractFromRFOptStructure(parameters);
                ExtractFromChannelStructures((SgsDriverSectionData)driverSectionData, parameters);
                if (ProcessorInfo.IsPanteraLike(processorType))
                {
                    ExtractFromPanteraCommonStructure(parameters, processorType);
                }
            }

            /// <summary>
            /// Copies each channel's map values, group and filter index from the driver section and
            /// takes the filter design and EAS cutoff from bpfilter2, so the last channel's word
            /// wins; GetDriverSectionData writes the same design and cutoff for every channel. It
            /// then marks enabled channels and infers paired firing from the group layout.
            /// </summary>
            private void ProcessDriverSectionData(
                SgsDriverSectionData driverSectionData,
                Int16 numberOfGroups,
                CIIStrategyParams parameters)
            {
                Int16[] channelGroup = new Int16[HiResNumAmplitudes];
                Int16[] channelFiltIndex = new Int16[HiResNumAmplitudes];

                int i;
                for (i = 0; i < NumberOfChannels; i++)
                {
                    MapParams[i].Data = driverSectionData[i].MapParams.Data;
                    parameters.Channel(i).Group = (Int16)driverSectionData[i].group;
                    parameters.Channel(i).FiltIndex = (Int16)driverSectionData[i].filtindex;
                    ((CIIStrategyFilters)parameters.Filters).FilterDesign = (FilterDesignType)(driverSectionData[i].bpfilter2 & 0x001f);
                    ((CIIStrategyFilters)parameters.Filters).EasCutoff = (EasCutoffFrequency)((driverSectionData[i].bpfilter2 >> 6) & 0x000f);

                    channelGroup[i] = (Int16)driverSectionData[i].group;
                    channelFiltIndex[i] = (Int16)driverSectionData[i].filtindex;
                }

                // create arrays which will clip the channel information to match the values that are
                // avaliable in the group information
                bool[] channelEnabled = new bool[NumberOfChannels];
                Int16[] channelPulseWidth = new Int16[NumberOfChannels];
                Int16[] channelIpi = new Int16[NumberOfChannels];

                // clip channel enabled to groups and calculate paired flag
                for (i = 0; i < parameters.NumberOfChannels; i++)
                {
                    // Channels whose group is at or above the group count, such as the 15 used for
                    // disabled channels, count as disabled.
                    channelEnabled[i] = (channelGroup[i] < numberOfGroups);
                    channelPulseWidth[i] = parameters.Channel(i).PulseWidth;
                    channelIpi[i] = parameters.Channel(i).InterPulseInterval;
                }

                var stimulation = (HiResStimulation)parameters.Stimulation;
                // Throws when the groups match neither the sequential nor the paired layout.
                stimulation.Paired = StrategyCalculator.DetermineIfPaired(
                    channelEnabled,
                    channelGroup,
                    channelFiltIndex);
                GroupData = new GroupDataStructure(
                    stimulation.Paired,
                    channelEnabled,
                    channelPulseWidth,
                    channelIpi);
            }

            private void ExtractFromRFOptStructure(StrategyParams parameters)
            {
                ExtractFromEnabledRFOptFlagWord(RFOptimization.EnableRFOptFlag, parameters.Common);
                parameters.Common.TargetTankV = ExtractFromTankVoltageWord(RFOptimization.TargetTankV);
            }

            /// <summary>
            /// Inverse of the word scaling: 0 gives 3 V and 255 gives 20.5 V.
            /// </summary>
            private double ExtractFromTankVoltageWord(short tankVoltageWord)
            {
                return ((tankVoltageWord / 255.0) * 17.5) + 3;
            }

            /// <summary>
            /// The low four bits give the RF-opt type, and HighPowerFlag gives the power mode.
            /// </summary>
            private void ExtractFromEnabledRFOptFlagWord(Int16 enableRFOptFlagWord, StrategyCommon common)
            {
                common.EnableRFOptFlag = (RFOptType)(enableRFOptFlagWord & 0x0f);
                common.PowerMode = (enableRFOptFlagWord & HighPowerFlag) != 0 ? PowerModeType.High : PowerModeType.Low;
            }

            private void ExtractFromGroupStructure(StrategyParams parameters)
            {
                for (int i = 0; i < NumberOfChannels; i++)
                {
                    parameters.Channel(i).PulseWidth = Groups[i].PulseWidth;
                    parameters.Channel(i).InterPulseInterval = Groups[i].InterPulseInterval;
                }
            }

            private void ExtractFromChannelStructures(
                SgsDriverSectionData driverSectionData,
                StrategyParams parameters)
            {
                // Reverses UpdateChannelStructure with value × dacMax / 32767 / divisor. Example:
                // Mcl 16000 with dacMax 1024 and range 2 (divisor 1) gives about 500.
                int dacMax = HiResDriver.GetDacMaxFromDacRange(Common.DACrange);
                for (int i = 0; i < NumberOfChannels; i++)
                {
                    int localRange = HiResDriver.GetMCLdivFromLocalRange(driverSectionData[i].range);
                    parameters.Channel(i).M = (Int16)Math.Round(((double)MapParams[i].Mcl)*dacMax/32767.0/localRange, 0);
                    parameters.Channel(i).T = (Int16)Math.Round(((double)MapParams[i].Threshold)*dacMax/32767.0/localRange, 0);
                    parameters.Channel(i).Clip = (Int16)MapParams[i].UlclRaw;
                    // Converts back to the parameter scale with 200 × log10(gain / 4096); 8173
                    // gives about 60.
                    parameters.Channel(i).Gain = (Int16)Math.Round(200*Math.Log(MapParams[i].Gain/4096.0)/Math.Log(10), 0);
                    // The cast to Int16 truncates, so Idr 6050 gives 60.5 and then 60.
                    parameters.Channel(i).IDR = (Int16)Math.Round(((double)MapParams[i].Idr/100), 1);
                    // Mode follows the Enabled field written by UpdateChannelStructure: any
                    // nonzero value means Stim.
                    parameters.Channel(i).Mode = (Channels[i].Enabled != 0) ? ModeType.Stim : ModeType.Off;
                }
            }

            /// <summary>
            /// Bits 0 to 5 of the combined word each switch one LED feature; the features object is
            /// fetched for the processor type, changed, and stored back with Set.
            /// </summary>
            private static void ExtractPanteraLEDfeatures(StrategyParams parameters, Int16 LEDcombinedWord, ProcessorType processorType)
            {
                var naidaFeatures = (NaidaBaseProcessorFeatures)parameters.ProcessorFeaturesSet.Get(processorType);
                if ((LEDcombinedWord & 0x0001) != 0)
                {
                    naidaFeatures.UnlockedLED = ProcessorFeature.Enabled;
                }
                else
                {
                    naidaFeatures.UnlockedLED = ProcessorFeature.Disabled;
                }

                if ((LEDcombinedWord & 0x0002) != 0)
                {
                    naidaFeatures.UnassociatedImplantLED = ProcessorFeature.Enabled;
                }
                else
                {
                    naidaFeatures.UnassociatedImplantLED = ProcessorFeature.Disabled;
                }

                if ((LEDcombinedWord & 0x0004) != 0)
                {
                    naidaFeatures.LowBatteryLED = ProcessorFeature.Enabled;
                }
                else
                {
                    naidaFeatures.LowBatteryLED = ProcessorFeature.Disabled;
                }

                if ((LEDcombinedWord & 0x0008) != 0)
                {
                    naidaFeatures.SleepModeLED = ProcessorFeature.Enabled;
                }
                else
                {
                    naidaFeatures.SleepModeLED = ProcessorFeature.Disabled;
                }

                if ((LEDcombinedWord & 0x0010) != 0)
                {
                    naidaFeatures.SystemErrorLED = ProcessorFeature.Enabled;
                }
                else
                {
                    naidaFeatures.SystemErrorLED = ProcessorFeature.Disabled;
                }

                if ((LEDcombinedWord & 0x0020) != 0)
                {
                    naidaFeatures.AgcInCompressionLED = ProcessorFeature.Enabled;
                }
                else
                {
                    naidaFeatures.AgcInCompressionLED = ProcessorFeature.Disabled;
                }

                // set the features after calling Get... for any supported processor type 
                parameters.ProcessorFeaturesSet.Set(naidaFeatures);
            }

            /// <summary>
            /// Maps the Pantera-like structures back into common: Palio identity fields, five icon
            /// indices, 15 programs × 5 bands of gain words at the offsets UpdatePalioGainParams
            /// writes, seven alarm records, and either slot and audio params or the stream mix,
            /// depending on driver support.
            /// </summary>
            private void ExtractFromPanteraCommonStructure(StrategyParams parameters, ProcessorType processorType)
            {
                StrategyCommon common = parameters.Common;
                common.DeviceID = PalioParams.DeviceID;
                common.PalioVersion = PalioParams.Version;
                common.PalioSyncFlags = PalioParams.SyncFlags;
                common.PalioCommFlags = PalioParams.CommFlags;
                common.PalioPairingID = PalioParams.PairingID;
                common.PalioHiSide = (PalioHiSide)PalioParams.HiSide;
                common.PalioConfig = PalioParams.PalioConfig;
                common.ZoomControlSlot = PalioParams.ZoomControlSlot;
                byte[] iconIndices = PalioParams.GetProgramIconIndex();
                common.ProgramIconIndex1 = iconIndices[0];
                common.ProgramIconIndex2 = iconIndices[1];
                common.ProgramIconIndex3 = iconIndices[2];
                common.ProgramIconIndex4 = iconIndices[3];
                common.ProgramIconIndex5 = iconIndices[4];

                for (Int16 programIndex = 0; programIndex < 15; ++programIndex)
                {
                    for (Int16 frequencyBandIndex = 0; frequencyBandIndex < 5; ++frequencyBandIndex)
                    {
                        common.PalioGainParameters.HiProgramGains[programIndex].FrequencyBandGains[frequencyBandIndex].GcEkQuiet =
                            (GcEkGainDb)(PalioGainParams[programIndex].GetGainParameter(2 + frequencyBandIndex));
                        common.PalioGainParameters.HiProgramGains[programIndex].FrequencyBandGains[frequencyBandIndex].GcEkSoft =
                            (GcEkGainDb)(PalioGainParams[programIndex].GetGainParameter(7 + frequencyBandIndex));
                        common.PalioGainParameters.HiProgramGains[programIndex].FrequencyBandGains[frequencyBandIndex].GcEkMid =
                            (GcEkGainDb)(PalioGainParams[programIndex].GetGainParameter(12 + frequencyBandIndex));
                        common.PalioGainParameters.HiProgramGains[programIndex].FrequencyBandGains[frequencyBandIndex].GcEkLoud =
                            (GcEkGainDb)(PalioGainParams[programIndex].GetGainParameter(17 + frequencyBandIndex));
                        // Two gain words form the MPO bytes, at offsets 22 + 2b and 23 + 2b, so
                        // band 2 uses 26 and 27; for ProcessorType.Wolverine the compensation
                        // applied on update is removed.
                        byte[] mpoBytes = new byte[2];
                        mpoBytes[0] = (byte)PalioGainParams[programIndex].GetGainParameter(22 + frequencyBandIndex * 2);
                        mpoBytes[1] = (byte)PalioGainParams[programIndex].GetGainParameter(23 + frequencyBandIndex * 2);
                        common.PalioGainParameters.HiProgramGains[programIndex].FrequencyBandGains[frequencyBandIndex].Mpo =
                            processorType == ProcessorType.Wolverine
                                ? MpoCompensation.RemoveCompensation(
                                    (MpoLevelDb)mpoBytes,
                                    processorType,
                                    frequencyBandIndex)
                                : (MpoLevelDb)mpoBytes;
                        common.PalioGainParameters.HiProgramGains[programIndex].FrequencyBandGains[frequencyBandIndex].EkSoft =
                            (EkSoftLevelDb)(PalioGainParams[programIndex].GetGainParameter(32 + frequencyBandIndex));
                        common.PalioGainParameters.HiProgramGains[programIndex].FrequencyBandGains[frequencyBandIndex].EkMid =
                            (EkMidLevelDb)(PalioGainParams[programIndex].GetGainParameter(37 + frequencyBandIndex));
                        common.PalioGainParameters.HiProgramGains[programIndex].FrequencyBandGains[frequencyBandIndex].GMax =
                            (GcEkGainDb)(PalioGainParams[programIndex].GetGainParameter(42 + frequencyBandIndex));
                    }

                    common.PalioGainParameters.HiProgramGains[programIndex].EndBand =
                        (EndBand)(PalioGainParams[programIndex].GetGainParameter(47));
                    common.PalioGainParameters.HiProgramGains[programIndex].InputGain1 =
                        (InputGain)(PalioGainParams[programIndex].GetGainParameter(48));
                    common.PalioGainParameters.HiProgramGains[programIndex].InputGain2 =
                        (InputGain)(PalioGainParams[programIndex].GetGainParameter(49));
                }

                common.PalioCleanParamStaticBF = PalioSoundParams.StaticBF;
                common.PalioCleanParamAdaptBF = PalioSoundParams.AdaptBF;
                common.PalioCleanParamNoise = PalioSoundParams.Noise;
                common.PalioCleanParamWindNoise = PalioSoundParams.WindNoise;
                common.PalioCleanParamReverb = PalioSoundParams.Reverb;

                // Alarm records are read in the fixed order 0 to 6 that UpdateInternalAlarms
                // writes.
                common.POption = InternalAlarms[0].Option;
                common.PToneDuration = InternalAlarms[0].ToneDuration;
                common.PToneFreq = InternalAlarms[0].ToneFreq;
                common.PDbSnr = InternalAlarms[0].DbSnr;
                common.PToneNum = InternalAlarms[0].ToneNum;

                common.LOption = InternalAlarms[1].Option;
                common.LToneDuration = InternalAlarms[1].ToneDuration;
                common.LToneFreq = InternalAlarms[1].ToneFreq;
                common.LDbSnr = InternalAlarms[1].DbSnr;
                common.LToneNum = InternalAlarms[1].ToneNum;

                common.VOption = InternalAlarms[2].Option;
                common.VMaxToneDuration = InternalAlarms[2].ToneDuration;
                common.VMaxToneFreq = InternalAlarms[2].ToneFreq;
                common.VMaxDbSnr = InternalAlarms[2].DbSnr;
                common.VMaxToneNum = InternalAlarms[2].ToneNum;
                common.VMinOption = InternalAlarms[3].Option;
                common.VMinToneFreq = InternalAlarms[3].ToneFreq;
                common.VMinToneDuration = InternalAlarms[3].ToneDuration;
                common.VMinDbSnr = InternalAlarms[3].DbSnr;
                common.VminToneNum = InternalAlarms[3].ToneNum;
                common.VMidOption = InternalAlarms[4].Option;
                common.VMidToneFreq = InternalAlarms[4].ToneFreq;
                common.VMidToneDuration = InternalAlarms[4].ToneDuration;
                common.VMidDbSnr = InternalAlarms[4].DbSnr;
                common.VmidToneNum = InternalAlarms[4].ToneNum;
                common.VUpOption = InternalAlarms[5].Option;
                common.VUpToneFreq = InternalAlarms[5].ToneFreq;
                common.VUpToneDuration = InternalAlarms[5].ToneDuration;
                common.VUpDbSnr = InternalAlarms[5].DbSnr;
                common.VupToneNum = InternalAlarms[5].ToneNum;
                common.VDwnOption = InternalAlarms[6].Option;
                common.VDwnToneFreq = InternalAlarms[6].ToneFreq;
                common.VDwnToneDuration = InternalAlarms[6].ToneDuration;
                common.VDwnDbSnr = InternalAlarms[6].DbSnr;
                common.VdwnToneNum = InternalAlarms[6].ToneNum;

                // The LED bits are taken from common.BattBuzzer.
                ExtractPanteraLEDfeatures(parameters, common.BattBuzzer, processorType);

                // beginning with mini-v2.2, the structures are always present
                if (Driver.SupportsStructuresAfterSoundWave22())
                {
                    common.AudioConfig.DataWord1 = SlotParams.AudioConfig1;
                    common.AudioConfig.DataWord2 = SlotParams.AudioConfig2;
                    common.PalioAudio.CountEnterBF = PalioAudioParams.CountEnterBF;
                    common.PalioAudio.CountExitBF = PalioAudioParams.CountExitBF;
                    common.PalioAudio.NfeThreshold = PalioAudioParams.NfeThreshold;
                    common.PalioAudio.SpNEnterThreshold = PalioAudioParams.SpNEnterThreshold;
                    common.PalioAudio.SpNExitThreshold = PalioAudioParams.SpNExitThreshold;
                    common.PalioAudio.CountDebounceSpn = PalioAudioParams.CountDebounceSpn;
                    common.PalioAudio.CheckClasPropPeriod = PalioAudioParams.CheckClasPropPeriod;
                    common.PalioAudio.Flags = PalioAudioParams.Flags;
                    common.PalioAudio.AcousticVolMin = PalioAudioParams.AcousticVolMin;
                    common.PalioAudio.AcousticVolMax = PalioAudioParams.AcousticVolMax;
                }
                else // the stream mix PalioParamsStructure has been replaced with these structures, but
                //  send them to Strategy for backwards compatibility
                {
                    common.ComPilotStreamMix = (AudioStreamMixSelType)PalioParams.ComPilotMixV22;
                }
            }

            protected override void ExtractIcsConfigFromCommon(StrategyIcsConfig icsConfig)
            {
                // The cast throws unless the config is a CIIStrategyIcsConfig.
                var iccII = (CIIStrategyIcsConfig)icsConfig;
                iccII.DACdischarge = (DacDischargeType)Common.DACdischCtrl;
                iccII.ShortZero = Common.ShortZero;
                iccII.IEconn = (IEConnectivityType)Common.IEconn;

                iccII.HighComplianceMode = Common.HighComplianceMode;

                // See note ICS-PARAMS-ORDER in GenericStructureDriver.cs.  The base update
                // interval moved to the ICS config structure in mini-v2.2.  This expression
                // is true for all earlier versions which all have this field in common.

                iccII.UpdateInterval = Common.UpdateInterval;
                iccII.ICSID_High = Common.ICSID_High;
                iccII.ICSID_Low = Common.ICSID_Low;
                iccII.CaseIE2 = Common.CaseIE2;
            }

            /// <summary>
            /// Adds arrays of filter-coefficient and map-record dumps, plus the MRF, pulse-table,
            /// envelope and RF structures, to the base dump under the name SgsDspParameters.
            /// </summary>
            public override DumpStructure GetStructureDump()
            {
                DumpStructure structure = base.GetStructureDump();
                structure.Name = "SgsDspParameters";

                DumpStructure filterCoefficients = new DumpStructure("FilterCoefficientsArray", 0);
                for (int i = 0; i < FilterCoefficients.Length; i++)
                {
                    filterCoefficients.AddSubStructure(FilterCoefficients[i].GetFieldDump());
                }
                structure.AddSubStructure(filterCoefficients);

                structure.AddSubStructure(MrfControl.GetFieldDump());
                structure.AddSubStructure(PulseTable.GetFieldDump());

                DumpStructure mapRecords = new DumpStructure("MapRecordsArray", 0);
                for (int i = 0; i < MapRecords.Length; i++)
                {
                    mapRecords.AddSubStructure(MapRecords[i].GetFieldDump());
                }
                structure.AddSubStructure(mapRecords);

                structure.AddSubStructure(EnvelopeDetectionFunction.GetFieldDump());
                structure.AddSubStructure(EnvelopeScalingFunction.GetFieldDump());
                structure.AddSubStructure(RFOptimization.GetFieldDump());

                return structure;
            }

            #region Pantera
            /// <summary>
            /// Creates 15 gain blocks and 7 alarm records, each indexed by its position;
            /// PanteraWrite, PanteraRead and the update and extract code rely on these counts.
            /// </summary>
            private void PanteraPartOfConstructor(GenericStructureDriver driver)
            {
                PalioParams = new PalioParamsStructure(driver);

                PalioGainParams = new PalioGainParamsStructure[15];
                for (int index = 0; index < 15; index++)
                {
                    PalioGainParams[index] = new PalioGainParamsStructure(driver, index);
                }

                PalioSoundParams = new PalioSoundParamsStructure(driver);

                InternalAlarms = new List<InternalAlarmsStructure>(7); // One frame alm for each structure
                for (int index = 0; index < 7; index++) // One frame alm for each structure
                {
                    InternalAlarms.Add(new InternalAlarmsStructure(driver, index));
                }

                FrameDescrParams = new FrameDescrParamsStructure(driver);

                SlotParams = new SlotParamsStructure(driver);

                PalioAudioParams = new PalioAudioParamsStructure(driver);
            }

            /// <summary>
            /// Converts the frame length to microseconds, subtracts a fixed overhead, and splits
            /// the remaining bit times into whole 12-bit NOP words plus rounded leftover gap bits;
            /// the calibration frame does the same with CalibrationPulseTablePeriod. Example: 18
            /// pauses at interval 12 give ≈ 193.96 µs, minus overhead ≈ 21.55 µs, which is 24 bit
            /// times: 2 NOP words and 0 gap bits.
            /// </summary>
            private void UpdateFrameDescriptorParams(HiResDriver.SgsDspParameters dspParameters, CIIStrategyParams parameters, int numPauses, int padCount)
            {
                double regularFrameTotalTime = numPauses * parameters.IcsConfig.UpdateInterval * ICSBitTimeUs;
                double overheadTimeForFrame = 172.40816326530611; // in us

                double calibrationFrameTotalTime = numPauses * dspParameters.FrameDescrParams.CalibrationPulseTablePeriod * ICSBitTimeUs;

                double totalTimeForFrame = regularFrameTotalTime - overheadTimeForFrame;
                double frameIdleBits = totalTimeForFrame / ICSBitTimeUs;
                double frameIdleWords = frameIdleBits / BitsPerAmplitude;

                Int32 nopWords = (Int32)frameIdleWords;
                // Adding 0.5 before truncating rounds the leftover to the nearest bit.
                Int32 gapBits = (Int32)((frameIdleWords - nopWords) * BitsPerAmplitude + 0.5);

                double calibrationTotalTimeForFrame = calibrationFrameTotalTime - overheadTimeForFrame;
                double calibrationFrameIdleBits = calibrationTotalTimeForFrame / ICSBitTimeUs;
                double calibrationFrameIdleWords = calibrationFrameIdleBits / BitsPerAmplitude;

                Int32 calibrationNopWords = (Int32)calibrationFrameIdleWords;
                Int32 calibrationGapBits = (Int32)((calibrationFrameIdleWords - calibrationNopWords) * BitsPerAmplitude + 0.5);

                FrameDescrParamsStructure frameDescrParams = dspParameters.FrameDescrParams;
                frameDescrParams.NopWords = (Int16)nopWords;
                frameDescrParams.GapBits = (Int16)gapBits;
                frameDescrParams.AmplitudeWords1 = HiResNumAmplitudes;
                frameDescrParams.AmplitudeWords2 = 0;
                frameDescrParams.NumPauses = (Int16)numPauses;
                frameDescrParams.PulseTablePadCount = (Int16)padCount;
                frameDescrParams.CalibrationNopWords = (Int16)calibrationNopWords;
                frameDescrParams.CalibrationGapBits = (Int16)calibrationGapBits;
            }

            /// <summary>
            /// Updates the Palio, gain, sound and alarm structures, then slot and audio params;
            /// when the driver lacks support for those last two, it throws after the first four
            /// have already been changed.
            /// </summary>
            private void UpdatePantera(StrategyCommon common, ProcessorType processorType)
            {
                UpdatePalioParams(common);
                UpdatePalioGainParams(common, processorType);
                UpdatePalioSoundParams(common);
                UpdateInternalAlarms(common);
                if (Driver.SupportsStructuresAfterSoundWave22())
                {
                    UpdateSlotParams(common);
                    UpdatePalioAudioParams(common);
                }
                else
                {
                    throw new Exception("Cannot update Pantera generic structures");
                }
            }

            /// <summary>
            /// Writes the Pantera-like structures in the same order they are read; when slot and
            /// audio structures are unsupported, it throws after the earlier writes have been sent.
            /// </summary>
            private void PanteraWrite(GenericStructureDriver.WriteMode writeMode)
            {
                PalioParams.Write(writeMode);
                for (int i = 0; i < 15; i++)
                {
                    PalioGainParams[i].Write(writeMode);
                }
                PalioSoundParams.Write(writeMode);

                for (int i = 0; i < 7; i++)
                {
                    InternalAlarms[i].Write(writeMode);
                }
                FrameDescrParams.Write(writeMode);

                // beginning with mini-v2.2, the structures are always present
                if (Driver.SupportsStructuresAfterSoundWave22())
                {
                    SlotParams.Write(writeMode);
                    PalioAudioParams.Write(writeMode);
                }
                else
                {
                    throw new Exception("Cannot write Pantera generic structures");
                }
            }

            private void PanteraRead()
            {
                // Any AuditoryHardwareException stops reading at that point and is swallowed, so
                // the structures not yet read keep their previous values.
                try
                {
                    PalioParams.Read();

                    for (int i = 0; i < 15; i++)
                    {
                        PalioGainParams[i].Read();
                    }

                    // handle the case where we are connected to a older version of base assembly
                    // which stores the palio code stores before IDs 0 - 4.  For older base
                    // assemblies, the version of PalioGainParamsStructories earlier than 3.2
                    // are not BF aware (001.beta3.1)
                    if (PalioGainParams[4].CommandVersion == 0)
                    {
                        // store the two ID 3, and 4 code stores
                        PalioGainParamsStructure temp1 = PalioGainParams[2];
                        PalioGainParamsStructure temp2 = PalioGainParams[3];

                        // and shuffle the code stores down by two
                        PalioGainParams[2] = PalioGainParams[4];
                        // Moves blocks 4, 5 and 6 down to slots 2, 3 and 4; slots 5 and 6 then
                        // take the former blocks 2 and 3.
                        PalioGainParams[3] = PalioGainParams[5];
                        PalioGainParams[4] = PalioGainParams[6];

                        // and reset the old ones to ID 5 and 6
                        PalioGainParams[5] = temp1;
                        PalioGainParams[6] = temp2;

                        // All 15 blocks get CommandVersion 1, not only the moved ones.
                        for (int i = 0; i < 15; i++)
                        {
                            // Patch to ensure proper 3.1 behavior
                            PalioGainParams[i].CommandVersion = 1;
                        }
                    }

                    PalioSoundParams.Read();
                    for (int i = 0; i < 7; i++)
                    {
                        InternalAlarms[i].Read();
                    }
                    FrameDescrParams.Read();

                    // beginning with mini-v2.2, the structures are always present
                    if (Driver.SupportsStructuresAfterSoundWave22())
                    {
                        SlotParams.Read();
                        PalioAudioParams.Read();
                    }
                }
                catch (AuditoryHardwareException)
                {
                }
            }

            #region Read/Update Methods

            /// <summary>
            /// Copies the identity and config fields and the five icon indices into PalioParams;
            /// returns 1 unconditionally.
            /// </summary>
            public Int16 UpdatePalioParams(StrategyCommon common)
            {
                Int16[] programIconIndex = new Int16[5];

                programIconIndex[0] = common.ProgramIconIndex1;
                programIconIndex[1] = common.ProgramIconIndex2;
                programIconIndex[2] = common.ProgramIconIndex3;
                programIconIndex[3] = common.ProgramIconIndex4;
                programIconIndex[4] = common.ProgramIconIndex5;

                PalioParams.Version = common.PalioVersion;
                PalioParams.PairingID = common.PalioPairingID;
                PalioParams.SyncFlags = common.PalioSyncFlags;
                PalioParams.CommFlags = common.PalioCommFlags;
                PalioParams.PalioConfig = common.PalioConfig;
                PalioParams.ZoomControlSlot = common.ZoomControlSlot;
                PalioParams.DeviceID = common.DeviceID;
                PalioParams.SetProgramIconIndex(programIconIndex);

                return 1;
            }

            /// <summary>
            /// Gain word layout per program: 0 command version, 1 program index, 2–21 four gain
            /// levels × 5 bands, 22–31 two MPO bytes per band, 32–46 three level words × 5 bands,
            /// 47 end band, 48–49 input gains.
            /// </summary>
            public Int16 UpdatePalioGainParams(StrategyCommon common, ProcessorType processorType)
            {
                for (int i = 0; i < 15; i++)
                {
                    PalioGainParams[i].SetGainParameter(0, (Int32)common.PalioGainParameters.HiProgramGains[i].CommandVersion);
                    PalioGainParams[i].SetGainParameter(1, (Int32)common.PalioGainParameters.HiProgramGains[i].ProgramIndex);
                    for (int j = 0; j < 5; j++)
                    {
                        PalioGainParams[i].SetGainParameter(2 + j, (Int32)common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].GcEkQuiet);
                        PalioGainParams[i].SetGainParameter(7 + j, (Int32)common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].GcEkSoft);
                        PalioGainParams[i].SetGainParameter(12 + j, (Int32)common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].GcEkMid);
                        PalioGainParams[i].SetGainParameter(17 + j, (Int32)common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].GcEkLoud);
                        Byte[] mpoBytes = processorType == ProcessorType.Wolverine
                                              ? (Byte[])MpoCompensation.ApplyCompensation(
                                                  common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].Mpo,
                                                  processorType, j)
                                              : (Byte[])common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].Mpo;
                        PalioGainParams[i].SetGainParameter(22 + j * 2, mpoBytes[0]);
                        PalioGainParams[i].SetGainParameter(23 + j * 2, mpoBytes[1]);
                        PalioGainParams[i].SetGainParameter(32 + j, (Int32)common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].EkSoft);
                        PalioGainParams[i].SetGainParameter(37 + j, (Int32)common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].EkMid);
                        PalioGainParams[i].SetGainParameter(42 + j, (Int32)common.PalioGainParameters.HiProgramGains[i].FrequencyBandGains[j].GMax);
                    }

                    PalioGainParams[i].SetGainParameter(47, (Int32)common.PalioGainParameters.HiProgramGains[i].EndBand);
                    PalioGainParams[i].SetGainParameter(48, (Int32)common.PalioGainParameters.HiProgramGains[i].InputGain1);
                    PalioGainParams[i].SetGainParameter(49, (Int32)common.PalioGainParameters.HiProgramGains[i].InputGain2);
                }
                return 1;
            }

            public Int16 UpdatePalioSoundParams(StrategyCommon common)
            {
                PalioSoundParams.StaticBF = common.PalioCleanParamStaticBF;
                PalioSoundParams.AdaptBF = common.PalioCleanParamAdaptBF;
                PalioSoundParams.Noise = common.PalioCleanParamNoise;
                PalioSoundParams.WindNoise = common.PalioCleanParamWindNoise;
                PalioSoundParams.Reverb = common.PalioCleanParamReverb;

                return 1;
            }

            /// <summary>
            /// Copies the alarm settings, forcing fixed ToneNum values for records 1 to 6; it also
            /// overwrites the four other volume options in common with VOption before writing them.
            /// </summary>
            public void UpdateInternalAlarms(StrategyCommon common)
            {
                InternalAlarms[0].Option = common.POption;
                InternalAlarms[0].ToneFreq = common.PToneFreq;
                InternalAlarms[0].ToneDuration = common.PToneDuration;
                InternalAlarms[0].DbSnr = common.PDbSnr;
                InternalAlarms[0].ToneNum = common.PToneNum;

                InternalAlarms[1].Option = common.LOption;
                InternalAlarms[1].ToneFreq = common.LToneFreq;
                InternalAlarms[1].ToneDuration = common.LToneDuration;
                InternalAlarms[1].DbSnr = common.LDbSnr;
                InternalAlarms[1].ToneNum = 1;

                InternalAlarms[2].Option = common.VOption;
                InternalAlarms[2].ToneFreq = common.VMaxToneFreq;
                InternalAlarms[2].ToneDuration = common.VMaxToneDuration;
                InternalAlarms[2].DbSnr = common.VMaxDbSnr;
                InternalAlarms[2].ToneNum = 2;

                common.VMinOption = common.VOption;
                InternalAlarms[3].Option = common.VMinOption;
                InternalAlarms[3].ToneFreq = common.VMinToneFreq;
                InternalAlarms[3].ToneDuration = common.VMinToneDuration;
                InternalAlarms[3].DbSnr = common.VMinDbSnr;
                InternalAlarms[3].ToneNum = 2;

                common.VMidOption = common.VOption;
                InternalAlarms[4].Option = common.VMidOption;
                InternalAlarms[4].ToneFreq = common.VMidToneFreq;
                InternalAlarms[4].ToneDuration = common.VMidToneDuration;
                InternalAlarms[4].DbSnr = common.VMidDbSnr;
                InternalAlarms[4].ToneNum = 2;

                common.VUpOption = common.VOption;
                InternalAlarms[5].Option = common.VUpOption;
                InternalAlarms[5].ToneFreq = common.VUpToneFreq;
                InternalAlarms[5].ToneDuration = common.VUpToneDuration;
                InternalAlarms[5].DbSnr = common.VUpDbSnr;
                InternalAlarms[5].ToneNum = 1;

                common.VDwnOption = common.VOption;
                InternalAlarms[6].Option = common.VDwnOption;
                InternalAlarms[6].ToneFreq = common.VDwnToneFreq;
                InternalAlarms[6].ToneDuration = common.VDwnToneDuration;
                InternalAlarms[6].DbSnr = common.VDwnDbSnr;
                InternalAlarms[6].ToneNum = 1;
            }

            /// <summary>
            /// Copies the slot device word and both audio config words; returns 1 unconditionally.
            /// </summary>
            public Int16 UpdateSlotParams(StrategyCommon common)
            {
                SlotParams.SlotDeviceSettings = common.SlotDeviceSettings.DataWord;
                SlotParams.AudioConfig1 = common.AudioConfig.DataWord1;
                SlotParams.AudioConfig2 = common.AudioConfig.DataWord2;

                return 1;
            }

            /// <summary>
            /// Copies the audio classification, threshold, flag and volume fields one for one;
            /// returns 1 unconditionally.
            /// </summary>
            public Int16 UpdatePalioAudioParams(StrategyCommon common)
            {
                PalioAudioParams.CheckClasPropPeriod = common.PalioAudio.CheckClasPropPeriod;
                PalioAudioParams.CountDebounceSpn = common.PalioAudio.CountDebounceSpn;
                PalioAudioParams.CountEnterBF = common.PalioAudio.CountEnterBF;
                PalioAudioParams.CountExitBF = common.PalioAudio.CountExitBF;

                PalioAudioParams.NfeThreshold = common.PalioAudio.NfeThreshold;
                PalioAudioParams.SpNEnterThreshold = common.PalioAudio.SpNEnterThreshold;
                PalioAudioParams.SpNExitThreshold = common.PalioAudio.SpNExitThreshold;

                PalioAudioParams.Flags = common.PalioAudio.Flags;

                PalioAudioParams.AcousticVolMin = common.PalioAudio.AcousticVolMin;
                PalioAudioParams.AcousticVolMax = common.PalioAudio.AcousticVolMax;

                return 1;
            }
            #endregion
            #endregion
        }
    }
}
