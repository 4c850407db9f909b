/*
 * Exposes the ten Palio audio parameter words as short properties, one per offset from 0 to 9,
 * each reading and writing its word through the base structure's indexer. The order and names
 * match the fields of the PalioAudio settings class, from the beam-former enter and exit counts
 * through the acoustic volume range, so values can move between the two field by field. Values
 * pass through unchanged, and no property checks a range.
 */
namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>The Palio audio parameters (mini-v2.2 and later): classifier and beam-former timing, thresholds, flags, volume range.</summary>
    public class PalioAudioParamsStructure : GenericStructureDriver.GenericStructure
    {
        private const int CountEnterBFOffset = 0;
        private const int CountExitBFOffset = 1;
        private const int NfeThresholdOffset = 2;
        private const int SpNEnterThresholdOffset = 3;
        private const int SpNExitThresholdOffset = 4;
        private const int CountDebounceSpnOffset = 5;
        private const int CheckClasPropPeriodOffset = 6;
        private const int FlagsOffset = 7;
        private const int AcousticVolMinOffset = 8;
        private const int AcousticVolMaxOffset = 9;
        /// <summary>
        /// One past the last offset (9); the constructor passes it as the structure's size in
        /// words.
        /// </summary>
        private const int SizeInWords = 10;

        public PalioAudioParamsStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.PalioAudioParams, 0, SizeInWords, false)
        {
        }

        public short CountEnterBF
        {
            get { return this[CountEnterBFOffset]; }
            set { this[CountEnterBFOffset] = value; }
        }

        public short CountExitBF
        {
            get { return this[CountExitBFOffset]; }
            set { this[CountExitBFOffset] = value; }
        }

        public short NfeThreshold
        {
            get { return this[NfeThresholdOffset]; }
            set { this[NfeThresholdOffset] = value; }
        }

        public short SpNEnterThreshold
        {
            get { return this[SpNEnterThresholdOffset]; }
            set { this[SpNEnterThresholdOffset] = value; }
        }

        public short SpNExitThreshold
        {
            get { return this[SpNExitThresholdOffset]; }
            set { this[SpNExitThresholdOffset] = value; }
        }

        public short CountDebounceSpn
        {
            get { return this[CountDebounceSpnOffset]; }
            set { this[CountDebounceSpnOffset] = value; }
        }

        public short CheckClasPropPeriod
        {
            get { return this[CheckClasPropPeriodOffset]; }
            set { this[CheckClasPropPeriodOffset] = value; }
        }

        /// <summary>
        /// A whole word passed as is; which bits mean what is not decided here.
        /// </summary>
        public short Flags
        {
            get { return this[FlagsOffset]; }
            set { this[FlagsOffset] = value; }
        }

        /// <summary>
        /// The minimum and maximum are separate words at 8 and 9, and nothing here keeps them in
        /// order.
        /// </summary>
        public short AcousticVolMin
        {
            get { return this[AcousticVolMinOffset]; }
            set { this[AcousticVolMinOffset] = value; }
        }

        public short AcousticVolMax
        {
            get { return this[AcousticVolMaxOffset]; }
            set { this[AcousticVolMaxOffset] = value; }
        }
    }
}
