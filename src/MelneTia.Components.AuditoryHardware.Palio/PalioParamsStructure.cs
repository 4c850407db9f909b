/*
 * Maps the fourteen Palio parameter words: nine single-word settings at offsets 0 to 8, then five
 * program icon indices at 9 to 13. The single settings are plain short properties over the base
 * structure's indexer. The icon indices go through a paired setter and getter that work on exactly
 * five entries, one word per program, and keep each value to one byte.
 */
using System;

namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>The Palio parameters: version, pairing, flags, configuration, Hi side and program icons.</summary>
    public class PalioParamsStructure : GenericStructureDriver.GenericStructure
    {
        private const int VersionOffset = 0;
        private const int PairingIDOffset = 1;
        private const int SyncFlagsOffset = 2;
        private const int CommFlagsOffset = 3;
        private const int PalioConfigOffset = 4;
        private const int ZoomControlSlotOffset = 5;
        private const int DeviceIDOffset = 6;
        private const int HiSideOffset = 7;
        private const int ComPilotMixV22Offset = 8;
        private const int ProgramIconIndexOffset = 9;
        private const int ProgramIconCount = 5;
        /// <summary>
        /// Derived so that the icon block ends the structure: 9 + 5 gives 14 words, which the
        /// constructor passes as the size.
        /// </summary>
        private const int SizeInWords = ProgramIconIndexOffset + ProgramIconCount;

        public PalioParamsStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.PalioParams, 0, SizeInWords, false)
        {
        }

        public short Version
        {
            get { return this[VersionOffset]; }
            set { this[VersionOffset] = value; }
        }

        public short PairingID
        {
            get { return this[PairingIDOffset]; }
            set { this[PairingIDOffset] = value; }
        }

        public short SyncFlags
        {
            get { return this[SyncFlagsOffset]; }
            set { this[SyncFlagsOffset] = value; }
        }

        public short CommFlags
        {
            get { return this[CommFlagsOffset]; }
            set { this[CommFlagsOffset] = value; }
        }

        public short PalioConfig
        {
            get { return this[PalioConfigOffset]; }
            set { this[PalioConfigOffset] = value; }
        }

        public short ZoomControlSlot
        {
            get { return this[ZoomControlSlotOffset]; }
            set { this[ZoomControlSlotOffset] = value; }
        }

        public short DeviceID
        {
            get { return this[DeviceIDOffset]; }
            set { this[DeviceIDOffset] = value; }
        }

        public short HiSide
        {
            get { return this[HiSideOffset]; }
            set { this[HiSideOffset] = value; }
        }

        /// <summary>The ComPilot stream mix select (before mini-v2.2; since then the slot parameters hold the audio set-up).</summary>
        public short ComPilotMixV22
        {
            get { return this[ComPilotMixV22Offset]; }
            set { this[ComPilotMixV22Offset] = value; }
        }

        /// <summary>Sets the icon index (a byte each) of programs 1 to 5.</summary>
        public void SetProgramIconIndex(short[] iconIndices)
        {
            // A null array and a wrong length both raise ArgumentException, not
            // ArgumentNullException.
            if (iconIndices == null || iconIndices.Length != ProgramIconCount)
            {
                throw new ArgumentException("There are " + ProgramIconCount + " program icon indices.", "iconIndices");
            }
            for (int i = 0; i < ProgramIconCount; i++)
            {
                // The checked cast throws OverflowException for any value outside 0 to 255, such
                // as -1 or 256. Words for earlier programs have already been assigned by then, so
                // {1, 2, 300, 4, 5} sets words 9 and 10 before it throws.
                this[ProgramIconIndexOffset + i] = checked((byte)iconIndices[i]);
            }
        }

        public byte[] GetProgramIconIndex()
        {
            var iconIndices = new byte[ProgramIconCount];
            for (int i = 0; i < ProgramIconCount; i++)
            {
                // Unlike the setter, this cast is not checked and keeps only the low byte, so a
                // word 0x0105 reads as 5 and -1 reads as 255. Each call returns a new array.
                iconIndices[i] = (byte)this[ProgramIconIndexOffset + i];
            }
            return iconIndices;
        }
    }
}
