/*
 * Reads a Motorola S-record firmware file from the Updates folder under the user's Documents into
 * a static 16 MB memory image and reports the result to the firmware-update log. Read_S19 loads
 * S1, S2 and S3 data records into image.d, flags each written byte in image.f, verifies each
 * record's checksum and stops at the first S7, S8 or S9 record. It reports problems through
 * CRC_Error and File_Error, which are reset on each call, and through AddFWLog, which appends
 * coloured lines to the view model's message list. Each call starts from an empty image.
 */
using System;
using System.IO;
using System.Text;
using StartlePPI.ViewModel;
using System.Windows.Media;
using System.Windows;
using System.Threading;

namespace StartlePPI.Main
{
    /// <summary>
    /// d holds the loaded bytes, and f marks each byte with 1 once it has been written; both are
    /// indexed by address minus BASE_ADDRESS.
    /// </summary>
    public class BOARD_MEM
    {
        const int MAX_ADDRESS = 0x1000000;	// 16 Mbytes


        public byte[] d = new byte[MAX_ADDRESS];
        public byte[] f = new byte[MAX_ADDRESS];
    }


    static class FWUpdateClass
    {
        enum MessageType { Notice, Warning, Error };

        public static BOARD_MEM image = new BOARD_MEM();
        public static bool CRC_Error = false, File_Error = false;

        

        /// <summary>
        /// Set by each call from its isCboard01.
        /// </summary>
        public static uint MAX_ADDRESS = 0x01000000;
        public static uint BASE_ADDRESS = 0x00000000;   // or 0x08000000

        private static ProgramInfoViewModel _myViewModel;

        public static void Read_S19(string filename, bool isCboard01 = false)
        {
            int counter = 0, intErrors = 0;
            string inputLine;
            // The filename is combined with this folder, which is created if it is missing;
            // opening the file then throws if the file does not exist.
            string downloadLocation = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "StartlePPI\\Updates");

            CRC_Error = false;
            File_Error = false;
            image = new BOARD_MEM();

            if (!Directory.Exists(downloadLocation))
            {
                System.IO.Directory.CreateDirectory(downloadLocation);
            }

