/*
 * The main window's protocol and experiment handlers that the layout and the XAML wire: new,
 * verify and stop verification of the protocol in the editor, loading a protocol and an
 * experiment for a run, pause and stop of a run, the trials table, and the window's own events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using ScratchNet;
using StartlePPI.Classes;

namespace StartlePPI
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>Blocks that the protocol editor offers.</summary>
        private IEnumerable<Node> CreateToolbar()
        {
            return new List<Node>
            {
                new FunctionDeclaration(), new RecordingStart(), new RecordingStop(),
                new PulseAlone(), new PrePulseAlone(), new PrepulsePulse(), new NoStimulus(),
                new Repeat(), new Randomize(),
                new WaitExact(), new WaitRandomRange(), new WaitRandomFromValues(),
                new WhiteNoiseStart(), new WhiteNoiseStop(), new ToneStart(), new ToneStop(),
                new FanStart(), new FanStop(), new AuxStart(), new AuxStop(),
                new VisibleLightStart(), new VisibleLightStop(), new IRLightStart(), new IRLightStop(),
                new StepNameStatement(), new CommentStatement(), new StopAll(), new ProtocolEnd(),
            };
        }

        /// <summary>Lets queued UI work run while the caller waits.</summary>
        internal static void DoEvents()
        {
            if (Application.Current == null) return;
            var frame = new DispatcherFrame();
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        private static void WriteToConsole(string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SetupScriptToolbar();
            RunScriptEditor.SetToolBar(CreateToolbar());
            // The session already holds the temporary experiment.
            LblExperimentName.Content = ExperimentSession.MyExperiment.ExperimentName;
            ReBindDataGrids();
            RecalculateTrials();
            EnableExperimentEditing();
            blnCommsEnabled = true;
            LoadMappingsFromFile();
            Task.Run(() => { COM_Initialization(); StartCubiclesPoll(); });
        }

        private void Window_resize(object sender, SizeChangedEventArgs e)
        {
            foreach (var cpd in new[] { CPD1, CPD2, CPD3, CPD4 }) cpd.InvalidateVisual();
        }

        private void RibbonWindow_SizeChanged(object sender, SizeChangedEventArgs e) => Window_resize(sender, e);

        private void RibbonWindow1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed && e.GetPosition(this).Y < 30) DragMove();
        }

        private void MainWindow_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5 && btnVerifyProtocol.IsEnabled) BtnVerifyProtocol_Click(sender, e);
            else if (e.Key == Key.Escape && _protocolRunning) BtnStopTest_Click(sender, e);
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source != TabMain || !(TabMain.SelectedItem is TabItem tab)) return;
            // The tabs that the poll looks for carry their section name in Tag (RUN, CONTROL,
            // PPI-CAL, FC-CAL, SETTINGS).
            myViewModel.CurrentSection = tab.Tag as string ?? tab.Name.ToUpperInvariant();
            myViewModel.IsInControlPage = tab == Tab5Control;
            bool calibrationTab = tab == Tab6CalibratePPI || tab == Tab7CalibrateFC;
            if (myViewModel.EnableCalibrationBroadcast)
            {
                // The flag is set only on a calibration tab, so leaving one, also for the other
                // calibration tab, silences its manual sound.
                QueueContinuousSound(0x05, 0, 0, 0, 0, 0, 0, 0, 0, 0, false);
                for (int i = 0; i < 4; i++) _idleLightsPending[i] = true;
            }
            myViewModel.EnableCalibrationBroadcast = calibrationTab;
            if (tab == Tab8Settings) UpdateSettingsPage();
            if (tab == Tab4View) LoadSessionList();
        }

        /// <summary>Other tabs cannot be chosen while a protocol runs.</summary>
        private void TabControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_protocolRunning && e.OriginalSource is DependencyObject source && source.TryFindParent<TabItem>() is TabItem tab && tab != TabMain.SelectedItem)
                e.Handled = true;
        }

        /// <summary>Disables every tab but the one of the running section.</summary>
        private void DisableOtherTabs(string section)
        {
            foreach (TabItem tab in TabMain.Items)
                tab.IsEnabled = tab == TabMain.SelectedItem || !_protocolRunning && section == null;
        }

        private void Editor_Loaded(object sender, RoutedEventArgs e) => SetupScriptToolbar();

        private void BtnNewProtocol_Click(object sender, RoutedEventArgs e)
        {
            if (Editor.IsModified && MessageBox.Show("The protocol has changed. Discard the changes?", "Startle PPI", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Editor.Script = new Script { Body = { new FunctionDeclaration() } };
            FilePath.ProtocolFile = "";
            txbProtocolName.Text = "New protocol";
            Editor.IsModified = false;
            Editor.IsEnabled = true;
            btnSaveProtocol.IsEnabled = btnSaveProtocolAs.IsEnabled = btnVerifyProtocol.IsEnabled = btnPrintProtocol.IsEnabled = true;
        }

        private ExecutionEnvironment NewVerifyEngine(Action<object, ExecutionEnterEventArgs> enter, EventHandler<Completion> completed, EventHandler<Completion> aborted)
        {
            Analyzer = new ProtocolAnalyzer();
            stackTrace.Clear();
            var verifyEngine = new ExecutionEnvironment { IsVerifyOnly = true };
            verifyEngine.EnterNode += enter;
            verifyEngine.LeaveNode += Engine_LeaveVerifyNode;
            verifyEngine.ExecutionCompleted += completed;
            verifyEngine.ExecutionAborted += aborted;
            return verifyEngine;
        }

        /// <summary>
        /// Closes the Repeat or Randomize block that a verify pass leaves. A Repeat's body, walked
        /// once, counts as many times as its count (the totals stored when its count was read); a
        /// Randomize adds the pause after each of its randomized presentations.
        /// </summary>
        private void Engine_LeaveVerifyNode(object sender, ExecutionLeaveEventArgs arg)
        {
            string block = arg.Location.GetType().Name;
            if (block != "Repeat" && block != "Randomize" || Analyzer.NodeStack.Count == 0) return;
            int level = Analyzer.NodeStack.Count - 1;
            Analyzer.NodeStack.Pop();
            int repetitions = Analyzer.RepetitionsStack.Count > 0 ? Analyzer.RepetitionsStack.Pop() : 0;
            if (block == "Repeat")
            {
                Analyzer.TotalMinimumTime = lngTemporaryMinValue[level] + (Analyzer.TotalMinimumTime - lngTemporaryMinValue[level]) * repetitions;
                Analyzer.TotalMaximumTime = lngTemporaryMaxValue[level] + (Analyzer.TotalMaximumTime - lngTemporaryMaxValue[level]) * repetitions;
            }
            else
            {
                Analyzer.TotalMinimumTime += (long)Analyzer.RandomMinTime * Analyzer.TotalRandEventsQuantity;
                Analyzer.TotalMaximumTime += (long)Analyzer.RandomMaxTime * Analyzer.TotalRandEventsQuantity;
                Analyzer.TotalRandEventsQuantity = 0;
            }
        }

        /// <summary>Checks the protocol in the editor without running it.</summary>
        private void BtnVerifyProtocol_Click(object sender, RoutedEventArgs e)
        {
            if (Editor.Script == null) return;
            engine = NewVerifyEngine(Engine_EnterVerifyNode, (s, c) => Dispatcher.Invoke(() => Engine_VerifyCompleted(s, c)), (s, c) => Dispatcher.Invoke(() => Engine_VerifyAborted(s, c)));
            btnVerifyStop.IsEnabled = true;
            engine.ExecuteAsync(Editor.Script).ContinueWith(t => Dispatcher.Invoke(() => btnVerifyStop.IsEnabled = false));
        }

        private void BtnVerifyStopProtocol_Click(object sender, RoutedEventArgs e) => engine?.Stop();

        private void btnVerify_Click(object sender, RoutedEventArgs e) => BtnVerifyProtocol_Click(sender, e);

        private void btnVerifyStop_Click(object sender, RoutedEventArgs e) => BtnVerifyStopProtocol_Click(sender, e);

        /// <summary>Opens a protocol for the run tab and verifies it; a valid one can be run.</summary>
        private void BtnLoadProtocolToRun_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "PPI Protocol Files (*.ppi)|*.ppi", InitialDirectory = FilePath.LastProtocolFolder };
            if (dlg.ShowDialog() != true) return;
            try
            {
                RunScriptEditor.Script = (Script)Serialization.Load(dlg.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading protocol: " + ex.Message, "Startle PPI", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            FilePath.LastProtocolFolder = Path.GetDirectoryName(dlg.FileName);
            myViewModel.RunProtocolName = Path.GetFileNameWithoutExtension(dlg.FileName);
            engine = NewVerifyEngine(RunEngine_EnterVerifyNode, (s, c) => Dispatcher.Invoke(() => RunEngine_VerifyCompleted(s, c)), (s, c) => Dispatcher.Invoke(() => RunEngine_VerifyAborted(s, c)));
            engine.ExecuteAsync(RunScriptEditor.Script);
        }

        private void BtnLoadExperimentToRun_Click(object sender, RoutedEventArgs e)
        {
            BtnOpenExperiment_Click(sender, e);
            ShowRunGroup(0);
        }

        private void BtnPauseTest_Click(object sender, RoutedEventArgs e)
        {
            blnProtocolHandlerEnabled = !blnProtocolHandlerEnabled;
            txbMessageBar.Text = blnProtocolHandlerEnabled ? "Running protocol, please wait..." : "Protocol paused";
        }

        private void BtnStopTest_Click(object sender, RoutedEventArgs e)
        {
            RunEngine?.Stop();
            blnProtocolHandlerEnabled = true;
            btnStopTest.IsEnabled = btnPauseTest.IsEnabled = false;
        }

        /// <summary>Waits the given milliseconds while the run goes on; false once the run stops.</summary>
        private bool ThreadSleepIfActive(int milliseconds)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                if (RunEngine == null || RunEngine.IsCompleted) return false;
                System.Threading.Thread.Sleep(Math.Max(0, Math.Min(10, (int)(end - DateTime.Now).TotalMilliseconds)));
            }
            return true;
        }

        /// <summary>
        /// Waits while the run is paused, until Pause is pressed again or the run stops; returns
        /// whether the run goes on.
        /// </summary>
        private bool HoldWhilePaused()
        {
            while (!blnProtocolHandlerEnabled && ThreadSleepIfActive(50)) { }
            return RunEngine != null && !RunEngine.IsCompleted;
        }

        private void RunEngine_RunCompleted(object sender, Completion e) => Dispatcher.Invoke(() => EndRun("Protocol completed"));

        private void RunEngine_RunAborted(object sender, Completion e) => Dispatcher.Invoke(() => EndRun("Protocol aborted: " + e.ReturnValue));

        private void EndRun(string message)
        {
            _protocolRunning = false;
            tmrUpdateTime?.Dispose();
            sW.Stop();
            for (int i = 0; i < 4; i++) if (blnDeviceIsConnected[i]) StopListening(i);
            using (var con = OpenDb())
            {
                TrialData.UpdateStartlePercent(con, FilePath.CurrentSessionName);
                Execute(con, "UPDATE Headers SET Result = @result WHERE ExperimentName = @name", ("@result", message), ("@name", FilePath.CurrentSessionName));
            }
            RestoreDefaultLightsAfterRun();
            StartCubiclesPoll();
            RunScriptEditor.IsEnabled = true;
            btnRunTest.IsEnabled = true;
            btnStopTest.IsEnabled = btnPauseTest.IsEnabled = false;
            btnCalibrate.IsEnabled = btnLoadProtocolToRun.IsEnabled = btnLoadExperimentToRun.IsEnabled = true;
            btnPreviousGroup.IsEnabled = btnNextGroup.IsEnabled = true;
            DisableOtherTabs(null);
            txbMessageBar.Text = message;
        }

        /// <summary>Shows the elapsed and remaining time of the run every tick.</summary>
        private void UpdateProtocolTimer(object state)
        {
            long elapsed = sW.ElapsedMilliseconds;
            myViewModel.LngTotalRunTime = elapsed;
            myViewModel.LngRemainingMinimumTime = Math.Max(0, myViewModel.LngTotalMinimumTime - elapsed);
            myViewModel.LngRemainingMaximumTime = Math.Max(0, myViewModel.LngTotalMaximumTime - elapsed);
            Dispatcher.InvokeAsync(() =>
            {
                txtElapsedTime.Text = TimeSpan.FromMilliseconds(elapsed).ToString(@"hh\:mm\:ss");
                txtRemainingMinTime.Text = TimeSpan.FromMilliseconds(myViewModel.LngRemainingMinimumTime).ToString(@"hh\:mm\:ss");
                txtRemainingMaxTime.Text = TimeSpan.FromMilliseconds(myViewModel.LngRemainingMaximumTime).ToString(@"hh\:mm\:ss");
            });
        }

        /// <summary>
        /// Builds the trials table again: each stage gives its number of trials for every animal,
        /// in the animal's treatment, ordered by stage or by animal as "Order of the trials" says;
        /// each stage's (or animal's) rows share one background color.
        /// </summary>
        private void RecalculateTrials()
        {
            DataSet ds = ExperimentSession.MyExperiment.ExperimentDS;
            DataTable trials = ds.Tables["Trials"];
            trials.Clear();
            // Each trial gets its stage's number, or its animal's when the trials go by animal; a
            // stable sort on that number gives the order.
            bool byAnimal = CboSorting.SelectedIndex == 1;
            var order = new List<(int group, DataRow stage, ulong trial, DataRow animal)>();
            int stageNumber = 0;
            foreach (DataRow stage in ds.Tables["Stages"].Rows)
            {
                ulong count = Convert.ToUInt64(stage["Trials"] == DBNull.Value ? 0 : stage["Trials"]);
                for (ulong trial = 1; trial <= count; trial++)
                {
                    int animalNumber = 0;
                    foreach (DataRow animal in ds.Tables["Animals"].Rows)
                        order.Add((byAnimal ? animalNumber++ : stageNumber, stage, trial, animal));
                }
                stageNumber++;
            }
            foreach (var (group, stage, trial, animal) in order.OrderBy(t => t.group))
            {
                DataRow row = trials.NewRow();
                row["AnimalID"] = animal["NameID"];
                row["AnimalColor"] = animal["Color"];
                row["AnimalGender"] = animal["Gender"];
                row["AnimalWeight"] = animal["Weight"] == DBNull.Value ? (object)DBNull.Value : Convert.ToUInt16(animal["Weight"]);
                row["Treatment"] = animal["TreatmentID"];
                row["Protocol"] = stage["Protocol"];
                row["Stage"] = stage["StageID"];
                row["Trial"] = trial;
                row["BackColor"] = group % 2 == 1;
                row["Run"] = (ushort)0;
                trials.Rows.Add(row);
            }
            RefreshDataGridHeaders();
        }

        private void UpdateTrialsUponChanges(object sender, EventArgs e)
        {
            Dispatcher.InvokeAsync(RecalculateTrials, DispatcherPriority.Background);
            blnExperimentChanged = true;
        }

        private void SetCurrentDeviceLanes_Changed(object sender, SelectionChangedEventArgs e) => UpdateTrialsUponChanges(sender, e);

        private void CurrentDistribution_Changed(object sender, SelectionChangedEventArgs e) => UpdateTrialsUponChanges(sender, e);

        private void DgTreatments_LoadingRow(object sender, DataGridRowEventArgs e) => e.Row.Header = (e.Row.GetIndex() + 1).ToString();

        private void DgStages_LoadingRow(object sender, DataGridRowEventArgs e) => e.Row.Header = (e.Row.GetIndex() + 1).ToString();

        private void DgAnimals_LoadingRow(object sender, DataGridRowEventArgs e) => e.Row.Header = (e.Row.GetIndex() + 1).ToString();

        /// <summary>The key columns are filled by the program and are not edited.</summary>
        private void DgTreatments_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.PropertyName == "TreatmentID" || e.PropertyName == "Animals") e.Column.IsReadOnly = true;
        }

        /// <summary>Gender and treatment are chosen in the animals grid's combo columns, and the key is the program's.</summary>
        private void DgAnimals_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.PropertyName == "Gender" || e.PropertyName == "TreatmentID") e.Cancel = true;
            if (e.PropertyName == "AnimalID") e.Column.IsReadOnly = true;
        }

        private void DataGridTreatments_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete) BtnRemoveTreatment_Click(sender, e);
        }

        private void DataGridStages_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete) BtnRemoveStage_Click(sender, e);
        }

        private void DataGridAnimals_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete) BtnRemoveAnimal_Click(sender, e);
        }

        private void DataGridAnimals_LostFocus(object sender, RoutedEventArgs e) => AnimalsToTreatment(sender, null);
    }

    internal static class VisualTreeExtensions
    {
        /// <summary>The nearest ancestor of the given type, or null.</summary>
        public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
        {
            for (DependencyObject o = child; o != null; o = System.Windows.Media.VisualTreeHelper.GetParent(o))
                if (o is T found) return found;
            return null;
        }
    }
}
