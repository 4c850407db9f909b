namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>The envelope scaling function of each of the 16 channels, as the DSP address of its routine.</summary>
    public class EnvelopeScalingFunctionStructure : GenericStructureDriver.GenericStructure
    {
        private const int NumberOfChannels = 16;

        public EnvelopeScalingFunctionStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.EnvelopeScalingFunction, 0, NumberOfChannels, true)
        {
        }

        /// <summary>Word <paramref name="channel"/>: the address of the channel's scaling routine.</summary>
        public void SetAddress(int channel, short address)
        {
            this[channel] = address;
        }
    }
}
