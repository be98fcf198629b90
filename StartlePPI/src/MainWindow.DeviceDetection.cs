/*
 * Re-detects FTDI USB serial units and binds each one to one of four station slots, keeping a
 * serial-to-slot table that is saved through SaveMappingsToFile. COM_InitializationCore closes all
 * four handles, enumerates attached devices through GetFTDeviceCountAndList and the two list
 * lookups, then opens and configures each slot that found a device. It then broadcasts a
 * start/stop packet and waits for one poll round to finish. Each open slot gets a named event
 * handle that a PortListener thread waits on before raising that slot's data-received event;
 * StartListening and StopListening manage those threads. SendMessage frames every command with a
 * 0x8F lead byte, writes the length into byte 2 and puts an XOR checksum from PutCRC in the last
 * byte.
 */
using Fluent;
using FTD2XX_NET;
using StartlePPI.ViewModel;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using OxyPlot;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Data.SqlTypes;
using ClosedXML.Excel;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Windows.Controls.Primitives;
using ToastNotifications;
using ToastNotifications.Messages;
using Brushes = System.Windows.Media.Brushes;
using System.Runtime.CompilerServices;
using static FTD2XX_NET.FTDI;

namespace StartlePPI;
/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : MetroWindow, IRibbonWindow
{
    /// <summary>
    /// Returns true when at least one slot opened and passed GetLineStatus. Later configuration
    /// errors on that slot (latency, baud, flow control, data format, timeouts) mark the slot
    /// disconnected but do not clear the return value. baudRate is applied to every slot that
    /// opens.
    /// </summary>
    bool COM_InitializationCore(int baudRate)
    {
        string[] strFoundDescription = new string[4];
        string[] strFoundSerialNumber = new string[4];
        // Records whether polling was running on entry, so the end of the method can leave it in
        // that state. Polling is stopped here before the handles are closed and reopened, and it
        // is restarted further down.
        bool blnWasDetecting = blnCheckCubiclesActive;
        if (blnCheckCubiclesActive)
        {
            StopCubiclesPoll();
        }

        // Runs for all four slots, whatever their previous state.
        for (uint index = 0; index < 4; index++)
        {
            switch (index)
            {
                case 0:
                    FTDIDataReceived0 = null;
                    break;
                case 1:
                    FTDIDataReceived1 = null;
                    break;
                case 2:
                    FTDIDataReceived2 = null;
                    break;
                case 3:
                    FTDIDataReceived3 = null;
                    break;
                default:
                    break;
            }
            // Close errors are only logged. If Close throws, the exception is swallowed and
            // statusClose stays FT_OK, so nothing is logged for that slot.
            FT_STATUS statusClose = FT_STATUS.FT_OK;
            try
            {
                statusClose = ftdi[index].Close();
            }
            catch
            {
                
            }
            // Each slot's flag and panel fields are cleared here, including slots that had no
            // device.
            blnCubicleconnected[index] = false;
            switch (index)
            {
                case 0:
                    CPD1.IsConnected = false;
                    CPD1.SerialNumber = "";
                    CPD1.CubicleVersion = "";
                    CPD1.ActiveBank = "";
                    break;
                case 1:
                    CPD2.IsConnected = false;
                    CPD2.SerialNumber = "";
                    CPD2.CubicleVersion = "";
                    CPD2.ActiveBank = ""; 
                    break;
                case 2:
                    CPD3.IsConnected = false;
                    CPD3.SerialNumber = "";
                    CPD3.CubicleVersion = "";
                    CPD3.ActiveBank = "";
                    break;
                case 3:
                    CPD4.IsConnected = false;
                    CPD4.SerialNumber = "";
                    CPD4.CubicleVersion = "";
                    CPD4.ActiveBank = "";
                    break;
            }
            if (statusClose != FT_STATUS.FT_OK)
            {
                WriteToConsole("[COM_Initialization] Device " + index + " gave error in closing!!!");
            }
        }
        // Cleared so that the return value reflects only devices opened during this call.
        blnFTDIInitialized = false;
        long t1;
        if (!blnFTDIInitialized)
        {
            // Holds the serial numbers of attached units whose description is supported. The
            // second pass uses it to tell which saved slot owners are absent now.
            var verifiedSerialNumbers = new List<string>();
            int deviceIndex = 0;
            uint ftdiDeviceCount;

            for (uint index = 0; index < 4; index++)
            {
                blnFoundDevice[index] = false;
            }
            // Dispatcher.Invoke lets this method update the message bar even when it runs off the
            // UI thread.
            System.Windows.Application.Current.Dispatcher.Invoke((Action)delegate { txbMessageBar.Text = "Detecting Cubicles, please wait..."; });
            DoEvents();
            // DateTime ticks are 100 ns, so dividing a tick difference by 10000 gives
            // milliseconds. The same timing-and-log pattern wraps each configuration call below.
            t1 = DateTime.Now.Ticks;
            ftdiDeviceCount = GetFTDeviceCountAndList();
            WriteToConsole("[COM_Initialization] Device Count is " + ftdiDeviceCount + " in " + (((DateTime.Now.Ticks - t1) / 10000).ToString()) + "s");
            // With zero devices both passes are skipped and no slot is marked found, but the
            // broadcast and the poll wait below still run.
            if (ftdiDeviceCount > 0)
            {
                // First pass: identify all devices with the correct description
                for (uint devicsearchindex = 0; devicsearchindex < ftdiDeviceCount; devicsearchindex++)
                {
                    string tempFoundDescription = GetFTDeviceDescriptionFromList(devicsearchindex);
                    string tempFoundSerialNumber = GetFTDeviceSerialNumberFromList(devicsearchindex);

                    // Check if this device has a supported description
                    for (int descIndex = 0; descIndex < strSupportedDevices.Length; descIndex++)
                    {
                        // The description must equal an entry exactly, using an ordinal,
                        // case-sensitive string comparison.
                        if (tempFoundDescription == strSupportedDevices[descIndex])
                        {
                            verifiedSerialNumbers.Add(tempFoundSerialNumber);
                        }
                    }
                }

                // Second pass: map verified devices to cubicle slots
                for (uint index = 0; index < ftdiDeviceCount; index++)
                {
                    string tempFoundDescription = GetFTDeviceDescriptionFromList(index);
                    string tempFoundSerialNumber = GetFTDeviceSerialNumberFromList(index);

                    // Check if this device has a supported description
                    for (int descIndex = 0; descIndex < strSupportedDevices.Length; descIndex++)
                    {
                        if (tempFoundDescription == strSupportedDevices[descIndex])
                        {
                            // A serial already in the saved table keeps its slot; FindDeviceIndex
                            // returning -1 means it has none. In that case the first empty slot is
                            // claimed, and failing that, a slot whose saved serial is not attached
                            // now is taken over. Each claim is saved at once. Example: table [A,
                            // B, C, D] with A and E attached: E has no slot and no slot is empty,
                            // so the scan passes slot 0 (A is attached) and takes slot 1 (B is
                            // absent). The table becomes [A, E, C, D].
                            deviceIndex = FindDeviceIndex(tempFoundSerialNumber);
                            if (deviceIndex == -1)
                            {
                                for (int ind = 0; ind < 4; ind++)
                                {
                                    if (FTDIdeviceMappings[ind] == "")
                                    {
                                        deviceIndex = ind;
                                        FTDIdeviceMappings[ind] = tempFoundSerialNumber;
                                        SaveMappingsToFile(FTDIdeviceMappings);
                                        break;
                                    }
                                }
                                if (deviceIndex == -1)
                                {
                                    for (int ind = 0; ind < 4; ind++)
                                    {
                                        if (FTDIdeviceMappings[ind] != "" && !verifiedSerialNumbers.Contains(FTDIdeviceMappings[ind]))
                                        {
                                            deviceIndex = ind;
                                            FTDIdeviceMappings[ind] = tempFoundSerialNumber;
                                            SaveMappingsToFile(FTDIdeviceMappings);
                                            break;
                                        }
                                    }
                                }
                            }
                            if (deviceIndex == -1) break;
                            strFoundDescription[deviceIndex] = tempFoundDescription;
                            strFoundSerialNumber[deviceIndex] = tempFoundSerialNumber;
                            blnFoundDevice[deviceIndex] = true;     // only found devices have attempted initializations
                            // Stores the device's position in the current enumeration list,
                            // because OpenByIndex below opens by that position. The value only
                            // holds until the next enumeration.
                            intFTDIDeviceIndex[deviceIndex] = (int)index;
                            break; // done with matching description
                        }
                    }
                }
            }
            for (uint index = 0; index < 4; index++)
            {
                // ResetPort and CyclePort run on all four handles, including slots with no found
                // device, and their status is not checked.
                ftdi[index].ResetPort();
                ftdi[index].CyclePort();
                if (blnFoundDevice[index])
                {
                    FT_STATUS ftStatus;
                    bool blnError = false;
                    byte nBits;

                    t1 = DateTime.Now.Ticks;
                    // Opens the slot by the enumeration position recorded in the mapping pass.
                    ftStatus = ftdi[index].OpenByIndex((uint)intFTDIDeviceIndex[index]);
                    if (ftStatus == FT_STATUS.FT_OK)
                    {
                        blnDeviceIsConnected[index] = true;
                        WriteToConsole("[COM_Initialization] Device " + index + " is connected. OpenByIndex  in " + (((DateTime.Now.Ticks - t1) / 10000).ToString()));
                        nBits = 0;
                        t1 = DateTime.Now.Ticks;
                        // A passing line-status read is the only step that sets
                        // blnFTDIInitialized, so one good slot makes the whole call report
                        // success.
                        if (ftdi[index].GetLineStatus(ref nBits) != FT_STATUS.FT_OK) // check for connctivity
                        {
                            WriteToConsole("[COM_Initialization] Device " + index + " GetDeviceStatus Error  in " + (((DateTime.Now.Ticks - t1) / 10000).ToString()));
                            blnError = true;
                        }
                        else
                        {
                            WriteToConsole("[COM_Initialization] Device " + index + " GetDeviceStatus OK  in " + (((DateTime.Now.Ticks - t1) / 10000).ToString()));
                            blnDeviceIsConnected[index] = true;
                            blnFTDIInitialized = true;
                        }
                        t1 = DateTime.Now.Ticks;
                        // Sets the D2XX latency timer to 16 ms. This timer controls how long the
                        // chip holds a partly filled receive buffer before passing it to the host.
                        ftStatus = ftdi[index].SetLatency(16);
                        WriteToConsole("[COM_Initialization] Device " + index + " SetLatency in " + (((DateTime.Now.Ticks - t1) / 10000).ToString()));
                        if (ftStatus != FT_STATUS.FT_OK)
                        {
                            WriteToConsole("[COM_Initialization] Error setting latency");
                            blnError = true;
                        }
                        t1 = DateTime.Now.Ticks;
                        ftStatus = ftdi[index].SetBaudRate((uint)baudRate);
                        WriteToConsole("[COM_Initialization] Device " + index + " SetBaudRate in " + (((DateTime.Now.Ticks - t1) / 10000).ToString()));
                        if (ftStatus != FT_STATUS.FT_OK)
                        {
                            WriteToConsole("[COM_Initialization] Error setting baud rate");
                            blnError = true;
                        }
                        t1 = DateTime.Now.Ticks;
                        // Flow control 0 is none. The data format is then set to 8 data bits, 1
                        // stop bit and no parity, and SetTimeouts receives zero for both the read
                        // and write timeouts.
                        ftStatus = ftdi[index].SetFlowControl(0x00, 0x00, 0x00);
                        WriteToConsole("[COM_Initialization] Device " + index + " SetFlowControl in " + (((DateTime.Now.Ticks - t1) / 10000).ToString()));
                        if (ftStatus != FT_STATUS.FT_OK)
                        {
                            WriteToConsole("[COM_Initialization] Error setting flow control");
                            blnError = true;
                        }
                        t1 = DateTime.Now.Ticks;
                        ftStatus = ftdi[index].SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                        WriteToConsole("[COM_Initialization] Device " + index + " SetDataCharacteristics in " + (((DateTime.Now.Ticks - t1) / 10000).ToString()));
                        if (ftStatus != FT_STATUS.FT_OK)
                        {
                            WriteToConsole("[COM_Initialization] Error setting data characteristics");
                            blnError = true;
                        }
                        t1 = DateTime.Now.Ticks;
                        ftStatus = ftdi[index].SetTimeouts(0, 0);
                        WriteToConsole("[COM_Initialization] Device " + index + " SetTimeouts in " + (((DateTime.Now.Ticks - t1) / 10000).ToString()));
                        if (ftStatus != FT_STATUS.FT_OK)
                        {
                            WriteToConsole("[COM_Initialization] Error setting comm timeouts");
                            blnError = true;
                        }
                        // Creates one named, manual-reset event per slot. Mask 1 is the D2XX
                        // receive-character event, so the driver signals this handle when bytes
                        // arrive, which wakes that slot's PortListener. Because the event is
                        // manual-reset, it stays signalled until something resets it.
                        evHandle[index] = new EventWaitHandle(false, EventResetMode.ManualReset, "EventWaitHandle" + index);
                        t1 = DateTime.Now.Ticks;
                        ftdi[index].SetEventNotification(1, evHandle[index]);
                        WriteToConsole("[COM_Initialization] Device " + index + " SetEventNotification in " + (((DateTime.Now.Ticks - t1) / 10000).ToString()));
                        // The lambda captures the slot number, so FTDI_DataReceived knows which
                        // slot raised the event.
                        switch (index)
                        {
                            case 0:
                                FTDIDataReceived0 += (s, e) => FTDI_DataReceived(s, e, 0);
                                break;
                            case 1:
                                FTDIDataReceived1 += (s, e) => FTDI_DataReceived(s, e, 1);
                                break;
                            case 2:
                                FTDIDataReceived2 += (s, e) => FTDI_DataReceived(s, e, 2);
                                break;
                            case 3:
                                FTDIDataReceived3 += (s, e) => FTDI_DataReceived(s, e, 3);
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        WriteToConsole("[COM_Initialization] Device " + index + " ERROR. OpenBySerialNumber  in " + (((DateTime.Now.Ticks - t1) / 10000).ToString()));
                        blnError = true;
                    }
                    // Any failed step marks the slot disconnected. It then updates that slot's
                    // panel and chart visibility on the UI thread; Close is not called here.
                    if (blnError)
                    {
                        WriteToConsole("[COM_Initialization] had an error");
                        blnDeviceIsConnected[index] = false;
                        switch (index)
                        {
                            case 0:
                                System.Windows.Application.Current.Dispatcher.Invoke((Action)delegate
                                { CPD1.IsConnected = false; CPD1.InvalidateVisual(); });
                                break;
                            case 1:
                                System.Windows.Application.Current.Dispatcher.Invoke((Action)delegate
                                { CPD2.IsConnected = false; CPD2.InvalidateVisual(); });
                                break;
                            case 2:
                                System.Windows.Application.Current.Dispatcher.Invoke((Action)delegate
                                { CPD3.IsConnected = false; CPD3.InvalidateVisual(); });
                                break;
                            case 3:
                                System.Windows.Application.Current.Dispatcher.Invoke((Action)delegate
                                { CPD4.IsConnected = false; CPD4.InvalidateVisual(); });
                                break;
                        }
                        this.Dispatcher.Invoke(() =>
                        {
                            // This calls method with captured argument
                            SetChartVisibility("CheckCubiclesConnectionHandler",
                                myViewModel.IsCalibratingScale, (int)index,
                                myViewModel.UseGainOffsetControl, _blnShowNeutralZone);
                        });
                    }
                }
            }
            // Address 0x05 is the broadcast address, so this packet goes to every connected slot.
            // SendMessage overwrites byte 2 with the length and byte 4 with the checksum. Traced:
            // bytes 05 0D 05 00 give the checksum 05^0D^05^00 = 0D, and the wire frame is 8F 05 0D
            // 05 00 0D.
            byte[] pkt = new byte[5]; // send packet
            pkt[0] = 0x05;            // master can talk to all cublicles at once
            pkt[1] = 0x0d;            // DataRqstStartStop
            pkt[2] = 0x00;
            pkt[3] = 0x00;
            pkt[4] = 0x00;
            SendMessage(pkt, "COM_Initialization.DataRqstStartStop_pkt", 5);
            // The 500 ms wait comes before the purge, so replies to the broadcast are discarded
            // together with anything buffered earlier. Purge(1) is the D2XX receive-buffer purge.
            // rxBufPtr is then zeroed for every slot, connected or not.
            Thread.Sleep(500); // could possibly be less
            for (int index = 0; index < 4; index++)
            {
                if (blnDeviceIsConnected[index])
                {
                    ftdi[index].Purge(1);
                }
                rxBufPtr[index] = 0;
            }
            System.Windows.Application.Current.Dispatcher.Invoke((Action)delegate { txbMessageBar.Text = ""; });
        }
        else
        {
            for (int index = 0; index < 4; index++)
            {
                byte nBits; // for error checking
                nBits = 0;
                if (blnDeviceIsConnected[index])
                {
                    if (ftdi[index].GetLineStatus(ref nBits) != FT_STATUS.FT_OK)
                    {
                        WriteToConsole("[COM_Initialization] FTDI " + index.ToString() + " is in error! Disabling");
                        blnDeviceIsConnected[index] = false;
                    }
                }
            }
        }
        // The poll restarts at slot 0 with blnPolledAll false. The wait below ends early only when
        // blnPolledAll becomes true, and this method never sets it.
        intPolledCubicle = 0;
        blnPolledAll = false;
        // We may be polling, because we're checking if any components are still connected that have disappeared since last polling
        if (blnWasDetecting)
        {
            Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!! WAS POLLING");

        }
        // Regardless, start polling
        Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!! START POLLING");
        StartCubiclesPoll();

        // Wait for all possibly connected cubicles to be polled, then move on to testset (or whatever)
        bool blnIsUiThread = this.Dispatcher.CheckAccess();
        // The deadline is in ticks, at 10000 ticks per ms. Example: a timeout of 6000 ms gives a
        // deadline 60,000,000 ticks after now.
        long t2 = DateTime.Now.Ticks + POLL_ALL_TIMEOUT_MS * 10000; // make polling of all cubicles must take not more than 6 seconds

        // The flag is checked only after each 100 ms sleep, so even an instant poll round costs at
        // least 100 ms. On the UI thread, DoEvents runs every round. t1 is refreshed after the
        // flag check, and the loop ends once it reaches t2.
        do
        {
            // if this is main UI thread, event handling will not switch components properly without processing cycles here
            if (blnIsUiThread) DoEvents();
            Thread.Sleep(100);
            if (blnPolledAll) break;
            t1 = DateTime.Now.Ticks;

        } while (t1 < t2);

        if (blnPolledAll)
        {
            Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!! POLLED ALL");
        }
        else
        {
            WriteToConsole("[COM_Initialization] polling round not completed in " + POLL_ALL_TIMEOUT_MS + " ms");
        }

        // Stops the polling started above only if it was not running on entry, so the caller's
        // polling state is restored.
        if (!blnWasDetecting)
        {
            Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!! STOP POLLING");
            StopCubiclesPoll();
        }
        return blnFTDIInitialized;
    }

    /// <summary>
    /// Returns the count only and leaves deviceList untouched. The status of GetNumberOfDevices is
    /// ignored.
    /// </summary>
    private uint GetFTDeviceCount()
    {
        uint index = 0;
        ftdiMaster.GetNumberOfDevices(ref index);
        return index; // returns available device count
    }                 // GetFTDeviceCount

    /// <summary>
    /// Closes the master handle, then refreshes uintFTDIdevCount and fills deviceList. Both list
    /// lookups below depend on these two values, so this method must run before them.
    /// </summary>
    public uint GetFTDeviceCountAndList()
    {
        uint index = 0;

        ftdiMaster.Close();
        deviceList.Initialize();
        ftdiMaster.GetNumberOfDevices(ref index);
        uintFTDIdevCount = index;
        ftdiMaster.GetDeviceList(deviceList); // store in local collection

        return index; // return available device count
    }                 // GetFTDeviceCountAndList

    /// <summary>
    /// Returns an empty string when the index is at or past uintFTDIdevCount or the list entry is
    /// null.
    /// </summary>
    private string GetFTDeviceDescriptionFromList(uint uintIndex)
    {
        string strReturnValue = "";
        if (uintIndex < uintFTDIdevCount && deviceList[uintIndex] != null) strReturnValue = deviceList[uintIndex].Description;
        return strReturnValue;
    } // GetFTDeviceDescriptionFromList

    /// <summary>
    /// Uses the same bounds and null checks as the description lookup, returning an empty string on
    /// a miss.
    /// </summary>
    private string GetFTDeviceSerialNumberFromList(uint uintIndex)
    {
        string strReturnValue = "";
        if (uintIndex < uintFTDIdevCount && deviceList[uintIndex] != null) strReturnValue = deviceList[uintIndex].SerialNumber;
        return strReturnValue;
    } // GetFTDeviceSerialNumberFromList

    /// <summary>
    /// Runs on one background thread per slot. It blocks on the slot's event, then, under
    /// _listenerLock, checks the stop flag before raising the slot's data-received event. Handlers
    /// therefore run on this thread, not the UI thread. The stop flag is checked only after a
    /// wake-up, so a stop takes effect only once the event is signalled.
    /// </summary>
    private void PortListener(int intDevice)
    {
        // The null check is needed because a thread's Name can be assigned only once.
        if (Thread.CurrentThread.Name == null) Thread.CurrentThread.Name = "PortListener" + intDevice;

        while (true)
        {
            evHandle[intDevice].WaitOne();

            lock (_listenerLock) if (_FTDIdone[intDevice])
                {
                    // Clears its own entry so that StartListening can create a new thread
                    // afterwards.
                    _listenerThreads[intDevice] = null;
                    break;
                }

            switch (intDevice)
            {
                case 0:
                    FTDIDataReceived0?.Invoke(this, EventArgs.Empty);
                    break;
                case 1:
                    FTDIDataReceived1?.Invoke(this, EventArgs.Empty);
                    break;
                case 2:
                    FTDIDataReceived2?.Invoke(this, EventArgs.Empty);
                    break;
                case 3:
                    FTDIDataReceived3?.Invoke(this, EventArgs.Empty);
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// The stop flag is cleared before the alive check. If a stop is pending while the old thread
    /// is still waiting, calling this cancels the stop and keeps using that thread instead of
    /// starting a second one.
    /// </summary>
    public void StartListening(int intDevice)
    {
        lock (_listenerLock)
        {
            _FTDIdone[intDevice] = false;
            if (_listenerThreads[intDevice] != null && _listenerThreads[intDevice].IsAlive) return;

            // Marked as a background thread, so the process can exit while these threads are
            // blocked in WaitOne.
            Thread threadListener = new(() => PortListener(intDevice))
            {
                IsBackground = true
            };

            _listenerThreads[intDevice] = threadListener;
            threadListener.Start();
        }
    }

    /// <summary>
    /// Sets the flag before signalling the event, so the listener that wakes up sees the flag and
    /// exits.
    /// </summary>
    public void StopListening(int intDevice)
    {
        _FTDIdone[intDevice] = true;
        evHandle[intDevice].Set();
    } // StopListening(int) -- signal the listen thread(s) to shut down

    /// <summary>
    /// Writes into buf[length-1] the XOR of bytes 0 through length-2. Example: length 3 with bytes
    /// 01 02 gives buf[2] = 01^02 = 03.
    /// </summary>
    private void PutCRC(byte[] buf, int length)
    {
        int index = length - 1;
        buf[index] = 0;
        for (var index1 = 0; index1 < index; ++index1)
            buf[index] = (byte)((uint)buf[index] ^ buf[index1]);
    } // PutCRC(byte[], int)

    /// <summary>
    /// Changes sendBuf in place: byte 0 becomes 0x01 unless it is the 0x05 broadcast, byte 2
    /// becomes packetLength, and the last byte becomes the checksum. The original byte 0 chooses
    /// the destination: 0x05 goes to every connected slot, and any other value n goes to slot n−1.
    /// For example, address 3 is written to ftdi[2] with 0x01 on the wire.
    /// </summary>
    private void SendMessage(byte[] sendBuf, string messageDesc, int packetLength, bool forceTx = false)
    {
        int Tx_addr, index;
        uint BytesWritten = 0;
        byte[] curTranBuf;

        Tx_addr = sendBuf[0];
        if (Tx_addr != 0x05) sendBuf[0] = 0x01; // key address is 1 (should always be 1)

        // sendBuf must hold at least packetLength bytes. The length byte is set before PutCRC
        // runs, so the checksum covers it.
        sendBuf[2] = (byte)packetLength;
        PutCRC(sendBuf, packetLength);

        if (blnCommsEnabled)
        {
            // The transmitted frame is packetLength+1 bytes: the 0x8F separator followed by the
            // finished packet.
            curTranBuf = new byte[packetLength + 1];

            curTranBuf[0] = 0x8F; // to mark the separation between message that are sent via the serial port

            for (index = 0; index < packetLength; index++)
            {
                curTranBuf[index + 1] = sendBuf[index];
            }

            if (Tx_addr == 0x05) // check for Broadcast message
            {
                // Send the same packet to all cubicles
                for (index = 0; index < 4; index++)
                {
                    if (blnDeviceIsConnected[index])
                    {
                        ftdi[index].Write(curTranBuf, packetLength + 1, ref BytesWritten);
                        WriteToConsole("[SendMessage] " + messageDesc + "     FTDI[" + index + "]: " + index + " -> " + BitConverter.ToString(curTranBuf) + " <- TX bytes: " + BytesWritten);
                    } //if blnDeviceIsConnected[index]
                }
            }
            else
            {
                // Send packet to a specific cubicle (convert broadcast conventions to 0 index)
                int index2 = (Tx_addr - 1);
                // forceTx writes to the slot even when it is not marked connected.
                if (blnDeviceIsConnected[index2] | forceTx)
                {
                    ftdi[index2].Write(curTranBuf, packetLength + 1, ref BytesWritten);

                    WriteToConsole("[SendMessage] " + messageDesc + "     FTDI[" + index2 + "]: " + index2 + " -> " + BitConverter.ToString(curTranBuf) + " <- TX bytes: " + BytesWritten);
                } //if blnDeviceIsConnected[index2]
            }     //if Tx_addr
        }         // if blnCommsEnabled
        // LastSent_pkt receives the finished packet even when blnCommsEnabled is false and nothing
        // was written. Every call, broadcast or not, then blocks the caller for MIN_PEAK_TO_PEAK
        // ms, which spaces out consecutive commands.
        Array.Copy(sendBuf, LastSent_pkt, packetLength);
        Thread.Sleep(MIN_PEAK_TO_PEAK);
    } //SendMessage(byte[], string, int)
}
