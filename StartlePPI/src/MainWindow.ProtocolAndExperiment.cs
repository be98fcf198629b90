/*
 * Handles protocol verification results, protocol file open/save/print, and the experiment manager
 * buttons of the main window. Verification callbacks read the shared Analyzer state (flags plus
 * Errors and Warnings lists) and queue control updates through Dispatcher.InvokeAsync. Protocol
 * actions keep the current path and last folder in FilePath and sync Editor.IsModified and the
 * ribbon buttons. Experiment actions change the tables of
 * ExperimentSession.MyExperiment.ExperimentDS, then call RecalculateTrials before
 * RefreshDataGridHeaders so the trial count is up to date, and set blnExperimentChanged, which the
 * new-experiment flow checks before it discards data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Printing;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fluent;
using Microsoft.Win32;
using ScratchNet;
using StartlePPI.Classes;
using ToastNotifications.Core;
using ToastNotifications.Messages;
using TextBox = System.Windows.Controls.TextBox;

namespace StartlePPI
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow, IRibbonWindow
    {
        /// <summary>
        /// Runs when the verification run finishes normally. It reports with the full end-of-script
        /// checks and then returns the editor to edit mode. Both steps are queued with InvokeAsync
        /// at the same priority, so the report runs before the buttons are re-enabled.
        /// </summary>
        private void Engine_VerifyCompleted(object e, object arg)
        {
            Console.WriteLine();
            WriteToConsole("[Engine_VerifyCompleted] Application complete");
            // Passing true adds checks that only make sense once the whole script has run: an END
            // block exists, every environment output and the recording were stopped, and recording
            // was used at least once.
            Dispatcher.InvokeAsync((() => { DisplayVerifyResults(true); }));

            //Scratch application completed, setup state back to edit mode
            Dispatcher.InvokeAsync((() =>
            {
                // Re-enabling the editor and Verify while disabling Stop restores the edit state;
                // Stop is only enabled while a run is in progress.
                Editor.IsEnabled = true;
                btnVerifyProtocol.IsEnabled = true;
                btnVerifyStop.IsEnabled = false;
            }));
        }

        /// <summary>
        /// Turns the Analyzer flags and lists into one toast and a colored Verify button. Errors
        /// take priority: warnings are shown only when the error list is empty, and the duration
        /// estimate only when both lists are empty. The closing checks append to the lists the
        /// analyzer already filled. With checkAll false, as on the abort path, only the START check
        /// is added.
        /// </summary>
        private void DisplayVerifyResults(bool checkAll = false)
        {
            // The START check runs on both paths, so an aborted script with no START block still
            // reports it.
            if (!Analyzer.MainExists)
            {
                Analyzer.Errors.Add("No START block has been defined");
            }
            if (checkAll)
            {
                if (!Analyzer.EndExists)
                {
                    Analyzer.Errors.Add("No Protocol End has been defined");
                }
                // Each Env*Active flag still true means the script switched that output on and
                // never stopped it before the end. Each becomes its own error line.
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
                // A protocol without recording only gets a warning, so it can still pass
                // verification with no errors.
                if (!Analyzer.RecordingHasBeenUsed)
                {
                    Analyzer.Warnings.Add("No recording has been set.");
                }
            }
            if (Analyzer.Errors.Count > 0)
            {
                // Builds one line per message. For example, two errors give "2 errors found in the
                // protocol" followed by the two messages on separate lines.
                string errorsReport = String.Empty;
                foreach (string errorMessage in Analyzer.Errors)
                {
                    errorsReport += errorMessage + Environment.NewLine;
                }

                // The toast is shown directly, while the button color and status text are queued
                // on the Dispatcher.
                ShowMessage(toast.ShowError,
                Analyzer.Errors.Count + " errors found in the protocol" + Environment.NewLine + errorsReport);
                Dispatcher.InvokeAsync((() =>
                {
                    btnVerifyProtocol.Foreground = new SolidColorBrush(Colors.Red);
                    txbMessageBar.Text = "Protocol has errors.";
                }));
            }
            else
            {
                if (Analyzer.Warnings.Count > 0)
                {
                    string warningsReport = String.Empty;
                    foreach (string warningMessage in Analyzer.Warnings)
                    {
                        warningsReport += warningMessage + Environment.NewLine;
                    }
                    ShowMessage(toast.ShowWarning,
                    Analyzer.Warnings.Count + " warnings found in the protocol" + Environment.NewLine + warningsReport);
                    Dispatcher.InvokeAsync((() =>
                    {
                        btnVerifyProtocol.Foreground = new SolidColorBrush(Colors.Orange);
                        txbMessageBar.Text = "Protocol verified with warnings.";
                    }));
                }
                else
                {
                    // Analyzer totals are in milliseconds. For example, 3,725,000 ms has one hour
                    // and shows as 01:02:05, while 125,000 ms has zero hours and shows as
                    // minutes:seconds, 02:05.
                    var minTotal = TimeSpan.FromMilliseconds(Analyzer.TotalMinimumTime);
                    var maxTotal = TimeSpan.FromMilliseconds(Analyzer.TotalMaximumTime);
                    var minString = minTotal.Hours > 0 ?
                                    string.Format("{0:00}:{1:00}:{2:00}", minTotal.Hours, minTotal.Minutes, minTotal.Seconds) :
                                    string.Format("{0:00}:{1:00}", minTotal.Minutes, minTotal.Seconds);
                    var maxString = maxTotal.Hours > 0 ?
                                    string.Format("{0:00}:{1:00}:{2:00}", maxTotal.Hours, maxTotal.Minutes, maxTotal.Seconds) :
                                    string.Format("{0:00}:{1:00}", maxTotal.Minutes, maxTotal.Seconds);
                    // Different minimum and maximum totals come from random durations in the
                    // script, so a range is reported; equal totals give a single value.
                    if (Analyzer.TotalMinimumTime != Analyzer.TotalMaximumTime)
                    {
                        ShowMessage(toast.ShowSuccess, "No errors found in the protocol. Total duration will be between " + minString + " and " + maxString + " due to random values.");
                    }
                    else
                    {
                        ShowMessage(toast.ShowSuccess, "No errors found in the protocol. Total duration will be " + maxString + ".");
                    }

                    Dispatcher.InvokeAsync((() =>
                    {
                        btnVerifyProtocol.Foreground = new SolidColorBrush(Colors.Green);
                        txbMessageBar.Text = "Protocol verified.";
                    }));
                }
            }
            
        }

        /// <summary>
        /// Runs when the verification run stops early. When a completion object is given, a generic
        /// "value missing" error is queued onto Analyzer.Errors and the status text changes. The
        /// results are then reported without the end-of-script checks.
        /// </summary>
        private void Engine_VerifyAborted(object sender, Completion arg)
        {
            Console.WriteLine();
            WriteToConsole("[Engine_VerifyAborted] Application aborted!");
            WriteToConsole("[Engine_VerifyAborted] " + arg.ReturnValue);

            if (arg != null)
            {
                Dispatcher.Invoke((() =>
                {
                    Analyzer.Errors.Add("A value is non valid or missing, please check the values in the protocol.");
                    txbMessageBar.Text = "Protocol verification failed";
                }));
            }

            // Called without checkAll: the run never reached its end, so the END and "not stopped"
            // checks would only report outputs that had no chance to stop.
            DisplayVerifyResults();

            //Scratch application was aborted, setup state back to edit mode
            Dispatcher.InvokeAsync((() =>
            {
                Editor.IsEnabled = true;
                btnVerifyProtocol.IsEnabled = true;
                // This is queued after the color update inside DisplayVerifyResults, and
                // same-priority Dispatcher work runs in order, so the Verify button ends black
                // after an abort.
                btnVerifyProtocol.Foreground = new SolidColorBrush(Colors.Black);
                btnVerifyStop.IsEnabled = false;
            }));
        }

        /// <summary>
        /// Writes the script to the current protocol path. A save dialog appears only when no path
        /// is set yet, and cancelling it leaves the path, name and modified state unchanged. After
        /// saving, IsModified is cleared and all protocol buttons are enabled.
        /// </summary>
        private void BtnSaveProtocol_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(FilePath.ProtocolFile))
            {
                var dlg = new SaveFileDialog { DefaultExt = ".ppi", Filter = "PPI Protocol Files (*.ppi)|*.ppi" };
                // The dialog starts in the last protocol folder only when one has been recorded.
                if (!string.IsNullOrEmpty(FilePath.LastProtocolFolder))
                {
                    dlg.InitialDirectory = FilePath.LastProtocolFolder;
                }
                bool? result = dlg.ShowDialog();

                if (result != true)
                {
                    return;
                }

                FilePath.ProtocolFile = dlg.FileName;
                txbProtocolName.Text = Path.GetFileName(FilePath.ProtocolFile);
                // Remembers the folder so later Open and Save As dialogs start there.
                FilePath.LastProtocolFolder = new FileInfo(dlg.FileName).DirectoryName;
            }

            //Save file
            Serialization.Save(Editor.Script, FilePath.ProtocolFile);
            ShowMessage(toast.ShowSuccess, string.Format("Prococol successfully saved to {0}", FilePath.ProtocolFile));

            //Reset Modify state
            Editor.IsModified = false;

            //UI update
            btnOpen.IsEnabled = true;
            btnSaveProtocol.IsEnabled = true;
            btnSaveProtocolAs.IsEnabled = true;
            btnPrintProtocol.IsEnabled = true;
            btnVerifyProtocol.IsEnabled = true;
        }

        /// <summary>
        /// Always asks for a path. The chosen file becomes the current protocol path, so a later
        /// plain Save writes to it without asking.
        /// </summary>
        private void BtnSaveProtocolAs_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var dlg = new SaveFileDialog
            {
                DefaultExt = ".ppi",
                Filter = "PPI Protocol Files (*.ppi)|*.ppi",
                InitialDirectory = FilePath.LastProtocolFolder
            };
            bool? result = dlg.ShowDialog();

            if (result != true)
            {
                return;
            }

            // The path and folder are updated before saving, so they keep the new file even if
            // Serialization.Save throws.
            FilePath.ProtocolFile = dlg.FileName;
            FilePath.LastProtocolFolder = new FileInfo(dlg.FileName).DirectoryName;
            Serialization.Save(Editor.Script, FilePath.ProtocolFile);
            txbProtocolName.Text = Path.GetFileName(FilePath.ProtocolFile);
            ShowMessage(toast.ShowSuccess, string.Format("Prococol successfully saved to {0}", FilePath.ProtocolFile));
            btnOpen.IsEnabled = true;
            btnSaveProtocolAs.IsEnabled = true;
            //Reset Modify state
            Editor.IsModified = false;
            btnVerifyProtocol.IsEnabled = true;
        }

        /// <summary>
        /// Loads a .ppi script into the editor under a wait cursor. A load that fails puts the
        /// previous script and file back. The cursor override is cleared on every exit inside the
        /// dialog branch: null script, exception or success.
        /// </summary>
        private void BtnOpenProtocol_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var dlg = new OpenFileDialog
            {
                DefaultExt = ".ppi",
                Filter = "Visual Script Files (*.ppi)|*.ppi",
                Multiselect = false,
                InitialDirectory = FilePath.LastProtocolFolder
            };

            if (dlg.ShowDialog() == true)
            {
                //Change cursor to wait
                Mouse.OverrideCursor = Cursors.Wait;
                DoEvents();
                var previousScript = Editor.Script;
                var previousFile = FilePath.ProtocolFile;
                // A load that fails puts the previous script and file back.
                void RestorePrevious()
                {
                    FilePath.ProtocolFile = previousFile;
                    Editor.Script = previousScript;
                    Editor.IsEnabled = previousScript != null;
                    Mouse.OverrideCursor = null;
                }
                //Temporaly set a null script to the editor (Prevent Xaml Parser Hung On Slow Machines)
                Editor.Script = null;

                //Disable Editor control During Script Loading
                Editor.IsEnabled = false;

                //Load Script from File
                FilePath.ProtocolFile = dlg.FileName;
                // The folder is recorded before loading, so it stays pointed at the chosen file's
                // folder even when loading fails.
                FilePath.LastProtocolFolder = new FileInfo(dlg.FileName).DirectoryName;
                try
                {
                    // The cast uses 'as', so a file holding some other object type yields null
                    // instead of throwing.
                    var loadedScript = Serialization.Load(FilePath.ProtocolFile) as Script;

                    // The editor toolbar is rebuilt before the loaded script is assigned.
                    SetupScriptToolbar();

                    Editor.Script = loadedScript;

                    // A null result returns silently with the previous script and file back in
                    // place, the protocol name unchanged and no toast shown.
                    if (loadedScript == null)
                    {
                        RestorePrevious();
                        return;
                    }

                    txbProtocolName.Text = Path.GetFileName(FilePath.ProtocolFile);
                    //Reset Modify state
                    Editor.IsModified = false;
                    //Notify
                    ShowMessage(toast.ShowSuccess, string.Format("Prococol successfully loaded from {0}", FilePath.ProtocolFile));
                }
                catch (Exception ex)
                {
                    // A load error shows a warning and returns with the previous script and file
                    // back in place, and the editor enabled if it holds a script.
                    ShowMessage(toast.ShowWarning, string.Format("Error: " + ex.Message + " loading protocol {0}", FilePath.ProtocolFile));
                    RestorePrevious();

                    return;
                }

                //Enable editor
                Editor.IsEnabled = true;

                //UI Update
                btnOpen.IsEnabled = true;
                btnSaveProtocol.IsEnabled = true;
                btnSaveProtocolAs.IsEnabled = true;
                btnPrintProtocol.IsEnabled = true;
                btnVerifyProtocol.IsEnabled = true;
                // The Verify color from any earlier result belonged to the previous script, so it
                // is reset to black for the newly loaded one.
                Dispatcher.InvokeAsync((() =>
                {
                    btnVerifyProtocol.Foreground = new SolidColorBrush(Colors.Black);
                }));

                //Disable MouseWait Cursor
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Installs the toolbar produced by CreateToolbar into the block editor; the open path
        /// calls it before each loaded script is shown.
        /// </summary>
        private void SetupScriptToolbar()
        {
            Editor.SetToolBar(CreateToolbar());
        }

        /// <summary>
        /// Prints the block canvas scaled to fill the printable area, using the dialog's default
        /// queue and ticket without showing it. The canvas is rescaled and scrolled for capture,
        /// then restored. The scale is the smaller of the width and height ratios. For example, a
        /// 700x1000 area and a 1400x1000 canvas give min(0.5, 1.0) = 0.5, which keeps the aspect
        /// ratio.
        /// </summary>
        private void BtnPrintProtocol_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new PrintDialog();
            var queue = dlg.PrintQueue;
            var capabilities = queue.GetPrintCapabilities(dlg.PrintTicket);

            //Get canvas
            var original = Editor.SBCanvas;

            //Calculate maximum factor of scale
            var maxFactor = Math.Min(capabilities.PageImageableArea.ExtentWidth / Editor.SBCanvas.ActualWidth,
                                     capabilities.PageImageableArea.ExtentHeight / Editor.SBCanvas.ActualHeight);

            //Store actual values for revert visual status
            var vOffset = Editor.ScrollerVerticalOffset;
            // Scroll offsets, explicit size and transform are saved first so the editor looks the
            // same after printing.
            var hOffset = Editor.ScrollerHorizontalOffset;
            var actualWidth = original.Width;
            var actualHeight = original.Height;
            // 'as' yields null when the canvas has no ScaleTransform, and that null is what gets
            // restored afterwards.
            var oldTransform = original.LayoutTransform as ScaleTransform;

            //Restore to top-left for scroll to consider visible all of canvas
            Editor.ScrollerVerticalOffset = 0;
            // Scrolling to the origin brings the whole canvas into view before it is captured.
            Editor.ScrollerHorizontalOffset = 0;

            //Apply scale for use all of page
            original.LayoutTransform = new ScaleTransform(maxFactor, maxFactor);

            // Measure and Arrange force a layout pass at page size with the new scale, placed at
            // the imageable origin, before GetFixedDocument captures the canvas.
            var sz = new Size(capabilities.PageImageableArea.ExtentWidth, capabilities.PageImageableArea.ExtentHeight);
            original.Measure(sz);
            original.Arrange(new Rect(new Point(capabilities.PageImageableArea.OriginWidth,
                                                capabilities.PageImageableArea.OriginHeight), sz));

            //Show print preview window
            var fixedDocument = PrintHelper.GetFixedDocument(original, dlg);
            PrintHelper.ShowPrintPreview(fixedDocument);

            //Revert visual status
            original.LayoutTransform = oldTransform;
            // Width and Height are written back explicitly, including the values they had before
            // the Arrange call.
            original.Width = actualWidth;
            original.Height = actualHeight;
            Editor.ScrollerVerticalOffset = vOffset;
            Editor.ScrollerHorizontalOffset = hOffset;
        }

        /// <summary>
        /// Shows a toast through the given ToastNotifications method with a shared option set:
        /// close button, and freeze while the mouse hovers. Each call increments _count, so every
        /// toast gets a distinct tag.
        /// </summary>
        private void ShowMessage(Action<string, MessageOptions> action, string name)
        {
            var options = new MessageOptions
            {
                CloseClickAction = CloseAction,
                Tag = string.Format("[This is Tag Value ({0})]", ++_count),
                FreezeOnMouseEnter = true,
                UnfreezeOnMouseLeave = true,
                ShowCloseButton = true
            };

            // Null text is shown as an empty message, and the shown text is kept in _lastMessage.
            _lastMessage = name ?? "";
            action(_lastMessage, options);
        }

        /// <summary>
        /// Registered as the close-click action for every toast this window shows.
        /// </summary>
        private void CloseAction(NotificationBase obj)
        {
            MessageOptions msg = obj.DisplayPart.Notification.Options;
        }





        #region Experiment Manager functions
        /// <summary>
        /// Starts a new experiment. When blnExperimentChanged is set, the user chooses Yes, No or
        /// Cancel. Yes offers a save dialog, No discards, and Cancel sets
        /// blnCreateExperimentCanceled and stops, as does cancelling the save dialog after Yes. The
        /// experiment is cleared again just before creation.
        /// </summary>
        private void BtnNewExperiment_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new NewExperimentDialog();
            if (blnExperimentChanged)
            {
                MessageBoxResult result = MessageBox.Show("There are unsaved elements. Would you like to save them?", "Startle PPI", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    var expDialog = new SaveFileDialog
                    {
                        Title = "Save EXPERIMENT file to",
                        FileName = GetSafeFilename(ExperimentSession.MyExperiment.ExperimentName),
                        Filter = "Experiment Files (*.xml)|*.xml;",
                        DefaultExt = ".xml",
                        InitialDirectory = FilePath.LastExperimentFolder
                    };
                    if (expDialog.ShowDialog() == true)
                    {
                        ExperimentSession.SaveExperimentToFile(expDialog.FileName);
                        FilePath.LastExperimentFolder = new FileInfo(expDialog.FileName).DirectoryName;
                    }
                    else
                    {
                        blnCreateExperimentCanceled = true;
                        return;
                    }
                }
                if (result == MessageBoxResult.Cancel)
                {
                    blnCreateExperimentCanceled = true;
                    return;
                }
                ExperimentSession.MyExperiment.ClearExperiment();
            }
            

            // A null sender is the programmatic path: no name dialog, an experiment named
            // "temporary", and the changed flag cleared. Cancelling the name dialog returns after
            // any earlier clear, without rebinding the grids or enabling the buttons.
            if (sender != null)
            {
                if (dlg.ShowDialog() == true)
                {
                    ExperimentSession.MyExperiment.ClearExperiment();
                    ExperimentSession.CreateNewExperiment(dlg.Answer);
                    LblExperimentName.Content = dlg.Answer;
                    blnExperimentChanged = true;
                }
                else
                {
                    return;
                }
            }
            else
            {
                ExperimentSession.CreateNewExperiment("temporary");
                blnExperimentChanged = false;
            }
            
            // The grids are rebound to the tables' DefaultViews after creation so they show the
            // new experiment's data.
            ReBindDataGrids();
            RefreshDataGridHeaders();
            EnableExperimentEditing();
        }

        /// <summary>
        /// Makes the experiment editable and savable: after New, after Open and at start, where
        /// the temporary experiment is shown.
        /// </summary>
        private void EnableExperimentEditing()
        {
            //Make it able to add
            BtnNewTreatment.IsEnabled = true;
            BtnRemoveTreatment.IsEnabled = true;
            BtnAddStage.IsEnabled = true;
            BtnRemoveStage.IsEnabled = true;
            BtnAddAnimals.IsEnabled = true;
            BtnRemoveAnimal.IsEnabled = true;
            BtnSaveExperiment.IsEnabled = true;
            BtnPrintExperiment.IsEnabled = true;
        }

        /// <summary>
        /// Removes every character that is invalid in a file name, plus ';' and '.'. For example,
        /// "Exp. 1/A" becomes "Exp 1A". Null input returns null.
        /// </summary>
        public string GetSafeFilename(string filename)
        {
            if (filename == null) return null;
            // Regex.Escape keeps characters such as '\', '|', '*', '?' and '.' literal inside the
            // bracket class.
            string invalidChars = new string(Path.GetInvalidFileNameChars()) + ";.";
            Regex re = new Regex(string.Format("[{0}]", Regex.Escape(invalidChars)));
            filename = re.Replace(filename, "");
            return filename;
        }

        /// <summary>
        /// Loads an XML experiment file with no unsaved-changes prompt. The name returned by
        /// LoadExperiment is written to the experiment and the title label.
        /// </summary>
        private void BtnOpenExperiment_Click(object sender, RoutedEventArgs e)
        {
            blnCreateExperimentCanceled = false;
            if (!blnCreateExperimentCanceled)
            {
                var dlg = new OpenFileDialog
                {
                    Filter = "Experiment Files (*.xml)|*.xml;",
                    InitialDirectory = FilePath.LastExperimentFolder
                };

                // Show open file dialog box
                if (dlg.ShowDialog() == true)
                {
                    // LoadExperiment fills the session's tables, and the grids are rebound to them
                    // right after.
                    string experimentName = ExperimentSession.LoadExperiment(dlg.FileName);
                    ExperimentSession.MyExperiment.ExperimentName = experimentName;
                    FilePath.LastExperimentFolder = new FileInfo(dlg.FileName).DirectoryName;
                    ReBindDataGrids();
                    LblExperimentName.Content = experimentName;
                    // Trials are regenerated before the headers are counted, so the TRIALS header
                    // matches the new rows.
                    RecalculateTrials();
                    RefreshDataGridHeaders();
                    blnExperimentChanged = true;
                    EnableExperimentEditing();
                }
            }

        }
        /// <summary>
        /// Header captions show the row count of each table. For example, three treatment rows give
        /// "TREATMENTS (3)". All four named tables must exist in ExperimentDS.
        /// </summary>
        private void RefreshDataGridHeaders()
        {
            TxtTreatmentsGridHeader.Text = "TREATMENTS (" + ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows.Count.ToString() + ")";
            TxtStagesGridHeader.Text = "STAGES (" + ExperimentSession.MyExperiment.ExperimentDS.Tables["Stages"].Rows.Count.ToString() + ")";
            TxtAnimalsGridHeader.Text = "ANIMALS (" + ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows.Count.ToString() + ")";
            TxtTrialsGridHeader.Text = "TRIALS (" + ExperimentSession.MyExperiment.ExperimentDS.Tables["Trials"].Rows.Count.ToString() + ")";
        }

        /// <summary>
        /// Follows the same flow as BtnNewExperiment_Click with three differences: it does not
        /// clear again after the name dialog, the null-sender path leaves blnExperimentChanged as
        /// it was, and its save dialog sets no DefaultExt.
        /// </summary>
        private void CreateNewExperiment(object sender, RoutedEventArgs e)
        {
            var dlg = new NewExperimentDialog();
            if (blnExperimentChanged)
            {
                MessageBoxResult result = MessageBox.Show("There are unsaved elements. Would you like to save them?", "Startle PPI", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    var expDialog = new SaveFileDialog
                    {
                        Title = "Save EXPERIMENT file to",
                        FileName = GetSafeFilename(ExperimentSession.MyExperiment.ExperimentName),
                        Filter = "Experiment Files (*.xml)|*.xml;",
                        InitialDirectory = FilePath.LastExperimentFolder
                    };
                    if (expDialog.ShowDialog() == true)
                    {
                        ExperimentSession.SaveExperimentToFile(expDialog.FileName);
                        FilePath.LastExperimentFolder = new FileInfo(expDialog.FileName).DirectoryName;
                    }
                    else
                    {
                        blnCreateExperimentCanceled = true;
                        return;
                    }
                }
                if (result == MessageBoxResult.Cancel)
                {
                    blnCreateExperimentCanceled = true;
                    return;
                }
                ExperimentSession.MyExperiment.ClearExperiment();
            }
            if (sender != null)
            {
                if (dlg.ShowDialog() == true)
                {
                    ExperimentSession.CreateNewExperiment(dlg.Answer);
                    LblExperimentName.Content = dlg.Answer;
                    blnExperimentChanged = true;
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

            ReBindDataGrids();
            RefreshDataGridHeaders();
            EnableExperimentEditing();
        }

        /// <summary>
        /// Sets each grid's DataContext to its table's DefaultView. The Trials grid binds
        /// ItemsSource to the DataContext itself, so the view's rows show directly.
        /// </summary>
        private void ReBindDataGrids()
        {
            DgTreatments.DataContext = ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].DefaultView;
            DgStages.DataContext = ExperimentSession.MyExperiment.ExperimentDS.Tables["Stages"].DefaultView;
            DgTrials.DataContext = ExperimentSession.MyExperiment.ExperimentDS.Tables["Trials"].DefaultView;
            DgAnimals.DataContext = ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].DefaultView;
            // The animals' combo columns offer the genders and the treatments of this experiment.
            CbGender.ItemsSource = ExperimentSession.MyExperiment.ExperimentDS.Tables["Genders"].DefaultView;
            TreatmentDgccAnimals.ItemsSource = ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].DefaultView;
        }

        /// <summary>
        /// Always asks for a target file. Only a completed save clears the changed flag.
        /// </summary>
        private void BtnSaveExperiment_Click(object sender, RoutedEventArgs e)
        {
            var expDialog = new SaveFileDialog
            {
                Title = "Save EXPERIMENT file to",
                FileName = GetSafeFilename(ExperimentSession.MyExperiment.ExperimentName),
                Filter = "Experiment Files (*.xml)|*.xml;",
                InitialDirectory = FilePath.LastExperimentFolder
            };
            
            if (expDialog.ShowDialog() == true)
            {
                ExperimentSession.SaveExperimentToFile(expDialog.FileName);
                FilePath.LastExperimentFolder = new FileInfo(expDialog.FileName).DirectoryName;
                // Clearing the flag here stops the next New Experiment from asking to save again.
                blnExperimentChanged = false;
            }
        }

        /// <summary>
        /// A new treatment changes which trials are generated, so trials are recomputed before the
        /// header counts.
        /// </summary>
        private void BtnNewTreatment_Click(object sender, RoutedEventArgs e)
        {
            ExperimentSession.MyExperiment.AddNewTreatment();
            RecalculateTrials();
            RefreshDataGridHeaders();
            blnExperimentChanged = true;
        }

        /// <summary>
        /// Removes the selected treatment only when its Animals count is zero after confirmation.
        /// The selected grid item's row gives the index in the Treatments table, also when the grid is sorted.
        /// </summary>
        private void BtnRemoveTreatment_Click(object sender, RoutedEventArgs e)
        {
            var index = DgTreatments.SelectedItem is DataRowView selectedRow ? ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows.IndexOf(selectedRow.Row) : -1;

            if (index >= 0)
            {
                // The Animals column is kept current by AnimalsToTreatment, which recounts it
                // after every animal change.
                if (Convert.ToInt32(ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows[index]["Animals"]) <= 0)
                {
                    string treatValue = ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows[index]["TreatmentID"].ToString();
                    if (MessageBox.Show("Are you sure to remove treatment " + treatValue + "?", "Remove Treatment", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        return;
                    }
                    ExperimentSession.MyExperiment.RemoveTreatment(index);
                    blnExperimentChanged = true;
                }
                else
                {
                    MessageBox.Show("Only treatments with no animals can be deleted", "Error", MessageBoxButton.OK);
                    return;
                }

                RecalculateTrials();
                RefreshDataGridHeaders();
            }
            else
            {
                MessageBox.Show("There is not a treatment selected", "Remove Treatment", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Adds animals with the values collected by the InsertAnimals dialog, then recounts
        /// animals per treatment. AnimalsToTreatment also recalculates trials and headers, so both
        /// run twice on this path.
        /// </summary>
        private void BtnAddAnimals_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new InsertAnimals(ExperimentSession);
            if (dlg.ShowDialog() == true)
            {
                ExperimentSession.MyExperiment.AddNewAnimals(dlg.quantityValue, dlg.treatmentValue, dlg.genderValue, dlg.weightValue, dlg.colorValue);
                // Called directly with a null event argument; the method does not read its
                // arguments.
                AnimalsToTreatment(this, null);
                blnExperimentChanged = true;
                RecalculateTrials();
                RefreshDataGridHeaders();
            }
        }

        /// <summary>
        /// Removes the selected animal after confirmation, then reselects a neighbor. The selected
        /// item's row gives the Animals table row index; the grid index is kept for the reselect.
        /// </summary>
        private void BtnRemoveAnimal_Click(object sender, RoutedEventArgs e)
        {
            var lastIndex = 0;
            int index = DgAnimals.SelectedItem is DataRowView selectedRow ? ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows.IndexOf(selectedRow.Row) : -1;

            if (index >= 0)
            {
                lastIndex = DgAnimals.SelectedIndex;

                string animal = ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows[index]["AnimalID"].ToString();
                if (MessageBox.Show("Are you sure to remove animal " + animal + "?", "Remove Animal", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return;
                }

                ExperimentSession.MyExperiment.RemoveAnimal(index);
                AnimalsToTreatment(this, null);
                blnExperimentChanged = true;

                // Queued so the grid has dropped the removed row before selecting. The same index
                // is kept when still in range, otherwise the last row is used. For example,
                // removing index 4 of 5 rows leaves 4 rows, so index 3 gets selected.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (DgAnimals.Items.Count > lastIndex)
                    {
                        var selectedAnimal = DgAnimals.Items[lastIndex];
                        DgAnimals.SelectedItems.Add(selectedAnimal);
                    }
                    else
                    {
                        if (DgAnimals.Items.Count > 0)
                        {
                            var selectedAnimal = DgAnimals.Items[DgAnimals.Items.Count - 1];
                            DgAnimals.SelectedItems.Add(selectedAnimal);
                        }
                    }
                }), System.Windows.Threading.DispatcherPriority.Normal);

                RecalculateTrials();
                RefreshDataGridHeaders();
            }
            else
            {
                MessageBox.Show("There is not an animal selected", "Remove Animal", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Adding a stage changes the trial list, so trials and headers are recomputed.
        /// </summary>
        private void BtnNewStage_Click(object sender, RoutedEventArgs e)
        {
            ExperimentSession.MyExperiment.AddNewStage();
            blnExperimentChanged = true;
            RecalculateTrials();
            RefreshDataGridHeaders();
        }

        /// <summary>
        /// Removes the selected stage after confirmation. The selected item's row gives the
        /// Stages table row, also when the grid is sorted.
        /// </summary>
        private void BtnRemoveStage_Click(object sender, RoutedEventArgs e)
        {
            if (DgStages.SelectedIndex >= 0)
            {
                int index = ExperimentSession.MyExperiment.ExperimentDS.Tables["Stages"].Rows.IndexOf(((DataRowView)DgStages.SelectedItem).Row);
                string stageName = ExperimentSession.MyExperiment.ExperimentDS.Tables["Stages"].Rows[index]["StageID"].ToString();

                if (MessageBox.Show("Are you sure to remove stage " + stageName + "?", "Remove Stage", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    return;
                }

                ExperimentSession.MyExperiment.RemoveStage(index);
                blnExperimentChanged = true;
                RecalculateTrials();
                RefreshDataGridHeaders();
            }
            else
            {
                MessageBox.Show("There is not a stage selected", "Remove Stage", MessageBoxButton.OK);
            }
        }

        /// <summary>Exports the experiment's treatments, animals, stages and trials to an Excel workbook.</summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = LblExperimentName.Content + ".xlsx" };
            if (dlg.ShowDialog() != true) return;
            ExcelFunctions.ExportDataSet(ExperimentSession.MyExperiment.ExperimentDS, dlg.FileName);
            txbMessageBar.Text = "Experiment exported to " + dlg.FileName;
        }

        /// <summary>
        /// Prints the trial grid through CustomDataGridDocumentPaginator on the default queue in
        /// portrait, with the experiment name as the page header.
        /// </summary>
        private void BtnPrint_Click(object sender, RoutedEventArgs e)
        {
            var printDlg = new PrintDialog();
            printDlg.PrintQueue = LocalPrintServer.GetDefaultPrintQueue();
            printDlg.PrintTicket.PageOrientation = PageOrientation.Portrait;

            // An explicit cancel returns without printing; the page size is taken from the dialog
            // only after the user confirms it.
            if (printDlg.ShowDialog() == false) return;

            const string HeaderText = "Experiment: ";
            var contentHeader = HeaderText + LblExperimentName.Content;
            var pageSize = new Size(printDlg.PrintableAreaWidth, printDlg.PrintableAreaHeight);
            var paginator = new CustomDataGridDocumentPaginator(
                DgTrials,
                contentHeader,
                pageSize,
                new Thickness(30, 20, 30, 20),
                MIN_PEAK_TO_PEAK,
                MIN_PEAK_TO_PEAK,
                new Thickness(5, 0, 5, 0),
                null);
            printDlg.PrintDocument(paginator, "Startle PPI Animal List");
        }

        /// <summary>
        /// Rebuilds each treatment's Animals count from scratch: it zeroes every count, then adds
        /// one for each animal whose TreatmentID matches. For example, animals A and B in T1 and C
        /// with no treatment give T1 = 2. It is wired to the animal grid's treatment combo box and
        /// also called directly after adding or removing animals.
        /// </summary>
        private void AnimalsToTreatment(object sender, SelectionChangedEventArgs e)
        {
            //clean animal count on treatments
            for (var i = 0; i < ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows.Count; i++)
            {
                ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Rows[i]["Animals"] = 0;
            }

            //update animal count on treatments
            for (var i = 0; i < ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows.Count; i++)
            {
                // Animals with an empty or DBNull TreatmentID are skipped, since DBNull.ToString()
                // returns an empty string.
                if (string.IsNullOrEmpty(ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows[i]["TreatmentID"].ToString())) continue;
                string TreatID = (string)ExperimentSession.MyExperiment.ExperimentDS.Tables["Animals"].Rows[i]["TreatmentID"];
                if (TreatID != "" && TreatID != null)
                {
                    WriteToConsole("[AnimalsToTreatment] Adding Animal to Treatment " + TreatID.ToString());
                    // Single quotes are doubled for the DataTable filter syntax, so the ID O'Neil
                    // becomes the literal 'O''Neil'.
                    DataRow[] SearchRows = ExperimentSession.MyExperiment.ExperimentDS.Tables["Treatments"].Select("TreatmentID = '" + TreatID.Replace("'", "''") + "'");
                    if (SearchRows.Length != 0)
                    {
                        // Only the first matching treatment row is incremented. AcceptChanges
                        // marks that row unchanged, while the rows zeroed above keep their
                        // modified state.
                        SearchRows[0]["Animals"] = (ulong)SearchRows[0]["Animals"] + 1;
                        SearchRows[0].AcceptChanges();
                    }
                }
            }
            RecalculateTrials();
            RefreshDataGridHeaders();
        }
        #endregion
    }
}
