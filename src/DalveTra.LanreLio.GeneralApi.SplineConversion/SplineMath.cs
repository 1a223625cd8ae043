/*
 * Fits a natural cubic or a linear spline through a list of points and writes each segment's
 * polynomial coefficients back onto the points. The list is sorted in place by X and rejected if
 * two points share an X, then the MathNet spline's private coefficient arrays are read by
 * reflection. Coefficients at index i describe the segment that starts at point i, so the last
 * point keeps whatever coefficients it already had.
 */
using MathNet.Numerics;
using MathNet.Numerics.Interpolation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DalveTra.LanreLio.GeneralApi.SplineConversion
{
    public static class SplineMath
    {
        public enum InterpolationMethods { CubicNatural, Linear }
        public static void Calulate(List<SplineSet> sets, InterpolationMethods interpolationMethod)
        {
            // Sorting uses SplineSet.CompareTo, so the caller's own list is reordered by ascending
            // X before it is passed to MathNet.
            sets.Sort();
            //check if the parameters are valid
            for (int i = 0; i < sets.Count - 1; i++)
            {
                // After sorting, equal X values sit next to each other, so checking neighbours
                // finds every duplicate: X values 3, 1, 3 become 1, 3, 3 and the second pair
                // throws.
                if (sets[i].X == sets[i + 1].X)
                    throw new ArgumentException("twice the same X value is not allowed");
            }
            if (interpolationMethod == InterpolationMethods.CubicNatural)
            {
                CubicSpline spline = CubicSpline.InterpolateNatural(
                    sets.Select(p => p.X),
                    sets.Select(p => p.Y));
                Type type = typeof(CubicSpline);
                // These coefficient arrays are private, so they are read by field name; entry i is
                // the factor of (x - X[i]) to the matching power.
                double[] coeff0 = (double[])type.GetField("_c0", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spline);
                double[] coeff1 = (double[])type.GetField("_c1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spline);
                double[] coeff2 = (double[])type.GetField("_c2", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spline);
                double[] coeff3 = (double[])type.GetField("_c3", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spline);

                // Stops one short of the end because n points form only n - 1 segments.
                for (int i = 0; i < sets.Count - 1; i++)
                {
                    sets[i].A0 = coeff0[i];
                    sets[i].A1 = coeff1[i];
                    sets[i].A2 = coeff2[i];
                    sets[i].A3 = coeff3[i];
                }
            }
            else if (interpolationMethod == InterpolationMethods.Linear)
            {
                LinearSpline spline = LinearSpline.Interpolate(
                    sets.Select(p => p.X),
                    sets.Select(p => p.Y));

                Type type = typeof(LinearSpline);
                double[] coeff0 = (double[])type.GetField("_c0", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spline);
                double[] coeff1 = (double[])type.GetField("_c1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spline);

                for (int i = 0; i < sets.Count - 1; i++)
                {
                    sets[i].A0 = coeff0[i];
                    sets[i].A1 = coeff1[i];
                    // A linear segment has no square or cube term, so these are cleared rather
                    // than left over from an earlier cubic fit.
                    sets[i].A2 = 0;
                    sets[i].A3 = 0;
                }
            }
        }
    }
}
