/*
 * Runs CustLockManager against a device simulator served over TCP on a loopback port chosen by the
 * system, through a query set addressed to device 2. xUnit builds a new instance for each test, so
 * every test gets its own simulator, which Dispose stops. The manager, though, is the shared
 * CustLockManager.Current, so each test first calls Initialize to bind it to the current query
 * set. Locks builds one feature lock, one parameter lock and a password. Describe turns a list
 * into text so that two lists can be compared by content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DalveTra.CoSoG2.CustLock.Descriptors;
using DalveTra.DeviceSimulator;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.PhyWrapper;

namespace DalveTra.CoSoG2.CustLock.Tests
{
	/// <summary>
	/// CustLockManager as the LDD-113x program and the lock window (BasicWindows) call it, against an in-process device stand-in
	/// (the LDD-113x at address 2).
	/// </summary>
	public class CustLockManagerTests : IDisposable
	{
		private const string Identification = "9023-LDD-113x G2    ";
		private readonly Simulator simulator = new Simulator(SimDevice.Load(Path.Combine(AppContext.BaseDirectory, "devices.txt")));
		private readonly LanreLioQuerySet querySet;
		private readonly CustLockManager manager = CustLockManager.Current;

		public CustLockManagerTests()
		{
			LanreLioPhyTcp phy = new LanreLioPhyTcp();
			// Port 0 lets the system pick a free port, and the value Start returns is used as the
			// port to connect to.
			phy.OpenClient("127.0.0.1", simulator.Start(IPAddress.Loopback, 0));
			querySet = new LanreLioQuerySet(phy);
			querySet.SetDefaultDeviceAddress(2);
			querySet.SetIsReady(true);
			querySet.SetVersionIsOK(true);
		}

		public void Dispose()
		{
			simulator.Stop();
		}

		private static List<CustLockBase> Locks()
		{
			return new List<CustLockBase>
			{
				new FeatureLockDescriptor("Gps", true),
				new MeParIdLockDescriptor(22200, 1, true, "Lookup table"),
				new PasswordDescriptor() { Password = "secret" },
			};
		}

		private static string Describe(List<CustLockBase> locks)
		{
			return string.Join("|", locks.Select(l => l switch
			{
				FeatureLockDescriptor f => $"feature {f.FeatureName} {f.IsLocked}",
				MeParIdLockDescriptor m => $"parameter {m.MeParId}.{m.MeParInst} {m.IsLocked}",
				PasswordDescriptor p => $"password {p.Password}",
				_ => l.GetType().Name,
			}));
		}

		[Fact]
		public void LocksRoundTripThroughAFileOfTheSameDevice()
		{
			string path = Path.GetTempFileName();
			manager.Initialize(querySet, Identification);
			manager.SaveLocksToFile(Locks(), path);
			Assert.Equal(Describe(Locks()), Describe(manager.ReadLocksFromFile(path)));

			// A different identification string, read with the same file, is expected to give
			// null.
			manager.Initialize(querySet, "8065-TEC SW G01     ");
			Assert.Null(manager.ReadLocksFromFile(path));
			File.Delete(path);
		}

		[Fact]
		public async Task LocksRoundTripThroughTheDevice()
		{
			manager.Initialize(querySet, Identification);
			Assert.True(manager.LocksReadAndApplied);
			// The new simulator is expected to hold no locks, so the first Initialize applies
			// none.
			Assert.Empty(manager.CurrentlyAppliedLocks);

			await manager.SaveNewLocksToDeviceAsync(Locks());
			// Initialize runs again so the locks are read back from the device rather than kept in
			// the manager's memory.
			manager.Initialize(querySet, Identification);
			Assert.True(manager.LocksReadAndApplied);
			Assert.Equal(Describe(Locks()), Describe(manager.CurrentlyAppliedLocks));
		}

		/// <summary>
		/// CustLockConfigWindow: CheckPasswordAndShow asks for the applied password, applies the locks
		/// and collects them; Window_Closing applies what was collected; Save and Apply sets the password
		/// in the collected list and writes it; the ME settings' Reset clears it.
		/// </summary>
		[Fact]
		public async Task PasswordStaysThroughTheEditorAndAReconnectUntilReplacedOrReset()
		{
			manager.Initialize(querySet, Identification);
			await manager.SaveNewLocksToDeviceAsync(Locks());
			ManualResetEventSlim disconnected = new ManualResetEventSlim();
			EventHandler handler = (sender, e) => disconnected.Set();
			manager.OnDisconnected += handler;
			querySet.SetIsReady(false);
			// Waits up to five seconds for OnDisconnected before checking that the locks no longer
			// count as applied.
			Assert.True(disconnected.Wait(5000));
			Assert.False(manager.LocksReadAndApplied);
			manager.OnDisconnected -= handler;

			querySet.SetIsReady(true);
			querySet.SetVersionIsOK(true);
			// Setting ready and version OK again is expected to reread and apply the locks without
			// calling Initialize.
			Assert.True(manager.LocksReadAndApplied);
			// Two passes, as when the lock editor is opened twice. The password must survive
			// applying the current locks and then the collected ones each time.
			for (int open = 0; open < 2; open++)
			{
				Assert.Equal("secret", manager.CurrentlyAppliedLocks.OfType<PasswordDescriptor>().Single().Password);
				manager.ApplyNewLocks(manager.CurrentlyAppliedLocks);
				manager.ApplyNewLocks(manager.RiseOnCollectLocks().Locks);
			}

			List<CustLockBase> collected = manager.RiseOnCollectLocks().Locks;
			collected.OfType<PasswordDescriptor>().Single().Password = "changed";
			await manager.SaveNewLocksToDeviceAsync(collected);
			manager.ApplyNewLocks(collected);
			manager.Initialize(querySet, Identification);
			Assert.Equal("password changed", Describe(manager.CurrentlyAppliedLocks));

			// After the reset, a new Initialize is expected to find no locks on the device.
			manager.ResetCustomLockSettingsOnTheDevice();
			manager.Initialize(querySet, Identification);
			Assert.Empty(manager.CurrentlyAppliedLocks);
		}
	}
}
