using System;

namespace DalveTra.LanreLio.PhyWrapper
{
	/// <summary>
	/// The interface cannot be opened or used.
	/// </summary>
	public class LanreLioPhyIntefaceException : Exception
	{
		public LanreLioPhyIntefaceException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Nothing was received within the timeout.
	/// </summary>
	public class LanreLioPhyTimeoutException : Exception
	{
		public LanreLioPhyTimeoutException(string message) : base(message)
		{
		}
	}
}
