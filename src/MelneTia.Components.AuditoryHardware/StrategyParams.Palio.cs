using MelneTia.Components.AuditoryHardware.Palio;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>The processor features of a program (LEDs of Naida-based processors).</summary>
    public partial class StrategyParams
    {
        public ProcessorFeaturesSet ProcessorFeaturesSet { get; set; } = new ProcessorFeaturesSet();
    }
}