            downloadLocation = System.IO.Path.Combine(downloadLocation, filename);
            FileStream fs = new FileStream(downloadLocation, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            StreamReader sr = new StreamReader(fs, Encoding.UTF8, true, 128);
            try
            {
                MAX_ADDRESS = isCboard01 ? 0x0807FFFFu : 0x01000000u;
                BASE_ADDRESS = isCboard01 ? 0x08000000u : 0u;


                bool done = false;

                int lineNo = 0;
                int intGoodDataCount = 0;
                uint intHighestAddress = 0, intLowestAddress = MAX_ADDRESS, intDownstreamMaxAddress = 0;

                while ((inputLine = sr.ReadLine()) != null & !done)
                {
                    lineNo++;
                    // length is the number of hex address digits. It stays 0 for S0 and for the
                    // skipped types, so those lines never reach the loading code.
                    int length = 0;
                    char[] str = inputLine.ToCharArray();
                    if (str.Length > 1 && str[0] == 'S')
                    {
                        // This is an S-record line to parse
                        switch (str[1])
                        {
                            case '0':
                                length = 0; // For information and debugging
                                break;
                            case '1':
                                length = 4; // 4 hex digits address
                                break;
                            case '2':
                                length = 6; // 6 hex digits address
                                break;
                            case '3':
                                length = 8; // 8 hex digits address
                                break;
                            case '7':
                            case '8':
                            case '9':
                                // End of file
                                done = true;
                                Console.WriteLine($"Terminating for S{str[1]} record at line {lineNo}");
                                continue;
                            default:
                                // Ignore this line (S4, S5, S6 lines are legal in Motorola S-record format)
                                Console.WriteLine($"Skipping S{str[1]} record at line {lineNo}");
                                break;
                        }


                        if (length != 0)
                        {
                            // This line contains a data, and not S0 comment
                            if (str.Length < 4 + length)
                            {
                                RecordError("S-record is truncated at line ", lineNo);
                                continue;
                            }

                            uint intRecordLength = Convert.ToUInt32("0x" + str[2] + str[3], 16); // Record length

                            // The count byte, read from characters 2–3, covers the address, data and
                            // checksum bytes.
                            string strAddress = "0x";
                            for (int i = 0; i < length; i++)	// Address in string
                            {
                                strAddress += str[4 + i];
                            }

                            uint intAdress = Convert.ToUInt32(strAddress, 16);
    						// An out-of-range address is only reported on the console; loading
    						// continues.
    						if (intAdress > MAX_ADDRESS) {
    							Console.WriteLine("Line " + lineNo.ToString("00") + ": 0x" + intAdress.ToString("X8") + " OUT OF RANGE!!!");
    						} else {
    							Console.WriteLine("Line " + lineNo.ToString("00") + ": 0x" + intAdress.ToString("X8"));
    						}

                            // The line starts with 'S', the type digit and two count digits, so data
                            // begins 4 characters plus the address digits in.
                            int strIndex = length + 4;
                            uint checksum = intRecordLength;	// Total (32-bit) used to calculate checksum

                            // All four address bytes are added; for S1 and S2 the upper bytes are zero
                            // and add nothing.
                            for (int i = 0; i < 4; i++)
                                checksum += (intAdress >> i * 8) & 0xFF;

                            // A count below address bytes plus checksum would underflow the
                            // subtraction that follows, so such a record is rejected.
                            if (intRecordLength < (uint)length / 2 + 1)
                            {
                                RecordError("S-record length is invalid at line ", lineNo);
                                continue;
                            }
                            // For example, an S1 count of 0x13 (19) minus 2 address bytes and 1
                            // checksum byte leaves 16 data bytes.
                            intRecordLength -= ((uint)length / 2) + 1;	// Subtract out the address and checksum bytes
                            // 2 hex characters per data byte plus 2 for the checksum.
                            if (str.Length < strIndex + 2 * intRecordLength + 2)
                            {
                                RecordError("S-record is truncated at line ", lineNo);
                                continue;
                            }
                            // The whole record must lie in the image, relative to BASE_ADDRESS.
                            if (intAdress < BASE_ADDRESS || (ulong)(intAdress - BASE_ADDRESS) + intRecordLength > (ulong)image.d.Length)
                            {
                                RecordError("S-record address out of range at line ", lineNo, ": 0x" + intAdress.ToString("X8"));
                                continue;
                            }
                            if (intRecordLength > intDownstreamMaxAddress)
                            {
                                // Despite its name, this keeps the largest data-byte count of any
                                // single record.
                                intDownstreamMaxAddress = intRecordLength;
                            }

                            // Load the image

                            for (uint i = 0; i < intRecordLength; i++)
                            {
                                byte data = Convert.ToByte("0x" + str[strIndex] + str[strIndex + 1], 16);
                                strIndex += 2;

                                // The index is the address minus BASE_ADDRESS; with the Cboard base,
                                // 0x08000100 becomes 0x100.
                                if (image.f[intAdress - BASE_ADDRESS + i] == 1)
                                {
                                    // A flag of 1 means an earlier record already wrote this byte. The
                                    // first repeat prints a warning and the second an error; later
                                    // repeats are only counted, since intErrors spans the whole file.
                                    if (intErrors == 0)
                                    {
                                        Console.WriteLine($"S-record data parse warning at line {lineNo}, address 0x{(intAdress + i).ToString("X8")}. Rewriting data in image at same address!");
                                    }
                                    else if (intErrors < 2) // To avoid multiple alerts, only complain once
                                    {
                                        Console.WriteLine($"S-record data parsing error at line {lineNo}, address 0x{(intAdress + i).ToString("X8")}. Rewriting data in image at same address!");
                                    }
                                    intErrors++;
                                }


                                image.d[intAdress - BASE_ADDRESS + i] = data;
                                image.f[intAdress - BASE_ADDRESS + i] = 1;

                                checksum += data;

                                intGoodDataCount++;

                                if ((intAdress + i) < intLowestAddress)
                                {
                                    intLowestAddress = (uint)(intAdress + i);
                                }

                                if ((intAdress + i) > intHighestAddress)
                                {
                                    intHighestAddress = (uint)(intAdress + i);
                                }
                            }

                            // Extract checksum

                            byte sum = Convert.ToByte("0x" + str[strIndex] + str[strIndex + 1], 16);

                            // A record is valid when its checksum byte equals the ones' complement of
                            // the sum's low byte. For example, count 0x04, address 0x1000 and data
                            // 0x55 sum to 0x69, so the byte must be 0x96. On a mismatch the data still
                            // stays in the image.
                            if ((ushort)((~checksum) & 0xFF) != sum)
                            {
                                Console.WriteLine("S-record checksum error at line " + lineNo.ToString());
                                AddFWLog("S-record checksum error at line " + lineNo.ToString(), MessageType.Error);
                                CRC_Error = true;
                            }
                        }
                        else
                        {
                            // Reached for S0 lines and for S4–S6 lines, whose length stays 0.
                            Console.WriteLine("Line " + lineNo.ToString("00") + ": Record length is zero!");
                        }
                    }

                }
                // File_Error is set only when no data byte was loaded; checksum failures set CRC_Error
                // alone.
                if (intGoodDataCount == 0)
                {
                    AddFWLog("S-record contains no valid data!", MessageType.Error);
                    File_Error = true;
                }
                else
                {
                    AddFWLog(string.Format("Parsed S-record lines: {0}  Bytes total: {1}", lineNo, intGoodDataCount), MessageType.Notice);
                    // The digit width follows the highest address: 8 digits at or above MAX_ADDRESS, 6
                    // from 0x10000, otherwise 4.
                    if (intHighestAddress >= MAX_ADDRESS)
                    {
                        AddFWLog(string.Format("Source address range: {0}-{1}", intLowestAddress.ToString("X8"), intHighestAddress.ToString("X8")), MessageType.Notice);
                    }
                    else
                    if (intHighestAddress >= 0x00010000)
                    {
                        AddFWLog(string.Format("Source address range: {0}-{1}", intLowestAddress.ToString("X6"), intHighestAddress.ToString("X6")), MessageType.Notice);
                    }
                    else
                    {
                        AddFWLog(string.Format("Source address range: {0}-{1}", intLowestAddress.ToString("X4"), intHighestAddress.ToString("X4")), MessageType.Notice);

                    }

                }
            }
            finally
            {
                sr.Close();
                fs.Close();
            }
        }

