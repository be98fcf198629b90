/*
 * Detects up to four FTDI-attached cubicles, binds each to a fixed slot 0 to 3 by serial number,
 * opens and configures it, and frames and sends packets to them. COM_Initialization closes every
 * handle, enumerates devices through GetFTDeviceCountAndList and the two list getters, gives each
 * supported serial a slot through a saved mapping, then opens and configures each found slot and
 * hooks its receive event. Incoming bytes signal a per-slot wait handle, and PortListener threads
 * wait on it before raising FTDIDataReceived0..3. SendMessage fills in the length and an XOR
 * checksum through PutCRC and writes to one slot or to every connected one. Slot state lives in
 * shared arrays indexed 0 to 3, such as blnDeviceIsConnected, ftdi and evHandle.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

using MahApps.Metro.Controls;
using StartlePPI.ViewModel;
using FTD2XX_NET;

namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        // Handlers currently subscribed to FTDIDataReceived0..3, kept so they can be removed later.
        private EventHandler[] ftdiReceivedHandlers = new EventHandler[4];

        //Function to initialize Cubicle boxes
        public bool COM_Initialization(int baudRate = 256000)           // Baudrate since v2p2 now has two UARTs, set to 115200 bps for BreakoutBox
        {
            // Scratch copies of the description and serial number found for each slot, indexed by
            // slot rather than by enumeration order.
            string[] mySerialNumbers = new string[4];
            string[] mySerialDescriptions = new string[4];
            ModalWindow pleaseWait = null;
            // The polling state on entry is remembered so that it can be restored at the end:
            // polling is stopped during detection and is left running afterwards only if it was
            // running before.
            bool blnWasPolling = blnCheckCubiclesActive;

            if (blnWasPolling)
                StopCubiclesPoll();
            

            // These three lines make code uncancelable by user during initialization
            Application.Current.Dispatcher.Invoke(() => {
                // The wait window is created and shown on the UI thread through a synchronous
                // Invoke, so it is already visible before any handle is closed.
                pleaseWait = new ModalWindow();
                try
                {
                    // The owner is set only when this window is visible; any exception from
                    // setting it is swallowed so the wait window still opens.
                    if (this.IsVisible)
                        pleaseWait.Owner = this;

                }
                catch
                {

                }
                
                pleaseWait.Show();
               });
                
            // Every slot is torn down before detection so that stale handles, handlers and display
            // values cannot survive a re-scan.
            for (uint i = 0; i < 4; i++)
            {
                switch (i)
                {
                    case 0:
                        // The handler stored by the previous call is removed; on the first call
                        // the stored entry is null and removing it has no effect.
                        FTDIDataReceived0 -= ftdiReceivedHandlers[0];
                        break;
                    case 1:
                        FTDIDataReceived1 -= ftdiReceivedHandlers[1];
                        break;
                    case 2:
                        FTDIDataReceived2 -= ftdiReceivedHandlers[2];
                        break;
                    case 3:
                        FTDIDataReceived3 -= ftdiReceivedHandlers[3];
                        break;
                }
                // The status starts as OK, so a Close that throws is swallowed and is not reported
                // as a close error below.
                FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

                try
                {
                    ftStatus = ftdi[i].Close();
                }
                catch
                {
                }
                // The slot is marked disconnected and its display fields are cleared whether or
                // not Close succeeded.
                blnCubicleconnected[i] = false;
                switch (i)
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
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    WriteToConsole("[COM_Initialization] Device " + i.ToString() + " gave error in closing!!!");
                }
            }
            // Clearing the flag here means the detection branch is taken; the flag becomes true
            // again only when some opened device passes its line-status check.
            blnFTDIInitialized = false;
            if (blnFTDIInitialized == false)
            {
                List<string> strSerialList = new List<string>();
                long mytime1;
                uint uintFTDIDevicesFoundCount = 0;
                int intDeviceNewIndex = 0;
                uint ftdeviceCount;
                // Found flags are reset for all four slots so that only devices seen in this scan
                // are opened below.
                for (uint i = 0; i < 4; i++)
                {
                    blnFoundDevice[i] = false;
                }
                Application.Current.Dispatcher.Invoke(() => {
                    txbMessageBar.Text = "Detecting Cubicles, please wait...";
                });
                // DoEvents is called after the message bar update so the text can show before the
                // enumeration blocks.
                DoEvents();
                // Find all supported connected FTDI devices
                mytime1 = DateTime.Now.Ticks;
                // Get device count and list of all devices connected
                 
                ftdeviceCount = GetFTDeviceCountAndList();
                // Ticks are 100 ns units, so dividing the tick difference by 10000 gives the
                // elapsed time in milliseconds.
                WriteToConsole("[COM_Initialization] Device Count is " + ftdeviceCount.ToString()
                    + " in " + ((DateTime.Now.Ticks - mytime1) / 10000).ToString() + "s");

                if (ftdeviceCount > 0)
                {
                    // The first pass collects the serials of every attached supported device, so
                    // that the slot reclaim below can tell which mapped serials are now absent.
                    for (uint i = 0; i < ftdeviceCount; i++)
                    {
                        string mydesc = GetFTDeviceDescriptionFromList(i);
                        string myserial = GetFTDeviceSerialNumberFromList(i);
                        for (int j = 0; j < strSupportedDevices.Length; j++)
                        {
                            if (mydesc == strSupportedDevices[j])
                            {
                                strSerialList.Add(myserial);
                            }
                        }
                    }

                    // The second pass gives each supported device a slot: its saved slot if
                    // FindDeviceIndex knows the serial, otherwise the first empty mapping,
                    // otherwise a slot whose saved serial is not attached now.
                    for (uint i = 0; i < ftdeviceCount; i++)
                    {
                        string mydesc = GetFTDeviceDescriptionFromList(i);
                        string myserial = GetFTDeviceSerialNumberFromList(i);
                        for (int j = 0; j < strSupportedDevices.Length; j++)
                        {
                            if (mydesc == strSupportedDevices[j])
                            {
                                intDeviceNewIndex = FindDeviceIndex(myserial);
                                
                                // If not found in supported device list
                                if (intDeviceNewIndex == -1)
                                {
                                    for (int k = 0; k < 4; k++)
                                    {
                                        // An empty string marks a free mapping slot; the new
                                        // serial takes it and the updated mapping is saved at
                                        // once, so the slot persists across runs.
                                        if (FTDIdeviceMappings[k] == "")
                                        {
                                            intDeviceNewIndex = k;
                                            FTDIdeviceMappings[k] = myserial;
                                            SaveMappingsToFile(FTDIdeviceMappings);
                                            break;
                                        }
                                    }
                                    // in case no slots currently available, we find slots that should be open (not currently detected in FTDI list) and  erase the old. 
                                    if (intDeviceNewIndex == -1)
                                    {
                                        // Reclaim example: mappings A, B, C, D and attached
                                        // serials A, B, E. E is unknown and no slot is empty, C is
                                        // not in strSerialList, so E takes slot 2 and replaces C.
                                        for (int k = 0; k < 4; k++)
                                        {
                                            if (FTDIdeviceMappings[k] != "")
                                            {
                                                if (!strSerialList.Contains(FTDIdeviceMappings[k]))
                                                {
                                                    intDeviceNewIndex = k;
                                                    FTDIdeviceMappings[k] = myserial;
                                                    SaveMappingsToFile(FTDIdeviceMappings);
                                                    break;
                                                }

                                            }
                                        }
                                    }
                                    }
                                // If all four mappings hold serials that are still attached, the
                                // device gets no slot; it is logged and skipped, and the scan
                                // moves on to the next device.
                                if (intDeviceNewIndex == -1)
                                {
                                    WriteToConsole("[COM_Initialization] No free slot for device " + myserial);
                                    break;
                                }
                                // Each slot records the enumeration index of its device, because
                                // the open step below opens by that index rather than by serial
                                // number.
                                mySerialDescriptions[intDeviceNewIndex] = mydesc;
                                mySerialNumbers[intDeviceNewIndex] = myserial;
                                blnFoundDevice[intDeviceNewIndex] = true;
                                intFTDIDeviceIndex[intDeviceNewIndex] = (int)i;
                                // Leaving the inner loop after the first match means a device is
                                // handled only once, even if its description appears more than
                                // once in strSupportedDevices.
                                break;
                            }
                        }
                    }
                }
                // Iterate over FTDI Devices to see if we can open and connect. If any device has issue, the mainwindow properties will be set to not connected later on.
                for (uint i = 0; i < 4; i++)
                {
                    // Every one of the four handles is reset and cycled before the found check,
                    // whether or not a device was mapped to that slot.
                    ftdi[i].ResetPort();
                    ftdi[i].CyclePort();
                    if (blnFoundDevice[i])
                    {

                        // Start using found active use Strings.
                        bool blnError = false;

                        mytime1 = DateTime.Now.Ticks;

                        // Each configuration step below logs its time, and any failure sets
                        // blnError, but the later steps still run; only at the end is the slot
                        // marked disconnected.
                        if (ftdi[i].OpenByIndex((uint)intFTDIDeviceIndex[i]) == FTDI.FT_STATUS.FT_OK)
                        {
                            blnDeviceIsConnected[i] = true;
                            WriteToConsole("[COM_Initialization] Device " + i.ToString() + " is connected. OpenByIndex "
                                + " in " + ((DateTime.Now.Ticks - mytime1) / 10000).ToString());
                            byte getStatus = 0;
                            mytime1 = DateTime.Now.Ticks;
                            // A successful line-status read is what sets blnFTDIInitialized, so
                            // the method returns true if at least one opened device passed this
                            // check, even when a later setting fails on that device.
                            if (ftdi[i].GetLineStatus(ref getStatus) != FTDI.FT_STATUS.FT_OK)
                            {
                                WriteToConsole("[COM_Initialization] Device " + i.ToString()
                                    + " GetDeviceStatus Error "
                                    + " in " + ((DateTime.Now.Ticks - mytime1) / 10000).ToString());
                                blnError = true;
                            }
                            else
                            {
                                WriteToConsole("[COM_Initialization] Device " + i.ToString()
                                    + " GetDeviceStatus OK "
                                    + " in " + ((DateTime.Now.Ticks - mytime1) / 10000).ToString());
                                blnDeviceIsConnected[i] = true;
                                blnFTDIInitialized = true;
                            }
                            // Set latency timer - important to specify 16 for faster data response
                            mytime1 = DateTime.Now.Ticks;
                            // A 16 ms latency timer makes the chip pass small received packets to
                            // the host sooner than a longer timer would.
                            FTDI.FT_STATUS ftStatus1 = ftdi[i].SetLatency(16);
                            WriteToConsole("[COM_Initialization] Device " + i.ToString()
                                    + " SetLatency"
                                    + " in " + ((DateTime.Now.Ticks - mytime1) / 10000).ToString());
                            if (ftStatus1 != FTDI.FT_STATUS.FT_OK)
                            {
                                WriteToConsole("[COM_Initialization] Error setting latency");
                                blnError = true;
                            }
                            // Set baud rate
                            mytime1 = DateTime.Now.Ticks;
                            // The baud rate comes from the caller; the default is 256000.
                            FTDI.FT_STATUS ftStatus2 = ftdi[i].SetBaudRate((uint)baudRate);
                            WriteToConsole("[COM_Initialization] Device " + i.ToString()
                                        + " SetBaudRate"
                                        + " in " + ((DateTime.Now.Ticks - mytime1) / 10000).ToString());
                            if (ftStatus2 != FTDI.FT_STATUS.FT_OK)
                            {
                                WriteToConsole("[COM_Initialization] Error setting baud rate");
                                blnError = true;
                            }
                            // Set flow control to none
                            mytime1 = DateTime.Now.Ticks;
                            // No handshaking is used, so the two flow-control characters are
                            // passed as zero.
                            FTDI.FT_STATUS ftStatus3 = ftdi[i].SetFlowControl((ushort)FTDI.FT_FLOW_CONTROL.FT_FLOW_NONE, 0x0, 0x0);
                            WriteToConsole("[COM_Initialization] Device " + i.ToString()
                                        + " SetFlowControl"
                                        + " in " + ((DateTime.Now.Ticks - mytime1) / 10000).ToString());
                            if (ftStatus3 != FTDI.FT_STATUS.FT_OK)
                            {
                                WriteToConsole("[COM_Initialization] Error setting flow control");
                                blnError = true;
                            }
                            // Set data characteristics - Data bits, Stop bits, Parity
                            mytime1 = DateTime.Now.Ticks;
                            // The line is set to 8 data bits, 1 stop bit and no parity.
                            FTDI.FT_STATUS ftStatus4 = ftdi[i].SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE);
                            WriteToConsole("[COM_Initialization] Device " + i.ToString()
                                        + " SetDataCharacteristics"
                                        + " in " + ((DateTime.Now.Ticks - mytime1) / 10000).ToString());
                            if (ftStatus4 != FTDI.FT_STATUS.FT_OK)
                            {
                                WriteToConsole("[COM_Initialization] Error setting data characteristics");
                                blnError = true;
                            }
                            // Set timeout of read = 0 and write = 0 (unlimited)
                            mytime1 = DateTime.Now.Ticks;
                            // Zero read and write timeouts are used, as the comment above states:
                            // reads and writes are not timed out.
                            FTDI.FT_STATUS ftStatus5 = ftdi[i].SetTimeouts(0, 0);
                            WriteToConsole("[COM_Initialization] Device " + i.ToString()
                                        + " SetTimeouts"
                                        + " in " + ((DateTime.Now.Ticks - mytime1) / 10000).ToString());

                            if (ftStatus5 != FTDI.FT_STATUS.FT_OK)
                            {
                                WriteToConsole("[COM_Initialization] Error setting comm timeouts");
                                blnError = true;
                            }
                            // Install port listener
                            evHandle[i] = new EventWaitHandle(false, EventResetMode.ManualReset, "EventVaitHandle" + i.ToString());
                            mytime1 = DateTime.Now.Ticks;
                            // The chip signals this slot's wait handle whenever a character
                            // arrives, and PortListener waits on that same handle before raising
                            // the slot's data event.
                            ftdi[i].SetEventNotification(FTDI.FT_EVENTS.FT_EVENT_RXCHAR, evHandle[i]);
                            WriteToConsole("[COM_Initialization] Device " + i.ToString()
                                        + " SetEventNotification"
                                        + " in " + ((DateTime.Now.Ticks - mytime1) / 10000).ToString());

                            switch (i)
                            {
                                case 0:
                                    // The chained assignment stores the exact delegate that is
                                    // subscribed, so the next call can unsubscribe it; a new
                                    // lambda would not compare equal to it and could not be
                                    // removed.
                                    FTDIDataReceived0 += ftdiReceivedHandlers[0] = new EventHandler((s, e) => FTDI_DataReceived(s, e, 0));
                                    break;
                                case 1:
                                    FTDIDataReceived1 += ftdiReceivedHandlers[1] = new EventHandler((s, e) => FTDI_DataReceived(s, e, 1));
                                    break;
                                case 2:
                                    FTDIDataReceived2 += ftdiReceivedHandlers[2] = new EventHandler((s, e) => FTDI_DataReceived(s, e, 2));
                                    break;
                                case 3:
                                    FTDIDataReceived3 += ftdiReceivedHandlers[3] = new EventHandler((s, e) => FTDI_DataReceived(s, e, 3));
                                    break;
                            }
                        }
                        else
                        {
                            WriteToConsole("[COM_Initialization] Device " + i.ToString() +
                                " ERROR. OpenBySerialNumber "+
                                " in " + ((DateTime.Now.Ticks - mytime1) / 10000).ToString());
                            blnError = true;
                        }
                        // On any failure the slot is marked disconnected and its display is
                        // refreshed on the UI thread, then the chart visibility is updated for
                        // that slot.
                        if (blnError)
                        {
                            WriteToConsole("[COM_Initialization] had an error");
                            blnDeviceIsConnected[i] = false;
                            switch (i)
                            {
                                case 0:
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        CPD1.IsConnected = false;
                                        CPD1.InvalidateVisual();
                                    });
                                    break;
                                case 1:
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        CPD2.IsConnected = false;
                                        CPD2.InvalidateVisual();
                                    });
                                    break;
                                case 2:
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        CPD3.IsConnected = false;
                                        CPD3.InvalidateVisual();
                                    });
                                    break;
                                case 3:
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        CPD4.IsConnected = false;
                                        CPD4.InvalidateVisual();
                                    });
                                    break;
                            }
                            // We hide the chart when it isn't connected                                
                            Dispatcher.Invoke(() =>
                            {
                                SetChartVisibility("CheckCubiclesConnectionHandler", myViewModel.IsCalibratingScale, (int)i, myViewModel.UseGainOffsetControl);
                            });
                        }
                    }
                }
                // Send a stop data request message in case cubicle was left in data request mode
                byte[] cmdBuf = new byte[5];
                // A broadcast stop-request packet goes to every connected cubicle; its length and
                // checksum bytes are filled in by SendMessage.
                cmdBuf[0] = (byte)PKT_DEST.BCAST;       //0x5
                cmdBuf[1] = (byte)STARTLE_MSG_ID.RQST;  //0xD
                cmdBuf[2] = 0;                          //will be updated by SendMessage
                cmdBuf[3] = 0;
                cmdBuf[4] = 0;
                SendMessage(cmdBuf, "COM_Initialization.DataRqstStartStop_pkt", 5);

                // The half-second pause gives the cubicles time to act on the request before the
                // receive buffers are discarded.
                Thread.Sleep(500);

                // dump rx buffers
                for (int i = 0; i < 4; i++)
                {
                    // Only connected slots are purged, but every slot's receive buffer pointer is
                    // reset so that parsing starts from empty.
                    if (blnDeviceIsConnected[i])
                    {
                        ftdi[i].Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                    }
                    rxBufPtr[i] = 0;
                }
                // The message bar is cleared once detection is over.
                Application.Current.Dispatcher.Invoke(() => {
                    txbMessageBar.Text = "";
                });

            }
            else
            {
                // Check if FTDIs are still working, if not then they become disconnected.
                for (int i = 0; i < 4; i++)
                {
                    byte FT_Status = 0;
                    if (blnDeviceIsConnected[i] && ftdi[i].GetLineStatus(ref FT_Status) != FTDI.FT_STATUS.FT_OK)
                    {
                        WriteToConsole("[COM_Initialization] FTDI " + i.ToString() + " is in error! Disabling");
                        blnDeviceIsConnected[i] = false;
                    }
                }
            }
            // Now poll all data that is in the buffer for all cubicles
            intPolledCubicle = 0;
            // The flags are reset before polling restarts, so the wait loop below sees only the
            // result of this round.
            blnPolledAll = false;
            if (blnWasPolling == true)
            {
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!! WAS POLLING");
            }
            Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!! START POLLING");
            // Polling is started here even if it was stopped on entry, because the cubicles are
            // polled to read back their serial numbers.
            StartCubiclesPoll();

            // COM Initialization will poll any Cubicles connected to get their serial numbers
            do
            {
                // DoEvents keeps the UI responsive while waiting; there is no time limit, so the
                // call returns only once blnPolledAll becomes true.
                DoEvents();
                Thread.Sleep(100);
            } while (blnPolledAll == false);
            Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!! POLLED ALL");

            // Polling that was running on entry is left running; otherwise it is stopped again.
            if (!blnWasPolling)
            {
                Console.WriteLine("!!!!!!!!!!!!!!!!!!!!!!! STOP POLLING");
                StopCubiclesPoll();
            }
            // The wait window is closed on the UI thread just before the result is returned.
            Application.Current.Dispatcher.Invoke(() => {
                pleaseWait.Close();
            });
            return blnFTDIInitialized;
        }

        /// <summary>
        /// Reads the device count from ftdiMaster without refreshing deviceList or the cached
        /// uintFTDIdevCount.
        /// </summary>
        private uint GetFTDeviceCount()
        {
            uint ftdiDeviceCount = 0;
            // This function should not be called until ftdiMaster is closed to avoid conflicts with other ftdi objects being created.
            ftdiMaster.GetNumberOfDevices(ref ftdiDeviceCount);

            return ftdiDeviceCount;
        }
        /// <summary>
        /// Closes ftdiMaster first, then reads the device count and fills deviceList. The count is
        /// cached in uintFTDIdevCount, which bounds the two list getters below, so this must run
        /// before they are used.
        /// </summary>
        public uint GetFTDeviceCountAndList()
        {
            uint ftdiDeviceCount = 0;


            ftdiMaster.Close();
            deviceList.Initialize();
            // This function should not be called until ftdiMaster is closed to avoid conflicts with other ftdi objects being created.   
            ftdiMaster.GetNumberOfDevices(ref ftdiDeviceCount);
            uintFTDIdevCount = ftdiDeviceCount;
            // Once we have count we can load device info list

            ftdiMaster.GetDeviceList(deviceList);
            return ftdiDeviceCount;
        }



        /// <summary>
        /// Returns the description of the listed device at the given enumeration index, or an empty
        /// string if the index is at or above the cached count or the entry is null.
        /// </summary>
        private string GetFTDeviceDescriptionFromList(uint uintIndex)
        {
            string mydesc = "";
            if (uintIndex < uintFTDIdevCount)
            {
                if (deviceList[uintIndex] != null)
                {
                    mydesc = deviceList[uintIndex].Description;
                }
            }
            return mydesc;
        }
        /// <summary>
        /// Returns the serial number of the listed device the same way, with the same empty-string
        /// result for an out-of-range index or a null entry.
        /// </summary>
        private string GetFTDeviceSerialNumberFromList(uint uintIndex)
        {
            string mysernum = "";
            if (uintIndex < uintFTDIdevCount)
            {
                if (deviceList[uintIndex] != null)
                {
                    mysernum = deviceList[uintIndex].SerialNumber;
                }
            }
            return mysernum;
        }


        /// <summary>
        /// Runs on its own thread for one slot. It blocks on the slot's wait handle and, on each
        /// signal, raises that slot's data event, until StopListening sets the done flag.
        /// </summary>
        private void PortListener(int intDevice)
        {
            // The thread is named only if it has no name yet, because a thread's name can be set
            // only once.
            if (Thread.CurrentThread.Name == null)
            {
                Thread.CurrentThread.Name = "PortListener" + intDevice.ToString();
            }

            while (true)
            {
                evHandle[intDevice].WaitOne();

                // The done flag is checked after each wake-up, so a Set from StopListening ends
                // the loop instead of raising the event.
                if (_FTDIdone[intDevice])
                {
                    break;
                }
                // The event is copied to a local before the null check so that a handler removed
                // between the check and the call cannot cause a null invocation.
                EventHandler eventHandler = null;
                switch (intDevice)
                {
                    case 0:
                        eventHandler = FTDIDataReceived0;
                        break;
                    case 1:
                        eventHandler = FTDIDataReceived1;
                        break;
                    case 2:
                        eventHandler = FTDIDataReceived2;
                        break;
                    case 3:
                        eventHandler = FTDIDataReceived3;
                        break;
                }
                if (eventHandler != null)
                {
                    eventHandler(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The done flag is cleared before the thread starts, so the new listener does not exit on
        /// its first wake-up. The thread is not marked background, so StopListening is what lets it
        /// end.
        /// </summary>
        public void StartListening(int intDevice)
        {
            _FTDIdone[intDevice] = false;
            new Thread(() => { PortListener(intDevice); }).Start();
        }

        public void StopListening(int intDevice)
        {
            // The flag must be set before the handle is signalled; otherwise the listener could
            // wake, see the flag still false, and wait again.
            _FTDIdone[intDevice] = true;
            evHandle[intDevice].Set();
        }

        /// <summary>
        /// Writes the XOR of bytes 0 to length-2 into byte length-1. Example: length 4 with bytes
        /// 0x01, 0x02, 0x03 stores 0x01^0x02^0x03 = 0x00 at index 3. Bytes past the packet length
        /// are not included, even when the array is longer.
        /// </summary>
        private void PutCRC(byte[] buf, int length)
        {
            // NOTE: I can't use length-1 here because sometimes, in Rx, I had to leave bytes in the Rx Buffer and this would include the old Rx buffer in the CRC calculation.

            int arrayLength = length - 1; // We need to limit the crc to the true packet length regardless if the array is larger
            buf[(arrayLength)] = 0;
            for (int i = 0; i < (arrayLength); i++)
            {
                buf[(arrayLength)] ^= buf[i];
            }
        }

        /// <summary>
        /// Frames and sends one packet. Byte 0 holds the destination on entry, byte 2 receives the
        /// length and the last byte receives the checksum, so the buffer must be at least
        /// packetLength bytes and packetLength must fit in a byte.
        /// </summary>
        private void SendMessage(byte[] sendBuf, string messageDesc, int packetLength, bool forceTx = false)
        {
            // The destination is read before byte 0 is overwritten, because non-broadcast packets
            // go out with FROM_HOST in that position.
            int intDest = sendBuf[0];
            if (sendBuf[0] != (byte)PKT_DEST.BCAST) { sendBuf[0] = (byte)PKT_DEST.FROM_HOST; }

            sendBuf[2] = (byte)packetLength;
            // The checksum is computed after the header bytes are rewritten, so it covers the
            // bytes actually sent, not counting the leading 0x8F byte.
            PutCRC(sendBuf, packetLength);

            if (blnCommsEnabled == true)
            {
                uint uintTxCount = 0;
                // v2p2 - We add a dummy byte to the beginning so that writes can happen of 1-64 bytes (otherwise 1 byte messages would never be transmitted).
                // This is due to a bug in v2p1 firmware. Also, we do CRC calcs on local buffer only so the LastSentect to compare sent messages still works for now.
                byte[] sendBufDummy = new byte[packetLength + 1];
                // The prefixed byte makes the write one longer than the packet; example: a 5-byte
                // packet is written as 6 bytes.
                sendBufDummy[0] = 0x8F;

                for (int i = 0; i < packetLength; i++)
                {
                    sendBufDummy[i + 1] = sendBuf[i];
                }

                if (intDest == (byte)PKT_DEST.BCAST)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (blnDeviceIsConnected[i])
                        {
                            ftdi[i].Write(sendBufDummy, packetLength + 1, ref uintTxCount);
                            WriteToConsole("[SendMessage] " + messageDesc + "     FTDI[" + i.ToString() + "]: "
                                            + i.ToString() + " -> " + BitConverter.ToString(sendBufDummy) + " <- "
                                            + "TX bytes: " + uintTxCount.ToString());
                        }
                    }
                }
                else
                {
                    // Cubicle destinations start at 1, so destination 3 writes to ftdi[2]; a
                    // non-broadcast destination must be 1 to 4 to index the four handles.
                    int intcubicle = intDest - 1;
                    // forceTx lets a packet go to a slot that is not marked connected.
                    if (blnDeviceIsConnected[intcubicle] | forceTx)
                    {
                        ftdi[intcubicle].Write(sendBufDummy, packetLength + 1, ref uintTxCount);
                        WriteToConsole("[SendMessage] " + messageDesc + "     FTDI[" + intcubicle.ToString() + "]: "
                                        + intcubicle.ToString() + " -> " + BitConverter.ToString(sendBufDummy) + " <- "
                                        + "TX bytes: " + uintTxCount.ToString());
                    }
                }
            }

            // The framed packet, without the prefix byte, is kept in LastSent_pkt even when comms
            // are disabled, and the method then sleeps for MIN_PEAK_TO_PEAK milliseconds before
            // returning.
            Array.Copy(sendBuf, LastSent_pkt, packetLength);

            // Wait for just a smidge as there's a few microseconds delay between cubicle host com messages that can cause problems.
            Thread.Sleep(MIN_PEAK_TO_PEAK);
        }
    }
}
