using System.Collections;


namespace MelneTia.Components.AuditoryHardware.HiRes
{
    /// <summary>
    ///   Provides data associated with shorts.
    /// </summary>
    public sealed class ShortsData
    {
        /// <summary>
        /// This is the same list instance held in the cache of CIIEfiData. Recalculation creates
        /// new lists, so this object keeps the results it was built with.
        /// </summary>
        private ArrayList data;
        private int electrodeNumber;
        private ShortsStatus status;

        /// <summary>
        ///   Provides access to the shorts for a given electrode.
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     This class is used to transmit the shorted electrode numbers from the <see cref="CIIEfiData" /> class.
        ///   </para>
        /// </remarks>
        internal ShortsData(ArrayList data, int electrodeNumber, ShortsStatus status)
        {
            this.data = data;
            this.electrodeNumber = electrodeNumber;
            this.status = status;
        }


        /// <summary>
        ///   Gets the operational status of the shorts.
        /// </summary>
        public ShortsStatus Status
        {
            get { return status; }
        }


        /// <summary>
        ///   Gets the number of shorted electrodes.
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     This is the number of channels that are shorted to the requested channel.
        ///   </para>
        /// </remarks>
        public int Count
        {
            // This is zero whenever Status is not Valid, because the lists are only filled after
            // both checks pass.
            get { return data.Count; }
        }


        /// <summary>
        ///   Provides access to the various shorted electrodes.
        /// </summary>
        /// <remarks>
        ///   <para>
        ///     This indexer is used to access the shorted electrode numbers.
        ///   </para>
        /// </remarks>
        public int this[int index]
        {
            // Elements are boxed ints. An index outside 0 to Count - 1 throws
            // ArgumentOutOfRangeException.
            get { return (int) data[index]; }
        }
    }
}
