// Part of the device stand-in (see Program.cs): one simulated device with its parameter memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DalveTra.LanreLio.Core;

namespace DalveTra.DeviceSimulator
{
	/// <summary>
	/// Error codes of a server error reply ('+' and the Uint8 code).
	/// </summary>
	public static class ServerError
	{
		public const byte UnknownCommand = 1;
		public const byte BadPayload = 2;
		public const byte OutOfRange = 3;
		public const byte ReadOnly = 4;
		public const byte NotSupported = 5;
		public const byte WrongType = 6;
	}

	public class ServerErrorException : Exception
	{
		public byte Code { get; }

		public ServerErrorException(byte code) : base($"Server error {code}")
		{
			Code = code;
		}
	}

	/// <summary>
	/// Marks a SimDevice method (LanreLioPacket request, MemoryStream payload, MemoryStream reply)
	/// that executes the mnemonic; each group of commands adds its handlers in its own file.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class CommandAttribute : Attribute
	{
		public string Mnemonic { get; }

		public CommandAttribute(string mnemonic)
		{
			Mnemonic = mnemonic;
		}
	}

	/// <summary>
	/// Marks a SimDevice method (SimParameter parameter, byte instance) that makes the device's
	/// change after a value of the parameter is written.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class WriteHookAttribute : Attribute
	{
		public ushort ParameterId { get; }

		public WriteHookAttribute(ushort parameterId)
		{
			ParameterId = parameterId;
		}
	}

	public enum ParType { Int32, Float32, Float64, Int64, String, Float32Array, Float64Array, Int64Array, ByteArray }

	[Flags]
	public enum ParFlags { None = 0, Writable = 1, Volatile = 2 }

	/// <summary>
	/// One parameter: metadata and a typed value per instance (int, float, double, long, string,
	/// float[], double[], long[] or byte[]).
	/// </summary>
	public class SimParameter
	{
		private static readonly string[] typeNames = { "int32", "float32", "float64", "int64", "string", "float32[]", "float64[]", "int64[]", "bytes" };

		public ushort Id { get; set; }
		public ParType Type { get; set; }
		public ParFlags Flags { get; set; }
		public double Min { get; set; }
		public double Max { get; set; }
		public int MaxElements { get; set; }
		public object[] Values { get; set; }

		/// <summary>
		/// The values a restart brings back: the starting values, and for parameters that are not
		/// volatile the values saved by SP.
		/// </summary>
		public object[] Saved { get; set; }

		/// <summary>
		/// "&lt;id&gt; &lt;type&gt; &lt;flags&gt; &lt;instances&gt; &lt;min&gt; &lt;max&gt; &lt;max elements&gt; &lt;value&gt;"
		/// </summary>
		public static SimParameter Parse(string line)
		{
			string[] f = line.Split((char[])null, 8, StringSplitOptions.RemoveEmptyEntries);
			SimParameter p = new SimParameter
			{
				Id = ushort.Parse(f[0]),
				Type = (ParType)Array.IndexOf(typeNames, f[1]),
				Flags = (f[2].Contains('W') ? ParFlags.Writable : 0) | (f[2].Contains('V') ? ParFlags.Volatile : 0),
				Min = double.Parse(f[4], CultureInfo.InvariantCulture),
				Max = double.Parse(f[5], CultureInfo.InvariantCulture),
				MaxElements = int.Parse(f[6]),
			};
			if ((int)p.Type < 0)
			{
				throw new FormatException($"Unknown type '{f[1]}' in: {line}");
			}
			string value = f.Length > 7 ? f[7].Trim() : "";
			p.Values = Enumerable.Range(0, int.Parse(f[3])).Select(_ => p.ParseValue(value)).ToArray();
			p.Saved = (object[])p.Values.Clone();
			return p;
		}

		public void AddValue(MemoryStream reply, byte instance)
		{
			object value = Values[instance - 1];
			switch (Type)
			{
				case ParType.Int32: reply.AddInt32((int)value); break;
				case ParType.Float32: reply.AddFloat32((float)value); break;
				case ParType.Float64: reply.AddFloat64((double)value); break;
				case ParType.Int64: reply.AddInt64((long)value); break;
				default: throw new ServerErrorException(ServerError.WrongType);
			}
		}

