/*
 * A console submenu that exercises device commands through two command objects built on one shared
 * query set. SubLoop prints the menu, reads a choice and calls one private handler per choice,
 * repeating until 0 is chosen. Most handlers read a parameter ID and instance from the console,
 * pass them to LanreLioG2Cmd or LanreLioBasicCmd with null as the first argument, and print the
 * result. ReadGraphData must run its steps in order: write a start value, poll until the state
 * parameter reads 2, then fetch the two float arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalveTra.LanreLio.Core;

namespace DalveTra.LanreLio.Test
{
    public class G2Commands
    {
        private LanreLioBasicCmd lanreLioBasicCmd;
        private LanreLioG2Cmd lanreLioG2Cmd;

        /// <summary>
        /// Both command objects get the same query set, so basic and G2 calls go through the same
        /// instance.
        /// </summary>
        public G2Commands(LanreLioQuerySet lanreLioQuerySet)
        {
            lanreLioBasicCmd = new LanreLioBasicCmd(lanreLioQuerySet);
            lanreLioG2Cmd = new LanreLioG2Cmd(lanreLioQuerySet);
        }

        public void SubLoop()
        {
            // Choosing 0 clears this flag, so the menu repeats after each handler returns and ends
            // only on an exit choice.
            bool loop = true;

            while (loop)
            {
                Console.WriteLine("Please select a Function:");
                Console.WriteLine("00: For exit");
                Console.WriteLine("01: Read multiple values upon one command. BulkParRead (?VX)");
                Console.WriteLine("02: Read the whole error List of the LTC-114x");
                Console.WriteLine("03: Read Meta Data of a parameter.");
                Console.WriteLine("04: Read Graph Data");
                Console.WriteLine("05: Write Big Data Text String");
                Console.WriteLine("06: Read Big Data Text String");
                // The bounds 0 and 6 match the switch cases, so every accepted value reaches a
                // case.
                int selectedCommand = ConsoleHelper.ReadInt(0, 6, "Write an integer value and press enter: ");

                switch (selectedCommand)
                {
                    case 0:
                        loop = false;
                        break;
                    case 1:
                        BulkParRead();
                        break;
                    case 2:
                        ReadingAllErrorNumbers();
                        break;
                    case 3:
                        ReadMetaData();
                        break;
                    case 4:
                        ReadGraphData();
                        break;
                    case 5:
                        SetBigDataTextString();
                        break;
                    case 6:
                        GetBigDataTextString();
                        break;
                }
            }
        }

        private void BulkParRead()
        {
            Console.WriteLine("Reading multiple values with one command:");


            // Each element pairs an ID and instance with the type to decode as and a label; the
            // same objects are enumerated after the call to print their Value.
            List<LanreLioG2Cmd.BulkParElement> bulkElements = new List<LanreLioG2Cmd.BulkParElement>()
            {
                // Set all parameters you want to read by a command.
                // Needed for each parameter: Parameter ID, Instance, Type and Name
                new LanreLioG2Cmd.BulkParElement(100, 1, LanreLioG2Cmd.MeParType.Int32, "Device Type"),
                new LanreLioG2Cmd.BulkParElement(101, 1, LanreLioG2Cmd.MeParType.Int32, "Hardware Version"),
                new LanreLioG2Cmd.BulkParElement(102, 1, LanreLioG2Cmd.MeParType.Int32, "Serial Number")
            };

            lanreLioG2Cmd.BulkParRead(null, bulkElements);

            // read values afterwards from the elements
            foreach (LanreLioG2Cmd.BulkParElement element in bulkElements)
            {
                // Parent is printed as the label for each element.
                ConsoleHelper.WriteGreen(string.Format("{0}: {1}", element.Parent, element.Value));
            }
        }
        private void ReadingAllErrorNumbers()
        {
            Console.WriteLine("Reading all error numbers:");

            // GetBigData's result is held as dynamic, so the WriteGreen overload is chosen at run
            // time from the actual returned type.
            dynamic errorList = lanreLioG2Cmd.GetBigData(null, 1120, 1, LanreLioG2Cmd.MeParType.String);
            ConsoleHelper.WriteGreen(errorList);
        }

        private void ReadMetaData()
        {
            // The ReadInt bounds match ushort and byte, so these casts never wrap; for example,
            // 65535 stays 65535 as a ushort.
            ushort parID = (ushort)ConsoleHelper.ReadInt(0, ushort.MaxValue, "Enter the Parameter ID: ");
            byte parInst = (byte)ConsoleHelper.ReadInt(0, byte.MaxValue, "Enter the instance to be read: ");
            
            // Min, Max and Value are appended with string concatenation, so any type they hold
            // prints through its ToString.
            LanreLioG2Cmd.ParMetaData metaData = lanreLioG2Cmd.GetMetaData(null, parID, parInst);
            ConsoleHelper.WriteGreen("Type: " + metaData.Type.ToString());
            ConsoleHelper.WriteGreen("Flags: " + metaData.Flags.ToString());
            ConsoleHelper.WriteGreen("Nr of Instances: " + metaData.NrOfInst.ToString());
            ConsoleHelper.WriteGreen("Max nr of Elements: " + metaData.MaxNrOfElements.ToString());
            ConsoleHelper.WriteGreen("Min Value: " + metaData.Min);
            ConsoleHelper.WriteGreen("Max Value: " + metaData.Max);
            ConsoleHelper.WriteGreen("Actual Value: " + metaData.Value);
        }

        private void ReadGraphData()
        {
			Console.WriteLine("Start triggering");
            // Writes 0 to parameter 23500, instance 1, as the start step printed just above; the
            // loop below reads the same parameter back.
            lanreLioBasicCmd.SetINT32Value(null, 23500, 1, 0);

            int responseInt;
            // Checks once a second and exits only when parameter 23500 reads 2; any other value,
            // such as 0 or 1, keeps it waiting.
            do
            {
                Console.WriteLine("Waiting till acquiring is finished...");
                System.Threading.Thread.Sleep(1000);
                responseInt = lanreLioBasicCmd.GetINT32Value(null, 23500, 1);
            } while (responseInt != 2);

            Console.WriteLine("Acquiring is finished, trying to get data");

            lanreLioBasicCmd.GetINT32Value(null, 23520, 1);
            lanreLioBasicCmd.GetINT32Value(null, 23521, 1);

			Console.WriteLine("Read Graph Data... (this may take a few seconds)");
            // Both arrays are fetched only after polling ends; the same GetBigData call returns
            // float[] here and text elsewhere, depending on the type argument.
            float[] currentVal = lanreLioG2Cmd.GetBigData(null, 23510, 1, LanreLioG2Cmd.MeParType.Float);
            float[] voltageVal = lanreLioG2Cmd.GetBigData(null, 23511, 1, LanreLioG2Cmd.MeParType.Float);

            Console.WriteLine("A few Current values:");
            // Prints the first 100 samples of each array with six decimals, separated by
            // semicolons.
            for (int i = 0; i < 100; i++)
            {
                Console.Write($"{currentVal[i]:f6};");
            }
            Console.WriteLine();
            Console.WriteLine("A few Voltage values:");
            for (int i = 0; i < 100; i++)
            {
                Console.Write($"{voltageVal[i]:f6};");
            }

            Console.WriteLine();
            Console.WriteLine();
        }

        private void SetBigDataTextString()
        {
            ushort parID = (ushort)ConsoleHelper.ReadInt(0, ushort.MaxValue, "Enter the Parameter ID: ");
            byte parInst = (byte)ConsoleHelper.ReadInt(0, byte.MaxValue, "Enter the instance to set: ");
            string val = ConsoleHelper.ReadString("Enter the String: ");
            // The entered string is sent unchanged as the String type, and the same text is echoed
            // back.
            lanreLioG2Cmd.SetBigData(null, parID, parInst, LanreLioG2Cmd.MeParType.String, val);
            ConsoleHelper.WriteGreen("Value set: {0}", val);
        }

        private void GetBigDataTextString()
        {
            ushort parID = (ushort)ConsoleHelper.ReadInt(0, ushort.MaxValue, "Enter the Parameter ID: ");
            byte parInst = (byte)ConsoleHelper.ReadInt(0, byte.MaxValue, "Enter the instance to be read: ");

            // data.ToString() is resolved at run time on whatever GetBigData returned.
            dynamic data = lanreLioG2Cmd.GetBigData(null, parID, parInst, LanreLioG2Cmd.MeParType.String);
            ConsoleHelper.WriteBlue("Read Value: {0}", data.ToString());
        }
    }
}
