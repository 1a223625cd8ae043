namespace DalveTra.CoSoG2.BasicWindows;

public interface FirmwareUpdateHandler
{
    void TriggerReset();
    void TriggerBootloaderStart(string filePath);
    FirmwareUpdaterStatus GetStatusInformation();
    /// <summary>
    /// branchId may be null even when the read succeeds.
    /// </summary>
    bool ReadFirmwareInformation(out float version, out int revision, out int? branchId);
    /// <summary>
    /// Nullable, so callers must handle a third answer besides ready and not ready.
    /// </summary>
    bool? IsFlashReady();
}


/// <summary>
/// Unknown is -1, so an unset value defaults to Idle.
/// </summary>
public enum FirmwareUpdaterStatus
{
    /// <summary>
    /// No valid status
    /// </summary>
    Unknown = -1,

    /// <summary>
    /// Firmware updater is idle
    /// </summary>
    Idle = 0,

    /// <summary>
    /// Firmware updater is activated and doing something
    /// </summary>
    Activated = 1,

    /// <summary>
    /// Last action result was false
    /// </summary>
    Error = 2,

    /// <summary>
    /// Last action result was true
    /// </summary>
    Successful = 3
}
