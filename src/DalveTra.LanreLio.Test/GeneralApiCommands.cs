/*
 * Offers a console sub-menu that writes four fixed test splines to a device through one SplineCom
 * and reads them back. SubLoop repeats the menu until 0 is chosen. Choice 1 builds four ten-point
 * lists, runs SplineMath.Calulate on each with the Linear method, and downloads each under index 1
 * to 4. Choice 2 uploads those same four indices. Both directions pass the same 4100 value and a
 * null first argument, so uploads read the slots that downloads wrote.
 */
using System;
using System.Collections.Generic;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.GeneralApi.SplineConversion;

namespace DalveTra.LanreLio.Test
{
    public class GeneralApiCommands
    {
        /// <summary>
        /// Created once in the constructor and shared by the download and upload paths, so every
        /// menu choice reuses the same query set.
        /// </summary>
        private SplineCom splineCom;

        public GeneralApiCommands(LanreLioQuerySet lanreLioQuerySet) { splineCom= new SplineCom(lanreLioQuerySet); }

        public void SubLoop()
        {
            var isRunning = true;
            while (isRunning)
            {
                Console.WriteLine("Please select a Function:");
                Console.WriteLine("00: For exit");
                Console.WriteLine("01: Spline Calculate and download");
                Console.WriteLine("02: Spline Upload");
                // ReadInt is given the range 0 to 2, which matches the three switch cases; a value
                // that no case handles would just redisplay the menu.
                var consoleLine = ConsoleHelper.ReadInt(0, 2, "Write an integer value and press enter: ");

                switch (consoleLine)
                {
                    case 0:
                        isRunning = false;
                        break;
                    case 1:
                        SplineCalculateAndDownload();
                        break;
                    case 2:
                        SplineUpload();
                        break;
                }
            }
        }

        private void SplineCalculateAndDownload()
        {
            // Each list holds x values 1 to 10. List n has y values rising by 0.1 from n.1, with
            // its last point at n.99; for this first list that is 1.1, 1.2 … 1.9, then 1.99.
            var spline = new List<SplineSet>();
            spline.Add(new SplineSet(Convert.ToDouble(1), 1.1f));
            spline.Add(new SplineSet(Convert.ToDouble(2), 1.2f));
            spline.Add(new SplineSet(Convert.ToDouble(3), 1.3f));
            spline.Add(new SplineSet(Convert.ToDouble(4), 1.4f));
            spline.Add(new SplineSet(Convert.ToDouble(5), 1.5f));
            spline.Add(new SplineSet(Convert.ToDouble(6), 1.6f));
            spline.Add(new SplineSet(Convert.ToDouble(7), 1.7f));
            spline.Add(new SplineSet(Convert.ToDouble(8), 1.8f));
            spline.Add(new SplineSet(Convert.ToDouble(9), 1.9f));
            spline.Add(new SplineSet(Convert.ToDouble(10), 1.99f));

            // The return value of Calulate isn't used, so anything it computes reaches Download
            // only through the list passed to it; that is why it must run before Download.
            SplineMath.Calulate(spline, SplineMath.InterpolationMethods.Linear);

            // The third argument picks the slot: 1 here, and 2, 3 and 4 below. SplineUpload reads
            // the same four numbers back.
            splineCom.Download(null, (UInt16)4100, 1, spline);

            var spline2 = new List<SplineSet>();
            spline2.Add(new SplineSet(Convert.ToDouble(1), 2.1f));
            spline2.Add(new SplineSet(Convert.ToDouble(2), 2.2f));
            spline2.Add(new SplineSet(Convert.ToDouble(3), 2.3f));
            spline2.Add(new SplineSet(Convert.ToDouble(4), 2.4f));
            spline2.Add(new SplineSet(Convert.ToDouble(5), 2.5f));
            spline2.Add(new SplineSet(Convert.ToDouble(6), 2.6f));
            spline2.Add(new SplineSet(Convert.ToDouble(7), 2.7f));
            spline2.Add(new SplineSet(Convert.ToDouble(8), 2.8f));
            spline2.Add(new SplineSet(Convert.ToDouble(9), 2.9f));
            spline2.Add(new SplineSet(Convert.ToDouble(10), 2.99f));

            SplineMath.Calulate(spline2, SplineMath.InterpolationMethods.Linear);

            splineCom.Download(null, (UInt16)4100, 2, spline2);

            var spline3 = new List<SplineSet>();
            spline3.Add(new SplineSet(Convert.ToDouble(1), 3.1f));
            spline3.Add(new SplineSet(Convert.ToDouble(2), 3.2f));
            spline3.Add(new SplineSet(Convert.ToDouble(3), 3.3f));
            spline3.Add(new SplineSet(Convert.ToDouble(4), 3.4f));
            spline3.Add(new SplineSet(Convert.ToDouble(5), 3.5f));
            spline3.Add(new SplineSet(Convert.ToDouble(6), 3.6f));
            spline3.Add(new SplineSet(Convert.ToDouble(7), 3.7f));
            spline3.Add(new SplineSet(Convert.ToDouble(8), 3.8f));
            spline3.Add(new SplineSet(Convert.ToDouble(9), 3.9f));
            spline3.Add(new SplineSet(Convert.ToDouble(10), 3.99f));

            SplineMath.Calulate(spline3, SplineMath.InterpolationMethods.Linear);

            splineCom.Download(null, (UInt16)4100, 3, spline3);

            var spline4 = new List<SplineSet>();
            spline4.Add(new SplineSet(Convert.ToDouble(1), 4.1f));
            spline4.Add(new SplineSet(Convert.ToDouble(2), 4.2f));
            spline4.Add(new SplineSet(Convert.ToDouble(3), 4.3f));
            spline4.Add(new SplineSet(Convert.ToDouble(4), 4.4f));
            spline4.Add(new SplineSet(Convert.ToDouble(5), 4.5f));
            spline4.Add(new SplineSet(Convert.ToDouble(6), 4.6f));
            spline4.Add(new SplineSet(Convert.ToDouble(7), 4.7f));
            spline4.Add(new SplineSet(Convert.ToDouble(8), 4.8f));
            spline4.Add(new SplineSet(Convert.ToDouble(9), 4.9f));
            spline4.Add(new SplineSet(Convert.ToDouble(10), 4.99f));

            SplineMath.Calulate(spline4, SplineMath.InterpolationMethods.Linear);

            splineCom.Download(null, (UInt16)4100, 4, spline4);
        }

        private void SplineUpload()
        {
            // The four calls run in sequence. An exception from any of them skips the rest and
            // leaves the sub-menu, since SubLoop doesn't catch it.
            var spline = splineCom.Upload(null, (UInt16)4100, 1);

            var spline2 = splineCom.Upload(null, (UInt16)4100, 2);

            var spline3 = splineCom.Upload(null, (UInt16)4100, 3);

            var spline4 = splineCom.Upload(null, (UInt16)4100, 4);
        }
    }
}
