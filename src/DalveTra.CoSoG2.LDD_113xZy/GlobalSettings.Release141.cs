/*
 * Constants for this release build: a device identification string, firmware version bounds for
 * the device and its updater, and a branch number.
 */
namespace DalveTra.CoSoG2.LDD_113xZy
{
    public static class GlobalSettings
    {
        public const string IdentificationString = "9023-LDD-113x G2    ";

        public const float FirmwareVersionMin = 1.4f;
        public const float FirmwareVersionMax = 1.49f;

        public const float FirmwareVersionFwUpdaterMin = 1.4f;
        public const float FirmwareVersionFwUpdaterMax = 1.49f;

        public const int BranchId = 0;
    }
}
