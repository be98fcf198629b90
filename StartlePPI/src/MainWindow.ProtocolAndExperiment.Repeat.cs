/*
 * Shows the outcome of protocol verification, handles the protocol file commands (save, save as,
 * open, print preview) and edits the experiment tables shown in the main window. The engine's
 * verify callbacks post their work to the dispatcher, and DisplayVerifyResults turns the
 * Analyzer's flags, errors and warnings into one toast and a colored verify button. The protocol
 * commands share FilePath.ProtocolFile and FilePath.LastProtocolFolder, so a later plain save
 * writes to the file chosen by save-as or open. The experiment commands change the tables in
 * ExperimentSession.MyExperiment.ExperimentDS, then call RecalculateTrials and
 * RefreshDataGridHeaders, and set blnExperimentChanged so that starting a new experiment first
 * offers to save. Toasts here all go through ShowMessage, which keeps the last text in
 * _lastMessage.
 */
namespace StartlePPI
{
    using ExcelExport;
    using Fluent;
    using FTD2XX_NET;
    using HelixToolkit.Wpf;
    using Microsoft.Win32;
    using OxyPlot;
    using OxyPlot.Axes;
    using OxyPlot.Series;
    using OxyPlot.Wpf;
    using ScratchNet;
    using ScriptEditor;
    using StartlePPI.Classes;
    using StartlePPI.Tools;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Printing;
    using System.Runtime.InteropServices;
    using System.Runtime.Remoting.Messaging;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;
    using System.Windows.Threading;
    using DataTable = System.Data.DataTable;
    using IClass = ScratchNet.IClass;
    using Script = ScratchNet.Script;

    /// <summary>
    /// This is the component that initially loads the form that runs the main startle application.
    /// </summary>
    public partial class MainWindow
    {
        #region Engine Controls

        /// <summary>
        /// Runs when the engine finishes verifying a protocol. It posts a full check (checkAll
        /// true) so the end-of-protocol rules apply, then posts the re-enabling of the editor and
        /// verify button and the disabling of the stop button. Both are queued with InvokeAsync at
        /// the same priority, so the dispatcher runs them in order: the results toast comes before
        /// the controls are unlocked.
        /// </summary>
        private void Engine_VerifyCompleted(object e, object arg)
        {
            Console.WriteLine("");
            WriteToConsole("[Engine_VerifyCompleted] Application complete");

            // enable editor and buttons there
            _ = this.Dispatcher.InvokeAsync(() =>
            {
                this.DisplayVerifyResults(true);
            });
            _ = this.Dispatcher.InvokeAsync(() =>
            {
                this.Editor.IsEnabled = true;
                this.btnVerifyProtocol.IsEnabled = true;
                this.btnVerifyStop.IsEnabled = false;
            });
        }


