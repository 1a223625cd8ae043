using System;
using System.IO;

namespace DalveTra.LanreLio.Core
{
	/// <summary>
	/// G1 commands, one parameter value at a time. Request fields after the mnemonic
	/// (id = Uint16 parameter id, inst = Uint8 instance) and the reply payload:
	///   ?IF                          -> ident string, 20 ASCII chars
	///   ?VR id inst                  -> the value as the device keeps it: Int32 or Float32 (8 chars), Int64 or Float64 (16 chars)
	///   VS  id inst value            -> empty (acknowledge)
	///   ?VL id inst                  -> Float64 min, Float64 max
	///   ?VI                          -> Int32 firmware version x100, Int32 revision, Int32 branch id
	///   SA  Int32 device type, Int32 serial number, Uint8 new address, Uint8 reserved (0) -> empty; type or serial 0 matches any device
	///   SP                           -> empty; the device saves its parameters to flash
	///   RD                           -> empty; then the device restarts
	///   CS  Uint32 baud rate ('%')   -> empty; then the device changes its speed
	///   SS  Uint32 baud rate         -> empty; the older speed change of service software firmware
	/// Every failure is thrown as ComCommandException with the GeneralException or ServerException inside.
	/// </summary>
	public class LanreLioBasicCmd
	{
		/// <summary>
		/// Reply of ?VI.
		/// </summary>
		public class FirmwareVersionInfo
		{
			/// <summary>
			/// Version x100, e.g. 412 for 4.12.
			/// </summary>
			public int Version { get; set; }
			public int Revision { get; set; }
			public int BranchId { get; set; }
		}

		private readonly LanreLioQuerySet querySet;

		public LanreLioBasicCmd(LanreLioQuerySet querySet)
		{
			this.querySet = querySet;
		}

		public string GetIdentString(byte? Adr = null, LanreLioQuerySetSpecs specs = null)
		{
			return Run("Get Ident String", Adr, () =>
			{
				MemoryStream payload = querySet.Query(Request('#', Adr, "?IF"), specs).Payload;
				return payload.ReadString((int)payload.Length);
			});
		}

		public int GetINT32Value(byte? Adr = null, ushort parameterId = 0, byte Instance = 1, LanreLioQuerySetSpecs specs = null)
		{
			return Run("Get INT32 Value", Adr, () => ReadValue(Adr, parameterId, Instance, specs).ReadInt32());
		}

		/// <returns>The device's acknowledge.</returns>
		public LanreLioPacket SetINT32Value(byte? Adr, ushort parameterId, byte Instance, int value, LanreLioQuerySetSpecs specs = null)
		{
			return Run("Set INT32 Value", Adr, () => WriteValue(Adr, parameterId, Instance, p => p.AddInt32(value), specs));
		}

		public float GetFloatValue(byte? Adr, ushort parameterId, byte Instance = 1, LanreLioQuerySetSpecs specs = null)
		{
			return Run("Get Float Value", Adr, () => ReadValue(Adr, parameterId, Instance, specs).ReadFloat32());
		}

		public void SetFloatValue(byte? Adr, ushort parameterId, byte Instance, float value, LanreLioQuerySetSpecs specs = null)
		{
			Run("Set Float Value", Adr, () => WriteValue(Adr, parameterId, Instance, p => p.AddFloat32(value), specs));
		}

		public double GetDoubleValue(byte? Adr, ushort parameterId, byte Instance = 1, LanreLioQuerySetSpecs specs = null)
		{
			return Run("Get Double Value", Adr, () => ReadValue(Adr, parameterId, Instance, specs).ReadFloat64());
		}

		public void SetDoubleValue(byte? Adr, ushort parameterId, byte Instance, double value, LanreLioQuerySetSpecs specs = null)
		{
			Run("Set Double Value", Adr, () => WriteValue(Adr, parameterId, Instance, p => p.AddFloat64(value), specs));
		}

		public long GetINT64Value(byte? Adr, ushort parameterId, byte Instance = 1, LanreLioQuerySetSpecs specs = null)
		{
			return Run("Get INT64 Value", Adr, () => ReadValue(Adr, parameterId, Instance, specs).ReadInt64());
		}

		public void SetINT64Value(byte? Adr, ushort parameterId, byte Instance, long value, LanreLioQuerySetSpecs specs = null)
		{
			Run("Set INT64 Value", Adr, () => WriteValue(Adr, parameterId, Instance, p => p.AddInt64(value), specs));
		}

