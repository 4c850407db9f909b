namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// The multi-rate filter control: number of filters and of full-rate band-pass filters, the state table
    /// (which filters run at each time) and the table of the filters' input buffer addresses.
    /// </summary>
    public class MrfControlStructure : GenericStructureDriver.GenericStructure
    {
        private const int NumFiltersOffset = 0;
        private const int NumFullRateBPFsOffset = 1;
        private const int StateTableLengthOffset = 2;
        private const int StateTableOffset = 3;
        private const int StateTableSize = 8;
        private const int ITableOffset = StateTableOffset + StateTableSize;
        private const int ITableSize = 19;
        private const int SizeInWords = ITableOffset + ITableSize;

        public MrfControlStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.MrfControl, 0, SizeInWords, true)
        {
        }

        public short NumFilters
        {
            get { return this[NumFiltersOffset]; }
            set { this[NumFiltersOffset] = value; }
        }

        public short NumFullRateBPFs
        {
            get { return this[NumFullRateBPFsOffset]; }
            set { this[NumFullRateBPFsOffset] = value; }
        }

        /// <summary>Number of state table entries in use.</summary>
        public short StateTableLength
        {
            get { return this[StateTableLengthOffset]; }
            set { this[StateTableLengthOffset] = value; }
        }

        /// <summary>Empties the state table: every entry and the length are 0.</summary>
        public void ClearStateTable()
        {
            for (int i = 0; i < StateTableSize; i++)
            {
                this[StateTableOffset + i] = 0;
            }
            StateTableLength = 0;
        }

        /// <summary>State table entry <paramref name="index"/>: one bit a time slot in which the filters run.</summary>
        public void SetStateTableEntry(int index, short value)
        {
            this[StateTableOffset + index] = value;
        }

        /// <summary>Input table entry <paramref name="index"/>: the DSP address a filter takes its input from.</summary>
        public void SetITableEntry(int index, short address)
        {
            this[ITableOffset + index] = address;
        }
    }
}
