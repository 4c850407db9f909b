/*
 * Three exceptions, each derived from the one before: AuditoryHardwareException, DriverException,
 * UserCommandException. A catch of a base type therefore also catches the narrower ones, and
 * UserCommandException keeps the failed command and its result code for callers.
 */
using System;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>An error of the auditory hardware layer.</summary>
    public class AuditoryHardwareException : ApplicationException
    {
        public AuditoryHardwareException(string message)
            : base(message)
        {
        }

        public AuditoryHardwareException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>An error of a DSP driver.</summary>
    public class DriverException : AuditoryHardwareException
    {
        public DriverException(string message)
            : base(message)
        {
        }

        public DriverException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>The DSP program rejected a user command.</summary>
    public class UserCommandException : DriverException
    {
        /// <summary>
        /// The message shows the command in lower-case hex and the result code by name, e.g. 0x72
        /// with InvalidArgument gives "User command 0x72 failed: InvalidArgument".
        /// </summary>
        public UserCommandException(short command, DspProgramReturnCode resultCode)
            : base(string.Format("User command 0x{0:x} failed: {1}", command, resultCode))
        {
            Command = command;
            // Kept as an int, not the enum, so callers compare it with a DspProgramReturnCode
            // value cast to int.
            ResultCode = (int)resultCode;
        }

        public short Command { get; private set; }

        public int ResultCode { get; private set; }
    }
}
