namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>
    /// One internal alarm tone (index 0 the P alarm, 1 the L alarm, 2-6 the V alarms max, min, mid, up, down):
    /// option, tone frequency, duration, level in dB SNR and number of tones.
    /// </summary>
    public class InternalAlarmsStructure : GenericStructureDriver.GenericStructure
    {
        private const int OptionOffset = 0;
        private const int ToneFreqOffset = 1;
        private const int ToneDurationOffset = 2;
        private const int DbSnrOffset = 3;
        private const int ToneNumOffset = 4;
        private const int SizeInWords = 5;

        public InternalAlarmsStructure(GenericStructureDriver driver, int index)
            : base(driver, GenericStructureType.InternalAlarms, index, SizeInWords, false)
        {
        }

        public short Option
        {
            get { return this[OptionOffset]; }
            set { this[OptionOffset] = value; }
        }

        public short ToneFreq
        {
            get { return this[ToneFreqOffset]; }
            set { this[ToneFreqOffset] = value; }
        }

        public short ToneDuration
        {
            get { return this[ToneDurationOffset]; }
            set { this[ToneDurationOffset] = value; }
        }

        public short DbSnr
        {
            get { return this[DbSnrOffset]; }
            set { this[DbSnrOffset] = value; }
        }

        public short ToneNum
        {
            get { return this[ToneNumOffset]; }
            set { this[ToneNumOffset] = value; }
        }
    }
}
