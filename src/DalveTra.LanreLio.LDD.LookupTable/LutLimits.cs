namespace DalveTra.LanreLio.LDD.LookupTable
{
    /// <summary>
    /// A class to specify the limits of a lookup table.
    /// </summary>
    public class LutLimits
    {
        /// <summary>
        /// Instance limits bound both the number of header columns and each instance number, so
        /// instances must lie in the same range as the column count.
        /// </summary>
        internal uint minInstances;
        internal uint maxInstances;
        /// <summary>
        /// Record limits are checked per table while parsing; the minimum applies when an empty
        /// cell or the end of the file ends the table.
        /// </summary>
        internal uint minRecordsCount;
        internal uint maxRecordsCount;

        /// <summary>
        /// A limit for 1.30x LUT files.
        /// </summary>
        public static readonly LutLimits LUT130x_LIMITS = new LutLimits(1, 1, 2, 1000);

        /// <summary>
        /// A limit for 1.321x LUT files.
        /// </summary>
        public static readonly LutLimits LUT1321_LIMITS = new LutLimits(1, 1, 2, 1000);

        /// <summary>
        /// Constructor of the limit class.
        /// </summary>
        /// <param name="minInstances">Minimum number of lookup tables.</param>
        /// <param name="maxInstances">Maximum number of lookup tables.</param>
        /// <param name="minRecordsCount">Minimum number of records in a lookup table.</param>
        /// <param name="maxRecordsCount">Maximum number of records in a lookup table.</param>
        public LutLimits(uint minInstances, uint maxInstances, uint minRecordsCount, uint maxRecordsCount)
        {
            this.minInstances = minInstances;
            this.maxInstances = maxInstances;
            this.minRecordsCount = minRecordsCount;
            this.maxRecordsCount = maxRecordsCount;
        }
    }
}
