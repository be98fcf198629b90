/*
 * Holds references to the named controls of the main window's eight tabs, its footer bar and its
 * busy overlay, and hooks their events and editing styles to the window's handlers in one pass.
 * Every field here is internal and none is assigned in this code, so each must already hold its
 * control when ConnectLayoutEvents runs. Otherwise the first subscription on a null field throws a
 * NullReferenceException and every later line is skipped. Several handlers are shared: the four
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
        /// <summary>
        /// Tab host whose selection changes and tunnelling mouse presses both reach the window's
        /// tab handlers.
        /// </summary>
        internal MetroTabControl TabMain;

        // Experiment tab
        internal MetroTabItem Tab1Experiment;
        internal Fluent.Button BtnExportExperiment;
        internal Grid GrdLeftDatagrids;
        /// <summary>
        /// Editing styles of this column and of cbTreatments are replaced at wiring time, so their
        /// combo boxes raise selection handlers while a cell is still being edited.
        /// </summary>
        internal DataGridComboBoxColumn CbGender;
        internal DataGridComboBoxColumn cbTreatments;
        internal ComboBox CboLanes;
        internal ComboBox CboSorting;

        // Protocol tab
        internal MetroTabItem Tab2Protocol;
        internal Fluent.Button btnNew;

        // Run tab
        internal MetroTabItem Tab3Run;
        internal Fluent.Button btnCalibrate;
        internal Fluent.Button btnLoadProtocolToRun;
        internal Fluent.Button btnRunTest;
        internal Fluent.Button btnPauseTest;
        internal Fluent.Button btnStopTest;
        internal Fluent.Button btnCheckSound;
        internal Fluent.Button btnCameras;
        internal Fluent.Button btnLoadExperimentToRun;
        internal Fluent.Button btnPreviousGroup;
        internal Fluent.Button btnNextGroup;
        internal CubiclePlotDisplay CPD1;
        internal CubiclePlotDisplay CPD2;
        internal CubiclePlotDisplay CPD3;
        internal CubiclePlotDisplay CPD4;
        internal ListBox lstMessages;
        internal TextBlock txtMessageBox;
        internal TextBlock txtElapsedTime;
        internal TextBlock txtRemainingMinTime;
        internal TextBlock txtRemainingMaxTime;
        internal TextBlock txtNextEvent;

        // View tab
        internal MetroTabItem Tab4View;
        internal Fluent.Button btnCSVSelected;
        internal Fluent.Button btnCSVAll;
        internal Fluent.Button btnSelectExportColumns;
        internal Fluent.Button btnOpenCSVFolder;
        internal Fluent.Button btnDeleteSelected;
        internal Fluent.Button btnDeleteAll;
        internal Fluent.Button btnPrintList;
        internal Fluent.Button btnPrintBrief;
        internal ScrollViewer scrExperiments;
        /// <summary>
        /// Despite its name this is a ListBox; both a selection change and a double click reach
        /// handlers, and a double click also raises the selection change first when it lands on a
        /// new item.
        /// </summary>
        internal ListBox ComboBoxTestRecord;
        internal OxyPlot.Wpf.PlotView StartlePercentage;
        internal DataGrid MyReportGrid;
        internal ToggleButton tglDetections;
        internal MetroTabItem InfoTabName;
        internal Label lblProtocolName;
        internal Label lblExperimentDateTime;
        internal Label lblResult;
        internal Label lblTreatment;
        internal Label lblStage;
        internal Label lblTrial;
        /// <summary>
        /// Rows and selected cells raise handlers, and every CheckBox inside it picks up the
        /// implicit style added in ConnectLayoutEvents.
        /// </summary>
        internal FilterDataGrid.FilterDataGrid ResultGrid;
        internal OxyPlot.Wpf.PlotView StartleDetail;
        internal Grid fftGrid;
        internal OxyPlot.Wpf.PlotView plotFFT;
        internal ScottPlot.WpfPlot wpfPlotSpectrogram;
        /// <summary>
        /// Any bound control inside this panel that pushes a value back to its source triggers a
        /// detection recalculation; see the SourceUpdated hookup.
        /// </summary>
        internal StackPanel stkThresholds;
        internal Button btnThresholdsSave;
        internal Button btnThresholdsSaveAll;
        internal CheckBox chkDCInGrams;

        // Control tab
        internal MetroTabItem Tab5Control;
        internal ToggleButton tglFan;
        internal TextBlock txtFanDirection;
        internal ToggleButton tglFanDirection;
        internal ToggleButton tglAuxOut2;
        internal ToggleButton tglWNbg;
        internal Slider sldWNbgIntensity;
        internal ToggleButton tglVis;
        internal Slider sldVisIntensity;
        internal ToggleButton tglIR;
        internal Slider sldIrIntensity;
        internal ToggleButton tglLight;
        internal ToggleButton tglAuxOut1;
        internal ToggleButton tglAirPuff;
        internal ToggleButton tglSound;
        internal Slider sldSoundIntensity;
        internal Slider sldSoundFrequency;
        internal ToggleButton tglWN;
        internal Slider sldWNIntensity;
        internal Button btnStartle;
        /// <summary>
        /// These four buttons, and their counterparts on both calibration tabs, run the zero-based
        /// handlers BtnLedCubicle0 to BtnLedCubicle3, so ledCubicle1 maps to index 0 and
        /// ledCubicle4 to index 3.
        /// </summary>
        internal Button ledCubicle1;
        internal Button ledCubicle2;
        internal Button ledCubicle3;
        internal Button ledCubicle4;

        // PPI calibration tab
        internal MetroTabItem Tab6CalibratePPI;
        internal Button AutoCal;
        internal Button btnVerify;
        internal ToggleButton tglWNbgCal;
        internal Slider sldWNbgIntensityCal;
        internal StackPanel stkpCalibrateEnvWnCal;
        internal Slider sldWNbgIntensityPot0Cal;
        internal ToggleButton tglSoundCal;
        internal Slider sldSoundIntensityCal;
        internal StackPanel stkpCalibrateStimWNCal;
        internal Slider sldSoundIntensityPot0Cal;
        internal Slider sldSoundFrequencyCal;
        internal Button ledCubicle1Cal;
        internal Button ledCubicle2Cal;
        internal Button ledCubicle3Cal;
        internal Button ledCubicle4Cal;

        // FC calibration tab
        internal MetroTabItem Tab7CalibrateFC;
        internal Button AutoCalFC;
        internal Button btnVerifyFC;
        internal ToggleButton tglWNbgCalFC;
        internal Slider sldWNbgIntensityCalFC;
        internal StackPanel stkpCalibrateEnvWnCalFC;
        internal Slider sldWNbgIntensityPot0CalFC;
        internal ToggleButton tglSNDbgCalFC;
        internal Slider sldSNDbgIntensityCalFC;
        internal StackPanel stkpCalibrateEnvSndCalFC;
        internal Slider sldSndbgIntensityPot0CalFC;
        internal Rectangle WNFCdB;
        internal Rectangle SNDFCdB;
        internal Button ledCubicle1CalFC;
        internal Button ledCubicle2CalFC;
        internal Button ledCubicle3CalFC;
        internal Button ledCubicle4CalFC;

        // Settings tab
        internal MetroTabItem Tab8Settings;
        internal ListBox lstSettingsMenu;
        internal ListBoxItem lbiParameters;
        internal ListBoxItem lbiBoardSetup;
        internal Grid DBSection;
        internal Button btnSelectDb;
        internal Button btnCreateDb;
        internal Grid FWSection;
        internal Button BtnSelectFWFile;
        internal ComboBox UpdateableCubicles;
        internal Button BtnFirmware;
        internal ListBox LstFWlog;
        internal ProgressBar prgErase;
        internal ProgressBar prgWriting;
        internal Grid EnumSection;
        /// <summary>
        /// Only the serial list next to this one gets a double-click handler; this list has no
        /// event wired here.
        /// </summary>
        internal ListBox FTDIIndexes;
        internal ListBox FTDISerials;
        internal Button btnMoveUp;
        internal Button btnMoveDn;
        internal Button btnSaveEnum;
        internal Grid BoardSetupSection;
        internal ComboBox cboBoardSetupCubicle;
        internal Button BtnBoardSetupRead;
        internal Button BtnBoardSetupWrite;
        internal Grid grdBoardSetupValues;
        internal Slider sldBsDeviceId;
        internal Slider sldBsIrIntensity;
        internal Slider sldBsSpeakerRamp;
        internal ComboBox cboBsPlatformType;
        internal CheckBox chkBsUnifiedSpeaker;
        internal ComboBox cboBsAmpliGain;
        internal Label lblBsAmpliGainNote;
        internal TextBlock txtBoardSetupStatus;
        internal Grid ParametersSection;
        internal Button btnSaveGainConfig;

        // Footer and overlay
        internal Grid GridFooterBar;
        internal TextBlock tbkTemporalDate;
        internal TextBlock tbkVersion;
        internal Grid BusyOverlay;
        internal TextBlock txtBusyOverlay;
        #endregion

        #region "Layout events"
        /// <summary>
        /// Subscribes every handler exactly once per call and never unsubscribes. A second call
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
            BtnNewExperiment.Click += BtnNewExperiment_Click;
            BtnOpenExperiment.Click += BtnOpenExperiment_Click;
            BtnSaveExperiment.Click += BtnSaveExperiment_Click;
            BtnExportExperiment.Click += BtnExport_Click;
            BtnPrintExperiment.Click += BtnPrint_Click;
            BtnNewTreatment.Click += BtnNewTreatment_Click;
            BtnRemoveTreatment.Click += BtnRemoveTreatment_Click;
            BtnAddStage.Click += BtnNewStage_Click;
            BtnRemoveStage.Click += BtnRemoveStage_Click;
            BtnAddAnimals.Click += BtnAddAnimals_Click;
            BtnRemoveAnimal.Click += BtnRemoveAnimal_Click;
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
            btnOpen.Click += BtnOpenProtocol_Click;
            btnSaveProtocol.Click += BtnSaveProtocol_Click;
            btnSaveProtocolAs.Click += BtnSaveProtocolAs_Click;
            btnVerifyProtocol.Click += BtnVerifyProtocol_Click;
            btnVerifyStop.Click += BtnVerifyStopProtocol_Click;
            btnPrintProtocol.Click += BtnPrintProtocol_Click;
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
            // Index mapping as on the field declarations: ledCubicle1 goes to BtnLedCubicle0, and
            // so on through ledCubicle4 to BtnLedCubicle3.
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
