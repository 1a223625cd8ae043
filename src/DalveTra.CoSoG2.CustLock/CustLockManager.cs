using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalveTra.Core.Diagnostics;
using DalveTra.CoSoG2.CustLock.Descriptors;
using DalveTra.LanreLio.Core;
using static DalveTra.LanreLio.Core.LanreLioG2Cmd;

namespace DalveTra.CoSoG2.CustLock
{
    /// <summary>
    /// Keeps the customer locks of the connected device: reads them from the device once its version
    /// is OK, hands them to the parts that enforce them (OnApplyLocks), gathers them from those parts
    /// (OnCollectLocks), and stores them on the device or in a file.
    /// </summary>
    public class CustLockManager
    {
        #region Constants
        /// <summary>
        /// Device parameter (BYTEARRAY, instance 1) that holds the serialized locks one after the other.
        /// </summary>
        public const ushort CustLockParameterId = 1130;
        #endregion

        #region Properties
        public static CustLockManager Current { get; } = new CustLockManager();

        public event EventHandler OnDisconnected;

        public event EventHandler<OnApplyLocksEventArgs> OnApplyLocks;

        public event EventHandler<OnApplyLocksEventArgs> OnCollectLocks;

        public bool LocksReadAndApplied { get; private set; }

        public List<CustLockBase> CurrentlyAppliedLocks { get; private set; } = new List<CustLockBase>();

        public bool IgnoreLocks { get; set; }

        public bool ShowLockSettings { get; set; }

        private LanreLioQuerySet querySet;
        private string identification;
        private SynchronizationContext context;
        #endregion // Properties

        #region Methods
        /// <summary>
        /// OnDisconnected is raised on the thread that calls this (the UI's), since its handlers close windows.
        /// </summary>
        public void Initialize(LanreLioQuerySet querySet, string identification)
        {
            if (this.querySet != null)
            {
                this.querySet.OnVersionIsOKTrue -= ReadAndApplyLocksFromTheDevice;
                this.querySet.OnConnectionReadyFalse -= Disconnected;
            }
            this.querySet = querySet;
            this.identification = identification;
            this.context = SynchronizationContext.Current;
            this.LocksReadAndApplied = false;
            querySet.OnVersionIsOKTrue += ReadAndApplyLocksFromTheDevice;
            querySet.OnConnectionReadyFalse += Disconnected;

            // The connector may have found the version OK before this call.
            if (querySet.VersionIsOK)
            {
                ReadAndApplyLocksFromTheDevice();
            }
        }

        public void ApplyNewLocks(List<CustLockBase> locks)
        {
            this.CurrentlyAppliedLocks = locks;
            OnApplyLocks?.Invoke(this, new OnApplyLocksEventArgs() { Locks = locks });
        }

        /// <summary>
        /// Each handler adds the locks of its part to the list. The password is the manager's own
        /// lock, which no part holds: the applied one is kept.
        /// </summary>
        public OnApplyLocksEventArgs RiseOnCollectLocks()
        {
            var args = new OnApplyLocksEventArgs();
            args.Locks.AddRange(CurrentlyAppliedLocks.OfType<PasswordDescriptor>());
            OnCollectLocks?.Invoke(this, args);
            return args;
        }

        public Task SaveNewLocksToDeviceAsync(List<CustLockBase> locks)
        {
            byte[] data = Serialize(locks);
            return Task.Run(() => WriteLocksToTheDevice(data));
        }

        public void ResetCustomLockSettingsOnTheDevice()
        {
            try
            {
                WriteLocksToTheDevice(new byte[0]);
                ApplyNewLocks(new List<CustLockBase>());
            }
            catch (Exception)
            {
                // Logged by WriteLocksToTheDevice.
            }
        }

        /// <summary>
        /// The file holds the identification given to Initialize (a length-prefixed string), then the
        /// locks as on the device.
        /// </summary>
        public void SaveLocksToFile(List<CustLockBase> locks, string path)
        {
            using (var binaryWriter = new BinaryWriter(File.Create(path)))
            {
                binaryWriter.Write(this.identification ?? "");
                binaryWriter.Write(Serialize(locks));
            }
        }

        /// <returns>The locks, or null when the file can't be read or belongs to another device.</returns>
        public List<CustLockBase> ReadLocksFromFile(string path)
        {
            try
            {
                var memoryStream = new MemoryStream(File.ReadAllBytes(path));
                if (new BinaryReader(memoryStream).ReadString() != (this.identification ?? ""))
                {
                    TraceLog.Warn("The custom lock file {0} belongs to another device", path);
                    return null;
                }
                return Deserialize(memoryStream);
            }
            catch (Exception ex)
            {
                TraceLog.Error("Custom locks not read from {0}: {1}", path, ex.Message);
                return null;
            }
        }

        private void ReadAndApplyLocksFromTheDevice()
        {
            try
            {
                byte[] data = new LanreLioG2Cmd(querySet).GetBigData(null, CustLockParameterId, 1, MeParType.BYTEARRAY);
                ApplyNewLocks(Deserialize(new MemoryStream(data)));
                this.LocksReadAndApplied = true;
            }
            catch (Exception ex)
            {
                TraceLog.Error("Custom locks not read from the device: {0}", ex.Message);
            }
        }

        private void WriteLocksToTheDevice(byte[] data)
        {
            try
            {
                new LanreLioG2Cmd(querySet).SetBigData(null, CustLockParameterId, 1, MeParType.BYTEARRAY, data);
            }
            catch (Exception ex)
            {
                TraceLog.Error("Custom locks not written to the device: {0}", ex.Message);
                throw;
            }
        }

        private void Disconnected()
        {
            this.LocksReadAndApplied = false;
            if (context != null)
            {
                context.Post(_ => OnDisconnected?.Invoke(this, EventArgs.Empty), null);
            }
            else
            {
                OnDisconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        private static byte[] Serialize(List<CustLockBase> locks)
        {
            var memoryStream = new MemoryStream();
            foreach (var custLock in locks)
            {
                custLock.SerializeContent(memoryStream);
            }
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Reads locks up to the end of the stream; the type ID byte of each selects its class.
        /// </summary>
        private static List<CustLockBase> Deserialize(MemoryStream memoryStream)
        {
            var locks = new List<CustLockBase>();
            while (memoryStream.Position < memoryStream.Length)
            {
                byte typeId = (byte)memoryStream.ReadByte();
                memoryStream.Position--;
                var custLock = CustLockBase.GetDerivedTypeBasedOnTypeId(typeId)
                    ?? throw new FormatException("Unknown lock type ID " + typeId);
                custLock.DeserializeContent(memoryStream);
                locks.Add(custLock);
            }
            return locks;
        }
        #endregion // Methods
    }
}
