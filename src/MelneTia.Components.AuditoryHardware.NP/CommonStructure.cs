namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// The common structure: stimulation RF level, groups, DAC set-up, implant (ICS) configuration, update
    /// interval, stimulation type, the LED word of Pantera-like processors and the implant's ICS ID (words 0x15 and 0x16).
    /// </summary>
    public class CommonStructure : GenericStructureDriver.GenericStructure
    {
        private const int StimRFOffset = 0x00;
        private const int NumGroupsOffset = 0x01;
        private const int DACrangeOffset = 0x02;
        private const int DACdischCtrlOffset = 0x03;
        private const int ShortZeroOffset = 0x04;
        private const int IEconnOffset = 0x05;
        private const int HighComplianceModeOffset = 0x06;
        private const int UpdateIntervalOffset = 0x07;
        private const int CaseIE2Offset = 0x08;
        private const int RectTypeOffset = 0x09;
        private const int StimLimitOffset = 0x0A;
        private const int UseGeminiOffset = 0x0B;
        private const int StimTypeOffset = 0x0C;
        private const int StimPeriodOffset = 0x0D;
        private const int BattBuzzerOffset = 0x0E;
        // words 0x0F to 0x14 are not used by the drivers
        private const int ICSID_HighOffset = 0x15;
        private const int ICSID_LowOffset = 0x16;
        private const int SizeInWords = 0x17;

        public CommonStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.Common, 0, SizeInWords, true)
        {
        }

        /// <summary>RF level of the stimulation (15 = the monitor-lock level).</summary>
        public short StimRF
        {
            get { return this[StimRFOffset]; }
            set { this[StimRFOffset] = value; }
        }

        public short NumGroups
        {
            get { return this[NumGroupsOffset]; }
            set { this[NumGroupsOffset] = value; }
        }

        public short DACrange
        {
            get { return this[DACrangeOffset]; }
            set { this[DACrangeOffset] = value; }
        }

        public short DACdischCtrl
        {
            get { return this[DACdischCtrlOffset]; }
            set { this[DACdischCtrlOffset] = value; }
        }

        public short ShortZero
        {
            get { return this[ShortZeroOffset]; }
            set { this[ShortZeroOffset] = value; }
        }

        public short IEconn
        {
            get { return this[IEconnOffset]; }
            set { this[IEconnOffset] = value; }
        }

        public short HighComplianceMode
        {
            get { return this[HighComplianceModeOffset]; }
            set { this[HighComplianceModeOffset] = value; }
        }

        public short UpdateInterval
        {
            get { return this[UpdateIntervalOffset]; }
            set { this[UpdateIntervalOffset] = value; }
        }

        public short CaseIE2
        {
            get { return this[CaseIE2Offset]; }
            set { this[CaseIE2Offset] = value; }
        }

        /// <summary>Envelope rectification: 1 = half-wave.</summary>
        public short RectType
        {
            get { return this[RectTypeOffset]; }
            set { this[RectTypeOffset] = value; }
        }

        public short StimLimit
        {
            get { return this[StimLimitOffset]; }
            set { this[StimLimitOffset] = value; }
        }

        /// <summary>1 when electrodes 1-8 are wired in reverse order (Gemini implant), else 0.</summary>
        public short UseGemini
        {
            get { return this[UseGeminiOffset]; }
            set { this[UseGeminiOffset] = value; }
        }

        public short StimType
        {
            get { return this[StimTypeOffset]; }
            set { this[StimTypeOffset] = value; }
        }

        public short StimPeriod
        {
            get { return this[StimPeriodOffset]; }
            set { this[StimPeriodOffset] = value; }
        }

        /// <summary>The LED enable bits of Pantera-like processors (see <see cref="StrategyCommon.BattBuzzer"/>).</summary>
        public short BattBuzzer
        {
            get { return this[BattBuzzerOffset]; }
            set { this[BattBuzzerOffset] = value; }
        }

        public short ICSID_High
        {
            get { return this[ICSID_HighOffset]; }
            set { this[ICSID_HighOffset] = value; }
        }

        public short ICSID_Low
        {
            get { return this[ICSID_LowOffset]; }
            set { this[ICSID_LowOffset] = value; }
        }

        /// <summary>
        /// Prepares the structure for a capture without a processor: every word is marked changed, so the next
        /// write, in any write mode, gives the capture the whole structure.
        /// </summary>
        public void ReconfigureForDisconnectedUse()
        {
            MarkAllChanged();
        }
    }
}
