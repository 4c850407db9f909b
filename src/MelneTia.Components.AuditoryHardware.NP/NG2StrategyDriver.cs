using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// A driver that runs a stimulation strategy: it turns strategy parameters into DSP structures, writes them
    /// to the processor and reads them back.
    /// </summary>
    public abstract class NG2StrategyDriver : GenericStructureDriver
    {
        protected NG2StrategyDriver(DriverInfo driverInfo, InvokeQueueThread driverThread)
            : base(driverInfo, driverThread)
        {
        }

        /// <summary>The parameters the driver last wrote or read.</summary>
        public StrategyParams CachedParameters { get; protected set; }

        public abstract StrategyParams GetDefaultParams();

        public abstract int CalculateRepetitionRate(StrategyParams parameters);

        /// <summary>Takes a copy of <paramref name="parameters"/> and, when online, writes it to the processor.</summary>
        [Proxy]
        public virtual void SetParams(StrategyParams parameters, WriteMode writeMode)
        {
            var copy = (StrategyParams)parameters.Clone();
            PreprocessParams(copy);
            CachedParameters = copy;
            ValidateDspParameters();
            if (IsOnline)
            {
                RefreshDsp(writeMode);
            }
        }

        /// <summary>Reads the program from the processor.</summary>
        [Proxy]
        public virtual StrategyParams ReadParams()
        {
            RefreshFromDsp();
            return (StrategyParams)CachedParameters.Clone();
        }

        /// <summary>Sends the assigned hi side to DPP-like processors.</summary>
        protected override void GoOnline()
        {
            if (ProcessorInfo.IsDppLike(ConnectedProcessorType))
            {
                SendAssignedHiSide(AssignedHiSide);
            }
        }

        protected virtual void PreprocessParams(StrategyParams parameters)
        {
        }

        protected virtual void ValidateDspParameters()
        {
        }

        protected abstract void RefreshDsp(WriteMode writeMode);

        protected abstract void RefreshFromDsp();

        protected virtual void BeforeRefreshDsp(ref WriteMode writeMode)
        {
        }

        protected virtual void AfterRefreshDsp(StrategyParams parameters)
        {
        }

        /// <summary>
        /// Fills <paramref name="dspParameters"/> from <paramref name="parameters"/> and writes them, stopping
        /// stimulation around the write when the changed structures require it.
        /// </summary>
        protected void RefreshDsp(StrategyParams parameters, NG2DspParameters dspParameters, WriteMode writeMode)
        {
            BeforeRefreshDsp(ref writeMode);
            dspParameters.Update(this, parameters, ConnectedProcessorType);
            bool stopStim = dspParameters.WriteRequiresStopStim(writeMode);
            if (stopStim)
            {
                SendUserCommand(DspOpCode.STOP_STIM, new short[] { });
            }
            dspParameters.Write(writeMode, ConnectedProcessorType);
            if (stopStim)
            {
                SendUserCommand(DspOpCode.START_STIM, new short[] { });
            }
            AfterRefreshDsp(parameters);
        }
    }
}
