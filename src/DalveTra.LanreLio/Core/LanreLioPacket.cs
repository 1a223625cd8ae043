using System.IO;

namespace DalveTra.LanreLio.Core
{
	/// <summary>
	/// State of a packet built from received bytes.
	/// </summary>
	public enum ERcvType
	{
		/// <summary>
		/// No complete frame received (yet).
		/// </summary>
		None = 0,

		/// <summary>
		/// A complete frame with a valid CRC was received (the name is kept as the callers use it).
		/// </summary>
		LanreLioPacketFail
	}

	/// <summary>
	/// One LanreLio frame: control char, address, sequence number, payload and CRC.
	/// </summary>
	public class LanreLioPacket
	{
		public char Control { get; set; }

		/// <summary>
		/// Null: the default address of the LanreLioQuerySet is used.
		/// </summary>
		public byte? Address { get; set; }

		/// <summary>
		/// Null: the LanreLioQuerySet assigns the next sequence number; a forwarded packet keeps its own.
		/// </summary>
		public ushort? SeqNr { get; set; }

		public ushort? CRC { get; set; }

		/// <summary>
		/// Mnemonic as raw ASCII, then the hex-ASCII fields (see LanreLioVarConvert).
		/// </summary>
		public MemoryStream Payload { get; set; }

		public ERcvType RcvType { get; set; }

		public LanreLioPacket()
		{
		}

		public LanreLioPacket(char control, byte? address)
		{
			Control = control;
			Address = address;
			Payload = new MemoryStream();
		}
	}
}
