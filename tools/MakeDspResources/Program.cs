using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Resources;
using MelneTia.Components.AuditoryHardware;
using MelneTia.Components.AuditoryHardware.HiRes;

namespace MakeDspResources
{
    /// <summary>
    /// Writes a blank placeholder DSP image (version 2.2.0, 256 zero words) and its symbol map for each processor
    /// into a folder "images" and builds the Sgs1672DspResources resource from them with HiResDriver.WriteResourceFile.
    /// Usage: MakeDspResources OUTPUT.resources
    /// </summary>
    public static class Program
    {
        private const string Version = "2.2.0";
        private const int ImageWords = 256;
        /// <summary>
        /// Each Wolverine DSP gets its own X and Y map.
        /// </summary>
        private const int WolverineDspCount = 2;

        // Every symbol the drivers look up, at non-overlapping decimal addresses (Ptable + 368 + 137 words fit below 0x2200).
        private static readonly string[] Map =
        {
            "Channels=4096", "MapWeights=4352", "HWrect=4608", "ScaleOneEnv=4624", "FiltIn=4640", "FiltOut=4672",
            "ScratchPad=4864", "ImpReadCntr=4896", "ImpVPreading=4897", "MeasImpFlag=4898", "Ptable=8192"
        };

        /// <summary>
        /// These go to the Y maps and every other symbol to the X maps.
        /// </summary>
        private static readonly string[] YMemorySymbols = { "FiltIn", "FiltOut" };

        public static void Main(string[] args)
        {
            // Resolved before the current directory changes, so a relative output path refers to
            // where the tool was started. A missing argument throws.
            string output = Path.GetFullPath(args[0]);
            string work = Path.Combine(Path.GetTempPath(), "MakeDspResources-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(work, "images"));
            // B2X files are written too, so Close can load the Wolverine image from them.
            foreach (string suffix in new[] { "PSP", "BTE", "Auria", "TKL", "NEP", "B2X" })
            {
                string name = Path.Combine(work, "images", "sgs1672_" + suffix);
                File.WriteAllLines(name + ".img", new[] { Version }.Concat(Enumerable.Repeat("0000", ImageWords)));
                File.WriteAllLines(name + ".map", Map);
            }
            string previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = work; // keeps the recorded source file names relative
            HiResDriver.WriteResourceFile("images", new Writer(new ResourceWriter(output), "images"));
            Environment.CurrentDirectory = previous; // the work folder can't be deleted while it is the current directory
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Passes entries to the real writer; on Close it first adds what WriteResourceFile does not write: the
        /// Wolverine (B2X) image entries and the X and Y maps of each Wolverine DSP.
        /// </summary>
        private sealed class Writer : IResourceWriter
        {
            private readonly IResourceWriter writer;
            private readonly string folder;

            public Writer(IResourceWriter writer, string folder)
            {
                this.writer = writer;
                this.folder = folder;
            }

            public void AddResource(string name, string value)
            {
                writer.AddResource(name, value);
            }

            public void AddResource(string name, object value)
            {
                writer.AddResource(name, value);
            }

            public void AddResource(string name, byte[] value)
            {
                writer.AddResource(name, value);
            }

            public void Close()
            {
                short[] image;
                NameValueCollection map;
                string fileName;
                // Reads "images" relative to the current directory, so this must run while that is
                // still the work folder. The driver is made only to parse the files.
                DspProgramInfo program = new HiResDriver(null).GetImageFromFile(folder, ProcessorInfo.FindByType(ProcessorType.Wolverine), out image, out map, out fileName);
                writer.AddResource(Resources.ImageName(ProcessorType.Wolverine), "SGS1672_B2X");
                writer.AddResource("SGS1672_B2X_SOURCE_FILE", fileName);
                writer.AddResource("SGS1672_B2X", image);
                writer.AddResource("SGS1672_B2X_MAP", map);
                writer.AddResource("SGS1672_B2X_VERSION", program.Version.ToString());

                var x = new NameValueCollection[WolverineDspCount];
                var y = new NameValueCollection[WolverineDspCount];
                for (int dsp = 0; dsp < WolverineDspCount; dsp++)
                {
                    x[dsp] = new NameValueCollection();
                    y[dsp] = new NameValueCollection();
                    // Both DSPs get identical addresses taken from the one map.
                    foreach (string symbol in map.AllKeys)
                    {
                        (YMemorySymbols.Contains(symbol) ? y[dsp] : x[dsp]).Add(symbol, map[symbol]);
                    }
                }
                writer.AddResource("sgs1672Wolverine_B2X_X_MAP", x);
                writer.AddResource("sgs1672Wolverine_B2X_Y_MAP", y);
                // Comes last: closing the ResourceWriter writes the file, and no entry can be
                // added afterwards.
                writer.Close();
            }

            public void Generate()
            {
                writer.Generate();
            }

            public void Dispose()
            {
                writer.Dispose();
            }
        }
    }
}
