using System;
using System.Collections;


namespace MelneTia.Components.AuditoryHardware.HiRes
{
    /// <summary>
    ///   Specific class used to represent the results of an electrode
    ///   impedance measurement from the CII/HiRes/1.2 processors.
    /// </summary>
    public sealed class CIIEfiData : EfiData
    {
        private const int MinRequiredShortsImpedance = 500;
        private const int MinValidImpedance = 1000;
        private const int MaxValidImpedance = 30000;

        /// <summary>
        /// 136 = 16 * 17 / 2: one value per electrode pair in the lower triangle, including each
        /// electrode paired with itself.
        /// </summary>
        private const int PackedEfiArraySize = 136;
        private const int CIIElectrodeCount = 16;

        private ShortsStatus status;
        private ArrayList [] shorts;


        private CIIEfiData()
            : this(EmptyPackedArray(), false)
        {
        }

        /// <summary>
        /// Sized to PackedEfiArraySize so that the constructor's length check accepts it.
        /// </summary>
        private static int [] EmptyPackedArray()
        {
            var tmp = new int [PackedEfiArraySize];

            for (int i = 0; i < PackedEfiArraySize; i++)
            {
                tmp [i] = 0;
            }

            return tmp;
        }



        private void Poke(int electrodeRow, int electrodeColumn, int value)
        {
            SetDataValue(electrodeRow, electrodeColumn, value);

            //
            // Note that setting any electrode will force
            // a recalculation of the shorts.
            //
            shorts = null;
        }


        /// <summary>
        ///   Used to create an instance of this class from
        ///   the low level communication interface.
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     Note that the packed array is expected to contain 136 values.
        ///   </para>
        /// </remarks>
        internal CIIEfiData(int [] packedEfiArray, bool remapForInvertedGemini = false)
            : base(CIIElectrodeCount)
        {
            if (packedEfiArray == null)
            {
                throw new ArgumentNullException("packedEfiArray", "Invalid EFI data.");
            }

            if (packedEfiArray.Length != PackedEfiArraySize)
            {
                throw new ArgumentException("Invalid EFI data.", "packedEfiArray.Length");
            }

            // Values are read row by row, with the diagonal first and then descending columns.
            // Index 0 is (0,0), index 1 is (1,1), index 2 is (1,0) and index 3 is (2,2). Row n
            // uses n+1 values, so all 136 are consumed.
            int sourcePokeIndex = 0;

            for (int currentElectrodeIteration = 0; currentElectrodeIteration < NumberOfElectrodes; ++currentElectrodeIteration)
            {
                for (int innerElectrodeIteration = currentElectrodeIteration; innerElectrodeIteration >= 0; --innerElectrodeIteration)
                {
                    int channel = MapElectrodeToChannel(currentElectrodeIteration, remapForInvertedGemini);
                    int otherChannel = MapElectrodeToChannel(innerElectrodeIteration, remapForInvertedGemini);

                    SetDataValue(channel, otherChannel, packedEfiArray [sourcePokeIndex++]);
                }
            }
        }

        /// <summary>
        /// With remapping, electrodes 0 to 7 are reversed (0 to 7, 7 to 0). Electrodes from 8
        /// upward are returned unchanged.
        /// </summary>
        private int MapElectrodeToChannel(int electrodeIndex, bool remapForGemini)
        {
            if (remapForGemini && electrodeIndex >= 0 && electrodeIndex <= 7)
            {
                return 7 - electrodeIndex;
            }
            else
            {
                return electrodeIndex;
            }
        }


        /// <summary>
        ///   Provides access to the EFI data for a given electrode.
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     The returned object provides the application with information
        ///     and data associated with a shorted electrode pair.
        ///   </para>
        /// </remarks>        
        public ShortsData GetShorts(int electrodeNumber)
        {
            // Results stay cached until Poke clears them, so the status is recomputed at most once
            // per change. An electrodeNumber outside the array throws IndexOutOfRangeException.
            if (shorts == null)
            {
                status = CalculateShorts();
            }

            //
            // Return the corresponding shorts data
            // as a wrapper class.
            //
            return new ShortsData(shorts [electrodeNumber], electrodeNumber, status);
        }