		public void GetLimits(byte? Adr, ushort parameterId, byte Instance, out double min, out double max)
		{
			(min, max) = Run("Get Limits", Adr, () =>
			{
				MemoryStream payload = querySet.Query(ParameterRequest(Adr, "?VL", parameterId, Instance)).Payload;
				return (payload.ReadFloat64(), payload.ReadFloat64());
			});
		}

		public void ResetDevice(byte? Adr = null)
		{
			Run("Reset Device", Adr, () => querySet.Set(Request('#', Adr, "RD")));
		}

		/// <summary>
		/// Devices of deviceType (0: any) with serialNumber (0: any) take newAddress.
		/// </summary>
		public void SetDeviceAddress(byte? Adr, int deviceType, int serialNumber, byte newAddress, byte reserved)
		{
			Run("Set Device Address", Adr, () =>
			{
				LanreLioPacket request = Request('#', Adr, "SA");
				request.Payload.AddInt32(deviceType);
				request.Payload.AddInt32(serialNumber);
				request.Payload.AddUint8(newAddress);
				request.Payload.AddUint8(reserved);
				return querySet.Set(request);
			});
		}

		public void TriggerParameterSaveToFlash(byte? Adr)
		{
			Run("Save Parameters to Flash", Adr, () => querySet.Set(Request('#', Adr, "SP")));
		}

		/// <summary>
		/// The device answers at the old speed and changes afterwards; the phy's speed is left to the caller.
		/// </summary>
		public void ChangeComSpeed(byte? Adr, int BaudRate, LanreLioQuerySetSpecs specs = null)
		{
			Run("Change Com Speed", Adr, () => querySet.Set(SpeedRequest('%', Adr, "CS", BaudRate), specs));
		}

		/// <summary>
		/// The speed change that firmware for the service software understands (devices with NeedsServiceChangeSpeed).
		/// </summary>
		public void ChangeComSpeedSeSo(byte? Adr, int BaudRate, LanreLioQuerySetSpecs specs = null)
		{
			Run("Change Com Speed SeSo", Adr, () => querySet.Set(SpeedRequest('#', Adr, "SS", BaudRate), specs));
		}

		/// <summary>
		/// Older firmware knows no ?VI and throws ComCommandException.
		/// </summary>
		public int GetBranchId(byte? Adr = null)
		{
			return GetFirmwareVersionInfo(Adr).BranchId;
		}

		public FirmwareVersionInfo GetFirmwareVersionInfo(byte? Adr = null)
		{
			return Run("Get Firmware Version Info", Adr, () =>
			{
				MemoryStream payload = querySet.Query(Request('#', Adr, "?VI")).Payload;
				return new FirmwareVersionInfo { Version = payload.ReadInt32(), Revision = payload.ReadInt32(), BranchId = payload.ReadInt32() };
			});
		}

		internal static LanreLioPacket Request(char control, byte? address, string mnemonic)
		{
			LanreLioPacket request = new LanreLioPacket(control, address);
			request.Payload.AddString(mnemonic);
			return request;
		}

		internal static LanreLioPacket ParameterRequest(byte? address, string mnemonic, ushort parameterId, byte instance)
		{
			LanreLioPacket request = Request('#', address, mnemonic);
			request.Payload.AddUint16(parameterId);
			request.Payload.AddUint8(instance);
			return request;
		}

		private static LanreLioPacket SpeedRequest(char control, byte? address, string mnemonic, int baudRate)
		{
			LanreLioPacket request = Request(control, address, mnemonic);
			request.Payload.AddUint32((uint)baudRate);
			return request;
		}

		private MemoryStream ReadValue(byte? address, ushort parameterId, byte instance, LanreLioQuerySetSpecs specs)
		{
			return querySet.Query(ParameterRequest(address, "?VR", parameterId, instance), specs).Payload;
		}

		private LanreLioPacket WriteValue(byte? address, ushort parameterId, byte instance, Action<MemoryStream> addValue, LanreLioQuerySetSpecs specs)
		{
			LanreLioPacket request = ParameterRequest(address, "VS", parameterId, instance);
			addValue(request.Payload);
			return querySet.Set(request, specs);
		}

		internal static T Run<T>(string command, byte? address, Func<T> action)
		{
			try
			{
				return action();
			}
			catch (Exception e)
			{
				throw new ComCommandException($"{command} failed: Address: {address}, Detail: {e.Message}", e);
			}
		}
	}
}
