using System;

namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>
    /// The Palio gain parameters of one program code store: 50 parameters, one word each (0 command version,
    /// 1 program index, 2-21 GcEk gains, 22-31 MPO bytes, 32-41 knee levels, 42-46 GMax, 47 end band, 48-49 input gains).
    /// </summary>
    public class PalioGainParamsStructure : GenericStructureDriver.GenericStructure
    {
        private const int ParameterCount = 50;
        private const int CommandVersionParameter = 0;

        public PalioGainParamsStructure(GenericStructureDriver driver, int index)
            : base(driver, GenericStructureType.PalioGainParams, index, ParameterCount, false)
        {
        }

        public short CommandVersion
        {
            get { return this[CommandVersionParameter]; }
            set { this[CommandVersionParameter] = value; }
        }

        public void SetGainParameter(int index, int value)
        {
            CheckParameterIndex(index);
            this[index] = checked((short)value);
        }

        public int GetGainParameter(int index)
        {
            CheckParameterIndex(index);
            return this[index];
        }

        private static void CheckParameterIndex(int index)
        {
            if (index < 0 || index >= ParameterCount)
            {
                throw new ArgumentOutOfRangeException("index");
            }
        }
    }
}
