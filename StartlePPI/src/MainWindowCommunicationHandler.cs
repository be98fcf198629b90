/*
 * Polls the cubicles over FTDI USB devices one at a time, one cubicle per call, so four calls
 * cover slots 0 to 3. Each call sends a check/set packet carrying that cubicle's gain and offset,
 * waits, and reads back a 29-byte status reply. From the reply it gets the version, active bank,
 * table-loaded flags and the calibration timestamps stored on the board. When a calibration file
 * exists and the board's tables are missing or carry a different timestamp, it resends the PPI and
 * FC tables. It then copies the results into the CPD1..CPD4 display objects, the view model and
 * the LED buttons, and sends any queued broadcast packets. The _locker monitor and
 * blnPerformingPolling keep calls from overlapping, and the timer is stopped while a call runs and
 * restarted in the finally block.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using FTD2XX_NET;
using MahApps.Metro.Controls;
using OxyPlot;
using OxyPlot.Wpf;
using Fluent;
using StartlePPI.Classes;
using System.IO;
using OxyPlot.Annotations;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Input;
using Keyboard = System.Windows.Input.Keyboard;
using XamlReader = System.Windows.Markup.XamlReader;

namespace StartlePPI {
    public partial class MainWindow : MetroWindow {

        /// <summary>
        /// Takes a state object that it never reads. All of its results come out as side effects on
        /// shared fields, the CPD display objects, myViewModel and the UI. When it returns,
        /// intPolledCubicle points at the next slot to poll.
        /// </summary>
        private void CheckCubiclesConnectionHandler(Object stateinfo)
        {
            // Monitor.TryEnter sets this. The finally block only releases the lock and restarts
            // the timer when it is true, so a call that lost the race leaves the running call's
            // stopped timer alone.
            bool blnWasLokked = false; //Used to implement try/finnaly wrapper
            string strVerCubicle = "", strSNMB = "";
            double dblVerCubicle = 0;
            // bytAccSource stays 0 on every path in this method, so ShowChart.AccSource is always
            // written as 0.
            byte bytActiveBank_PPI = 0, bytAccSource = 0, bytAccOffset = 0, bytAccGain = 0;
            bool blnIsCBOrd1 = false;
            bool blnIsSNDTableLoaded_PPI = false, blnIsSNDTableLoaded_FC = false, blnIsWNTableLoaded_PPI = false, blnIsWNTableLoaded_FC = false, blnIsPPI2Disconnected = false;
            // Stays 0 unless the serial number changed and the calibration arrays were reloaded.
            // Only the FC init's return value is kept, because it overwrites the PPI one. A
            // nonzero value blocks both table sends further down.
            int intResult = 0;
            bool blnMustSendCalPPI = false, blnMustSendCalFC = false;
            // DateTime.FromBinary(0) serves as the "no date" marker. Its ToBinary() is 0, and the
            // later "not present"/"not loaded" texts and the skip of table sends test for exactly
            // that.
            DateTime datFileDateTimeUTCPPI = DateTime.FromBinary(0);
            DateTime datBoardDateTimeUTCPPI = DateTime.FromBinary(0);
            DateTime datFileDateTimeUTCFC = DateTime.FromBinary(0);
            DateTime datBoardDateTimeUTCFC = DateTime.FromBinary(0);
            // Set only after a full round of four cubicles when the FTDI device count has changed.
            // It is acted on in the finally block, after the lock has been released.
            bool restartComms = false;

            try
            {
                // With no timeout, TryEnter returns at once. A call that starts while another
                // holds _locker returns without touching any state.
                System.Threading.Monitor.TryEnter(_locker, ref blnWasLokked);
                if (!blnWasLokked) { return; }

                // Stops the timer while this call works. Work includes a 200 ms reply wait and,
                // when tables are resent, up to about 16 s of sleeps, so no callbacks pile up
                // during that time.
                tmrCheckCubiclesConnection.Change(Timeout.Infinite, Timeout.Infinite);
                // A second guard beside the lock. The finally block clears it again even if a step
                // in between threw.
                if (!blnPerformingPolling)
                {
                    blnPerformingPolling = true;
                    // When polling is switched off, nothing is sent and intPolledCubicle does not
                    // move, but the timer is still restarted.
                    if (blnCheckCubiclesActive)
                    {
                        // The thread is named only when it has no name yet, so a reused thread is
                        // never renamed.
                        if (Thread.CurrentThread.Name == null) { Thread.CurrentThread.Name = "CheckCubiclesConnectionHandler"; }

                        //Polling
                        uint ftRxBytesAvailable = 0;
                        UInt32 numBytesRead = 0;

                        FTDI.FT_STATUS ftStatus;
                        // Takes a snapshot of the slot for this call. Every array index, CPD
                        // switch and UI lambda below uses this copy, not the shared field that is
                        // advanced at the end.
                        int intCubicle = intPolledCubicle;
                        // -1 marks a slot with no FTDI device. That slot goes to the else branch,
                        // which only marks it disconnected and does no I/O.
                        if (intFTDIDeviceIndex[intCubicle] != -1)
                        {
                            try
                            {
                                //Set commands
                                CheckSet_pkt[0] = (byte)(intCubicle + 1);
                                // Byte 0 addresses the cubicle as 1 to 4, which is intCubicle + 1.
                                // The same addressing is used in the table packets below.
                                CheckSet_pkt[1] = 0x0A;
                                CheckSet_pkt[2] = 0x00;
                                // Byte 3 carries the gain inverted and byte 4 the offset. For
                                // example, a stored AccGain of 200 goes out as 55, and a reply
                                // byte of 55 is turned back into 200 when the reply is parsed.
                                switch (intCubicle)
                                {
                                    case 0:
                                        CheckSet_pkt[3] = (byte)(255 - CPD1.AccGain);
                                        CheckSet_pkt[4] = CPD1.AccOffset;
                                        break;
                                    case 1:
                                        CheckSet_pkt[3] = (byte)(255 - CPD2.AccGain);
                                        CheckSet_pkt[4] = CPD2.AccOffset;
                                        break;
                                    case 2:
                                        CheckSet_pkt[3] = (byte)(255 - CPD3.AccGain);
                                        CheckSet_pkt[4] = CPD3.AccOffset;
                                        break;
                                    case 3:
                                        CheckSet_pkt[3] = (byte)(255 - CPD4.AccGain);
                                        CheckSet_pkt[4] = CPD4.AccOffset;
                                        break;
                                }

                                // Resets the receive pointer and purges both FTDI buffers. Without
                                // this, stale bytes from an earlier exchange would count toward
                                // the exact 29-byte length test.
                                rxBufPtr[intCubicle] = 0;
                                ftdi[intCubicle].Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                                ftdi[intCubicle].Purge(FTDI.FT_PURGE.FT_PURGE_TX);
                                SendMessage(CheckSet_pkt, "CheckCubiclesConnectionHandler.CheckSet_pkt", 6, true);
                                // The reply length is checked only once, after 200 ms. A cubicle
                                // that answers more slowly is treated as an error for this round.
                                Thread.Sleep(200);
                                ftStatus = ftdi[intCubicle].GetRxBytesAvailable(ref ftRxBytesAvailable);
                                // A failed status read marks the slot disconnected. Because
                                // blnCubicleconnected is then false, the display and table-sending
                                // block below is skipped.
                                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                                {
                                    blnCubicleconnected[intCubicle] = false;
                                    switch (intCubicle)
                                    {
                                        case 0: CPD1.IsConnected = false; break;
                                        case 1: CPD2.IsConnected = false; break;
                                        case 2: CPD3.IsConnected = false; break;
                                        case 3: CPD4.IsConnected = false; break;
                                    }
                                    strVerCubicle = "N.C.";
                                    strSNMB = "N.A.";
                                    WriteToConsole("[CheckCubiclesConnectionHandler] <" + intCubicle + "> ERROR READING CUBICLE, STATUS IS NOT OK\n");
                                    // This runs off the UI thread, so the chart update is queued
                                    // to the dispatcher. The lambda reads the view model values
                                    // when the UI thread runs it, not at this point.
                                    Dispatcher.InvokeAsync(() => SetChartVisibility("CheckCubiclesConnectionHandler", myViewModel.IsCalibratingScale,  intCubicle, myViewModel.UseGainOffsetControl));
                                }
                                else if (ftRxBytesAvailable == 29)
                                {
                                    // Exactly 29 bytes is the only length accepted as a status
                                    // reply. Reply layout: [0] connected flag, [1] table flag
                                    // bits, [3]/[4] version, [5..8] logged amplitudes, [9]/[10]
                                    // gain and offset bytes, [11..18] PPI timestamp, [19..26] FC
                                    // timestamp, [27] active bank.
                                    blnIsCBOrd1 = true;

                                    // Picks the private field rxBuffer0..rxBuffer3 by name through
                                    // reflection. If that field does not exist, GetValue is called
                                    // on null and the exception lands in the outer catch.
                                    byte[] rxBuffer = (byte[])this.GetType().GetField($"rxBuffer{intCubicle}", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(this);
                                    ftdi[intCubicle].Read(rxBuffer, ftRxBytesAvailable, ref numBytesRead);
                                    bytActiveBank_PPI = rxBuffer[0x1B];
                                    // The major part comes from byte 4 and the minor part from
                                    // byte 3, padded to two digits. For example, bytes 4 = 2 and 3
                                    // = 5 give "2.05", which is parsed into dblVerCubicle.
                                    strVerCubicle = rxBuffer[0x04] + "." + rxBuffer[0x03].ToString("D2");
                                    double.TryParse(strVerCubicle, out dblVerCubicle);
                                    // The serial number comes from the FTDI device list at this
                                    // slot's device index, not from the reply bytes.
                                    strSNMB = GetFTDeviceSerialNumberFromList((uint)intFTDIDeviceIndex[intCubicle]);
                                    // When the serial number read now differs from the one shown
                                    // for the slot, that slot's PPI and FC calibration arrays are
                                    // reloaded for the new serial number. This covers the first
                                    // poll and a swapped board.
                                    switch (intCubicle)
                                    {
                                        case 0:
                                            if (CPD1.SerialNumber != strSNMB)
                                            {
                                                intResult = CalibrationData.InitDecibelToWordArraysPPI(0, strSNMB);  // Now the changes in the calibration file will be reflected on the charts.
                                                intResult = CalibrationData.InitDecibelToWordArraysFC(0, strSNMB);
                                            }
                                            break;
                                        case 1:
                                            if (CPD2.SerialNumber != strSNMB)
                                            {
                                                intResult = CalibrationData.InitDecibelToWordArraysPPI(1, strSNMB);  // Now the changes in the calibration file will be reflected on the charts.
                                                intResult = CalibrationData.InitDecibelToWordArraysFC(1, strSNMB);

                                            }
                                            break;
                                        case 2:
                                            if (CPD3.SerialNumber != strSNMB)
                                            {
                                                intResult = CalibrationData.InitDecibelToWordArraysPPI(2, strSNMB);  // Now the changes in the calibration file will be reflected on the charts.
                                                intResult = CalibrationData.InitDecibelToWordArraysFC(2, strSNMB);

                                            }
                                            break;
                                        case 3:
                                            if (CPD4.SerialNumber != strSNMB)
                                            {
                                                intResult = CalibrationData.InitDecibelToWordArraysPPI(3, strSNMB);  // Now the changes in the calibration file will be reflected on the charts.
                                                intResult = CalibrationData.InitDecibelToWordArraysFC(3, strSNMB);

                                            }
                                            break;
                                    }
                                    Console.WriteLine("[CheckCubiclesConnectionHandler] Scale gain: " + rxBuffer[9] + " offset: " + rxBuffer[10]);
                                    WriteToConsole("[CheckCubiclesConnectionHandler] Cage " + intCubicle + ":------------------------------------------> Last PPI Ampli - WN1: " + rxBuffer[5] + " WN2: " + rxBuffer[6] + " SND1: " + rxBuffer[7] + " SND2: " + rxBuffer[8]);
                                    long lngBDateTime;
                                    // The PPI timestamp is read from bytes 11 to 18 with
                                    // BitConverter. That is the same layout BitConverter.GetBytes
                                    // produces when tables are sent below, so a board holding a
                                    // sent table returns the file's exact binary value.
                                    lngBDateTime = BitConverter.ToInt64(rxBuffer, 11);
                                    datFileDateTimeUTCPPI = CalibrationData.CalFileDateTimeUTC_PPI[intCubicle];
                                    Console.WriteLine("[CheckCubiclesConnectionHandler] PPI File    datetime: " + datFileDateTimeUTCPPI.ToString());
                                    // DateTime.FromBinary throws on values it cannot represent.
                                    // Garbage bytes therefore fall back to the zero "not loaded"
                                    // marker instead of aborting the poll.
                                    try
                                    {
                                        datBoardDateTimeUTCPPI = DateTime.FromBinary(lngBDateTime);
                                    }
                                    catch
                                    {
                                        datBoardDateTimeUTCPPI = DateTime.FromBinary(0);
                                    }
                                    blnMustSendCalPPI = false;
                                    Console.WriteLine("[CheckCubiclesConnectionHandler] PPI Cubicle datetime: " + datBoardDateTimeUTCPPI.ToString());
                                    // The binary forms are compared, and they include the
                                    // DateTimeKind bits. When they differ and a file date exists,
                                    // a resend is requested. When no file exists, the board's
                                    // table is kept and only logged.
                                    if (datFileDateTimeUTCPPI.ToBinary() != datBoardDateTimeUTCPPI.ToBinary())
                                    {
                                        if (datFileDateTimeUTCPPI == DateTime.FromBinary(0))
                                        {
                                            WriteToConsole("[CheckCubiclesConnectionHandler] Cage " + intCubicle + ": PPI calibration file missing, but board's cal is loaded!");
                                        }
                                        else
                                        {
                                            blnMustSendCalPPI = true;
                                            WriteToConsole("[CheckCubiclesConnectionHandler] Cage " + intCubicle + ": PPI calibration file doesn't match cubicle's cal!");
                                        }
                                    }

                                    // The FC timestamp sits in bytes 19 to 26 and goes through the
                                    // same parse, fallback and compare steps as the PPI one.
                                    lngBDateTime = BitConverter.ToInt64(rxBuffer, 19);
                                    datFileDateTimeUTCFC = CalibrationData.CalFileDateTimeUTC_FC[intCubicle];
                                    Console.WriteLine("[CheckCubiclesConnectionHandler] FC File datetime: " + datFileDateTimeUTCFC.ToString());
                                    try
                                    {
                                        datBoardDateTimeUTCFC = DateTime.FromBinary(lngBDateTime);
                                    }
                                    catch
                                    {
                                        datBoardDateTimeUTCFC = DateTime.FromBinary(0);
                                    }
                                    blnMustSendCalFC = false;
                                    Console.WriteLine("[CheckCubiclesConnectionHandler] FC Cubicle datetime: " + datBoardDateTimeUTCFC.ToString());
                                    if (datFileDateTimeUTCFC.ToBinary() != datBoardDateTimeUTCFC.ToBinary())
                                    {
                                        if (datFileDateTimeUTCFC == DateTime.FromBinary(0))
                                        {
                                            WriteToConsole("[CheckCubiclesConnectionHandler] Cage " + intCubicle + ": FC calibration file missing, but board's cal is loaded!");
                                        }
                                        else
                                        {
                                            blnMustSendCalFC = true;
                                            WriteToConsole("[CheckCubiclesConnectionHandler] Cage " + intCubicle + ": FC calibration file doesn't match cubicle's cal!");
                                        }
                                    }
                                    
                                    // The gain is un-inverted here, mirroring the 255 - gain done
                                    // when the check packet was built.
                                    bytAccOffset = rxBuffer[9];
                                    bytAccGain = (byte)(255 - rxBuffer[10]);
                                    // Bit masks in byte 1: 0x01 PPI SND, 0x02 PPI WN, 0x04 FC SND,
                                    // 0x08 FC WN, 0x80 PPI2 disconnected. For example, 0x83 means
                                    // both PPI tables are loaded, no FC table is loaded and PPI2
                                    // is disconnected.
                                    blnIsWNTableLoaded_PPI = (rxBuffer[1] & 0x02) != 0;
                                    blnIsSNDTableLoaded_PPI = (rxBuffer[1] & 0x01) != 0;
                                    blnIsSNDTableLoaded_FC = (rxBuffer[1] & 0x04) != 0;
                                    blnIsWNTableLoaded_FC = (rxBuffer[1] & 0x08) != 0;
                                    blnIsPPI2Disconnected = (rxBuffer[1] & 0x80) != 0;
                                    WriteToConsole("[CheckCubiclesConnectionHandler] <" + intCubicle + ">           RX: " + BitConverter.ToString(rxBuffer, 0, (int)ftRxBytesAvailable) + "\n");
                                    // A 29-byte reply still counts as connected only when byte 0
                                    // is 1. Any other value leaves the slot disconnected and skips
                                    // the updates below.
                                    blnCubicleconnected[intCubicle] = rxBuffer[0] == 1;
                                    switch (intCubicle)
                                    {
                                        case 0:
                                            CPD1.IsConnected = rxBuffer[0] == 1;
                                            CPD1.IsPPI2Disconnected= blnIsPPI2Disconnected;
                                            break;
                                        case 1:
                                            CPD2.IsConnected = rxBuffer[0] == 1;
                                            CPD2.IsPPI2Disconnected = blnIsPPI2Disconnected;
                                            break;
                                        case 2:
                                            CPD3.IsConnected = rxBuffer[0] == 1;
                                            CPD3.IsPPI2Disconnected = blnIsPPI2Disconnected;
                                            break;
                                        case 3:
                                            CPD4.IsConnected = rxBuffer[0] == 1;
                                            CPD4.IsPPI2Disconnected = blnIsPPI2Disconnected;
                                            break;
                                    }
                                }
                                else
                                {
                                    // A reply of the wrong length is still read, which drains
                                    // whatever arrived so the bytes can be logged in hex. With 0
                                    // bytes available, the read and the hex dump are both empty.
                                    byte[] rxBuffer = (byte[])this.GetType().GetField($"rxBuffer{intCubicle}", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(this);
                                    ftdi[intCubicle].Read(rxBuffer, ftRxBytesAvailable, ref numBytesRead);
                                    strVerCubicle = "N.C.";
                                    dblVerCubicle = 0;
                                    strSNMB = "N.A.";
                                    WriteToConsole("[CheckCubiclesConnectionHandler] <" + intCubicle + "> ERROR READING CUBICLE, BYTES AVAILABLE: " + ftRxBytesAvailable + "\n");
                                    WriteToConsole(("[CheckCubiclesConnectionHandler] <" + intCubicle + ">           RX: " + BitConverter.ToString(rxBuffer, 0, (int)ftRxBytesAvailable) + "\n"));
                                    blnCubicleconnected[intCubicle] = false;
                                    switch (intCubicle)
                                    {
                                        case 0: CPD1.IsConnected = false; break;
                                        case 1: CPD2.IsConnected = false; break;
                                        case 2: CPD3.IsConnected = false; break;
                                        case 3: CPD4.IsConnected = false; break;
                                    }
                                    Dispatcher.InvokeAsync(() =>  SetChartVisibility("CheckCubiclesConnectionHandler", myViewModel.IsCalibratingScale,  intCubicle, myViewModel.UseGainOffsetControl));
                                }

                                // Only a connected cubicle gets its display, view model and tables
                                // updated. Reaching this block requires the 29-byte branch, so
                                // blnIsCBOrd1 is true here.
                                if (blnCubicleconnected[intCubicle])
                                {
                                    CubiclePlotDisplay ShowChart;
                                    // Maps the slot to its display object. The default falls back
                                    // to CPD1.
                                    switch (intCubicle) { case 0: ShowChart = CPD1; break; case 1: ShowChart = CPD2; break; case 2: ShowChart = CPD3; break; case 3: ShowChart = CPD4; break; default: ShowChart = CPD1; break; }

                                    ShowChart.CubicleVersion = strVerCubicle;
                                    // The active bank byte is shown in brackets, so bank 2 gives
                                    // "(B2)".
                                    ShowChart.ActiveBank = "(B" + bytActiveBank_PPI + ")";
                                    ShowChart.SerialNumber =  strSNMB;
                                    ShowChart.IsCBOARD01 = blnIsCBOrd1;
                                    ShowChart.AccSource = bytAccSource;
                                    ShowChart.AccOffset = bytAccOffset;
                                    ShowChart.AccGain = bytAccGain;
                                    switch (intCubicle)
                                    {
                                        case 0: myViewModel.AccGain1 = bytAccGain; myViewModel.AccOffset1 = bytAccOffset; break;
                                        case 1: myViewModel.AccGain2 = bytAccGain; myViewModel.AccOffset2 = bytAccOffset; break;
                                        case 2: myViewModel.AccGain3 = bytAccGain; myViewModel.AccOffset3 = bytAccOffset; break;
                                        case 3: myViewModel.AccGain4 = bytAccGain; myViewModel.AccOffset4 = bytAccOffset; break;
                                    }
                                    ShowChart.PPI_IsSNDTableLoaded = blnIsSNDTableLoaded_PPI;
                                    ShowChart.PPI_IsWNTableLoaded = blnIsWNTableLoaded_PPI;
                                    // The WN text holds the file date and the SND text holds the
                                    // board date. A ToBinary() of 0 selects the "not present"/"not
                                    // loaded" wording.
                                    ShowChart.PPI_WNTableDateTime = (datFileDateTimeUTCPPI.ToBinary() == 0 ? "PPI Calibration file not present" : "Calibration file date: " + datFileDateTimeUTCPPI.ToString());
                                    ShowChart.PPI_SNDTableDateTime = (datBoardDateTimeUTCPPI.ToBinary() == 0 ? "Cubicle PPI table not loaded" : "Cubicle table date: " + datBoardDateTimeUTCPPI.ToString());
                                    ShowChart.PPI_CalibrationFileInfo = ShowChart.PPI_WNTableDateTime + Environment.NewLine + ShowChart.PPI_SNDTableDateTime;

                                    ShowChart.FC_IsSNDTableLoaded = blnIsSNDTableLoaded_FC;
                                    ShowChart.FC_IsWNTableLoaded = blnIsWNTableLoaded_FC;
                                    ShowChart.FC_WNTableDateTime = (datFileDateTimeUTCFC.ToBinary() == 0 ? "fc Calibration file not present" : "Calibration file date: " + datFileDateTimeUTCFC.ToString());
                                    ShowChart.FC_SNDTableDateTime = (datBoardDateTimeUTCFC.ToBinary() == 0 ? "Cubicle FC table not loaded" : "Cubicle table date: " + datBoardDateTimeUTCFC.ToString());
                                    ShowChart.FC_CalibrationFileInfo = ShowChart.FC_WNTableDateTime + Environment.NewLine + ShowChart.FC_SNDTableDateTime;

                                    // Only the FC state and the serial number are mirrored into
                                    // the per-cage view model properties. The PPI state stays on
                                    // the display object.
                                    switch (intCubicle)
                                    {
                                        case 0: myViewModel.FC_IsSNDTableLoaded1 = ShowChart.FC_IsSNDTableLoaded; myViewModel.FC_IsWNTableLoaded1 = ShowChart.FC_IsWNTableLoaded; myViewModel.FC_WNTableDateTime1 = ShowChart.FC_WNTableDateTime; myViewModel.FC_SNDTableDateTime1 = ShowChart.FC_SNDTableDateTime; myViewModel.FC_CalibrationFileInfo1 = ShowChart.FC_CalibrationFileInfo; myViewModel.SerialNumberCage1 = strSNMB; break;
                                        case 1: myViewModel.FC_IsSNDTableLoaded2 = ShowChart.FC_IsSNDTableLoaded; myViewModel.FC_IsWNTableLoaded2 = ShowChart.FC_IsWNTableLoaded; myViewModel.FC_WNTableDateTime2 = ShowChart.FC_WNTableDateTime; myViewModel.FC_SNDTableDateTime2 = ShowChart.FC_SNDTableDateTime; myViewModel.FC_CalibrationFileInfo2 = ShowChart.FC_CalibrationFileInfo; myViewModel.SerialNumberCage2 = strSNMB; break;
                                        case 2: myViewModel.FC_IsSNDTableLoaded3 = ShowChart.FC_IsSNDTableLoaded; myViewModel.FC_IsWNTableLoaded3 = ShowChart.FC_IsWNTableLoaded; myViewModel.FC_WNTableDateTime3 = ShowChart.FC_WNTableDateTime; myViewModel.FC_SNDTableDateTime3 = ShowChart.FC_SNDTableDateTime; myViewModel.FC_CalibrationFileInfo3 = ShowChart.FC_CalibrationFileInfo; myViewModel.SerialNumberCage3 = strSNMB; break;
                                        case 3: myViewModel.FC_IsSNDTableLoaded4 = ShowChart.FC_IsSNDTableLoaded; myViewModel.FC_IsWNTableLoaded4 = ShowChart.FC_IsWNTableLoaded; myViewModel.FC_WNTableDateTime4 = ShowChart.FC_WNTableDateTime; myViewModel.FC_SNDTableDateTime4 = ShowChart.FC_SNDTableDateTime; myViewModel.FC_CalibrationFileInfo4 = ShowChart.FC_CalibrationFileInfo; myViewModel.SerialNumberCage4 = strSNMB; break;
                                    }

                                    // This is one shared flag, rewritten on every connected poll,
                                    // so it reflects the cubicle that was polled most recently.
                                    myViewModel.UseAmpliValuesIn_dB = blnIsSNDTableLoaded_PPI && blnIsWNTableLoaded_PPI;

                                    // PPI tables are sent only when a calibration file date exists
                                    // and the calibration reload did not report an error.
                                    if (datFileDateTimeUTCPPI != DateTime.FromBinary(0) && intResult == 0)
                                    {
                                        // The non-short-circuit | gives the same result as ||
                                        // here. A send happens when either table flag is clear on
                                        // the board or the timestamps differ.
                                        if ((blnIsSNDTableLoaded_PPI == false || blnIsWNTableLoaded_PPI == false) | blnMustSendCalPPI)
                                        {
                                            WriteToConsole("[CheckCubiclesConnectionHandler] ");
                                            // Packet size is 4 header bytes + 8 timestamp bytes +
                                            // 61 pairs × 2 = 134 bytes. The last of the 135 bytes
                                            // stays 0.
                                            byte[] ampliBuf = new byte[135];
                                            Dispatcher.InvokeAsync(() =>txbMessageBar.Text = "Sending PPI Sound table to cage " + (intCubicle + 1));
                                            ampliBuf[0] = (byte)(intCubicle + 1); //Select cubicle
                                            ampliBuf[1] = 14; // Serial packet length
                                            ampliBuf[2] = 0;  //SND table
                                            ampliBuf[3] = 0;  //  Table number 
                                            int start = 4;
                                            var tableDateTimeBytesPPI = BitConverter.GetBytes(CalibrationData.CalFileDateTimeUTC_PPI[intCubicle].ToBinary());
                                            for (int i = 0; i < 8; i++)  // Table date and time (8 Bytes)
                                                ampliBuf[start + i] = tableDateTimeBytesPPI[i];
                                            start = 12;
                                            // i runs from 60 to 120, reads array column i - 1 and
                                            // writes a pair at 12 + (i - 60) × 2. For example, i =
                                            // 60 fills bytes 12 and 13 from column 59, and i = 120
                                            // fills bytes 132 and 133 from column 119. The (byte)
                                            // cast keeps only the low 8 bits.
                                            for (int i = 60; i <= 120; i++)
                                            {
                                                ampliBuf[start + (i - 60) * 2] = (byte)CalibrationData.SNDdBPot0_PPI[intCubicle, i - 1]; // SND Table
                                                ampliBuf[start + 1 + (i - 60) * 2] = (byte)CalibrationData.SNDdBPot1_PPI[intCubicle, i - 1];
                                            }
                                            
                                            SendMessage(ampliBuf, "ampliBuf - Send PPI SND Table for cage " + (intCubicle + 1), 135, false);
                                            // The thread blocks here with the lock held and the
                                            // timer stopped, so polling of every cubicle pauses
                                            // during table transfers.
                                            Thread.Sleep(3000);
                                            Dispatcher.InvokeAsync(() => txbMessageBar.Text = "Sending PPI White Noise table to cage " + (intCubicle + 1));
                                            // The buffer is reused. Byte 3 = 1 selects the second
                                            // table, and every payload position is overwritten, so
                                            // nothing is left over from the SND table.
                                            ampliBuf[0] = (byte)(intCubicle + 1); //Select cubicle
                                            ampliBuf[1] = 14; // Serial packet length
                                            ampliBuf[2] = 0;  //WN table
                                            ampliBuf[3] = 1;  //  Table number
                                            start = 4;
                                            for (int i = 0; i < 8; i++)  // Table date and time (8 Bytes)
                                                ampliBuf[start + i] = tableDateTimeBytesPPI[i];
                                            start = 12;
                                            for (int i = 60; i <= 120; i++)
                                            {
                                                ampliBuf[start + (i - 60) * 2] = (byte)CalibrationData.WNdBPot0_PPI[intCubicle, i - 1];  // WN Table
                                                ampliBuf[start + 1 + (i - 60) * 2] = (byte)CalibrationData.WNdBPot1_PPI[intCubicle, i - 1];
                                            }
                                            SendMessage(ampliBuf, "ampliBuf - Send PPI WN Table for cage " + (intCubicle + 1), 135, false);
                                            Thread.Sleep(3000);
                                        }
                                    }

                                    if (datFileDateTimeUTCFC != DateTime.FromBinary(0) && intResult == 0)
                                    {
                                        if ((blnIsSNDTableLoaded_FC == false || blnIsWNTableLoaded_FC == false) | blnMustSendCalFC)
                                        {
                                            WriteToConsole("[CheckCubiclesConnectionHandler] ");
                                            // Packet size is 12 + 101 pairs × 2 = 214 bytes. The
                                            // last of the 215 bytes stays 0.
                                            byte[] ampliBuf = new byte[215];
                                            Dispatcher.InvokeAsync(() => txbMessageBar.Text = "Sending FC Sound table to cage " + (intCubicle + 1));
                                            ampliBuf[0] = (byte)(intCubicle + 1); //Select cubicle
                                            ampliBuf[1] = 19; // Serial packet length
                                            ampliBuf[2] = 0;  // SND table
                                            ampliBuf[3] = 0;  //  Table number
                                            int start = 4;
                                            var tableDateTimeBytesFC = BitConverter.GetBytes(CalibrationData.CalFileDateTimeUTC_FC[intCubicle].ToBinary());
                                            for (int i = 0; i < 8; i++)  // Table date and time (8 Bytes)
                                                ampliBuf[start + i] = tableDateTimeBytesFC[i];
                                            start = 12;
                                            // Unlike the PPI loop, i from 0 to 100 indexes the FC
                                            // arrays directly. For example, i = 100 fills bytes
                                            // 212 and 213.
                                            for (int i = 0; i <= 100; i++)
                                            {
                                                ampliBuf[start + (i) * 2] = (byte)CalibrationData.SNDdBPot0_FC[intCubicle, i]; // SND Table
                                                ampliBuf[start + 1 + (i) * 2] = (byte)CalibrationData.SNDdBPot1_FC[intCubicle, i];
                                            }
                                            SendMessage(ampliBuf, "ampliBuf - Send FC SND Table for cage " + (intCubicle + 1), 215, false);
                                            // Each FC table is followed by 5 s. Resending all four
                                            // tables blocks the call for about 16 s.
                                            Thread.Sleep(5000);
                                            Dispatcher.InvokeAsync(() => txbMessageBar.Text = "Sending FC White Noise table to cage " + (intCubicle + 1));
                                            ampliBuf[0] = (byte)(intCubicle + 1); //Select cubicle
                                            ampliBuf[1] = 19; // Serial packet length
                                            ampliBuf[2] = 0;  // WN table
                                            ampliBuf[3] = 1;  //  Table number
                                            start = 4;
                                            for (int i = 0; i < 8; i++)  // Table date and time (8 Bytes)
                                                ampliBuf[start + i] = tableDateTimeBytesFC[i];
                                            start = 12;
                                            for (int i = 0; i <= 100; i++)
                                            {
                                                ampliBuf[start + (i) * 2] = (byte)CalibrationData.WNdBPot0_FC[intCubicle, i];  // WN Table
                                                ampliBuf[start + 1 + (i) * 2] = (byte)CalibrationData.WNdBPot1_FC[intCubicle, i];
                                            }
                                            SendMessage(ampliBuf, "ampliBuf - Send FC WN Table for cage " + (intCubicle + 1), 215, false);
                                            Thread.Sleep(5000);
                                        }
                                    }
                                    // The dispatcher runs same-priority InvokeAsync calls in queue
                                    // order, so the bar is cleared after the "Sending" texts
                                    // queued above.
                                    Dispatcher.InvokeAsync(() => txbMessageBar.Text = "");
                                    Dispatcher.InvokeAsync(() =>  SetChartVisibility("CheckCubiclesConnectionHandler", myViewModel.IsCalibratingScale,  intCubicle, myViewModel.UseGainOffsetControl));
                                }

                                // Only the LED set of the visible section is updated.
                                // Dispatcher.Invoke waits for the UI thread while this thread
                                // still holds _locker.
                                if (myViewModel.CurrentSection == "CONTROL")
                                {
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        // The starting brush is replaced in both branches: #54c0ff
                                        // means connected and #A7A9AB means not detected. FindName
                                        // looks up ledCubicle1..4, and an exception inside the
                                        // lambda is rethrown by Invoke into the outer catch.
                                        var bc = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#54c0ff"));
                                        string strToolTip = "";
                                        System.Windows.Controls.Button btnLED = (System.Windows.Controls.Button)this.FindName($"ledCubicle{intCubicle + 1}");
                                        if (blnCubicleconnected[intCubicle])
                                        {
                                            bc = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#54c0ff"));
                                            strToolTip = $"Cubicle {intCubicle + 1} - Click to identify";
                                        }
                                        else
                                        {
                                            bc = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A7A9AB"));
                                            strToolTip = $"Cubicle {intCubicle + 1} - Not detected";
                                        }
                                        btnLED.Background = bc;
                                        btnLED.ToolTip = strToolTip;
                                    });
                                }
                                // Same update as the CONTROL section, applied to the buttons whose
                                // names end in "Cal".
                                if (myViewModel.CurrentSection == "PPI-CAL")
                                {
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        var bc = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#54c0ff"));
                                        string strToolTip = "";
                                        System.Windows.Controls.Button btnLED = (System.Windows.Controls.Button)this.FindName($"ledCubicle{intCubicle + 1}Cal");
                                        if (blnCubicleconnected[intCubicle])
                                        {
                                            bc = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#54c0ff"));
                                            strToolTip = $"Cubicle {intCubicle + 1} - Click to identify";
                                        }
                                        else
                                        {
                                            bc = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A7A9AB"));
                                            strToolTip = $"Cubicle {intCubicle + 1} - Not detected";
                                        }
                                        btnLED.Background = bc;
                                        btnLED.ToolTip = strToolTip;
                                    });
                                }
                                // Same update again, applied to the buttons whose names end in
                                // "CalFC".
                                if (myViewModel.CurrentSection == "FC-CAL")
                                {
                                    this.Dispatcher.Invoke(() =>
                                    {
                                        var bc = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#54c0ff"));
                                        string strToolTip = "";
                                        System.Windows.Controls.Button btnLED = (System.Windows.Controls.Button)FindName($"ledCubicle{intCubicle + 1}CalFC");
                                        if (blnCubicleconnected[intCubicle])
                                        {
                                            bc = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#54c0ff"));
                                            strToolTip = $"Cubicle {intCubicle + 1} - Click to identify";
                                        }
                                        else
                                        {
                                            bc = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A7A9AB"));
                                            strToolTip = $"Cubicle {intCubicle + 1} - Not detected";
                                        }
                                        btnLED.Background = bc;
                                        btnLED.ToolTip = strToolTip;
                                    });
                                }

                                // A nonzero first byte marks a queued broadcast. It is sent once,
                                // during whichever cubicle's call comes next, and then byte 0 is
                                // zeroed to clear the request.
                                if (BroadCastTest_pkt[0] != 0)
                                {
                                    Console.WriteLine("[CheckCubiclesConnectionHandler] Sending broadcast request...");
                                    SendMessage(BroadCastTest_pkt, "CheckCubiclesConnectionHandler.BroadCastTest_pkt", 35, false);
                                    BroadCastTest_pkt[0] = 0;
                                    myViewModel.BlnBroadCastTestSent = true;
                                }

                                // Same one-shot handling for the FC broadcast packet, sent with 15
                                // bytes.
                                if (BroadCastFC_pkt[0] != 0)
                                {
                                    Console.WriteLine("[CheckCubiclesConnectionHandler] Sending broadcast FC request...");
                                    SendMessage(BroadCastFC_pkt, "CheckCubiclesConnectionHandler.BroadCastFC_pkt", 15, false);
                                    BroadCastFC_pkt[0] = 0;
                                    myViewModel.BlnBroadCastTestSentFC = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception during the exchange disables comms through
                                // blnCommsEnabled. The slot still advances and the finally block
                                // still restarts the timer.
                                Dispatcher.InvokeAsync(() => txbMessageBar.Text = "The communication with the Cubicles has been stopped. Please ensure the USB cable is connected.");
                                WriteToConsole($"[CheckCubiclesConnectionHandler] error: {ex.Message}");
                                blnCommsEnabled = false;
                            }
                        }
                        else
                        {
                            // A slot with no device is marked disconnected and its chart is
                            // refreshed, without any FTDI calls.
                            blnCubicleconnected[intCubicle] = false;
                            switch(intCubicle)
                            { 
                                case 0: CPD1.IsConnected = false; break;
                                case 1: CPD2.IsConnected = false; break;
                                case 2: CPD3.IsConnected = false; break;
                                case 3: CPD4.IsConnected = false; break;
                            }
                            Dispatcher.InvokeAsync(() => SetChartVisibility("CheckCubiclesConnectionHandler",myViewModel.IsCalibratingScale,  intCubicle, myViewModel.UseGainOffsetControl));
                        }
                        // Advances round-robin. Every fourth call wraps back to 0 and sets
                        // blnPolledAll, which is never cleared here.
                        intPolledCubicle++;
                        if (intPolledCubicle >= 4)
                        {
                            intPolledCubicle = 0;
                            blnPolledAll = true;
                            // Detect device count change
                            if (uintFTDIdevCount != GetFTDeviceCount())
                            {
                                // A changed FTDI device count, such as an adapter being added or
                                // removed, triggers a reinitialisation once the lock is released.
                                restartComms = true;
                            }
                        }
                    }
                    blnPerformingPolling = false;
                }

            }
            finally
            {

                // Release, timer restart and flag reset happen only for the call that took the
                // lock. The timer then runs periodically again at lngTimerInterval_ms.
                if (blnWasLokked)
                {
                    Monitor.Exit(_locker);
                    tmrCheckCubiclesConnection.Change(lngTimerInterval_ms, lngTimerInterval_ms);
                    blnPerformingPolling = false;
                }
                // The reinitialisation runs outside _locker, after the timer has been restarted.
                // The settings page is refreshed only when it is the current section.
                if (restartComms)
                {
                    COM_Initialization(256000);
                    if (myViewModel.CurrentSection == "SETTINGS")
                    {
                        UpdateSettingsPage();
                    }
                }
            }
        }
    }
}
