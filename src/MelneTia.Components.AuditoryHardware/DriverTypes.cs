using System;
using MelneTia.Components.Core;

namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>Identity and version of a driver.</summary>
    public class DriverInfo
    {
        public DriverInfo(string id, int majorVersion, int minorVersion, int build, string name, string description)
        {
            Id = id;
            Version = new Version(majorVersion, minorVersion, build);
            Name = name;
            Description = description;
        }

        public string Id { get; private set; }

        public Version Version { get; private set; }

        public string Name { get; private set; }

        public string Description { get; private set; }
    }

    /// <summary>A DSP program image: its version.</summary>
    public class DspProgramInfo
    {
        public DspProgramInfo(Version version)
        {
            Version = version;
        }

        public Version Version { get; private set; }
    }

    /// <summary>Section tags of a driver section image.</summary>
    public enum DRIVER_SECTION
    {
        DRIVER_CIS = 0x0003,
        DRIVER_RESERVED_SETTING = 0x0100,
        DRIVER_END_OF_SEC = 0xFFFF
    }

    /// <summary>Base of a driver's section of a program slot.</summary>
    public abstract class DriverSectionData
    {
    }

    /// <summary>Positive and negative stimulation peaks of each channel.</summary>
    public class StimulationPeakData
    {
        public StimulationPeakData(int numberOfChannels, short[] positivePeaks, short[] negativePeaks)
        {
            NumberOfChannels = numberOfChannels;
            PositivePeaks = positivePeaks;
            NegativePeaks = negativePeaks;
        }

        public int NumberOfChannels { get; private set; }

        public short[] PositivePeaks { get; private set; }

        public short[] NegativePeaks { get; private set; }
    }

    /// <summary>Creates the drivers of one plug-in.</summary>
    public interface IDspDriverFactory
    {
        DspDriverBase CreateDspDriver(DspProgramInfo programInfo, InvokeQueueThread driverThread);

        DspDriverBase CreateDspDriver(string driverType, InvokeQueueThread driverThread);

        DspDriverBase CreateDspDriver(Type driverType, InvokeQueueThread driverThread);
    }

    /// <summary>Something that is told which ear the Hi side is.</summary>
    public interface IPalioSideAssignment
    {
        PalioHiSide AssignedHiSide { get; set; }
    }

    /// <summary>Names of the entries of the DSP image resources.</summary>
    public static class Resources
    {
        /// <summary>The entry that holds the name of the image that <paramref name="processorType"/> runs.</summary>
        public static string ImageName(ProcessorType processorType)
        {
            return "IMAGE_NAME_" + ((int)processorType).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
