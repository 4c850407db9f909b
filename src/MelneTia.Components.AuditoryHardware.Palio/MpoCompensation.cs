using System;

namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>
    /// Per-band MPO offsets of processors whose output path differs from the Naida's: the driver applies the
    /// offset to the fitted MPO level before writing it and removes it from the level it reads back.
    /// </summary>
    /// <remarks>
    /// This project's table (dB, bands 1 to 5): Wolverine +2, +2, +3, +4, +6. Other processors: none.
    /// Apply and Remove are each other's exact inverse; a level that would leave the 16-bit range throws.
    /// </remarks>
    public static class MpoCompensation
    {
        private const int BandCount = 5;

        private static readonly short[] WolverineOffsetsDb = { 2, 2, 3, 4, 6 };

        public static MpoLevelDb ApplyCompensation(MpoLevelDb level, ProcessorType processorType, int frequencyBand)
        {
            return new MpoLevelDb(checked((short)(level.Value + GetOffset(processorType, frequencyBand))));
        }

        public static MpoLevelDb RemoveCompensation(MpoLevelDb level, ProcessorType processorType, int frequencyBand)
        {
            return new MpoLevelDb(checked((short)(level.Value - GetOffset(processorType, frequencyBand))));
        }

        private static short GetOffset(ProcessorType processorType, int frequencyBand)
        {
            if (frequencyBand < 0 || frequencyBand >= BandCount)
            {
                throw new ArgumentOutOfRangeException("frequencyBand");
            }
            return processorType == ProcessorType.Wolverine ? WolverineOffsetsDb[frequencyBand] : (short)0;
        }
    }
}
