/*
 * Names the ADC variants and the TEC device models. Each device's Description gives its display
 * name, and its value equals the model number, with 0 for an unknown device.
 */
using System.ComponentModel;

namespace DalveTra.LanreLio.TEC.HwInfoProvider
{
    public enum HwInfoAdcTypes : int
    {
        ADS1247A3V = 0,
        ADS1247A5V = 1,
        ADS1220 = 2
    }
    public enum HwInfoDeviceTypes
    {
        [Description("Unknown device")]
        Unknown = 0,
        [Description("TEC-1089")]
        Tec1089 = 1089,
        [Description("TEC-1090")]
        Tec1090 = 1090,
        [Description("TEC-1091")]
        Tec1091 = 1091,
        [Description("TEC-1092")]
        Tec1092 = 1092,
        [Description("TEC-1122")]
        Tec1122 = 1122,
        [Description("TEC-1123")]
        Tec1123 = 1123,
        [Description("TEC-1161")]
        Tec1161 = 1161,
        [Description("TEC-1162")]
        Tec1162 = 1162,
        [Description("TEC-1163")]
        Tec1163 = 1163,
        [Description("TEC-1166")]
        Tec1166 = 1166,
        [Description("TEC-1167")]
        Tec1167 = 1167
    }
}
