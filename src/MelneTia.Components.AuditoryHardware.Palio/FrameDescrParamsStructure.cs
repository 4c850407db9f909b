/*
 * Names the nine words of the stimulation frame descriptor as short properties, each reading and
 * writing one fixed word through the base structure's indexer at its offset constant. The regular
 * frame's padding (NOP words, gap bits) sits at words 1 and 2, while the calibration frame's pair
 * sits apart at 7 and 8, after the amplitude, pause and pad-count words. No property checks or
 * converts its value.
 */
namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>
    /// The stimulation frame descriptor of a Pantera-like processor: the idle (NOP) words and gap bits that pad the
    /// regular and the calibration frame, the amplitude words, pauses and pulse-table padding.
    /// </summary>
    public class FrameDescrParamsStructure : GenericStructureDriver.GenericStructure
    {
        private const int CalibrationPulseTablePeriodOffset = 0;
        private const int NopWordsOffset = 1;
        private const int GapBitsOffset = 2;
        private const int AmplitudeWords1Offset = 3;
        private const int AmplitudeWords2Offset = 4;
        private const int NumPausesOffset = 5;
        private const int PulseTablePadCountOffset = 6;
        private const int CalibrationNopWordsOffset = 7;
        private const int CalibrationGapBitsOffset = 8;
        /// <summary>
        /// Kept one past the last offset (8) because the constructor passes it as the size; a new
        /// word needs both a new offset and a larger size.
        /// </summary>
        private const int SizeInWords = 9;

        /// <summary>
        /// Passes instance index 0 and nine words; the trailing argument is true, as
        /// PulseTableStructure also passes, while the other Palio structures here pass false.
        /// </summary>
        public FrameDescrParamsStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.FrameDescrParams, 0, SizeInWords, true)
        {
        }

        public short CalibrationPulseTablePeriod
        {
            get { return this[CalibrationPulseTablePeriodOffset]; }
            set { this[CalibrationPulseTablePeriodOffset] = value; }
        }

        public short NopWords
        {
            get { return this[NopWordsOffset]; }
            set { this[NopWordsOffset] = value; }
        }

        public short GapBits
        {
            get { return this[GapBitsOffset]; }
            set { this[GapBitsOffset] = value; }
        }

        public short AmplitudeWords1
        {
            get { return this[AmplitudeWords1Offset]; }
            set { this[AmplitudeWords1Offset] = value; }
        }

        public short AmplitudeWords2
        {
            get { return this[AmplitudeWords2Offset]; }
            set { this[AmplitudeWords2Offset] = value; }
        }

        public short NumPauses
        {
            get { return this[NumPausesOffset]; }
            set { this[NumPausesOffset] = value; }
        }

        public short PulseTablePadCount
        {
            get { return this[PulseTablePadCountOffset]; }
            set { this[PulseTablePadCountOffset] = value; }
        }

        public short CalibrationNopWords
        {
            get { return this[CalibrationNopWordsOffset]; }
            set { this[CalibrationNopWordsOffset] = value; }
        }

        public short CalibrationGapBits
        {
            get { return this[CalibrationGapBitsOffset]; }
            set { this[CalibrationGapBitsOffset] = value; }
        }
    }
}
