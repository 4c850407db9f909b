namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>The envelope detection function of each of the 16 channels, as the DSP address of its routine.</summary>
    public class EnvelopeDetectionFunctionStructure : GenericStructureDriver.GenericStructure
    {
        private const int NumberOfChannels = 16;

        public EnvelopeDetectionFunctionStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.EnvelopeDetectionFunction, 0, NumberOfChannels, true)
        {
        }

        /// <summary>Word <paramref name="channel"/>: the address of the channel's detection routine.</summary>
        public void SetAddress(int channel, short address)
        {
            this[channel] = address;
        }
    }
}
