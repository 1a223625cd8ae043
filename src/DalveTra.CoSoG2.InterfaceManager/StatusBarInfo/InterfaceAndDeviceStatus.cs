/*
 * Declares two status enumerations, one for the interface and one for the device; values are
 * numbered from zero in declared order.
 */
namespace DalveTra.CoSoG2.InterfaceManager.StatusBarInfo
{
    internal enum InterfaceStatus
    {
        NotConnected,
        Connecting,
        Error,
        LoadingParameters,
        Connected,
        TooNew,
        TooOld,
        OnlyFirmwareUpdater
    }


    internal enum DeviceStatus
    {
        Unknown,
        CanNotOpen,
        DoesNotAnswer,
        IfStringNotMatch,
        BranchIdNotMatch,
        ServerErrorReceived,
        FtdiSerialNumberNoMatch,
        Ready,
    }

}