        private ShortsStatus CalculateShorts()
        {
            // The lists are created before any early return, so an invalid status still leaves an
            // empty list for every electrode.
            shorts = new ArrayList [NumberOfElectrodes];

            for (int i = 0; i < NumberOfElectrodes; ++i)
            {
                shorts [i] = new ArrayList();
            }

            int j;

            //
            // Sanity check (since CII does Gemini by adding impedances rather than "Parallel")
            //
            for (j = 0; j < NumberOfElectrodes; ++j)
            {
                // After this check every diagonal term is at least 500, which also keeps the
                // divisors in the ratio step nonzero.
                if (this [j] < MinRequiredShortsImpedance)
                {
                    return ShortsStatus.ImpedancesTooLow;
                }
            }

            //
            // These should all be >= 0.
            //
            int [,] result = new int [NumberOfElectrodes, NumberOfElectrodes];

            for (int i = 0; i < NumberOfElectrodes; ++i)
            {
                // This median is the background coupling for row i. Subtracting it below leaves
                // only the excess, clamped at zero.
                int medianInteraction = CalculateMedianInteraction(i);

                for (j = i; j < NumberOfElectrodes; ++j)
                {
                    if (i != j)
                    {
                        result [i, j] = Math.Max(this [i, j] - medianInteraction, 0);
                        result [j, i] = result [i, j];
                    }
                    else
                    {
                        result [i, i] = Math.Max(this [i], 0);
                    }
                }
            }

            //
            // This check detects any electrode whose coupling to another electrode is
            // significantly different than its coupling to itself.
            //
            // The data has some natural variation around this measurement, so the factor controls the
            // percent rejection of the result.
            //
            for (int i = 0; i < NumberOfElectrodes - 1; ++i)
            {
                for (j = i + 1; j < NumberOfElectrodes; ++j)
                {
                    // With diagonals of 2000 and 3000, any off-diagonal above 2800 rejects the
                    // whole data set.
                    if (result [i, j] > Math.Min(result [i, i], result [j, j]) * 1.4)
                    {
                        return ShortsStatus.EfiDataDisplaced;
                    }
                }
            }

            //
            // Look at ratios
            //
            for (int i = 0; i < NumberOfElectrodes - 1; ++i)
            {
                for (j = i + 1; j < NumberOfElectrodes; ++j)
                {
                    // computed = r_ij / sqrt(r_ii * r_jj). For example, 3000 / sqrt(4000 * 4000) =
                    // 0.75 is within 0.5 of 1 and counts as a short.
                    double computed = Math.Sqrt(Math.Pow(result [i, j], 2) / result [i, i] / result [j, j]);

                    if ((Math.Abs(1 - computed) < 0.5) && (result [i, i] < MaxValidImpedance) && (result [j, j] < MaxValidImpedance))
                    {
                        // Pairs are visited with i ascending and then j ascending, so each list
                        // ends up in ascending electrode order.
                        shorts [i].Add(j);
                        shorts [j].Add(i);
                    }
                }
            }

            return ShortsStatus.Valid;
        }


        private int CalculateMedianInteraction(int selectedElectrode)
        {
            // The electrode and its adjacent neighbours are excluded. The end electrodes have only
            // one neighbour, which gives 14 samples instead of 13.
            int sampleCount = (selectedElectrode == 0 || selectedElectrode == NumberOfElectrodes - 1) ? NumberOfElectrodes - 2 : NumberOfElectrodes - 3;

            var list = new int [sampleCount];
            int listIndex = 0;

            for (int i = 0; i < NumberOfElectrodes; ++i)
            {
                if (i < selectedElectrode - 1 || i > selectedElectrode + 1)
                {
                    list [listIndex++] = this [selectedElectrode, i];
                }
            }

            Array.Sort(list);

            if (sampleCount % 2 == 0)
            {
                // For 14 samples this averages sorted entries 6 and 7, truncating by integer
                // division. For 13 samples it takes entry 6.
                return (list [sampleCount / 2 - 1] + list [sampleCount / 2]) / 2;
            }
            else
            {
                return list [(sampleCount - 1) / 2];
            }
        }
    }
}
