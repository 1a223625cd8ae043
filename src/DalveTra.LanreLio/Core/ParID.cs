namespace DalveTra.LanreLio.Core
{
	/// <summary>
	/// Parameter ids that callers name.
	/// </summary>
	public enum ParID
	{
		DeviceSerialNumber = 102
	}
}