        /// <summary>
        /// Method that gathers all the warnings and errors encountered during the log build and display a message box in case of error, 
        /// warning or proper log build.
        /// </summary>
        /// <param name="checkAll"></param>
        private void DisplayVerifyResults(bool checkAll = false)
        {
            // Checked even when checkAll is false, so an aborted verification still reports a
            // missing START block.
            if (!this.Analyzer.MainExists)
            {
                this.Analyzer.Errors.Add("No START block has been defined");
            }

            // The remaining checks only make sense after the whole protocol was walked. Each
            // environment or recording flag that is still true means that output was started and
            // never stopped before the end.
            if (checkAll)
            {
                if (!this.Analyzer.EndExists)
                {
                    this.Analyzer.Errors.Add("No Protocol End has been defined");
                }

                if (this.Analyzer.EnvFanActive)
                {
                    this.Analyzer.Errors.Add("Environment Fan has not been stopped.");
                }

                if (this.Analyzer.EnvAuxActive)
                {
                    this.Analyzer.Errors.Add("Environment Aux has not been stopped.");
                }

                if (this.Analyzer.EnvVisActive)
                {
                    this.Analyzer.Errors.Add("Environment Visible Light has not been stopped.");
                }

                if (this.Analyzer.EnvIRActive)
                {
                    this.Analyzer.Errors.Add("Environment IR Light has not been stopped.");
                }

                if (this.Analyzer.EnvWNActive)
                {
                    this.Analyzer.Errors.Add("Environment White Noise has not been stopped.");
                }

                if (this.Analyzer.RecordingActive)
                {
                    this.Analyzer.Errors.Add("Data recording has not been stopped.");
                }

                // This is only a warning, so a protocol that records nothing can still pass, with
                // an orange button instead of a green one.
                if (!this.Analyzer.RecordingHasBeenUsed)
                {
                    this.Analyzer.Warnings.Add("No recording has been set.");
                }
            }

            // Errors win over warnings: when both lists have entries, only the errors are shown
            // and the warnings are not mentioned.
            if (this.Analyzer.Errors.Count > 0)
            {
                var strErrors = string.Empty;
                // Puts each error on its own line under a count header. For example, two errors
                // give "2 errors found in the protocol" followed by the two messages.
                foreach (string error in this.Analyzer.Errors)
                {
                    strErrors = strErrors + error + Environment.NewLine;
                }

                ShowMessage(this.toast.ShowError, $"{this.Analyzer.Errors.Count} errors found in the protocol" + Environment.NewLine + strErrors);

                _ = this.Dispatcher.InvokeAsync(() =>
                {
                    this.btnVerifyProtocol.Foreground = new SolidColorBrush(Colors.Red);
                    this.txbMessageBar.Text = "Protocol has errors.";
                });
            }
            else if (this.Analyzer.Warnings.Count > 0)
            {
                var strWarnings = string.Empty;
                foreach (string warning in this.Analyzer.Warnings)
                {
                    strWarnings = strWarnings + warning + Environment.NewLine;
                }

                ShowMessage(this.toast.ShowWarning, $"{this.Analyzer.Warnings.Count} warnings found in the protocol" + Environment.NewLine + strWarnings);

                _ = this.Dispatcher.InvokeAsync(() =>
                {
                    this.btnVerifyProtocol.Foreground = new SolidColorBrush(Colors.Orange);
                    this.txbMessageBar.Text = "Protocol verified with warnings.";
                });
            }
            else
            {
                // TotalMinimumTime and TotalMaximumTime are in milliseconds, and both become
                // TimeSpans for display.
                var minTimeSpan = TimeSpan.FromMilliseconds(this.Analyzer.TotalMinimumTime);
                var maxTimeSpan = TimeSpan.FromMilliseconds(this.Analyzer.TotalMaximumTime);

                // Shows hours only when there is at least one. For example, 3,725,000 ms gives
                // "01:02:05", while 125,000 ms gives "02:05".
                string GetFormattedTimeDuration(TimeSpan timeSpan)
                {
                    return timeSpan.Hours > 0
                        ? $"{timeSpan.Hours:00}:{timeSpan.Minutes:00}:{timeSpan.Seconds:00}"
                        : $"{timeSpan.Minutes:00}:{timeSpan.Seconds:00}";
                }

                var minTimeString = GetFormattedTimeDuration(minTimeSpan);
                var maxTimeString = GetFormattedTimeDuration(maxTimeSpan);

                // The two totals differ only when the protocol draws random durations, so in that
                // case a range is shown instead of one time.
                if (this.Analyzer.TotalMinimumTime != this.Analyzer.TotalMaximumTime)
                {
                    ShowMessage(this.toast.ShowSuccess, $"No errors found in the protocol. Total duration will be between {minTimeString} and {maxTimeString} due to random values.");
                }
                else
                {
                    ShowMessage(this.toast.ShowSuccess, $"No errors found in the protocol. Total duration will be {maxTimeString}.");
                }

                _ = this.Dispatcher.InvokeAsync(() =>
                {
                    this.btnVerifyProtocol.Foreground = new SolidColorBrush(Colors.Green);
                    this.txbMessageBar.Text = "Protocol verified.";
                });
            }
        }

        /// <summary>
        /// Runs when verification stops early. It logs the engine's return value, queues a generic
        /// error, shows the results with checkAll false (the end-of-protocol checks are skipped
        /// because the walk did not reach the end) and unlocks the editor.
        /// </summary>
        private void Engine_VerifyAborted(object sender, Completion arg)
        {
            Console.WriteLine("");
            WriteToConsole("[Engine_VerifyAborted] Application aborted!");
            WriteToConsole("[Engine_VerifyAborted] " + arg.ReturnValue);

            if (arg != null)
            {
                // The error is added on the dispatcher, and DisplayVerifyResults below is posted
                // after it, so the error is already in Analyzer.Errors when the results are shown.
                _ = this.Dispatcher.InvokeAsync(() =>
                {
                    this.Analyzer.Errors.Add("A value is non valid or missing, please check the values in the protocol.");
                    this.txbMessageBar.Text = "Protocol verification failed";
                });
            }

            _ = this.Dispatcher.InvokeAsync(() => this.DisplayVerifyResults());

            // Queued after DisplayVerifyResults. Because that method queues its own color change
            // while it runs, its red, orange or green brush is applied after this black one, so
            // the result color is the one that stays.
            _ = this.Dispatcher.InvokeAsync(() =>
            {
                this.Editor.IsEnabled = true;
                this.btnVerifyProtocol.IsEnabled = true;
                this.btnVerifyProtocol.Foreground = new SolidColorBrush(Colors.Black);
                this.btnVerifyStop.IsEnabled = false;
            });
        }

        #endregion
        #region Menu Controls

