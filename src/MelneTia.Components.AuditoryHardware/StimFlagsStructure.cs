namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// The stimulation flags: whether the pulse table is valid, table and sequence lengths, and the frame timing
    /// of normal and calibration (PEST) stimulation.
    /// </summary>
    public class StimFlagsStructure : GenericStructureDriver.GenericStructure
    {
        private const short StimTableValidOffset = 0;
        private const int PTlengthOffset = 1;
        private const int SEQlengthOffset = 2;
        private const int SEQzeroesOffset = 3;
        private const int CISframeLenOffset = 4;
        private const int GapBitsOffset = 5;
        private const int PestUpdateIntOffset = 6;
        private const int PestCISframeLenOffset = 7;
        private const int PestGapBitsOffset = 8;
        private const int NChansOffset = 9;
        private const int BinAvgScaleOffset = 10;
        private const int FiringOrderOffset = 11;
        private const int FrameTOffset = 12;
        private const int SizeInWords = 13;

        public StimFlagsStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.StimFlags, 0, SizeInWords, true)
        {
        }

        /// <summary>1 when the DSP may run the pulse table, 0 while it is being rewritten.</summary>
        public short StimTableValid
        {
            get { return this[StimTableValidOffset]; }
            set { this[StimTableValidOffset] = value; }
        }

        public short PTlength
        {
            get { return this[PTlengthOffset]; }
            set { this[PTlengthOffset] = value; }
        }

        public short SEQlength
        {
            get { return this[SEQlengthOffset]; }
            set { this[SEQlengthOffset] = value; }
        }

        public short SEQzeroes
        {
            get { return this[SEQzeroesOffset]; }
            set { this[SEQzeroesOffset] = value; }
        }

        public short CISframeLen
        {
            get { return this[CISframeLenOffset]; }
            set { this[CISframeLenOffset] = value; }
        }

        public short GapBits
        {
            get { return this[GapBitsOffset]; }
            set { this[GapBitsOffset] = value; }
        }

        public short PestUpdateInt
        {
            get { return this[PestUpdateIntOffset]; }
            set { this[PestUpdateIntOffset] = value; }
        }

        public short PestCISframeLen
        {
            get { return this[PestCISframeLenOffset]; }
            set { this[PestCISframeLenOffset] = value; }
        }

        public short PestGapBits
        {
            get { return this[PestGapBitsOffset]; }
            set { this[PestGapBitsOffset] = value; }
        }

        public short nChans
        {
            get { return this[NChansOffset]; }
            set { this[NChansOffset] = value; }
        }

        public short BinAvgScale
        {
            get { return this[BinAvgScaleOffset]; }
            set { this[BinAvgScaleOffset] = value; }
        }

        public short FiringOrder
        {
            get { return this[FiringOrderOffset]; }
            set { this[FiringOrderOffset] = value; }
        }

        public short FrameT
        {
            get { return this[FrameTOffset]; }
            set { this[FrameTOffset] = value; }
        }

        /// <summary>
        /// Writes <see cref="StimTableValid"/> = 0 to the DSP now, so that it stops using the pulse table while the
        /// table is rewritten; the cached flag keeps its value and is marked changed, so the next
        /// <c>Write</c> validates the table again.
        /// </summary>
        public void InvalidatePulseTable()
        {
            short valid = StimTableValid;
            StimTableValid = 0;
            WriteField(true, StimTableValidOffset);
            StimTableValid = valid;
        }
    }
}
