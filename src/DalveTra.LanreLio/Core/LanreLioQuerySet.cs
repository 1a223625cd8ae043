using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DalveTra.LanreLio.PhyWrapper;

namespace DalveTra.LanreLio.Core
{
	/// <summary>
	/// Sends a request packet over the phy and returns the device's reply: default address,
	/// sequence numbers, repetitions, timeouts, ready/version flags and statistics. One
	/// transaction at a time, whatever the thread.
	/// </summary>
	public class LanreLioQuerySet
	{
		/// <summary>
		/// The device answered with an error code (reply payload '+' and a Uint8 code).
		/// </summary>
		public class ServerException : Exception
		{
			public byte ServerErrorCode { get; }

			/// <summary>
			/// The device's error reply, as received.
			/// </summary>
			public LanreLioPacket Packet { get; internal set; }

			public ServerException(string message, byte errorCode) : base(message)
			{
				ServerErrorCode = errorCode;
			}
		}

		/// <summary>
		/// No valid answer: timeout (inner LanreLioPhyTimeoutException), wrong sequence number or a phy failure.
		/// </summary>
		public class GeneralException : Exception
		{
			public GeneralException(string message, Exception inner = null) : base(message, inner)
			{
			}
		}

		private class CommandStatistics
		{
			public int Count, Retries, Timeouts, ServerErrors, Failed;
			public double TotalMs, MaxMs;
		}

		public event Action OnConnectionReadyFalse;
		public event Action OnVersionIsOKTrue;

		public bool IsReady { get; private set; }
		public bool VersionIsOK { get; private set; }

		private ILanreLioPhy phy;
		private byte defaultAddress;
		internal byte DefaultDeviceAddress => defaultAddress;
		private ushort seqNr;
		private readonly object transactionLock = new object();
		private readonly LanreLioFrame replyFrame = new LanreLioFrame(LanreLioFrame.ReplyControl.ToString());
		private readonly byte[] rxBuffer = new byte[1024];
		private readonly Dictionary<string, CommandStatistics> statistics = new Dictionary<string, CommandStatistics>();

		/// <param name="phy">May be null and be given later with ChangePhyCom.</param>
		public LanreLioQuerySet(ILanreLioPhy phy)
		{
			this.phy = phy;
		}

		public void ChangePhyCom(ILanreLioPhy phy)
		{
			lock (transactionLock)
			{
				this.phy = phy;
			}
		}

		/// <summary>
		/// Clearing the flag also clears VersionIsOK and raises OnConnectionReadyFalse.
		/// </summary>
		public void SetIsReady(bool isReady)
		{
			bool wasReady = IsReady;
			IsReady = isReady;
			if (!isReady)
			{
				VersionIsOK = false;
				if (wasReady)
				{
					OnConnectionReadyFalse?.Invoke();
				}
			}
		}

		/// <summary>
		/// Setting the flag raises OnVersionIsOKTrue when it was cleared before.
		/// </summary>
		public void SetVersionIsOK(bool versionIsOK)
		{
			bool wasOK = VersionIsOK;
			VersionIsOK = versionIsOK;
			if (versionIsOK && !wasOK)
			{
				OnVersionIsOKTrue?.Invoke();
			}
		}

		/// <summary>
		/// Address used for packets whose Address is null. 0 reaches a device whatever its address, 255 is broadcast.
		/// </summary>
		public void SetDefaultDeviceAddress(byte address)
		{
			defaultAddress = address;
		}

		public LanreLioPacket Query(LanreLioPacket request) => Transaction(request, null);

		public LanreLioPacket Query(LanreLioPacket request, LanreLioQuerySetSpecs specs) => Transaction(request, specs);

		public LanreLioPacket Set(LanreLioPacket request) => Transaction(request, null);

		public LanreLioPacket Set(LanreLioPacket request, LanreLioQuerySetSpecs specs) => Transaction(request, specs);

		public void Set(LanreLioPacket request, out LanreLioPacket response)
		{
			response = Transaction(request, null);
		}

		/// <summary>
		/// One line for a console: totals over all commands.
		/// </summary>
		public string GetCliStatistics()
		{
			lock (statistics)
			{
				var all = statistics.Values;
				int count = all.Sum(s => s.Count);
				double avg = count == 0 ? 0 : all.Sum(s => s.TotalMs) / count;
				return $"Cmds: {count}  Retries: {all.Sum(s => s.Retries)}  Timeouts: {all.Sum(s => s.Timeouts)}  " +
					$"Server Errors: {all.Sum(s => s.ServerErrors)}  Failed: {all.Sum(s => s.Failed)}  Avg: {avg:F1} ms";
			}
		}