		public void ReadValue(MemoryStream request, byte instance)
		{
			object value;
			double number;
			switch (Type)
			{
				case ParType.Int32: value = request.ReadInt32(); number = (int)value; break;
				case ParType.Float32: value = request.ReadFloat32(); number = (float)value; break;
				case ParType.Float64: value = request.ReadFloat64(); number = (double)value; break;
				case ParType.Int64: value = request.ReadInt64(); number = (long)value; break;
				default: throw new ServerErrorException(ServerError.WrongType);
			}
			if (!(number >= Min && number <= Max))
			{
				throw new ServerErrorException(ServerError.OutOfRange);
			}
			Values[instance - 1] = value;
		}

		private object ParseValue(string text)
		{
			string[] items = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			CultureInfo inv = CultureInfo.InvariantCulture;
			return Type switch
			{
				ParType.Int32 => int.Parse(text, inv),
				ParType.Float32 => float.Parse(text, inv),
				ParType.Float64 => double.Parse(text, inv),
				ParType.Int64 => long.Parse(text, inv),
				ParType.String => text,
				ParType.Float32Array => items.Select(s => float.Parse(s, inv)).ToArray(),
				ParType.Float64Array => items.Select(s => double.Parse(s, inv)).ToArray(),
				ParType.Int64Array => items.Select(s => long.Parse(s, inv)).ToArray(),
				_ => Convert.FromHexString(text),
			};
		}
	}

	/// <summary>
	/// A device: address, ident string, firmware version info and parameters. Executes the
	/// requests (see LanreLioBasicCmd for the field layouts); the commands of the other files come
	/// from their Command methods.
	/// </summary>
	public partial class SimDevice
	{
		private static readonly Dictionary<string, Action<SimDevice, LanreLioPacket, MemoryStream, MemoryStream>> commands =
			Handlers<CommandAttribute, string, Action<SimDevice, LanreLioPacket, MemoryStream, MemoryStream>>(a => a.Mnemonic);

		private static readonly Dictionary<ushort, Action<SimDevice, SimParameter, byte>> writeHooks =
			Handlers<WriteHookAttribute, ushort, Action<SimDevice, SimParameter, byte>>(a => a.ParameterId);

		/// <summary>
		/// After RD the device acknowledges, then does not answer for this long.
		/// </summary>
		public static readonly TimeSpan RestartTime = TimeSpan.FromMilliseconds(500);

		public byte Address { get; set; }
		public string Ident { get; set; }
		public int FirmwareVersion { get; set; }
		public int FirmwareRevision { get; set; }
		public int BranchId { get; set; }
		public int BaudRate { get; set; } = 57600;
		public DateTime RestartingUntil { get; set; }
		public Dictionary<ushort, SimParameter> Parameters { get; } = new Dictionary<ushort, SimParameter>();

