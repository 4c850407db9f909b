/*
 * Gives named access to the three 16-bit words of the Palio slot parameters; each property reads
 * or writes one word through the base structure's indexer at a fixed word offset, so the offsets
 * below must stay within the size passed to the base constructor.
 */
namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>The Palio slot parameters (mini-v2.2 and later): device settings and the two audio configuration words.</summary>
    public class SlotParamsStructure : GenericStructureDriver.GenericStructure
    {
        private const int SlotDeviceSettingsOffset = 0;
        private const int AudioConfig1Offset = 1;
        private const int AudioConfig2Offset = 2;
        /// <summary>
        /// Three words, covering offsets 0 to 2; adding a field means raising this too.
        /// </summary>
        private const int SizeInWords = 3;

        public SlotParamsStructure(GenericStructureDriver driver)
            : base(driver, GenericStructureType.SlotParams, 0, SizeInWords, false)
        {
        }

        public short SlotDeviceSettings
        {
            get { return this[SlotDeviceSettingsOffset]; }
            set { this[SlotDeviceSettingsOffset] = value; }
        }

        public short AudioConfig1
        {
            get { return this[AudioConfig1Offset]; }
            set { this[AudioConfig1Offset] = value; }
        }

        public short AudioConfig2
        {
            get { return this[AudioConfig2Offset]; }
            set { this[AudioConfig2Offset] = value; }
        }
    }
}