		/// <summary>
		/// Per command: xml is a DataSet (with schema) holding one table "Command"; hints is the total.
		/// </summary>
		public void GetStatistics(out string xml, out string hints)
		{
			DataTable table = new DataTable("Command");
			table.Columns.Add("Command", typeof(string));
			foreach (string column in new[] { "Count", "Retries", "Timeouts", "ServerErrors", "Failed" })
			{
				table.Columns.Add(column, typeof(int));
			}
			table.Columns.Add("AvgMs", typeof(double));
			table.Columns.Add("MaxMs", typeof(double));
			int total;
			lock (statistics)
			{
				foreach (var s in statistics.OrderBy(p => p.Key))
				{
					table.Rows.Add(s.Key, s.Value.Count, s.Value.Retries, s.Value.Timeouts, s.Value.ServerErrors, s.Value.Failed,
						s.Value.Count == 0 ? 0 : Math.Round(s.Value.TotalMs / s.Value.Count, 2), s.Value.MaxMs);
				}
				total = statistics.Values.Sum(s => s.Count);
			}
			DataSet dataSet = new DataSet("Statistics");
			dataSet.Tables.Add(table);
			StringWriter writer = new StringWriter();
			dataSet.WriteXml(writer, XmlWriteMode.WriteSchema);
			xml = writer.ToString();
			hints = $"Total Commands: {total}";
		}

		private LanreLioPacket Transaction(LanreLioPacket request, LanreLioQuerySetSpecs specs)
		{
			specs ??= new LanreLioQuerySetSpecs();
			lock (transactionLock)
			{
				ushort sentSeqNr = request.SeqNr ?? ++seqNr;
				byte[] frame = LanreLioFrame.BuildFrame(request.Control, request.Address ?? defaultAddress, sentSeqNr, request.Payload);
				CommandStatistics stat = GetCommandStatistics(request.Payload);
				Stopwatch stopwatch = Stopwatch.StartNew();
				int? restoreSpeed = null;
				Exception lastError = new GeneralException("No phy");
				try
				{
					if (phy != null && specs.TemporaryBaudRate != null)
					{
						restoreSpeed = phy.GetSpeed();
						phy.ChangeSpeed((int)specs.TemporaryBaudRate);
					}
					for (int trial = 0; phy != null && trial < Math.Max(1, specs.NrOfReTrials); trial++)
					{
						if (trial > 0)
						{
							Count(stat, s => s.Retries++);
						}
						try
						{
							phy.DiscardInBuffer();
							replyFrame.Clear();
							phy.Write(frame);
							TimeSpan timeout = specs.RxTimeout ?? TimeSpan.FromMilliseconds(phy.Timeout);
							LanreLioPacket reply = ReceiveReply(timeout);
							if (reply == null)
							{
								Count(stat, s => s.Timeouts++);
								throw new GeneralException($"No answer within {timeout.TotalMilliseconds} ms");
							}
							if (reply.SeqNr != sentSeqNr)
							{
								throw new GeneralException($"Wrong Sequence Number: sent {sentSeqNr}, received {reply.SeqNr}");
							}
							if (reply.Payload.Length >= 3 && reply.Payload.ReadByte() == LanreLioFrame.ServerErrorMark)
							{
								byte code = reply.Payload.ReadUint8();
								reply.Payload.Position = 0;
								Count(stat, s => { s.Count++; s.ServerErrors++; });
								throw new ServerException($"Server Error Code {code} received", code) { Packet = reply };
							}
							reply.Payload.Position = 0;
							Count(stat, s => { s.Count++; s.TotalMs += stopwatch.Elapsed.TotalMilliseconds; s.MaxMs = Math.Max(s.MaxMs, stopwatch.Elapsed.TotalMilliseconds); });
							return reply;
						}
						catch (LanreLioPhyTimeoutException e)
						{
							Count(stat, s => s.Timeouts++);
							lastError = new GeneralException("No answer: " + e.Message, e);
						}
						catch (Exception e) when (e is not ServerException)
						{
							lastError = e as GeneralException ?? new GeneralException(e.Message, e);
						}
					}
				}
				finally
				{
					if (restoreSpeed != null)
					{
						phy.ChangeSpeed((int)restoreSpeed);
					}
				}
				Count(stat, s => { s.Count++; s.Failed++; });
				if (specs.ResetReadyFlagOnFail)
				{
					SetIsReady(false);
				}
				throw lastError;
			}
		}

		/// <summary>
		/// Reads from the phy until a reply frame is complete; null when the phy got nothing in time.
		/// </summary>
		private LanreLioPacket ReceiveReply(TimeSpan timeout)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();
			while (true)
			{
				int remainingMs = Math.Max(1, (int)(timeout - stopwatch.Elapsed).TotalMilliseconds);
				int count = phy.Read(rxBuffer, remainingMs);
				if (count == 0)
				{
					return null;
				}
				for (int i = 0; i < count; i++)
				{
					LanreLioPacket reply = replyFrame.Add(rxBuffer[i]);
					if (reply != null)
					{
						return reply;
					}
				}
			}
		}

		/// <summary>
		/// Statistics are kept per mnemonic: "?" and two letters, or two letters.
		/// </summary>
		private CommandStatistics GetCommandStatistics(MemoryStream payload)
		{
			byte[] bytes = payload?.ToArray() ?? new byte[0];
			string mnemonic = System.Text.Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, bytes.Length > 0 && bytes[0] == '?' ? 3 : 2));
			lock (statistics)
			{
				if (!statistics.TryGetValue(mnemonic, out CommandStatistics stat))
				{
					statistics[mnemonic] = stat = new CommandStatistics();
				}
				return stat;
			}
		}

		private void Count(CommandStatistics stat, Action<CommandStatistics> update)
		{
			lock (statistics)
			{
				update(stat);
			}
		}
	}
}
