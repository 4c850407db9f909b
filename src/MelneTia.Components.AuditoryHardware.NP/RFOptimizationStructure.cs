namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// The RF optimisation parameters: mode and power flag word, update interval, hysteresis, target tank voltage,
    /// charge pump, and (word 17) the relock word whose write makes the DSP reset its relock state.
    /// </summary>
    public class RFOptimizationStructure : GenericStructureDriver.GenericStructure
    {
        private const int EnableRFOptFlagOffset = 0;
        private const int RFUpdateIntervalOffset = 1;
        private const int DownHysteresisOffset = 2;
        private const int TargetTankVOffset = 3;
        private const int ChargePumpFlagOffset = 4;
        private const int ChargePumpValueOffset = 5;
        // words 6 to 16 are not used by the drivers
        private const int RelockOffset = 17;
        private const int SizeInWords = 18;

        public RFOptimizationStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.RfOptParams, 0, SizeInWords, false)
        {
        }

        /// <summary>Bits 0-3: the <see cref="RFOptType"/>; bit 4: high power (Pantera and Raystar platforms).</summary>
        public short EnableRFOptFlag
        {
            get { return this[EnableRFOptFlagOffset]; }
            set { this[EnableRFOptFlagOffset] = value; }
        }

        public short RFUpdateInterval
        {
            get { return this[RFUpdateIntervalOffset]; }
            set { this[RFUpdateIntervalOffset] = value; }
        }

        public short DownHysteresis
        {
            get { return this[DownHysteresisOffset]; }
            set { this[DownHysteresisOffset] = value; }
        }

        /// <summary>Target tank voltage: 0..255 for 3 to 20.5 V.</summary>
        public short TargetTankV
        {
            get { return this[TargetTankVOffset]; }
            set { this[TargetTankVOffset] = value; }
        }

        public short ChargePumpFlag
        {
            get { return this[ChargePumpFlagOffset]; }
            set { this[ChargePumpFlagOffset] = value; }
        }

        public short ChargePumpValue
        {
            get { return this[ChargePumpValueOffset]; }
            set { this[ChargePumpValueOffset] = value; }
        }

        /// <summary>Word 17: any write of it (value not used) makes the DSP reset its relock state.</summary>
        public short Relock
        {
            get { return this[RelockOffset]; }
            set { this[RelockOffset] = value; }
        }
    }
}
