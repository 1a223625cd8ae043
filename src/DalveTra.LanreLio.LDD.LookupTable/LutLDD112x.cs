using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DalveTra.LanreLio.Core;

namespace DalveTra.LanreLio.LDD.LookupTable
{
    /// <summary>
    /// Firmware extension allowing to read and write analog lookup tables on an LDD 112x.
    /// </summary>
    /// <remarks>
    /// Requires the lookup table FW extension on the LDD, else the behavior is undefined.
    /// </remarks>
    public class LutLDD112x
    {
        /// <summary>
        /// Allows one to four tables, each with 2 to 16300 records.
        /// </summary>
        private readonly LutLimits LUT112X_LIMITS = new LutLimits(1, 4, 2, 16300);
        private LanreLioQuerySet meQuerySet;

        /// <summary>
        /// Constructor of a LDD112x lookup table object.
        /// </summary>
        /// <param name="meQuerySet">The LanreLioQuerySet to use to query commands with.</param>
        public LutLDD112x(LanreLioQuerySet meQuerySet)
        {
            this.meQuerySet = meQuerySet;
        }

        /// <summary>
        /// Parses a CSV file containing lookup table values and downloads the lookup tables in the LDD.
        /// </summary>
        /// <param name="address">The address of the controller to download lookup tables to.</param>
        /// <param name="csvFilePath">The path to the CSV file containing lookup table values.</param>
        /// <remarks>The format of the CSV file must be the one returned by <see cref="DalveTra.LanreLio.LDD.LDD112x.GetLUTRecords" />, else the behavior is undefined.</remarks>
        /// <exception cref="T:DalveTra.LanreLio.LDD.LookupTable.LutException">If an error occurs during the download, i.e. the communication with the controller fails.</exception>
        public void DownloadLookupTable(byte? address, string csvFilePath)
        {
            var tables = LutParseFile.ParseCSV(csvFilePath, LUT112X_LIMITS);
            LutDownload(address, tables);
        }

        private void LutDownload(byte? address, List<LutTable> tables)
        {
            var frames = new List<LutFrame>();
            // Frames are sent in ascending instance order, whatever the column order in the file.
            foreach (var table in tables.OrderBy(table => table.Instance))
            {
                frames.Add(new LutFrame(table));
            }

            foreach (var frame in frames)
            {
                var offset = 0;
                var done = false;
                // Each page carries 256 bytes; a frame of 600 bytes takes pages at offsets 0, 256
                // and 512.
                while (!done)
                {
                    var status = LutDownloadPage(address, 0x01, offset, frame);
                    switch (status)
                    {
                        // Status 0x03 accepts the page and advances; status 0x02 repeats the same
                        // offset after a short wait.
                        case 0x03:
                            offset += 256;
                            // The loop ends once the offset reaches or passes the frame length, so
                            // a partial last page is sent once.
                            if (offset >= frame.Length())
                            {
                                done = true;
                            }

                            break;
                        case 0x02:
                            Thread.Sleep(10);
                            break;
                        default:
                            throw new LutException($"Unexpected status {status} while transferring instance {frame.TableInst}");
                    }
                }
            }

            // After all pages, command 0x02 is polled until the device answers 0x03, then command
            // 0x00 is polled until it reports 0x00 (done) or 0x01 (tables rejected).
            byte cmd = 0x02;
            // There is no retry limit; a device that keeps answering busy keeps this loop running.
            while (true)
            {
                var status = LutDownloadPage(address, cmd, 0, null);
                switch (status)
                {
                    case 0x00:
                        return;
                    case 0x01:
                        throw new LutException("Tables not OK");
                    case 0x02:
                        Thread.Sleep(10);
                        break;
                    case 0x03:
                        cmd = 0x00;
                        Thread.Sleep(10);
                        break;
                    default:
                        throw new LutException($"Unexpected status {status}");
                }
            }
        }

        private byte LutDownloadPage(byte? address, byte cmd, int byteOffset, LutFrame frame)
        {
            var lanreLioPacket = new LanreLioPacket('#', address);
            lanreLioPacket.Payload.AddString("?TD");
            lanreLioPacket.Payload.AddUint8(cmd);

            // Only command 0x01 carries the instance, offset and a fixed 256-byte page; other
            // commands send just the command byte.
            if (cmd == 0x01)
            {
                lanreLioPacket.Payload.AddUint8(frame.TableInst);
                lanreLioPacket.Payload.AddInt32(byteOffset);

                for (var i = 0; i < 256; i++)
                {
                    // Bytes past the end of the frame are padded with zero so every page stays 256
                    // bytes long.
                    try
                    {
                        lanreLioPacket.Payload.AddUint8(frame.Bytes[i + byteOffset]);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        lanreLioPacket.Payload.AddUint8(0);
                    }
                }
            }

            try
            {
                return meQuerySet.Query(lanreLioPacket).Payload.ReadUint8();
            }
            catch (Exception ex)
            {
                throw new LutException($"Error while downloading tables: {ex.Message}", ex);
            }
        }
    }
}
