/*
 * Interactive console test bench that sends queries to a device over one shared LanreLioQuerySet.
 * The constructor wraps that query set in a G2 command helper and a basic command helper. SubLoop
 * shows a numbered menu and calls one private test per entry until 0 is chosen. Tests either build
 * raw packets and read the reply fields in order, or write parameters through the helpers and read
 * them back. Several tests loop forever or end only by throwing, so the menu comes back only when
 * the chosen test returns.
 */
using System;
using System.Threading;
using DalveTra.Core.Diagnostics;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.LDD;
using DalveTra.LanreLio.LDD.LookupTable;
using DalveTra.LanreLio.PhyWrapper;
using DalveTra.LanreLio.TEC;
using DalveTra.LanreLio.TEC.CRTVStream;

namespace DalveTra.LanreLio.Test
{
	/// <summary>
	/// All device traffic below goes over the one query set passed in, apart from the power switch
	/// port opened in TecPowerOffOnWaitForCom.
	/// </summary>
	public class DebugSpecialCommands
	{
		private LanreLioQuerySet lanreLioQuerySet;
		private LanreLioG2Cmd lanreLioG2Cmd;
		private LanreLioBasicCmd lanreLioBasicCmd;
		
		/// <summary>
		/// Both helpers are built on the given query set, so they share its connection with each
		/// other and with the raw packet tests.
		/// </summary>
		public DebugSpecialCommands(LanreLioQuerySet lanreLioQuerySet)
		{
			this.lanreLioQuerySet = lanreLioQuerySet;
			lanreLioG2Cmd = new LanreLioG2Cmd(lanreLioQuerySet);
			lanreLioBasicCmd = new LanreLioBasicCmd(lanreLioQuerySet);
		}
		
		/// <summary>
		/// Runs until 0 is entered. Nothing here catches exceptions, so one thrown by a test also
		/// ends this method.
		/// </summary>
		public void SubLoop()
		{
			bool bLoop = true;
			while (bLoop)
			{
				Console.WriteLine("Please select a Function:");

                Console.WriteLine("00: For exit");
                Console.WriteLine("01: Test LTR-1200 search command (?RC)");
                Console.WriteLine("02: Query not available command (XX)");
                Console.WriteLine("03: Test for DPY-Display function");
                Console.WriteLine("04: Reset LTC-1141 and check the status");
                Console.WriteLine("05: Endless read IF String (?IF)");
                Console.WriteLine("06: LTC-1141 Lookup Table write/read Test");
				Console.WriteLine("07: Test TC ?TT Command (Customer specific)");
				Console.WriteLine("08: LTR-1200 Test different Addresses");
				Console.WriteLine("09: G2 Write, Read 64 Bit Parameters");
				Console.WriteLine("10: G2 Write, Read 64 Bit Big Parameters");
				Console.WriteLine("11: G2 Test Big Par Limts");
				Console.WriteLine("12: Test CRTVStream CSV");
				Console.WriteLine("13: Test LDD-13xx lookup table download");
                Console.WriteLine("14: Test TEC Reset wait for COM");
                Console.WriteLine("15: Test Power OFF and ON wait for com");

                // The range passed to ReadInt, 0 to 15, must match the menu, so adding a test
                // means widening it as well as adding a case.
                switch (ConsoleHelper.ReadInt(0, 15, "Write an integer value and press enter: "))
                {
                    case 0: //0: For exit
                        bLoop = false;
                        break;
                    case 1: //1: Test LTR-1200 search command (?RC)
                        RackCommandTest();
                        break;
                    case 2: //2: Query not available command (XX)
                        NotAvailabeCommandTest();
                        break;
                    // Despite its menu text, entry 3 runs WriteSeveralTimesToBigPar, which writes
                    // strings in an endless loop.
                    case 3: //3: Test for DPY-Display function
                        WriteSeveralTimesToBigPar();
                        break;
                    case 4: //4: Reset LTC-1141 and check the status
                        ResetLTC1141AndCheckStatus();
                        break;
                    case 5: //5: Endless read IF String (?IF)
                        EndlessReadIF();
                        break;
                    case 6: //6: LTC-1141 Lookup Table write/read Test
                        LTC1141LookupTableWriteReadTest();
                        break;
					case 7:
						TestTecTTCommand();
						break;
					case 8:
						TestLtr1200DiffAddresses();
						break;
					case 9:
						G2WriteRead64BitParameters();
						break;
					case 10:
						G2WriteRead64BitBigParameters();
						break;
					case 11:
						G2TestBigParLimits();
						break;
					case 12:
						TestCRTVStream();
						break;
					case 13:
						TestLDD13xxLUTDownload();
						break;
                    case 14:
                        TecResetWaitForCom();
                        break;
                    case 15:
                        TecPowerOffOnWaitForCom();
                        break;

                }
			}
		}

