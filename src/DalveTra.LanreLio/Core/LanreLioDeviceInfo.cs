/*
 * Holds identity details of a device and fills them in by querying it. The info string is compared
 * exactly, trailing spaces included, against a fixed set of known strings. On a match, the type
 * and serial numbers are read through a LanreLioBasicCmd built from the query set, and a display
 * name and flags are derived from the type number. Any other string leaves the details unset,
 * which ToString reports.
 */
namespace DalveTra.LanreLio.Core;

public class LanreLioDeviceInfo
{
    public int DeviceTypeNr { get; set; }

    public string DeviceName { get; set; }

    public int SerialNumber { get; set; }

    public byte DeivceAddress { get; set; }

    public string InfoString { get; set; }

    public bool DetailsAvailable { get; set; }

    public bool NeedsServiceChangeSpeed { get; set; }

    public static void UpdateDetailsFromInfoString(LanreLioQuerySet querySet, LanreLioDeviceInfo device)
    {
        // Unmatched strings leave DetailsAvailable false and every other field as it was.
        switch (device.InfoString)
        {
            case "8065-TEC SW G01     ":
            case "8063-LDD SW G01     ":
            case "8144-LDD-130X G1    ":
            case "8157-LDD-AN-LIN  G01":
            case "9023-LDD-113x G2    ":
                UpdateDetailsForStandardDevices(querySet, device);
                break;
        }
    }

    /// <summary>
    /// A new device for infoString; its details are read at the query set's default device address.
    /// </summary>
    public static LanreLioDeviceInfo UpdateDetailsFromInfoString(LanreLioQuerySet querySet, string infoString)
    {
        var device = new LanreLioDeviceInfo { InfoString = infoString, DeivceAddress = querySet.DefaultDeviceAddress };
        UpdateDetailsFromInfoString(querySet, device);
        return device;
    }

    private static void UpdateDetailsForStandardDevices(LanreLioQuerySet querySet, LanreLioDeviceInfo device)
    {
        LanreLioBasicCmd cmd = new LanreLioBasicCmd(querySet);
        // Both reads use the device's own address, so DeivceAddress must be set before this call.
        device.DeviceTypeNr = cmd.GetINT32Value(device.DeivceAddress, 100, 1);
        device.SerialNumber = cmd.GetINT32Value(device.DeivceAddress, (ushort)ParID.DeviceSerialNumber, 1);

        string deviceTypeName = device.DeviceTypeNr switch
        {
            1089 or /*TEC-1089*/ 1090 or /*TEC-1090*/ 1091 or /*TEC-1091*/ 1092 or /*TEC-1092*/ 1122 or /*TEC-1122*/ 1123 or /*TEC-1123*/ 1161 or /*TEC-1161*/ 1162 or /*TEC-1162*/ 1163 or /*TEC-1163*/ 1166 or /*TEC-1166*/ 1167 => "TEC", /*TEC-1167*/
            1121 or /*LDD-1121*/ 1124 or /*LDD-1124*/ 1125 or /*LDD-1125*/ 1137 or /*LDD-1137*/ 1301 or /*LDD-1301*/ 1303 or /*LDD-1303*/ 1321 => "LDD", /*LDD-1321*/
            _ => "Unknown",
        };
        // For example, type 1124 gives "LDD-1124", and a number in neither list gives
        // "Unknown-5000" for 5000.
        device.DeviceName = $"{deviceTypeName}-{device.DeviceTypeNr}";
        device.DetailsAvailable = true;
        // The flag is only ever set here and never cleared, so a reused object keeps an earlier
        // true.
        if (device.DeviceTypeNr is 1121 or 1124 or 1125)
        {
            device.NeedsServiceChangeSpeed = true;
        }
    }

    public override string ToString()
    {
        // Without details, the raw info string is shown instead of the name.
        return DetailsAvailable ? $"{DeviceName}\tSN {SerialNumber}" : $"Unknown device Info: {InfoString}";
    }
}
