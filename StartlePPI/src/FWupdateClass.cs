/*
 * Loads a Motorola S-record firmware file from the Updates folder under the user's Documents
 * directory into a static in-memory board image, and reports to the firmware-update log in the UI.
 * Read_S19 first clears the image and error flags and picks the address window. It then walks the
 * file line by line: each S1, S2 or S3 record is length-checked and range-checked against the
 * window, copied byte by byte into the data array with a matching written flag, and
 * checksum-verified. An S7, S8 or S9 record ends the parse. Results are left in the public static
 * image, CRC_Error and File_Error, while summaries and errors go through AddFWLog to MainWindow's
 * view model.
 */
using System;
using System.IO;
using System.Text;
using static StartlePPI.PPIV2Setting;
using FTD2XX_NET;
using System.Windows;
using System.Data.Common;
using StartlePPI.ViewModel;
using System.Threading;
using System.Windows.Media;

namespace StartlePPI
{
    static class FWUpdateClass
    {
        /// <summary>
        /// Severity levels that AddFWLog maps to a text colour.
        /// </summary>
        enum MessageType
        {
            Notice,
            Warning,
            Error,
        }

        /// <summary>
        /// Looked up again from MainWindow.myViewModel on every log call.
        /// </summary>
        private static ProgramInfoViewModel _myViewModel;
        /// <summary>
        /// The image is static and is cleared at the start of each parse, so bytes and fill flags
        /// from an earlier parse do not carry over.
        /// </summary>
        public static BOARD_MEM image = new BOARD_MEM();
        /// <summary>
        /// Set when any record's checksum fails; parsing still continues and that record's data
        /// stays in the image.
        /// </summary>
        public static bool CRC_Error = false;
        /// <summary>
        /// Set for truncated, wrongly sized or out-of-range records, which are skipped, and for a
        /// file with no data bytes.
        /// </summary>
        public static bool File_Error = false;
        /// <summary>
        /// Read_S19 overwrites both window values at the start of every parse, so they reflect the
        /// last file read.
        /// </summary>
        public static uint MAX_ADDRESS = 0x1000000;
        public static uint BASE_ADDRESS = 0x00000000;

        /// <summary>
        /// filename is combined with the Updates folder path. The file is opened before the try
        /// block, so a missing file throws from the FileStream constructor after the image and
        /// flags are already cleared. A non-hex character in a record makes Convert throw, and the
        /// finally block still closes the reader and stream.
        /// </summary>
        public static void Read_S19(string filename, bool isCboard01 = false)
        {
            string buff;

            string _DataSourceDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "StartlePPI\\Updates");

            CRC_Error = false;
            File_Error = false;
            // After clearing, every byte this file does not write reads as 0 with flag 0.
            Array.Clear(image.d, 0, image.d.Length);
            Array.Clear(image.f, 0, image.f.Length);

            if (!Directory.Exists(_DataSourceDirectory))
            {
                Directory.CreateDirectory(_DataSourceDirectory);
            }

            _DataSourceDirectory = System.IO.Path.Combine(_DataSourceDirectory, filename);