        /// <summary>A record that cannot be loaded makes the whole file invalid.</summary>
        private static void RecordError(string message, int lineNo, string detail = "")
        {
            Console.WriteLine(message + lineNo + detail);
            AddFWLog(message + lineNo + detail, MessageType.Error);
            File_Error = true;
        }

        /// <summary>
        /// Notice, Warning and Error map to light blue, orange and red. MainWindow.myViewModel is
        /// read on every call, so it must be set before Read_S19 logs anything.
        /// </summary>
        private static void AddFWLog(string message = "", MessageType messageType = MessageType.Notice)
        {
            var brush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#FFAB19"));
            switch (messageType)
            {
                case MessageType.Notice:
                    brush = new SolidColorBrush(Colors.LightBlue);
                    break;
                case MessageType.Warning:
                    brush = new SolidColorBrush(Colors.Orange);
                    break;
                case MessageType.Error:
                    brush = new SolidColorBrush(Colors.Red);
                    break;
            }

            _myViewModel = MainWindow.myViewModel;
            _myViewModel.ListFwUpdMessages.Add(new ProgramInfoViewModel.RunLogMessage
            {
                Message = message,
                ForeColor = brush
            });
            // Pauses the calling thread for about one millisecond after each entry is added.
            Thread.Sleep(1);

        }


    }
}
