/*
 * Keeps the driver's copy of the four-word FseControl structure at index 0, with one property per
 * word. The properties only read and set that copy, and nothing reaches the DSP until a base-class
 * Write or WriteFields call sends it.
 */
namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>The FSE control: the two FSE limits, the CL word and the CDL word.</summary>
    public class FseControlStructure : GenericStructureDriver.GenericStructure
    {
        private const int FseLimitLowOffset = 0;
        private const int FseLimitHighOffset = 1;
        private const int CLOffset = 2;
        private const int CDLOffset = 3;
        private const int SizeInWords = 4;

        /// <summary>
        /// Passing false as the stop flag means WriteRequiresStopStim stays false however these
        /// words change.
        /// </summary>
        public FseControlStructure(GenericStructureDriver driver, short fseLimitLow, short fseLimitHigh, short cl, short cdl)
            : base(driver, GenericStructureType.FseControl, 0, SizeInWords, false)
        {
            // Assigning all four marks every word as set, so the first unforced Write sends the
            // whole structure.
            FseLimitLow = fseLimitLow;
            FseLimitHigh = fseLimitHigh;
            CL = cl;
            CDL = cdl;
        }

        public short FseLimitLow
        {
            get { return this[FseLimitLowOffset]; }
            set { this[FseLimitLowOffset] = value; }
        }

        public short FseLimitHigh
        {
            get { return this[FseLimitHighOffset]; }
            set { this[FseLimitHighOffset] = value; }
        }

        /// <summary>CL word.</summary>
        public short CL
        {
            get { return this[CLOffset]; }
            set { this[CLOffset] = value; }
        }

        /// <summary>CDL word.</summary>
        public short CDL
        {
            get { return this[CDLOffset]; }
            set { this[CDLOffset] = value; }
        }
    }
}