        /// <summary>
        /// Displays the device address, the addressed instance and the HMI com version
        /// </summary>
        void RackCommandTest()
        {
            // Builds the ?RC request by hand: the command string followed by one uint8 of value 1,
            // in a packet created with '#' and 255.
            LanreLioPacket mePacket = new LanreLioPacket('#', 255);
            LanreLioVarConvert.AddString(mePacket.Payload, "?RC");
            LanreLioVarConvert.AddUint8(mePacket.Payload, (byte)0x01);

            LanreLioPacket lanreLioBack = lanreLioQuerySet.Query(mePacket);

            // C# evaluates the arguments left to right, so the three reads take the reply fields
            // in the order they are labelled. Swapping them would attach the values to the wrong
            // labels.
            Console.WriteLine("Device Address: {0}; Addressed Instance: {1}; HMI Com Version {2}", LanreLioVarConvert.ReadUint8(lanreLioBack.Payload), LanreLioVarConvert.ReadUint8(lanreLioBack.Payload), LanreLioVarConvert.ReadUint16(lanreLioBack.Payload));
        }

        /// <summary>
        /// Start No Query available command ("XX")
        /// </summary>
        void NotAvailabeCommandTest()
        {
            // Sends a command string the device is not expected to know. The reply is discarded,
            // so the only visible effect is whatever Query itself reports or throws.
            LanreLioPacket mePacket = new LanreLioPacket('#', 0);
            LanreLioVarConvert.AddString(mePacket.Payload, "XX");

            lanreLioQuerySet.Query(mePacket);
        }

        /// <summary>
        /// Never returns. Each pass writes a counter string to instance 1 of parameter 6024 and the
        /// local time string to instance 3, with no delay between writes.
        /// </summary>
        void WriteSeveralTimesToBigPar()
        {
            int ctr = 0;
            while (true)
            {
                string bigString = string.Format("Ctr = {0}", ctr);
                lanreLioG2Cmd.SetBigData(null, 6024, 1, (LanreLioG2Cmd.MeParType.Parameter_String), bigString, null);
                ConsoleHelper.WriteGreen("Wrote {0}", bigString);
                // ctr is an unchecked int, so after 2,147,483,647 it wraps to a negative value.
                ctr++;

                // DateTime.Now.ToString uses the current culture's format, so the text written
                // differs between machines.
                string dateString = DateTime.Now.ToString();
                lanreLioG2Cmd.SetBigData(null, 6024, 3, (LanreLioG2Cmd.MeParType.Parameter_String), dateString, null);

            }
        }

        /// <summary>
        /// Writing 1 to parameter 1111 starts the reset. After 5 s, status parameter 1104 is read,
        /// and the cycle repeats as long as it reads 20.
        /// </summary>
        void ResetLTC1141AndCheckStatus()
        {
            int deviceStatus;
            do
            {
                Console.WriteLine("Reset device");

                lanreLioG2Cmd.SetValue(null, 1111, 1, LanreLioG2Cmd.MeParType.Parameter_int32, 1);

                Thread.Sleep(5000);

                deviceStatus = lanreLioG2Cmd.GetValue(null, 1104, 1, LanreLioG2Cmd.MeParType.Parameter_int32);

                Console.WriteLine("Device Status: {0}", deviceStatus);
            } while (deviceStatus == 20);
            // Reached only once the status is something other than 20. This method therefore never
            // returns normally, and the exception also leaves SubLoop.
            throw new Exception("Device not ok!");
        }

