/*
 * Checks CIIEfiData against small synthetic 16x16 impedance matrices. Pack flattens a matrix into
 * the 136-value layout the constructor takes. Efi builds a baseline of 5000 on the diagonal and
 * 100 elsewhere, with one pair changed. The tests read GetShorts status and partners, the
 * reordering chosen by the constructor's second argument, and the argument checks.
 */
using System;
using Xunit;

namespace MelneTia.Components.AuditoryHardware.HiRes.Tests
{
    public class EfiAnalysisTests
    {
        // Packs a 16x16 matrix in the order CIIEfiData reads it: row r, columns r down to 0.
        private static int[] Pack(Func<int, int, int> matrix)
        {
            // Row r holds r + 1 entries, so 16 rows give 16 * 17 / 2 = 136 values. Column c of row
            // r lands at index r(r+1)/2 + (r - c), so (2,0) is at 5.
            var packed = new int[136];
            int k = 0;
            for (int r = 0; r < 16; r++)
            {
                for (int c = r; c >= 0; c--)
                {
                    packed[k++] = matrix(r, c);
                }
            }

            return packed;
        }

        // 5000 ohm electrodes, 100 ohm coupling, with one pair's entry overridden.
        private static CIIEfiData Efi(int a, int b, int value)
        {
            // Pack only reads c <= r, so testing both orders lets a and b be given either way
            // round. When a == b, a diagonal value is replaced.
            return new CIIEfiData(Pack((r, c) => (r == a && c == b) || (r == b && c == a) ? value : r == c ? 5000 : 100));
        }

        [Fact]
        public void NoShortsWhenOnlyCommonCoupling()
        {
            // The diagonal is already 5000, so the matrix is left at the baseline.
            ShortsData shorts = Efi(0, 0, 5000).GetShorts(3);
            Assert.Equal(ShortsStatus.Valid, shorts.Status);
            Assert.Equal(0, shorts.Count);
        }

        [Fact]
        public void CoupledPairIsShorted()
        {
            CIIEfiData efi = Efi(3, 4, 5000);
            ShortsData shorts = efi.GetShorts(4);
            Assert.Equal(ShortsStatus.Valid, shorts.Status);
            Assert.Equal(1, shorts.Count);
            Assert.Equal(3, shorts[0]);
            // A short is reported from either electrode of the pair, and a third electrode sees
            // none.
            Assert.Equal(4, efi.GetShorts(3)[0]);
            Assert.Equal(0, efi.GetShorts(5).Count);
        }

        [Fact]
        public void LowImpedanceStopsTheAnalysis()
        {
            // Only electrode 9 is too low, yet the status comes back for a query about electrode
            // 0.
            Assert.Equal(ShortsStatus.ImpedancesTooLow, Efi(9, 9, 499).GetShorts(0).Status);
        }

        [Fact]
        public void CouplingAboveOwnImpedanceIsDisplaced()
        {
            // Coupling of 9000 is above both electrodes' own 5000.
            Assert.Equal(ShortsStatus.EfiDataDisplaced, Efi(0, 5, 9000).GetShorts(0).Status);
        }

        [Fact]
        public void GeminiRemapReversesTheFirstEightElectrodes()
        {
            // Only c <= r is packed, so entry (r, c) holds 100r + c. With the flag set, electrodes
            // 0-7 map to 7-0: efi[5, 9] reads stored (9, 2) = 902, while 12 and 10 keep their
            // places.
            var efi = new CIIEfiData(Pack((r, c) => r == c ? 1000 + r : 100 * r + c), true);
            Assert.Equal(1000, efi[7]);
            Assert.Equal(1007, efi[0]);
            Assert.Equal(1012, efi[12]);
            Assert.Equal(902, efi[5, 9]);
            Assert.Equal(902, efi[9, 5]);
            Assert.Equal(1210, efi[12, 10]);
        }

        [Fact]
        public void BadPackedArrayIsRefused()
        {
            Assert.Throws<ArgumentNullException>(() => new CIIEfiData(null));
            // 135 is one value short of the packed triangle.
            Assert.Throws<ArgumentException>(() => new CIIEfiData(new int[135]));
        }
    }
}
