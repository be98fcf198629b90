/*
 * Hooks the events and editing styles of the main window's named controls (declared in
 * MainWindow.xaml: its ribbon, tabs, footer bar and busy overlay) to the window's handlers in one
 * pass. The ribbon buttons that MainWindow.xaml already wires with Click are not hooked again.
 * cbTreatments is the animals grid's treatment column, TreatmentDgccAnimals, under the name this
 * code uses; it is set before ConnectLayoutEvents runs. Several handlers are shared: the four
 * LED buttons of three tabs, the two message lists, and the cell-edit and gender-selection paths
 * of the experiment grids.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using MahApps.Metro.Controls;
using ScratchNet;

namespace StartlePPI
{
    public partial class MainWindow : MetroWindow, Fluent.IRibbonWindow
    {
        #region "Layout elements"

        // Experiment tab
        internal DataGridComboBoxColumn cbTreatments;

        #endregion

        #region "Layout events"
        /// <summary>
        /// Subscribes each handler once per call and never unsubscribes. A second call
        /// would register each handler again, so a single click would run it twice. It would also
        /// base each new editing style on the previous one, so the combo-box selection handlers
        /// would stack in the same way.
        /// </summary>
        private void ConnectLayoutEvents()
        {
            // Both events are raised by the window itself, so these two subscriptions cannot fail
            // on a missing control.
            Loaded += Window_Loaded;
            SizeChanged += Window_resize;

            TabMain.SelectionChanged += TabControl_SelectionChanged;
            // PreviewMouseDown tunnels from the tab control down to its children, so
            // TabControl_MouseDown sees a press before any control inside the tabs handles it, and
            // can mark it handled.
            TabMain.PreviewMouseDown += TabControl_MouseDown;

            // Experiment tab
            BtnExportExperiment.Click += BtnExport_Click;
            // All three grids share one handler. CellEditEnding fires before the edited value is
            // committed to the bound item, and it also fires when the edit is cancelled.
            DgTreatments.CellEditEnding += UpdateTrialsUponChanges;
            DgStages.CellEditEnding += UpdateTrialsUponChanges;
            DgAnimals.CellEditEnding += UpdateTrialsUponChanges;

            // The Style(Type, BasedOn) constructor keeps whatever setters the column's existing
            // editing style had; a null BasedOn is allowed. The EventSetter attaches to each
            // ComboBox the column creates for editing, so the handler runs on every selection
            // change, not only when the cell commits.
            var genderStyle = new Style(typeof(ComboBox), CbGender.EditingElementStyle);
            genderStyle.Setters.Add(new EventSetter(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(UpdateTrialsUponChanges)));
            CbGender.EditingElementStyle = genderStyle;

            // Same layering as the gender column, but treatment selections go to
            // AnimalsToTreatment rather than to the shared trials update.
            var treatmentsStyle = new Style(typeof(ComboBox), cbTreatments.EditingElementStyle);
            treatmentsStyle.Setters.Add(new EventSetter(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(AnimalsToTreatment)));
            cbTreatments.EditingElementStyle = treatmentsStyle;

            // Lane count and sorting choice each have their own handler, separate from the
            // grid-edit path.
            CboLanes.SelectionChanged += SetCurrentDeviceLanes_Changed;
            CboSorting.SelectionChanged += CurrentDistribution_Changed;

            // Protocol tab
            btnNew.Click += BtnNewProtocol_Click;
            // Attached to the editor's own Loaded event, which may arrive after the window's
            // Loaded.
            Editor.Loaded += Editor_Loaded;

            // Run tab
            btnCalibrate.Click += BtnThreshold_Click;
            btnLoadProtocolToRun.Click += BtnLoadProtocolToRun_Click;
            btnRunTest.Click += BtnRunTest_Click;
            btnPauseTest.Click += BtnPauseTest_Click;
            btnStopTest.Click += BtnStopTest_Click;
            btnCheckSound.Click += BtnCheckSound_Click;
            btnCameras.Click += BtnCameras_Click;
            btnLoadExperimentToRun.Click += BtnLoadExperimentToRun_Click;
            btnPreviousGroup.Click += BtnPreviousGroup_Click;
            btnNextGroup.Click += BtnNextGroup_Click;
            // The same handler also serves LstFWlog on the Settings tab, so it receives either
            // list as its sender.
            lstMessages.Loaded += ListMessages_Loaded;

            // View tab
            btnCSVSelected.Click += BtnExportSelected_click;
            btnCSVAll.Click += BtnExportAll_click;
            btnSelectExportColumns.Click += BtnSelectExportColumns_Click;
            btnOpenCSVFolder.Click += BtnOpenCsvFolder_click;
            btnDeleteSelected.Click += BtnDeleteSelected_click;
            btnDeleteAll.Click += BtnDeleteAll_click;
            btnPrintList.Click += BtnPrintExperimentList_Click;
            btnPrintBrief.Click += BtnPrintSimplifiedList_Click;
            // Tunnelling wheel events on the scroll viewer arrive before nested controls such as
            // the record list can consume them.
            scrExperiments.PreviewMouseWheel += ExperimentList_PreviewMouseWheel;
            ComboBoxTestRecord.SelectionChanged += ComboBoxTestRecord_SelectionChanged;
            ComboBoxTestRecord.MouseDoubleClick += ComboBoxTestRecord_DoubleClick;
            ResultGrid.LoadingRow += ResultGrid_LoadingRow;
            ResultGrid.SelectedCellsChanged += ResultGrid_SelectedCellsChanged;

            // An implicit style keyed by type in ResultGrid.Resources applies to every CheckBox in
            // the grid's subtree that has no explicit Style. Because the hook is PreviewMouseDown,
            // ColEnabled_Preview runs before the box toggles and can cancel the click by marking
            // it handled.
            var colEnabledStyle = new Style(typeof(CheckBox));
            colEnabledStyle.Setters.Add(new EventSetter(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(ColEnabled_Preview)));
            ResultGrid.Resources[typeof(CheckBox)] = colEnabledStyle;
            // The Enabled column drops its own style (not hit-testable) so the implicit one reaches
            // its box, and is read-only so no editing box toggles it unsaved.
            ResultGrid.AutoGeneratingColumn += (s, e) =>
            {
                if (e.PropertyName == "Enabled" && e.Column is DataGridCheckBoxColumn enabled)
                {
                    enabled.ElementStyle = null;
                    enabled.IsReadOnly = true;
                }
            };

            // SourceUpdated bubbles up from each binding that has NotifyOnSourceUpdated set.
            // Catching it on the panel covers every such control inside with one handler; bindings
            // without that flag never reach it.
            stkThresholds.AddHandler(Binding.SourceUpdatedEvent, new System.EventHandler<DataTransferEventArgs>(RecalculateDetectionByThresholds));
            btnThresholdsSave.Click += ThresholdsSave_Click;
            btnThresholdsSaveAll.Click += ThresholdsSaveAll_Click;
            // Checked and Unchecked share one handler, so ChkDCInGrams_Changed must read IsChecked
            // to tell which state it is in.
            chkDCInGrams.Checked += ChkDCInGrams_Changed;
            chkDCInGrams.Unchecked += ChkDCInGrams_Changed;

            // Control tab
            btnStartle.Click += BtnStartle_Click;
            foreach (var output in new[] { tglFan, tglAuxOut2, tglWNbg, tglVis, tglIR }) output.Click += ControlOutputs_Changed;
            foreach (var level in new[] { sldWNbgIntensity, sldVisIntensity, sldIrIntensity }) level.ValueChanged += ControlOutputs_Changed;
            // ledCubicle1 goes to BtnLedCubicle0, and so on through ledCubicle4 to BtnLedCubicle3.
            ledCubicle1.Click += BtnLedCubicle0;
            ledCubicle2.Click += BtnLedCubicle1;
            ledCubicle3.Click += BtnLedCubicle2;
            ledCubicle4.Click += BtnLedCubicle3;

            // PPI calibration tab
            AutoCal.Click += BtnAutoCal_Click;
            btnVerify.Click += BtnVerifyPPI_Click;
            // The PPI calibration LEDs reuse the Control tab's handlers, so a handler cannot tell
            // which tab was clicked except through its sender.
            ledCubicle1Cal.Click += BtnLedCubicle0;
            ledCubicle2Cal.Click += BtnLedCubicle1;
            ledCubicle3Cal.Click += BtnLedCubicle2;
            ledCubicle4Cal.Click += BtnLedCubicle3;

            // FC calibration tab
            AutoCalFC.Click += BtnAutoCalFC_Click;
            btnVerifyFC.Click += BtnVerifyFC_Click;
            // The FC calibration LEDs reuse the same four handlers with the same one-to-zero index
            // shift.
            ledCubicle1CalFC.Click += BtnLedCubicle0;
            ledCubicle2CalFC.Click += BtnLedCubicle1;
            ledCubicle3CalFC.Click += BtnLedCubicle2;
            ledCubicle4CalFC.Click += BtnLedCubicle3;

            // Settings tab
            lstSettingsMenu.SelectionChanged += SettingsMenuSelectionChanged;
            btnSelectDb.Click += SelectDB_Click;
            btnCreateDb.Click += CreateNewDB_Click;
            BtnSelectFWFile.Click += BtnSelectFirmware_Click;
            UpdateableCubicles.SelectionChanged += UpdateableCubicles_SelectionChanged;
            BtnFirmware.Click += BtnFirmware_Click;
            LstFWlog.Loaded += ListMessages_Loaded;
            // Double clicking a serial, together with the up, down and save buttons below, covers
            // the device-order editing on this tab.
            FTDISerials.MouseDoubleClick += FTDISerials_MouseDoubleClick;
            btnMoveUp.Click += MoveUp_Click;
            btnMoveDn.Click += MoveDown_Click;
            btnSaveEnum.Click += SaveFtdiOrder_Click;
            // Changing the cubicle has its own handler; reading from and writing to the board
            // happen only through the Read and Write buttons.
            cboBoardSetupCubicle.SelectionChanged += BoardSetupCubicle_SelectionChanged;
            BtnBoardSetupRead.Click += BtnBoardSetupRead_Click;
            BtnBoardSetupWrite.Click += BtnBoardSetupWrite_Click;
            // Last subscription; the footer fields and the busy overlay get no events here.
            btnSaveGainConfig.Click += SaveGainConfig_Click;
        }
        #endregion
    }
}
