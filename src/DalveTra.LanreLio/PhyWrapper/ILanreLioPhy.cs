using System;

namespace DalveTra.LanreLio.PhyWrapper
{
	/// <summary>
	/// Byte link to the devices (FTDI, serial port or TCP).
	/// </summary>
	public interface ILanreLioPhy : IDisposable
	{
		/// <summary>
		/// Receive timeout used when a call gives none.
		/// </summary>
		void SetTimeout(int milliseconds);

		int Timeout { get; }

		bool IsConnectionOpen();

		void ChangeSpeed(int baudRate);

		int GetSpeed();

		void Write(byte[] data);

		/// <summary>
		/// Waits up to timeoutMs for received bytes and returns how many were put into buffer. When
		/// none came it throws LanreLioPhyTimeoutException (a TCP phy without
		/// DoThrowLanreLioPhyTimeoutException returns 0).
		/// </summary>
		int Read(byte[] buffer, int timeoutMs);

		/// <summary>
		/// Drops received bytes that nobody has read.
		/// </summary>
		void DiscardInBuffer();
	}
}
