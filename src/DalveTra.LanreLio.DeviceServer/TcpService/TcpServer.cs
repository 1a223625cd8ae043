/*
 * Serves TCP clients that send LanreLio frames, forwards each frame downstream through a
 * LanreLioQuerySet and writes the reply back as a frame. Initialize starts a listener thread that
 * waits until the query set is ready, then accepts clients and gives each its own handler thread.
 * A handler reads into a stack buffer, pulls frames out one at a time with its own
 * LanreLioFrameSlave, and passes each to ProcessClientPacket, which picks Query or Set from the
 * payload's first character. NrOfOpenConnections counts handlers across threads with Interlocked.
 */
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DalveTra.LanreLio.DeviceServer.TcpService;

public class TcpServer
{
	public int NrOfOpenConnections;
	private LanreLioQuerySet querySet;
	private const int BL_UPDATE_FLASH_WRITER_CLEARMEM = 0x02;
	private TcpServerSpecs serverSpecs;

	public TcpServer(LanreLioQuerySet querySet, TcpServerSpecs serverSpecs)
	{
		this.querySet = querySet;
		this.serverSpecs = serverSpecs;
	}

	public void Initialize()
	{
		new ThreadCreator(ListenerLoop, "TCP Listener").Start();
	}

	private void ListenerLoop()
	{
		// Polls readiness every 100 ms and returns without ever listening if cancellation is
		// signalled first.
		while (!querySet.IsReady)
		{
			if (ThreadMaster.CancellationToken.WaitHandle.WaitOne(100))
				return;
		}

		TcpListener listener = new TcpListener(IPAddress.Any, serverSpecs.Port);
		listener.Start();

		int nrOfHandlersCreated = 0;

		try
		{
			while (true)
			{
				var task = listener.AcceptTcpClientAsync();
				// Waiting with the cancellation token throws OperationCanceledException on
				// shutdown, which ends the loop and stops the listener in finally.
				task.Wait(ThreadMaster.CancellationToken);
				TcpClient client = task.Result;
				// On cancellation the client is closed, so a handler blocked in Read does not
				// outlive shutdown.
				CancellationTokenRegistration registration = ThreadMaster.CancellationToken.Register(client.Close);

				// The registration goes with the handler, so it holds no client that has gone.
				new ThreadCreator(() => { using (registration) HandlerTask(client); }, $"TCP Handler {nrOfHandlersCreated}").Start();
				nrOfHandlersCreated++;
			}
		}
		catch (OperationCanceledException)
		{
		}
		finally
		{
			listener.Stop();
		}
	}

	private void HandlerTask(TcpClient tcpClient)
	{
		try
		{
			Interlocked.Increment(ref NrOfOpenConnections);
			using (NetworkStream networkStream = tcpClient.GetStream())
			{
				Span<byte> rxBuffer = stackalloc byte[1024];
				LanreLioFrameSlave lanreLioFrameSlave = new LanreLioFrameSlave();
				Span<byte> rx = rxBuffer.Slice(0, 0);

				while (true)
				{
					// Reads only when the frames of the last read are all handled.
					if (rx.IsEmpty)
					{
						var readBytes = networkStream.Read(rxBuffer);
						if (readBytes == 0) // meaning disconnect
						{
							return;
						}
						rx = rxBuffer.Slice(0, readBytes);
					}

					LanreLioPacket lanreLioPacket = lanreLioFrameSlave.BytesToPacket(ref rx);
					// Only completed frames are handled; when no frame finished, rx is empty and
					// the loop reads again.
					if (lanreLioPacket.RcvType == ERcvType.LanreLioPacketFail)
					{
						try
						{
							if (lanreLioPacket.Address == 0)
							{
								throw new Exception("Address 0 is not supported");
							}
							if (!querySet.IsReady)
							{
								throw new Exception("Downstream interface is not ready");
							}
							LanreLioPacket downstreamReturn = ProcessClientPacket(lanreLioPacket);

							var txStream = LanreLioFrameSlave.PacketToStream(downstreamReturn);
							txStream.WriteTo(networkStream);
						}
						catch (LanreLioQuerySet.ServerException e)
						{
							// A downstream error that carries a packet is sent back as a normal
							// frame, and the connection stays open.
							var txStream = LanreLioFrameSlave.PacketToStream(e.Packet);
							txStream.WriteTo(networkStream);
						}
						catch (Exception ex)
						{
							// Any other failure sends a plain-text message, closes the connection
							// and rethrows, so the thread ends after the finally decrement.
							SendDebugErrorMessage(networkStream, ex.Message);
							networkStream.Close(100);
							tcpClient.Close();
							throw;
						}
					}
				}
			}
		}
		catch (ObjectDisposedException)
		{
			return;
		}
		finally
		{
			Interlocked.Decrement(ref NrOfOpenConnections);
		}
	}

	private LanreLioPacket ProcessClientPacket(LanreLioPacket clientPacket)
	{
		bool isGet = LanreLioVarConvert.ReadString(clientPacket.Payload, 1)[0] == '?';
		// Rewound after the peek so the next read starts again at the first character.
		clientPacket.Payload.Position = 0;

		LanreLioQuerySetSpecs specs = new LanreLioQuerySetSpecs() { ResetReadyFlagOnFail = false, NrOfReTrials = serverSpecs.DownstreamNrOfReTries };
		LanreLioPacket downstreamReturn;
		if (isGet)
		{
			//Special adjustment for the FWU-Start-BL command during an update. The target device normally needs up to 10s before answering.
			bool isFWUStartBL = LanreLioVarConvert.ReadString(clientPacket.Payload, 3) == "?BC" &&
								LanreLioVarConvert.ReadUint32(clientPacket.Payload) == BL_UPDATE_FLASH_WRITER_CLEARMEM;
			if (isFWUStartBL)
			{
				specs.RxTimeout = TimeSpan.FromSeconds(10);
				specs.NrOfReTrials = 1;
			}
			// Rewound again after the FWU check so the full request, including the leading '?', is
			// forwarded.
			clientPacket.Payload.Position = 0;
			downstreamReturn = querySet.Query(clientPacket, specs);
		}
		else
		{
			downstreamReturn = querySet.Set(clientPacket, specs);
		}
		return downstreamReturn;
	}

	private void SendDebugErrorMessage(NetworkStream networkStream, string message)
	{
		networkStream.Write(System.Text.Encoding.ASCII.GetBytes("ME-Device-Server-Error: " + message));
	}

}
