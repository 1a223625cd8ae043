/*
 * Adapts a System.IO.Ports.SerialPort to ILanreLioPhy. OpenWithDefaultSettings closes any open
 * connection, sets the fixed framing and the stored write timeout, and then opens the port. Read
 * and Write pass bytes straight through. Open failures and read timeouts are rethrown as the
 * LanreLioPhy exception types.
 */
using System;
using System.IO.Ports;

namespace DalveTra.LanreLio.PhyWrapper
{
	/// <summary>
	/// LanreLio over a serial port: 8 data bits, no parity, one stop bit, no handshake.
	/// </summary>
	public class LanreLioPhySerialPort : ILanreLioPhy
	{
		private readonly SerialPort port = new SerialPort();
		private int timeout = 300;

		public int Timeout => timeout;

		public void OpenWithDefaultSettings(string portName, int baudRate)
		{
			Close();
			port.PortName = portName;
			port.BaudRate = baudRate;
			port.DataBits = 8;
			port.Parity = Parity.None;
			port.StopBits = StopBits.One;
			port.Handshake = Handshake.None;
			port.WriteTimeout = timeout;
			try
			{
				port.Open();
			}
			catch (Exception e)
			{
				throw new LanreLioPhyIntefaceException($"Cannot open {portName}: {e.Message}");
			}
		}

		public void Close()
		{
			if (port.IsOpen)
			{
				port.Close();
			}
		}

		void ILanreLioPhy.SetTimeout(int milliseconds)
		{
			timeout = milliseconds;
			// Only the write timeout is kept on the port; Read sets the read timeout on each call.
			port.WriteTimeout = milliseconds;
		}

		public bool IsConnectionOpen() => port.IsOpen;

		public void ChangeSpeed(int baudRate)
		{
			port.BaudRate = baudRate;
		}

		public int GetSpeed() => port.BaudRate;

		public void Write(byte[] data)
		{
			port.Write(data, 0, data.Length);
		}

		public int Read(byte[] buffer, int timeoutMs)
		{
			port.ReadTimeout = timeoutMs;
			try
			{
				// SerialPort.Read returns once any bytes have arrived, so the count can be smaller
				// than the buffer.
				return port.Read(buffer, 0, buffer.Length);
			}
			catch (TimeoutException)
			{
				throw new LanreLioPhyTimeoutException($"{port.PortName}: nothing received within {timeoutMs} ms");
			}
		}

		public void DiscardInBuffer()
		{
			port.DiscardInBuffer();
		}

		public void Dispose()
		{
			port.Dispose();
		}
	}
}
