/*
 * Checks the result of a protocol verification pass and, on request, starts the protocol on the
 * connected chambers. Verification ends in either RunEngine_VerifyCompleted or
 * RunEngine_VerifyAborted. The first turns the analyzer's collected flags into errors and
 * warnings, and enables the Run button only when no error was found. BtnRunTest_Click resets the
 * UI and the serial receive state, restarts listening on each connected device, and builds a
 * session name from the start time. It then makes sure the Results and Headers tables exist,
 * inserts a "Started" header row and starts the script asynchronously. While the script runs,
 * RunEngine_LeaveRunNode keeps the nesting depth that GetNestingBars uses to indent log lines;
 * when it leaves a Randomize block, it delivers the collected stimuli in random order with a
 * random ISI after each one.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FTD2XX_NET;
using ToastNotifications.Messages;
using StartlePPI.ViewModel;
using ScratchNet;
using StartlePPI.Classes;
using StartlePPI.Video;
using static FTD2XX_NET.FTDI;
using Path = System.IO.Path;

namespace StartlePPI
{
    // ── MainWindow.RunExecution.cs ────────────────────────────────────
    //  All protocol-execution logic:
    //    - RunEngine_VerifyCompleted / Aborted
    //    - BtnRunTest_Click
    //    - CheckOrCreateColumn, GetNestingBars
    //    - RunEngine_LeaveRunNode  (handles Randomize blocks)
    // ─────────────────────────────────────────────────────────────────
    public partial class MainWindow
    {
        /// <summary>
        /// Handles the end of a verify-only pass. The Analyzer flags filled in during that pass
        /// become user messages here. Every environment output and any recording that was started
        /// must have been stopped by the end of the protocol, so a flag still set counts as an
        /// error. A protocol that never records only gets a warning.
        /// </summary>
        private void RunEngine_VerifyCompleted(object e, object arg)
        {
            Console.WriteLine("");
            WriteToConsole($"[RunEngine_VerifyCompleted] Application complete");

            // Each missing START or END block, and each output still active, adds one error line.
            // Several can stack up, so every problem is reported in one toast.
            if (!Analyzer.MainExists)
            {
                Analyzer.Errors.Add("No START block has been defined");
            }
            if (!Analyzer.EndExists) 
            {
                Analyzer.Errors.Add("No Protocol End has been defined");
            }
            if (Analyzer.EnvFanActive)
            {
                Analyzer.Errors.Add("Environment Fan has not been stopped.");
            }
            if (Analyzer.EnvAuxActive)
            {
                Analyzer.Errors.Add("Environment Aux has not been stopped.");
            }
            if (Analyzer.EnvVisActive)
            {
                Analyzer.Errors.Add("Environment Visible Light has not been stopped.");
            }
            if (Analyzer.EnvIRActive)
            {
                Analyzer.Errors.Add("Environment IR Light has not been stopped.");
            }
            if (Analyzer.EnvWNActive)
            {
                Analyzer.Errors.Add("Environment White Noise has not been stopped.");
            }
            if (Analyzer.RecordingActive)
            {
                Analyzer.Errors.Add("Data recording has not been stopped.");
            }
            if (!Analyzer.RecordingHasBeenUsed)
            {
                Analyzer.Warnings.Add("No recording has been set");
            }

            // Errors take priority over warnings: when there is at least one error, the warnings
            // are never shown and the Run button stays disabled.
            if (Analyzer.Errors.Count > 0)
            {
                string strErrors = string.Empty;
                foreach (string strError in Analyzer.Errors)
                {
                    strErrors += strError + Environment.NewLine;
                }

                // The header gives the count, and each error follows on its own line. For example,
                // two errors produce "2 errors found in the protocol", then "No START block has
                // been defined", then "No Protocol End has been defined".
                ShowMessage(toast.ShowError, Analyzer.Errors.Count + " errors found in the protocol" + Environment.NewLine + strErrors);

                // WPF controls may only be changed on their owning thread, so every UI change here
                // is queued through the window's Dispatcher.
                Dispatcher.InvokeAsync(() =>
                {
                    // fail. Enable only the loadprotocol button
                    btnRunTest.IsEnabled = false;

                    // Clearing the valid flag makes BtnRunTest_Click return early at its
                    // ValidProtocolToRunLoaded check, even if the button were clicked.
                    myViewModel.RunProtocolName = "";
                    myViewModel.ValidProtocolToRunLoaded = false;
                });
            }
            else if (Analyzer.Warnings.Count > 0)
            {
                string strWarnings = string.Empty;
                foreach (string strWarning in Analyzer.Warnings)
                {
                    strWarnings += strWarning + Environment.NewLine;
                }

                ShowMessage(toast.ShowWarning, Analyzer.Warnings.Count + " warnings found in the protocol" + Environment.NewLine + strWarnings);

                Dispatcher.InvokeAsync(() =>
                {
                    txbMessageBar.Text = "Protocol verified with warnings.";
                    // enable run
                    btnRunTest.IsEnabled = true;
                    myViewModel.ValidProtocolToRunLoaded = true;

                    // The remaining times start equal to the totals. BtnRunTest_Click resets them
                    // from the totals again, and RunEngine_LeaveRunNode counts them down as
                    // randomized stimuli run.
                    myViewModel.LngRemainingMinimumTime = Analyzer.TotalMinimumTime;
                    myViewModel.LngRemainingMaximumTime = Analyzer.TotalMaximumTime;
                    myViewModel.LngTotalMinimumTime = Analyzer.TotalMinimumTime;
                    myViewModel.LngTotalMaximumTime = Analyzer.TotalMaximumTime;
                });

            }
            else
            {
                // Only minutes and seconds are shown unless the duration reaches an hour. For
                // example, 95000 ms gives "01:35", while 3723000 ms gives "01:02:03".
                TimeSpan tsMinTotal = TimeSpan.FromMilliseconds(Analyzer.TotalMinimumTime);
                TimeSpan tsMaxTotal = TimeSpan.FromMilliseconds(Analyzer.TotalMaximumTime);

                string strFormattedMinTime = (tsMinTotal.Hours > 0) 
                    ? $@"{tsMinTotal.Hours:00}:{tsMinTotal.Minutes:00}:{tsMinTotal.Seconds:00}" 
                    : $@"{tsMinTotal.Minutes:00}:{tsMinTotal.Seconds:00}";

                string strFormattedMaxTime = (tsMaxTotal.Hours > 0) 
                    ? $@"{tsMaxTotal.Hours:00}:{tsMaxTotal.Minutes:00}:{tsMaxTotal.Seconds:00}" 
                    : $@"{tsMaxTotal.Minutes:00}:{tsMaxTotal.Seconds:00}";

                // No surprises in the script
                if (Analyzer.TotalMinimumTime != Analyzer.TotalMaximumTime)
                {
                    // The minimum and maximum differ only when the protocol has random delays, so
                    // in that case a range is shown instead of a single duration.
                    ShowMessage(toast.ShowSuccess, "No errors found in the protocol. Total duration will be between " + 
                                                  strFormattedMinTime + " and " + strFormattedMaxTime + " due to random values.");
                }
                else
                {
                    ShowMessage(toast.ShowSuccess, "No errors found in the protocol. Total duration will be " + strFormattedMaxTime + ".");
                }
                Dispatcher.InvokeAsync(() =>
                {
                    txbMessageBar.Text = "Protocol verified.";

                    // enable run
                    btnRunTest.IsEnabled = true;
                    myViewModel.ValidProtocolToRunLoaded = true;

                    myViewModel.LngRemainingMinimumTime = Analyzer.TotalMinimumTime;
                    myViewModel.LngRemainingMaximumTime = Analyzer.TotalMaximumTime;
                    myViewModel.LngTotalMinimumTime = Analyzer.TotalMinimumTime;
                    myViewModel.LngTotalMaximumTime = Analyzer.TotalMaximumTime;
                });

            }
            // enable script edition once more
            Dispatcher.InvokeAsync(() =>
            {
                // This runs after every outcome (errors, warnings or clean), so the editor is
                // always unlocked again after verification.
                RunScriptEditor.IsEnabled = true;
            });
        }

        /// <summary>
        /// Called when the verify-only pass throws instead of finishing. The user can jump straight
        /// to the block that caused the exception.
        /// </summary>
        private void RunEngine_VerifyAborted(object sender, Completion arg)
        {
            Console.WriteLine("");
            WriteToConsole("[RunEngine_VerifyAborted] Application aborted!");
            WriteToConsole(arg.ReturnValue.ToString());

            if (arg != null)
            {
                Dispatcher.InvokeAsync(() =>
                {
                    if (MessageBox.Show("Exception found while verifying：\n" + arg.ReturnValue + "\nLocate the exception position?",
                        "Exception while verifying protocol", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.Yes)
                    {
                        // When the failing node has no editor of its own, the code falls back to
                        // its parent's editor. It goes only one level up; if that also fails,
                        // nothing is highlighted.
                        System.Windows.Controls.Control editor = RunScriptEditor.FindEditorFor(arg.Location);
                        if (editor == null)
                        {
                            Node location1 = RunScriptEditor.FindParent(arg.Location);
                            editor = RunScriptEditor.FindEditorFor(location1);
                        }
                        if (editor != null)
                        {
                            WriteToConsole("[RunEngine_VerifyAborted] " + editor.ToString());
                            // A null value is passed, so the block is marked without showing a
                            // result value.
                            RunScriptEditor.Highlight(editor, null);
                        }
                    }
                });
            }
            // enable script edition once more
            Dispatcher.InvokeAsync(() =>
            {
                RunScriptEditor.IsEnabled = true;
            });
        }

        /// <summary>
        /// Starts a protocol run. The firmware check, the IR read and the chart setup come before
        /// the valid-protocol guard, so they happen even when no protocol is loaded. After the
        /// guard, the order is: stop polling, wait, purge and restart listening on each device,
        /// write the database header, then execute the script asynchronously.
        /// </summary>
        private void BtnRunTest_Click(object sender, RoutedEventArgs e)
        {
            // Check firmware version
            var firmwareCheck = CheckFirmwareVariants();
            // A non-null string is the message to show. Any firmware mismatch cancels the run
            // before the UI or devices are touched.
            if (firmwareCheck != null)
            {
                MessageBox.Show(firmwareCheck, "Startle PPI", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Read the IR values for each board connected
            for (int i = 0; i < 4; i++)
            {
                // There are four cubicles, indexed 0 to 3. IR defaults are read only from those
                // marked as connected.
                if (blnCubicleconnected[i])
                {
                    ReadBoardIrDefault(i);
                }
            }

            // The neutral zone is forced visible for the run before the charts are configured.
            _blnShowNeutralZone = true;
            SetChartsVisibility("btnRunTest_Click", false, myViewModel.UseGainOffsetControl, _blnShowNeutralZone, 0);

            // Without a verified protocol the method stops here, after the IR read and chart setup
            // have already happened.
            if (!myViewModel.ValidProtocolToRunLoaded)
            {
                return;
            }

            // disable all other tabs
            DisableOtherTabs(myViewModel.CurrentSection);

            txbMessageBar.Text = "Running protocol, please wait...";

            RunScriptEditor.ClearHighlight();

            // The stack trace and RunManager start fresh, so state from a previous run can't leak
            // into this one.
            if (stackTrace.Count > 0) stackTrace.Clear();
            runManager = new RunManager();

            // Polling is stopped before the run starts listening on the devices, so the two don't
            // read the same ports at once.
            StopCubiclesPoll();

            // Wait while data arrives...
            Thread.Sleep(MAX_DETECTION_TIMEOUT);

            // Init the charts that are more used during the run - my workaround to avoid some memory leaks
            InitPlotCharts();

            // Clears the previous run's log so it shows only this run's steps.
            myViewModel.ListRunLogMessages.Clear();

            // disable Run and enable Stop 
            btnRunTest.IsEnabled = false;
            // Only Stop and Pause stay usable during the run. The ribbon buttons below are
            // disabled so that calibration and protocol or experiment loading can't start mid-run.
            btnStopTest.IsEnabled = true;
            btnPauseTest.IsEnabled = true;

            // disable other buttons on the Ribbon
            btnCalibrate.IsEnabled = false;
            btnLoadProtocolToRun.IsEnabled = false;
            btnLoadExperimentToRun.IsEnabled = false;
            btnPreviousGroup.IsEnabled = false;
            btnNextGroup.IsEnabled = false;

            // The countdown restarts from the verified totals, so a repeated run doesn't continue
            // from the last run's leftovers.
            myViewModel.LngRemainingMinimumTime = myViewModel.LngTotalMinimumTime;
            myViewModel.LngRemainingMaximumTime = myViewModel.LngTotalMaximumTime;

            // define a ExecutionEnvironment to run the code in the Editor
            _protocolRunning = true;

            // A new engine is created for each run. IsVerifyOnly is false so blocks really
            // execute. All handlers are attached before ExecuteAsync at the end of this method, so
            // no node event is missed.
            RunEngine = new ExecutionEnvironment() { IsVerifyOnly = false };
            RunEngine.EnterNode += RunEngine_EnterRunNode;
            RunEngine.LeaveNode += RunEngine_LeaveRunNode;
            RunScriptEditor.IsEnabled = false;

            RunEngine.ExecutionCompleted += RunEngine_RunCompleted;
            RunEngine.ExecutionAborted += RunEngine_RunAborted;

            // The depth starts at zero so the first log lines are not indented.
            blnProtocolHandlerEnabled = true;

            intStackDepth = 0;

            //---------------------- Start Local Variables from the Activation ------------
            for (int i = 0; i < 4; i++)
            {
                if (blnDeviceIsConnected[i])
                {
                    // This first purge drops whatever is already buffered. The 200 ms wait lets
                    // late bytes arrive, and the second purge below discards them too before
                    // listening starts.
                    ftdi[i].Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                }
            }

            Thread.Sleep(200);

            for (int cubicleCounter = 0; cubicleCounter < 4; cubicleCounter++)
            {
                if (blnDeviceIsConnected[cubicleCounter])
                {
                    ftdi[cubicleCounter].Purge(FTDI.FT_PURGE.FT_PURGE_RX);
                    // rxBufPtr is reset so that new bytes are stored from the start of this
                    // device's receive buffer rather than after stale data.
                    rxBufPtr[cubicleCounter] = 0;
                    StartListening(cubicleCounter);
                }
            }

            // In a .NET custom format, "/" and ":" are replaced by the culture's date and time
            // separators. That is why the name is stripped of ".", "-" and ":" as well as "/".
            // With "/" as the separator the name becomes PPI_yyyyMMdd_HHmmss, because ";" turns
            // into "_".
            myViewModel.StartTrialDateTime = $"{DateTime.Now:yyyy/MM/dd;HH:mm:ss}";
            var tableName = $"PPI_{myViewModel.StartTrialDateTime.Replace("/", "")}";
            WriteToConsole("[btnRunTest_Click] Creating table: " + tableName);
            tableName = tableName.Replace(";", "_");
            tableName = tableName.Replace(":", "");
            tableName = tableName.Replace(".", "");
            tableName = tableName.Replace("-", "");

            // The same session name is used for FilePath, for the video session and as
            // ExperimentName in the header row.
            FilePath.CurrentSessionName = tableName;

            try
            {
                // A video failure is only logged; the run and its database header go ahead without
                // video.
                VideoManager.BeginSession(tableName);
            }
            catch (Exception ex)
            {
                WriteToConsole("[btnRunTest_Click] Video BeginSession: " + ex.Message);
            }
            // The database file is LastDBFolder\ActiveDBName. Opening a SQLite connection to a
            // file that doesn't exist, in a folder made first, creates an empty database, and the
            // CREATE TABLE IF NOT EXISTS statements then build its tables.
            var dbResults = new ExperimentDb { DbName = FilePath.ActiveDBName };
            var dbHeaders = new HeadersDb();
            var route = FilePath.LastDBFolder + "\\" + dbResults.DbName;
            Directory.CreateDirectory(FilePath.LastDBFolder);

            var createResults = "CREATE TABLE IF NOT EXISTS Results " + dbResults.CreateTableFields();
            var createHeaders = "CREATE TABLE IF NOT EXISTS Headers " + dbHeaders.CreateTableFields();
            var experimentName = tableName;
            var notes = "";
            // The whole script is serialized into the header row, so each session records exactly
            // which protocol blocks it ran.
            var noteSerialized = ScratchNet.Serialization.GetString(RunScriptEditor.Script);
            // The parameters added below must match the names used in the VALUES clause that
            // InsertTableFields returns.
            var insertHeaders = "INSERT INTO Headers VALUES " + dbHeaders.InsertTableFields();

            // The using block closes the connection even if one of the commands throws.
            using (var connection = new SQLiteConnection("Data Source=" + route))
            {
                connection.Open();
                var commandResults = new SQLiteCommand(createResults, connection);
                commandResults.ExecuteNonQuery();
                commandResults.Dispose();

                // Results is an old table, AnimalWeight might not be there
                CheckOrCreateColumn(connection, "AnimalWeight", "INT", "0");
                // In SQLite, ADD COLUMN with a DEFAULT fills that value into every existing row.
                // Results tables created before these columns existed get consistent values, such
                // as 500 for DetectionTimeout.
                CheckOrCreateColumn(connection, "Enabled", "BOOLEAN", "TRUE");
                CheckOrCreateColumn(connection, "PeakToPeak", "DOUBLE", "200");
                CheckOrCreateColumn(connection, "DetectionTimeout", "DOUBLE", "500");
                CheckOrCreateColumn(connection, "ScaleGain", "INT", "0");
                CheckOrCreateColumn(connection, "ScaleOffset", "INT", "0");
                CheckOrCreateColumn(connection, "ADCResolution", "INT", "0");
                CheckOrCreateColumn(connection, "ScaleInputOffset", "INT", "0");
                CheckOrCreateColumn(connection, "StepPerGramDC", "DOUBLE", "0");
                CheckOrCreateColumn(connection, "CAL_GRAM", "DOUBLE", "0");
                CheckOrCreateColumn(connection, "TotalWeight", "INT", "0");

                var commandHeaders = new SQLiteCommand(createHeaders, connection);
                commandHeaders.ExecuteNonQuery();
                commandHeaders.Dispose();

                var commandHeaderValues = new SQLiteCommand(insertHeaders, connection);
                commandHeaderValues.Parameters.AddWithValue("@ExperimentName", experimentName);
                commandHeaderValues.Parameters.AddWithValue("@Notes", notes);
                commandHeaderValues.Parameters.AddWithValue("@Protocol", myViewModel.RunProtocolName);
                commandHeaderValues.Parameters.AddWithValue("@Script", noteSerialized);
                commandHeaderValues.Parameters.AddWithValue("@StartDateTime", myViewModel.StartTrialDateTime);
                // Only the first entry of Treatment, Stage and Trial goes into the header, and a
                // null entry is stored as an empty string.
                commandHeaderValues.Parameters.AddWithValue("@Treatment", myViewModel.Treatment[0] ?? "");
                commandHeaderValues.Parameters.AddWithValue("@Stage", myViewModel.Stage[0] ?? "");
                commandHeaderValues.Parameters.AddWithValue("@Trial", myViewModel.Trial[0] ?? "");
                // The header row is written as "Started" before the script runs.
                commandHeaderValues.Parameters.AddWithValue("@Result", "Started");
                commandHeaderValues.ExecuteNonQuery();
                commandHeaderValues.Dispose();

                connection.Close();
            }

            //---------------------- End of local variables -------------------------------

            WriteToConsole("[btnRunTest_Click] Start run script execution");
            // ExecuteAsync returns at once. The click handler finishes while the script runs, and
            // progress arrives through the EnterNode, LeaveNode, ExecutionCompleted and
            // ExecutionAborted handlers attached above.
            RunEngine.ExecuteAsync(RunScriptEditor.Script);
        }

        /// <summary>
        /// Adds a column to Results only if ColumnExists says it is missing. Any ALTER failure is
        /// swallowed, so a column that appears in the meantime doesn't stop the run setup.
        /// </summary>
        private void CheckOrCreateColumn(SQLiteConnection con, string strColumnName, string strdataType, string strDefault)
        {
            var commandColData = new SQLiteCommand();
            if (!ColumnExists("Results", strColumnName, con))
            {
                try
                {
                    commandColData = new SQLiteCommand("ALTER TABLE Results ADD COLUMN " + strColumnName + " " + strdataType + 
                                                       " DEFAULT " + strDefault, con);
                    commandColData.ExecuteNonQuery();
                }
                catch
                {
                    // nothing to do - it has already been added
                }
                finally
                {
                    commandColData.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds the log indent: one "|   " per level of intStackDepth, so depth 2 gives "|   |
        /// ". It also writes the current depth to the console on each call.
        /// </summary>
        private string GetNestingBars()
        {
            string str = "";
            WriteToConsole("[GetNestingbars] NodeStackCount: " + intStackDepth);
            for (int i = 0; i < intStackDepth; i++)
            {
                str += "|   ";
            }
            return str;
        }

        /// <summary>
        /// Called after each script node finishes. When stack monitoring is on, the stack trace is
        /// popped first. All logging, Randomize handling and highlighting happen only while
        /// IsHighlightStep is set, so when it is off a Randomize block delivers none of its
        /// collected stimuli here.
        /// </summary>
        private void RunEngine_LeaveRunNode(object engine, ExecutionLeaveEventArgs arg)
        {
            if (IsStackMonitored)
            {
                if (stackTrace.Count > 0)
                {
                    stackTrace.Pop();
                }
            }

            if (IsHighlightStep)
            {
                WriteToConsole("[RunEngine_LeaveRunNode] EXIT  NODE ------------> arg.Location: " + arg.Location);
                long lngThisMinimumTime, lngThisMaximumTime;

                var locationType = arg.Location.GetType();
                // Nodes are recognised by their runtime class name, so only types named exactly
                // "Repeat" or "Randomize" get this handling.
                if (locationType.Name == "Repeat")
                {
                    // The depth drops before the message is built, so "Loop completed" lines up
                    // with the level outside the loop.
                    intStackDepth--;
                    Dispatcher.Invoke(() =>
                    { 
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Loop completed", 
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFAB19"))
                        });
                    });
                }
                else if (locationType.Name == "Randomize")
                {
                    WriteToConsole("[RunEngine_LeaveRunNode] Do all the randomized events");
                    // Stimuli are delivered one at a time until the list is empty. If the engine
                    // is cleared or completes, for example after a stop, the loop ends early and
                    // the stimuli not yet delivered stay in the list.
                    while (myViewModel.ListRandomizedStimuli.Count > 0 && RunEngine != null && !RunEngine.IsCompleted)
                    {
                        // Pause holds the run before each randomized stimulus too.
                        if (!HoldWhilePaused()) break;
                        Dispatcher.Invoke(() =>
                        {
                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                            {
                                Message = GetNestingBars() + "Randomized remaining stimuli in this block: " +
                                          myViewModel.ListRandomizedStimuli.Count,
                                ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F76565"))
                            });
                        });

                        WriteToConsole("[RunEngine_LeaveRunNode] We have now " + myViewModel.ListRandomizedStimuli.Count + " randomized events to execute.");

                        // The duration is reset for each stimulus, so the log and the wait below
                        // cover only the current one.
                        int intStimDuration = 0;

                        // The chosen index is used to read the stimulus and then remove it. Each
                        // collected stimulus is therefore delivered once and the list shrinks by
                        // one per pass.
                        var randomNextEvent = NextEventTakeChosen(myViewModel.ListRandomizedStimuli.Count);

                        var startleEventTemp = myViewModel.ListRandomizedStimuli[randomNextEvent];
                        myViewModel.CurrentStimulus = startleEventTemp;
                        NextEventRandomizedNow(startleEventTemp);
                        myViewModel.ListRandomizedStimuli.RemoveAt(randomNextEvent);

                        // intNumActualPulses keeps counting across the run, so Progressive numbers
                        // stimuli in delivery order.
                        intNumActualPulses++;
                        myViewModel.CurrentStimulus.Progressive = intNumActualPulses;
                        myViewModel.CurrentStimulus.StartleStart_ms = sW.ElapsedMilliseconds;

                        // The packet is sent after CurrentStimulus, its Progressive number and
                        // StartleStart_ms are set, so it carries this stimulus's values.
                        PrepareAndSendPacketToMicro(true);

                        string strType = "";
                        string strInfo = "";
                        var thisColor = new SolidColorBrush(Colors.Black);

                        // it is easier to calculate the total duration of all stimuli in this method, rather than  stopwatch
                        intStimDuration += myViewModel.CurrentStimulus.PulseDuration + 
                                           myViewModel.CurrentStimulus.PrePulseDuration + 
                                           myViewModel.CurrentStimulus.IPIduration;

                        // We will add a message of this stimulus (since we discard the STIM process)
                        // Log message
                        Dispatcher.Invoke(() =>
                        {
                            // StimulusType codes 0 to 4 select the label, the colour and which
                            // amplitudes appear. PREPULSE-PULSE shows prepulse levels, then " - ",
                            // then pulse levels. With prepulse sound at 75 and pulse noise at 120
                            // the info reads "75dB  - 120dB".
                            switch (myViewModel.CurrentStimulus.StimulusType)
                            {
                                case 0:
                                    strType = "Not a stimulus";
                                    thisColor = Brushes.Red;
                                    break;
                                case 1:
                                    strType = "PREPULSE ALONE";
                                    thisColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#81ACD4"));

                                    if (myViewModel.CurrentStimulus.PrePulseSoundActive)
                                        strInfo += myViewModel.CurrentStimulus.PrePulseSoundAmplitude_dB + "dB ";
                                    if (myViewModel.CurrentStimulus.PrePulseWNoiseActive)
                                        strInfo += myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude_dB + "dB";
                                    break;
                                case 2:
                                    strType = "PULSE ALONE";
                                    thisColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#719AFB"));
                                    if (myViewModel.CurrentStimulus.PulseSoundActive)
                                        strInfo += myViewModel.CurrentStimulus.PulseSoundAmplitude_dB + "dB ";
                                    if (myViewModel.CurrentStimulus.PulseWNoiseActive)
                                        strInfo += myViewModel.CurrentStimulus.PulseWNoiseAmplitude_dB + "dB";
                                    break;
                                case 3:
                                    strType = "PREPULSE-PULSE";
                                    thisColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#668BAD"));
                                    if (myViewModel.CurrentStimulus.PrePulseSoundActive)
                                        strInfo += myViewModel.CurrentStimulus.PrePulseSoundAmplitude_dB + "dB ";
                                    if (myViewModel.CurrentStimulus.PrePulseWNoiseActive)
                                        strInfo += myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude_dB + "dB";
                                    strInfo += " - ";
                                    if (myViewModel.CurrentStimulus.PulseSoundActive)
                                        strInfo += myViewModel.CurrentStimulus.PulseSoundAmplitude_dB + "dB ";
                                    if (myViewModel.CurrentStimulus.PulseWNoiseActive)
                                        strInfo += myViewModel.CurrentStimulus.PulseWNoiseAmplitude_dB + "dB";
                                    break;
                                case 4:
                                    strType = "NO-STIMULUS";
                                    thisColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#95CAFC"));
                                    break;
                                default:
                                    strType = "undefined";
                                    thisColor = Brushes.Red;
                                    break;
                            }

                            // The message shows the summed duration. For example, pulse 40,
                            // prepulse 20 and IPI 100 give "total duration 160ms".
                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                            {
                                Message = GetNestingBars() + "-> Randomized " + strType + " Stimulus, total duration " + intStimDuration + "ms [" + strInfo + "]",
                                ForeColor = thisColor
                            });
                            txbMessageBar.Text = "Running protocol: last step is randomized " + strType;
                        });

                        // We changed the code structure for not within this method: there is no need to call doEvents here!
                        Thread.Sleep(myViewModel.RunPreRecording + intStimDuration + myViewModel.RunCaptureWindow);
                        StoreTrialResults();

                        // The wait just done lasts pre-recording plus stimulus plus capture
                        // window, and both remaining times drop by that same amount. For example,
                        // 100 + 160 + 500 takes 760 ms off each.
                        myViewModel.LngRemainingMinimumTime -= myViewModel.RunPreRecording + intStimDuration + myViewModel.RunCaptureWindow;
                        myViewModel.LngRemainingMaximumTime -= myViewModel.RunPreRecording + intStimDuration + myViewModel.RunCaptureWindow;

                        // Reset the RSV waiting variable
                        myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;

                        // Log a message for the delay code - let's calculate an ISI delay
                        int delay = (int)((_rng.NextDouble() * (myViewModel.RunRandomizeDelayMax - myViewModel.RunRandomizeDelayMin)) + myViewModel.RunRandomizeDelayMin);

                        // The delay is uniform between Min and Max, with the fraction dropped by
                        // the int cast. For example, Min 10000, Max 20000 and NextDouble 0.25 give
                        // 12500 ms.
                        Dispatcher.Invoke(() =>
                        {
                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                            {
                                Message = GetNestingBars() + "-> ISI delay " + delay + "ms (from " + myViewModel.RunRandomizeDelayMin +
                                          " to " + myViewModel.RunRandomizeDelayMax + ")",
                                ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BDBB9D"))
                            });
                        });

                        // The remaining times are saved before the wait. Afterwards the minimum
                        // always drops by the configured Min and the maximum by the configured
                        // Max, whatever delay was drawn, so the range stays the one verification
                        // estimated.
                        lngThisMinimumTime = myViewModel.LngRemainingMinimumTime;
                        lngThisMaximumTime = myViewModel.LngRemainingMaximumTime;

                        // NextEventBeforeIsi gets the Randomize statement itself and runs before
                        // the ISI wait starts.
                        NextEventBeforeIsi(arg.Location as Statement);
                        ThreadSleepIfActive(delay);

                        myViewModel.LngRemainingMinimumTime = lngThisMinimumTime - myViewModel.RunRandomizeDelayMin;
                        myViewModel.LngRemainingMaximumTime = lngThisMaximumTime - myViewModel.RunRandomizeDelayMax;
                    }

                    // The depth drops once for the whole block, after all its stimuli, so the
                    // completion line sits at the outer level.
                    intStackDepth--;
                    Dispatcher.Invoke(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Randomized block completed.",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F76565"))
                        });
                    });
                }

                // Only Expression nodes are highlighted. Dispatcher.Invoke is synchronous, so
                // editor holds the lookup result once the call returns.
                if (arg.Location != null)
                {
                    if (arg.Location is ScratchNet.Expression)
                    {
                        Control editor = null;

                        // high light it if it is a stimulus
                        Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                editor = RunScriptEditor.FindEditorFor(arg.Location);
                                if (editor != null)
                                {
                                    // A null Value is allowed; the block is then highlighted
                                    // without a return value.
                                    RunScriptEditor.Highlight(editor, arg.Value?.ReturnValue);
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteToConsole("[RunEngine_LeaveRunNode] " + ex.Message);
                                WriteToConsole("[RunEngine_LeaveRunNode] " + ex.StackTrace);
                            }
                        });

                        // When is null, it must be process stop, and doesn't need Delay.
                        if (editor != null)
                        {
                            // The highlight stays for at least 1 ms before it is cleared on the UI
                            // thread, so each step briefly shows in the editor.
                            Thread.Sleep(1);
                            // remove the high light after a short delay - so it can be seen in a slow system running Run
                            Dispatcher.Invoke(() =>
                            {
                                RunScriptEditor.ClearHighlight();
                            });
                        }
                    }
                }
            }
        }
    }
}