        /// <summary>
        /// When no protocol file is set yet, asks for one like Save As does. Otherwise it
        /// overwrites the current file without asking. Cancelling the dialog leaves the file path,
        /// the label and the dirty flag unchanged.
        /// </summary>
        private void BtnSaveProtocol_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(FilePath.ProtocolFile))
            {
                var dlg = new SaveFileDialog
                {
                    // Set filter for file extension and default file extension 
                    DefaultExt = ".ppi",
                    Filter = "PPI Protocol Files (*.ppi)|*.ppi"
                };
                if (!string.IsNullOrEmpty(FilePath.LastProtocolFolder))
                {
                    dlg.InitialDirectory = FilePath.LastProtocolFolder;
                }

                // ShowDialog returns a nullable bool. GetValueOrDefault treats null the same as
                // Cancel, so nothing is saved.
                if (!dlg.ShowDialog().GetValueOrDefault())
                {
                    return;
                }

                // The chosen path becomes the current protocol file, so later plain saves go there
                // without a dialog.
                FilePath.ProtocolFile = dlg.FileName;
                this.txbProtocolName.Text = Path.GetFileName(FilePath.ProtocolFile);
                FilePath.LastProtocolFolder = new FileInfo(dlg.FileName).DirectoryName;
            }

            Serialization.Save(this.Editor.Script, FilePath.ProtocolFile);
            ShowMessage(this.toast.ShowSuccess, string.Format("Prococol successfully saved to {0}", FilePath.ProtocolFile));
            // Clears the editor's modified flag only after Save returns, so a save that throws
            // leaves the protocol marked as changed.
            this.Editor.IsModified = false;

