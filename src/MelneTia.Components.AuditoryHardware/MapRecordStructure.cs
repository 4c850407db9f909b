/*
 * Keeps the driver's copy of one three-word MapRecord structure, chosen by index, with a property
 * per word. The properties only change the copy until a base-class Write sends it.
 */
namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>One map record: the filter of a stimulated channel and the DSP addresses of its channel and weight.</summary>
    public class MapRecordStructure : GenericStructureDriver.GenericStructure
    {
        private const int FiltIndexOffset = 0;
        private const int ChanAddrOffset = 1;
        private const int WeightAddrOffset = 2;
        private const int SizeInWords = 3;

        /// <summary>
        /// The stop flag is true, so WriteRequiresStopStim reports true whenever any of the three
        /// words has changed.
        /// </summary>
        public MapRecordStructure(GenericStructureDriver driver, int index)
            : base(driver, GenericStructureType.MapRecord, index, SizeInWords, true)
        {
        }

        public short FiltIndex
        {
            get { return this[FiltIndexOffset]; }
            set { this[FiltIndexOffset] = value; }
        }

        public short ChanAddr
        {
            get { return this[ChanAddrOffset]; }
            set { this[ChanAddrOffset] = value; }
        }

        public short WeightAddr
        {
            get { return this[WeightAddrOffset]; }
            set { this[WeightAddrOffset] = value; }
        }
    }
}
