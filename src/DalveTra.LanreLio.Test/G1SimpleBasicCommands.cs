/*
 * Runs a console menu that turns typed numbers into basic device commands and prints each outcome
 * in green. The constructor wraps the given query set in one LanreLioBasicCmd, and every menu
 * action goes through that object. SubLoop repeats the menu until 0 is entered. Every other choice
 * reads its own inputs through ConsoleHelper, sends one command whose first argument is null, and
 * reports the result. No other state is kept between choices.
 */
using System;
using DalveTra.LanreLio.Core;
using DalveTra.LanreLio.GeneralApi;

namespace DalveTra.LanreLio.Test
{
    public class G1SimpleBasicCommands
    {
		/// <summary>
		/// The one command wrapper used by all menu actions. It is set in the constructor and never
		/// replaced.
		/// </summary>
		private LanreLioBasicCmd lanreLioBasicCmd;

		#region Construction

		/// <summary>
		/// Every later action depends on the wrapper built here from the caller's query set.
		/// </summary>
		public G1SimpleBasicCommands(LanreLioQuerySet lanreLioQuerySet)
		{
			this.lanreLioBasicCmd = new LanreLioBasicCmd(lanreLioQuerySet);
		}

		#endregion

		#region public methods

		/// <summary>
		/// Blocks on console input and returns only after 0 is chosen. Nothing here catches
		/// exceptions, so a command that throws ends the loop and passes the exception to the
		/// caller.
		/// </summary>
		public void SubLoop()
		{
			bool doLoop = true;
			while (doLoop == true)
			{
				Console.WriteLine("Please select a Function:");
				Console.WriteLine("00: For exit");
				Console.WriteLine("01: Get Identification String of the device (?IF)");
				Console.WriteLine("02: Read Parameter ID (?VR)");
				Console.WriteLine("03: Write Parameter ID (VS)");
				Console.WriteLine("04: Reset Device");
				Console.WriteLine("05: Get Parameter Limits (?VL)");
				Console.WriteLine("06: Set Device Address (SA)");
				Console.WriteLine("07: Save Parameter to Flash (SP)");

				// The 0 to 7 range matches the menu entries. The default branch is reached only if
				// ReadInt returns something outside that range, and then the menu is simply shown
				// again.
				int subOperation = ConsoleHelper.ReadInt(0, 7, "Write an integer value and press enter: ");
				switch (subOperation)
				{
					case 0:
						doLoop = false;
						break;
					case 01:
						ReadIfString();
						break;
					case 02:
						ReadParameterID();
						break;
					case 03:
						WriteParameterID();
						break;
					case 04:
						// The reset is sent at once. There is no confirmation prompt and no reply
						// is printed.
						lanreLioBasicCmd.ResetDevice(null);
						break;
					case 05:
						ReadParameterLimits();
						break;
					case 06:
						WriteDeviceAddress();
						break;
					case 07:
						TriggerSaveParametersToFlash();
						break;

					default:
						break;
				}
			}
		}

		#endregion

		#region private methods

		private void ReadIfString()
	    {
		    Console.WriteLine("Reading the IF String:");
		    // The reply is printed as returned. If it is null, concatenation treats it as empty,
		    // so only the label appears.
		    string ifString = lanreLioBasicCmd.GetIdentString(null, null);

		    ConsoleHelper.WriteGreen("IF String: " + ifString);
	    }

		private void ReadParameterID()
	    {
		    // With ReadInt held to 0..65535, the ushort cast loses nothing. For example, 300 stays
		    // 300. The instance prompt below does the same for 0..255 and byte.
		    ushort parameterID = (ushort)ConsoleHelper.ReadInt(ushort.MinValue, ushort.MaxValue, "Enter the Parameter ID: ");
		    byte instance = (byte)ConsoleHelper.ReadInt(byte.MinValue, byte.MaxValue, "Enter the instance to read: ");

		    Console.WriteLine("Please select the type to be read:");
		    Console.WriteLine("01: INT32");
		    Console.WriteLine("02: FLOAT32");
		    Console.WriteLine("03: DOUBLE64");
		    Console.WriteLine("04: INT64");

		    // The type is chosen by the user, not read from the device. Reading a parameter with a
		    // type other than the one it is stored as returns whatever LanreLioBasicCmd makes of that
		    // reply.
		    int typeOperation = ConsoleHelper.ReadInt(1, 4, "Write an integer value and press enter: ");
		    switch (typeOperation)
		    {
			    case 1:
				    // Every call here passes null as its first argument, which gives no device
				    // reference of its own. Which device answers depends on how LanreLioBasicCmd
				    // treats null.
				    int intResult = lanreLioBasicCmd.GetINT32Value(null, parameterID, instance, null);
				    ConsoleHelper.WriteGreen("Read Value: " + intResult);
				    break;
			    case 2:
				    float floatResult = lanreLioBasicCmd.GetFloatValue(null, parameterID, instance);
				    // These branches pass the value as a format argument, while the INT32 branch
				    // concatenates it. Both print the same text.
				    ConsoleHelper.WriteGreen("Read Value: {0}", floatResult);
				    break;
			    case 3:
				    double doubleResult = lanreLioBasicCmd.GetDoubleValue(null, parameterID, instance);
				    ConsoleHelper.WriteGreen("Read Value: {0}", doubleResult);
				    break;
			    case 4:
				    long int64Result = lanreLioBasicCmd.GetINT64Value(null, parameterID, instance);
				    ConsoleHelper.WriteGreen("Read Value: {0}", int64Result);
				    break;
		    }
	    }

