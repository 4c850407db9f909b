namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// Op codes of the user commands that the SGS1672 DSP program accepts.
    /// </summary>
    public static class DspOpCode
    {
        public const short START_STIM = 0x60;
        public const short STOP_STIM = 0x61;
        public const short SET_RF = 0x62;
        public const short RESET_INT_STATUS = 0x63;
        public const short SET_POWER_MODE = 0x64;
        public const short SET_HI_SIDE = 0x65;
        public const short GET_LOCK_STATUS = 0x66;
        public const short GET_COMMAND_STATUS = 0x67;
        public const short READ_RAM = 0x70;
        public const short SET_GENERIC_STRUCTURE = 0x72;
        public const short GET_GENERIC_STRUCTURE = 0x73;
        public const short SET_S2_REG = 0x80;
        public const short GET_S2_REG = 0x81;
        public const short WriteHiResICSRegCmd = SET_S2_REG;
        public const short ReadHiResICSRegCmd = GET_S2_REG;
        public const short ReadTankVoltageCmd = 0x82;
        public const short DspiReadScratchpadCmd = 0x83;
        public const short ReadPalioStatusCmd = 0x90;
        public const short READ_IMP_PARAMS = 0xf5;
        public const short GET_IMP_DATA = 0xf6;
    }

    /// <summary>
    /// Result codes of the DSP program's user commands.
    /// </summary>
    public enum DspProgramReturnCode : short
    {
        Success = 0,
        Pending = 1,
        Failure = 2,
        InvalidCommand = 3,
        InvalidArgument = 4,
        BackTelStimModeInactive = 5,
        BackTelS2LockNotDetected = 6,
        BackTelS2LockLost = 7,
        BackTelImpedancesNotMeasured = 8
    }

    /// <summary>
    /// What the DSP answered to a user command: its result code, the words it returned and whether the implant
    /// was locked when the command ran.
    /// </summary>
    public class UserCommandResponse
    {
        public UserCommandResponse(short command, DspProgramReturnCode resultCode, short[] returnData, bool locked)
        {
            Command = command;
            ResultCode = resultCode;
            ReturnData = returnData ?? new short[0];
            Locked = locked;
        }

        public short Command { get; private set; }

        public DspProgramReturnCode ResultCode { get; private set; }

        public short[] ReturnData { get; private set; }

        public bool Locked { get; private set; }

        public short this[int index]
        {
            get { return ReturnData[index]; }
        }

        public bool HasValidResult(bool requireSuccess, bool requireReturnData)
        {
            return (!requireSuccess || ResultCode == DspProgramReturnCode.Success) &&
                   (!requireReturnData || ReturnData.Length > 0);
        }
    }
}
