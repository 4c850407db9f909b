/*
 * Exposes the five Palio clean-sound words, offsets 0 to 4, as short properties, each reading and
 * writing its word through the base structure's indexer with no range check or conversion. Static
 * and adaptive beam-former come first, then noise, wind noise and reverberation reduction.
 */
namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>The Palio clean-sound parameters: beam-formers, noise, wind noise and reverberation reduction.</summary>
    public class PalioSoundParamsStructure : GenericStructureDriver.GenericStructure
    {
        private const int StaticBFOffset = 0;
        private const int AdaptBFOffset = 1;
        private const int NoiseOffset = 2;
        private const int WindNoiseOffset = 3;
        private const int ReverbOffset = 4;
        /// <summary>
        /// One past the last offset (4); the constructor passes it as the size in words, so a new
        /// setting needs both a new offset and a larger size.
        /// </summary>
        private const int SizeInWords = 5;

        public PalioSoundParamsStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.PalioSoundParams, 0, SizeInWords, false)
        {
        }

        public short StaticBF
        {
            get { return this[StaticBFOffset]; }
            set { this[StaticBFOffset] = value; }
        }

        public short AdaptBF
        {
            get { return this[AdaptBFOffset]; }
            set { this[AdaptBFOffset] = value; }
        }

        public short Noise
        {
            get { return this[NoiseOffset]; }
            set { this[NoiseOffset] = value; }
        }

        public short WindNoise
        {
            get { return this[WindNoiseOffset]; }
            set { this[WindNoiseOffset] = value; }
        }

        public short Reverb
        {
            get { return this[ReverbOffset]; }
            set { this[ReverbOffset] = value; }
        }
    }
}
