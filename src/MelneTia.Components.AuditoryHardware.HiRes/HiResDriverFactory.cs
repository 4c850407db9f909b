namespace MelneTia.Components.AuditoryHardware.HiRes
{
    using System;
    using MelneTia.Components.Core;

    /// <summary>
    /// Driver Factory for HiRes DSP Driver Types.
    /// </summary>
    public class HiResDriverFactory : IDspDriverFactory, IPalioSideAssignment
    {
        /// <summary>
        /// Factory method that creates driver instance.
        /// </summary>
        /// <param name="programInfo">DSP Program information.</param>
        /// <param name="driverThread">Thread on which the driver should be instantiated in.</param>
        /// <returns>Driver Instance.</returns>
        public DspDriverBase CreateDspDriver(DspProgramInfo programInfo, InvokeQueueThread driverThread)
        {
            return null;
        }

        /// <summary>
        /// Factory method that creates driver instance.
        /// </summary>
        /// <param name="driverType">Name of the driver type.</param>
        /// <param name="driverThread">Thread on which the driver should be instantiated in.</param>
        /// <returns>Driver Instance.</returns>
        public DspDriverBase CreateDspDriver(string driverType, InvokeQueueThread driverThread)
        {
            // Matching ignores case and surrounding whitespace, and the invariant culture keeps
            // upper-casing independent of the machine locale. A null driverType throws here.
            switch (driverType.Trim().ToUpper(System.Globalization.CultureInfo.InvariantCulture))
            {
                case "HIRES":
                // Both names select the same driver.
                case "SGS1672":
                    // Without a thread the driver is built directly; with one, a proxy is created
                    // by type name, so this string must match the proxy assembly. AssignedHiSide
                    // is read now, so set it first.
                    return driverThread == null ? new HiResDriver(null, AssignedHiSide) : (DspDriverBase)Reflector.CreateInstance("MelneTia.Components.AuditoryHardware.HiRes.Proxies.HiResDriver,AuditoryHardware.HiResDriver.Proxies", typeof(HiResDriver), new object[] { driverThread, AssignedHiSide });

                case "C2EFI":
                    return driverThread == null ? new EfiDriver(null, AssignedHiSide) : (DspDriverBase)Reflector.CreateInstance("MelneTia.Components.AuditoryHardware.HiRes.Proxies.EfiDriver,AuditoryHardware.HiResDriver.Proxies", typeof(EfiDriver), new object[] { driverThread, AssignedHiSide });

                // Unknown names return null instead of throwing.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Gets or sets the assigned hi side.
        /// </summary>
        public PalioHiSide AssignedHiSide { get; set; }

        /// <summary>
        /// Factory method that creates driver instance.
        /// </summary>
        /// <param name="driverType">Type of the driver.</param>
        /// <param name="driverThread">Thread on which the driver should be instantiated in.</param>
        /// <returns>Driver Instance.</returns>
        public DspDriverBase CreateDspDriver(Type driverType, InvokeQueueThread driverThread)
        {
            return null;
        }
    }
}
