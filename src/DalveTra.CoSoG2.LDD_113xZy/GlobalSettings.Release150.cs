namespace DalveTra.CoSoG2.LDD_113xZy
{
    /// <summary>
    /// global setting values
    /// </summary>
    public static class GlobalSettings
    {
        /// <summary>
        /// identification string
        /// </summary>
        public const string IdentificationString = "9023-LDD-113x G2    ";

        /// <summary>
        /// minimum firmware version
        /// </summary>
        public const float FirmwareVersionMin = 1.5f;

        /// <summary>
        /// maximum firmware version
        /// </summary>
        public const float FirmwareVersionMax = 1.59f;

        /// <summary>
        /// minimum firmware version for the FW Updater
        /// </summary>
        public const float FirmwareVersionFwUpdaterMin = 1.5f;

        /// <summary>
        /// maximum firmware version for the FW Updater
        /// </summary>
        public const float FirmwareVersionFwUpdaterMax = 1.59f;

        /// <summary>
        /// Like every public const here, this value is compiled into each assembly that reads it,
        /// so a change only takes effect once those assemblies are rebuilt.
        /// </summary>
        public const int BranchId = 0;
    }
}
