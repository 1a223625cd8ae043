using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using static DalveTra.LanreLio.Core.LanreLioBasicCmd;

namespace DalveTra.LanreLio.Core
{
	/// <summary>
	/// G2 commands: typed values, metadata, bulk reads and big data (arrays, strings) in pieces.
	/// A type travels as Uint8 = MeParType + 1 (0 = None: the device's own type). A value travels as
	/// its type: Float = Float32, Int32 = Int32 (8 chars), Double = Float64, Int64 = Int64 (16 chars);
	/// the elements of String and BYTEARRAY are Uint8 (a string's Latin-1 chars and a terminating 0,
	/// which counts in MaxNrOfElements). Request fields after the mnemonic (id = Uint16 parameter id,
	/// inst = Uint8 instance, type = Uint8) and the reply payload:
	///   ?VX Uint8 n, n x (id inst type)    -> n x (type, value); numeric values only, GetValue reads one
	///   VT  id inst type value              -> empty (acknowledge)
	///   ?VM id inst                         -> type, Uint8 flags (MeParFlags), Uint8 nr of instances, Uint32 max nr of
	///                                          elements; numeric types then min and max, and with one element the value
	///   ?VB id inst type Uint32 offset      -> type, Uint16 n, Uint8 continue (0 end, 1 more), n x element from
	///                                          element offset on, as many as fit a frame
	///   VB  id inst type Uint32 offset Uint16 n Uint8 continue, n x element -> empty; offset 0 starts the value,
	///                                          continue 0 ends it and the device takes it
	///   FD  Uint16 n, n x Uint8             -> empty; firmware file data in pieces of FirmwarePieceSize bytes,
	///                                          a shorter (or empty) piece ends the file
	/// Every failure is thrown as ComCommandException with the query set's exception inside.
	/// </summary>
	public class LanreLioG2Cmd
	{
		/// <summary>
		/// Type of a parameter (of each element for arrays). Names that callers spell differently are aliases.
		/// </summary>
		public enum MeParType
		{
			/// <summary>
			/// No type given: a read takes the type from the device's reply, a write from the value (float[] is Float ...).
			/// </summary>
			None = -1, read = None,
			Float = 0, Float32 = Float, Parameter_float32 = Float,
			Int32 = 1, INT32 = Int32, @int = Int32, Parameter_int32 = Int32,
			Double = 2, Par64Float = Double,
			Int64 = 3, Par64Integer = Int64,
			String = 4, STRING = String, @string = String, C_STRING = String, Parameter_String = String,
			BYTEARRAY = 5,
		}

		[Flags]
		public enum MeParFlags
		{
			WRITABLE = 1,

			/// <summary>
			/// Not saved to flash by SP.
			/// </summary>
			VOLATIL = 2,
		}

		public delegate void ProgressUpdateStatusCallback(double percent, string status);

		/// <summary>
		/// Reply of ?VM. Min, Max and Value have the parameter's type; they are null for strings and byte
		/// arrays, Value also for arrays.
		/// </summary>
		public class ParMetaData
		{
			public MeParType Type { get; set; }
			public MeParFlags Flags { get; set; }
			public int NrOfInst { get; set; }
			public int MaxNrOfElements { get; set; }
			public dynamic Min { get; set; }
			public dynamic Max { get; set; }
			public dynamic Value { get; set; }
		}

		/// <summary>
		/// One parameter of a bulk read; Parent is the caller's (a control, a label); Value is filled by BulkParRead.
		/// </summary>
		public class BulkParElement
		{
			public ushort ParameterId { get; }
			public byte Instance { get; }
			public MeParType Type { get; }
			public object Parent { get; }
			public dynamic Value { get; set; }

			public BulkParElement(ushort parameterId, byte instance, MeParType type, object parent)
			{
				ParameterId = parameterId;
				Instance = instance;
				Type = type;
				Parent = parent;
			}
		}

		/// <summary>
		/// Bytes of firmware data per FD piece.
		/// </summary>
		public const int FirmwarePieceSize = 720;

		// ?VX: the reply of one element is at most a type and a 16-char value.
		private const int BulkMaxElements = LanreLioFrame.MaxPayloadLength / 18;

		// VB: "VB", id, inst, type, offset, n, continue.
		private const int BigDataHeaderLength = 2 + 4 + 2 + 2 + 8 + 4 + 2;

		private readonly LanreLioQuerySet querySet;

		public LanreLioG2Cmd(LanreLioQuerySet querySet)
		{
			this.querySet = querySet;
		}

