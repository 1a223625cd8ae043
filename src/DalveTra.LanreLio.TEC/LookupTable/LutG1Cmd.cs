/*
 * Loads a semicolon-separated lookup table file, encodes each line as an 8-byte record, stamps a
 * running CRC into each EOF record, sends the records to a device in pages of 32, and then asks
 * the device to analyze the table. DownloadLookupTable drives the path: ParseLutIntoList and
 * EnumerateLut build the records, AddCRCToTable fills in the checksum, SplitList pages them,
 * DownloadPage sends each page with busy retries, and StartAnalyzeAndWait polls until analysis is
 * accepted. The remaining public methods read or write single INT32 values for one table instance
 * through the shared basic command object. Failures surface as LutG1Exception with the cause kept
 * as inner exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DalveTra.LanreLio.Core;

namespace DalveTra.LanreLio.TEC.LookupTable
{
    public class LutG1Cmd
    {

        /// <summary>
        /// Both fields are built from the same query set in the constructor. Raw packets go through
        /// meQuerySet, and single-value reads and writes go through lanreLioBasicCmd.
        /// </summary>
        LanreLioQuerySet meQuerySet;
        LanreLioBasicCmd lanreLioBasicCmd;


        public LutG1Cmd(LanreLioQuerySet meQuerySet)
        {
            this.meQuerySet = meQuerySet;
            lanreLioBasicCmd = new LanreLioBasicCmd(meQuerySet);
        }

        const byte LUT_FLASH_STATUS_IDLE = 0;
        const byte LUT_FLASH_STATUS_DATA_ACCEPTED = 2;

        /// <summary>
        /// Each *_INSTR value is a record's Instruction byte, and the *_F1_* values after it are
        /// the Field1 codes EnumerateLut writes for that instruction's keywords.
        /// </summary>
        const byte LUT_TABLE_INFO_INSTR = 0;
        const byte LUT_TABLE_INFO_F1_START = 0;
        const byte LUT_TABLE_INFO_F1_END = 1;

        const byte LUT_SIN_RAMP_TO_INSTR = 1;
        const byte LUT_SIN_RAMP_TO_F1_FROM_ACT = 0;
        const byte LUT_SIN_RAMP_TO_F1_FROM_NOM = 1;
        const byte LUT_SIN_RAMP_TO_F1_FROM_RAMP = 2;

        const byte LUT_REPEAT_MARK_INSTR = 2;
        const byte LUT_REPEAT_MARK_F1_START = 0;
        const byte LUT_REPEAT_MARK_F1_END = 1;

        const byte LUT_LIN_RAMP_TIME_INSTR = 3;

        const byte LUT_STATUS_INSTR = 4;
        const byte LUT_STATUS_F1_DISABLE = 0;
        const byte LUT_STATUS_F1_ENABLE = 2;

        const byte LUT_WAIT_INSTR = 5;
        const byte LUT_WAIT_F1_FOREVER = 0;
        const byte LUT_WAIT_F1_TIME = 1;

        const byte LUT_SET_FLOAT_INSTR = 6;
        const byte LUT_SET_INT_INSTR = 7;
        const byte LUT_WAIT_TILL_STABLE_INSTR = 8;
        const byte LUT_CHANGE_TARGET_INST_INSTR = 9;
        const byte LUT_EOF_INSTR = 254;


        /// <summary>
        /// The steps run in order and each must finish before the next; an exception at any step
        /// stops the download. Progress is reported as -1 while parsing, then 98*(i+1)/pages after
        /// each page, then 99 before analysis. For 3 pages, integer division gives 32, 65 and 98.
        /// No final 100 is sent here.
        /// </summary>
        public void DownloadLookupTable(byte? address, string filePath, Core.LanreLioG2Cmd.ProgressUpdateStatusCallback callback = null)
        {
            callback?.Invoke(-1, "Parsing File...");
            List<LutG1Record> records;
            using (StreamReader reader = new StreamReader(filePath))
            {
                records = ParseLutIntoList(reader);
            }
            // The CRC is stamped before paging because the pages are serialized from these same
            // record objects.
            AddCRCToTable(ref records);

            // For example, 70 records give pages of 32, 32 and 6 with offsets 0, 1 and 2. An empty
            // table gives no pages, yet the analyze step below still runs.
            List<List<LutG1Record>> splittedRecords = SplitList(records, 32);
            int nrOfPages = splittedRecords.Count;
            foreach (var (page, i) in splittedRecords.Select((page, i) => (page, i)))
            {
                DownloadPage(address, page, i);
                callback?.Invoke(98 * (i + 1) / nrOfPages, "Downloading...");
            }

            callback?.Invoke(99, "Analyzing Data...");
            StartAnalyzeAndWait(address);
        }

        /// <summary>
        /// Sends the '?LT' request with sub-command 0x02 and returns true only when the status read
        /// from the reply is 0. Transport or parse errors are rethrown as LutG1Exception, which
        /// ends StartAnalyzeAndWait's polling at once.
        /// </summary>
        public bool StartAnalyzeLut(byte? address)
        {
            try
            {
                LanreLioPacket comPacket = new LanreLioPacket('#', address);
                LanreLioVarConvert.AddString(comPacket.Payload, "?LT");
                LanreLioVarConvert.AddUint4(comPacket.Payload, 0x02);
                uint status = LanreLioVarConvert.ReadUint4(meQuerySet.Query(comPacket).Payload);
                return (status == 0);
            }
            catch (Exception e)
            {
                throw new LutG1Exception(String.Format("Lookup table test failed: Address: {0}; Detail: {1}", address, e.Message), e);
            }
        }



        public LutG1Status GetStatus(byte? address, byte instance)
        {
            // The raw INT32 is cast directly, so a number outside LutG1Status's defined members
            // still comes back as that number.
            return (LutG1Status)lanreLioBasicCmd.GetINT32Value(address, 52002, instance);
        }

        public void StartLookupTable(byte? address, byte instance)
        {
            lanreLioBasicCmd.SetINT32Value(address, 52000, instance, 1);
        }

        public void StopLookupTable(byte? address, byte instance)
        {
            lanreLioBasicCmd.SetINT32Value(address, 52001, instance, 1);
        }

        public int GetCurrentTableLine(byte? address, byte instance)
        {
            return lanreLioBasicCmd.GetINT32Value(address, 52003, instance);
        }

        public void SetLookupTableID(byte? address, byte instance, int tableID)
        {
            lanreLioBasicCmd.SetINT32Value(address, 52010, instance, tableID);
        }

        public void SetNrOfRepetitions(byte? address, byte instance, int nrOfRepetitions)
        {
            // Both bounds are inclusive: 0 and 100000 are sent, while -1 or 100001 throw before
            // anything is sent.
            if (nrOfRepetitions >= 0 && nrOfRepetitions <= 100000)
            {
                lanreLioBasicCmd.SetINT32Value(address, 52012, instance, nrOfRepetitions);
            }
            else
            {
                throw new LutG1Exception("NrOfRepetitions value range is 0 ... 100'000!");
            }
        }



        /// <summary>
        /// Payload layout: the '?LT' text, sub-command 0x01, the page index as a 32-bit value, and
        /// then each record's 8 bytes. A full page of 32 records adds 256 bytes.
        /// </summary>
        private void DownloadPage(byte? address, List<LutG1Record> list, int pageOffset)
        {
            try
            {
                LanreLioPacket comSetPacket = new LanreLioPacket('#', address);
                LanreLioVarConvert.AddString(comSetPacket.Payload, "?LT");
                LanreLioVarConvert.AddUint4(comSetPacket.Payload, 0x01);
                LanreLioVarConvert.AddUint32(comSetPacket.Payload, (uint)pageOffset);


                for (int i = 0; i < list.Count; i++)
                {
                    LanreLioVarConvert.AddByteArray(comSetPacket.Payload, list[i].GetBytes());
                }

                // The length is taken once, so the loop appends 524 minus that length zero values.
                // A payload already at 524 or longer gets no padding.
                long length = comSetPacket.Payload.Length;

                if (length < 524)
                {
                    for (int i = 0; i < (524 - length); i++)
                    {
                        LanreLioVarConvert.AddUint4(comSetPacket.Payload, 0);
                    }
                }



                // Resends the same packet until the device reports DATA_ACCEPTED. It makes 50
                // tries with 100 ms sleeps between them, about 4.9 s of waiting, before giving up.
                int counter = 0;
                while (true)
                {
                    byte status = (byte)LanreLioVarConvert.ReadUint4(meQuerySet.Set(comSetPacket).Payload);
                    if (status == LUT_FLASH_STATUS_DATA_ACCEPTED) break;
                    counter++;
                    if (counter >= 50)
                    {
                        throw new LutG1Exception("Device Busy while sending Lookup Table");
                    }
                    Thread.Sleep(100);
                }

            }
            catch (Exception e)
            {
                // This also catches the busy exception above, so its message ends up inside the
                // Detail text of this wrapper.
                throw new LutG1Exception(String.Format("DownloadPage failed: Address: {0}; Detail: {1}", address, e.Message), e);
            }
        }

        /// <summary>
        /// Uses the same retry pattern as DownloadPage: up to 50 requests, 100 ms apart, while the
        /// device reports a nonzero status.
        /// </summary>
        private void StartAnalyzeAndWait(byte? address)
        {
            int counter = 0;
            while (true)
            {
                if (StartAnalyzeLut(address))
                {
                    break;
                }
                counter++;
                if (counter >= 50)
                {
                    throw new LutG1Exception("Device Busy while trying to analyze Lookup Table");
                }
                Thread.Sleep(100);
            }
        }


        /// <summary>
        /// Runs one CRC across the records in list order. Each non-EOF record adds its two 32-bit
        /// words. Each EOF record receives the CRC accumulated so far in Field2Int, without being
        /// added itself. Because records are class instances, the change lands in the objects the
        /// list holds.
        /// </summary>
        private void AddCRCToTable(ref List<LutG1Record> records)
        {
            UInt32 CRC = 0xFFFFFFFF;
            foreach (LutG1Record rec in records)
            {
                if (rec.Instruction != LUT_EOF_INSTR)
                {
                    CRC = CalcCRC(CRC, rec);
                }
                else
                {
                    rec.Field2Int = (int)CRC;
                }
            }
        }

        /// <summary>
        /// The first word packs the instruction byte and 24-bit Field1 together, and the second
        /// holds the raw Field2 bits, so float and int payloads are checksummed alike.
        /// </summary>
        private uint CalcCRC(uint CRC, LutG1Record record)
        {
            int[] intArray = record.GetIntArray();
            CRC = CRC32Calc(CRC, (uint)intArray[0]);
            CRC = CRC32Calc(CRC, (uint)intArray[1]);
            return CRC;
        }

        /// <summary>
        /// This is a bitwise, MSB-first CRC-32 step with the standard 0x04C11DB7 polynomial. The
        /// data word is XORed in, then each of 32 shifts XORs in the polynomial when the bit
        /// shifted out was set. Started at 0xFFFFFFFF with no final inversion or bit reflection,
        /// the result is what AddCRCToTable stores.
        /// </summary>
        private UInt32 CRC32Calc(UInt32 CRC, UInt32 Data)
        {
            CRC ^= Data;
            for (int i = 0; i < 32; ++i)
            {
                if ((CRC & 0x80000000) != 0)
                    CRC = (CRC << 1) ^ 0x04C11DB7;
                else
                    CRC <<= 1;
            }

            return CRC;
        }

        /// <summary>
        /// GetRange copies element references into each chunk, and the last chunk holds the
        /// remainder. maxListSize must be positive, otherwise the loop never advances.
        /// </summary>
        private static List<List<T>> SplitList<T>(List<T> listInput, int maxListSize)
        {
            List<List<T>> listOutput = new List<List<T>>();
            for (int i = 0; i < listInput.Count; i += maxListSize)
            {
                listOutput.Add(listInput.GetRange(i, Math.Min(maxListSize, listInput.Count - i)));
            }
            return listOutput;
        }

        /// <summary>
        /// The first line must match the header exactly, including case and spacing, and each later
        /// line becomes one record. The lineCount passed on is 1 for the first line after the
        /// header. An empty stream returns an empty list.
        /// </summary>
        private List<LutG1Record> ParseLutIntoList(StreamReader reader)
        {
            List<LutG1Record> list = new List<LutG1Record>();
            int lineCount = 0;
            while (!reader.EndOfStream)
            {
                string line = reader.ReadLine();

                if (lineCount == 0)
                {
                    if (line != "Instruction;Field 1;Field 2")
                    {
                        throw new LutG1Exception("The Title of the CSV File must be 'Instruction;Field 1;Field 2'.");
                    }

                    lineCount += 1;
                }
                else
                {
                    LutG1Record rec = EnumerateLut(line, lineCount);
                    list.Add(rec);
                    lineCount += 1;
                }
            }

            return list;
        }

        /// <summary>
        /// Every line needs at least three ';'-separated columns, even when an instruction ignores
        /// some; otherwise the index throws and is rewrapped with the line number. Extra columns
        /// are ignored and keywords match case-sensitively. Integers go through Convert.ToInt32,
        /// which uses the current culture, while floats use the invariant culture, so '1.5' parses
        /// on any system.
        /// </summary>
        private LutG1Record EnumerateLut(string line, int lineCount)
        {
            try
            {
                var columns = line.Split(';');

                var instruction = columns[0];
                var field1 = columns[1];
                var field2 = columns[2];

                // Instructions that set no field keep these zeros. For example, TILL_TEMP_STABLE
                // always encodes as instruction 8 with Field1 and Field2 both 0.
                LutG1Record record = new LutG1Record
                {
                    Field1 = 0,
                    Field2Int = 0
                };

                switch (instruction)
                {
                    case "TABLE_INFO":
                        record.Instruction = LUT_TABLE_INFO_INSTR;
                        if (field1 == "START")
                        {
                            record.Field1 = LUT_TABLE_INFO_F1_START;
                        }
                        else if (field1 == "END")
                        {
                            record.Field1 = LUT_TABLE_INFO_F1_END;
                        }
                        else
                        {
                            throw new LutG1Exception("Error in Field1 Enumeration");
                        }

                        record.Field2Int = Convert.ToInt32(field2);

                        break;
                    case "SIN_RAMP_TO":
                        record.Instruction = LUT_SIN_RAMP_TO_INSTR;
                        if (field1 == "FROM_ACT")
                        {
                            record.Field1 = LUT_SIN_RAMP_TO_F1_FROM_ACT;
                        }
                        else if (field1 == "FROM_NOM")
                        {
                            record.Field1 = LUT_SIN_RAMP_TO_F1_FROM_NOM;
                        }
                        else if (field1 == "FROM_RAMP")
                        {
                            record.Field1 = LUT_SIN_RAMP_TO_F1_FROM_RAMP;
                        }
                        else
                        {
                            throw new LutG1Exception("Error in Field1 Enumeration");
                        }

                        // Field2Float shares its bytes with Field2Int, so this overwrites the zero
                        // set above with the float's bit pattern.
                        record.Field2Float = float.Parse(field2, NumberStyles.Float, CultureInfo.InvariantCulture);

                        break;
                    case "REPEAT_MARK":
                        record.Instruction = LUT_REPEAT_MARK_INSTR;
                        if (field1 == "START")
                        {
                            record.Field1 = LUT_REPEAT_MARK_F1_START;
                        }
                        else if (field1 == "END")
                        {
                            record.Field1 = LUT_REPEAT_MARK_F1_END;
                        }
                        else
                        {
                            throw new LutG1Exception("Error in Field1 Enumeration");
                        }
                        break;
                    case "LIN_RAMP_TIME":
                        record.Instruction = LUT_LIN_RAMP_TIME_INSTR;
                        uint linRampField1 = Convert.ToUInt32(field1);
                        if (linRampField1 >= 10 && linRampField1 <= 16777216)
                            record.Field1 = linRampField1;
                        record.Field2Float = float.Parse(field2, NumberStyles.Float, CultureInfo.InvariantCulture);
                        break;
                    case "STATUS":
                        record.Instruction = LUT_STATUS_INSTR;
                        if (field1 == "DISABLE")
                        {
                            record.Field1 = LUT_STATUS_F1_DISABLE;
                        }
                        else if (field1 == "ENABLE")
                        {
                            record.Field1 = LUT_STATUS_F1_ENABLE;
                        }
                        else
                        {
                            throw new LutG1Exception("Error in Field1 Enumeration");
                        }
                        break;
                    case "WAIT":
                        record.Instruction = LUT_WAIT_INSTR;
                        if (field1 == "FOREVER")
                        {
                            record.Field1 = LUT_WAIT_F1_FOREVER;
                        }
                        else if (field1 == "TIME")
                        {
                            record.Field1 = LUT_WAIT_F1_TIME;
                            // A negative time is not stored, which leaves Field2Int at 0.
                            int waitTime = Convert.ToInt32(field2);
                            if (waitTime >= 0)
                                record.Field2Int = waitTime;
                        }
                        else
                        {
                            throw new LutG1Exception("Error in Field1 Enumeration");
                        }
                        break;
                    case "SET_FLOAT":
                        record.Instruction = LUT_SET_FLOAT_INSTR;
                        uint setFloatField1 = Convert.ToUInt32(field1);
                        if (setFloatField1 >= 0 && setFloatField1 <= 16777216)
                            record.Field1 = setFloatField1;
                        record.Field2Float = float.Parse(field2, NumberStyles.Float, CultureInfo.InvariantCulture);
                        break;
                    case "SET_INT":
                        record.Instruction = LUT_SET_INT_INSTR;
                        uint setIntField1 = Convert.ToUInt32(field1);
                        if (setIntField1 >= 0 && setIntField1 <= 16777216)
                            record.Field1 = setIntField1;
                        record.Field2Int = Convert.ToInt32(field2);
                        break;
                    case "TILL_TEMP_STABLE":
                        record.Instruction = LUT_WAIT_TILL_STABLE_INSTR;
                        break;
                    case "SET_TARGET_INST":
                        record.Instruction = LUT_CHANGE_TARGET_INST_INSTR;
                        record.Field2Int = Convert.ToInt32(field2);
                        break;
                    case "EOF":
                        record.Instruction = LUT_EOF_INSTR;
                        break;
                    default:
                        throw new LutG1Exception("Error in Instruction Enumeration");
                }

                return record;
            }
            catch (Exception e)
            {
                // Any failure on this line, including the enumeration errors thrown above, is
                // wrapped so the message names the line, with the specific reason in the inner
                // exception.
                throw new LutG1Exception($"Error on line {lineCount}:", e);
            }
        }
    }

    public class LutG1Exception : Exception
    {
        public LutG1Exception(string message) : base(message) { }
        public LutG1Exception(string message, Exception innerException) : base(message, innerException) { }
    }
}
