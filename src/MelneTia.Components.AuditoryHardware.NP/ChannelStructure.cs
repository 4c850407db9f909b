namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// The mapping values of one channel in the form the DSP computes with (ULCL, T, gain, K and A terms) and its
    /// enable/range word; written while stimulating, as levels change during fitting.
    /// </summary>
    public class ChannelStructure : GenericStructureDriver.GenericStructure
    {
        private const int ULCLOffset = 0;
        private const int TCALCOffset = 1;
        private const int GCALCOffset = 2;
        private const int KCALCOffset = 3;
        private const int ACALCOffset = 4;
        private const int EnabledOffset = 5;
        private const int SizeInWords = 6;

        public ChannelStructure(GenericStructureDriver driver, int index)
            : base(driver, GenericStructureType.Channel, index, SizeInWords, false)
        {
        }

        public short ULCL
        {
            get { return this[ULCLOffset]; }
            set { this[ULCLOffset] = value; }
        }

        public short TCALC
        {
            get { return this[TCALCOffset]; }
            set { this[TCALCOffset] = value; }
        }

        public short GCALC
        {
            get { return this[GCALCOffset]; }
            set { this[GCALCOffset] = value; }
        }

        public short KCALC
        {
            get { return this[KCALCOffset]; }
            set { this[KCALCOffset] = value; }
        }

        public short ACALC
        {
            get { return this[ACALCOffset]; }
            set { this[ACALCOffset] = value; }
        }

        /// <summary>0 when the channel is off, else 1, 2 or 4 for its quarter, half or full range.</summary>
        public short Enabled
        {
            get { return this[EnabledOffset]; }
            set { this[EnabledOffset] = value; }
        }
    }
}