		public ParMetaData GetMetaData(byte? Adr, ushort parameterId, byte instance)
		{
			return Run("Get Meta Data", Adr, () =>
			{
				MemoryStream reply = querySet.Query(ParameterRequest(Adr, "?VM", parameterId, instance)).Payload;
				ParMetaData metaData = new ParMetaData
				{
					Type = (MeParType)(reply.ReadUint8() - 1),
					Flags = (MeParFlags)reply.ReadUint8(),
					NrOfInst = reply.ReadUint8(),
					MaxNrOfElements = (int)reply.ReadUint32(),
				};
				if (IsNumeric(metaData.Type))
				{
					metaData.Min = ReadValue(reply, metaData.Type);
					metaData.Max = ReadValue(reply, metaData.Type);
					if (metaData.MaxNrOfElements == 1)
					{
						metaData.Value = ReadValue(reply, metaData.Type);
					}
				}
				return metaData;
			});
		}

		/// <summary>
		/// Fills each element's Value; long lists take several ?VX.
		/// </summary>
		public void BulkParRead(byte? Adr, List<BulkParElement> elements)
		{
			Run("Bulk Parameter Read", Adr, () => ReadBulk(Adr, elements));
		}

		public dynamic GetValue(byte? Adr, ushort parameterId, byte instance, MeParType type)
		{
			BulkParElement element = new BulkParElement(parameterId, instance, type, null);
			Run("Get Value", Adr, () => ReadBulk(Adr, new List<BulkParElement> { element }));
			return element.Value;
		}

		public void SetValue(byte? Adr, ushort parameterId, byte instance, MeParType type, dynamic value)
		{
			object boxed = value;
			Run("Set Value", Adr, () =>
			{
				type = type == MeParType.None ? TypeOf(boxed) : type;
				LanreLioPacket request = ParameterRequest(Adr, "VT", parameterId, instance);
				request.Payload.AddUint8(WireType(type));
				AddValue(request.Payload, type, boxed);
				return querySet.Set(request);
			});
		}

		/// <returns>float[], int[], double[], long[], string or byte[], as the type (with None: the device) says.</returns>
		/// <param name="progress">Percent read, after each piece when expectedNrOfElements is given, and 100 at the end.</param>
		public dynamic GetBigData(byte? Adr, ushort parameterId, byte instance, MeParType type, Action<double> progress = null, int expectedNrOfElements = 0)
		{
			return Run("Get Big Data", Adr, () =>
			{
				List<object> elements = new List<object>();
				MeParType replyType;
				int n;
				bool more;
				do
				{
					LanreLioPacket request = ParameterRequest(Adr, "?VB", parameterId, instance);
					request.Payload.AddUint8(WireType(type));
					request.Payload.AddUint32((uint)elements.Count);
					MemoryStream reply = querySet.Query(request).Payload;
					replyType = (MeParType)(reply.ReadUint8() - 1);
					n = reply.ReadUint16();
					more = reply.ReadUint8() != 0;
					for (int i = 0; i < n; i++)
					{
						elements.Add(ReadValue(reply, replyType));
					}
					if (expectedNrOfElements > 0)
					{
						progress?.Invoke(Math.Min(100.0, 100.0 * elements.Count / expectedNrOfElements));
					}
				}
				while (more && n > 0);
				progress?.Invoke(100);
				return FromElements(replyType, elements);
			});
		}

		public void GetBigData(byte? Adr, ushort parameterId, byte instance, MeParType type, out object value)
		{
			value = GetBigData(Adr, parameterId, instance, type);
		}

		/// <param name="value">string, byte[] or an array of numbers.</param>
		/// <param name="progress">Percent written, after each piece.</param>
		public void SetBigData(byte? Adr, ushort parameterId, byte instance, MeParType type, object value, Action<double> progress = null)
		{
			Run("Set Big Data", Adr, () =>
			{
				type = type == MeParType.None ? TypeOf(value) : type;
				object[] elements = ToElements(value);
				int perPiece = (LanreLioFrame.MaxPayloadLength - BigDataHeaderLength) / ValueLength(type);
				int offset = 0;
				do
				{
					int n = Math.Min(perPiece, elements.Length - offset);
					LanreLioPacket request = ParameterRequest(Adr, "VB", parameterId, instance);
					request.Payload.AddUint8(WireType(type));
					request.Payload.AddUint32((uint)offset);
					request.Payload.AddUint16((ushort)n);
					request.Payload.AddUint8((byte)(offset + n < elements.Length ? 1 : 0));
					for (int i = 0; i < n; i++)
					{
						AddValue(request.Payload, type, elements[offset + i]);
					}
					querySet.Set(request);
					offset += n;
					progress?.Invoke(elements.Length == 0 ? 100 : 100.0 * offset / elements.Length);
				}
				while (offset < elements.Length);
				return offset;
			});
		}

		/// <summary>
		/// Sends length bytes of data as firmware file data (FD); a piece shorter than FirmwarePieceSize ends the file.
		/// </summary>
		public void DownloadFirmwareData(byte? Adr, byte[] data, int length)
		{
			Run("Download Firmware Data", Adr, () =>
			{
				int offset = 0;
				do
				{
					int n = Math.Min(FirmwarePieceSize, length - offset);
					LanreLioPacket request = Request('#', Adr, "FD");
					request.Payload.AddUint16((ushort)n);
					request.Payload.AddByteArray(data[offset..(offset + n)]);
					querySet.Set(request);
					offset += n;
				}
				while (offset < length);
				return offset;
			});
		}

