namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>The 15 coefficients of one band-pass filter (three second-order sections).</summary>
    public class FilterCoefficientsStructure : GenericStructureDriver.GenericStructure
    {
        private const int NumberOfCoefficients = 15;

        public FilterCoefficientsStructure(GenericStructureDriver driver, int index)
            : base(driver, GenericStructureType.FilterCoefficients, index, NumberOfCoefficients, true)
        {
        }

        /// <summary>Word <paramref name="coefficient"/>: that coefficient.</summary>
        public void SetCoefficient(int coefficient, short value)
        {
            this[coefficient] = value;
        }
    }
}
