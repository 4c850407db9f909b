/*
 * Builds eight folders of 32 filter INI files in a fresh temporary directory, runs
 * HiResDriver.WriteFilterResources over them into a resources file, and reads that file back. The
 * tests check set, channel and coefficient placement, the header and coefficient-count checks, and
 * FilterSetList's shape check. Each value Ini writes encodes folder, set, channel and index, so a
 * misplaced number shows. xUnit makes a new instance per test, so every test gets its own
 * directory, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Resources;
using Xunit;

namespace MelneTia.Components.AuditoryHardware.HiRes.Tests
{
    public class FilterResourceTests : IDisposable
    {
        private static readonly string[] Folders =
        {
            "BUTTERWORTH_LOG350Hz-5500Hz_6_17400Hz", "BUTTERWORTH_LOG250Hz-5500Hz_6_17400Hz",
            "Pantera_EAS_520Hz-5500Hz", "Pantera_EAS_690Hz-5500Hz", "Pantera_EAS_850Hz-5500Hz",
            "Pantera_EAS_1010Hz-5500Hz", "Pantera_EAS_1190Hz-5500Hz", "Pantera_EAS_1540Hz-5500Hz"
        };

        /// <summary>
        /// The GUID in "N" form gives each instance a distinct folder name.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "HiResFilters" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        // Folder f, set n, channel c: coefficient k = f*1000000 + n*10000 + c*100 + k, corners c*100 .. c*100+50.
        private static string Ini(int f, int n, int coefficientCount = 15, string header = "[Filter Coefficients]")
        {
            // Channels above n carry zeros. Only channel 1 takes coefficientCount values, so a
            // single count can be made wrong.
            Func<int, string> coefficients = c => string.Join(",",
                Enumerable.Range(0, c == 1 ? coefficientCount : 15).Select(k => c <= n ? f * 1000000 + n * 10000 + c * 100 + k : 0));
            // Every file has 32 coefficient lines and 32 corner lines, with channel c's corners at
            // c*100 and c*100+50.
            return header + "\n"
                + string.Concat(Enumerable.Range(1, 32).Select(c => c + "=" + coefficients(c) + "\n"))
                + "\n[Filter Corners]\n"
                + string.Concat(Enumerable.Range(1, 32).Select(c => c + "=" + c * 100 + "," + (c * 100 + 50) + "\n"));
        }

        private void WriteFolders(Func<int, int, string> ini)
        {
            for (int f = 0; f < Folders.Length; f++)
            {
                Directory.CreateDirectory(Path.Combine(root, Folders[f]));
                for (int n = 1; n <= 32; n++)
                {
                    // Files are named 01CH.INI to 32CH.INI, one per channel count n.
                    File.WriteAllText(Path.Combine(root, Folders[f], n.ToString("d2") + "CH.INI"), ini(f, n));
                }
            }
        }

        private void WriteResources()
        {
            HiResDriver.WriteFilterResources(root + Path.DirectorySeparatorChar, new ResourceWriter(Path.Combine(root, "f.resources")));
        }

        [Fact]
        public void WritesEveryFilterSetList()
        {
            WriteFolders((f, n) => Ini(f, n));
            WriteResources();

            using (var reader = new ResourceReader(Path.Combine(root, "f.resources")))
            {
                // Each resource is indexed by set, then channel, then the channel's values.
                var lists = reader.Cast<System.Collections.DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (int[][][])e.Value);
                Assert.Equal(8, lists.Count);
                int[][][] eas1540 = lists["FILTER_EAS_1540HZ"];
                Assert.Equal(32, eas1540.Length);
                Assert.Equal(5, eas1540[4].Length);
                // Set 5, channel 3: coefficient 7 = 7*1000000 + 5*10000 + 3*100 + 7 = 7050307,
                // followed by corners 300 and 350 at indexes 15 and 16. The set keeps only its 5
                // channels.
                Assert.Equal(new[] { 7050307, 300, 350 }, new[] { eas1540[4][2][7], eas1540[4][2][15], eas1540[4][2][16] });

                // FILTER_STANDARD comes from the first folder (f = 0). GetFilterSet counts from 1
                // and FilterChannel from 0, so channel 32 of set 32 gives 320000 + 3200 + 14.
                FilterChannel channel = new FilterSetList(lists["FILTER_STANDARD"]).GetFilterSet(32).FilterChannel(31);
                Assert.Equal(new[] { 323214, 3200, 3250 }, new[] { channel.Coefficient(14), channel.LowFrequencyCorner, channel.HighFrequencyCorner });
                // Wrapping a list and calling ToArray gives back equal arrays.
                Assert.Equal(lists["FILTER_EXTENDED_LOW"], new FilterSetList(lists["FILTER_EXTENDED_LOW"]).ToArray());
            }
        }

        [Fact]
        public void MissingHeaderIsRefused()
        {
            // Only file 03 of each folder has the wrong header.
            WriteFolders((f, n) => Ini(f, n, 15, n == 3 ? "[Coefficients]" : "[Filter Coefficients]"));
            Assert.Contains("'[Filter Coefficients]' is missing", Assert.Throws<AuditoryHardwareException>(() => WriteResources()).Message);
        }

        [Fact]
        public void WrongCoefficientCountIsRefused()
        {
            // Only folder 2, channel 1, is one coefficient short.
            WriteFolders((f, n) => Ini(f, n, f == 2 ? 14 : 15));
            Assert.Contains("Invalid number of coefficient entries", Assert.Throws<AuditoryHardwareException>(() => WriteResources()).Message);
        }

        [Fact]
        public void BadPackedFilterArrayIsRefused()
        {
            // This is one set with one channel of 16 values, whereas written channels carry 15
            // coefficients and two corners.
            Assert.Throws<ArgumentException>(() => new FilterSetList(new[] { new[] { new int[16] } }));
        }
    }
}