		/// <summary>
		/// Reads starting files: a "device &lt;address&gt; &lt;version x100&gt; &lt;revision&gt;
		/// &lt;branch id&gt; &lt;ident&gt;" line starts each device, the parameter lines below it
		/// belong to it (SimParameter.Parse), a "supplies &lt;addresses&gt;" line below it names the
		/// devices above that its output supplies. '#' starts a comment line.
		/// </summary>
		public static List<SimDevice> Load(params string[] paths)
		{
			List<SimDevice> devices = new List<SimDevice>();
			foreach (string line in paths.SelectMany(File.ReadAllLines).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
			{
				if (line.StartsWith("device "))
				{
					string[] f = line.Split((char[])null, 6, StringSplitOptions.RemoveEmptyEntries);
					devices.Add(new SimDevice
					{
						Address = byte.Parse(f[1]),
						FirmwareVersion = int.Parse(f[2]),
						FirmwareRevision = int.Parse(f[3]),
						BranchId = int.Parse(f[4]),
						Ident = f[5].PadRight(20).Substring(0, 20),
					});
				}
				else if (line.StartsWith("supplies "))
				{
					devices[^1].Supplied.AddRange(devices.Where(d => line.Split(' ', ',').Skip(1).Contains(d.Address.ToString())));
				}
				else
				{
					SimParameter p = SimParameter.Parse(line);
					devices[^1].Parameters[p.Id] = p;
				}
			}
			return devices;
		}

		/// <summary>
		/// Runs one request and returns the reply payload; a failure is thrown as ServerErrorException.
		/// </summary>
		public MemoryStream Execute(LanreLioPacket request)
		{
			MemoryStream payload = request.Payload;
			payload.Position = 0;
			if (payload.Length > LanreLioFrame.MaxPayloadLength)
			{
				throw new ServerErrorException(ServerError.BadPayload);
			}
			MemoryStream reply = new MemoryStream();
			try
			{
				string mnemonic = payload.ReadString(1);
				mnemonic += payload.ReadString(mnemonic == "?" ? 2 : 1);
				switch (mnemonic)
				{
					case "?IF":
						reply.AddString(Ident);
						break;
					case "?VR":
						ReadParameter(payload, out byte instance).AddValue(reply, instance);
						break;
					case "VS":
						SimParameter parameter = ReadParameter(payload, out instance);
						if (!parameter.Flags.HasFlag(ParFlags.Writable))
						{
							throw new ServerErrorException(ServerError.ReadOnly);
						}
						parameter.ReadValue(payload, instance);
						ParameterWritten(parameter, instance);
						break;
					case "?VL":
						parameter = ReadParameter(payload, out _);
						reply.AddFloat64(parameter.Min);
						reply.AddFloat64(parameter.Max);
						break;
					case "?VI":
						reply.AddInt32(FirmwareVersion);
						reply.AddInt32(FirmwareRevision);
						reply.AddInt32(BranchId);
						break;
					case "SA":
						int deviceType = payload.ReadInt32();
						int serialNumber = payload.ReadInt32();
						byte newAddress = payload.ReadUint8();
						payload.ReadUint8();
						if ((deviceType == 0 || deviceType == IntValue(100)) && (serialNumber == 0 || serialNumber == IntValue(102)))
						{
							Address = newAddress;
						}
						break;
					case "SP":
						foreach (SimParameter p in Parameters.Values.Where(p => !p.Flags.HasFlag(ParFlags.Volatile)))
						{
							p.Saved = (object[])p.Values.Clone();
						}
						break;
					case "RD":
						Restart();
						break;
					case "CS" when request.Control == '%':
					case "SS":
						BaudRate = (int)payload.ReadUint32();
						break;
					default:
						if (!commands.TryGetValue(mnemonic, out var command))
						{
							throw new ServerErrorException(ServerError.UnknownCommand);
						}
						command(this, request, payload, reply);
						break;
				}
			}
			catch (ArgumentOutOfRangeException)
			{
				throw new ServerErrorException(ServerError.BadPayload);
			}
			if (payload.Position != payload.Length)
			{
				throw new ServerErrorException(ServerError.BadPayload);
			}
			return reply;
		}

		/// <summary>
		/// The values a restart brings back; the device answers again after RestartTime.
		/// </summary>
		private int restarts;

		private void Restart()
		{
			foreach (SimParameter p in Parameters.Values)
			{
				p.Values = (object[])p.Saved.Clone();
			}
			// 115 differs after every start: a program that watches it sees that the device rebooted.
			if (Parameters.TryGetValue(115, out SimParameter bootParameter) && bootParameter.Type == ParType.Int32)
			{
				bootParameter.Values[0] = (int)bootParameter.Saved[0] + ++restarts;
			}
			RestartingUntil = DateTime.UtcNow + RestartTime;
		}

		private void ParameterWritten(SimParameter parameter, byte instance)
		{
			if (writeHooks.TryGetValue(parameter.Id, out var hook))
			{
				hook(this, parameter, instance);
			}
		}

		private static Dictionary<TKey, TDelegate> Handlers<TAttribute, TKey, TDelegate>(Func<TAttribute, TKey> key) where TAttribute : Attribute where TDelegate : Delegate
		{
			return typeof(SimDevice).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.Where(m => m.GetCustomAttribute<TAttribute>() != null)
				.ToDictionary(m => key(m.GetCustomAttribute<TAttribute>()), m => (TDelegate)m.CreateDelegate(typeof(TDelegate)));
		}

		private SimParameter ReadParameter(MemoryStream payload, out byte instance)
		{
			ushort id = payload.ReadUint16();
			instance = payload.ReadUint8();
			if (!Parameters.TryGetValue(id, out SimParameter parameter) || instance < 1 || instance > parameter.Values.Length)
			{
				throw new ServerErrorException(ServerError.NotSupported);
			}
			return parameter;
		}

		/// <summary>
		/// A byte array of the payload, each byte a Uint8 (2 hex chars).
		/// </summary>
		private static byte[] ReadBytes(MemoryStream payload, int length)
		{
			return Enumerable.Range(0, length).Select(_ => payload.ReadUint8()).ToArray();
		}

		private int IntValue(ushort id)
		{
			return Parameters.TryGetValue(id, out SimParameter p) && p.Type == ParType.Int32 ? (int)p.Values[0] : 0;
		}
	}
}
