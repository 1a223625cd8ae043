/*
 * Tests the frame layout, the hex payload codec and the query set's failure handling without a
 * device. ScriptedPhy logs every write and the baud rate in force at that moment. On the following
 * Read it hands over the queued reply whole, or throws a timeout. Create queues the replies, marks
 * the query set ready and wraps it in basic commands. Frame builds an exact wire frame by
 * appending the CRC as four hex digits and a carriage return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;

namespace DalveTra.LanreLio.Tests
{
	/// <summary>
	/// Frame format, codec and the query set's error paths, over a phy that answers each write
	/// with the next scripted reply (null: no answer).
	/// </summary>
	public class QuerySetTests
	{
		private class ScriptedPhy : ILanreLioPhy
		{
			public readonly List<string> Written = new List<string>();
			public readonly List<int> SpeedAtWrite = new List<int>();
			public readonly Queue<string> Replies = new Queue<string>();
			/// <summary>
			/// Holds the bytes of the reply to the last write. It is emptied after one Read, so a
			/// second Read before the next write times out.
			/// </summary>
			private byte[] pending = new byte[0];
			private int speed = 57600;

			public int Timeout => 50;
			public void SetTimeout(int milliseconds) { }
			public bool IsConnectionOpen() => true;
			public void ChangeSpeed(int baudRate) => speed = baudRate;
			public int GetSpeed() => speed;
			public void DiscardInBuffer() { }
			public void Dispose() { }

			public void Write(byte[] data)
			{
				Written.Add(Encoding.ASCII.GetString(data));
				SpeedAtWrite.Add(speed);
				// A null entry and an exhausted queue both leave nothing pending, which Read turns
				// into a timeout.
				string reply = Replies.Count > 0 ? Replies.Dequeue() : null;
				pending = reply == null ? new byte[0] : Encoding.ASCII.GetBytes(reply);
			}

			public int Read(byte[] buffer, int timeoutMs)
			{
				if (pending.Length == 0)
				{
					throw new LanreLioPhyTimeoutException("nothing");
				}
				// The whole reply is copied in one call, so the caller's buffer must be at least
				// as long as the reply.
				pending.CopyTo(buffer, 0);
				int count = pending.Length;
				pending = new byte[0];
				return count;
			}
		}

		private static string Frame(string body)
		{
			// E.g. a body of 123456789 gets the suffix 31C3 followed by a carriage return.
			return body + LanreLioFrame.CalcCRC_CITT(new MemoryStream(Encoding.ASCII.GetBytes(body))).ToString("X4") + "\r";
		}

		private static (ScriptedPhy, LanreLioQuerySet, LanreLioBasicCmd) Create(params string[] replies)
		{
			ScriptedPhy phy = new ScriptedPhy();
			foreach (string reply in replies)
			{
				phy.Replies.Enqueue(reply);
			}
			LanreLioQuerySet querySet = new LanreLioQuerySet(phy);
			// Marks the query set ready so commands are issued at once.
			querySet.SetIsReady(true);
			return (phy, querySet, new LanreLioBasicCmd(querySet));
		}

		[Fact]
		public void FramesToTheByteInBothDirections()
		{
			MemoryStream check = new MemoryStream(Encoding.ASCII.GetBytes("123456789"));
			// 0x31C3 is the standard check value of the XMODEM variant of CRC-16/CCITT.
			Assert.Equal(0x31C3, LanreLioFrame.CalcCRC_CITT(check));

			// The first reply has sequence 0001, payload 00000003 and CRC D115. The second reply
			// answers the forwarded packet.
			var (phy, querySet, cmd) = Create("!05000100000003D115\r", "!051234012B\r");
			Assert.Equal(3, cmd.GetINT32Value(5, 104, 1));
			// The request is control #, address 05, sequence 0001, ?VR, parameter 0068 (104),
			// instance 01 and CRC 35F2.
			Assert.Equal("#050001?VR00680135F2\r", phy.Written[0]);

			// A forwarded packet keeps its sequence number; the reply comes back as received.
			LanreLioPacket forwarded = new LanreLioPacket('%', 5) { SeqNr = 0x1234 };
			forwarded.Payload.AddString("CS");
			LanreLioPacket reply = querySet.Set(forwarded);
			Assert.StartsWith("%051234CS", phy.Written[1]);
			// The reply !051234012B parses to control !, address 5, sequence 0x1234, CRC 0x012B
			// and an empty payload positioned at 0.
			Assert.Equal(('!', (byte?)5, (ushort?)0x1234, (ushort?)0x012B, 0L, 0L), (reply.Control, reply.Address, reply.SeqNr, reply.CRC, reply.Payload.Length, reply.Payload.Position));
		}

		[Fact]
		public void PayloadCodecWritesAndReadsHexAscii()
		{
			MemoryStream payload = new MemoryStream();
			payload.AddString("?VR");
			// Each Add writes fixed-width upper-case hex: Uint4 one digit, Uint8 two, Uint16 four
			// and Int32 eight. Floats are written as their big-endian IEEE bits, e.g. 25.5f as
			// 41CC0000, and byte arrays as two digits per byte.
			payload.AddUint4(0xA);
			payload.AddUint8(0x05);
			payload.AddUint16(0xBB8);
			payload.AddInt32(-2);
			payload.AddFloat32(25.5f);
			payload.AddFloat64(-1.5);
			payload.AddInt64(-2);
			payload.AddByteArray(new byte[] { 0x0A, 0xFF });
			Assert.Equal("?VRA050BB8FFFFFFFE41CC0000BFF8000000000000FFFFFFFFFFFFFFFE0AFF", Encoding.ASCII.GetString(payload.ToArray()));

			payload.Position = 0;
			// Rewinding and reading in the same order recovers every value.
			Assert.Equal(("?VR", 0xAu, (byte)5, (ushort)0xBB8, -2, 25.5f, -1.5, -2L), (payload.ReadString(3), payload.ReadUint4(), payload.ReadUint8(),
				payload.ReadUint16(), payload.ReadInt32(), payload.ReadFloat32(), payload.ReadFloat64(), payload.ReadInt64()));
			payload.Position = payload.Length;
			// Reading past the end, or reading a non-hex digit such as G, throws
			// ArgumentOutOfRangeException.
			Assert.Throws<ArgumentOutOfRangeException>(() => payload.ReadUint8());
			Assert.Throws<ArgumentOutOfRangeException>(() => new MemoryStream(Encoding.ASCII.GetBytes("G0")).ReadUint8());
		}

		[Fact]
		public void NoAnswerIsRetriedAtTheTemporarySpeedThenFailsAndClearsReady()
		{
			// The first write gets no answer, and the retry gets 0x2A, which is 42.
			var (phy, querySet, cmd) = Create(null, Frame("!0000010000002A"));
			LanreLioQuerySetSpecs specs = new LanreLioQuerySetSpecs { NrOfReTrials = 2, TemporaryBaudRate = 1000000 };
			Assert.Equal(42, cmd.GetINT32Value(null, 100, 1, specs));
			// Both tries are sent at the temporary baud rate, and the original 57600 is restored
			// afterwards.
			Assert.Equal(new[] { 1000000, 1000000 }, phy.SpeedAtWrite);
			Assert.Equal(57600, phy.GetSpeed());
			Assert.Contains("Retries: 1", querySet.GetCliStatistics());

			bool readyFalseRaised = false;
			querySet.OnConnectionReadyFalse += () => readyFalseRaised = true;
			// The queue is now empty, so both tries time out. The timeout ends up inside a
			// GeneralException inside a ComCommandException, and the failure clears the ready flag
			// and raises OnConnectionReadyFalse.
			var e = Assert.Throws<ComCommandException>(() => cmd.GetINT32Value(null, 100, 1, specs));
			Assert.IsType<LanreLioPhyTimeoutException>(Assert.IsType<LanreLioQuerySet.GeneralException>(e.InnerException).InnerException);
			// That makes two writes from the first call plus two from this one.
			Assert.Equal(4, phy.Written.Count);
			Assert.False(querySet.IsReady);
			Assert.True(readyFalseRaised);
		}

		[Fact]
		public void ServerErrorIsNotRetriedAndCarriesCodeAndReply()
		{
			// A reply payload of +05 is a device error with code 5.
			var (phy, querySet, cmd) = Create(Frame("!000001+05"));
			var e = Assert.Throws<ComCommandException>(() => cmd.SetFloatValue(null, 3000, 1, 1f));
			var server = Assert.IsType<LanreLioQuerySet.ServerException>(e.InnerException);
			Assert.Equal(5, server.ServerErrorCode);
			Assert.Equal("+05", Encoding.ASCII.GetString(server.Packet.Payload.ToArray()));
			// Only one write is made, because device errors are not retried, and the ready flag
			// stays set.
			Assert.Single(phy.Written);
			Assert.True(querySet.IsReady);
		}

		[Fact]
		public void ReplyWithAnotherSequenceNumberFails()
		{
			// The reply carries sequence 0002, which does not match the request.
			var (phy, querySet, cmd) = Create(Frame("!000002"));
			// A single try is made, and ResetReadyFlagOnFail = false keeps the query set ready
			// despite the failure.
			var e = Assert.Throws<ComCommandException>(() => cmd.GetIdentString(null, new LanreLioQuerySetSpecs { NrOfReTrials = 1, ResetReadyFlagOnFail = false }));
			Assert.IsType<LanreLioQuerySet.GeneralException>(e.InnerException);
			Assert.Contains("Wrong Sequence Number", e.Message);
			Assert.True(querySet.IsReady);
		}
	}
}
