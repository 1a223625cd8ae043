/*
 * Checks the coefficients that SplineMath.Calulate writes into each SplineSet, rounded to nine
 * places to absorb floating-point error. The calculation sorts the list in place by X and refuses
 * a repeated X with an ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalveTra.LanreLio.GeneralApi.SplineConversion;

namespace DalveTra.LanreLio.GeneralApi.Tests
{
	/// <summary>
	/// Spline coefficients of linear and natural cubic splines.
	/// </summary>
	public class SplineTests
	{
		private static double[] Coefficients(SplineSet set) => new[] { set.A0, set.A1, set.A2, set.A3 }.Select(c => Math.Round(c, 9)).ToArray();

		[Fact]
		public void LinearCoefficientsAreValueAndSlopeOfEachSortedInterval()
		{
			// Sorted, the points are (0,0), (1,2) and (3,3). The first interval has A0 = 0 and
			// slope 2/1 = 2, and the second has A0 = 2 and slope (3-2)/(3-1) = 0.5. The last point
			// starts no interval, so its coefficients stay zero.
			List<SplineSet> sets = new List<SplineSet> { new SplineSet(3, 3), new SplineSet(0, 0), new SplineSet(1, 2) };
			SplineMath.Calulate(sets, SplineMath.InterpolationMethods.Linear);
			Assert.Equal(new double[] { 0, 1, 3 }, sets.Select(s => s.X));
			Assert.Equal(new double[] { 0, 2, 0, 0 }, Coefficients(sets[0]));
			Assert.Equal(new double[] { 2, 0.5, 0, 0 }, Coefficients(sets[1]));
			Assert.Equal(new double[] { 0, 0, 0, 0 }, Coefficients(sets[2]));

			// A second point at X = 1 makes the X values non-unique.
			sets.Add(new SplineSet(1, 5));
			Assert.Throws<ArgumentException>(() => SplineMath.Calulate(sets, SplineMath.InterpolationMethods.Linear));
		}

		[Fact]
		public void CubicNaturalCoefficientsAreThePolynomialsOfEachInterval()
		{
			// Through (0,0), (1,1), (2,0) with zero curvature at both ends: y'' = -3 at x = 1.
			List<SplineSet> sets = new List<SplineSet> { new SplineSet(0, 0), new SplineSet(1, 1), new SplineSet(2, 0) };
			SplineMath.Calulate(sets, SplineMath.InterpolationMethods.CubicNatural);
			// On [0,1], y = 1.5x - 0.5x³ gives y(1) = 1, with y'' = -3x, so -3 at x = 1.
			Assert.Equal(new double[] { 0, 1.5, 0, -0.5 }, Coefficients(sets[0]));
			// The coefficients apply to the offset t = x - 1. y = 1 - 1.5t² + 0.5t³ gives y = 0 at
			// t = 1, and y'' = -3 + 3t is 0 there.
			Assert.Equal(new double[] { 1, 0, -1.5, 0.5 }, Coefficients(sets[1]));
		}
	}
}
