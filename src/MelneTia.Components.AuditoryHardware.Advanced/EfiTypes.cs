using System;
using System.Collections.Generic;

namespace MelneTia.Components.AuditoryHardware.Advanced
{
    /// <summary>Why an EFI measurement failed.</summary>
    public enum ReadEfiFailureReason
    {
        UnknownFailure,
        LossOfLockBeforeActivation,
        LossOfLockAfterActivation,
        ImpedancesNotMeasured,
        NoEfiDataAvailable
    }

    /// <summary>An EFI measurement or conditioning failed.</summary>
    public class ReadEfiException : DriverException
    {
        public ReadEfiException(ReadEfiFailureReason failureReason)
            : this(failureReason, "EFI measurement failed: " + failureReason)
        {
        }

        public ReadEfiException(ReadEfiFailureReason failureReason, string message)
            : base(message)
        {
            FailureReason = failureReason;
        }

        /// <summary>
        /// innerException must not be null, because its message is appended to the text. The result
        /// reads as message, then the inner message in parentheses.
        /// </summary>
        public ReadEfiException(ReadEfiFailureReason failureReason, string message, Exception innerException)
            : base(message + " (" + innerException.Message + ")", innerException)
        {
            FailureReason = failureReason;
        }

        public ReadEfiFailureReason FailureReason { get; private set; }
    }

    /// <summary>Long hardware operations that can be cancelled.</summary>
    public enum LongOperationType
    {
        EFIConditioning
    }

    /// <summary>A long hardware operation was cancelled by its caller.</summary>
    public class HardwareOperationCanceledException : AuditoryHardwareException
    {
        public HardwareOperationCanceledException(LongOperationType operation)
            : base(operation + " was cancelled.")
        {
            Operation = operation;
        }

        public LongOperationType Operation { get; private set; }
    }

    /// <summary>How the implant's stimulation is used.</summary>
    public enum StimType : short
    {
        Normal = 0,
        BackTel = 1,
        ImpedDemod = 2
    }

    /// <summary>Word offsets in the FigParams structure; words 0 to 15 count the locks seen at each RF level.</summary>
    public static class FigParameters
    {
        public const short RFOpt = 0x11;
        public const short History = 0x12;
        public const short TEL = 0x13;
        public const short MidasID = 0x14;
        public const short IndexToLaunchShift = 0x15;
        public const short ShiftThreshold = 0x16;
    }

    /// <summary>Word offsets in the BackTelParams structure.</summary>
    public static class BackTelParameters
    {
        public const short IEconn = 0;
        public const short StimType = 1;
    }

    /// <summary>A pulse table being built, word by word.</summary>
    public class PTABLE
    {
        private readonly List<short> words = new List<short>();

        public void push(short word)
        {
            words.Add(word);
        }

        /// <summary>
        /// Indexes at or past the pushed count read as 0, so a short table can be read out to any
        /// fixed length with zero padding.
        /// </summary>
        public short peek(short index)
        {
            return index < words.Count ? words[index] : (short)0;
        }
    }

    /// <summary>
    /// An implant whose contacts are reported through an alias of the 16-contact layout, each through a series
    /// resistance (ohms) that the implant reports; the measured values are corrected by it.
    /// </summary>
    public class ImplantAlias
    {
        public ImplantAlias(int[] aliasIdImpedances)
        {
            AliasIdImpedances = aliasIdImpedances;
        }

        /// <summary>
        /// Indexed by contact number; it must hold an entry for every contact passed to
        /// MapImpedance and MapShort.
        /// </summary>
        public int[] AliasIdImpedances { get; private set; }

        /// <summary>Impedance of <paramref name="electrode"/> less its series resistance.</summary>
        public int MapImpedance(int electrode, int impedance)
        {
            // A reading of 0 stays 0 and the result never drops below 0. With a series resistance
            // of 1200, a reading of 5000 gives 3800 and a reading of 900 gives 0.
            return impedance == 0 ? 0 : Math.Max(impedance - AliasIdImpedances[electrode], 0);
        }

        /// <summary>Interaction of two contacts less the series resistance they share.</summary>
        public int MapShort(int electrode, int otherElectrode, int impedance)
        {
            // Only the smaller of the two series resistances is removed. With 1200 and 800, a
            // reading of 3000 becomes 2200, and a reading of 0 stays 0.
            int shared = Math.Min(AliasIdImpedances[electrode], AliasIdImpedances[otherElectrode]);
            return impedance == 0 ? 0 : Math.Max(impedance - shared, 0);
        }
    }
}
