using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using DalveTra.DeviceSimulator;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.GeneralApi.SplineConversion;
using DalveTra.LanreLio.PhyWrapper;

namespace DalveTra.LanreLio.GeneralApi.Tests
{
	/// <summary>
	/// Spline coefficients (012) and their way to and from the device stand-in (parameter 4100 of the TEC).
	/// </summary>
	public class SplineTests
	{
		private static double[] Coefficients(SplineSet set) => new[] { set.A0, set.A1, set.A2, set.A3 }.Select(c => Math.Round(c, 9)).ToArray();

		private static float[] Floats(List<SplineSet> sets) => sets.SelectMany(s => new[] { s.X, s.Y, s.A3, s.A2, s.A1, s.A0 }).Select(v => (float)v).ToArray();

		[Fact]
		public void SplinesAreCalculatedDownloadedAndUploadedPerInstance()
		{
			Simulator simulator = new Simulator(SimDevice.Load(Path.Combine(AppContext.BaseDirectory, "devices.txt")));
			LanreLioPhyTcp phy = new LanreLioPhyTcp();
			phy.OpenClient("127.0.0.1", simulator.Start(IPAddress.Loopback, 0));
			try
			{
				LanreLioQuerySet querySet = new LanreLioQuerySet(phy);
				List<SplineSet> sets = Enumerable.Range(1, 10).Select(x => new SplineSet(x, 2 + x * 0.1 + (x == 10 ? -0.01 : 0))).ToList();
				SplineMath.Calulate(sets, SplineMath.InterpolationMethods.CubicNatural);
				SplineCom splineCom = new SplineCom(querySet);
				splineCom.Download(null, 4100, 2, sets);

				Assert.Equal(Floats(sets), Floats(splineCom.Upload(null, 4100, 2)));
				Assert.Empty(splineCom.Upload(null, 4100, 1));
				new LanreLioG2Cmd(querySet).SetBigData(null, 4100, 3, LanreLioG2Cmd.MeParType.Float, new float[7]);
				Assert.Throws<FormatException>(() => splineCom.Upload(null, 4100, 3));
			}
			finally
			{
				simulator.Stop();
			}
		}

		[Fact]
		public void LinearCoefficientsAreValueAndSlopeOfEachSortedInterval()
		{
			List<SplineSet> sets = new List<SplineSet> { new SplineSet(3, 3), new SplineSet(0, 0), new SplineSet(1, 2) };
			SplineMath.Calulate(sets, SplineMath.InterpolationMethods.Linear);
			Assert.Equal(new double[] { 0, 1, 3 }, sets.Select(s => s.X));
			Assert.Equal(new double[] { 0, 2, 0, 0 }, Coefficients(sets[0]));
			Assert.Equal(new double[] { 2, 0.5, 0, 0 }, Coefficients(sets[1]));
			Assert.Equal(new double[] { 0, 0, 0, 0 }, Coefficients(sets[2]));

			sets.Add(new SplineSet(1, 5));
			Assert.Throws<ArgumentException>(() => SplineMath.Calulate(sets, SplineMath.InterpolationMethods.Linear));
		}

		[Fact]
		public void CubicNaturalCoefficientsAreThePolynomialsOfEachInterval()
		{
			// Through (0,0), (1,1), (2,0) with zero curvature at both ends: y'' = -3 at x = 1.
			List<SplineSet> sets = new List<SplineSet> { new SplineSet(0, 0), new SplineSet(1, 1), new SplineSet(2, 0) };
			SplineMath.Calulate(sets, SplineMath.InterpolationMethods.CubicNatural);
			Assert.Equal(new double[] { 0, 1.5, 0, -0.5 }, Coefficients(sets[0]));
			Assert.Equal(new double[] { 1, 0, -1.5, 0.5 }, Coefficients(sets[1]));
		}
	}
}
