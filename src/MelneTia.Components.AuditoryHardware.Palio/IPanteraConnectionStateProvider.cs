namespace MelneTia.Components.AuditoryHardware.Palio
{
    /// <summary>
    /// Connection state of a Pantera-like processor: whether it addresses the implant by its alternate ICS ID,
    /// and whether a ComPilot is linked to its Palio.
    /// </summary>
    public interface IPanteraConnectionStateProvider
    {
        bool AlternateIcsIdEnabled { get; }

        bool IsComPilotLinked();
    }
}
