namespace MelneTia.Components.AuditoryHardware.HiRes
{
    /// <summary>
    /// Status of the short-circuit measurement in the EFI data.
    /// </summary>
    public enum ShortsStatus : int
    {
        /// <summary>
        /// Starts at 1, so default 0 is no member; later values follow implicitly.
        /// </summary>
        Valid = 1,
        ImpedancesTooLow,
        EfiDataDisplaced
    }
}
