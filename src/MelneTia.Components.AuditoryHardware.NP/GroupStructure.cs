namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>The timing of one stimulation group: phase duration and the pause after the pulse.</summary>
    public class GroupStructure : GenericStructureDriver.GenericStructure
    {
        private const int PulseWidthOffset = 0;
        private const int InterPulseIntervalOffset = 1;
        private const int SizeInWords = 2;

        public GroupStructure(GenericStructureDriver driver, int index)
            : base(driver, GenericStructureType.Group, index, SizeInWords, true)
        {
        }

        /// <summary>Phase duration in update intervals.</summary>
        public short PulseWidth
        {
            get { return this[PulseWidthOffset]; }
            set { this[PulseWidthOffset] = value; }
        }

        /// <summary>Pause after the pulse in update intervals.</summary>
        public short InterPulseInterval
        {
            get { return this[InterPulseIntervalOffset]; }
            set { this[InterPulseIntervalOffset] = value; }
        }
    }
}
