/*
 * Declares the state that DSP drivers share and the hooks that derived drivers fill in. Identity
 * and driver thread come in through the constructor, while the device chain and the online flag
 * are set by Connect, BringOnline and TakeOffline in the runtime part. Many description members
 * answer "not supported" by default (null, false, an empty string, int.MaxValue or an exception)
 * until a derived driver overrides them. PendingPolicy and GetPendingPolicy decide how
 * SendUserCommand treats Pending answers.
 */
using System;
using System.Collections.Specialized;
using System.Resources;
using MelneTia.Components.Core;
using MelneTia.CoreEngine;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// Base of the DSP drivers: connection to a processor through its device chain, on/off line, the DSP image
    /// and symbol map, user commands with their pending and lock policies, and the implant's registers.
    /// </summary>
    public abstract partial class DspDriverBase
    {
        /// <summary>
        /// Whether a command may answer <see cref="DspProgramReturnCode.Pending"/>, how long (ms) to wait for it
        /// to complete, and how long (ms) to wait between status polls.
        /// </summary>
        public class PendingPolicy
        {
            /// <summary>
            /// Timeout and pollingDelay are milliseconds; SendUserCommand reads them only when
            /// allowPending is true.
            /// </summary>
            public PendingPolicy(bool allowPending, int timeout, int pollingDelay)
            {
                AllowPending = allowPending;
                Timeout = timeout;
                PollingDelay = pollingDelay;
            }

            public bool AllowPending { get; private set; }

            public int Timeout { get; private set; }

            public int PollingDelay { get; private set; }
        }

        /// <summary>
        /// Filled by BringOnline only for Pantera-like Raystar processors and null otherwise; the
        /// base GetWolverineMapDataX and GetWolverineMapDataY return null regardless.
        /// </summary>
        protected NameValueCollection[] mapDataX;
        protected NameValueCollection[] mapDataY;

        protected DspDriverBase(DriverInfo driverInfo, InvokeQueueThread driverThread)
        {
            DriverInfo = driverInfo;
            DriverThread = driverThread;
        }

        public DriverInfo DriverInfo { get; private set; }

        public InvokeQueueThread DriverThread { get; private set; }

        /// <summary>
        /// Only stored here; SendAssignedHiSide is what sends a side to the DSP.
        /// </summary>
        public PalioHiSide AssignedHiSide { get; set; }

        public DriverDeviceChain DriverDeviceChain { get; private set; }

        public ProcessorType ConnectedProcessorType
        {
            // Gives Unknown, not an exception, while no chain is connected.
            get { return DriverDeviceChain == null ? ProcessorType.Unknown : DriverDeviceChain.ConnectedProcessorType; }
        }

        public ProcessorInfo ConnectedProcessorInfo
        {
            get { return DriverDeviceChain == null ? null : DriverDeviceChain.ConnectedProcessor; }
        }

        /// <summary>
        /// Changed only by BringOnline and TakeOffline; IsDriverOnline mirrors it for derived
        /// drivers.
        /// </summary>
        public bool IsOnline { get; private set; }

        protected bool IsDriverOnline
        {
            get { return IsOnline; }
        }

        #region Overridable driver description

        public abstract string GetProgramDspType(ProcessorType processorType);

        /// <summary>
        /// An empty or null name makes BringOnline fall back to the image name stored in the
        /// resources; GetImageFromFile uses the name as given.
        /// </summary>
        protected abstract string GetImageFileName(ProcessorInfo processorInfo);

        /// <summary>
        /// BringOnline calls this and uses the result at once, so derived drivers must return a
        /// resource manager.
        /// </summary>
        protected virtual ResourceManager GetDriverResourceManager(ProcessorInfo processorInfo)
        {
            return null;
        }

        /// <summary>
        /// BringOnline uses this as the prefix of the X and Y map entries.
        /// </summary>
        protected virtual string GetWolverineImageFileName(ProcessorInfo processorInfo)
        {
            return string.Empty;
        }

        protected virtual string DriverResourceRootName
        {
            get { return DriverInfo.Name; }
        }

        protected virtual string DriverResourceFullName
        {
            get { return string.Empty; }
        }

        public abstract short[] GetDriverSectionData();

        public abstract void SetDriverSectionData(short[] driverData);

        public virtual void AbortStimulation()
        {
        }

        /// <summary>
        /// Runs after IsOnline has become true; GoOffline runs before it is cleared.
        /// </summary>
        protected virtual void GoOnline()
        {
        }

        protected virtual void GoOffline()
        {
        }

        /// <summary>
        /// Called only when MonitorLockEnabled actually changes.
        /// </summary>
        protected virtual void OnMonitorLockEnabledChanged()
        {
        }

        /// <summary>
        /// The default refuses Pending for every command, so SendUserCommand throws on any Pending
        /// answer.
        /// </summary>
        protected virtual PendingPolicy GetPendingPolicy(short command)
        {
            return new PendingPolicy(false, 0, 0);
        }

        protected virtual int IcsID { get; set; }

        protected virtual void ForceRelock()
        {
        }

        /// <summary>The ICS ID of the implant: the host's access to <see cref="IcsID"/>.</summary>
        [Proxy]
        public virtual int ImplantIcsID
        {
            get { return IcsID; }
            set { IcsID = value; }
        }

        /// <summary>Makes the implant relock: the host's access to <see cref="ForceRelock"/>.</summary>
        [Proxy]
        public virtual void Relock()
        {
            ForceRelock();
        }

        public virtual bool IsSetToMonitorLock()
        {
            return false;
        }

        public virtual bool AlternateIcsIdEnabled
        {
            get { return false; }
        }

        public virtual FilterInfo[] GetFilterList()
        {
            return null;
        }

        public virtual StimulationPeakData Peaks
        {
            get { return null; }
        }

        public virtual double GetTankVoltage()
        {
            throw new NotSupportedException();
        }

        public virtual DumpStructure GetDspParameterDump()
        {
            return null;
        }

        public virtual ChannelConfigurationVerifier GetChannelVerifier()
        {
            return null;
        }

        protected virtual bool SupportsGemini
        {
            get { return false; }
        }

        protected virtual bool SupportsEasFilters
        {
            get { return false; }
        }

        public virtual NameValueCollection[] GetWolverineMapDataX()
        {
            return null;
        }

        public virtual NameValueCollection[] GetWolverineMapDataY()
        {
            return null;
        }

        public virtual int GetWolverineMapAddress(string symbol, int dspIndex)
        {
            return int.MaxValue;
        }

        #endregion
    }
}
