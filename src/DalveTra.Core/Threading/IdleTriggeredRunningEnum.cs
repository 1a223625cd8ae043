namespace DalveTra.Core.Threading
{
    /// <summary>
    /// States of an IdleTriggeredRunningEvent; Idle is the starting state.
    /// </summary>
    public enum IdleTriggeredRunningEnum
    {
        Idle = 0,
        Triggered,
        Running
    }
}
