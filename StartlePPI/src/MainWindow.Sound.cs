/*
 * The sounds that the sound check, calibration and verification windows play in one cubicle.
 *
 * Continuous sound (function 25, firmware 1.25 or later), 15 bytes, command 0x19, to one cubicle;
 * the connection poll sends it from BroadCastFC_pkt and then sets BlnBroadCastTestSentFC:
 *   [3] tone mode (255 plays, 0 stops)   [4] tone pot 0   [5] tone pot 1   [6-7] tone Hz
 *   [8] white noise mode (255 plays, 0 stops)   [9] noise pot 0   [10] noise pot 1
 *   [11] sound %   [12] noise %   [13] 1 when the percent values count (UseAmpliValuesPercent)
 * A level in dB becomes pots through the calibration table: the word's low byte is pot 0, its
 * high byte pot 1. Older boards play a sound check item as a pulse-alone stimulus of the
 * item's length, or, for a background item, as the run's background tone or noise.
 * The calibration windows' test packet (BroadCastTest_pkt) is an output packet to every cubicle
 * built from the view model's Test* values: pots (or the two amplifier values, or, while
 * verifying, the level in dB through the calibration table) as amplitude words, and a pulse as
 * long as the meter's integration time when TestPulseEnabled is set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using MahApps.Metro.Controls;
using ScratchNet;
using StartlePPI.Classes;
using StartlePPI.ViewModel;
using static StartlePPI.Classes.CubiclePackets;

namespace StartlePPI
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>Whether cubicle (0–3) is connected with a firmware that plays continuous sound.</summary>
        internal bool HasContinuousSound(int cubicle) => IsConnected(cubicle + 1) && dblFwVersion[cubicle] >= 1.25;

        /// <summary>Whether cubicle (1–4) is connected.</summary>
        private bool IsConnected(int cubicle) => cubicle >= 1 && cubicle <= 4 && blnDeviceIsConnected[cubicle - 1];

        /// <summary>
        /// Queues a continuous sound packet for cubicle (1–4), which the connection poll sends.
        /// False when that cubicle cannot play continuous sound.
        /// </summary>
        internal bool PrepareContinuousSound(int cubicle, byte toneMode, byte pot0, byte pot1, int frequency, byte wnMode = 0, byte wnPot0 = 0, byte wnPot1 = 0)
        {
            if (!HasContinuousSound(cubicle - 1)) return false;
            myViewModel.BlnBroadCastTestSentFC = false;
            QueueContinuousSound((byte)cubicle, toneMode, pot0, pot1, frequency, wnMode, wnPot0, wnPot1, 0, 0, false);
            return true;
        }

        /// <summary>Fills BroadCastFC_pkt; the address byte goes last, as it marks the packet pending.</summary>
        private void QueueContinuousSound(byte address, byte toneMode, int pot0, int pot1, int frequency, byte wnMode, int wnPot0, int wnPot1,
                                          int soundPct, int wnPct, bool percent)
        {
            BroadCastFC_pkt[1] = 0x19;
            BroadCastFC_pkt[3] = toneMode;
            BroadCastFC_pkt[4] = (byte)pot0;
            BroadCastFC_pkt[5] = (byte)pot1;
            PutWord(BroadCastFC_pkt, 6, frequency);
            BroadCastFC_pkt[8] = wnMode;
            BroadCastFC_pkt[9] = (byte)wnPot0;
            BroadCastFC_pkt[10] = (byte)wnPot1;
            BroadCastFC_pkt[11] = (byte)soundPct;
            BroadCastFC_pkt[12] = (byte)wnPct;
            BroadCastFC_pkt[13] = (byte)(percent ? 1 : 0);
            BroadCastFC_pkt[0] = address;
        }

        /// <summary>Waits up to 8 s for the poll to send the queued continuous sound.</summary>
        private bool ContinuousSoundSent()
        {
            for (int waited = 0; waited < 8000 && !myViewModel.BlnBroadCastTestSentFC; waited += 5) Thread.Sleep(5);
            return myViewModel.BlnBroadCastTestSentFC;
        }

        internal bool SoundCheckCanPlayContinuous(int cubicle, SoundCheckItem item) => HasContinuousSound(cubicle - 1);

        internal bool SoundCheckPlayContinuous(int cubicle, SoundCheckItem item)
        {
            ushort tone = item.IsPotLevel ? (ushort)Word(item.Pot1, item.Pot0) : CalibrationData.ConvertDecibelToWord(0, item.ToneDb, item.ToneFrequency, cubicle - 1);
            ushort noise = item.IsPotLevel ? tone : CalibrationData.ConvertDecibelToWord(0, item.WnDb, 0, cubicle - 1);
            return PrepareContinuousSound(cubicle, (byte)(item.HasTone ? 255 : 0), (byte)tone, (byte)(tone >> 8), item.ToneFrequency,
                                          (byte)(item.HasWhiteNoise ? 255 : 0), (byte)noise, (byte)(noise >> 8)) && ContinuousSoundSent();
        }

        /// <summary>Plays item for durationMs in cubicle (1–4); false when the cubicle is not connected.</summary>
        internal bool SoundCheckPlay(int cubicle, SoundCheckItem item, ushort durationMs)
        {
            if (!IsConnected(cubicle)) return false;
            ushort tone = CalibrationData.ConvertDecibelToWord(0, item.ToneDb, item.ToneFrequency, cubicle - 1), noise = CalibrationData.ConvertDecibelToWord(0, item.WnDb, 0, cubicle - 1);
            byte[] pkt;
            if (item.IsBackground)
            {
                pkt = NewOutputPacket((byte)cubicle, Flags(false, false, false, false, item.HasWhiteNoise, item.HasTone), 0, 0);
                PutWord(pkt, 6, noise);
                PutWord(pkt, 8, tone);
                PutWord(pkt, 10, item.ToneFrequency);
            }
            else
            {
                pkt = NewOutputPacket((byte)cubicle, 0x80, 0, 0);
                PutStimulus(pkt, new StartleStimuli
                {
                    StimulusType = (int)ProgramInfoViewModel.StimulusType.PULSE_ALONE,
                    PulseDuration = durationMs,
                    PulseSoundActive = item.HasTone,
                    PulseSoundAmplitude = tone,
                    PulseSoundFrequency = (ushort)item.ToneFrequency,
                    PulseWNoiseActive = item.HasWhiteNoise,
                    PulseWNoiseAmplitude = noise,
                });
            }
            SendMessage(pkt, "SoundCheckPlay", pkt.Length);
            return true;
        }

        /// <summary>Stops every sound of cubicle (1–4); false when the cubicle is not connected.</summary>
        internal bool SoundCheckSilence(int cubicle)
        {
            if (!IsConnected(cubicle)) return false;
            if (PrepareContinuousSound(cubicle, 0, 0, 0, 0)) ContinuousSoundSent();
            SendMessage(NewOutputPacket((byte)cubicle, 0, 0, 0), "SoundCheckSilence", 35);
            return true;
        }

        /// <summary>
        /// The sounds of the loaded protocol, one item for each different sound: the background tone
        /// and noise, and the prepulse and pulse sounds of the stimuli.
        /// </summary>
        private List<SoundCheckItem> SoundCheckItemsOfProtocol()
        {
            var items = new Dictionary<string, SoundCheckItem>();
            void Add(string role, bool background, int frequency, int toneDb, int wnDb)
            {
                string key = background + ";" + frequency + ";" + toneDb + ";" + wnDb;
                if (!items.ContainsKey(key)) items[key] = new SoundCheckItem(background, frequency, toneDb, wnDb);
                items[key].AddRole(role);
            }
            bool IsOn(object node, string name) => System.Convert.ToBoolean(node.GetType().GetProperty(name).GetValue(node));

            VisitProtocol(node =>
            {
                switch (node?.GetType().Name)
                {
                    case "ToneStart":
                        Add("Background tone", true, NodeValue(node, "ToneFrequency"), NodeValue(node, "Amplitude"), 0);
                        break;
                    case "WhiteNoiseStart":
                        Add("Background noise", true, 0, 0, NodeValue(node, "Amplitude"));
                        break;
                    case "PrepulsePulse":
                    case "PrePulseAlone":
                    case "PulseAlone":
                        foreach (var (role, prefix, frequency) in new[] { ("Prepulse", "PP", "PPSoundFrequency"), ("Pulse", "", "SoundFrequency") })
                        {
                            if (node.GetType().GetProperty(prefix + "Sound") == null) continue;
                            if (IsOn(node, prefix + "Sound")) Add(role, false, NodeValue(node, frequency), NodeValue(node, prefix + "SoundAmplitude"), 0);
                            if (IsOn(node, prefix + "WhiteNoise")) Add(role, false, 0, 0, NodeValue(node, prefix + "WNAmplitude"));
                        }
                        break;
                }
            });
            return items.Values.ToList();
        }

        /// <summary>Calls visit with each block of the loaded protocol, in the order a verification pass meets them.</summary>
        private void VisitProtocol(System.Action<object> visit)
        {
            var engine = new ExecutionEnvironment { IsVerifyOnly = true };
            engine.EnterNode += (s, e) => visit(e.Location);
            if (RunScriptEditor?.Script != null) engine.Execute(RunScriptEditor.Script);
        }

        /// <summary>A block's number input by its property name, as the run reads them.</summary>
        private static int NodeValue(object node, string name) => System.Convert.ToInt32(node.GetType().GetProperty(name).GetValue(node));

        /// <summary>The tone frequency of the loaded protocol's first background tone, which FC calibration uses; 3000 Hz without one.</summary>
        internal int FcToneCalibrationFrequency()
        {
            int frequency = 0;
            VisitProtocol(node =>
            {
                if (frequency == 0 && node?.GetType().Name == "ToneStart")
                    frequency = NodeValue(node, "ToneFrequency");
            });
            return frequency > 0 ? frequency : 3000;
        }

        /// <summary>
        /// The level codes of a PCM5102A sound generator, (low byte, high byte, expected dB) in
        /// ascending level, one a 0.05 dB step, on the same scale as the pots: full scale is
        /// 20·log10(5) + 120 dB.
        /// </summary>
        internal static List<(int, int, double)> BuildPcmSortedTable()
        {
            var table = new List<(int, int, double)>();
            var seen = new HashSet<int>();
            for (int code = 1; code < 0x10000; code++)
            {
                double db = 20.0 * System.Math.Log10(5.0 * code / 0xFFFF) + 120.0;
                if (seen.Add((int)System.Math.Round(db * 20))) table.Add((code & 0xFF, code >> 8, db));
            }
            return table;
        }

        private static int Word(int high, int low) => (high & 0xFF) << 8 | (low & 0xFF);

        /// <summary>Builds the calibration test packet from the Test* values; the poll sends it.</summary>
        private void FillCalibrationTestPacket()
        {
            var vm = myViewModel;
            bool envWn = vm.TestEnvWNoiseActive || vm.TestEnvWNoiseActiveAmpli1 || vm.TestEnvWNoiseActiveAmpli2 || vm.TestEnvWNoiseActive_dB;
            byte[] pkt = NewOutputPacket(0x05, Flags(vm.TestFanActive, vm.TestAuxOut1Active || vm.TestAuxOut2Active, vm.TestIrLightActive, vm.TestVisLightActive,
                                                     envWn, false, false, vm.TestPulseEnabled), 0, 0);
            PutWord(pkt, 6, vm.TestEnvWNoiseActive_dB ? CalibrationData.ConvertDecibelToWord(0, vm.TestEnvWNoiseAmplitude_dB, 0)
                          : vm.TestEnvWNoiseActiveAmpli1 || vm.TestEnvWNoiseActiveAmpli2 ? Word(vm.TestEnvWNoiseAmplitudeAmpli2Cal, vm.TestEnvWNoiseAmplitudeAmpli1Cal)
                          : Word(vm.TestEnvWNoiseAmplitudePot1Cal, vm.TestEnvWNoiseAmplitudePot0Cal));
            if (vm.TestPulseEnabled)
                PutStimulus(pkt, new StartleStimuli
                {
                    StimulusType = (int)ProgramInfoViewModel.StimulusType.PULSE_ALONE,
                    PulseDuration = vm.SlmIntegrationTime,
                    PulseSoundActive = vm.TestSoundActiveInPulse,
                    PulseSoundAmplitude = (ushort)(vm.IsVerify ? CalibrationData.ConvertDecibelToWord(0, vm.TestSoundAmplitude_dB, vm.TestSoundFrequencyCal)
                        : vm.TestSoundAmplitudeAmpli1Cal != 0 || vm.TestSoundAmplitudeAmpli2Cal != 0 ? Word(vm.TestSoundAmplitudeAmpli2Cal, vm.TestSoundAmplitudeAmpli1Cal)
                        : Word(vm.TestSoundAmplitudePot1Cal, vm.TestSoundAmplitudePot0Cal)),
                    PulseSoundFrequency = (ushort)vm.TestSoundFrequencyCal,
                    PulseWNoiseActive = vm.TestWNActiveInPulse,
                    PulseWNoiseAmplitude = (ushort)(vm.TestWNAmplitudeAmpli1Cal != 0 || vm.TestWNAmplitudeAmpli2Cal != 0 ? Word(vm.TestWNAmplitudeAmpli2Cal, vm.TestWNAmplitudeAmpli1Cal)
                        : Word(vm.TestWNAmplitudePot1Cal, vm.TestWNAmplitudePot0Cal)),
                    PulseLightActive = vm.TestLightActive,
                    PulseAirPuffActive = vm.TestAirPuffActive,
                    PulseOut1Active = vm.TestAuxOut1Active,
                });
            System.Array.Copy(pkt, 1, BroadCastTest_pkt, 1, pkt.Length - 1);
            BroadCastTest_pkt[0] = pkt[0];
        }

        /// <summary>Builds the continuous sound packet for every cubicle from the TestFC* values; the poll sends it.</summary>
        private void FillFCCalibrationPacket()
        {
            var vm = myViewModel;
            QueueContinuousSound(0x05, (byte)(vm.TestFCSoundActive ? 255 : 0), vm.TestFCSoundAmplitudePot0Cal, vm.TestFCSoundAmplitudePot1Cal, vm.TestSoundFrequencyCal,
                                 (byte)(vm.TestFCWNoiseActive ? 255 : 0), vm.TestFCWNoiseAmplitudePot0Cal, vm.TestFCWNoiseAmplitudePot1Cal,
                                 vm.TestFCSoundAmplitudePercentCal, vm.TestFCWNoiseAmplitudePercentCal, vm.UseAmpliValuesPercent);
        }

        /// <summary>
        /// The calibration tabs' manual controls write the Test…Cal values through their bindings;
        /// while EnableCalibrationBroadcast is set, the tab's packet is built from them and the
        /// poll sends it: the test packet (the sound as a pulse) on the PPI tab, the continuous
        /// sound on the FC tab.
        /// </summary>
        private void ManualCalibrationSound_Changed(object sender, RoutedEventArgs e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (!myViewModel.EnableCalibrationBroadcast) return;
                if (myViewModel.CurrentSection == "PPI-CAL")
                {
                    myViewModel.TestPulseEnabled = myViewModel.TestSoundActiveInPulse;
                    FillCalibrationTestPacket();
                }
                else if (myViewModel.CurrentSection == "FC-CAL")
                {
                    FillFCCalibrationPacket();
                }
            });
        }

        /// <summary>Runs a calibration or verification window; the tab's manual sound is usable again after it.</summary>
        private void ShowCalibrationWindow(Window window)
        {
            window.Owner = this;
            window.ShowDialog();
            myViewModel.EnableCalibrationBroadcast = true;
        }

        private void BtnAutoCal_Click(object sender, RoutedEventArgs e) => ShowCalibrationWindow(new AutoCalibrationPPI());

        private void BtnAutoCalFC_Click(object sender, RoutedEventArgs e) => ShowCalibrationWindow(new AutoCalibrationFC());

        private void BtnVerifyPPI_Click(object sender, RoutedEventArgs e) => ShowCalibrationWindow(new AutoVerificationPPI());

        private void BtnVerifyFC_Click(object sender, RoutedEventArgs e) => ShowCalibrationWindow(new AutoVerificationFC());

        private void BtnCheckSound_Click(object sender, RoutedEventArgs e)
        {
            var cubicles = new[] { CPD1, CPD2, CPD3, CPD4 }.Select((c, i) => new KeyValuePair<int, string>(i + 1, c.SerialNumber))
                .Where(c => blnDeviceIsConnected[c.Key - 1]).ToList();
            if (cubicles.Count == 0)
            {
                txbMessageBar.Text = "The sound check needs a connected cubicle.";
                return;
            }
            new SoundCheckWindow(this, SoundCheckItemsOfProtocol(), cubicles, myViewModel.RunProtocolName, myViewModel.SlmIntegrationTime, true) { Owner = this }.ShowDialog();
        }
    }
}
