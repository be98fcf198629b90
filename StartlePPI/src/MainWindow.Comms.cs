/*
 * The main window's packets to the cubicle boards and the polling timer around them. The packet
 * layouts are written down in Classes/CubiclePackets.cs.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FTD2XX_NET;
using MahApps.Metro.Controls;
using ScratchNet;
using StartlePPI.Classes;
using StartlePPI.ViewModel;
using StartlePPI.Video;
using static StartlePPI.Classes.CubiclePackets;

namespace StartlePPI
{
    public partial class MainWindow : MetroWindow
    {
        private static readonly string MappingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FTDIMappings.txt");

        /// <summary>
        /// Sends the run's outputs to every cubicle, with the current stimulus when blnStimulus is
        /// set. Returns whether communications are on, that is whether the packet went out.
        /// </summary>
        private bool PrepareAndSendPacketToMicro(bool blnStimulus)
        {
            var vm = myViewModel;
            var s = vm.CurrentStimulus ?? new StartleStimuli();
            byte[] pkt = NewOutputPacket(0x05,
                Flags(vm.RunFanActive, vm.RunAuxActive, vm.RunIrLightActive, vm.RunVisLightActive,
                      vm.RunWNoiseActive, vm.RunToneActive, vm.RunRecordingActive, blnStimulus),
                vm.RunIrLightIntensity, vm.RunVisLightIntensity);
            PutWord(pkt, 6, vm.RunWNoiseAmplitude);
            PutWord(pkt, 8, vm.RunToneAmplitude);
            PutWord(pkt, 10, vm.RunToneFrequency);
            if (blnStimulus) PutStimulus(pkt, s);
            if (blnStimulus && _protocolRunning)
                VideoManager.StartClips(s, vm.RunPreRecording, vm.RunPreRecording + s.PrePulseDuration + s.IPIduration + s.PulseDuration + vm.RunCaptureWindow);
            SendMessage(pkt, "PrepareAndSendPacketToMicro", pkt.Length);
            return blnCommsEnabled;
        }

        /// <summary>Sends the recording settings of the run to every cubicle.</summary>
        private void PrepareAndSendSettingPacket()
        {
            byte[] pkt = new byte[12];
            pkt[0] = 0x05;
            pkt[1] = 0x0C;
            PutWord(pkt, 3, myViewModel.RunCaptureWindow);
            PutWord(pkt, 5, myViewModel.RunPreRecording);
            pkt[7] = (byte)myViewModel.RunPeak2PeakDistance;
            PutWord(pkt, 8, myViewModel.RunDetectionTimeout);
            pkt[10] = (byte)(myViewModel.UseGainOffsetControl ? 1 : 0);
            SendMessage(pkt, "PrepareAndSendSettingPacket", pkt.Length);
        }

        private byte[] RxBuffer(int cubicle) => new[] { rxBuffer0, rxBuffer1, rxBuffer2, rxBuffer3 }[cubicle];

        /// <summary>Appends what a cubicle's FTDI unit has received to that cubicle's buffer.</summary>
        private void FTDI_DataReceived(object sender, EventArgs e, int cubicle)
        {
            uint available = 0, read = 0;
            if (ftdi[cubicle].GetRxBytesAvailable(ref available) != FTDI.FT_STATUS.FT_OK || available == 0) return;
            var buffer = RxBuffer(cubicle);
            var data = new byte[available];
            ftdi[cubicle].Read(data, available, ref read);
            if (rxBufPtr[cubicle] + read > buffer.Length) rxBufPtr[cubicle] = 0;
            Array.Copy(data, 0, buffer, rxBufPtr[cubicle], read);
            rxBufPtr[cubicle] += (int)read;
            WriteToConsole("[FTDI_DataReceived] <" + cubicle + "> RX: " + BitConverter.ToString(data, 0, (int)read));
        }

        /// <summary>
        /// After a recorded stimulus: turns the trial data of each connected cubicle of the run group
        /// into a Results row of the session, with the cubicle's animal, treatment and stage.
        /// </summary>
        private void StoreTrialResults()
        {
            var s = myViewModel.CurrentStimulus;
            var trials = ExperimentSession.MyExperiment?.ExperimentDS.Tables["Trials"];
            using (var con = OpenDb())
                for (int i = 0; i < 4; i++)
                {
                    if (!blnDeviceIsConnected[i] || i >= _runLanes) continue;
                    short[] samples = null;
                    try
                    {
                        samples = TrialData.ParseFor(s, RxBuffer(i), rxBufPtr[i]);
                    }
                    catch (InvalidDataException ex)
                    {
                        WriteToConsole("[StoreTrialResults] <" + i + "> " + ex.Message);
                    }
                    rxBufPtr[i] = 0;
                    if (samples == null)
                    {
                        WriteToConsole("[StoreTrialResults] <" + i + "> no trial data for stimulus " + s.Progressive);
                        continue;
                    }
                    var row = TrialData.FromStimulus(s);
                    row.Cubicle = i + 1;
                    row.SessionId = row.ExperimentName = FilePath.CurrentSessionName;
                    row.ProtocolName = myViewModel.RunProtocolName;
                    row.StepName = myViewModel.RunCurrentStepName;
                    row.TreatmentId = myViewModel.Treatment[i];
                    row.StageId = myViewModel.Stage[i];
                    int.TryParse(myViewModel.Trial[i], out int trial);
                    row.Trial = trial;
                    int index = _runGroup * _runLanes + i;
                    if (trials != null && index < trials.Rows.Count)
                    {
                        row.AnimalId = trials.Rows[index]["AnimalID"].ToString();
                        row.AnimalGender = trials.Rows[index]["AnimalGender"].ToString();
                        row.AnimalColor = trials.Rows[index]["AnimalColor"].ToString();
                        int.TryParse(trials.Rows[index]["AnimalWeight"].ToString(), out int weight);
                        row.AnimalWeight = weight;
                    }
                    row.EnvFanActive = myViewModel.RunFanActive;
                    row.EnvAuxActive = myViewModel.RunAuxActive;
                    row.EnvIRLightActive = myViewModel.RunIrLightActive;
                    row.EnvIRLightIntensity = myViewModel.RunIrLightIntensity;
                    row.EnvVisLightActive = myViewModel.RunVisLightActive;
                    row.EnvVisLightIntensity = myViewModel.RunVisLightIntensity;
                    row.EnvWhiteNoiseActive = myViewModel.RunWNoiseActive;
                    row.EnvWNIntensity = myViewModel.RunWNoiseAmplitude_dB;
                    row.PreRecording = myViewModel.RunPreRecording;
                    row.DetectionTimeout = myViewModel.RunDetectionTimeout;
                    row.PeakToPeak = myViewModel.RunPeak2PeakDistance;
                    row.ScaleGain = myViewModel.AccGain[i];
                    row.ScaleOffset = myViewModel.AccOffset[i];
                    TrialData.Compute(row, samples, myViewModel.RunPreRecording, TrialData.PulseOnset(s, myViewModel.RunPreRecording), myViewModel.RunDetectionTimeout);
                    TrialData.Insert(con, row);
                    VideoManager.SubmitTrace(i, s.Progressive, samples, row.Thr_down, row.Thr_up);
                }
        }

        private void StartCubiclesPoll()
        {
            blnCheckCubiclesActive = true;
            if (tmrCheckCubiclesConnection == null)
                tmrCheckCubiclesConnection = new Timer(CheckCubiclesConnectionHandler, null, lngTimerInterval_ms, lngTimerInterval_ms);
            else
                tmrCheckCubiclesConnection.Change(lngTimerInterval_ms, lngTimerInterval_ms);
        }

        /// <summary>Stops polling and waits for a poll that is under way to finish.</summary>
        private void StopCubiclesPoll()
        {
            blnCheckCubiclesActive = false;
            lock (_locker) tmrCheckCubiclesConnection?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>Keeps the serial number of the FTDI unit of each cubicle, one per line.</summary>
        private void SaveMappingsToFile(string[] mappings)
        {
            File.WriteAllLines(MappingsFile, mappings);
        }

        private void LoadMappingsFromFile()
        {
            if (!File.Exists(MappingsFile)) return;
            var lines = File.ReadAllLines(MappingsFile);
            for (int i = 0; i < 4; i++) FTDIdeviceMappings[i] = i < lines.Length ? lines[i].Trim() : "";
        }

        /// <summary>The cubicle slot saved for a serial number, or -1.</summary>
        private int FindDeviceIndex(string serialNumber)
        {
            return string.IsNullOrEmpty(serialNumber) ? -1 : Array.IndexOf(FTDIdeviceMappings, serialNumber);
        }

        /// <summary>
        /// Null when every connected cubicle runs the same firmware variant and version, else the
        /// message that tells the user which cubicles differ.
        /// </summary>
        private string CheckFirmwareVariants()
        {
            var connected = Enumerable.Range(0, 4).Where(i => blnCubicleconnected[i]).ToList();
            if (connected.Select(i => intFwVariant[i]).Distinct().Count() < 2 && connected.Select(i => dblFwVersion[i]).Distinct().Count() < 2)
                return null;
            return "The cubicles run different firmware:" + Environment.NewLine +
                   string.Join(Environment.NewLine, connected.Select(i => "Cubicle " + (i + 1) + ": " + dblFwVersion[i].ToString("0.00") + ".P" + intFwVariant[i])) +
                   Environment.NewLine + "Update them to the same firmware before a run.";
        }

        /// <summary>
        /// Reads the setup block of a cubicle's board (reply bytes 3-8: IR %, device id, speaker
        /// ramp, platform type, unified speaker, amplifier gain), or null when it does not answer.
        /// </summary>
        private byte[] ReadBoardSetup(int cubicle)
        {
            byte[] pkt = new byte[5];
            pkt[0] = (byte)(cubicle + 1);
            pkt[1] = 0x11;
            return Request(cubicle, pkt, 10, "ReadBoardSetup");
        }

        /// <summary>Sends pkt to one cubicle and returns its reply of replyLength bytes, or null when none came within 50 ms.</summary>
        private byte[] Request(int cubicle, byte[] pkt, int replyLength, string caller)
        {
            lock (_locker)
            {
                rxBufPtr[cubicle] = 0;
                ftdi[cubicle].Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                SendMessage(pkt, caller, pkt.Length, true);
                Thread.Sleep(50);
                uint available = 0, read = 0;
                var reply = new byte[replyLength];
                if (ftdi[cubicle].GetRxBytesAvailable(ref available) == FTDI.FT_STATUS.FT_OK && available >= replyLength
                    && ftdi[cubicle].Read(reply, (uint)replyLength, ref read) == FTDI.FT_STATUS.FT_OK && read == replyLength && reply[0] == 0x01)
                    return reply;
                return null;
            }
        }

        private void WriteBoardSetup(int cubicle, byte[] values)
        {
            byte[] pkt = new byte[10];
            pkt[0] = (byte)(cubicle + 1);
            pkt[1] = 0x12;
            Array.Copy(values, 0, pkt, 3, 6);
            lock (_locker) SendMessage(pkt, "WriteBoardSetup", pkt.Length, true);
        }

        /// <summary>Reads the IR light level that the board of a cubicle uses when idle.</summary>
        private void ReadBoardIrDefault(int cubicle)
        {
            var setup = ReadBoardSetup(cubicle);
            if (setup != null) _boardIrDefaultPct[cubicle] = Math.Min(100, (int)setup[3]);
        }

        private void ReadBoardIrDefaultAsync(int cubicle)
        {
            Task.Run(() => ReadBoardIrDefault(cubicle));
        }

        /// <summary>Sends pending idle lights now unless the poll, which sends them each tick, is on.</summary>
        internal void FlushIdleLightsSoon(int cubicle)
        {
            if (!blnCheckCubiclesActive) SendPendingIdleLights();
        }

        /// <summary>Sends the idle IR and visible light levels to each cubicle that has them pending.</summary>
        private void SendPendingIdleLights()
        {
            if (_protocolRunning) return;
            for (int i = 0; i < 4; i++)
            {
                if (!_idleLightsPending[i] || !blnCubicleconnected[i]) continue;
                _idleLightsPending[i] = false;
                byte[] pkt = NewOutputPacket((byte)(i + 1), Flags(false, false, _idleIrPct[i] > 0, _idleVisPct[i] > 0), _idleIrPct[i], _idleVisPct[i]);
                SendMessage(pkt, "SendPendingIdleLights", pkt.Length);
            }
        }

        /// <summary>After a run, each cubicle goes back to its board's IR level and no visible light.</summary>
        private void RestoreDefaultLightsAfterRun()
        {
            for (int i = 0; i < 4; i++)
            {
                _idleIrPct[i] = Math.Max(0, _boardIrDefaultPct[i]);
                _idleVisPct[i] = 0;
                _idleLightsPending[i] = true;
            }
            SendPendingIdleLights();
        }

        private static bool ColumnExists(string table, string column, SQLiteConnection con)
        {
            using (var cmd = new SQLiteCommand("PRAGMA table_info(" + table + ")", con))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                    if (string.Equals(reader["name"].ToString(), column, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Resets the stimulus that the next stimulus step fills.</summary>
        private void InitStimulusParameters()
        {
            myViewModel.CurrentStimulus = new StartleStimuli();
        }

        private int NextEventTakeChosen(int count) => _rng.Next(count);

        private void ShowNextEvent(string text) => Dispatcher.InvokeAsync(() => txtNextEvent.Text = text);

        private void NextEventEnter(Node node) => ShowNextEvent(node?.GetType().Name ?? "");

        private void NextEventBeforeIsi(Statement statement) => ShowNextEvent("Interval of " + statement?.GetType().Name);

        private void NextEventRandomizedNow(StartleStimuli stimulus) =>
            ShowNextEvent("Stimulus " + stimulus.Progressive + ": " + (ProgramInfoViewModel.StimulusType)stimulus.StimulusType);

        /// <summary>Redraws the panel of one cubicle, hiding it while that cubicle is not connected.</summary>
        private void SetChartVisibility(string caller, bool isCalibratingScale, int cubicle, bool useGainOffset, bool showNeutralZone)
        {
            var cpd = new[] { CPD1, CPD2, CPD3, CPD4 }[cubicle];
            cpd.Visibility = cpd.IsConnected || isCalibratingScale ? Visibility.Visible : Visibility.Collapsed;
            cpd.InvalidateVisual();
        }

        private void SetChartsVisibility(string caller, bool isCalibratingScale, bool useGainOffset, bool showNeutralZone, int cubicle)
        {
            for (int i = 0; i < 4; i++) SetChartVisibility(caller, isCalibratingScale, i, useGainOffset, showNeutralZone);
        }

        /// <summary>Clears the run's charts before a run.</summary>
        private void InitPlotCharts()
        {
            foreach (var plot in new[] { StartlePercentage, StartleDetail })
            {
                plot.Model?.Series.Clear();
                plot.InvalidatePlot(true);
            }
        }
    }
}
