namespace MelneTia.Components.AuditoryHardware.HiRes
{
    /// <summary>
    /// This encumerated type defines the different types of DSP messages
    /// The definition of the types is based on the IC design
    /// </summary>
    public enum EfiDspOpCode : int
    {
        /// <summary>
        /// Start impedance measurement command.
        /// </summary>
        START_IMPMEASURE = 244,

        /// <summary>
        /// Get impedance measurement status command.
        /// </summary>
        GET_IMPMEASURE = 245,

        /// <summary>
        /// Get impedance data command.
        /// </summary>
        GET_IMPDATA = 246,

        /// <summary>
        /// DSP op code enum for Dump Efi Data Btel
        /// </summary>
        Done_With_Imp_Btel = 247
    }
}