            this.btnOpen.IsEnabled = true;
            this.btnSaveProtocol.IsEnabled = true;
            this.btnSaveProtocolAs.IsEnabled = true;
            this.btnPrintProtocol.IsEnabled = true;
            this.btnVerifyProtocol.IsEnabled = true;
        }


        /// <summary>
        /// Asks for a file name and saves the protocol of the editor to it.
        /// </summary>
        private void BtnSaveProtocolAs_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // stops editing of TextBox!

            // Always asks for a path, even when a protocol file is already set. Unlike
            // BtnSaveProtocol_Click, this method leaves btnSaveProtocol and btnPrintProtocol as
            // they are.
            var dlg = new SaveFileDialog
            {
                // Set filter for file extension and default file extension 
                DefaultExt = ".ppi",
                Filter = "PPI Protocol Files (*.ppi)|*.ppi",
                InitialDirectory = FilePath.LastProtocolFolder
            };

            if (!dlg.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            // Both FilePath values are updated before saving, so the next plain save and the next
            // dialog use the new file and folder.
            FilePath.ProtocolFile = dlg.FileName;
            FilePath.LastProtocolFolder = new FileInfo(dlg.FileName).DirectoryName;

            Serialization.Save(this.Editor.Script, FilePath.ProtocolFile);

            this.txbProtocolName.Text = Path.GetFileName(FilePath.ProtocolFile);

            ShowMessage(this.toast.ShowSuccess, string.Format("Prococol successfully saved to {0}", FilePath.ProtocolFile));

            this.btnOpen.IsEnabled = true;
            this.btnSaveProtocolAs.IsEnabled = true;
            this.Editor.IsModified = false;
            this.btnVerifyProtocol.IsEnabled = true;
        }


        private void BtnOpenProtocol_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // stops editing of TextBox!

            var dlg = new OpenFileDialog
            {
                // Set filter for file extension and default file extension 
                DefaultExt = ".ppi",
                Filter = "Visual Script Files (*.ppi)|*.ppi",
                Multiselect = false,
                InitialDirectory = FilePath.LastProtocolFolder
            };

            // A cancelled dialog returns before anything changes, so the current script stays in
            // the editor.
            if (!dlg.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            // Show wait cursor...
            Mouse.OverrideCursor = Cursors.Wait;
            DoEvents(); // ...also allows cursor to be immediately unset at end of method, even before Script has loaded

            // The editor is cleared before the load. If the load fails, the previous script and
            // file are restored, and the editor is enabled again by the finally block.
            var previousScript = this.Editor.Script;
            var previousFile = FilePath.ProtocolFile;
            this.Editor.Script = null;
            this.Editor.IsEnabled = false; // disable editing

            // The new path is set before Load so that Load reads it and the catch message can name
            // it. If loading fails, the catch puts the previous path back.
            FilePath.ProtocolFile = dlg.FileName;
            FilePath.LastProtocolFolder = new FileInfo(dlg.FileName).DirectoryName;
            try
            {
                // The "as" cast gives null when the file holds some other object. The editor is
                // then left empty and the method returns early: the finally block still re-enables
                // the editor and resets the cursor, but the name label and buttons are not
                // updated.
                var script = Serialization.Load(FilePath.ProtocolFile) as Script;
                // The toolbar is rebuilt before the loaded script is assigned to the editor.
                SetupScriptToolbar();
                this.Editor.Script = script;

                if (script == null)
                {
                    return;
                }

                this.txbProtocolName.Text = Path.GetFileName(FilePath.ProtocolFile);
                this.Editor.IsModified = false; // unset dirty-bit

                ShowMessage(this.toast.ShowSuccess, string.Format("Prococol successfully loaded from {0}", FilePath.ProtocolFile));
            }
            catch (Exception ex)
            {
                // Catching exception here, allows user to keep on using the editor while he corrects the issue
                // with the new one. They can still read the errormessage again as well.
                ShowMessage(this.toast.ShowWarning, string.Format("Error: " + ex.Message + " loading protocol {0}", FilePath.ProtocolFile));
                // Putting back the previous path and script lets the user keep editing the
                // protocol they had open before the failed load.
                FilePath.ProtocolFile = previousFile;
                this.Editor.Script = previousScript;
                return;
            }
            finally
            {
                this.Editor.IsEnabled = true; // enable editing
                Mouse.OverrideCursor = null;
            }

            // Only a successful load of a non-null script reaches this point, because both other
            // paths return inside the try.
            this.btnOpen.IsEnabled = true;
            this.btnSaveProtocol.IsEnabled = true;
            this.btnSaveProtocolAs.IsEnabled = true;
            this.btnPrintProtocol.IsEnabled = true;
            this.btnVerifyProtocol.IsEnabled = true;
            _ = this.Dispatcher.InvokeAsync(() =>
            {
                this.btnVerifyProtocol.Foreground = new SolidColorBrush(Colors.Black);
            });
        }

        /// <summary>
        /// Provides the toolbar created for the script to the Editor.
        /// </summary>
        private void SetupScriptToolbar()
        {
            // CreateToolbar builds a new toolbar on each call, and this hands it to the editor.
            this.Editor.SetToolBar(this.CreateToolbar());
        }

        /// <summary>
        /// creates a print preview of the Script and opens it in a window
        /// </summary>
        private void BtnPrintProtocol_Click(object sender, RoutedEventArgs e)
        {
            // Get the printer capabilities and save canvas dimensions
            PrintDialog pd = new PrintDialog();
            // The dialog is never shown, so the queue and ticket used are the ones it starts with.
            PrintCapabilities cap = pd.PrintQueue.GetPrintCapabilities(pd.PrintTicket);

            // This is the editor's live canvas, not a copy. Its transform, size and scroll offsets
            // are changed for the preview and put back at the end.
            Canvas scaleCanvas = this.Editor.SBCanvas;

            // Scale the canvas so that it fits the printable area
            double scale = Math.Min(
                                    cap.PageImageableArea.ExtentWidth / this.Editor.SBCanvas.ActualWidth,
                                    cap.PageImageableArea.ExtentHeight /
                                    this.Editor.SBCanvas.ActualHeight);

            // save scroll position... (before transform)
            double verticalScroll = this.Editor.ScrollerVerticalOffset;
            double horizontalScroll = this.Editor.ScrollerHorizontalOffset;

            // save original size...
            double oldWidth = scaleCanvas.Width;
            double oldHeight = scaleCanvas.Height;

            // save original scale transform to restore after print
            ScaleTransform scaleback = scaleCanvas.LayoutTransform as ScaleTransform;

            // Setup Canvas
            this.Editor.ScrollerVerticalOffset = 0;
            // Scroll offsets are set to zero so the canvas is laid out from its top-left corner
            // rather than from the part currently scrolled into view.
            this.Editor.ScrollerHorizontalOffset = 0;
            scaleCanvas.LayoutTransform = new ScaleTransform(scale, scale);
            Size sz = new Size(cap.PageImageableArea.ExtentWidth, cap.PageImageableArea.ExtentHeight);
            // Measure and Arrange force a layout pass at page size, so the fixed document built
            // next captures the scaled canvas.
            scaleCanvas.Measure(sz);
            scaleCanvas.Arrange(
                                new Rect(
                                         new Point(
                                                   cap.PageImageableArea.OriginWidth,
                                                   cap.PageImageableArea.OriginHeight),
                                         sz));

            // show the PrintPreview
            PrintHelper.ShowPrintPreview(PrintHelper.GetFixedDocument(scaleCanvas, pd));

            // restore original values
            scaleCanvas.LayoutTransform = scaleback;
            // Restores the transform, size and scroll position saved above, so the editor looks
            // the same after the preview as before it.
            scaleCanvas.Width = oldWidth;
            scaleCanvas.Height = oldHeight;
            this.Editor.ScrollerVerticalOffset = verticalScroll;
            this.Editor.ScrollerHorizontalOffset = horizontalScroll;
        }

        #endregion
        #region Custom Message

        /// <summary>
        /// Sends a toast through the given notifier method (ShowError, ShowWarning or ShowSuccess).
        /// A null text becomes an empty string and is stored in _lastMessage before it is shown.
        /// </summary>
        private void ShowMessage(Action<string, ToastNotifications.Core.MessageOptions> action, string name)
        {
            _lastMessage = name ?? "";

            // _count is pre-incremented for each message, so every toast gets a tag with a new
            // number: "[This is Tag Value (1)]", then "(2)", and so on. The toast stays open while
            // the mouse is over it and has a close button.
            var options = new ToastNotifications.Core.MessageOptions
            {
                CloseClickAction = this.CloseAction,
                Tag = $"[This is {nameof(ToastNotifications.Core.MessageOptions.Tag)} Value ({++this._count})]",
                FreezeOnMouseEnter = true,
                UnfreezeOnMouseLeave = true,
                ShowCloseButton = true
            };
            action.Invoke(_lastMessage, options);
        }

        private void CloseAction(ToastNotifications.Core.NotificationBase obj)
        {
            var tag = obj.DisplayPart.Notification.Options;
        }

        #endregion

        #region Methods_Click

        /// <summary>
        /// Starts a new experiment. If there are unsaved changes, it first asks Yes/No/Cancel. Yes
        /// saves through a dialog, No discards, and Cancel stops. A null sender marks a call from
        /// code: that path skips the name dialog and creates an experiment called "temporary".
        /// </summary>
        private void BtnNewExperiment_Click(object sender, RoutedEventArgs e)
        {
            var experimentDialog = new NewExperimentDialog();

            if (this.blnExperimentChanged)
            {
                MessageBoxResult result = MessageBox.Show("There are unsaved elements. Would you like to save them?", "Startle PPI", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    var save = new SaveFileDialog
                    {
                        Title = "Save EXPERIMENT file to",
                        FileName = this.GetSafeFilename(ExperimentSession.MyExperiment.ExperimentName),
                        Filter = "Experiment Files (*.xml)|*.xml;",
                        DefaultExt = ".xml",
                        InitialDirectory = FilePath.LastExperimentFolder
                    };
                    // If the save dialog is dismissed after answering Yes, the experiment is kept
                    // and nothing is created.
                    if (save.ShowDialog().GetValueOrDefault())
                    {
                        this.ExperimentSession.SaveExperimentToFile(save.FileName);
                        FilePath.LastExperimentFolder = new FileInfo(save.FileName).DirectoryName;
                    }
                    else
                    {
                        this.blnCreateExperimentCanceled = true;
                        return;
                    }
                }

                if (result == MessageBoxResult.Cancel)
                {
                    this.blnCreateExperimentCanceled = true;
                    return;
                }

                // Reached after Yes with a completed save, or after No. The current experiment is
                // cleared before the name dialog is shown.
                ExperimentSession.MyExperiment.ClearExperiment();
            }

            if (sender != null)
            {
                if (experimentDialog.ShowDialog().GetValueOrDefault())
                {
                    // Clears again before creating the new experiment, because this branch is also
                    // reached when there were no unsaved changes and the clear above was skipped.
                    ExperimentSession.MyExperiment.ClearExperiment();
                    ExperimentSession.CreateNewExperiment(experimentDialog.Answer);
                    this.LblExperimentName.Content = experimentDialog.Answer;
                    this.blnExperimentChanged = true;
                }
                else
                {
                    return;
                }
            }
            else
            {
                ExperimentSession.CreateNewExperiment("temporary");
                // The placeholder experiment is marked as unchanged, so the next New Experiment
                // does not offer to save it.
                this.blnExperimentChanged = false;
            }

            // Rebinding comes before the header refresh, and both come after CreateNewExperiment,
            // so the grids and counts show the new tables.
            this.ReBindDataGrids(); // Rebind data-source here
            this.RefreshDataGridHeaders();

            this.BtnNewTreatment.IsEnabled = true;
            this.BtnRemoveTreatment.IsEnabled = true;
            this.BtnAddStage.IsEnabled = true;
            this.BtnRemoveStage.IsEnabled = true;
            this.BtnAddAnimals.IsEnabled = true;
            this.BtnRemoveAnimal.IsEnabled = true;
            this.BtnSaveExperiment.IsEnabled = true;

            this.BtnPrintExperiment.IsEnabled = true;
        }

        /// <summary>
        /// Removes every character that is not allowed in a file name, plus ';' and '.'. For
        /// example, "Test v1.2; A" becomes "Test v12 A". Null gives null, and an empty string stays
        /// empty.
        /// </summary>
        public string GetSafeFilename(string filename)
        {
            if (filename == null) return null;

            var invalid = new string(Path.GetInvalidFileNameChars()) + ";.";

            // Regex.Escape lets the invalid characters be used literally inside one character
            // class, and Replace removes every match.
            var r = new Regex(string.Format("[{0}]", Regex.Escape(invalid)));
            filename = r.Replace(filename, "");
            return filename;
        }


        private void BtnOpenExperiment_Click(object sender, RoutedEventArgs e)
        {
            this.blnCreateExperimentCanceled = false;
            if (!this.blnCreateExperimentCanceled)
            {
                var open = new OpenFileDialog
                {
                    Filter = "Experiment Files (*.xml)|*.xml;",
                    InitialDirectory = FilePath.LastExperimentFolder
                };

                if (open.ShowDialog().GetValueOrDefault())
                {
                    // The name returned by LoadExperiment is written into MyExperiment and shown
                    // in the label.
                    var experimentName = this.ExperimentSession.LoadExperiment(open.FileName);
                    this.ExperimentSession.MyExperiment.ExperimentName = experimentName;
                    FilePath.LastExperimentFolder = new FileInfo(open.FileName).DirectoryName;
                    this.ReBindDataGrids();
                    this.LblExperimentName.Content = experimentName;
                    // Trials are recalculated before the header refresh, so the TRIALS count
                    // reflects the loaded treatments, stages and animals.
                    this.RecalculateTrials();
                    this.RefreshDataGridHeaders();
                    // The flag is set even right after a load, so a later New Experiment will
                    // offer to save the loaded experiment.
                    this.blnExperimentChanged = true;
                }
            }
        }

        /// <summary>
        /// Writes each table's row count into its grid header, for example "TREATMENTS (3)". Each
        /// of the four named tables must exist in ExperimentDS.
        /// </summary>
        private void RefreshDataGridHeaders()
        {
            this.TxtTreatmentsGridHeader.Text = "TREATMENTS (" + ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows.Count + ")";
            this.TxtStagesGridHeader.Text = "STAGES (" + ExperimentSession.MyExperiment.ExperimentDS.Tables["Stages"].Rows.Count + ")";
            this.TxtAnimalsGridHeader.Text = "ANIMALS (" + ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows.Count + ")";
            this.TxtTrialsGridHeader.Text = "TRIALS (" + ExperimentSession.MyExperiment.ExperimentDS.Tables["Trials"].Rows.Count + ")";
        }

        /// <summary>
        /// Does the same as BtnNewExperiment_Click with these differences: closing the save dialog
        /// after Yes carries on to clear the experiment, the save dialog has no DefaultExt, the
        /// experiment is not cleared again before creating the named one, and the "temporary" path
        /// leaves blnExperimentChanged as it was.
        /// </summary>
        private void CreateNewExperiment(object sender, RoutedEventArgs e)
        {
            var experimentDialog = new NewExperimentDialog();

            if (this.blnExperimentChanged)
            {
                MessageBoxResult result = MessageBox.Show("There are unsaved elements. Would you like to save them?", "Startle PPI", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    var save = new SaveFileDialog
                    {
                        Title = "Save EXPERIMENT file to",
                        FileName = this.GetSafeFilename(ExperimentSession.MyExperiment.ExperimentName),
                        Filter = "Experiment Files (*.xml)|*.xml;",
                        InitialDirectory = FilePath.LastExperimentFolder
                    };
                    if (save.ShowDialog().GetValueOrDefault())
                    {
                        this.ExperimentSession.SaveExperimentToFile(save.FileName);
                        FilePath.LastExperimentFolder = new FileInfo(save.FileName).DirectoryName;
                    }
                }

                if (result == MessageBoxResult.Cancel)
                {
                    this.blnCreateExperimentCanceled = true;
                    return;
                }

                ExperimentSession.MyExperiment.ClearExperiment();
            }

            if (sender != null)
            {
                if (experimentDialog.ShowDialog().GetValueOrDefault())
                {
                    ExperimentSession.CreateNewExperiment(experimentDialog.Answer);
                    this.LblExperimentName.Content = experimentDialog.Answer;
                    this.blnExperimentChanged = true;
                }
                else
                {
                    return;
                }
            }
            else
            {
                ExperimentSession.CreateNewExperiment("temporary");
            }

            this.ReBindDataGrids(); // Rebind data-source here
            this.RefreshDataGridHeaders();

            this.BtnNewTreatment.IsEnabled = true;
            this.BtnRemoveTreatment.IsEnabled = true;
            this.BtnAddStage.IsEnabled = true;
            this.BtnRemoveStage.IsEnabled = true;
            this.BtnAddAnimals.IsEnabled = true;
            this.BtnRemoveAnimal.IsEnabled = true;
            this.BtnSaveExperiment.IsEnabled = true;
            this.BtnPrintExperiment.IsEnabled = true;
        }

        /// <summary>
        /// Binds each grid to the DefaultView of its table in ExperimentDS. The binding points at
        /// the table objects that exist at call time, so it runs after an experiment is created or
        /// loaded.
        /// </summary>
        private void ReBindDataGrids()
        {
            this.DgTreatments.DataContext = ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].DefaultView;
            this.DgStages.DataContext = ExperimentSession.MyExperiment.ExperimentDS.Tables["Stages"].DefaultView;
            this.DgTrials.DataContext = ExperimentSession.MyExperiment.ExperimentDS.Tables["Trials"].DefaultView;
            this.DgAnimals.DataContext = ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].DefaultView;
        }

        /// <summary>
        /// Only a completed save clears blnExperimentChanged. A cancelled dialog leaves the
        /// experiment marked as changed.
        /// </summary>
        private void BtnSaveExperiment_Click(object sender, RoutedEventArgs e)
        {
            var save = new SaveFileDialog
            {
                Title = "Save EXPERIMENT file to",
                FileName = this.GetSafeFilename(ExperimentSession.MyExperiment.ExperimentName),
                Filter = "Experiment Files (*.xml)|*.xml;",
                InitialDirectory = FilePath.LastExperimentFolder
            };
            if (save.ShowDialog().GetValueOrDefault())
            {
                this.ExperimentSession.SaveExperimentToFile(save.FileName);
                FilePath.LastExperimentFolder = new FileInfo(save.FileName).DirectoryName;

                this.blnExperimentChanged = false;
            }
        }

        private void BtnNewTreatment_Click(object sender, RoutedEventArgs e)
        {
            // Adding a treatment changes the trial list, so trials and header counts are rebuilt
            // right after.
            ExperimentSession.MyExperiment.AddNewTreatment();
            this.RecalculateTrials();
            this.RefreshDataGridHeaders();
            this.blnExperimentChanged = true;
        }

        private void BtnRemoveTreatment_Click(object sender, RoutedEventArgs e)
        {
            // The row index is looked up in the table from the selected DataRowView, not taken
            // from the grid. The grid shows the DefaultView, whose order can differ from the
            // table's. With no row selected, the index is -1.
            var index = this.DgTreatments.SelectedItem is DataRowView selectedRow ? ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows.IndexOf(selectedRow.Row) : -1;
            if (index >= 0)
            {
                // A treatment can only be removed while its Animals count is zero, which keeps
                // animals from pointing at a missing treatment.
                if (Convert.ToInt32(ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows[index]["Animals"]) <= 0)
                {
                    var treatmentId = ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows[index]["TreatmentID"].ToString();
                    if (MessageBox.Show("Are you sure to remove treatment " + treatmentId + "?", "Remove Treatment", MessageBoxButton.YesNo) ==
                        MessageBoxResult.No)
                    {
                        return;
                    }

                    ExperimentSession.MyExperiment.RemoveTreatment(index);
                    this.blnExperimentChanged = true;
                }
                else
                {
                    MessageBox.Show("Only treatments with no animals can be deleted", "Error", MessageBoxButton.OK);
                    return;
                }

                this.RecalculateTrials();
                this.RefreshDataGridHeaders();
            }
            else
            {
                MessageBox.Show("There is not a treatment selected", "Remove Treatment", MessageBoxButton.OK);
            }
        }


        private void BtnAddAnimals_Click(object sender, RoutedEventArgs e)
        {
            var animalDialog = new InsertAnimals(ExperimentSession);
            if (animalDialog.ShowDialog().GetValueOrDefault())
            {
                // The dialog's values are passed straight to AddNewAnimals. The quantity decides
                // how many rows are added for the chosen treatment, sex, weight and color.
                ExperimentSession.MyExperiment.AddNewAnimals(animalDialog.quantityValue, animalDialog.treatmentValue, animalDialog.genderValue, animalDialog.weightValue, animalDialog.colorValue);
                // Recounts the animals for each treatment. AnimalsToTreatment also recalculates
                // trials and refreshes headers, so those calls run again below.
                this.AnimalsToTreatment(this, null);
                this.blnExperimentChanged = true;

                this.RecalculateTrials();
                this.RefreshDataGridHeaders();
            }
        }


        private void BtnRemoveAnimal_Click(object sender, RoutedEventArgs e)
        {
            // lastIndex keeps the grid position of the removed row, so a neighbor can be selected
            // once the grid has refreshed.
            int lastIndex = 0;
            if (this.DgAnimals.SelectedIndex >= 0)
            {
                // The table row is found from the selected DataRowView, because the grid's
                // SelectedIndex is a position in the view and may not match the table's row order.
                var index = ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows.IndexOf(((DataRowView)this.DgAnimals.SelectedItem).Row);
                lastIndex = this.DgAnimals.SelectedIndex;
                var animalId = ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows[index]["AnimalID"].ToString();
                if (MessageBox.Show("Are you sure to remove animal " + animalId + "?", "Remove Animal", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return;
                }

                ExperimentSession.MyExperiment.RemoveAnimal(index);
                this.AnimalsToTreatment(this, null);
                this.blnExperimentChanged = true;

                // Posted to the dispatcher so it runs after this handler returns and the grid has
                // dropped the removed row. For example, in a five-row grid removing position 1
                // selects the row that moved into position 1, while removing position 4 selects
                // the new last row at position 3.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (this.DgAnimals.Items.Count > lastIndex)
                    {
                        var item = this.DgAnimals.Items[lastIndex];
                        this.DgAnimals.SelectedItems.Add(item);
                    }
                    else if (this.DgAnimals.Items.Count > 0)
                    {
                        var item = this.DgAnimals.Items[this.DgAnimals.Items.Count - 1];
                        this.DgAnimals.SelectedItems.Add(item);
                    }
                }), System.Windows.Threading.DispatcherPriority.Normal, null);

                this.RecalculateTrials();
                this.RefreshDataGridHeaders();
            }
            else
            {
                MessageBox.Show("There is not an animal selected", "Remove Animal", MessageBoxButton.OK);
            }
        }

        private void BtnNewStage_Click(object sender, RoutedEventArgs e)
        {
            ExperimentSession.MyExperiment.AddNewStage();
            this.blnExperimentChanged = true;
            this.RecalculateTrials();
            this.RefreshDataGridHeaders();
        }

        private void BtnRemoveStage_Click(object sender, RoutedEventArgs e)
        {
            if (this.DgStages.SelectedIndex >= 0)
            {
                // As with animals, the table index comes from the selected row's DataRow rather
                // than from the grid position.
                var index = ExperimentSession.MyExperiment.ExperimentDS.Tables["Stages"].Rows.IndexOf(((DataRowView)this.DgStages.SelectedItem).Row);
                var stageId = ExperimentSession.MyExperiment.ExperimentDS.Tables["Stages"].Rows[index]["StageID"].ToString();
                if (MessageBox.Show("Are you sure to remove stage " + stageId + "?", "Remove Stage", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return;
                }

                ExperimentSession.MyExperiment.RemoveStage(index);
                this.blnExperimentChanged = true;
                this.RecalculateTrials();
                this.RefreshDataGridHeaders();
            }
            else
            {
                MessageBox.Show("There is not a stage selected", "Remove Stage", MessageBoxButton.OK);
            }
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            // Uses the default print queue in portrait. If the user cancels the dialog, nothing is
            // printed.
            var printDialog = new System.Windows.Controls.PrintDialog
            {
                PrintQueue = LocalPrintServer
                    .GetDefaultPrintQueue()
            };
            printDialog.PrintTicket.PageOrientation = PageOrientation.Portrait;


            if (printDialog.ShowDialog() == false)
            {
                return;
            }

            //create a paginator around the trials grid
            //with the experiment name as page header
            var experimentName = "Experiment: " + this.LblExperimentName.Content;

            var pageSize =
                new Size(printDialog.PrintableAreaWidth,
                    printDialog.PrintableAreaHeight);


            // Pages the trials grid with the experiment name as header, the printable area as page
            // size and 30/20 margins. The document is sent to the printer under the job name given
            // below.
            var paginator = new CustomDataGridDocumentPaginator(this.DgTrials, experimentName, pageSize, new Thickness(30d, 20d, 30d, 20d), MIN_PEAK_TO_PEAK, MIN_PEAK_TO_PEAK, new Thickness(5,0,5,0));


            //send to printer
            printDialog.PrintDocument(paginator, "Startle PPI Animal List");
        }

        /// <summary>
        /// Rebuilds each treatment's Animals count from scratch: it sets every count to zero, then
        /// adds one for each animal whose TreatmentID matches a treatment. For example, animals
        /// assigned to A, A and B give A = 2, B = 1 and 0 for every other treatment.
        /// </summary>
        private void AnimalsToTreatment(object sender, SelectionChangedEventArgs e)
        {
            for (int i = 0; i < ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows.Count; i++)
            {
                ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows[i]["Animals"] = 0;
            }

            for (int i = 0; i < ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows.Count; i++)
            {
                if (!string.IsNullOrEmpty(ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows[i]["TreatmentID"].ToString()))
                {
                    // The direct cast needs TreatmentID to be stored as a string in the Animals
                    // table.
                    var treatmentId = (string)ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows[i]["TreatmentID"];
                    if (treatmentId != "" && treatmentId != null)
                    {
                        WriteToConsole("[AnimalsToTreatment] Adding Animal to Treatment " + treatmentId);
                        // Single quotes are doubled for DataTable.Select, so an ID such as O'Neil
                        // becomes the filter literal 'O''Neil' and does not end the string early.
                        // Animals whose ID matches no treatment are not counted.
                        var rows = ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Select("TreatmentID = '" + treatmentId.Replace("'", "''") + "'");
                        if (rows.Length != 0)
                        {
                            // The count is unboxed as ulong, so the Animals column must hold
                            // UInt64 values. AcceptChanges marks the updated row as unchanged.
                            rows[0]["Animals"] = (ulong)rows[0]["Animals"] + (ulong)1;
                            rows[0].AcceptChanges();
                        }
                    }
                }
            }

            // The new counts affect the trials, so trials and headers are rebuilt last.
            this.RecalculateTrials();
            this.RefreshDataGridHeaders();
        }
        #endregion
    }
}
