/*
 * Adapts an FTDI USB adapter to the ILanreLioPhy link: each driver call goes through Check, which
 * turns any status other than FT_OK into LanreLioPhyIntefaceException, and Read reports an empty
 * read as LanreLioPhyTimeoutException.
 */
using System;
using FTD2XX_NET;

namespace DalveTra.LanreLio.PhyWrapper
{
	/// <summary>
	/// LanreLio over an FTDI USB adapter. Open it with the inherited OpenBy... methods, then call
	/// LanreLioSetDefaultSettings.
	/// </summary>
	public class LanreLioPhyFTDI : FTDI, ILanreLioPhy
	{
		private int timeout = 300;
		private int speed;

		/// <summary>
		/// Sets the baud rate and the timeouts and drops what was received so far.
		/// </summary>
		public void LanreLioSetDefaultSettings(int baudRate)
		{
			ChangeSpeed(baudRate);
			Check(SetTimeouts((uint)timeout, (uint)timeout), "SetTimeouts");
			Check(Purge(FT_PURGE_RX | FT_PURGE_TX), "Purge");
		}

		void ILanreLioPhy.SetTimeout(int milliseconds)
		{
			timeout = milliseconds;
		}

		int ILanreLioPhy.Timeout => timeout;

		public bool IsConnectionOpen() => IsOpen;

		public void ChangeSpeed(int baudRate)
		{
			Check(SetBaudRate((uint)baudRate), "SetBaudRate");
			// Stored only after SetBaudRate succeeded, so a failure leaves GetSpeed at the old
			// rate.
			speed = baudRate;
		}

		public int GetSpeed() => speed;

		void ILanreLioPhy.Write(byte[] data)
		{
			uint written = 0;
			Check(Write(data, data.Length, ref written), "Write");
		}

		int ILanreLioPhy.Read(byte[] buffer, int timeoutMs)
		{
			uint available = 0;
			uint read = 0;
			// The read timeout is set per call to timeoutMs, while the write timeout stays the
			// stored default.
			Check(SetTimeouts((uint)timeoutMs, (uint)timeout), "SetTimeouts");
			Check(GetRxBytesAvailable(ref available), "GetRxBytesAvailable");
			// At least 1 byte is requested so the driver waits up to timeoutMs when nothing is
			// queued; e.g. 0 available asks for 1, and 5000 available with a 1024-byte buffer asks
			// for 1024.
			Check(Read(buffer, Math.Clamp(available, 1, (uint)buffer.Length), ref read), "Read");
			if (read == 0)
			{
				throw new LanreLioPhyTimeoutException($"FTDI: nothing received within {timeoutMs} ms");
			}
			return (int)read;
		}

		void ILanreLioPhy.DiscardInBuffer()
		{
			Check(Purge(FT_PURGE_RX), "Purge");
		}

		public void Dispose()
		{
			Close();
		}

		private static void Check(FT_STATUS status, string what)
		{
			if (status != FT_STATUS.FT_OK)
			{
				throw new LanreLioPhyIntefaceException($"FTDI {what} failed: {status}");
			}
		}
	}
}
