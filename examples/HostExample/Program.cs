using System;
using MelneTia.Components.AuditoryHardware;
using MelneTia.Components.AuditoryHardware.HiRes;
using MelneTia.Components.AuditoryHardware.Stubs;
using MelneTia.Components.Core;

namespace HostExample
{
    /// <summary>
    /// Does the fitting host's part: creates the driver named on the command line (HIRES or C2EFI) through
    /// HiResDriverFactory on a driver thread, connects it to the stand-in processor of the type named (in place of
    /// a real processor with implant), takes it online, runs it and takes it offline.
    /// Usage: HostExample C2EFI|HIRES [Milan|Koel|uKoel|Tekla|Naida|Wolverine|Cochlear]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string driverName = args.Length > 0 ? args[0] : "C2EFI";
            var processorType = (ProcessorType)Enum.Parse(typeof(ProcessorType), args.Length > 1 ? args[1] : "Milan", true);
            var processor = new StandInProcessor(processorType) { IcsId = 0x2a5b, TankVoltage = 12, Transimpedance = new int[16, 16] };
            for (int e = 0; e < 16; e++)
            {
                for (int k = 0; k < 16; k++)
                {
                    // 5 to 9.5 kOhm electrodes, coupling falling off with distance.
                    processor.Transimpedance[e, k] = e == k ? 5000 + 300 * e : Math.Max(1200 - 60 * Math.Abs(e - k), 0);
                }
            }
            processor.Transimpedance[5, 6] = processor.Transimpedance[6, 5] = 6400; // electrodes 5 and 6 shorted

            using (var driverThread = new InvokeQueueThread("Driver"))
            {
                DspDriverBase driver = new HiResDriverFactory().CreateDspDriver(driverName, driverThread);
                if (driver == null)
                {
                    Console.Error.WriteLine("No driver named " + driverName);
                    return 1;
                }
                driver.Connect(new DriverDeviceChain(processor));
                driver.BringOnline();

                var efiDriver = driver as EfiDriver;
                if (efiDriver != null)
                {
                    var efi = (CIIEfiData)efiDriver.MeasureEfi();
                    Console.WriteLine("EFI (ohms) read at RF level {0}:", efi.RFLevel);
                    for (int e = 0; e < efi.NumberOfElectrodes; e++)
                    {
                        for (int k = 0; k < efi.NumberOfElectrodes; k++)
                        {
                            Console.Write("{0,6}", efi[e, k]);
                        }
                        ShortsData shorts = efi.GetShorts(e);
                        Console.Write("   shorts ({0}):", shorts.Status);
                        for (int i = 0; i < shorts.Count; i++)
                        {
                            Console.Write(" {0}", shorts[i]);
                        }
                        Console.WriteLine();
                    }
                }
                else
                {
                    Console.WriteLine("ICS ID: 0x{0:x4}", driver.ImplantIcsID);
                    Console.WriteLine("Tank voltage: {0:F2} V", driver.GetTankVoltage());
                }
                driver.TakeOffline();
            }
            return 0;
        }
    }
}
