using System;

namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// The pulse table (the DacTable structure, as the EFI driver also writes it): the sequence of electrode
    /// states that makes one stimulation frame. Entries are collected by <see cref="ClearTable"/>, the
    /// <c>Append</c> methods and <see cref="SetPause"/>, and go into the structure's words with
    /// <see cref="SetHold"/>, which ends the table.
    /// </summary>
    /// <remarks>
    /// Word format: an entry is two words, [control, address].
    /// control: bit 1 (0x002) pause: the time slot (one update interval) ends after this entry;
    /// bits 2-3 (0x00C) range of the electrode's current: 2 full, 1 half, 0 quarter;
    /// bit 5 (0x020) drive: the electrode carries current from now on, else it is set to zero;
    /// bit 6 (0x040) negative (cathodic) phase when driving, else positive;
    /// bit 7 (0x080) delay: an entry without electrode that keeps every electrode's state one more slot (has pause);
    /// bits 8-15 extra control flags given by the caller.
    /// address: bits 0-3 electrode, bits 4-7 amplitude index (which amplitude of the frame the electrode takes),
    /// bit 8 (0x100) hold: the last entry of the table; the table then starts over.
    /// An electrode keeps its state until an entry changes it.
    /// </remarks>
    public class PulseTableStructure : GenericStructureDriver.GenericStructure
    {
        internal const int WordsPerEntry = 2;
        internal const short ControlPause = 0x002;
        internal const int ControlRangeShift = 2;
        internal const short ControlRangeMask = 0x00C;
        internal const short ControlDrive = 0x020;
        internal const short ControlNegative = 0x040;
        internal const short ControlDelay = 0x080;
        internal const int ControlFlagsShift = 8;
        internal const short AddressElectrodeMask = 0x00F;
        internal const int AddressAmplitudeShift = 4;
        internal const short AddressAmplitudeMask = 0x0F0;
        internal const short AddressHold = 0x100;

        private const int SizeInWords = 512;

        private readonly short[] table = new short[SizeInWords];
        private int wordCount;

        public PulseTableStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.DacTable, 0, SizeInWords, true)
        {
        }

        /// <summary>Number of words of the table being built.</summary>
        public int PulseTableWordCount
        {
            get { return wordCount; }
        }

        /// <summary>The structure's words (the table as of the last <see cref="SetHold"/>, or as read).</summary>
        public short[] Data
        {
            get { return GetWords(0, Size); }
        }

        public void ClearTable()
        {
            Array.Clear(table, 0, table.Length);
            wordCount = 0;
        }

        /// <summary>Starts the negative phase of <paramref name="electrode"/> at amplitude <paramref name="tableIndex"/>.</summary>
        public void AppendNegative(int tableIndex, int electrode, int controlFlags, int range)
        {
            Append(ControlDrive | ControlNegative | RangeBits(range), tableIndex, electrode, controlFlags);
        }

        /// <summary>Starts the positive phase of <paramref name="electrode"/> at amplitude <paramref name="tableIndex"/>.</summary>
        public void AppendPositive(int tableIndex, int electrode, int controlFlags, int range)
        {
            Append(ControlDrive | RangeBits(range), tableIndex, electrode, controlFlags);
        }

        /// <summary>Sets <paramref name="electrode"/> to zero current.</summary>
        public void AppendZero(int tableIndex, int electrode, int controlFlags)
        {
            Append(0, tableIndex, electrode, controlFlags);
        }

        /// <summary>Keeps every electrode's state for one more time slot.</summary>
        public void AppendDelay()
        {
            AppendWords((short)(ControlDelay | ControlPause), 0);
        }

        /// <summary>Ends the time slot after the last entry.</summary>
        public void SetPause()
        {
            table[LastEntry()] |= ControlPause;
        }

        /// <summary>Marks the last entry as the end of the table and puts the table into the structure's words.</summary>
        public void SetHold()
        {
            table[LastEntry() + 1] |= AddressHold;
            SetWords(0, table);
        }

        private static int RangeBits(int range)
        {
            NG2DspParameters.CheckArgument("PulseTable:range", range, 0, 3);
            return range << ControlRangeShift;
        }

        private void Append(int control, int tableIndex, int electrode, int controlFlags)
        {
            NG2DspParameters.CheckArgument("PulseTable:tableIndex", tableIndex, 0, 15);
            NG2DspParameters.CheckArgument("PulseTable:electrode", electrode, 0, 15);
            NG2DspParameters.CheckArgument("PulseTable:controlFlags", controlFlags, 0, 0xff);
            AppendWords(
                unchecked((short)(control | (controlFlags << ControlFlagsShift))),
                (short)((tableIndex << AddressAmplitudeShift) | electrode));
        }

        private void AppendWords(short control, short address)
        {
            if (wordCount + WordsPerEntry > table.Length)
            {
                throw new DriverException("The pulse table is full (" + table.Length + " words).");
            }
            table[wordCount++] = control;
            table[wordCount++] = address;
        }

        private int LastEntry()
        {
            if (wordCount == 0)
            {
                throw new DriverException("The pulse table has no entry.");
            }
            return wordCount - WordsPerEntry;
        }
    }
}
