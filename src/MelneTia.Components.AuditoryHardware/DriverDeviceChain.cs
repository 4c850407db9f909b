using System.Collections.Specialized;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// The device at the end of a driver's device chain: the sound processor's DSP, with its implant behind it.
    /// </summary>
    public interface IDspDevice
    {
        ProcessorType ProcessorType { get; }

        /// <summary>Loads the DSP program image; the symbol map tells where the image keeps its variables.</summary>
        void LoadImage(short[] image, NameValueCollection symbolMap);

        UserCommandResponse Execute(short command, short[] arguments);
    }

    /// <summary>
    /// The chain from a driver to the processor it is connected to.
    /// </summary>
    public class DriverDeviceChain
    {
        public DriverDeviceChain(IDspDevice device)
        {
            Device = device;
            ConnectedProcessor = ProcessorInfo.FindByType(device.ProcessorType);
        }

        public IDspDevice Device { get; private set; }

        public ProcessorInfo ConnectedProcessor { get; private set; }

        public ProcessorType ConnectedProcessorType
        {
            get { return ConnectedProcessor.Type; }
        }
    }
}
