/*
 * The handlers that ConnectLayoutEvents (MainWindow.LayoutEvents) hooks on the Run, View, Control
 * and Settings tabs: run groups, the results database view (sessions, trials, thresholds, export,
 * delete, print), the Control tab's startle and cubicle LEDs, and the Settings tab's database,
 * FTDI order, board setup and gain configuration.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using StartlePPI.Classes;
using StartlePPI.ViewModel;

namespace StartlePPI
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Zero-based index of the group of trials that the Run tab shows; ShowRunGroup clamps it
        /// to the groups that exist.
        /// </summary>
        private int _runGroup;
        /// <summary>
        /// Number of cubicles in each group, from 1 to 4. ShowRunGroup sets it from the "Cubicles
        /// per group" combo.
        /// </summary>
        private int _runLanes = 4;
        /// <summary>
        /// The results of the session picked on the View tab. The grid, the threshold saves and the
        /// prints all use these same rows, so in-memory edits reach each of them.
        /// </summary>
        private DataTable _resultsTable;
        /// <summary>
        /// Kept for the window's whole life so the export columns ticked in the dialog stay ticked
        /// for later exports and the summary print.
        /// </summary>
        private readonly ExperimentDb _exportDb = new ExperimentDb();
        /// <summary>
        /// Stays null until the Settings page first shows the gain configuration;
        /// SaveGainConfig_Click does nothing before then.
        /// </summary>
        private ScaleGainConfig _gainConfig;

        /// <summary>
        /// Full path of the results database; it changes whenever SelectDB_Click or
        /// CreateNewDB_Click sets the folder or the file name.
        /// </summary>
        private string DbRoute => Path.Combine(FilePath.LastDBFolder, FilePath.ActiveDBName);

        private string ExportFolder => Path.Combine(FilePath.LastDBFolder, "Exports");

        /// <summary>
        /// Opens a connection to the active database and returns it open; the caller owns it and
        /// must dispose it. The folder is created first because SQLite creates a missing file but
        /// not a missing directory. Both tables are created when absent, so a new or empty file
        /// works at once.
        /// </summary>
        private SQLiteConnection OpenDb()
        {
            Directory.CreateDirectory(FilePath.LastDBFolder);
            var con = new SQLiteConnection("Data Source=" + DbRoute);
            con.Open();
            // The column lists for the Results and Headers tables come from ExperimentDb and
            // HeadersDb, so the schema follows those classes. Both statements run in one command.
            using (var cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS Results " + new ExperimentDb().CreateTableFields() +
                                               "; CREATE TABLE IF NOT EXISTS Headers " + new HeadersDb().CreateTableFields(), con))
                cmd.ExecuteNonQuery();
            return con;
        }

        /// <summary>
        /// Runs a SELECT and returns its rows as a DataTable that is filled in full before the
        /// command is disposed. Each (name, value) pair is bound as a parameter, so values are
        /// never pasted into the SQL.
        /// </summary>
        private static DataTable Query(SQLiteConnection con, string sql, params (string, object)[] parameters)
        {
            using (var cmd = new SQLiteCommand(sql, con))
            {
                foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
                var table = new DataTable();
                using (var adapter = new SQLiteDataAdapter(cmd)) adapter.Fill(table);
                return table;
            }
        }

        /// <summary>
        /// Orders the rows by trial number, then by cubicle. The grid, the plot and the CSV export
        /// all show rows in this order.
        /// </summary>
        private static DataTable ReadSessionResults(SQLiteConnection con, string session) =>
            Query(con, "SELECT * FROM Results WHERE ExperimentName = @name ORDER BY Number, Cubicle", ("@name", session));

        /// <summary>
        /// Same parameter binding as Query, for statements that return no rows (UPDATE, DELETE).
        /// </summary>
        private static void Execute(SQLiteConnection con, string sql, params (string, object)[] parameters)
        {
            using (var cmd = new SQLiteCommand(sql, con))
            {
                foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
                cmd.ExecuteNonQuery();
            }
        }

        // ---------------------------------------------------------------- Run tab

        /// <summary>
        /// Sets the treatment, stage and trial of each cubicle from the group's trial rows, one row
        /// for each of the first "Cubicles per group" cubicles.
        /// </summary>
        private void ShowRunGroup(int group)
        {
            // Rows of the Trials table are laid out in groups of _runLanes rows. Group g covers
            // rows g*lanes up to g*lanes+lanes-1.
            var trials = ExperimentSession.MyExperiment.ExperimentDS.Tables["Trials"];
            // A combo index of 0 means one cubicle per group and 3 means four.
            _runLanes = CboLanes.SelectedIndex + 1;
            // Rounds up: 10 trials with 4 lanes gives (10+3)/4 = 3 groups, the last holding 2
            // rows. An empty table still counts as one group so the clamp below has a valid range.
            int groups = Math.Max(1, (trials.Rows.Count + _runLanes - 1) / _runLanes);
            // Clamps the request, so Previous on the first group and Next on the last group stay
            // where they are.
            _runGroup = Math.Max(0, Math.Min(groups - 1, group));
            for (int i = 0; i < 4; i++)
            {
                // Example: group 2 with 3 lanes gives rows 6, 7 and 8 for cubicles 0 to 2. Cubicle
                // 3 gets nulls because i is not less than the lane count.
                int row = _runGroup * _runLanes + i;
                // A cubicle beyond the lane count, or past the last trial, is cleared to null so
                // it shows no stale values from an earlier group.
                bool has = i < _runLanes && row < trials.Rows.Count;
                myViewModel.Treatment[i] = has ? trials.Rows[row]["Treatment"].ToString() : null;
                myViewModel.Stage[i] = has ? trials.Rows[row]["Stage"].ToString() : null;
                myViewModel.Trial[i] = has ? trials.Rows[row]["Trial"].ToString() : null;
            }
            txbMessageBar.Text = "Group " + (_runGroup + 1) + " of " + groups;
        }

        private void BtnPreviousGroup_Click(object sender, RoutedEventArgs e) => ShowRunGroup(_runGroup - 1);

        private void BtnNextGroup_Click(object sender, RoutedEventArgs e) => ShowRunGroup(_runGroup + 1);

        /// <summary>Shows or hides the scale calibration view of the cubicle panels.</summary>
        private void BtnThreshold_Click(object sender, RoutedEventArgs e)
        {
            // Flips calibration mode and passes the new state on with the current gain-offset and
            // neutral-zone settings, so the charts are redrawn in the matching view.
            myViewModel.IsCalibratingScale = !myViewModel.IsCalibratingScale;
            SetChartsVisibility("BtnThreshold_Click", myViewModel.IsCalibratingScale, myViewModel.UseGainOffsetControl, _blnShowNeutralZone, 0);
        }

        /// <summary>Keeps a log list scrolled to its newest line.</summary>
        private void ListMessages_Loaded(object sender, RoutedEventArgs e)
        {
            var list = (ListBox)sender;
            // Only collections that announce changes can be followed; with any other ItemsSource
            // the list does not auto-scroll.
            if (list.ItemsSource is INotifyCollectionChanged items)
                items.CollectionChanged += (s, a) =>
                {
                    // Scrolls after each change of the collection, so the last line added stays in
                    // view.
                    if (list.Items.Count > 0) list.ScrollIntoView(list.Items[list.Items.Count - 1]);
                };
        }

        // ---------------------------------------------------------------- View tab

        /// <summary>Lists the sessions of the results database, newest first.</summary>
        private void LoadSessionList()
        {
            try
            {
                // Filled item by item, as ProtocolEnd inserts a finished run's session; the session
                // that was selected, or that a run has just added, stays selected.
                var selected = ComboBoxTestRecord.SelectedItem is DataRowView current ? current["ExperimentName"].ToString() : ComboBoxTestRecord.SelectedItem as string;
                // The items are rebuilt from scratch, so sessions deleted elsewhere disappear and
                // new ones appear.
                ComboBoxTestRecord.Items.Clear();
                using (var con = OpenDb())
                    foreach (DataRowView header in Query(con, "SELECT ExperimentName, StartDateTime, Protocol, Treatment, Stage, Trial, Result FROM Headers ORDER BY StartDateTime DESC").DefaultView)
                        ComboBoxTestRecord.Items.Add(header);
                ComboBoxTestRecord.DisplayMemberPath = "ExperimentName";
                // Reselects the remembered session by name. If it no longer exists, for example
                // after a delete, nothing ends up selected.
                ComboBoxTestRecord.SelectedItem = ComboBoxTestRecord.Items.Cast<DataRowView>().FirstOrDefault(h => h["ExperimentName"].ToString() == selected);
            }
            catch (Exception ex)
            {
                // Any failure to open or read the file is shown in the message bar rather than
                // thrown, so a bad database path does not stop the View tab from opening.
                txbMessageBar.Text = "Cannot read the database " + DbRoute + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Null when nothing is selected; the export and delete buttons check for this before
        /// acting.
        /// </summary>
        private string SelectedSession => (ComboBoxTestRecord.SelectedItem as DataRowView)?["ExperimentName"].ToString();

        /// <summary>Every session that the list shows.</summary>
        private List<string> AllSessions => ComboBoxTestRecord.Items.OfType<DataRowView>().Select(r => r["ExperimentName"].ToString()).ToList();

        private void ComboBoxTestRecord_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection becomes null when the list is cleared or nothing matches, and that case
            // leaves the labels and grid as they are.
            if (!(ComboBoxTestRecord.SelectedItem is DataRowView header)) return;
            lblProtocolName.Content = header["Protocol"];
            lblExperimentDateTime.Content = header["StartDateTime"];
            lblResult.Content = header["Result"];
            lblTreatment.Content = header["Treatment"];
            lblStage.Content = header["Stage"];
            lblTrial.Content = header["Trial"];
            using (var con = OpenDb())
                _resultsTable = ReadSessionResults(con, header["ExperimentName"].ToString());
            // The grid binds to the table's view, so edits made through grid rows change
            // _resultsTable itself.
            ResultGrid.ItemsSource = _resultsTable.DefaultView;

            var model = new PlotModel { Title = "Startle %" };
            var series = new LineSeries { MarkerType = MarkerType.Circle };
            foreach (DataRow row in _resultsTable.Rows)
                series.Points.Add(new DataPoint(Convert.ToDouble(row["Number"]), Convert.ToDouble(row["StartlePercent"])));
            model.Series.Add(series);
            StartlePercentage.Model = model;
        }

        private void ComboBoxTestRecord_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ComboBoxTestRecord.SelectedItem != null) TabMain.SelectedItem = InfoTabName;
        }

        private void ExperimentList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Moves the outer scroll viewer by the wheel delta. Marking the event handled keeps
            // the inner list from taking the wheel, so the whole panel scrolls.
            scrExperiments.ScrollToVerticalOffset(scrExperiments.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>Numbers the rows and greys out the trials that are not enabled.</summary>
        private void ResultGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Row headers are 1-based positions in the grid, not the trial Number column.
            e.Row.Header = (e.Row.GetIndex() + 1).ToString();
            // The column check lets tables without an Enabled column load without error. Disabled
            // trials are shown in gray.
            if (e.Row.Item is DataRowView row && row.Row.Table.Columns.Contains("Enabled"))
                e.Row.Foreground = IsTrue(row["Enabled"]) ? Brushes.Black : Brushes.Gray;
        }

        /// <summary>
        /// A database NULL counts as false, so a result with no Enabled value is treated as
        /// disabled.
        /// </summary>
        private static bool IsTrue(object value) => value != DBNull.Value && Convert.ToBoolean(value);

        /// <summary>
        /// Parses a stored sample list split on commas, semicolons or spaces, with empty pieces
        /// dropped. For example "12, 15;  9" gives [12, 15, 9]. Invariant culture means decimals
        /// must use a dot, since the comma is a separator. NULL gives an empty array.
        /// </summary>
        private static double[] Samples(object data) =>
            (data == DBNull.Value ? "" : data.ToString())
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// The row of the first selected cell; with cell selection several cells may belong to the
        /// same row.
        /// </summary>
        private DataRowView SelectedResult => ResultGrid.SelectedCells.Select(c => c.Item).OfType<DataRowView>().FirstOrDefault();

        /// <summary>Plots the startle data of the selected trial with its two thresholds.</summary>
        private void ResultGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            var row = SelectedResult;
            if (row == null) return;
            // With "DC in grams" ticked and a positive StepPerGramDC, values are divided by steps
            // per gram. For example 50 steps per gram plots a sample of 1000 as 20. Otherwise the
            // raw steps are plotted.
            double scale = chkDCInGrams.IsChecked == true && row.Row.Table.Columns.Contains("StepPerGramDC") && Convert.ToDouble(row["StepPerGramDC"]) > 0
                ? 1 / Convert.ToDouble(row["StepPerGramDC"]) : 1;
            var model = new PlotModel { Title = "Trial " + row["Number"] + ", cubicle " + row["Cubicle"] };
            var series = new LineSeries();
            var samples = Samples(row["StartleData"]);
            // X is the sample index within the trial's StartleData, not a time.
            for (int i = 0; i < samples.Length; i++) series.Points.Add(new DataPoint(i, samples[i] * scale));
            model.Series.Add(series);
            foreach (var column in new[] { "Thr_down", "Thr_up" })
                if (row[column] != DBNull.Value)
                    model.Annotations.Add(new OxyPlot.Annotations.LineAnnotation { Type = OxyPlot.Annotations.LineAnnotationType.Horizontal, Y = Convert.ToDouble(row[column]) * scale, Text = column });
            StartleDetail.Model = model;
        }

        /// <summary>
        /// Redraws the selected trial in the new unit; the handler does not read its event args, so
        /// null is passed.
        /// </summary>
        private void ChkDCInGrams_Changed(object sender, RoutedEventArgs e) => ResultGrid_SelectedCellsChanged(sender, null);

        /// <summary>Toggles whether a trial counts, in the grid and in the database; not while a run goes on.</summary>
        private void ColEnabled_Preview(object sender, MouseButtonEventArgs e)
        {
            // Handled is set first so the click never toggles the cell itself. The value changes
            // only through the code below, even when the toggle is refused.
            e.Handled = true;
            if (_protocolRunning || !(((FrameworkElement)sender).DataContext is DataRowView row)) return;
            // The grid row and the database row are changed together. A result row is found by
            // session name, trial Number and Cubicle.
            row["Enabled"] = !IsTrue(row["Enabled"]);
            using (var con = OpenDb())
                Execute(con, "UPDATE Results SET Enabled = @enabled WHERE ExperimentName = @name AND Number = @number AND Cubicle = @cubicle",
                    ("@enabled", row["Enabled"]), ("@name", row["ExperimentName"]), ("@number", row["Number"]), ("@cubicle", row["Cubicle"]));
        }

        private void RecalculateDetectionByThresholds(object sender, DataTransferEventArgs e)
        {
            var row = SelectedResult;
            // Detection needs both thresholds; when either is NULL the stored detection is left
            // alone.
            if (row == null || row["Thr_down"] == DBNull.Value || row["Thr_up"] == DBNull.Value) return;
            // Only the in-memory row changes here. Thresholds and detection reach the database
            // when ThresholdsSave or ThresholdsSaveAll runs SaveThresholds.
            row["Detection"] = TrialData.DetectByThresholds(Samples(row["StartleData"]), Convert.ToDouble(row["Thr_down"]), Convert.ToDouble(row["Thr_up"]));
            ResultGrid_SelectedCellsChanged(sender, null);
        }

        /// <summary>
        /// Writes back each row's thresholds and detection over one connection, one UPDATE per row,
        /// matched on session name, Number and Cubicle like the Enabled toggle.
        /// </summary>
        private void SaveThresholds(IEnumerable<DataRowView> rows)
        {
            using (var con = OpenDb())
                foreach (var row in rows)
                    Execute(con, "UPDATE Results SET Thr_down = @down, Thr_up = @up, Detection = @detection WHERE ExperimentName = @name AND Number = @number AND Cubicle = @cubicle",
                        ("@down", row["Thr_down"]), ("@up", row["Thr_up"]), ("@detection", row["Detection"]),
                        ("@name", row["ExperimentName"]), ("@number", row["Number"]), ("@cubicle", row["Cubicle"]));
            txbMessageBar.Text = "Thresholds saved";
        }

        private void ThresholdsSave_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedResult != null) SaveThresholds(new[] { SelectedResult });
        }

        private void ThresholdsSaveAll_Click(object sender, RoutedEventArgs e)
        {
            // Saves every row of the shown session, including rows whose thresholds were never
            // edited, writing their current values back unchanged.
            if (_resultsTable != null) SaveThresholds(_resultsTable.DefaultView.Cast<DataRowView>());
        }

        /// <summary>Writes the chosen columns of a session's results to ExportFolder\session.csv.</summary>
        internal static string ExportSessionCsv(SQLiteConnection con, string session, IEnumerable<string> columns, string folder)
        {
            // Each name in columns must be a column of Results, or reading row[n] throws. The
            // session name becomes the file name, and an existing file of that name is
            // overwritten.
            Directory.CreateDirectory(folder);
            var names = columns.ToList();
            var table = ReadSessionResults(con, session);
            // The first line holds the column names, separated by semicolons in the same order as
            // the fields.
            var csv = new StringBuilder(string.Join(";", names)).AppendLine();
            // A field that holds the separator (RawData, StartleData), a quote or a line break is quoted.
            string Field(object value)
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                // Example: the value a"b;c is written as "a""b;c", with inner quotes doubled as in
                // standard CSV. A value with no semicolon, quote or line break is written as it
                // is.
                return text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
            }
            foreach (DataRow row in table.Rows)
                csv.AppendLine(string.Join(";", names.Select(n => Field(row[n]))));
            var file = Path.Combine(folder, session + ".csv");
            File.WriteAllText(file, csv.ToString());
            return file;
        }

        /// <summary>
        /// Evaluated again each time it is read, so every export uses the ticks as they stand in
        /// the column dialog.
        /// </summary>
        private IEnumerable<string> ExportColumns => _exportDb.DbFields.Where(f => f.Selected).Select(f => f.ColumnName);

        private void ExportSessions(IEnumerable<string> sessions)
        {
            int count = 0;
            using (var con = OpenDb())
                foreach (var session in sessions) { ExportSessionCsv(con, session, ExportColumns, ExportFolder); count++; }
            txbMessageBar.Text = count + " session(s) exported to " + ExportFolder;
        }

        private void BtnExportSelected_click(object sender, RoutedEventArgs e)
        {
            if (SelectedSession != null) ExportSessions(new[] { SelectedSession });
        }

        private void BtnExportAll_click(object sender, RoutedEventArgs e)
        {
            var sessions = AllSessions;
            if (sessions != null) ExportSessions(sessions);
        }

        /// <summary>Lets the user tick the result columns that the exports write.</summary>
        private void BtnSelectExportColumns_Click(object sender, RoutedEventArgs e)
        {
            // A vertical wrap panel 500 pixels high starts a new column of checkboxes once one
            // column is full.
            var panel = new WrapPanel { Orientation = Orientation.Vertical, Height = 500, Margin = new Thickness(10) };
            foreach (var field in _exportDb.DbFields)
            {
                // Required columns are always exported, so their boxes are shown but cannot be
                // unticked.
                var box = new CheckBox { Content = field.ColumnName, IsChecked = field.Selected, IsEnabled = !field.Required, Margin = new Thickness(4) };
                // IsChecked binds two-way by default, so ticking a box writes straight into the
                // field's Selected flag. Closing the dialog needs no save step.
                box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ColumnsProperties.Selected)) { Source = field });
                panel.Children.Add(box);
            }
            new Window { Title = "Export columns", Owner = this, Content = panel, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
        }

        private void BtnOpenCsvFolder_click(object sender, RoutedEventArgs e)
        {
            // The folder is created first so opening it works before any export has run.
            Directory.CreateDirectory(ExportFolder);
            Process.Start(ExportFolder);
        }

        private void DeleteSessions(IEnumerable<string> sessions, string question)
        {
            // Nothing is deleted unless the user answers Yes.
            if (MessageBox.Show(question, "Startle PPI", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            using (var con = OpenDb())
                foreach (var session in sessions)
                {
                    // Each session's result rows and its header row are removed over one
                    // connection.
                    Execute(con, "DELETE FROM Results WHERE ExperimentName = @name", ("@name", session));
                    Execute(con, "DELETE FROM Headers WHERE ExperimentName = @name", ("@name", session));
                }
            // The grid is cleared and the list reloaded, so no deleted session or its rows remain
            // visible.
            ResultGrid.ItemsSource = null;
            LoadSessionList();
        }

        private void BtnDeleteSelected_click(object sender, RoutedEventArgs e)
        {
            if (SelectedSession != null) DeleteSessions(new[] { SelectedSession }, "Delete the session " + SelectedSession + " and its results?");
        }

        private void BtnDeleteAll_click(object sender, RoutedEventArgs e)
        {
            var sessions = AllSessions;
            if (sessions != null) DeleteSessions(sessions, "Delete every session of " + FilePath.ActiveDBName + "?");
        }

        private void PrintResults(IEnumerable<string> columns, string title)
        {
            // Printing needs a session loaded on the View tab. A null columns list prints the grid
            // with all its columns.
            if (_resultsTable == null) return;
            var printDlg = new PrintDialog();
            if (printDlg.ShowDialog() != true) return;
            // The page title is the given prefix followed by the selected session's name.
            var paginator = new CustomDataGridDocumentPaginator(ResultGrid, title + SelectedSession,
                new Size(printDlg.PrintableAreaWidth, printDlg.PrintableAreaHeight), new Thickness(30, 20, 30, 20),
                MIN_PEAK_TO_PEAK, MIN_PEAK_TO_PEAK, new Thickness(5, 0, 5, 0), columns?.ToList());
            printDlg.PrintDocument(paginator, "Startle PPI " + title);
        }

        private void BtnPrintExperimentList_Click(object sender, RoutedEventArgs e) => PrintResults(null, "Results: ");

        private void BtnPrintSimplifiedList_Click(object sender, RoutedEventArgs e) =>
            PrintResults(_exportDb.DbFields.Where(f => f.Required).Select(f => f.ColumnName), "Summary: ");

        // ---------------------------------------------------------------- Control tab

        /// <summary>Sends one pulse-alone startle built from the Control tab's sound, noise and output settings.</summary>
        private void BtnStartle_Click(object sender, RoutedEventArgs e)
        {
            // The slider values are truncated to whole numbers before the dB-to-word conversion
            // below.
            int soundDb = (int)sldSoundIntensity.Value, frequency = (int)sldSoundFrequency.Value, wnDb = (int)sldWNIntensity.Value;
            // The stimulus is stored on the view model, and PrepareAndSendPacketToMicro then sends
            // it. White noise is converted with frequency 0, while the tone uses the chosen
            // frequency.
            myViewModel.CurrentStimulus = new StartleStimuli
            {
                StimulusType = (int)ProgramInfoViewModel.StimulusType.PULSE_ALONE,
                PulseDuration = 40,
                PulseSoundActive = tglSound.IsChecked == true,
                PulseSoundAmplitude_dB = soundDb,
                PulseSoundAmplitude = CalibrationData.ConvertDecibelToWord(0, soundDb, frequency),
                PulseSoundFrequency = (ushort)frequency,
                PulseWNoiseActive = tglWN.IsChecked == true,
                PulseWNoiseAmplitude_dB = wnDb,
                PulseWNoiseAmplitude = CalibrationData.ConvertDecibelToWord(0, wnDb, 0),
                PulseLightActive = tglLight.IsChecked == true,
                PulseAirPuffActive = tglAirPuff.IsChecked == true,
                PulseOut1Active = tglAuxOut1.IsChecked == true
            };
            // During a run the environment outputs belong to the protocol, so only the pulse is
            // sent and the Control tab's settings are not applied.
            if (!_protocolRunning) SetControlOutputs();
            PrepareAndSendPacketToMicro(true);
        }

        /// <summary>
        /// Sets the outputs that the output packet carries to the Control tab's environment
        /// controls, with tone and recording off. The fan direction has no place in the packet.
        /// </summary>
        private void SetControlOutputs()
        {
            var vm = myViewModel;
            vm.RunFanActive = tglFan.IsChecked == true;
            vm.RunAuxActive = tglAuxOut2.IsChecked == true;
            vm.RunWNoiseActive = tglWNbg.IsChecked == true;
            vm.RunWNoiseAmplitude_dB = (int)sldWNbgIntensity.Value;
            // The noise word is forced to 0 when background noise is off, so a leftover slider
            // value is never sent.
            vm.RunWNoiseAmplitude = vm.RunWNoiseActive ? CalibrationData.ConvertDecibelToWord(0, vm.RunWNoiseAmplitude_dB, 0) : (ushort)0;
            vm.RunVisLightActive = tglVis.IsChecked == true;
            vm.RunVisLightIntensity = (int)sldVisIntensity.Value;
            vm.RunIrLightActive = tglIR.IsChecked == true;
            vm.RunIrLightIntensity = (int)sldIrIntensity.Value;
            // Tone and recording belong to protocols, so the Control tab always sends them off.
            vm.RunToneActive = vm.RunRecordingActive = false;
        }

        /// <summary>Sends the Control tab's environment outputs when one of them changes; a run keeps its own.</summary>
        private void ControlOutputs_Changed(object sender, RoutedEventArgs e)
        {
            // While a protocol runs, changes to the Control tab are ignored and not queued; they
            // take effect on the next change after the run.
            if (_protocolRunning) return;
            SetControlOutputs();
            PrepareAndSendPacketToMicro(false);
        }

        /// <summary>Flashes the visible light of one cubicle for a second so the user can find it.</summary>
        private void IdentifyCubicle(int cubicle)
        {
            // Does nothing for an unconnected cubicle or during a run, when the lights belong to
            // the protocol.
            if (!blnCubicleconnected[cubicle] || _protocolRunning) return;
            // The idle levels are captured before the flash so they can be restored afterwards.
            int ir = _idleIrPct[cubicle], vis = _idleVisPct[cubicle];
            // Runs on a worker thread so the one-second wait does not freeze the window.
            Task.Run(() =>
            {
                // Sets visible light to 100 percent and marks the cubicle pending, so
                // SendPendingIdleLights sends its lights.
                _idleVisPct[cubicle] = 100; _idleLightsPending[cubicle] = true;
                SendPendingIdleLights();
                Thread.Sleep(1000);
                // Both IR and visible levels go back to the captured values and are sent again. A
                // change made to them during the second is overwritten.
                _idleIrPct[cubicle] = ir; _idleVisPct[cubicle] = vis; _idleLightsPending[cubicle] = true;
                SendPendingIdleLights();
            });
        }

        private void BtnLedCubicle0(object sender, RoutedEventArgs e) => IdentifyCubicle(0);
        private void BtnLedCubicle1(object sender, RoutedEventArgs e) => IdentifyCubicle(1);
        private void BtnLedCubicle2(object sender, RoutedEventArgs e) => IdentifyCubicle(2);
        private void BtnLedCubicle3(object sender, RoutedEventArgs e) => IdentifyCubicle(3);

        // ---------------------------------------------------------------- Settings tab

        private void SettingsMenuSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The list's item order must match this array: index 0 shows the database section and
            // index 4 the parameters section. Index -1 collapses all of them.
            var sections = new[] { DBSection, FWSection, EnumSection, BoardSetupSection, ParametersSection };
            for (int i = 0; i < sections.Length; i++)
                sections[i].Visibility = i == lstSettingsMenu.SelectedIndex ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Shows the FTDI order, the connected cubicles and the gain configuration.</summary>
        private void UpdateSettingsPage()
        {
            // Runs on the UI thread because SaveFtdiOrder_Click calls this method from a worker
            // task.
            Dispatcher.Invoke(() =>
            {
                FTDIIndexes.ItemsSource = Enumerable.Range(1, 4).Select(i => "Cubicle " + i).ToList();
                FTDISerials.ItemsSource = FTDIdeviceMappings.ToList();
                var connected = Enumerable.Range(0, 4).Where(i => blnCubicleconnected[i])
                    .Select(i => new KeyValuePair<int, string>(i, "Cubicle " + (i + 1) + " (" + dblFwVersion[i].ToString("0.00", CultureInfo.InvariantCulture) + ".P" + intFwVariant[i] + ")")).ToList();
                UpdateableCubicles.ItemsSource = connected;
                cboBoardSetupCubicle.ItemsSource = connected;
                UpdateableCubicles.DisplayMemberPath = cboBoardSetupCubicle.DisplayMemberPath = "Value";
                // With Key as the value path, SelectedValue is the cubicle index that
                // BoardSetupCubicle reads.
                UpdateableCubicles.SelectedValuePath = cboBoardSetupCubicle.SelectedValuePath = "Key";
                ShowGainConfig();
            });
        }

        private void ShowGainConfig()
        {
            // Loaded once and then reused, so edits made in the boxes survive leaving and
            // reopening the Settings tab until they are saved.
            _gainConfig = _gainConfig ?? ScaleGainConfigManager.LoadConfig();
            ParametersSection.Children.Clear();
            var panel = new StackPanel();
            // Builds one labelled box for each writable property whose name ends in "String" or
            // whose type is byte. New properties of those kinds appear without changes here.
            foreach (var property in typeof(ScaleGainConfig).GetProperties().Where(p => p.CanWrite && (p.Name.EndsWith("String") || p.PropertyType == typeof(byte))))
            {
                var box = new TextBox { MinWidth = 80 };
                // A TextBox writes its bound property when it loses focus. Text that cannot
                // convert to byte leaves the property unchanged.
                box.SetBinding(TextBox.TextProperty, new Binding(property.Name) { Source = _gainConfig });
                panel.Children.Add(new DockPanel { Children = { new Label { Content = property.Name, MinWidth = 200 }, box } });
            }
            ParametersSection.Children.Add(panel);
        }

        private void SaveGainConfig_Click(object sender, RoutedEventArgs e)
        {
            if (_gainConfig == null) return;
            // Saves whatever the boxes have written into _gainConfig so far.
            ScaleGainConfigManager.SaveConfig(_gainConfig);
            txbMessageBar.Text = "Gain configuration saved";
        }

        private void SelectDB_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "Select the results database", Filter = "Databases (*.db;*.sqlite)|*.db;*.sqlite|All files (*.*)|*.*", InitialDirectory = FilePath.LastDBFolder };
            if (dlg.ShowDialog() != true) return;
            // Folder and file name are stored separately, and DbRoute joins them again.
            FilePath.LastDBFolder = Path.GetDirectoryName(dlg.FileName);
            FilePath.ActiveDBName = Path.GetFileName(dlg.FileName);
            LoadSessionList();
            txbMessageBar.Text = "Database: " + DbRoute;
        }

        private void CreateNewDB_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new NewDatabase { Owner = this };
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.Answer)) return;
            // Any path or extension typed is dropped and ".db" is added. For example "
            // trial.sqlite " becomes trial.db, created in the current database folder.
            FilePath.ActiveDBName = Path.GetFileNameWithoutExtension(dlg.Answer.Trim()) + ".db";
            // Opening and closing the connection creates the file with both tables, so the new
            // database lists as empty rather than failing.
            OpenDb().Dispose();
            LoadSessionList();
            txbMessageBar.Text = "Database: " + DbRoute;
        }

        /// <summary>Frees the slot of the serial that is double clicked, so another unit can take it.</summary>
        private void FTDISerials_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            int slot = FTDISerials.SelectedIndex;
            if (slot < 0 || MessageBox.Show("Free cubicle " + (slot + 1) + " from " + FTDIdeviceMappings[slot] + "?", "Startle PPI", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // An empty string marks the slot as free.
            FTDIdeviceMappings[slot] = "";
            // A new list is assigned so the ListBox redraws; the mapping array does not announce
            // changes itself.
            FTDISerials.ItemsSource = FTDIdeviceMappings.ToList();
        }

        private void MoveSerial(int step)
        {
            int from = FTDISerials.SelectedIndex, to = from + step;
            // Slots run from 0 to 3. For example, moving slot 0 up gives -1 and is refused, as is
            // moving slot 3 down.
            if (from < 0 || to < 0 || to > 3) return;
            (FTDIdeviceMappings[from], FTDIdeviceMappings[to]) = (FTDIdeviceMappings[to], FTDIdeviceMappings[from]);
            FTDISerials.ItemsSource = FTDIdeviceMappings.ToList();
            // The selection follows the moved serial, so repeated clicks keep moving the same
            // unit.
            FTDISerials.SelectedIndex = to;
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSerial(-1);

        private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSerial(1);

        /// <summary>Saves the order and reconnects the cubicles with it.</summary>
        private void SaveFtdiOrder_Click(object sender, RoutedEventArgs e)
        {
            SaveMappingsToFile(FTDIdeviceMappings);
            // Reconnecting, polling and refreshing run in this order on a worker thread, so the
            // page shows the cubicles found with the new order.
            Task.Run(() => { COM_Initialization(); StartCubiclesPoll(); UpdateSettingsPage(); });
        }

        /// <summary>
        /// -1 when nothing is selected; the read and write handlers do nothing then.
        /// </summary>
        private int BoardSetupCubicle => cboBoardSetupCubicle.SelectedValue is int cubicle ? cubicle : -1;

        private void BoardSetupCubicle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The values are locked until a read succeeds for the new cubicle, so the last
            // cubicle's values cannot be written to a different one.
            grdBoardSetupValues.IsEnabled = false;
            txtBoardSetupStatus.Text = BoardSetupCubicle < 0 ? "" : "Read the setup of cubicle " + (BoardSetupCubicle + 1);
        }

        private void BtnBoardSetupRead_Click(object sender, RoutedEventArgs e)
        {
            int cubicle = BoardSetupCubicle;
            if (cubicle < 0) return;
            var setup = ReadBoardSetup(cubicle);
            // Null means the cubicle gave no answer. The values stay locked and nothing on the
            // form changes.
            if (setup == null)
            {
                txtBoardSetupStatus.Text = "Cubicle " + (cubicle + 1) + " did not answer";
                return;
            }
            // Reply bytes 3 to 8 fill the six controls. The write below sends the same six values
            // in the same order.
            sldBsIrIntensity.Value = setup[3];
            sldBsDeviceId.Value = setup[4];
            sldBsSpeakerRamp.Value = setup[5];
            cboBsPlatformType.SelectedIndex = setup[6];
            chkBsUnifiedSpeaker.IsChecked = setup[7] != 0;
            cboBsAmpliGain.SelectedIndex = setup[8];
            grdBoardSetupValues.IsEnabled = true;
            txtBoardSetupStatus.Text = "Setup of cubicle " + (cubicle + 1) + " read";
        }

        private void BtnBoardSetupWrite_Click(object sender, RoutedEventArgs e)
        {
            int cubicle = BoardSetupCubicle;
            // Refused unless a read for this cubicle has unlocked the values.
            if (cubicle < 0 || !grdBoardSetupValues.IsEnabled) return;
            WriteBoardSetup(cubicle, new[] { (byte)sldBsIrIntensity.Value, (byte)sldBsDeviceId.Value, (byte)sldBsSpeakerRamp.Value,
                (byte)Math.Max(0, cboBsPlatformType.SelectedIndex), (byte)(chkBsUnifiedSpeaker.IsChecked == true ? 1 : 0), (byte)Math.Max(0, cboBsAmpliGain.SelectedIndex) });
            // The written IR intensity becomes the program's IR default for that cubicle without
            // another read.
            _boardIrDefaultPct[cubicle] = (int)sldBsIrIntensity.Value;
            txtBoardSetupStatus.Text = "Setup written to cubicle " + (cubicle + 1);
        }
    }
}
