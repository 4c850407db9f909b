/*
 * Two driver types run their base driver's work on the driver's InvokeQueueThread instead of the
 * caller's thread: each override wraps the matching base call in DriverThread.Invoke and passes
 * back any value the base produces. HiResDriver moves implant register access, program writes and
 * reads, connection and online state, the monitor-lock flag, the ICS ID, relocking and user
 * commands. EfiDriver moves the same members except register access and program writes and reads.
 * Both take the driver thread and the assigned hi side and give them to their base constructor.
 */
using MelneTia.Components.AuditoryHardware.NP;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware.HiRes.Proxies
{
    /// <summary>
    /// The <see cref="HiRes.HiResDriver"/> that <see cref="HiResDriverFactory"/> hands out with a driver thread:
    /// each [Proxy] member runs on <see cref="DspDriverBase.DriverThread"/>.
    /// </summary>
    public class HiResDriver : HiRes.HiResDriver
    {
        public HiResDriver(InvokeQueueThread driverThread, PalioHiSide assignedHiSide)
            : base(driverThread, assignedHiSide)
        {
        }

        protected override void ThreadSafeInitialize()
        {
            // Only the thread changes here; initialization itself is still done entirely by the
            // base.
            DriverThread.Invoke(() => base.ThreadSafeInitialize());
        }

        protected override void Write_ICS_Reg(short addr, short data)
        {
            DriverThread.Invoke(() => base.Write_ICS_Reg(addr, data));
        }

        protected override void Read_ICS_Reg(short addr, out short ICSdata)
        {
            // A C# lambda cannot capture an out parameter, so the base writes into this local
            // instead; it starts at 0 because the compiler cannot tell that the lambda ran before
            // the copy below reads it.
            short data = 0;
            DriverThread.Invoke(() => base.Read_ICS_Reg(addr, out data));
            ICSdata = data;
        }

        public override void SetParams(StrategyParams parameters, WriteMode writeMode)
        {
            DriverThread.Invoke(() => base.SetParams(parameters, writeMode));
        }

        public override StrategyParams ReadParams()
        {
            // The base reads the program from the processor and returns a copy of its cached
            // parameters; that copy is handed back to the caller.
            return DriverThread.Invoke(() => base.ReadParams());
        }

        public override void Connect(DriverDeviceChain deviceChain)
        {
            DriverThread.Invoke(() => base.Connect(deviceChain));
        }

        public override void BringOnline()
        {
            DriverThread.Invoke(() => base.BringOnline());
        }

        public override void TakeOffline()
        {
            DriverThread.Invoke(() => base.TakeOffline());
        }

        public override bool MonitorLockEnabled
        {
            get { return DriverThread.Invoke(() => base.MonitorLockEnabled); }
            // The getter and the setter both go through the driver thread, so reading or changing
            // the flag is done there like every other driver call.
            set { DriverThread.Invoke(() => { base.MonitorLockEnabled = value; }); }
        }

        public override int ImplantIcsID
        {
            get { return DriverThread.Invoke(() => base.ImplantIcsID); }
            set { DriverThread.Invoke(() => { base.ImplantIcsID = value; }); }
        }

        public override void Relock()
        {
            DriverThread.Invoke(() => base.Relock());
        }

        public override UserCommandResponse SendUserCommand(short command, short[] arguments)
        {
            // The response built by the base on the driver thread is returned to the caller
            // unchanged.
            return DriverThread.Invoke(() => base.SendUserCommand(command, arguments));
        }
    }

    /// <summary>
    /// The <see cref="HiRes.EfiDriver"/> that <see cref="HiResDriverFactory"/> hands out with a driver thread:
    /// each [Proxy] member runs on <see cref="DspDriverBase.DriverThread"/>.
    /// </summary>
    public class EfiDriver : HiRes.EfiDriver
    {
        /// <summary>
        /// Built the same way as HiResDriver, with the driver thread and hi side passed straight to
        /// the base.
        /// </summary>
        public EfiDriver(InvokeQueueThread driverThread, PalioHiSide assignedHiSide)
            : base(driverThread, assignedHiSide)
        {
        }

        protected override void ThreadSafeInitialize()
        {
            DriverThread.Invoke(() => base.ThreadSafeInitialize());
        }

        public override void Connect(DriverDeviceChain deviceChain)
        {
            DriverThread.Invoke(() => base.Connect(deviceChain));
        }

        public override void BringOnline()
        {
            DriverThread.Invoke(() => base.BringOnline());
        }

        public override void TakeOffline()
        {
            DriverThread.Invoke(() => base.TakeOffline());
        }

        public override bool MonitorLockEnabled
        {
            get { return DriverThread.Invoke(() => base.MonitorLockEnabled); }
            set { DriverThread.Invoke(() => { base.MonitorLockEnabled = value; }); }
        }

        public override int ImplantIcsID
        {
            get { return DriverThread.Invoke(() => base.ImplantIcsID); }
            set { DriverThread.Invoke(() => { base.ImplantIcsID = value; }); }
        }

        public override void Relock()
        {
            DriverThread.Invoke(() => base.Relock());
        }

        public override UserCommandResponse SendUserCommand(short command, short[] arguments)
        {
            return DriverThread.Invoke(() => base.SendUserCommand(command, arguments));
        }
    }
}
