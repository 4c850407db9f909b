/*
 * Drives a DSP processor through user commands and generic-structure writes to run conditioning
 * stimulation on an implant and to read back a 136-entry triangular block of measurement values.
 * MeasureEfi and ReadEFIMeasurement are the entry points: each stops stimulation and waits for
 * relock, loads a pulse table, map records and stim flags, then ReadEFIData starts the measurement
 * and GetImpDataWithRetries reads the data twice and rereads any entry that disagrees, word by
 * word, through the implant registers. The raw words are then scaled with an RF-dependent factor,
 * remapped for aliased implants and checked for mis-reads. Lock loss is raised through a
 * LockStatusFailureHandler and turned into ReadEfiException with a matching failure reason. Most
 * failure paths call ImpedanceErrorCleanup before throwing, so stimulation is stopped and the
 * implant is told the measurement is over.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Resources;
using MelneTia.Components.AuditoryHardware.Advanced;
using MelneTia.Components.AuditoryHardware.Sgs1672;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware.HiRes
{

    /// <summary>
    /// Both constructors build the same DriverInfo from the constants below and differ only in the
    /// hi side they store before ThreadSafeInitialize runs.
    /// </summary>
    public class EfiDriver : GenericStructureDriver
	{
		/// <summary>
		/// Returned by GetProgramDspType for every processor type.
		/// </summary>
		private	const	string	DspID = "sgs1672";
		private	const	string	DriverID = "EFI";
		/// <summary>
		/// Also serves as DriverResourceRootName, so renaming it changes which resources are looked
		/// up.
		/// </summary>
		private	const	string	DriverName = "EfiDriver";
		private	const	string	DriverDescription = "EFI measurement";
		
		// How long to wait for the implant to re-lock after power-up. For Non-DPP's, the Specification states that it takes 2 ms
		// to power up an implant and another 150 ms to re-lock. Thus, 200 ms allows 48 ms of margin.		
		private	const	int		NonDppProcessorRelockDelay	= 200;	// 200 ms
		
		// How long to wait for the implant to re-lock after power-up. For our DPP-based processors, we are not aware
		// of an exact number in the processor specification, thus we have chosen a number that we believe should be
		// safe for all implant types.
		private	const	int		DppProcessorRelockDelay		= 400;	// 400 ms

		/// <summary>
		/// Used by WaitForRelockDelayInMilliseconds when there is no device chain to tell DPP from
		/// non-DPP.
		/// </summary>
		private	const	int		DefaultRelockDelay			= 400;	// use the DPP amount 

		/// <summary>
		/// Starting RF level for SetRF calls here; GetLowestRFlevel also treats 15 as the top level
		/// it can return.
		/// </summary>
		private	const	int		DefaultInitialRfLevel		= 15; 
		/// <summary>
		/// Offset added to the "Ptable" map address to find the 137-word block that GetImpData
		/// reads in one go.
		/// </summary>
		private	const	short	IMP_POSITION_IN_S2_IMAGE	= 368;
		/// <summary>
		/// Serves as the pending timeout for the measurement opcodes and as the settle time after
		/// POEM stimulation on Sgs1663.
		/// </summary>
		private	const	int 	EfiDriverPendingTimeout		= 3000; // 3 second timeout
		
		// For debugging purposes.

		public	static	bool						ForceEfiFailure			= false;
		/// <summary>
		/// Reason thrown by ReadEFIData when ForceEfiFailure is set; that flag is cleared on use,
		/// so one call fails.
		/// </summary>
		public	static	ReadEfiFailureReason		ForceEfiFailureReason	= ReadEfiFailureReason.NoEfiDataAvailable;
		/// <summary>
		/// Static, so shared by every instance: GetImpDataWithRetries overwrites this with a copy
		/// of the first raw read on each measurement.
		/// </summary>
		public	static  short[]						DebugEfiData1			= null;
		/// <summary>
		/// Copy of the second raw read, taken before the two reads are compared and bad entries are
		/// reread.
		/// </summary>
		public	static  short[]						DebugEfiData2			= null;
		/// <summary>
		/// Passed as the polling delay of START_IMPMEASURE's pending policy; being public static, a
		/// change affects all instances.
		/// </summary>
		public	static	int							GetImpDataPendingPollingDelay = 600;
		
		
		#region Initialization

		/// <summary>
		/// Stores the given hi side; GoOnline sends it to DPP-like processors before going online.
		/// </summary>
		public EfiDriver( InvokeQueueThread driverThread, PalioHiSide assignedHiSide )
			: base( new DriverInfo( DriverID, 2, 0, 2, DriverName, DriverDescription ), driverThread )
        {
			AssignedHiSide = assignedHiSide;
			ThreadSafeInitialize();
		}
		
		/// <summary>
		/// Falls back to PalioHiSide.Left when no side is given.
		/// </summary>
		public EfiDriver( InvokeQueueThread driverThread )
			: base( new DriverInfo( DriverID, 2, 0, 2, DriverName, DriverDescription ), driverThread )
		{
			AssignedHiSide = PalioHiSide.Left;
			ThreadSafeInitialize();
		}
		
		/// <summary>
		/// Runs last in both constructors, after AssignedHiSide is set; the body here is empty.
		/// </summary>
		[Proxy]
		protected virtual void ThreadSafeInitialize() // Don't make this method private or the Proxy Callback won't work.
		{
		}

	    /// <summary>
	    /// Ignores processorInfo and loads the Sgs1672 DSP resources from the assembly that holds
	    /// Sgs1672Dsp.
	    /// </summary>
	    protected override ResourceManager GetDriverResourceManager( ProcessorInfo processorInfo )
	    {
	        return new ResourceManager("MelneTia.Components.AuditoryHardware.Sgs1672.Sgs1672DspResources", Assembly.GetAssembly(typeof(Sgs1672Dsp)));
	    }

	    /// <summary>
	    /// Each supported DPP type maps to its own sgs1672 image, DppBte and DppRyantBte share one,
	    /// and any other type gets an empty name.
	    /// </summary>
	    protected override string GetImageFileName( ProcessorInfo processorInfo )
		{
            switch (processorInfo.Type)
            {
                case ProcessorType.DppPlus:
                    return "sgs1672_PSP";
                case ProcessorType.DppTkl:
                    return "sgs1672_TKL";
                case ProcessorType.DppNep:
                    return "sgs1672_NEP";
                case ProcessorType.DppBte:
                case ProcessorType.DppRyantBte:
                    return "sgs1672_BTE";
                case ProcessorType.DppB2X:
                    return "sgs1672_B2X";
                default:
                    return(string.Empty);
            }
		}

		public override void AbortStimulation()
		{
		}
		
		/// <summary>
		/// The processor type is ignored; every processor gets the same DSP id.
		/// </summary>
		public override string GetProgramDspType( ProcessorType processorType )
		{
			return ( DspID );
		}

		#endregion
		
		
		#region Driver Overrides

		/// <summary>
		/// Enabling the lock monitor resets RF to the default level and power mode to Medium;
		/// disabling it does nothing.
		/// </summary>
		protected override void OnMonitorLockEnabledChanged()
		{
			if( MonitorLockEnabled )
			{
				SetRF( DefaultInitialRfLevel );
				SetPowerMode( RFOptType.DefaultRFOpt, PowerModeType.Medium );
			}
		}

		/// <summary>
		/// The hi side is sent only to DPP-like processors, but every processor gets the Medium
		/// power mode afterwards.
		/// </summary>
		protected override void GoOnline()
		{
			if( ProcessorInfo.IsDppLike( ConnectedProcessorInfo.Type ) )
			{
				// This needs to be done before going online.
				SendAssignedHiSide( AssignedHiSide );
			}

			SetPowerMode( RFOptType.DefaultRFOpt, PowerModeType.Medium );
		}
		
		protected override void GoOffline()
		{
		}
		
		// The EfiDriver is currently built into the driver image, thus we have to return the name for retrieving
		// the resource from the owner assembly. Once we have a separate image for the EfiDriver, we can return zero here,
		// reverting back to the default; Returns the driver name as the root name by default.
		protected	override	string	DriverResourceRootName
		{
			get
			{
				return ( DriverName );
			}
		}

		// The EfiDriver is currently built into the driver image, thus we have to return the full name of the driver
		// for retrieving the resource from the owner assembly. Once we have a separate image for the EfiDriver, we can
		// return EMPTY here so that the assembly can be retrieved from the driver handle.
		protected	override	string	DriverResourceFullName
		{
			get
			{
				return ( "MelneTia.Components.AuditoryHardware.Sgs1672Driver" );
			}
		}

		/// <summary>
		/// Opcodes defined in EfiDspOpCode are traced by their enum name; any other value, or any
		/// exception from the lookup, falls back to the base class name.
		/// </summary>
		protected	override	string	CommandTraceName( short command )
		{
			try
			{
				if( Enum.IsDefined( typeof( EfiDspOpCode ), (EfiDspOpCode)command ) )
				{
					return	( ((EfiDspOpCode)command).ToString() );
				}

				return	( base.CommandTraceName( command ) );
			}
			catch
			{
				return	( base.CommandTraceName( command ) );
			}
		}

		#endregion


        #region IDriver Methods

        /// <summary>
        /// This driver keeps no driver-section data, so it returns null and SetDriverSectionData
        /// ignores its input.
        /// </summary>
        public override short[] GetDriverSectionData()
        {
            return null;
        }

        public override void SetDriverSectionData(short[] driverData)
        {
        }

        #endregion

        /// <summary>
        /// Same delay as WaitForRelockDelayInMilliseconds, wrapped as a TimeSpan for WaitForLock.
        /// </summary>
        public TimeSpan WaitForRelockDelay {
            get { return new TimeSpan(0, 0, 0, 0, WaitForRelockDelayInMilliseconds); }
        }
        
        /// <summary>
        /// Example: a DPP-like connected processor gives 400 ms, a non-DPP one gives 200 ms, and no
        /// device chain gives the 400 ms default.
        /// </summary>
        public int WaitForRelockDelayInMilliseconds {
            get
            {
                if (DriverDeviceChain == null)
                    return DefaultRelockDelay;

                return ProcessorInfo.IsDppLike(DriverDeviceChain.ConnectedProcessorType) ? DppProcessorRelockDelay : NonDppProcessorRelockDelay;
            }
        }

        #region Implant imped functions

        #region Commands
        
        /// <summary>
        /// Sends opcode 0x68 and RESET_INT_STATUS to reach a known state, then sets the RF level;
        /// only the SET_RF response is checked, and HandleResponseError cleans up and throws if it
        /// did not succeed.
        /// </summary>
        private void StartStimulation()
		{
			Logger.Log(CategoryDefinitions.CategoryActivate, "{0}", "EfiDriver starting stimulation." );
			
			// Start from a known state.
		    SendUserCommand((short) 0x68, new short[] {0x80});
            SendUserCommand( DspOpCode.RESET_INT_STATUS, new short[] {} );// reset status
			UserCommandResponse response = SendUserCommand(DspOpCode.SET_RF, new short[] {DefaultInitialRfLevel});
            HandleResponseError(response, "StartStimulation failed");
		}
		
		/// <summary>
		/// Sends STOP_STIM and, on implants that lose lock when stimulation stops, waits for relock
		/// before any RF change that follows.
		/// </summary>
		private void StopStimulation()
		{
			Logger.Log( CategoryDefinitions.CategoryActivate, "{0}", "EfiDriver stopping stimulation." );
			
			SendUserCommand(DspOpCode.STOP_STIM, new short[] {});
            // Lock state is sampled right after STOP_STIM, so the wait below happens only when
            // there was a lock to regain.
            var lockState = WasLockedAfterLastCommand;
			
			if (ImplantLosesLockAfterStopStimulation)
			{
				// When this driver is used to take impedance measurements, we stop stimulation
				// and do not explicitly restore the RFOPT value to its original setting.
				// Since we may switch to a new RF level right afterwards, wait for the implant to re-lock.
                if (lockState)
				    WaitForLock( WaitForRelockDelay );
			}
		}		

		/// <summary>
		/// Writes one S2 register; callers write a RAM address to register 4 and then read register
		/// 0x3f to fetch that word.
		/// </summary>
		private void Write_ICS_Reg(short addr, short data)
		{
			SendUserCommand(DspOpCode.SET_S2_REG, new short[] {addr, data});
		}

		/// <summary>
		/// A null response or empty return data becomes ReadEfiException with UnknownFailure;
		/// otherwise the first returned word is the register value.
		/// </summary>
		private void Read_ICS_Reg(short addr, out short ICSdata)
		{
			UserCommandResponse response = SendUserCommand(DspOpCode.GET_S2_REG, new short[] {addr});
			if (response == null || response.ReturnData == null || response.ReturnData.Length == 0)
			{
				throw new ReadEfiException(ReadEfiFailureReason.UnknownFailure, "No response received for DspOpCode.GET_S2_REG.");
			}
			ICSdata = response.ReturnData[0];
		}
		
		#endregion

		#region Stimulation

		/// <summary>
		/// Loads the conditioning pulse table: the 98 words are pushed into a PTABLE and written
		/// out by SetPTable, and ConditioningStimOn passes the same length 98 to SetStimFlags.
		/// </summary>
		private void SetConditioningPulseTable()
		{
			short[] serialTableConditioning = new short[]
			{
				0x124, 0x00, 0x166, 0x01, 0x164, 0x00, 0x126, 0x01, 0x100, 0x00, 0x100, 0x01,
				0x124, 0x12, 0x166, 0x13, 0x164, 0x12, 0x126, 0x13, 0x100, 0x12, 0x100, 0x13,
				0x124, 0x24, 0x166, 0x25, 0x164, 0x24, 0x126, 0x25, 0x100, 0x24, 0x100, 0x25,
				0x124, 0x36, 0x166, 0x37, 0x164, 0x36, 0x126, 0x37, 0x100, 0x36, 0x100, 0x37,
				0x124, 0x48, 0x166, 0x49, 0x164, 0x48, 0x126, 0x49, 0x100, 0x48, 0x100, 0x49,
				0x124, 0x5A, 0x166, 0x5B, 0x164, 0x5A, 0x126, 0x5B, 0x100, 0x5A, 0x100, 0x5B,
				0x124, 0x6C, 0x166, 0x6D, 0x164, 0x6C, 0x126, 0x6D, 0x100, 0x6C, 0x100, 0x6D,
				0x124, 0x7E, 0x166, 0x7F, 0x164, 0x7E, 0x126, 0x7F, 0x100, 0x7E, 0x102, 0x7F,
				0x102, 0x17E
			};

			var      ptable = new PTABLE(); 
			// The count must match the 98 words in the array above; a larger count would index
			// past its end.
			for( int  i     = 0; i < 98; ++i )
			{
				ptable.push( serialTableConditioning[ i ] );
			}
			SetPTable(ptable);
		}
		
		/// <summary>
		/// Stops stimulation and waits for relock, then writes the full conditioning setup under an
		/// ErrorOnLoss lock handler and starts stimulation as the last step.
		/// </summary>
		public virtual void ConditioningStimOn()
		{
			StopStimulation();
			WaitForLock(WaitForRelockDelay);

            using(var lockStatusFailureHandler = new LockStatusFailureHandler(this, LockStatusPolicy.ErrorOnLoss))
			{
                 SetRF(DefaultInitialRfLevel);
                
                // use GENERIC STRUCTURE functions to set RF parameters
                if (ProcessorInfo.IsPanteraLike(ConnectedProcessorType))
                { 
                    // Pantera-like processors get their RF options through generic structure
                    // fields instead of SetEnableRFOptFlag.
                    SetGenericStructureField(GenericStructureType.FigParams, true, FigParameters.RFOpt, 16);
	                SetGenericStructureField(GenericStructureType.RfOptParams, true, 0, 2);
	                SetGenericStructureField(GenericStructureType.RfOptParams, true, 1, 0);
                }
                else
                {
                    // The RFOpt flag change on other processors is wrapped in Suspend and Resume
                    // on the lock handler, as are the update-interval and stim-type writes below.
                    lockStatusFailureHandler.Suspend();
			        SetEnableRFOptFlag(false);
                    lockStatusFailureHandler.Resume();
                }

                lockStatusFailureHandler.Suspend();
                SetUpdateInterval(12);
                SetStimType(StimType.ImpedDemod);
                lockStatusFailureHandler.Resume();

                SetConditioningPulseTable();		// set up the P table in the driver alloc struct, using generic struct functions
                SetMapRecords();				// set up the map record structures
			
                // Pulse table length 98 matches the table loaded by SetConditioningPulseTable two
                // lines above.
                SetStimFlags(98, 18);
                // Every one of the 16 channels gets the same map parameters.
                for (int i = 0; i < 16; ++i)
                {
                    SetMapParams(i, new MapParamsStructure(32000, 32000, 255, 0, 4096, 5000), 1);
                }
                SetDACRange(1);
                SetDACDischarge(2);
                SetStimPeriod(0);
                SetStimLimit(511);			// FSE limits, CL, CDL in fse cntl				
                SetFseCtrl();

                // TimeSpan(0,0,0,1,200) is 1 s plus 200 ms, so this waits up to 1.2 s for lock
                // before stimulation starts.
                WaitForLock(new TimeSpan(0, 0, 0, 1, NonDppProcessorRelockDelay));
			
                StartStimulation();
			}
		}
		
		/// <summary>
		/// Waits up to 1.2 s for lock, then polls lock status in slices of at most 100 ms until
		/// monitorPeriod has passed. Each slice waits on cancelSignal, so a cancel ends the loop
		/// within one slice with HardwareOperationCanceledException. Lock loss during the loop
		/// surfaces from ReadLockCount as LockStatusPolicyException and is rethrown as
		/// ReadEfiException.
		/// </summary>
		public virtual void ConditioningMonitorForLostLock(ManualResetEvent cancelSignal, TimeSpan monitorPeriod)
		{
            WaitForLock(new TimeSpan(0, 0, 0, 1, NonDppProcessorRelockDelay));

			TimeSpan		pollingPeriod	= new TimeSpan( 0, 0, 0, 0, 100 ); 
			Stopwatch	    totalTime		= new Stopwatch();
			
			totalTime.Start();

            using(var lockStatusFailureHandler = new LockStatusFailureHandler(this, LockStatusPolicy.ErrorOnLoss))
			{
                TimeSpan elapsed = totalTime.Elapsed;
				
				while( elapsed < monitorPeriod )
				{
				    var remainingTime = monitorPeriod - totalTime.Elapsed;
				    // Example: with monitorPeriod 250 ms the slices are about 100, 100 and 50 ms,
				    // so the last wait does not run past the period.
				    var delay = remainingTime < pollingPeriod ? remainingTime : pollingPeriod;
				    bool cancel = cancelSignal.WaitOne(delay);
				    if (cancel)
				        throw new HardwareOperationCanceledException(LongOperationType.EFIConditioning);
					
					try
					{
                        ReadLockCount(); // right now we are only reading for LOST lock errors, so we don't need to check the lock count itself here
					}
					catch( LockStatusPolicyException ex )
					{
						// The original policy exception is kept as the inner exception in both
						// branches.
						if( ex.Policy == LockStatusPolicy.ErrorOnLoss )
						{
							// Losing lock while actively stimulating is a serious fault.
							throw new ReadEfiException( ReadEfiFailureReason.LossOfLockAfterActivation, "Conditioning failed due to loss of lock during stimulation", ex );
						}

						throw new ReadEfiException( ReadEfiFailureReason.UnknownFailure, "Conditioning failed for an unknown reason.", ex );
					}
					elapsed = totalTime.Elapsed;
				}
			}
		}
		
		/// <summary>
		/// Unlike StopStimulation alone, this waits for relock whether or not the implant loses
		/// lock on stop.
		/// </summary>
		public virtual void ConditioningStimOff()
		{
			StopStimulation();
			WaitForLock(WaitForRelockDelay);
		}
		
		#endregion
		#region Generic Struct

		/// <summary>
		/// Writes the IEconn field of the back-telemetry parameters; ReadEFIMeasurement reads it
		/// with GetIEConn and writes it back with the value 8 ORed in.
		/// </summary>
		private void SetIEConn(int IEconn)
		{
		    SetGenericStructureField(GenericStructureType.BackTelParams, true, BackTelParameters.IEconn, (short) IEconn);
		}

	    private short GetIEConn()
	    {
            return GetGenericStructureField(GenericStructureType.BackTelParams, BackTelParameters.IEconn);
	    }

        /// <summary>
        /// Writes 16 map records, one per channel. On Pantera-like processors the filter, channel
        /// and weight indexes all equal the channel number. On other processors they are addresses:
        /// with a Channels base of 0x100, record 3 gets ChanAddr 0x118 (stride 8) and WeightAddr
        /// equal to the MapWeights base plus 3.
        /// </summary>
        private void SetMapRecords()
	    {

	        if (ProcessorInfo.IsPanteraLike(ConnectedProcessorType))
	        {
	            for (short i = 0; i < 16; ++i)
	            {
	                var structure = new MapRecordStructure(this, i)
	                    {
	                        FiltIndex = i,
	                        ChanAddr = i,
	                        WeightAddr = i
	                    };
	                structure.Write(true);
	            }
	        }
	        else
	        {
                short channels = (short)GetMapAddress("Channels");
                short weights = (short)GetMapAddress("MapWeights");
	            for (short i = 0; i < 16; ++i)
	            {
	                var structure = new MapRecordStructure(this, i)
	                {
	                    FiltIndex = i,
	                    ChanAddr = (short)(channels + 8*i),
	                    WeightAddr = (short)(weights + i)
	                };
	                structure.Write(true);
	            }
	        }
	    }

        /// <summary>
        /// Points all 16 envelope-detection entries at the single "HWrect" map address; only the
        /// Sgs1662 path of MeasureBestBacktelRfLevelUsingPoem calls it.
        /// </summary>
        private void SetEnvelopeDetectionFunctionStructure()
        {
            var structure = new EnvelopeDetectionFunctionStructure(this);
		    int	envPtr = GetMapAddress( "HWrect" );
		    for( short i = 0; i < 16; ++i )
		    {
                structure.SetAddress(i, (short)envPtr);
		    }
            structure.Write(true);
        }

        /// <summary>
        /// Points all 16 envelope-scaling entries at the "ScaleOneEnv" map address, again only for
        /// Sgs1662.
        /// </summary>
        private void SetEnvelopeScalingFunctionStructure()
        {
            var structure = new EnvelopeScalingFunctionStructure(this);
            int envScaleAddr = GetMapAddress("ScaleOneEnv");
            for (short i = 0; i < 16; ++i)
            {
                structure.SetAddress(i, (short)envScaleAddr);
            }
            structure.Write(true);
        }

        /// <summary>
        /// Only the two arguments vary between callers: (98, 18) for conditioning, (96, 32) for
        /// POEM and (192, 160) for the measurement. Every other field is fixed, and the table is
        /// marked valid.
        /// </summary>
        private void SetStimFlags(short pTableLength, short cisFrameLength)
	    {
            var stimStruct = new StimFlagsStructure(this);
            stimStruct.PTlength = pTableLength;
            stimStruct.SEQlength = 15;
            stimStruct.SEQzeroes = 0;
            stimStruct.StimTableValid = 1;
	            
            stimStruct.CISframeLen = cisFrameLength;
            stimStruct.PestCISframeLen = 32;
            stimStruct.PestUpdateInt = 500;
            stimStruct.PestGapBits = 0;

            stimStruct.FiringOrder = 0;
            stimStruct.FrameT = 0;
            stimStruct.nChans = 0;
            stimStruct.BinAvgScale = 0;

            stimStruct.Write(true);
	    }

        /// <summary>
        /// This sets the Invalid bit.  It is a part of the set multiple EFI procedures to set up the structures.
        /// </summary>
	    private void SetStimTableInvalid()
	    {
            // Only StimTableValid is assigned before the write; MeasureBestBacktelRfLevelUsingPoem
            // calls this before loading the POEM table, and SetStimFlags marks it valid again
            // afterwards.
            var stimStruct = new StimFlagsStructure(this);
            stimStruct.StimTableValid = 0;
		    stimStruct.Write(true);
	    }
        #endregion
        #region PolePulses

        /// <summary>
        /// Loads the POEM pulse table used to find a working RF level; its 96 words match the
        /// length passed to SetStimFlags(96, 32).
        /// </summary>
        private void SetPoemPulseTable()
        {
            short[] serialTablePoem = new short[]
            {
                0, 255, 
                0x66, 0x00, 0x26, 0x00, 0x00, 0x00, 
                0x66, 0x11, 0x26, 0x11, 0x00, 0x11, 
                0x66, 0x22, 0x26, 0x22, 0x00, 0x22, 
                0x66, 0x33, 0x26, 0x33, 0x00, 0x33, 
                0x66, 0x44, 0x26, 0x44, 0x00, 0x44, 
                0x66, 0x55, 0x26, 0x55, 0x00, 0x55, 
                0x66, 0x66, 0x26, 0x66, 0x00, 0x66, 
                0x66, 0x77, 0x26, 0x77, 0x00, 0x77, 
                0x66, 0x88, 0x26, 0x88, 0x00, 0x88, 
                0x66, 0x99, 0x26, 0x99, 0x00, 0x99, 
                0x66, 0xAA, 0x26, 0xAA, 0x00, 0xAA, 
                0x66, 0xBB, 0x26, 0xBB, 0x00, 0xBB, 
                0x66, 0xCC, 0x26, 0xCC, 0x00, 0xCC, 
                0x66, 0xDD, 0x26, 0xDD, 0x00, 0xDD, 
                0x66, 0xEE, 0x26, 0xEE, 0x00, 0xEE, 
                0x66, 0xFF, 0x26, 0x1FF 
            };
            
			var      ptable = new PTABLE(); 
			for( int  i     = 0; i < 96; ++i )
			{
				ptable.push( serialTablePoem[ i ] );
			}
			SetPTable(ptable);
        }

        /// <summary>
        /// Loads the measurement pulse table: 16 groups of 12 words, 192 in all, matching
        /// SetStimFlags(192, 160).
        /// </summary>
        private void SetMeasureEfiPulseTable()
        {
            short[] serialTableRef = new short[]
            {
                0xE6, 0x00, 
                0xA6, 0x00, 
                0x02, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0x11, 
                0xA6, 0x11, 
                0x02, 0x11, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0x22, 
                0xA6, 0x22, 
                0x02, 0x22, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0x33, 
                0xA6, 0x33, 
                0x02, 0x33, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0x44, 
                0xA6, 0x44, 
                0x02, 0x44, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0x55, 
                0xA6, 0x55, 
                0x02, 0x55, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0x66, 
                0xA6, 0x66, 
                0x02, 0x66, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0x77, 
                0xA6, 0x77, 
                0x02, 0x77, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0x88, 
                0xA6, 0x88, 
                0x02, 0x88, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0x99, 
                0xA6, 0x99, 
                0x02, 0x99, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0xAA, 
                0xA6, 0xAA, 
                0x02, 0xAA, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0xBB, 
                0xA6, 0xBB, 
                0x02, 0xBB, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0xCC, 
                0xA6, 0xCC, 
                0x02, 0xCC, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0xDD, 
                0xA6, 0xDD, 
                0x02, 0xDD, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0xEE, 
                0xA6, 0xEE, 
                0x02, 0xEE, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 

                0xE6, 0xFF, 
                0xA6, 0xFF, 
                0x02, 0xFF, 
                0x1A2, 0x00, 
                0x1A2, 0x00, 
                0x1A2, 0x100 
            };
			var      ptable = new PTABLE(); 
			for( int  i     = 0; i < 192; ++i )
			{
				ptable.push( serialTableRef[ i ] );
			}
			SetPTable(ptable);
        }

        #endregion

        #region Common to conditioning and ef
        
        /// <summary>
        /// Reads 512 consecutive PTABLE entries in 16 blocks of 32 and writes block s to DacTable
        /// offset s*32, whatever number of words was pushed. Example: block 2 takes entries 64–95
        /// and writes them at offset 64.
        /// </summary>
        private void SetPTable(PTABLE pt)
		{
			short i = 0;
			
			for (short s = 0; s < 16; s++)
			{
				var	values	= new short[ 32 ];
				for (short j = 0; j < 32; j++)
				{
					values[j] = pt.peek(i++);
				}
				SetGenericStructureFields(GenericStructureType.DacTable, true,  (short) (s*32), values);
			}
		}

        /// <summary>
        /// Writes the FSE control structure with fixed arguments; ConditioningStimOn calls it after
        /// setting the stim limit.
        /// </summary>
        private void SetFseCtrl()
	    {
	        var fseCntlStct = new FseControlStructure(this, 0, 0, 0x4000, 0);
		    fseCntlStct.Write(true);
	    }

		/// <summary>
		/// Sgs1663 sets the RFOpt field to 0x11 while other platforms set field 0x10 to 1; the
		/// remaining FigParams fields are written the same way on every platform.
		/// </summary>
		private void SetRFopt()
		{
			if ( ConnectedProcessorInfo.Platform == DSPPlatformType.Sgs1663 )
		    {
		        SetGenericStructureField(GenericStructureType.FigParams, true, FigParameters.RFOpt, 0x11);
		    }
		    else
		    {
		        SetGenericStructureField(GenericStructureType.FigParams, true, 0x10, 1);
            }

            SetGenericStructureField(GenericStructureType.FigParams, true, FigParameters.History, 1);
            SetGenericStructureField(GenericStructureType.FigParams, true, FigParameters.TEL, 100);
            SetGenericStructureField(GenericStructureType.FigParams, true, FigParameters.MidasID, 162);
            SetGenericStructureField(GenericStructureType.FigParams, true, FigParameters.IndexToLaunchShift, 0);
            SetGenericStructureField(GenericStructureType.FigParams, true, FigParameters.ShiftThreshold, 100);
		}
		
		#endregion
		#region Public Methods

		/// <summary>
		/// Uses DefaultInitialRfLevel (15) as the starting RF level.
		/// </summary>
		public virtual EfiData MeasureEfi( bool remapForGemini = false )
		{
			return ( MeasureEfi( DefaultInitialRfLevel, remapForGemini ) );
		}

        /// <summary>
        /// Word-by-word reads are the default only when a DppNep processor is connected; a missing
        /// chain or processor gives false.
        /// </summary>
        private bool DefaultReadWordByWord
        {
            get { return DriverDeviceChain != null && DriverDeviceChain.ConnectedProcessor != null && DriverDeviceChain.ConnectedProcessor.Type == ProcessorType.DppNep; } 
        }

		/// <summary>
		/// The returned RFLevel is the level actually used for the read, which differs from
		/// initialRfLevel when the second attempt picked a level through POEM.
		/// </summary>
		public virtual EfiData MeasureEfi( int initialRfLevel, bool remapForGemini = false )
		{
			int[]	efiData;
			int		measureRFLevel;

			ReadEFIMeasurement( initialRfLevel, DefaultReadWordByWord, out efiData, out measureRFLevel );

			EfiData		processedData = new CIIEfiData( efiData, remapForGemini );
			
			processedData.RFLevel = measureRFLevel;
			
			return ( processedData );
		}

        /// <summary>
        /// Reads 16 FigParams fields from offset 0 and returns the index of the first non-zero one
        /// among indexes 0–14. Example: counts [0, 0, 5, …] return 2; if all of 0–14 are zero the
        /// result is 15.
        /// </summary>
        private int GetLowestRFlevel()
        {
            // 15 is the max RF level.
            int maxRfLevel = 15;
            short[] countArray = GetGenericStructureFields(GenericStructureType.FigParams, 0, 16);

            for (int i = 0; i < maxRfLevel; ++i)
            {
                if (countArray[i] != 0)
                    return i;
            }
            return maxRfLevel;
        }

        /// <summary>
        /// Runs POEM stimulation to pick an RF level. It clears the map params, reloads the table
        /// and records, starts stimulation, sleeps 3 s on Sgs1663 or 6 s otherwise, reads the
        /// lowest level with a non-zero count, then stops stimulation and restores Medium power.
        /// </summary>
        private int MeasureBestBacktelRfLevelUsingPoem()
        {
            if (ConnectedProcessorInfo.Platform == DSPPlatformType.Sgs1662)
            {
                SetEnvelopeDetectionFunctionStructure();
                SetEnvelopeScalingFunctionStructure();
            }

            for (int i = 0; i < 16; ++i)
            {
                SetMapParams(i, new MapParamsStructure(0, 0, 255, 0, 4096, 5000), 1);
            }

            SetStimTableInvalid(); // sets the invalid bit
            SetPoemPulseTable();
            SetMapRecords();
            SetStimFlags(96, 32); // pTableLength, cisFrameLength

            SetRFopt();
            SetStimPeriod(0);

            StartStimulation();
            if (ConnectedProcessorInfo.Platform == DSPPlatformType.Sgs1663)
                Thread.Sleep(EfiDriverPendingTimeout);
            else
                Thread.Sleep(6000); // 6 second wait for ebs look on 1662 
            int rfLevel = GetLowestRFlevel();
            StopStimulation();
            SetPowerMode(RFOptType.DefaultRFOpt, PowerModeType.Medium);

            return rfLevel;
        }

        /// <summary>
        /// Convenience overload: default RF level, default read mode, and the RF level used is
        /// discarded.
        /// </summary>
        public virtual void ReadEFIMeasurement( out int[] efiData )
        {
            int measureRFLevel;
            ReadEFIMeasurement( DefaultInitialRfLevel, DefaultReadWordByWord, out efiData, out measureRFLevel );
        }

		/// <summary>
		/// Makes at most two attempts. The first reads at initialRfLevel. If it fails with
		/// NoEfiDataAvailable, the second attempt first runs the POEM pass to choose
		/// readEfiDataRFLevel. Any other failure, or a second failure, propagates. Lock-policy
		/// exceptions from any step are mapped to ReadEfiException reasons in the outer catch.
		/// </summary>
		public virtual void ReadEFIMeasurement( int initialRfLevel, bool forceSingleWordRead, out int[] efiData, out int readEfiDataRFLevel )
		{
			readEfiDataRFLevel		= initialRfLevel;
			
			// measuring efi
			int	attempt		= 0;
			bool goodData	= false;
			
			StopStimulation();
			WaitForLock(WaitForRelockDelay);

			
            using (var lockStatusFailureHandler = new LockStatusFailureHandler(this, LockStatusPolicy.ErrorOnLoss))
			{
			    try
			    {
			        do // this loop retries the measurement if no Implant is in the place where this is expecting one.
			        {
			            attempt++;
			            efiData  = null;
			            // The POEM result only replaces readEfiDataRFLevel; the setup below still
			            // starts at the default level, and GetImpDataWithRetries later switches to
			            // the chosen level.
			            if (attempt == 2) // after the first nonconvincing EFI measurement with no implant, try measuring again
			            {
			                readEfiDataRFLevel = MeasureBestBacktelRfLevelUsingPoem();
			                if (ConnectedProcessorInfo.Platform == DSPPlatformType.Sgs1662)
			                    Thread.Sleep(1000);
			                else
			                    Thread.Sleep(500);
			            }
                        // Sets up the measure ef parameters.
                        SetRF(DefaultInitialRfLevel);
                        SetUpdateInterval(20);
                        SetStimType(StimType.BackTel);
                        SetMeasureEfiPulseTable();
                        SetMapRecords();
                        SetStimFlags(192, 160); 
                        for (short i = 0; i < 16; i++)
			            {
			                SetMapParams(i, new MapParamsStructure(8192, 8192, 255, 0, 4096, 5000), 1);
			            }
                        SetDACDischarge(2);
                        SetStimPeriod(0);
                        var ieConn = GetIEConn();
                        // ORs 8 into the current IEconn value, so its other bits are kept.
                        SetIEConn(ieConn | 8);
                        SetDACRange(1);
			            
                        // Waits for relock after the setup writes, before the measurement command
                        // is sent.
                        WaitForLock(WaitForRelockDelay);


			            try
			            {
			                ReadEFIData(readEfiDataRFLevel, forceSingleWordRead, out efiData);
			                // ReadEFIData either fills efiData or throws, so goodData becomes true
			                // on any attempt that returns normally.
			                goodData = (efiData != null);
			            }
			            catch (ReadEfiException ex)
			            {
			                // Only a first-attempt NoEfiDataAvailable is swallowed; goodData stays
			                // false, so the loop runs the second attempt.
			                if ( attempt == 1 && ex.FailureReason == ReadEfiFailureReason.NoEfiDataAvailable )
			                {
								// Try again once more.
			                }
			                else
			                {
							    throw;
			                }
			            }

			            // Reached after a successful read and after the swallowed first failure,
			            // so both end with stimulation stopped and Done_With_Imp_Btel sent.
			            StopStimulation();

			            SendUserCommand((short)EfiDspOpCode.Done_With_Imp_Btel, new short[] {});
			        } while (!goodData && attempt < 2);
			    }
			    catch (LockStatusPolicyException ex)
			    {
			        // ErrorOnLoss maps to loss after activation, ErrorOnNoLock to loss before
			        // activation, and any other policy to UnknownFailure.
			        if (ex.Policy == LockStatusPolicy.ErrorOnLoss)
			            throw new ReadEfiException(ReadEfiFailureReason.LossOfLockAfterActivation, ex.Message);

			        if (ex.Policy == LockStatusPolicy.ErrorOnNoLock)
			            throw new ReadEfiException(ReadEfiFailureReason.LossOfLockBeforeActivation, ex.Message);

			        throw new ReadEfiException(ReadEfiFailureReason.UnknownFailure, "Unexpected lock-status policy exception.");
			    }
			}
		}

        /// <summary>
        /// Stops stimulation and sends Done_With_Imp_Btel; most failure paths call this before
        /// throwing so the implant is not left measuring.
        /// </summary>
        private void ImpedanceErrorCleanup()
		{
			StopStimulation();

			SendUserCommand((short)EfiDspOpCode.Done_With_Imp_Btel, new short[] {});
        }

	    /// <summary>
	    /// Walks addresses 0x1FF down to 1, selecting each in register 4 and writing the fixed
	    /// value 0x1FD to register 63.
	    /// </summary>
	    private void WriteIcsDataForTesting(short ramLength)
	    {
            short x = 0;
            short temp = 0x1fd;
	        for (x = 0x1ff; x > 0; --x)
	        {

	            Write_ICS_Reg(4, x);
	            Write_ICS_Reg(63, temp);
	        }
	            
	    }

        /// <summary>
        /// Starts the measurement, reads raw data through GetImpDataWithRetries, converts the first
        /// 136 words to scaled values, applies alias remapping, and rejects data whose triangular
        /// rows contain a jump of more than 1000.
        /// </summary>
        private void ReadEFIData(int readDataRFLevel, bool forceSingleWordRead, out int[] efiData)
        {
            efiData = null;
            
            /* For testing the driver / firmware with no hardware. */
            if (ForceEfiFailure)
            {
                ForceEfiFailure = false; // Only simulate the failure once, otherwise QP fails repeatedly and isn't allowed to finish.
                throw new ReadEfiException(ForceEfiFailureReason);
            }

            UserCommandResponse response;
            try
            {
                response = SendUserCommand((short)EfiDspOpCode.START_IMPMEASURE, new short[] {});
            }
            catch (UserCommandException e)
            {
                // A BackTelStimModeInactive result becomes NoEfiDataAvailable, which
                // ReadEFIMeasurement retries once; other UserCommandExceptions pass through as
                // they are, while a DriverException first triggers cleanup.
                if (e.ResultCode == (int)DspProgramReturnCode.BackTelStimModeInactive)
                {
                    throw new ReadEfiException(ReadEfiFailureReason.NoEfiDataAvailable);
                }
                throw;
            }
            catch (DriverException)
            {
                ImpedanceErrorCleanup();
                throw;
            }

            HandleResponseError(response, "ReadEFIData failed");

            if (ProcessorInfo.IsPanteraLike(ConnectedProcessorType))
            {
                // Wait for implant to collect 600us of data if somehow it didn't finish when command 0xf4 returned.
                Thread.Sleep(600);
            }

            // 0x88 is 136 entries; the raw data holds 137 words, and the extra word is used below
            // as the RF reading.
            efiData = new int[0x88];

            short[] impedanceData;
            GetImpDataWithRetries(readDataRFLevel, forceSingleWordRead, out impedanceData);

            int x;
            // After this loop x is 136, so the next line takes the 137th raw word.
            for(x=0;x<136;x++)
            {
                efiData[x] = impedanceData[x];
            }

            // Process the efi data.
            int highRf = impedanceData[x];

            // Example: highRf 255 gives actualRfLevel (17.5 + 3) / 2 = 10.25 and a scaling factor
            // of 1.5 × (1 − 0.3075) = 1.03875; highRf 0 gives 1.5 and 1.4325.
            double actualRfLevel = (highRf / 255.0 * 17.5 + 3) / 2;
            double highRfScalingFactor = 1.5 * (1 - 0.03 * actualRfLevel);
            for (int i = 0; i < 136; i++)
			{
				// Raw words above 255 and non-positive words become 0. Others are scaled: raw 100
				// with factor 1.03875 gives 2.5/255 / 1.03875 × 100 / 3.2e-5 ≈ 29494, truncated to
				// an int.
				if (efiData[i] > 255)
				{
					efiData[i] = 0;
				}
				
				if( efiData[ i ] > 0 )
				{
					double efiCalc = ( 2.5 / 255.0 ) / highRfScalingFactor * efiData[ i ] / 3.2e-5;
					efiData[ i ] = (int) ( efiCalc );
				}
				else
				{
					efiData[ i ] = 0;
				}
			}
			


			// Alias remapping runs on the scaled values and before the mis-read check, so the
			// check sees remapped data.
			CheckForAliasedIcsImplantData( efiData );
			
			// Look for mis-reads.
			for( int prevImp = 1, gap = 1; prevImp < 136; )
			{
				for( int nextImp = 1; nextImp <= gap; nextImp++ )
				{
					if( efiData[ prevImp + nextImp ] > efiData[ prevImp ] + 1000 )
					{
						Logger.Log( CategoryDefinitions.CategoryActivate, "Detected problem in impedance data caused by bad backtel.");
						ImpedanceErrorCleanup();
						throw ( new ReadEfiException( ReadEfiFailureReason.NoEfiDataAvailable ) );
					}
				}
				gap++;
				prevImp += gap;
			}
		}

		/// <summary>
		/// Any non-success result first triggers cleanup. Four known codes then map to specific
		/// failure reasons, and any other non-success throws UnknownFailure carrying the context
		/// and result code. Success returns without side effects.
		/// </summary>
		private	void	HandleResponseError( UserCommandResponse response, string context )
		{
			if( response.ResultCode != DspProgramReturnCode.Success )
			{
				ImpedanceErrorCleanup();
			}

			switch( response.ResultCode )
			{
				case DspProgramReturnCode.BackTelS2LockNotDetected:
					throw ( new ReadEfiException( ReadEfiFailureReason.LossOfLockBeforeActivation ) );

				case DspProgramReturnCode.BackTelS2LockLost:
					throw ( new ReadEfiException( ReadEfiFailureReason.LossOfLockAfterActivation ) );

				case DspProgramReturnCode.BackTelImpedancesNotMeasured:
					throw ( new ReadEfiException( ReadEfiFailureReason.ImpedancesNotMeasured ) );

				case DspProgramReturnCode.BackTelStimModeInactive:
					throw ( new ReadEfiException( ReadEfiFailureReason.NoEfiDataAvailable ) );
			}

			if( response.ResultCode != DspProgramReturnCode.Success )
			{
				throw ( new ReadEfiException( ReadEfiFailureReason.UnknownFailure,
				                              String.Format( "{0}: SLP return code: {1}", context, response.ResultCode ) ) );
			}
		}

	    /// <summary>
	    /// Polls the "MeasImpFlag" word up to 51 times (0 through 50), sleeping 200 ms after each
	    /// non-zero read. That allows about 10.2 s before cleanup and an UnknownFailure timeout.
	    /// </summary>
	    private void WaitForImpedanceMeasureComplete()
		{
			// Compensates for lost failure codes in the operation complete status word.
			for (short impMeasFlag = 0; impMeasFlag <= 50; ++impMeasFlag)
			{
                int addr = GetMapAddress("MeasImpFlag");
                short[] data;
                ReadRam(addr, 1, out data);
				
				if (data[0] == 0)
					return;
					
				Thread.Sleep(NonDppProcessorRelockDelay);
			}
			ImpedanceErrorCleanup();
			throw new ReadEfiException(ReadEfiFailureReason.UnknownFailure, "Impedances failed. Impedance measurement phase timed out.");
		}

		/// <summary>
		/// Switches to the chosen RF level and waits out the relock delay. It waits for the
		/// measurement through READ_IMP_PARAMS (block mode) or the completion flag (word mode),
		/// then reads the data twice. Entries that differ between the two reads, or that have the
		/// 0x200 bit set, are reread one word at a time from implant RAM.
		/// </summary>
		private	void	GetImpDataWithRetries( int rfLevel, bool forceSingleWordRead, out short[] efiData )
		{
			// Check for a mis-read between synch byte 1 & 2.

            var saveMap = new bool[ 136 ];
			bool gotBadData = false;
			int j;
			var ramDataArray = new int[ 12 ]; 

		    SetRF( rfLevel );
			Thread.Sleep( WaitForRelockDelayInMilliseconds );
			
			if( !forceSingleWordRead )
			{
				UserCommandResponse response = SendUserCommand( DspOpCode.READ_IMP_PARAMS, new short[] { } );
	
				if( response.ResultCode != DspProgramReturnCode.Success )
				{
					ImpedanceErrorCleanup();
					throw new DriverException( String.Format( "Impedances failed during Measurement with SLP return code: {0}", response.ResultCode ) );
				}
			}
			else
			{
                WaitForImpedanceMeasureComplete();
			}
	
			for( int i = 0; i < 16; i++ )
			{
                // These map params differ from the measurement setup only in the third value, 0
                // instead of 255, written before the data is read back.
                SetMapParams(i, new MapParamsStructure(8192, 8192, 0, 0, 4096, 5000), 1);
			}

			GetImpData( forceSingleWordRead, out efiData );

			DebugEfiData1 = (short[])efiData.Clone();
			
			// In block mode a second READ_IMP_PARAMS precedes the second read; word mode reads
			// again straight away.
			if( !forceSingleWordRead )
			{
				UserCommandResponse response = SendUserCommand( DspOpCode.READ_IMP_PARAMS, new short[] { } );
				
				if( response.ResultCode != DspProgramReturnCode.Success )
				{
					ImpedanceErrorCleanup();
					throw new DriverException( String.Format( "Impedances failed during Measurement with SLP return code: {0}", response.ResultCode ) );
				}
			}
			
			short[] impData2;
			
			GetImpData( forceSingleWordRead, out impData2 );
			
			DebugEfiData2 = (short[])impData2.Clone();
			
			for( int i = 0; i < 136; i++ )
			{
				// Only the 136 data entries are compared; the 137th word is taken from the first
				// read unchanged.
				if( efiData[ i ] != impData2[ i ] || ( efiData[ i ] & 0x200 ) != 0 )
				{
					saveMap[ i ] = true;
					gotBadData = true;
				}
				else
				{
					saveMap[ i ] = false;
				}
			}
			
			if( gotBadData == true )
			{
                short[] RamMap;

                // RamMap gives the implant RAM address of each of the 136 entries, in the same
                // order as the data array.
                BuildC2RamMap(out RamMap);
				
				for( int i = 0; i < 136; i++ )
				{
					if( saveMap[ i ] == true )
					{
						for( j = 0; j < 12; j++)
						{
							ramDataArray[ j ] = -1;
						}
						
						j = 0;
						short first, second, third;
						int retry;
						
						short ramAddress = RamMap[ i ];
						Write_ICS_Reg( 4, ramAddress  );							
                        Read_ICS_Reg(0x3f, out first);
				
						ramDataArray[ j++ ] = first;
						
						Write_ICS_Reg( 4, ramAddress  );
                        Read_ICS_Reg(0x3f, out second);
						
						ramDataArray[ j++ ] = second;

					    // Accepts a value once three consecutive reads agree and lack the 0x200
					    // bit. Example: reads 5, 7, 7, 7 fail the first check (5, 7, 7), shift to
					    // (7, 7) and accept 7 on the next read. ramDataArray keeps all 12 reads.
					    for(retry = 0; retry < 10; retry++)
					    {
                            Write_ICS_Reg(4, ramAddress);
                            Read_ICS_Reg(0x3f, out third);

					        ramDataArray[j++] = third;

					        if ((first == second) && (second == third) && ( (first & 0x200) == 0))
					        {
					            saveMap[i] = false;
					            efiData[i] = first;
					            break;
					        }
					        first = second;
					        second = third;
					    }
					    if(retry >= 10)
					    {
                            if (saveMap[i])
                            {
                                // If ten retries never produced three matching reads, the most
                                // frequent of the 12 reads is used, provided it occurs at least 3
                                // times; otherwise the data is zeroed, cleanup runs and a
                                // DriverException is thrown.
                                int efiValue = FindMostEfiEntries(ramDataArray);

                                if (efiValue != -1)
                                    efiData[i] = (short)efiValue;
                                else
                                {
                                    for (i = 0; i < 136; i++)
                                        efiData[i] = 0;

                                    ImpedanceErrorCleanup();
                                    throw new DriverException("Impedances failed to get good Back-Telemetry data after 10 retries");
                                }
                            }
					    }
					}
				}
			}
		}

		/// <summary>
		/// Sends GET_IMP_DATA and returns 137 words. In block mode it reads them in one go when the
		/// "ImpReadCntr" word equals 0x1F8, and falls back to word reads otherwise. A non-success
		/// result cleans up and throws NoEfiDataAvailable.
		/// </summary>
		private	void	GetImpData( bool forceSingleWordRead, out short[] efiData )
		{
			efiData = null;
			
			bool	byWord = forceSingleWordRead;
			
			UserCommandResponse response = SendUserCommand( DspOpCode.GET_IMP_DATA, new short[] { } );
			
			if( response.ResultCode == DspProgramReturnCode.Success )
			{
				if( !forceSingleWordRead )
				{
					// Read all the impedance values as a one block read.
					short[] impedanceReadResults;
					int readCntrAddress = GetMapAddress( "ImpReadCntr" );
					ReadRam( readCntrAddress, 1, out impedanceReadResults );
					
					if( impedanceReadResults[ 0 ] == 0x1F8 ) 
					{
						// Good read of the impedances.
						int ImpStart = GetMapAddress( "Ptable" ) + IMP_POSITION_IN_S2_IMAGE;
                        // 137 words are read so that the extra word after the 136 entries comes
                        // back in the same block.
                        ReadRam(ImpStart, 137, out efiData);
					}
					else
					{
						// Measurement failed waiting for a full read, or we only got a partial read.
						// Fall through to the by-word code by simply pretending the caller asked us to do that.
						byWord = true;
					}
				}

				// Fall through to byword read code
				if( byWord )
				{
					efiData = new short[ 137 ];
					
					// Read the Impedance memory from the implant
					short[] ramMap;
					BuildC2RamMap( out ramMap );

					// Each entry is read by writing its RamMap address to register 4 and reading
					// register 0x3f.
					for( int i = 0; i < 136; i++ )
					{
						short addr = ramMap[ i ];
						Write_ICS_Reg( 4, addr );
						short temp;
						Read_ICS_Reg( 0x3f, out temp ); 
						efiData[ i ] = temp;
					}

					short[] dataBuf;
					ReadRam( GetMapAddress( "ImpVPreading" ), 1, out dataBuf );
					// In word mode the 137th word comes from the "ImpVPreading" map address
					// instead of the block.
					efiData[ 136 ] = dataBuf[ 0 ];
				}
				
			}
			else
			{
				ImpedanceErrorCleanup();
				throw new ReadEfiException( ReadEfiFailureReason.NoEfiDataAvailable,
				                            String.Format( "Impedances failed reading back-tel data with SLP return code: {0}", response.ResultCode ) );

			}
		}
		
        /// <summary>
        /// Builds 16 rows of consecutive addresses, row r holding r entries, for 1 + 2 + … + 16 =
        /// 136 in total. Row r starts at 32 + 15r: row 1 is 47, row 2 is 62, 63, and row 3 is
        /// 77–79. For row 16, cnt2 gets 16 added, so it starts at 288 and runs to 303.
        /// </summary>
        private void BuildC2RamMap(out short[] RamMap)
        {
            RamMap = new short[136];

            int cnt = 16;
            int cnt2 = 16;

            int iArrayCounter = 0;
            int Ret = 0;

            while (Ret < 16)
            {

                cnt += 16;
                cnt2--;

                Ret++;

                if (Ret == 16)
                {
                    cnt2 += 16;
                }

                RamMap[iArrayCounter++] = (short)(cnt + cnt2);

                int i = 0;

                while (i < (Ret - 1))
                {
                    i++;

                    RamMap[iArrayCounter] = (short)(RamMap[iArrayCounter - 1] + 1);

                    iArrayCounter++;
                }
            }
        }
		
		/// <summary>
		/// Counts how often each value 0–511 appears among the 12 reads; the -1 placeholders and
		/// out-of-range values are skipped. Because of the &gt;= comparison, ties go to the highest
		/// value. Example: [5, 5, 7, 7, 7, -1, …] returns 7. A winner seen fewer than 3 times gives
		/// -1.
		/// </summary>
		private	int	FindMostEfiEntries( int[] RamDataArray )
		{
			// Base addr of the look up table
			var	I_TBL = new int[ 512 ];
			int counter,
			    ret, imax;

			for( int i = 0; i < 512; i++ )
			{
				I_TBL[ i ] = 0;
			}

			for( int i = 0; i < 12; i++ )
			{
				if( RamDataArray[ i ] >= 0 && RamDataArray[ i ] < 512 )
				{
					I_TBL[ RamDataArray[ i ] ]++;
				}
			}

			imax = 0;
			counter = 0;

			for( int i = 0; i < 512; i++ )
			{
				if( I_TBL[ i ] >= counter )
				{
					counter = I_TBL[ i ];
					imax = i;
				}
			}

			ret = -1;
			if( I_TBL[ imax ] >= 3 )
			{
				ret = imax;
			}

			return ( ret );
		}

        /// <summary>
        /// Allows the driver to set up different timeouts for certain opcodes.  This is needed because an impedance measurement may time out under some circumstances and
        /// a command timeout is not an appropriate indicator of this type of failure.
        /// </summary>
        /// <param name="command">The command about to be sent to the implant.</param>
        /// <returns>The pending policy to use for the command.</returns>
        protected override DspDriverBase.PendingPolicy GetPendingPolicy( short command )
        {
            // Opcodes with no matching case, including values outside EfiDspOpCode, fall to the
            // non-pending default.
            EfiDspOpCode dspOpCode = (EfiDspOpCode) command;
            switch (dspOpCode)
            {
                case EfiDspOpCode.START_IMPMEASURE:
					// START_IMPMEASURE uses the static GetImpDataPendingPollingDelay; the two read
					// opcodes below use the same timeout with zero delay.
					return new DspDriverBase.PendingPolicy( true, EfiDriverPendingTimeout, GetImpDataPendingPollingDelay );
							
                case EfiDspOpCode.GET_IMPMEASURE:
                case EfiDspOpCode.GET_IMPDATA:
					return new DspDriverBase.PendingPolicy( true, EfiDriverPendingTimeout, 0 );
            }
            return new DspDriverBase.PendingPolicy(false,0,0);
        }
		#endregion
		#region Internal Methods

		    /// <summary>
		    /// Returns without changes when there is no device chain, no implant alias, or no alias
		    /// impedance table.
		    /// </summary>
		    private	void	CheckForAliasedIcsImplantData( int[] efiData )
		    {
		        const int NumOfIcsElectrodes = 16;
		    
			    // When an implant with invalid data is aliased to look like a 16-contact implant, we can deduce its actual impedances
			    // from the data it is reporting.
			
			    if (DriverDeviceChain == null) 
				    return;
			
                ImplantAlias alias = GetImplantAlias();

			    if (alias == null || alias.AliasIdImpedances == null)
				    return;

			    int j = 0, k;
			
			    // Row i of the triangle holds i+1 entries starting at i(i+1)/2. Its first entry
			    // goes through MapImpedance and the rest through MapShort with k falling from i−1
			    // to 0. Example: row 2 maps index 3 with MapImpedance(2), then 4 with
			    // MapShort(2,1) and 5 with MapShort(2,0). Sixteen rows cover all 136 entries.
			    for( int i = 0; i < NumOfIcsElectrodes; i++ ) // outer loop for the triangular data layout 
			    {
				    for (k = i; k >= 0; k--) // inner loop for subtracting channels 
				    {
					    if (i == k) // finds the first element of each row of the triangle
						    efiData[j] = alias.MapImpedance(i, efiData[j]);
					    else
						    efiData[j] = alias.MapShort(i, k, efiData[j]);
			   
					    j++;  // increments the location in the array
				   }
			   }

		    }		
		    #endregion

        #endregion
	}
}