        /// <summary>
        /// Reads the identification string in a tight loop with no exit. Only an exception from
        /// GetIdentString stops it.
        /// </summary>
        void EndlessReadIF()
        {
            while (true)
            {
                Console.WriteLine("Reading the IF String:");

                string identString = lanreLioBasicCmd.GetIdentString(null);

                ConsoleHelper.WriteGreen("IF String: " + identString);
            }
        }

        void LTC1141LookupTableWriteReadTest()
        {
            //generating data
            int size = 16000;
            float[] lookupTableGenerated = new float[size];
            
            //ask if we want to reset
            bool shouldReset = DoYouWandToReset();

            //generating lookup table
            Console.WriteLine("Create Test data");
            // Seeding with the current second gives only 60 possible seeds, so runs started in the
            // same second of a minute produce the same table.
            Random r = new Random(DateTime.Now.Second);
            int runs = 0;
            int i = 0;
            while (i < size)
            {
                runs++;
                // Next returns 0 to 2,147,483,646, so rndNumber spans about 0 to 2.147. Only
                // values up to 0.15 are kept, about 7 percent, so roughly 229,000 runs are needed
                // to collect 16,000 values.
                float rndNumber = r.Next() * 1e-9f;
                if (rndNumber <= 0.15)
                {
                    lookupTableGenerated[i] = rndNumber;
                    i++;
                }
            }

            Console.WriteLine("Number of runs: {0}; Number of saved values: {1}", runs, i);

            // The table is written to parameter 22200 instance 1 and later read back from the same
            // place. ProgressUpdate receives the percentage during both transfers.
            Console.WriteLine("Download test data");
            //Download and Upload
            lanreLioG2Cmd.SetBigData(null, 22200, 1, LanreLioG2Cmd.MeParType.Parameter_float32, lookupTableGenerated, ProgressUpdate);

            // The optional reset between write and read checks that the table is still there after
            // the device restarts.
            if (shouldReset)
                ResetAndReconnect();
            
            Console.WriteLine("Readback test data");
            // size, the count that was written, is passed as the expected number of elements.
            float[] lookupTableReadBack = lanreLioG2Cmd.GetBigData(null, 22200, 1, LanreLioG2Cmd.MeParType.Parameter_float32, ProgressUpdate, size);


            //compare values
            if (lookupTableGenerated.Length != lookupTableReadBack.Length)
            {
                Console.WriteLine("lookupTableGenerated.Length = {0};   lookupTableReadBack.Length = {1}", lookupTableGenerated.Length, lookupTableReadBack.Length);
                return;
            }

            for(int j = 0; j < size; j++)
            {
                // Values must be exactly equal, and the check stops at the first mismatch, so only
                // a bit-exact round trip prints success.
                if (lookupTableGenerated[j] != lookupTableReadBack[j])
                {
                    Console.WriteLine("lookupTableGenerated[{0}] ({1}) != lookupTableReadBack[{0}]  ({2})", j, lookupTableGenerated[j], lookupTableReadBack[j]);
                    return;
                }
            }

            ConsoleHelper.WriteGreen("All values read back successfully");
        }