            FileStream fs = new FileStream(_DataSourceDirectory, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            StreamReader sr = new StreamReader(fs, Encoding.UTF8, true, 128);
            try
            {
                // These limits are static; they are set for a Cboard01 file and restored to the
                // defaults for any other file.
                if (isCboard01)
                {
                    // 134217728 is 0x08000000 and 134742015 is 0x0807FFFF. Bytes are stored at
                    // offset dAdr - BASE_ADDRESS.
                    MAX_ADDRESS = 134742015;
                    BASE_ADDRESS = 134217728;
                }
                else
                {
                    MAX_ADDRESS = 0x1000000;
                    BASE_ADDRESS = 0x00000000;
                }

                bool bTerm = false;
                int nline = 0;      // # of lines parsed
                int nbytes = 0;     // # of bytes parsed
                uint nmaxbytes = 0; // maximum bytes (max line)
                // Starting at the window top and at 0 lets the first stored byte set both ends of
                // the range.
                uint startAddress = MAX_ADDRESS;      // start address
                uint endAddress = 0;        // end address
                uint i;
                int j;
                uint dLen;          // record data length
                uint dAdr;          // record data address
                byte dXsum;         // record data checksum
                uint rXsum;         // computed record checksum
                // Total data bytes stored; it stays 0 if no record delivered data.
                int nmaxpts = 0;

                // The loop ends once a termination record has set bTerm.
                while (((buff = sr.ReadLine()) != null) & !bTerm)
                {
                    nline++;
                    int max_len = 0;
                    char[] crOneLine = buff.ToCharArray();

                    // Lines shorter than two characters, or not starting with 'S', are ignored
                    // without any log entry.
                    if (crOneLine.Length > 1 && crOneLine[0] == 'S')        // all good S-records start this way
                    {
                        // max_len is the number of hex digits in the address field: 4 for S1, 6
                        // for S2, 8 for S3. S0 and unknown types keep 0 and reach the zero-length
                        // message below.
                        switch (crOneLine[1])   // switch on S0, S1, S2, or S3
                        {
                            case '0':
                                max_len = 0;
                                break;
                            case '1':
                                max_len = 4;
                                break;
                            case '2':
                                max_len = 6;
                                break;
                            case '3':
                                max_len = 8;
                                break;
                            case '7':
                            case '8':
                            case '9':
                                bTerm = true;
                                System.Console.WriteLine(string.Format("Terminating for S{0} record at line {1}", crOneLine[1], nline));
                                // continue skips the rest of this record, and the loop test then
                                // sees bTerm.
                                continue;
                            default:
                                System.Console.WriteLine(string.Format("Skipping S{0} record at line {1}", crOneLine[1], nline));
                                break;
                        }
                        if (max_len != 0)          // if we got S1,S2 or S3
                        {
                            // A record needs the 'S', the type digit, two count digits and all
                            // address digits before any of them is read.
                            if (crOneLine.Length < 4 + max_len)
                            {
                                System.Console.WriteLine("Line " + nline.ToString("00") + ": Record is truncated!");
                                AddFWLog("S-record is truncated at line " + nline.ToString(), MessageType.Error);
                                File_Error = true;
                                continue;
                            }

                            // The count byte covers the address, data and checksum bytes.
                            dLen = Convert.ToUInt32("0x" + crOneLine[2] + crOneLine[3], 16);
                            string addressString = "0x";
                            for (i = 0; i < max_len; i++)
                            {
                                addressString += crOneLine[4 + i];
                            }
                            dAdr = Convert.ToUInt32(addressString, 16);
                            // This is only a console note; the real rejection is the window check
                            // further down.
                            if (dAdr > MAX_ADDRESS)
                            {
                                System.Console.WriteLine("Line " + nline.ToString("00") + ": 0x" + dAdr.ToString("X8") + " OUT OF RANGE!!!");
                            }
                            else
                            {
                                System.Console.WriteLine("Line " + nline.ToString("00") + ": 0x" + dAdr.ToString("X8"));
                            }

                            j = max_len + 4;    // extract and compute checksum
                            // The checksum sums the count byte, each address byte and each data
                            // byte. Adding all four bytes of dAdr also works for S1 and S2,
                            // because their unused high bytes are 0.
                            rXsum = dLen;
                            for (i = 0; i < 4; i++)
                            {
                                rXsum += (dAdr >> (int)(i * 8)) & 0xFF;
                            }

                            // A count smaller than the address bytes plus the checksum byte would
                            // make the data length wrap below zero.
                            if (dLen < (uint)max_len / 2 + 1)
                            {
                                System.Console.WriteLine("Line " + nline.ToString("00") + ": Record length is invalid!");
                                AddFWLog("S-record length is invalid at line " + nline.ToString(), MessageType.Error);
                                File_Error = true;
                                continue;
                            }

                            // For example, an S1 record with count 0x13 (19) gives 19 - 2 - 1 = 16
                            // data bytes.
                            dLen = dLen - (uint)max_len / 2 - 1;    // remaining bytes, not including checksum

                            // For that S1 record j is 8, so the line needs 8 + 32 + 2 = 42
                            // characters, including the two checksum digits.
                            if (crOneLine.Length < j + 2 * dLen + 2)
                            {
                                System.Console.WriteLine("Line " + nline.ToString("00") + ": Record is truncated!");
                                AddFWLog("S-record is truncated at line " + nline.ToString(), MessageType.Error);
                                File_Error = true;
                                continue;
                            }

                            // The subtraction is reached only when dAdr is at least BASE_ADDRESS,
                            // and the sum is done in ulong so a large dAdr plus dLen cannot wrap
                            // around. A record that would run past the arrays is skipped whole,
                            // before any byte is copied.
                            if (dAdr < BASE_ADDRESS || (ulong)(dAdr - BASE_ADDRESS) + dLen > (ulong)image.d.Length || (ulong)(dAdr - BASE_ADDRESS) + dLen > (ulong)image.f.Length)
                            {
                                AddFWLog("S-record address out of range at line " + nline.ToString() + ": 0x" + dAdr.ToString("X8"), MessageType.Error);
                                File_Error = true;
                                continue;
                            }

                            if (dLen > nmaxbytes)
                            {
                                nmaxbytes = dLen;
                            }
                            for (i = 0; i < dLen; i++)         // extract and copy data to image
                            {
                                byte dData = Convert.ToByte("0x" + crOneLine[j] + crOneLine[j + 1], 16);
                                j += 2;

                                // A set flag means an earlier record already wrote this address.
                                // The byte is still overwritten; nbytes counts such overlaps, and
                                // only the first two get a console message.
                                if (image.f[(dAdr - BASE_ADDRESS) + i] == 1)         // just gonna write it to the image over and over again for now if we see it
                                {
                                    if (nbytes == 0)
                                    {
                                        System.Console.WriteLine(string.Format("S-record data parse warning at line {0}, address 0x{1}. Rewriting data in image at same address!", nline, (dAdr + i).ToString("X8")));
                                    }
                                    else if (nbytes < 2)
                                    {
                                        System.Console.WriteLine(string.Format("S-record data parsing error at line {0}, address 0x{1}. Rewriting data in image at same address!", nline, (dAdr + i).ToString("X8")));
                                    }
                                    nbytes++;
                                }
                                image.d[(dAdr - BASE_ADDRESS) + i] = dData;
                                image.f[(dAdr - BASE_ADDRESS) + i] = 1;
                                rXsum += dData;
                                nmaxpts++;
                                // startAddress and endAddress track absolute addresses, not image
                                // offsets.
                                if ((dAdr + i) < startAddress)
                                {
                                    startAddress = dAdr + i;
                                }
                                if ((dAdr + i) > endAddress)
                                {
                                    endAddress = dAdr + i;
                                }
                            }

                            dXsum = Convert.ToByte("0x" + crOneLine[j] + crOneLine[j + 1], 16);
                            // The expected value is the one's complement of the sum's low byte.
                            // Example: count 0x04, address 0x1000 and data 0x55 sum to 0x69, so
                            // the checksum must be 0xFF - 0x69 = 0x96.
                            if ((ushort)((0xFF - (rXsum & 0xFF))) != dXsum)
                            { 
                                System.Console.WriteLine("S-record checksum error at line " + nline.ToString());
                                AddFWLog("S-record checksum error at line " + nline.ToString(), MessageType.Error);
                                CRC_Error = true;
                            }
                        }
                        else
                        {
                            System.Console.WriteLine("Line " + nline.ToString("00") + ": Record length is zero!");
                        }
                    }
                }

                // A file with no usable data, an empty one included, is flagged as a file error.
                if (nmaxpts == 0)
                {
                    AddFWLog("S-record contains no valid data!", MessageType.Error);
                    File_Error = true;
                    sr.Close();
                    fs.Close();
                    return;
                }

                string _message;

                _message = string.Format("Parsed S-record lines: {0}  Bytes total: {1}", nline, nmaxpts);
                AddFWLog(_message, MessageType.Notice);

                // The width of the printed range follows the highest address: 8 hex digits at or
                // above the window top, 6 above 0xFFFF, otherwise 4.
                if (endAddress >= MAX_ADDRESS)
                {
                    _message = string.Format("Source address range: {0}-{1}", startAddress.ToString("X8"), endAddress.ToString("X8"));
                    AddFWLog(_message, MessageType.Notice);
                }
                else if (endAddress >= 0x10000)
                {
                    _message = string.Format("Source address range: {0}-{1}", startAddress.ToString("X6"), endAddress.ToString("X6"));
                    AddFWLog(_message, MessageType.Notice);
                }
                else
                {
                    _message = string.Format("Source address range: {0}-{1}", startAddress.ToString("X4"), endAddress.ToString("X4"));
                    AddFWLog(_message, MessageType.Notice);
                }
            }
            finally
            {
                sr.Close();
                fs.Close();
            }
        }


