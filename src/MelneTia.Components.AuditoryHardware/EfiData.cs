namespace MelneTia.Components.AuditoryHardware
{
    /// <summary>
    /// Result of an electrode impedance (EFI) measurement: the symmetric matrix of the values measured between
    /// each pair of electrodes; its diagonal holds each electrode's own impedance.
    /// </summary>
    public abstract class EfiData
    {
        private readonly int[,] data;

        protected EfiData(int numberOfElectrodes)
        {
            data = new int[numberOfElectrodes, numberOfElectrodes];
        }

        /// <summary>Number of electrodes; the matrix is this many rows by this many columns.</summary>
        public int NumberOfElectrodes
        {
            get { return data.GetLength(0); }
        }

        /// <summary>RF level the measurement was read at.</summary>
        public int RFLevel { get; set; }

        /// <summary>Impedance of <paramref name="electrode"/> (0-based): the matrix diagonal.</summary>
        public int this[int electrode]
        {
            get { return data[electrode, electrode]; }
        }

        /// <summary>Value measured between electrodes <paramref name="row"/> and <paramref name="column"/> (0-based).</summary>
        public int this[int row, int column]
        {
            get { return data[row, column]; }
        }

        /// <summary>Sets the value between two electrodes, in both halves of the matrix.</summary>
        protected void SetDataValue(int row, int column, int value)
        {
            data[row, column] = value;
            data[column, row] = value;
        }
    }
}
