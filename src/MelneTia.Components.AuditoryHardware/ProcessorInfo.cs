namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// Sound processor types. The drivers name some processors by two names (family and DPP name); each such pair
    /// has one value, so both names stand for the same processor.
    /// </summary>
    public enum ProcessorType
    {
        Unknown = 0,
        Cochlear = 1,
        Milan = 2,
        DppPlus = Milan,
        Koel = 3,
        DppBte = Koel,
        uKoel = 4,
        DppRyantBte = uKoel,
        Tekla = 5,
        DppTkl = Tekla,
        Naida = 6,
        DppNep = Naida,
        Wolverine = 7,
        DppB2X = Wolverine
    }

    /// <summary>DSP platform a sound processor is built on.</summary>
    public enum DSPPlatformType
    {
        Sgs1662,
        Sgs1663,
        Pantera,
        Raystar
    }

    /// <summary>
    /// What the drivers need to know of each sound processor type: its DSP platform and processor family.
    /// </summary>
    public sealed class ProcessorInfo
    {
        private static readonly ProcessorInfo[] Table =
        {
            new ProcessorInfo(ProcessorType.Cochlear, DSPPlatformType.Sgs1662),
            new ProcessorInfo(ProcessorType.Milan, DSPPlatformType.Sgs1663),
            new ProcessorInfo(ProcessorType.Koel, DSPPlatformType.Sgs1663),
            new ProcessorInfo(ProcessorType.uKoel, DSPPlatformType.Sgs1663),
            new ProcessorInfo(ProcessorType.Tekla, DSPPlatformType.Sgs1663),
            new ProcessorInfo(ProcessorType.Naida, DSPPlatformType.Pantera),
            new ProcessorInfo(ProcessorType.Wolverine, DSPPlatformType.Raystar)
        };

        private ProcessorInfo(ProcessorType type, DSPPlatformType platform)
        {
            Type = type;
            Platform = platform;
        }

        public ProcessorType Type { get; private set; }

        public DSPPlatformType Platform { get; private set; }

        /// <summary>The entry for <paramref name="type"/>, or null for a type the table does not know.</summary>
        public static ProcessorInfo FindByType(ProcessorType type)
        {
            foreach (ProcessorInfo info in Table)
            {
                if (info.Type == type)
                {
                    return info;
                }
            }

            return null;
        }

        /// <summary>True for the DPP processors: all known ones but the Cochlear (Auria) processor.</summary>
        public static bool IsDppLike(ProcessorType type)
        {
            return type != ProcessorType.Cochlear && FindByType(type) != null;
        }

        /// <summary>True for the processors with Pantera-like (Palio) firmware: those on the Pantera and Raystar platforms.</summary>
        public static bool IsPanteraLike(ProcessorType type)
        {
            ProcessorInfo info = FindByType(type);
            return info != null && (info.Platform == DSPPlatformType.Pantera || info.Platform == DSPPlatformType.Raystar);
        }
    }
}
