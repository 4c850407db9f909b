using System;

namespace MelneTia.Components.AuditoryHardware.NP
{
    /// <summary>
    /// Implant (ICS) configuration of a HiRes (CII) program, as kept in the common structure.
    /// </summary>
    [Serializable]
    public class CIIStrategyIcsConfig : StrategyIcsConfig
    {
        public DacDischargeType DACdischarge { get; set; } = DacDischargeType.On;

        /// <summary>1 to short the electrodes during the zero phase, else 0.</summary>
        public Int16 ShortZero { get; set; }

        public IEConnectivityType IEconn { get; set; } = IEConnectivityType.Connected;

        /// <summary>1 for the implant's high compliance mode, else 0.</summary>
        public Int16 HighComplianceMode { get; set; }

        /// <summary>Implant ID, high word as the implant keeps it.</summary>
        public Int16 ICSID_High { get; set; }

        /// <summary>Implant ID, low word as the implant keeps it.</summary>
        public Int16 ICSID_Low { get; set; }

        /// <summary>1 when the case is the second indifferent electrode, else 0.</summary>
        public Int16 CaseIE2 { get; set; }
    }
}
