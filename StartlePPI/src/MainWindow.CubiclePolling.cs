/*
 * Polls the four cage controller boards one at a time from a timer callback, and reinitialises the
 * USB links through a guarded wrapper that shows a busy overlay. Each tick takes a shared lock,
 * stops the timer, sends a settings-check packet to the current cage, and parses a 29- or 30-byte
 * reply into firmware version, status bits, accelerometer gain and offset, and the dates of the
 * calibration tables held on the board. These values go to the cage's plot display and to the view
 * model. When a local calibration file exists and the board lacks a table or holds a different
 * date, the PPI or FC tables are uploaded. The cage index then advances, and after the fourth cage
 * a change in FTDI device count triggers COM_Initialization once the lock is released; that
 * wrapper allows one run at a time and makes background callers wait up to 15 seconds for a run
 * already in progress.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using StartlePPI;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using OxyPlot;
using FTD2XX_NET;
using StartlePPI.ViewModel;
using System.Windows.Threading;
using StartlePPI.Classes;
using OxyPlot.Axes;
using OxyPlot.Series;
using FontFamily = System.Windows.Media.FontFamily;
using FontStyle = System.Windows.FontStyle;
using FontWeight = System.Windows.FontWeights;
using ColorConverter = System.Windows.Media.ColorConverter;
using ToastNotifications;
using Pen = System.Windows.Media.Pen;

using System.Windows.Shapes;
using System.Linq.Expressions;
using Application = System.Windows.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using ToolTip = System.Windows.Controls.ToolTip;
using OpenCvSharp;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace StartlePPI
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, Fluent.IRibbonWindow
    {
        private void CheckCubiclesConnectionHandler(object stateinfo)
        {
            // lockTaken is filled in by Monitor.TryEnter. The finally block reads it to decide
            // whether to release the lock and restart the timer.
            bool lockTaken = false;
            // DateTime.FromBinary(0) serves as the "no date" sentinel throughout. Its ToBinary()
            // is 0, which is what the display text checks further down compare against.
            DateTime dtBoardCalFileDateTimePPI = DateTime.FromBinary(0), dtBoardCalFileDateTimeFC = DateTime.FromBinary(0);
            DateTime dtCubicleBoardCalFileDateTimePPI = DateTime.FromBinary(0), dtCubicleBoardCalFileDateTimeFC = DateTime.FromBinary(0);
            // Set only after a full four-cage cycle detects a changed device count. Acting on it
            // is deferred to the finally block, so reinitialisation runs after the lock has been
            // released.
            bool blnShowCal = false;
            try
            {
                // TryEnter with no timeout returns at once. If another timer tick still holds
                // _locker, this tick does nothing, and the finally block neither releases the lock
                // nor touches the timer.
                Monitor.TryEnter(_locker, ref lockTaken);
                if (!lockTaken) { return; }
                // The timer is stopped for the whole poll so that long uploads with multi-second
                // sleeps cannot queue more callbacks. The finally block restarts it with
                // lngTimerInterval_ms.
                tmrCheckCubiclesConnection.Change(Timeout.Infinite, Timeout.Infinite);
                // This early return still passes through the finally block, which restarts the
                // timer and clears blnPerformingPolling.
                if (blnPerformingPolling) { return; }

                blnPerformingPolling = true;
                // When polling is switched off, no cage is touched and the cage index does not
                // advance, but the finally block still re-arms the timer, so the check repeats
                // every interval.
                if (blnCheckCubiclesActive)
                {
                    DateTime sft = DateTime.Now;
                    Int64 x = sft.Ticks;
                    uint numBytes = 0;

                    // Thread-pool threads are reused and a thread name can be set only once, so
                    // the name is assigned only when it is still null.
                    if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "CheckCubiclesConnectionHandler";

                    byte[] sendBuf = new byte[6];
                    CubiclePlotDisplay cpd;
                    // Each tick serves a single cage, chosen round-robin by intPolledCubicle. The
                    // value is copied into a local so that the dispatched lambdas below capture
                    // this cage even after the shared index moves on.
                    int intCubicle = intPolledCubicle;
                    // Maps cage index 0–3 to its plot display CPD1–CPD4. Any other index falls
                    // back to CPD1.
                    switch (intCubicle)
                    {
                        case 0:
                            cpd = CPD1;
                            break;
                        case 1:
                            cpd = CPD2;
                            break;
                        case 2:
                            cpd = CPD3;
                            break;
                        case 3:
                            cpd = CPD4;
                            break;
                        default:
                            cpd = CPD1;
                            break;
                    }

                    // A device index of -1 means no FTDI device is assigned to this cage. In that
                    // case the cage is only marked disconnected; see the else branch at the end.
                    if (intFTDIDeviceIndex[intCubicle] != -1)
                    {
                        try
                        {
                            FTDI.FT_STATUS ftStatus;
                            uint revLevel = 0;
                            string serialNumber = "";
                            int bankno = 0;
                            bool blnBoard01 = false;
                            double dblrev = 0;
                            string SerNum = "";
                            byte _AccSource = 0;
                            byte _AccOffset = 0;
                            byte _AccGain = 0;
                            bool blnPpiWNLoaded = false;
                            bool blnPpiSNDLoaded = false;
                            bool blnFcWNLoaded = false;
                            bool blnFcSNDLoaded = false;
                            int intCalResult = 0;
                            bool doUploadPPI = false;
                            bool doUploadFC = false;
                            bool blnpConLoaded;
                            bool blnDisconnected = false;

                            // Board addresses on the wire are the cage index plus one, so 1–4. The
                            // gain is sent inverted (255 - gain), matching how it is read back
                            // from reply byte 10. For example, a displayed gain of 200 goes out as
                            // 55 and reads back as 200.
                            CheckSet_pkt[0] = (byte)(intCubicle + 1);           // board
                            CheckSet_pkt[1] = 0x0A;                             // CHK_SETTINGS_CMD
                            CheckSet_pkt[2] = 0x00;                             // ext
                            CheckSet_pkt[3] = (byte)(255 - cpd.AccGain);        // ACC_GAIN
                            CheckSet_pkt[4] = cpd.AccOffset;                    // ACC_OFFSET

                            // Resets the receive pointer and purges both FTDI buffers before
                            // sending. This way the bytes counted after the pause belong only to
                            // this request's reply.
                            rxBufPtr[intCubicle] = 0;
                            ftdi[intCubicle].Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                            ftdi[intCubicle].Purge(FTDI.FT_PURGE.FT_PURGE_TX);

                            SendMessage(CheckSet_pkt, "CheckCubiclesConnectionHandler.CheckSet_pkt", 6, true);

                            // After a fixed 200 ms wait the available byte count is sampled once.
                            // A reply that has only partly arrived by then gives a count other
                            // than 29 or 30, and the cage is treated as not answering.
                            Thread.Sleep(200);

                            // Despite its name, revLevel receives the number of bytes waiting in
                            // the receive queue. It is not a revision number.
                            ftStatus = ftdi[intCubicle].GetRxBytesAvailable(ref revLevel);
                            if (ftStatus != FTDI.FT_STATUS.FT_OK)
                            {
                                // error reading cubicle
                                blnCubicleconnected[intCubicle] = false;
                                // A failed status query marks the cage disconnected. A
                                // chart-visibility refresh is queued on the UI thread without
                                // waiting for it.
                                cpd.IsConnected = false;
                                SerNum = "N.C.";
                                serialNumber = "N.A.";
                                WriteToConsole("[CheckCubiclesConnectionHandler] <" + intCubicle.ToString() + "> ERROR READING CUBICLE, STATUS IS NOT OK\n");
                                Dispatcher.InvokeAsync(() => SetChartVisibility("CheckCubiclesConnectionHandler", myViewModel.IsCalibratingScale, intCubicle, myViewModel.UseGainOffsetControl, _blnShowNeutralZone));
                            }
                            else if (revLevel == 29 /*bytes*/ || revLevel == 30 /*bytes*/)
                            {
                                blnBoard01 = true;

                                // Looks up the per-cage receive buffer by reflection, using a
                                // private field named rxBuffer followed by the cage index, such as
                                // rxBuffer2 for cage index 2. If no such field exists, the
                                // resulting exception is caught by the outer handler and stops
                                // communications.
                                byte[] rxBuffer = (byte[])GetType().GetField("rxBuffer" + intCubicle.ToString(), BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
                                ftdi[intCubicle].Read(rxBuffer, revLevel, ref numBytes);
                                // Byte 27 packs two values: the high bit flags the PPI/FC firmware
                                // and the low seven bits hold the active bank. For example, 0x83
                                // gives bank 3 with the flag set, so the version string ends in
                                // ".P3".
                                bankno = rxBuffer[27] & 0x7F; // strip off PPI/FC flag in high bit, reveal bank#
                                Console.WriteLine("  MYbUFFER[27] = " + rxBuffer[27].ToString());

                                if ((rxBuffer[27] & 0x80) != 0)
                                {
                                    // Bytes 4 and 3 form the firmware version as major.minor, with
                                    // the minor part padded to two digits. For example, 2 and 5
                                    // give "2.05.P3"; the numeric version two lines below becomes
                                    // 2 + 5/100 = 2.05.
                                    SerNum = rxBuffer[4].ToString() + "." + rxBuffer[3].ToString("D2") + ".P3";
                                    intFwVariant[intCubicle] = 3;  // PPI/FC board fw
                                }
                                else
                                {
                                    SerNum = rxBuffer[4].ToString() + "." + rxBuffer[3].ToString("D2") + ".P2";
                                    intFwVariant[intCubicle] = 2;  // Original PPI board fw
                                }

                                dblrev = (double)rxBuffer[4] + ((double)rxBuffer[3] / 100);
                                dblFwVersion[intCubicle] = dblrev;
                                // The serial number comes from the FTDI device list for the
                                // assigned index, not from the reply bytes.
                                serialNumber = GetFTDeviceSerialNumberFromList((uint)intFTDIDeviceIndex[intCubicle]);

                                // The display's serial is only updated in the connected branch
                                // further down. A mismatch here therefore means a different device
                                // now sits at this cage, or the cage has not yet been recorded,
                                // and both calibration array sets are reloaded for the new serial.
                                if (cpd.SerialNumber != serialNumber)
                                {
                                    // cubicle device changed
                                    // init calibration arrays
                                    intCalResult = CalibrationData.InitDecibelToWordArraysPPI(intCubicle, serialNumber);
                                    // Only the FC call's return value is kept in intCalResult, and
                                    // that value gates both the PPI and FC uploads below. When the
                                    // serial is unchanged, intCalResult stays 0.
                                    intCalResult = CalibrationData.InitDecibelToWordArraysFC(intCubicle, serialNumber);
                                }

                                Console.WriteLine("[CheckCubiclesConnectionHandler] Scale Offset: " + rxBuffer[9].ToString() + " Gain: " + rxBuffer[10].ToString());
                                WriteToConsole("[CheckCubiclesConnectionHandler] Cage " + intCubicle.ToString() + ":------------------------------------------> Last PPI Ampli - WN1: " +
                                               rxBuffer[5].ToString() + " WN2: " + rxBuffer[6].ToString() + " SND1: " + rxBuffer[7].ToString() + " SND2: " + rxBuffer[8].ToString());

                                // check if calibration files are loaded in board for this cubicle

                                // check if PPI calibration file matches cubicle board calibration
                                Int64 i64DateTimeUTC = BitConverter.ToInt64(rxBuffer, 11);
                                dtBoardCalFileDateTimePPI = CalibrationData.CalFileDateTimeUTC_PPI[intCubicle];
                                Console.WriteLine("[CheckCubiclesConnectionHandler] PPI File    datetime: " + dtBoardCalFileDateTimePPI.ToString());
                                try
                                {
                                    // FromBinary throws on values that do not form a valid
                                    // DateTime, for example from a board that never stored a
                                    // table. The catch maps those to the zero sentinel.
                                    dtCubicleBoardCalFileDateTimePPI = DateTime.FromBinary(i64DateTimeUTC);
                                }
                                catch
                                {
                                    dtCubicleBoardCalFileDateTimePPI = DateTime.FromBinary((Int64)0);
                                }
                                Console.WriteLine("[CheckCubiclesConnectionHandler] PPI Cubicle datetime: " + dtCubicleBoardCalFileDateTimePPI.ToString());

                                // check if cal files are loaded and fresh
                                doUploadPPI = false;
                                // There are three outcomes. If the dates match, no upload is
                                // forced. If they differ and there is no local file, the board's
                                // table is kept and only a log line is written. If they differ and
                                // a local file exists, an upload is requested. Missing tables can
                                // still trigger an upload later through the status bits.
                                if (dtBoardCalFileDateTimePPI.ToBinary() != dtCubicleBoardCalFileDateTimePPI.ToBinary())
                                {
                                    if (dtBoardCalFileDateTimePPI == DateTime.FromBinary(0))
                                    {
                                        //calibration file is missing
                                        //the board's calibration is loaded in Cage
                                        WriteToConsole("[CheckCubiclesConnectionHandler] Cage " + intCubicle.ToString() + ": PPI calibration file missing, but board's cal is loaded!");
                                    }
                                    else
                                    {
                                        // the calibration file doesn't match the board's calibration
                                        doUploadPPI = true;
                                        WriteToConsole("[CheckCubiclesConnectionHandler] Cage " + intCubicle.ToString() + ": PPI calibration file doesn't match cubicle's cal!");
                                    }
                                }

                                // check if FC calibration file matches cubicle board calibration
                                i64DateTimeUTC = BitConverter.ToInt64(rxBuffer, 19);
                                dtBoardCalFileDateTimeFC = CalibrationData.CalFileDateTimeUTC_FC[intCubicle];
                                Console.WriteLine("[CheckCubiclesConnectionHandler] FC File datetime: " + dtBoardCalFileDateTimeFC.ToString());
                                try
                                {
                                    dtCubicleBoardCalFileDateTimeFC = DateTime.FromBinary(i64DateTimeUTC);
                                }
                                catch
                                {
                                    dtCubicleBoardCalFileDateTimeFC = DateTime.FromBinary((Int64)0);
                                }
                                Console.WriteLine("[CheckCubiclesConnectionHandler] FC Cubicle datetime: " + dtCubicleBoardCalFileDateTimeFC.ToString());

                                // check if cal files are loaded and fresh
                                doUploadFC = false;
                                if (dtBoardCalFileDateTimeFC.ToBinary() != dtCubicleBoardCalFileDateTimeFC.ToBinary())
                                {
                                    if (dtBoardCalFileDateTimeFC == DateTime.FromBinary(0))
                                    {
                                        //calibration file is missing
                                        //the board's calibration is loaded in Cage
                                        WriteToConsole("[CheckCubiclesConnectionHandler] Cage " + intCubicle.ToString() + ": FC calibration file missing, but board's cal is loaded!");
                                    }
                                    else
                                    {
                                        // the calibration file doesn't match the board's calibration
                                        doUploadFC = true;
                                        WriteToConsole("[CheckCubiclesConnectionHandler] Cage " + intCubicle.ToString() + ": FC calibration file doesn't match cubicle's cal!");
                                    }
                                }

                                // get accelerometer offset and gain
                                _AccOffset = rxBuffer[9];
                                // Byte 9 is the accelerometer offset, taken as is. Byte 10 is the
                                // inverted gain, so 255 minus it restores the value the display
                                // and view model use.
                                _AccGain = (byte)(255 - rxBuffer[10]);
                                _AccSource = 0;

                                // Status bits in byte 1 are: 0x01 PPI sound table, 0x02 PPI
                                // white-noise table, 0x04 FC sound table, 0x08 FC white-noise
                                // table, 0x10 PC control, and 0x80 disconnected flag. For example,
                                // 0x1B sets PPI sound, PPI white noise, FC white noise and PC
                                // control, and leaves FC sound unloaded.
                                blnPpiSNDLoaded = (rxBuffer[1] & 0x01) != 0 ? true : false;
                                blnPpiWNLoaded = (rxBuffer[1] & 0x02) != 0 ? true : false;
                                blnFcSNDLoaded = (rxBuffer[1] & 0x04) != 0 ? true : false;
                                blnFcWNLoaded = (rxBuffer[1] & 0x08) != 0 ? true : false;
                                blnDisconnected = (rxBuffer[1] & 0x80) != 0 ? true : false;

                                // get PC control status
                                blnpConLoaded = (rxBuffer[1] & 0x10) != 0 ? true : false;
                                // Records per cage whether the board reports PC control, as read
                                // from bit 0x10.
                                PcmSoundGenerator[intCubicle] = blnpConLoaded;

                                WriteToConsole("[CheckCubiclesConnectionHandler] <" + intCubicle.ToString() + ">           RX: " + BitConverter.ToString(rxBuffer, 0, (int)revLevel) + "\n");

                                // Even a reply of the right length counts as connected only when
                                // byte 0 is 0x01. Otherwise the display and view-model block below
                                // is skipped for this poll.
                                blnCubicleconnected[intCubicle] = (rxBuffer[0] == 0x01);
                                cpd.IsConnected = (rxBuffer[0] == 0x01);

                                // if connected, get bank data
                                if (blnCubicleconnected[intCubicle] && (_boardIrDefaultPct[intCubicle] < 0))
                                    ReadBoardIrDefaultAsync(intCubicle);

                                // Set from bit 0x80 whether or not byte 0 reported the cage as
                                // connected.
                                cpd.IsPPI2Disconnected = blnDisconnected;
                            }
                            else
                            {
                                // Any reply of the wrong length is still read into the cage's
                                // buffer, which drains the queue before the next poll. The bytes
                                // are then logged and the cage is marked disconnected.
                                byte[] rxBuffer = (byte[])GetType().GetField("rxBuffer" + intCubicle.ToString(), BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
                                ftdi[intCubicle].Read(rxBuffer, revLevel, ref numBytes);
                                SerNum = "N.C.";
                                dblrev = 0;
                                serialNumber = "N.A.";
                                WriteToConsole("[CheckCubiclesConnectionHandler] <" + intCubicle.ToString() + "> ERROR READING CUBICLE, BYTES AVAILABLE: " + revLevel.ToString() + "\n");
                                WriteToConsole("[CheckCubiclesConnectionHandler] <" + intCubicle.ToString() + ">           RX: " + BitConverter.ToString(rxBuffer, 0, (int)revLevel) + "\n");
                                blnCubicleconnected[intCubicle] = false;
                                cpd.IsConnected = false;
                                Dispatcher.InvokeAsync(() => SetChartVisibility("CheckCubiclesConnectionHandler", myViewModel.IsCalibratingScale, intCubicle, myViewModel.UseGainOffsetControl, _blnShowNeutralZone));
                            }

                            // Display and view-model values are pushed only for a connected cage.
                            // A disconnected cage keeps its last shown version, serial and table
                            // data and only has IsConnected cleared.
                            if (blnCubicleconnected[intCubicle])
                            {
                                cpd.CubicleVersion = SerNum;
                                // Produces text such as "(B3)" from the bank number decoded from
                                // byte 27.
                                cpd.ActiveBank = "(B" + bankno.ToString() + ")";
                                cpd.SerialNumber = serialNumber;
                                cpd.IsCBOARD01 = blnBoard01;
                                cpd.AccSource = _AccSource;
                                cpd.AccOffset = _AccOffset;
                                cpd.AccGain = _AccGain;
                                myViewModel.AccGain[intCubicle] = _AccGain;
                                myViewModel.AccOffset[intCubicle] = _AccOffset;
                                cpd.PPI_IsSNDTableLoaded = blnPpiSNDLoaded;
                                cpd.PPI_IsWNTableLoaded = blnPpiWNLoaded;
                                // Each PPI label reports one side by itself: the first shows the
                                // local file date or that the file is absent, and the second shows
                                // the board's table date or that no table is loaded. The info text
                                // joins both on two lines.
                                cpd.PPI_WNTableDateTime = dtBoardCalFileDateTimePPI.ToBinary() == 0 ?
                                                                          "PPI Calibration file not present" :
                                                                          "Calibration file date: " + dtBoardCalFileDateTimePPI.ToString();
                                cpd.PPI_SNDTableDateTime = dtCubicleBoardCalFileDateTimePPI.ToBinary() == 0 ?
                                                                           "Cubicle PPI table not loaded" :
                                                                           "Cubicle table date: " + dtCubicleBoardCalFileDateTimePPI.ToString();
                                cpd.PPI_CalibrationFileInfo = cpd.PPI_WNTableDateTime + Environment.NewLine + cpd.PPI_SNDTableDateTime;

                                cpd.FC_IsSNDTableLoaded = blnFcSNDLoaded;
                                cpd.FC_IsWNTableLoaded = blnFcWNLoaded;
                                cpd.FC_WNTableDateTime = dtBoardCalFileDateTimeFC.ToBinary() == 0 ?
                                                                          "fc Calibration file not present" :
                                                                          "Calibration file date: " + dtBoardCalFileDateTimeFC.ToString();
                                cpd.FC_SNDTableDateTime = dtCubicleBoardCalFileDateTimeFC.ToBinary() == 0 ?
                                                                           "Cubicle FC table not loaded" :
                                                                           "Cubicle table date: " + dtCubicleBoardCalFileDateTimeFC.ToString();
                                cpd.FC_CalibrationFileInfo = cpd.FC_WNTableDateTime + Environment.NewLine + cpd.FC_SNDTableDateTime;

                                // Only the FC table fields and the serial are mirrored into the
                                // numbered per-cage view-model properties here. The PPI fields
                                // stay on the plot display.
                                switch (intCubicle)
                                {
                                    case 0:
                                        myViewModel.FC_IsSNDTableLoaded1 = cpd.FC_IsSNDTableLoaded;
                                        myViewModel.FC_IsWNTableLoaded1 = cpd.FC_IsWNTableLoaded;
                                        myViewModel.FC_WNTableDateTime1 = cpd.FC_WNTableDateTime;
                                        myViewModel.FC_SNDTableDateTime1 = cpd.FC_SNDTableDateTime;
                                        myViewModel.FC_CalibrationFileInfo1 = cpd.FC_CalibrationFileInfo;
                                        myViewModel.SerialNumberCage1 = serialNumber;
                                        break;
                                    case 1:
                                        myViewModel.FC_IsSNDTableLoaded2 = cpd.FC_IsSNDTableLoaded;
                                        myViewModel.FC_IsWNTableLoaded2 = cpd.FC_IsWNTableLoaded;
                                        myViewModel.FC_WNTableDateTime2 = cpd.FC_WNTableDateTime;
                                        myViewModel.FC_SNDTableDateTime2 = cpd.FC_SNDTableDateTime;
                                        myViewModel.FC_CalibrationFileInfo2 = cpd.FC_CalibrationFileInfo;
                                        myViewModel.SerialNumberCage2 = serialNumber;
                                        break;
                                    case 2:
                                        myViewModel.FC_IsSNDTableLoaded3 = cpd.FC_IsSNDTableLoaded;
                                        myViewModel.FC_IsWNTableLoaded3 = cpd.FC_IsWNTableLoaded;
                                        myViewModel.FC_WNTableDateTime3 = cpd.FC_WNTableDateTime;
                                        myViewModel.FC_SNDTableDateTime3 = cpd.FC_SNDTableDateTime;
                                        myViewModel.FC_CalibrationFileInfo3 = cpd.FC_CalibrationFileInfo;
                                        myViewModel.SerialNumberCage3 = serialNumber;
                                        break;
                                    case 3:
                                        myViewModel.FC_IsSNDTableLoaded4 = cpd.FC_IsSNDTableLoaded;
                                        myViewModel.FC_IsWNTableLoaded4 = cpd.FC_IsWNTableLoaded;
                                        myViewModel.FC_WNTableDateTime4 = cpd.FC_WNTableDateTime;
                                        myViewModel.FC_SNDTableDateTime4 = cpd.FC_SNDTableDateTime;
                                        myViewModel.FC_CalibrationFileInfo4 = cpd.FC_CalibrationFileInfo;
                                        myViewModel.SerialNumberCage4 = serialNumber;
                                        break;
                                }

                                // This is a single shared flag, so it reflects whichever cage was
                                // polled most recently rather than all four.
                                myViewModel.UseAmpliValuesIn_dB = blnPpiSNDLoaded && blnPpiWNLoaded;

                                // An upload requires a local file date, calibration arrays that
                                // initialised with result 0, and either a missing PPI table on the
                                // board or a date mismatch found above. Both tables are then sent
                                // one after the other.
                                if (dtBoardCalFileDateTimePPI != DateTime.FromBinary(0) && intCalResult == 0)
                                {
                                    // calibration array data is available
                                    // check if board is calibrated	
                                    if ((!blnPpiSNDLoaded || !blnPpiWNLoaded) || doUploadPPI)
                                    {
                                        WriteToConsole("[CheckCubiclesConnectionHandler] ");

                                        // Buffer size is 2 × 61 + 12 + 1 = 135 bytes. The layout
                                        // is: byte 0 board, byte 1 command, byte 2 table select,
                                        // byte 3 upload number, bytes 4–11 file date, and bytes
                                        // 12–133 pot pairs for 60 to 120 dB. The last byte is left
                                        // at zero.
                                        byte[] sendBuffer = new byte[(2 * (120 - 60 + 1)) + 12 + 1];  // header + 61 dB steps * 2 pots + 1

                                        Dispatcher.InvokeAsync(() => txbMessageBar.Text = "Sending PPI Sound table to cage " + (intCubicle + 1).ToString());

                                        // write pot value to pot
                                        sendBuffer[0] = (byte)(intCubicle + 1);
                                        sendBuffer[1] = 0x0E;  // OP_WRITE_PPI_DB_TABLE_CMD
                                        sendBuffer[2] = 0x00;  // table select 0: SND, 1: WN
                                        sendBuffer[3] = 0;     // upload number
                                        int offset = 4;

                                        // load file datetimeUTC
                                        byte[] buf = BitConverter.GetBytes(CalibrationData.CalFileDateTimeUTC_PPI[intCubicle].ToBinary());
                                        // Writes the 8-byte binary form of the local file date.
                                        // The board later reports this date back in bytes 11–18,
                                        // which is what the next poll compares against.
                                        for (int i = 0; i < 8; i++)
                                        {
                                            sendBuffer[offset + i] = buf[i];
                                        }

                                        // load dB to pot values
                                        offset = 12; // offset for calibration data
                                        // Each dB step from 60 to 120 writes two bytes, pot 0 then
                                        // pot 1, taken from array index dB - 1. For example, 60 dB
                                        // goes to bytes 12 and 13 from index 59, and 120 dB goes
                                        // to bytes 132 and 133 from index 119. Values are
                                        // truncated to a byte by the cast.
                                        for (int i = 60; i <= 120; i++)
                                        {
                                            sendBuffer[offset + ((i - 60) * 2)] = (byte)CalibrationData.SNDdBPot0_PPI[intCubicle, i - 1];
                                            sendBuffer[1 + offset + ((i - 60) * 2)] = (byte)CalibrationData.SNDdBPot1_PPI[intCubicle, i - 1];
                                        }

                                        SendMessage(sendBuffer, "ampliBuf - Send PPI SND Table for cage " + (intCubicle + 1).ToString(), 2 * (120 - 60 + 1) + 12 + 1, false);

                                        // The 3-second pause happens inside the lock with the
                                        // timer stopped. No other cage is polled during it, and
                                        // the whole handler takes at least 6 seconds when PPI
                                        // tables are sent.
                                        Thread.Sleep(3000);

                                        // send cage white noise table
                                        Dispatcher.InvokeAsync(() => txbMessageBar.Text = "Sending PPI White Noise table to cage " + (intCubicle + 1).ToString());

                                        // write pot value to pot
                                        sendBuffer[0] = (byte)(intCubicle + 1);
                                        sendBuffer[1] = 0x0E;  // OP_WRITE_PPI_DB_TABLE_CMD
                                        sendBuffer[2] = 0x00;  // table select 0: SND, 1: WN
                                        sendBuffer[3] = 1;     // upload number
                                        offset = 4;

                                        // load datetimeUTC
                                        for (int i = 0; i < 8; i++)
                                        {
                                            sendBuffer[offset + i] = buf[i];
                                        }

                                        // load dB to pot values
                                        offset = 12; // offset for calibration data
                                        for (int i = 60; i <= 120; i++)
                                        {
                                            sendBuffer[offset + ((i - 60) * 2)] = (byte)CalibrationData.WNdBPot0_PPI[intCubicle, i - 1];
                                            sendBuffer[1 + offset + ((i - 60) * 2)] = (byte)CalibrationData.WNdBPot1_PPI[intCubicle, i - 1];
                                        }

                                        SendMessage(sendBuffer, "ampliBuf - Send PPI WN Table for cage " + (intCubicle + 1).ToString(), 2 * (120 - 60 + 1) + 12 + 1, false);

                                        Thread.Sleep(3000);
                                    }
                                }

                                // The FC upload uses the same gate as PPI, using the FC file date,
                                // the FC table bits and doUploadFC. It may run right after a PPI
                                // upload in the same tick.
                                if (dtBoardCalFileDateTimeFC != DateTime.FromBinary(0) && intCalResult == 0)
                                {
                                    // calibration array data is available
                                    // check if board is calibrated	
                                    if ((!blnFcSNDLoaded || !blnFcWNLoaded) || doUploadFC)
                                    {
                                        WriteToConsole("[CheckCubiclesConnectionHandler] ");

                                        // Buffer size is 2 × 101 + 12 + 1 = 215 bytes. After the
                                        // same 12-byte header, the table covers percent values
                                        // 0–100 as pot pairs in bytes 12–213.
                                        byte[] sendBuffer = new byte[(2 * (100 - 0 + 1)) + 12 + 1];

                                        Dispatcher.InvokeAsync(() => txbMessageBar.Text = "Sending FC Sound table to cage " + (intCubicle + 1).ToString());

                                        // write pot value to pot
                                        sendBuffer[0] = (byte)(intCubicle + 1);
                                        sendBuffer[1] = 0x13;  // OP_WRITE_FC_PC_TABLE_CMD
                                        sendBuffer[2] = 0x00;  // table select 0: SND, 1: WN
                                        sendBuffer[3] = 0;     // upload number
                                        int offset = 4;

                                        // load file datetimeUTC
                                        byte[] buf = BitConverter.GetBytes(CalibrationData.CalFileDateTimeUTC_FC[intCubicle].ToBinary());
                                        for (int i = 0; i < 8; i++)
                                        {
                                            sendBuffer[offset + i] = buf[i];
                                        }

                                        // load percent to pot values
                                        offset = 12; // offset for calibration data
                                        // Percent steps index the arrays directly, with no offset.
                                        // For example, 0% fills bytes 12 and 13 from index 0, and
                                        // 100% fills bytes 212 and 213 from index 100.
                                        for (int i = 0; i <= 100; i++)
                                        {
                                            sendBuffer[offset + (i * 2)] = (byte)CalibrationData.SNDPercPot0_FC[intCubicle, i];
                                            sendBuffer[1 + offset + (i * 2)] = (byte)CalibrationData.SNDPercPot1_FC[intCubicle, i];
                                        }

                                        SendMessage(sendBuffer, "ampliBuf - Send FC SND Table for cage " + (intCubicle + 1).ToString(), 2 * (100 - 0 + 1) + 12 + 1, false);

                                        // Each FC table send is followed by a 5-second pause
                                        // inside the lock. A full FC upload therefore holds
                                        // polling for at least 10 seconds.
                                        Thread.Sleep(5000);

                                        // send cage white noise table
                                        Dispatcher.InvokeAsync(() => txbMessageBar.Text = "Sending FC White Noise table to cage " + (intCubicle + 1).ToString());

                                        // write pot value to pot
                                        sendBuffer[0] = (byte)(intCubicle + 1);
                                        sendBuffer[1] = 0x13;  // OP_WRITE_FC_PC_TABLE_CMD
                                        sendBuffer[2] = 0x00;  // table select 0: SND, 1: WN
                                        sendBuffer[3] = 1;     // upload number
                                        offset = 4;

                                        // load datetimeUTC
                                        for (int i = 0; i < 8; i++)
                                        {
                                            sendBuffer[offset + i] = buf[i];
                                        }

                                        // load percent to pot values
                                        offset = 12; // offset for calibration data
                                        for (int i = 0; i <= 100; i++)
                                        {
                                            sendBuffer[offset + (i * 2)] = (byte)CalibrationData.WNPercPot0_FC[intCubicle, i];
                                            sendBuffer[1 + offset + (i * 2)] = (byte)CalibrationData.WNPercPot1_FC[intCubicle, i];
                                        }

                                        SendMessage(sendBuffer, "ampliBuf - Send FC WN Table for cage " + (intCubicle + 1).ToString(), 2 * (100 - 0 + 1) + 12 + 1, false);

                                        Thread.Sleep(5000);
                                    }
                                }

                                // Both calls are queued without waiting. The message bar is
                                // cleared after any upload text, and charts are refreshed for this
                                // cage.
                                Dispatcher.InvokeAsync(() => txbMessageBar.Text = "");
                                Dispatcher.InvokeAsync(() => SetChartVisibility("CheckCubiclesConnectionHandler", myViewModel.IsCalibratingScale, intCubicle, myViewModel.UseGainOffsetControl, _blnShowNeutralZone));
                            }

                            // The LED update uses the synchronous Dispatcher.Invoke, so the
                            // polling thread waits for the UI thread here. The button is found by
                            // name, ledCubicle1 to ledCubicle4, on the control page; the two
                            // blocks below use the same pattern with the suffixes "Cal" and
                            // "CalFC".
                            if (myViewModel.CurrentSection == "CONTROL")
                                Dispatcher.Invoke(() =>
                                {
                                    SolidColorBrush b;
                                    string t = "";
                                    Button led = (Button)FindName("ledCubicle" + (intCubicle + 1).ToString());
                                    if (blnCubicleconnected[intCubicle])
                                    {
                                        b = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#54c0ff"));
                                        t = "Cubicle " + (intCubicle + 1).ToString() + " - Click to identify";
                                    }
                                    else
                                    {
                                        b = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A7A9AB"));
                                        t = "Cubicle " + (intCubicle + 1).ToString() + " - Not detected";
                                    }
                                    // The colour and tooltip depend only on the connected flag
                                    // from this poll.
                                    led.Background = b;
                                    led.ToolTip = t;
                                });

                            // Same LED update for the PPI calibration page's buttons, named
                            // ledCubicleNCal.
                            if (myViewModel.CurrentSection == "PPI-CAL")
                                Dispatcher.Invoke(() =>
                                {
                                    SolidColorBrush b;
                                    string t = "";
                                    Button led = (Button)FindName("ledCubicle" + (intCubicle + 1).ToString() + "Cal");
                                    if (blnCubicleconnected[intCubicle])
                                    {
                                        b = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#54c0ff"));
                                        t = "Cubicle " + (intCubicle + 1).ToString() + " - Click to identify";
                                    }
                                    else
                                    {
                                        b = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A7A9AB"));
                                        t = "Cubicle " + (intCubicle + 1).ToString() + " - Not detected";
                                    }
                                    led.Background = b;
                                    led.ToolTip = t;
                                });

                            // Same LED update for the FC calibration page's buttons, named
                            // ledCubicleNCalFC.
                            if (myViewModel.CurrentSection == "FC-CAL")
                                Dispatcher.Invoke(() =>
                                {
                                    SolidColorBrush b;
                                    string t = "";
                                    Button led = (Button)FindName("ledCubicle" + (intCubicle + 1).ToString() + "CalFC");
                                    if (blnCubicleconnected[intCubicle])
                                    {
                                        b = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#54c0ff"));
                                        t = "Cubicle " + (intCubicle + 1).ToString() + " - Click to identify";
                                    }
                                    else
                                    {
                                        b = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A7A9AB"));
                                        t = "Cubicle " + (intCubicle + 1).ToString() + " - Not detected";
                                    }
                                    led.Background = b;
                                    led.ToolTip = t;
                                });

                            // send broadcast test request
                            if (BroadCastFC_pkt[0] != 0)
                            {
                                // A pending broadcast is marked by a non-zero first byte and
                                // cleared after sending, so each request goes out once. The FC
                                // broadcast takes precedence; a pending test broadcast waits for a
                                // later tick. Both are sent only on ticks that poll a cage with an
                                // assigned device.
                                Console.WriteLine("[CheckCubiclesConnectionHandler] Sending broadcast FC request...");
                                SendMessage(BroadCastFC_pkt, "CheckCubiclesConnectionHandler.BroadCastFC_pkt", 15, false);
                                BroadCastFC_pkt[0] = 0;
                                myViewModel.BlnBroadCastTestSentFC = true;
                            }
                            else if (BroadCastTest_pkt[0] != 0)
                            {
                                Console.WriteLine("[CheckCubiclesConnectionHandler] Sending broadcast request...");
                                SendMessage(BroadCastTest_pkt, "CheckCubiclesConnectionHandler.BroadCastTest_pkt", 35, false);
                                BroadCastTest_pkt[0] = 0;
                                myViewModel.BlnBroadCastTestSent = true;
                                // While a calibration or verification window, or a calibration
                                // tab's manual sound, plays the test sound, the idle lights'
                                // packet (white noise off) would silence it.
                                if (!myViewModel.IsInControlPage && !myViewModel.IsRunningCalibration && !myViewModel.IsVerify && !myViewModel.EnableCalibrationBroadcast)
                                {
                                    // Flag idle lights on all cages; sent by SendPendingIdleLights below.
                                    for (int i = 0; i < 4; i++) _idleLightsPending[i] = true;
                                }
                            }
                            // Runs on every tick that reaches this point, whether or not a
                            // broadcast was sent. That includes ticks where the current cage is
                            // disconnected.
                            SendPendingIdleLights();
                        }
                        catch (Exception ex)
                        {
                            // Any exception in the device exchange turns communications off and
                            // posts a message. This cage's connection flags are left as they were
                            // before the failure.
                            Dispatcher.InvokeAsync(() => txbMessageBar.Text = "The communication with the Cubicles has been stopped. Please ensure the USB cable is connected.");
                            WriteToConsole("[CheckCubiclesConnectionHandler] error: " + ex.Message);
                            blnCommsEnabled = false;
                        }
                    }
                    else
                    {
                        // With no assigned device, the cage is marked disconnected and its charts
                        // are refreshed, without any USB traffic.
                        blnCubicleconnected[intCubicle] = false;
                        cpd.IsConnected = false;
                        Dispatcher.InvokeAsync(() => SetChartVisibility("CheckCubiclesConnectionHandler", myViewModel.IsCalibratingScale, intCubicle, myViewModel.UseGainOffsetControl, _blnShowNeutralZone));
                    }

                    // next cubicle
                    if (++intPolledCubicle >= 4)
                    {
                        // After cage index 3 the cycle wraps to 0 and blnPolledAll is set. The
                        // device count is then compared with the stored count once per full cycle,
                        // and a difference schedules reinitialisation.
                        intPolledCubicle = 0;
                        blnPolledAll = true;
                        // check for device changes
                        if (uintFTDIdevCount != GetFTDeviceCount())
                        {
                            blnShowCal = true;
                        }
                    }
                }
                // Cleared here for the normal path. The finally block also clears it, which covers
                // the early returns and exceptions thrown outside the inner catch.
                blnPerformingPolling = false;
            }
            finally
            {
                // The lock is released and the timer re-armed only by the tick that took the lock.
                // A tick that lost the TryEnter race leaves both to the tick that holds the lock.
                if (lockTaken)
                {
                    Monitor.Exit(_locker);
                    tmrCheckCubiclesConnection.Change(lngTimerInterval_ms, lngTimerInterval_ms);
                    blnPerformingPolling = false;
                }

                // reinitialize cubicles after a device change, outside the lock
                if (blnShowCal)
                {
                    // COM_Initialization runs on this timer thread after the lock has been
                    // released. When another initialisation is already running, this call waits up
                    // to 15 seconds for it, as the wrapper below does for background callers.
                    COM_Initialization();
                    if (myViewModel.CurrentSection == "SETTINGS")
                        UpdateSettingsPage();
                }
            }
        }

        #region COM_Initialization

        /// <summary>
        /// Reentrant-safe wrapper around COM_InitializationCore. No-ops if another call
        /// is already in flight (CompareExchange guard); brackets the body with busy-overlay
        /// flag updates so the spinner and the UI-input block happen together.
        /// </summary>
        public bool COM_Initialization(int baudRate = 256000)
        {
            // CompareExchange sets _comInitRunning from 0 to 1 atomically and returns the previous
            // value, so exactly one caller proceeds. Any other caller logs and returns the current
            // blnFTDIInitialized.
            if (Interlocked.CompareExchange(ref _comInitRunning, 1, 0) != 0)
            {
                WriteToConsole("[COM_Initialization] already running: not started again");
                // Only callers off the UI thread wait, checking every 50 ms for up to 15 ×
                // 10,000,000 ticks (15 seconds) until the running call clears the flag. A
                // UI-thread caller returns at once and is never held in this loop.
                if (!Dispatcher.CheckAccess())
                {
                    long spinDeadline = DateTime.Now.Ticks + (15L * TimeSpan.TicksPerSecond);
                    while (Volatile.Read(ref _comInitRunning) != 0 &&
                           DateTime.Now.Ticks < spinDeadline)
                        Thread.Sleep(50);
                }
                return blnFTDIInitialized;
            }

            try
            {
                // The overlay is shown before the core work and hidden in the finally block even
                // if the core throws. The running flag is cleared last, after the overlay is
                // hidden, so waiting callers resume only after the overlay change has been
                // dispatched.
                ShowBusyOverlay(true);
                return COM_InitializationCore(baudRate);
            }
            finally
            {
                ShowBusyOverlay(false);
                Volatile.Write(ref _comInitRunning, 0);
            }
        }

        /// <summary>
        /// Toggles the full-window busy overlay (BusyOverlay grid in MainWindow.xaml) and
        /// the UI-input block that drags along with it. Dispatched so the caller thread
        /// (background, debug-dispatcher, etc.) doesn't have to marshal.
        /// </summary>
        private void ShowBusyOverlay(bool show)
        {
            // Visibility and TabMain.IsEnabled are switched together, so input to the tabs is
            // blocked exactly while the overlay is visible.
            Action apply = () =>
            {
                BusyOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                TabMain.IsEnabled = !show;
            };
            try
            {
                // On the UI thread the change is applied directly. When showing, a synchronous
                // empty Invoke at Render priority pumps the dispatcher queue so the overlay can be
                // drawn before the caller continues long work on this same thread.
                if (Dispatcher.CheckAccess())
                {
                    apply();
                    if (show) Dispatcher.Invoke(
                        System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
                }
                else
                {
                    // From any other thread, Invoke blocks until the UI thread has applied the
                    // change.
                    Dispatcher.Invoke(apply);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the wrapper's try/finally still resets the running
                // flag.
                WriteToConsole("[ShowBusyOverlay] " + ex.Message);
            }
        }
        #endregion COM_Initialization
    }
}