		/// <summary>
		/// Writes one element (a whole value for numeric types) as the type says.
		/// </summary>
		public static void AddValue(MemoryStream payload, MeParType type, object value)
		{
			IFormatProvider invariant = CultureInfo.InvariantCulture;
			switch (type)
			{
				case MeParType.Float: payload.AddFloat32(Convert.ToSingle(value, invariant)); break;
				case MeParType.Int32: payload.AddInt32(Convert.ToInt32(value, invariant)); break;
				case MeParType.Double: payload.AddFloat64(Convert.ToDouble(value, invariant)); break;
				case MeParType.Int64: payload.AddInt64(Convert.ToInt64(value, invariant)); break;
				case MeParType.String:
				case MeParType.BYTEARRAY: payload.AddUint8(Convert.ToByte(value, invariant)); break;
				default: throw new ArgumentOutOfRangeException(nameof(type), $"No value of type {type}");
			}
		}

		/// <returns>float, int, double, long, or byte for the elements of String and BYTEARRAY.</returns>
		public static object ReadValue(MemoryStream payload, MeParType type)
		{
			return type switch
			{
				MeParType.Float => (object)payload.ReadFloat32(),
				MeParType.Int32 => payload.ReadInt32(),
				MeParType.Double => payload.ReadFloat64(),
				MeParType.Int64 => payload.ReadInt64(),
				MeParType.String or MeParType.BYTEARRAY => payload.ReadUint8(),
				_ => throw new ArgumentOutOfRangeException(nameof(type), $"No value of type {type}"),
			};
		}

		/// <summary>
		/// Characters of one element on the wire.
		/// </summary>
		public static int ValueLength(MeParType type)
		{
			return type == MeParType.Double || type == MeParType.Int64 ? 16 : type == MeParType.String || type == MeParType.BYTEARRAY ? 2 : 8;
		}

		/// <summary>
		/// The elements of a value: a string's Latin-1 chars and a 0, an array's items, or the value itself.
		/// </summary>
		public static object[] ToElements(object value)
		{
			return value switch
			{
				string text => Encoding.Latin1.GetBytes(text + "\0").Cast<object>().ToArray(),
				IEnumerable items => items.Cast<object>().ToArray(),
				_ => new[] { value },
			};
		}

		/// <summary>
		/// The value of elements read as type: an array of numbers, a string (up to the first 0) or byte[].
		/// </summary>
		public static object FromElements(MeParType type, List<object> elements)
		{
			return type switch
			{
				MeParType.Float => elements.Cast<float>().ToArray(),
				MeParType.Int32 => elements.Cast<int>().ToArray(),
				MeParType.Double => elements.Cast<double>().ToArray(),
				MeParType.Int64 => elements.Cast<long>().ToArray(),
				MeParType.String => Encoding.Latin1.GetString(elements.Cast<byte>().TakeWhile(b => b != 0).ToArray()),
				_ => elements.Cast<byte>().ToArray(),
			};
		}

		public static bool IsNumeric(MeParType type)
		{
			return type >= MeParType.Float && type <= MeParType.Int64;
		}

		internal static byte WireType(MeParType type)
		{
			return (byte)((int)type + 1);
		}

		/// <summary>
		/// The type of a value, or of its elements.
		/// </summary>
		private static MeParType TypeOf(object value)
		{
			Type type = value is Array array ? array.GetType().GetElementType() : value?.GetType();
			return type == typeof(float) ? MeParType.Float : type == typeof(int) ? MeParType.Int32 : type == typeof(double) ? MeParType.Double :
				type == typeof(long) ? MeParType.Int64 : type == typeof(string) ? MeParType.String : type == typeof(byte) ? MeParType.BYTEARRAY :
				throw new ArgumentException($"No parameter type for {type}");
		}

		private List<BulkParElement> ReadBulk(byte? Adr, List<BulkParElement> elements)
		{
			for (int first = 0; first < elements.Count; first += BulkMaxElements)
			{
				List<BulkParElement> group = elements.Skip(first).Take(BulkMaxElements).ToList();
				LanreLioPacket request = Request('#', Adr, "?VX");
				request.Payload.AddUint8((byte)group.Count);
				foreach (BulkParElement element in group)
				{
					request.Payload.AddUint16(element.ParameterId);
					request.Payload.AddUint8(element.Instance);
					request.Payload.AddUint8(WireType(element.Type));
				}
				MemoryStream reply = querySet.Query(request).Payload;
				foreach (BulkParElement element in group)
				{
					element.Value = ReadValue(reply, (MeParType)(reply.ReadUint8() - 1));
				}
			}
			return elements;
		}
	}
}