        /// <summary>
        /// Each of the three MessageType values replaces the starting #FFAB19 brush with its own
        /// colour. The message is appended to ListFwUpdMessages on the view model fetched from
        /// MainWindow, and the calling thread then sleeps for 1 ms.
        /// </summary>
        private static void AddFWLog(string message = "", MessageType messageType = MessageType.Notice)
        {
            var LogNormalColor = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FFAB19")));

            switch (messageType)
            {
                case MessageType.Notice:
                    LogNormalColor = new SolidColorBrush(Colors.LightBlue);
                    break;
                case MessageType.Warning:
                    LogNormalColor = new SolidColorBrush(Colors.Orange);
                    break;
                case MessageType.Error:
                    LogNormalColor = new SolidColorBrush(Colors.Red);
                    break;
            }

            #region 顯示於介面上
            _myViewModel = MainWindow.myViewModel;
            _myViewModel.ListFwUpdMessages.Add(new ProgramInfoViewModel.RunLogMessage
            {
                Message = message,
                ForeColor = LogNormalColor
            });
            Thread.Sleep(1);
            #endregion
        }
    }

    /// <summary>
    /// Flat board memory: d holds byte values, and f holds 1 where the current parse wrote d. Both
    /// arrays are 0x1000000 (16,777,216) bytes long, and Read_S19 indexes them by address minus
    /// BASE_ADDRESS.
    /// </summary>
    public class BOARD_MEM
    {
        private const int MAX_ADDRESS = 0x1000000;
        public byte[] d = new byte[MAX_ADDRESS];
        public byte[] f = new byte[MAX_ADDRESS];
    }
}