		private void WriteParameterID()
	    {
		    ushort parameterID = (ushort)ConsoleHelper.ReadInt(ushort.MinValue, ushort.MaxValue, "Enter the Parameter ID: ");
		    byte instance = (byte)ConsoleHelper.ReadInt(byte.MinValue, byte.MaxValue, "Enter the instance to set: ");

		    Console.WriteLine("Please select the type to be set:");
		    Console.WriteLine("01: INT32");
		    Console.WriteLine("02: FLOAT32");
		    Console.WriteLine("03: DOUBLE64");
		    Console.WriteLine("04: INT64");

		    int typeOperation = ConsoleHelper.ReadInt(1, 4, "Write an integer value and press enter: ");
		    switch (typeOperation)
		    {
			    case 1:
				    // Each value prompt spans the full range of its type, so any representable
				    // value is passed on. Whether the device accepts it is left to the device and
				    // LanreLioBasicCmd.
				    int intValue = ConsoleHelper.ReadInt(Int32.MinValue, Int32.MaxValue, "Enter the value to be set: ");
				    lanreLioBasicCmd.SetINT32Value(null, parameterID, instance, intValue);
				    ConsoleHelper.WriteGreen("Value set");
				    break;
			    case 2:
				    // Single.MinValue to Single.MaxValue covers every finite float, so only
				    // non-finite input could fall outside the range.
				    float floatValue = ConsoleHelper.ReadFloat(Single.MinValue, Single.MaxValue, "Enter the value to be set: ");
				    lanreLioBasicCmd.SetFloatValue(null, parameterID, instance, floatValue);
				    ConsoleHelper.WriteGreen("Value set");
				    break;
			    case 3:
				    double doubleValue = ConsoleHelper.ReadDouble(Double.MinValue, Double.MaxValue, "Enter the value to be set: ");
				    lanreLioBasicCmd.SetDoubleValue(null, parameterID, instance, doubleValue);
				    ConsoleHelper.WriteGreen("Value set");
				    break;
			    case 4:
				    long int64Value = ConsoleHelper.ReadInt64(Int64.MinValue, Int64.MaxValue, "Enter the value to be set: ");
				    lanreLioBasicCmd.SetINT64Value(null, parameterID, instance, int64Value);
				    ConsoleHelper.WriteGreen("Value set");
				    break;
		    }
	    }

		private void WriteDeviceAddress()
	    {
		    // The prompts offer 0 as matching all types or all serial numbers. The value is passed
		    // on unchanged, so that matching happens beyond this class. Negative numbers are kept
		    // out by the lower bound.
		    int deviceType = ConsoleHelper.ReadInt(0, Int32.MaxValue, "Enter the Device Type. 0 = All Types: ");
		    int deviceSerialNumber = ConsoleHelper.ReadInt(0, Int32.MaxValue, "Enter the Device Serial Number. 0 = All Numbers: ");
		    byte deiveAddress = (byte)ConsoleHelper.ReadInt(byte.MinValue, byte.MaxValue, "Enter the Device Address to be set: ");

		    lanreLioBasicCmd.SetDeviceAddress(null, deviceType, deviceSerialNumber, deiveAddress, 0x00);
		    // This message echoes the address that was typed, not one read back from the device.
		    // It appears whenever SetDeviceAddress returns without throwing.
		    ConsoleHelper.WriteGreen("Address set:" + deiveAddress);
	    }

		private void TriggerSaveParametersToFlash()
	    {
		    // Takes only the null device argument and reads nothing back. The message means only
		    // that the call returned.
		    lanreLioBasicCmd.TriggerParameterSaveToFlash(null);
		    ConsoleHelper.WriteGreen("Parameter Save to Flash triggered");
	    }

	    private void ReadParameterLimits()
	    {
		    ushort parameterID = (ushort)ConsoleHelper.ReadInt(ushort.MinValue, ushort.MaxValue, "Enter the Parameter ID: ");
		    byte instance = (byte)ConsoleHelper.ReadInt(byte.MinValue, byte.MaxValue, "Enter the instance to read: ");

		    // Both limits come back as doubles through out parameters, whatever type the parameter
		    // is stored as. For example, the bounds of an INT32 parameter are still printed as
		    // doubles.
		    lanreLioBasicCmd.GetLimits(null, parameterID, instance, out double min, out double max);
		    ConsoleHelper.WriteGreen($"Min: {min}; Max: {max}");
	    }

	    #endregion



    }
}
