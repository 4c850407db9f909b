using System;

namespace MelneTia.Components.AuditoryHardware.Advanced
{
    /// <summary>What a <see cref="LockStatusFailureHandler"/> treats as an error.</summary>
    public enum LockStatusPolicy
    {
        /// <summary>The implant loses the lock it had.</summary>
        ErrorOnLoss,

        /// <summary>The implant is not locked.</summary>
        ErrorOnNoLock
    }

    /// <summary>A command ran against the lock-status policy in force.</summary>
    public class LockStatusPolicyException : DriverException
    {
        public LockStatusPolicyException(LockStatusPolicy policy, string message)
            : base(message)
        {
            Policy = policy;
        }

        public LockStatusPolicy Policy { get; private set; }
    }

    /// <summary>
    /// While it is in force (until disposed, and not suspended), every user command of the driver is checked
    /// against the lock policy; a command that breaks it throws <see cref="LockStatusPolicyException"/>.
    /// Stopping stimulation re-arms <see cref="LockStatusPolicy.ErrorOnLoss"/>: the implant may relock afterwards.
    /// </summary>
    public sealed class LockStatusFailureHandler : IDisposable
    {
        private readonly DspDriverBase driver;
        private readonly LockStatusFailureHandler previous;
        private bool hadLock;
        private int suspended;

        public LockStatusFailureHandler(DspDriverBase driver, LockStatusPolicy policy)
        {
            this.driver = driver;
            Policy = policy;
            hadLock = driver.WasLockedAfterLastCommand;
            previous = driver.LockStatusFailureHandler;
            driver.LockStatusFailureHandler = this;
        }

        public LockStatusPolicy Policy { get; private set; }

        public void Suspend()
        {
            suspended++;
        }

        public void Resume()
        {
            suspended--;
        }

        internal void Check(UserCommandResponse response)
        {
            if (response.Command == DspOpCode.STOP_STIM)
            {
                hadLock = false;
                return;
            }
            if (suspended > 0)
            {
                return;
            }
            if (!response.Locked && (Policy == LockStatusPolicy.ErrorOnNoLock || hadLock))
            {
                throw new LockStatusPolicyException(Policy, string.Format("Implant {0} lock during command 0x{1:x}.", hadLock ? "lost" : "has no", response.Command));
            }
            hadLock = response.Locked;
        }

        public void Dispose()
        {
            driver.LockStatusFailureHandler = previous;
        }
    }
}