        /// <summary>
        /// Returns true only when 1 is entered.
        /// </summary>
        private bool DoYouWandToReset()
        {
            Console.WriteLine("Please type 1 if you want to reset and reconnect the device, otherwise 0");

            if (ConsoleHelper.ReadInt(0, 1, "Write an integer value and press enter: ") == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets the device, then waits 10 s for it to restart. Reading the ident string
        /// afterwards checks that communication is back; if it is not, the failure surfaces from
        /// GetIdentString.
        /// </summary>
        private void ResetAndReconnect()
        {
            lanreLioBasicCmd.ResetDevice();

            Thread.Sleep(10000);

            Console.WriteLine("Reading the IF String:");

            string identString = lanreLioBasicCmd.GetIdentString(null);

            ConsoleHelper.WriteGreen("IF String: " + identString);
        }

        /// <summary>
        /// Setting CursorLeft to 0 returns to the start of the line, so each update overwrites the
        /// last. The trailing spaces clear characters left by a longer earlier text. F0 rounds, so
        /// 49.6 shows as "Progress 50%".
        /// </summary>
        private void ProgressUpdate(double percent)
        {
            Console.CursorLeft = 0;
            Console.Write("Progress {0:F0}%     ", percent);
        }

		/// <summary>
		/// The ?TT request carries two uint4 fields of 0 and the floats 11 and 12. The reply is
		/// read as one uint4 status and two floats, in argument order.
		/// </summary>
		void TestTecTTCommand()
		{
            LanreLioPacket mePacket = new LanreLioPacket('#', 0);
            LanreLioVarConvert.AddString(mePacket.Payload, "?TT");
            LanreLioVarConvert.AddUint4(mePacket.Payload, (byte)0);
			LanreLioVarConvert.AddUint4(mePacket.Payload, (byte)0);
			LanreLioVarConvert.AddFloat32(mePacket.Payload, (float)11);
			LanreLioVarConvert.AddFloat32(mePacket.Payload, (float)12);

            LanreLioPacket lanreLioBack = lanreLioQuerySet.Query(mePacket);
			
            Console.WriteLine("Status: {0}; ObjTemp1: {1}; ObjTemp2: {2}", LanreLioVarConvert.ReadUint4(lanreLioBack.Payload), LanreLioVarConvert.ReadFloat32(lanreLioBack.Payload), LanreLioVarConvert.ReadFloat32(lanreLioBack.Payload));
		}

		void TestLtr1200DiffAddresses()
		{
			// Each trace marker precedes the query to that address, so the log can be split by
			// address. Return values are discarded, so results are seen only in the trace. The
			// list, with 12 appearing twice, is sent in two identical passes.
			TraceLog.Verbose("----------101");
			lanreLioBasicCmd.GetIdentString((byte)101);
			TraceLog.Verbose("----------201");
			lanreLioBasicCmd.GetIdentString((byte)201);
			TraceLog.Verbose("----------102");
			lanreLioBasicCmd.GetIdentString((byte)102);
			TraceLog.Verbose("----------202");
			lanreLioBasicCmd.GetIdentString((byte)202);
			TraceLog.Verbose("----------21");
			lanreLioBasicCmd.GetIdentString((byte)21);
			TraceLog.Verbose("----------12");
			lanreLioBasicCmd.GetIdentString((byte)12);
			TraceLog.Verbose("----------22");
			lanreLioBasicCmd.GetIdentString((byte)22);
			TraceLog.Verbose("----------11");
			lanreLioBasicCmd.GetIdentString((byte)11);
			TraceLog.Verbose("----------23");
			lanreLioBasicCmd.GetIdentString((byte)23);
			TraceLog.Verbose("----------12");
			lanreLioBasicCmd.GetIdentString((byte)12);
			TraceLog.Verbose("----------24");
			lanreLioBasicCmd.GetIdentString((byte)24);



			// Second pass with the identical address sequence.
			TraceLog.Verbose("----------101");
			lanreLioBasicCmd.GetIdentString((byte)101);
			TraceLog.Verbose("----------201");
			lanreLioBasicCmd.GetIdentString((byte)201);
			TraceLog.Verbose("----------102");
			lanreLioBasicCmd.GetIdentString((byte)102);
			TraceLog.Verbose("----------202");
			lanreLioBasicCmd.GetIdentString((byte)202);
			TraceLog.Verbose("----------21");
			lanreLioBasicCmd.GetIdentString((byte)21);
			TraceLog.Verbose("----------12");
			lanreLioBasicCmd.GetIdentString((byte)12);
			TraceLog.Verbose("----------22");
			lanreLioBasicCmd.GetIdentString((byte)22);
			TraceLog.Verbose("----------11");
			lanreLioBasicCmd.GetIdentString((byte)11);
			TraceLog.Verbose("----------23");
			lanreLioBasicCmd.GetIdentString((byte)23);
			TraceLog.Verbose("----------12");
			lanreLioBasicCmd.GetIdentString((byte)12);
			TraceLog.Verbose("----------24");
			lanreLioBasicCmd.GetIdentString((byte)24);
		}

		void G2WriteRead64BitParameters()
		{
			// 5E+101 is far above the float32 maximum of about 3.4E+38, so these values fit only a
			// 64-bit float parameter.
			lanreLioG2Cmd.SetValue(null, 555, 1, LanreLioG2Cmd.MeParType.Par64Float, 5E+101);
			lanreLioG2Cmd.SetValue(null, 555, 2, LanreLioG2Cmd.MeParType.Par64Float, 5E+102);
			lanreLioG2Cmd.SetValue(null, 555, 3, LanreLioG2Cmd.MeParType.Par64Float, 5E+103);

			// 111,000,000,000 and 222,000,000,000 exceed the int32 maximum of 2,147,483,647, and
			// -5 covers a negative value.
			lanreLioG2Cmd.SetValue(null, 666, 1, LanreLioG2Cmd.MeParType.Par64Integer, 111000000000L);
			lanreLioG2Cmd.SetValue(null, 666, 2, LanreLioG2Cmd.MeParType.Par64Integer, 222000000000L);
			lanreLioG2Cmd.SetValue(null, 666, 3, LanreLioG2Cmd.MeParType.Par64Integer, -5);

			// The values are printed, not compared, so the result must be checked by eye against
			// what was written.
			ConsoleHelper.WriteGreen("{0}", lanreLioG2Cmd.GetValue(null, 555, 1, LanreLioG2Cmd.MeParType.Par64Float));
			ConsoleHelper.WriteGreen("{0}", lanreLioG2Cmd.GetValue(null, 555, 2, LanreLioG2Cmd.MeParType.Par64Float));
			ConsoleHelper.WriteGreen("{0}", lanreLioG2Cmd.GetValue(null, 555, 3, LanreLioG2Cmd.MeParType.Par64Float));

			ConsoleHelper.WriteGreen("{0}", lanreLioG2Cmd.GetValue(null, 666, 1, LanreLioG2Cmd.MeParType.Par64Integer));
			ConsoleHelper.WriteGreen("{0}", lanreLioG2Cmd.GetValue(null, 666, 2, LanreLioG2Cmd.MeParType.Par64Integer));
			ConsoleHelper.WriteGreen("{0}", lanreLioG2Cmd.GetValue(null, 666, 3, LanreLioG2Cmd.MeParType.Par64Integer));

		}

		/// <summary>
		/// Writes three random five-element arrays per type and reads each back. Nothing compares
		/// the arrays read with those written.
		/// </summary>
		void G2WriteRead64BitBigParameters()
		{
			double[] data1 = new double[5];
			double[] data2 = new double[5];
			double[] data3 = new double[5];

			Random r = new Random();
			for (int i = 0; i < 5; i++)
				data1[i] = r.NextDouble() * 10;
			for (int i = 0; i < 5; i++)
				data2[i] = r.NextDouble() * 100;
			for (int i = 0; i < 5; i++)
				data3[i] = r.NextDouble() * 1000;
			lanreLioG2Cmd.SetBigData(null, 556, 1, LanreLioG2Cmd.MeParType.Par64Float, data1);
			lanreLioG2Cmd.SetBigData(null, 556, 2, LanreLioG2Cmd.MeParType.Par64Float, data2);
			lanreLioG2Cmd.SetBigData(null, 556, 3, LanreLioG2Cmd.MeParType.Par64Float, data3);

			// The cast assumes GetBigData returns an array of the requested element type; any
			// other type throws InvalidCastException.
			double[] read1 = (double[])lanreLioG2Cmd.GetBigData(null, 556, 1, LanreLioG2Cmd.MeParType.Par64Float);
			double[] read2 = (double[])lanreLioG2Cmd.GetBigData(null, 556, 2, LanreLioG2Cmd.MeParType.Par64Float);
			double[] read3 = (double[])lanreLioG2Cmd.GetBigData(null, 556, 3, LanreLioG2Cmd.MeParType.Par64Float);

			long[] data21 = new long[5];
			long[] data22 = new long[5];
			long[] data23 = new long[5];
			for (int i = 0; i < 5; i++)
				data21[i] = (long)r.Next() * 10;
			for (int i = 0; i < 5; i++)
				data22[i] = (long)r.Next() * 100;
			for (int i = 0; i < 5; i++)
				data23[i] = (long)r.Next() * 1000;
			lanreLioG2Cmd.SetBigData(null, 667, 1, LanreLioG2Cmd.MeParType.Par64Integer, data21);
			lanreLioG2Cmd.SetBigData(null, 667, 2, LanreLioG2Cmd.MeParType.Par64Integer, data22);
			lanreLioG2Cmd.SetBigData(null, 667, 3, LanreLioG2Cmd.MeParType.Par64Integer, data23);

			long[] read21 = (long[])lanreLioG2Cmd.GetBigData(null, 667, 1, LanreLioG2Cmd.MeParType.Par64Integer);
			long[] read22 = (long[])lanreLioG2Cmd.GetBigData(null, 667, 2, LanreLioG2Cmd.MeParType.Par64Integer);
			long[] read23 = (long[])lanreLioG2Cmd.GetBigData(null, 667, 3, LanreLioG2Cmd.MeParType.Par64Integer);
		}

		/// <summary>
		/// Writes five floats to instance 2 of parameter 9999 and reads them back without
		/// comparing, so any error shows only as an exception from the write or read call.
		/// </summary>
		private void G2TestBigParLimits()
		{

			float[] values = new float[5];
			values[0] = 1.0f;
			values[1] = 2.0f;
			values[2] = 2.5f;
			values[3] = 3.0f;
			values[4] = 4.0f;
			lanreLioG2Cmd.SetBigData(null, 9999, 2, LanreLioG2Cmd.MeParType.Parameter_float32, values);
			float[] read = (float[])lanreLioG2Cmd.GetBigData(null, 9999, 2, LanreLioG2Cmd.MeParType.Parameter_float32);
		}

		private void TestCRTVStream()
		{
			Console.WriteLine("Start CRTVStreamHandler");
			// The handler is given the shared query set before Initialize. The loop below then
			// waits for the interface handshake.
			var streamHandler = new CRTVStreamHandler { QuerySet = lanreLioQuerySet };
			streamHandler.Initialize();

			//Wait for Interface handshake
			do
			{
			} while (!lanreLioQuerySet.IsReady);
			// The wait above spins without sleeping and has no timeout. A further second passes
			// before any capture is configured.
			Thread.Sleep(1000);

			// #############################################


			Console.WriteLine("Start configuring 1 the captures");
			
			// Capture 1 lists three parameter instances, with 1045 appearing twice as instances 1
			// and 2.
			var captureList = new System.Collections.Generic.List<CRTVStreamCaptureItem>()
			{
				new CRTVStreamCaptureItem() { MeParId = 1300, Inst = 1, Description = "TempCtrlTime" },
				new CRTVStreamCaptureItem() { MeParId = 1045, Inst = 1, Description = "HR1"},
				new CRTVStreamCaptureItem() { MeParId = 1045, Inst = 2, Description = "HR2"}
			};
			streamHandler.ConfigureCaptureWait(capId: 1, captureList);
			
			// Two CSV recorders attach to the same handler and record the same 5 s window. csv2
			// differs only by FillValues and WriteOnChangedCaptureIndex 0, so the two files can be
			// compared.
			var csv1 = new CRTVStreamCSV(streamHandler)
			{
				CsvPath = "streamData1.csv"
			};

			var csv2 = new CRTVStreamCSV(streamHandler)
			{
				CsvPath = "streamData2.csv",
				FillValues = true,
				WriteOnChangedCaptureIndex = 0
			};
			csv2.StartRecording();

			csv1.StartRecording();

			Thread.Sleep(5000);

			csv2.StopRecording();

			csv1.StopRecording();
			Thread.Sleep(1000);

			// Asks the handler for the samples from the last second without the sample list being
			// used.
			streamHandler.GetSamplesSince(DateTime.Now - TimeSpan.FromSeconds(1), false);

			// #############################################

			Console.WriteLine("Start configuring 3 the captures");
			var captureList3 = new System.Collections.Generic.List<CRTVStreamCaptureItem>()
			{
				new CRTVStreamCaptureItem() { MeParId = 1061, Inst = 1}
			};
			// Capture 3 holds a single item without a Description.
			streamHandler.ConfigureCaptureWait(capId: 3, captureList3);
			
			var csv3 = new CRTVStreamCSV(streamHandler)
			{
				CsvPath = "streamData3.csv"
			};

			csv3.StartRecording();

			Thread.Sleep(5000);

			csv3.StopRecording();

			// #############################################

			Console.WriteLine("Start configuring 4 the captures");
			var captureList4 = new System.Collections.Generic.List<CRTVStreamCaptureItem>()
			{
				new CRTVStreamCaptureItem() { MeParId = 1300, Inst = 1, Description = "TempCtrlTime" },
				new CRTVStreamCaptureItem() { MeParId = 1045, Inst = 1, Description = "HR1"},
				new CRTVStreamCaptureItem() { MeParId = 1045, Inst = 2, Description = "HR2"},
				new CRTVStreamCaptureItem() { MeParId = 1044, Inst = 1, Description = "LR1"},
				new CRTVStreamCaptureItem() { MeParId = 1044, Inst = 2, Description = "LR2"},
				new CRTVStreamCaptureItem() { MeParId = 1044, Inst = 3, Description = "LR3"},
				new CRTVStreamCaptureItem() { MeParId = 1044, Inst = 4, Description = "LR4"},
				new CRTVStreamCaptureItem() { MeParId = 1063, Inst = 1, Description = "Dev Temp"},
				new CRTVStreamCaptureItem() { MeParId = 2010, Inst = 1, Description = "EN CH1"},
				new CRTVStreamCaptureItem() { MeParId = 1060, Inst = 1, Description = "MPWR"},
			};
			// Capture 4 has ten items. csv4 keeps recording while capture 5 is configured below,
			// so its file spans that change.
			streamHandler.ConfigureCaptureWait(capId: 4, captureList4);
			
			var csv4 = new CRTVStreamCSV(streamHandler)
			{
				CsvPath = "streamData4.csv",
			};
			csv4.StartRecording();

			Thread.Sleep(1000);

			// #############################################

			Console.WriteLine("Start configuring 5 the captures");
			var captureList5 = new System.Collections.Generic.List<CRTVStreamCaptureItem>()
			{
				new CRTVStreamCaptureItem() { MeParId = 1072, Inst = 1, Description = "Dev Limit"},
				new CRTVStreamCaptureItem() { MeParId = 1064, Inst = 1, Description = "In current"},
			};
			streamHandler.ConfigureCaptureWait(capId: 5, captureList5);
			



			Thread.Sleep(1000);
			// csv4 stops only after capture 5 is configured. No call here stops the handler
			// itself.
			csv4.StopRecording();
		}

		/// <summary>
		/// Loads a lookup table CSV chosen by the user and parses it with the LUT1321 limits. Only
		/// the first parsed table is written, to parameter 3200 instance 1; an empty list makes
		/// tableList[0] throw.
		/// </summary>
		private void TestLDD13xxLUTDownload()
		{
			string csvPath = ConsoleHelper.ReadString("CSV file to load: ");
			// A separate G2 helper on the same query set is used here instead of the field.
			var g2Cmd = new LanreLioG2Cmd(lanreLioQuerySet);

			Console.WriteLine("Parsing file...");
			var tableList = LutParseFile.ParseCSV(csvPath, LutLimits.LUT1321_LIMITS);

			Console.WriteLine("Downloading table instance 1");
			g2Cmd.SetBigData(null, 3200, 1, LanreLioG2Cmd.MeParType.Parameter_float32, tableList[0].GetLUTRecords().ToArray());
			Console.WriteLine("Download successful");
			Console.WriteLine();
		}

        /// <summary>
        /// Endless cycle that measures two times after each reset of address 0: how long until the
        /// device stops answering, and how long until it answers normally again. The stopwatch runs
        /// from the reset command through both phases.
        /// </summary>
        private void TecResetWaitForCom()
        {
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            while (true)
            {
                Console.WriteLine("Send Reset Command");
                lanreLioBasicCmd.ResetDevice((byte)0);
                Console.WriteLine("Reset Sent");
                sw.Restart();
                while (true)
                {
                    try
                    {
                        // One trial with a 20 ms timeout and ResetReadyFlagOnFail set to false
                        // makes each poll short. The first exception ends this phase.
                        lanreLioBasicCmd.GetIdentString(0, new LanreLioQuerySetSpecs() 
                        { 
                            NrOfReTrials = 1, 
                            ResetReadyFlagOnFail = false, 
                            RxTimeout = TimeSpan.FromMilliseconds(20) 
                        });
                    }
                    catch
                    {
                        // The time shown is measured from the reset. ElapsedMilliseconds is a
                        // long, so F1 prints it as, for example, 153.0ms.
                        Console.WriteLine("Com fail after {0:F1}ms", sw.ElapsedMilliseconds);

                        break;
                    }
                }
                while (true)
                {
                    try
                    {
                        // Polls parameter 100 instance 1 until it reads 1161. Exceptions raised
                        // while the device restarts are swallowed, so this loop waits indefinitely
                        // if that value never comes.
                        if (lanreLioBasicCmd.GetINT32Value(0, 100, 1, new LanreLioQuerySetSpecs()
                        {
                            NrOfReTrials = 1,
                            ResetReadyFlagOnFail = false,
                            RxTimeout = TimeSpan.FromMilliseconds(20)
                        }) == 1161)
                        {
                            // sw was not restarted after the failure phase, so this time counts
                            // from the reset command. The 1 s pause comes before the next reset.
                            sw.Stop();
                            Console.WriteLine("Com OK {0:F1}ms", sw.ElapsedMilliseconds);
                            Thread.Sleep(1000);
                            break;
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }

        private void TecPowerOffOnWaitForCom()
        {
            // The power switch sits on its own FTDI port, found by its description and set to
            // 57600 baud. It is separate from the link used by lanreLioBasicCmd.
            LanreLioPhyFTDI usbPowerSwitcher = new LanreLioPhyFTDI();
            usbPowerSwitcher.OpenByDescription("PowerSwitcher");
            usbPowerSwitcher.LanreLioSetDefaultSettings(57600);

            LanreLioBasicCmd powerSwitcher = new LanreLioBasicCmd(new LanreLioQuerySet(usbPowerSwitcher));
            // Parameter 2010 instance 1 on the switcher is first set to 1, so power starts enabled
            // before the first off/on cycle.
            powerSwitcher.SetINT32Value(0, 2010, 1, 1);
            


            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            // Each cycle holds power off for 3 s, turns it back on, and times how long until the
            // main link reads 1161 from parameter 100. Unlike the reset test, there is no phase
            // that waits for communication to fail.
            while (true)
            {
                Console.WriteLine("Disable Power");
                powerSwitcher.SetINT32Value(0, 2010, 1, 0);
                Thread.Sleep(3000);
                powerSwitcher.SetINT32Value(0, 2010, 1, 1);
                Console.WriteLine("Power Enabled");
                sw.Restart();
                while (true)
                {
                    try
                    {
                        // Same fast poll as in TecResetWaitForCom. It goes through
                        // lanreLioBasicCmd, not through the power switcher.
                        if (lanreLioBasicCmd.GetINT32Value(0, 100, 1, new LanreLioQuerySetSpecs()
                        {
                            NrOfReTrials = 1,
                            ResetReadyFlagOnFail = false,
                            RxTimeout = TimeSpan.FromMilliseconds(20)
                        }) == 1161)
                        {
                            sw.Stop();
                            Console.WriteLine("Com OK {0:F1}ms", sw.ElapsedMilliseconds);
                            Thread.Sleep(1000);
                            break;
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }
	}
}
