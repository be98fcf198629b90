/*
 * Executes each step of a running protocol as the ScratchNet engine enters it. The runtime class
 * name of arg.Location picks a case, and that case reads its parameters from the node by
 * reflection. It then sets the matching Run* or CurrentStimulus values on myViewModel and sends
 * the new state to the controller through PrepareAndSendPacketToMicro or
 * PrepareAndSendSettingPacket. Every handled step appends an indented, colored line to
 * ListRunLogMessages on the UI thread. Delay steps and non-randomized stimulus steps block with
 * sleeps and then take time off LngRemainingMinimumTime and LngRemainingMaximumTime, while
 * randomized stimulus steps only queue trials in ListRandomizedStimuli. FunctionDeclaration has to
 * come first in a run because it clears the queues, restarts stopwatch sW, resets the pulse
 * counter and starts the one-second update timer; ProtocolEnd turns every output off and lists the
 * session.
 */
using Fluent;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using static StartlePPI.GlobalConstants;
using static StartlePPI.Classes.CalibrationData;
using static System.String;
using FTD2XX_NET;
using StartlePPI.ViewModel;
using System.Windows.Markup;
using static FTD2XX_NET.FTDI;
using System.Reflection;
using System.Windows.Controls.Primitives;
using StartlePPI.Classes;
using System.CodeDom;
using System.Windows.Media.TextFormatting;

using MahApps.Metro.Controls;
using Microsoft.Win32.SafeHandles;
using Parameter = System.Data.SQLite.SQLiteParameter;
using ToastNotifications;
using ToastNotifications.Messages;



namespace StartlePPI
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, IRibbonWindow
    {

        /// <summary>
        /// Handler for the engine's node-enter event. Apart from the console line, every path
        /// dereferences arg.Location, so a non-null location is a precondition. All UI work goes
        /// through Dispatcher, and the Thread.Sleep calls inside the cases hold up whatever thread
        /// raised the event until the step's time has passed. Nothing is returned; all effects are
        /// on myViewModel, the controller packets, the run log and the fields shared with the rest
        /// of the window (flags, counters, stopwatch sW and the timer).
        /// </summary>
        private void RunEngine_EnterRunNode(object obj, ScratchNet.ExecutionEnterEventArgs arg)
        {
            /* Node which are "locations" that the engine can stop on during execution.
             Unlike EnterBlock this event is fired *before* the node is executed.
             Examining the arg.Location in here can determine which location caused this event*/

            if (IsStackMonitored)
            {
                // While monitoring is on, every entered location is pushed. No case in this method
                // pops, so the count grows by one for each node entered while IsStackMonitored
                // stays true.
                stackTrace.Push(arg.Location);
                // The count is checked against MAX_PULSE_DURATION right after the push, so the
                // warning fires on the first node that takes the count past that limit.
                if (stackTrace.Count > MAX_PULSE_DURATION)
                {
                    // MessageBox.Show blocks the calling thread until the dialog is dismissed, so
                    // the stop request below is made only after the user clicks OK.
                    System.Windows.MessageBox.Show("Stack exceed the maximum allowed size!", "stack Overflow", MessageBoxButton.OK, MessageBoxImage.Hand);
                    // Asking the engine to stop does not leave this handler: the node that tripped
                    // the limit is still logged, dispatched by the switch and sent to the
                    // controller.
                    engine.Stop();
                }

            }

            // Pause holds the run here, before its next step; a Stop during the pause ends it here.
            if (!HoldWhilePaused()) return;

            // Location is read with ?. here, so a null location prints an empty name at this line;
            // the reflection step below has no such guard.
            WriteToConsole("[RunEngine_EnterRunNode] ENTER NODE ------------> arg.Location: " + arg.Location?.ToString());

            // Previous step next step parsing
            NextEventEnter(arg.Location);



            // *** Set all the parameters for the current instruction step***************************************
            // ***************************************************************************************************
            Type TypeNext = arg.Location.GetType();
            System.Reflection.PropertyInfo[] NextProperties = TypeNext.GetProperties();


            // Update run last message
            _ = Dispatcher.InvokeAsync(() =>
            {
                // InvokeAsync only queues the update and is not awaited, so the message bar can
                // change after later steps have already begun. It shows only the simple class name
                // of the current node, for example "Running protocol: last step is FanStart".
                txbMessageBar.Text = "Running protocol: last step is " + TypeNext.Name;


            });





            //if location is real message, log the message, if not message is string.Empty, do not log
            if (arg.Message != string.Empty)
            {
                // Invoke waits until the UI thread has added the entry, so log lines keep the
                // order in which nodes are entered. Only an exactly empty message is skipped; any
                // other value, null included, is logged after the nesting bars.
                Dispatcher.Invoke(() =>
                {
                    // A message that comes with the node uses the same orange as the repeat log
                    // line, and it is written before the case-specific line added by the switch
                    // below.
                    myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                    {
                        Message = GetNestingBars() + arg.Message,
                        ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFAB19"))
                    });
                });

            }

            // Dispatch uses the runtime class's simple name without its namespace, so a class with
            // a name not listed here falls to default. Locals declared in one case section, such
            // as intValPPI, are scoped to the whole switch block, and the PulseAlone case assigns
            // and uses that same variable.
            switch (TypeNext.Name)
            {
                case "Repeat":
                    // Repeat changes no state and writes to System.Console rather than
                    // WriteToConsole, so it appears in neither the run log nor the method's own
                    // console trace.
                    System.Console.WriteLine("[RunEngine_EnterRunNode] Repetition...");
                    break;


                // Every Literal node is treated as a repeat count. When Raw holds "5",
                // Convert.ToInt32 gives 5, which is logged as "Repeat 5 times..." and stored in
                // RunRepetitionsCounter. A non-numeric string makes Convert.ToInt32 throw
                // FormatException, which leaves this handler.
                case "Literal": // Handles simple text

                    int intRepeat = Convert.ToInt32(arg.Location.GetType().GetProperty("Raw").GetValue(arg.Location));
                    WriteToConsole("[RunEngine_EnterRunNode] Repetitions loop of " + intRepeat);
                    // Each new Literal overwrites the counter, so a nested repeat replaces the
                    // outer count held in the view model.
                    myViewModel.RunRepetitionsCounter = intRepeat;

                    Dispatcher.Invoke(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Repeat " + intRepeat + " times...",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFAB19"))
                        });

                    });
                    // Raises intStackDepth by one before the repeated body runs; Randomize raises
                    // it the same way.
                    intStackDepth++;

                    break;

                // Comment and block nodes are accepted with no output, packet or log line, which
                // keeps them from reaching default and being reported as "Unexpected step.".
                case "CommentStatement":
                    break;

                // Environment steps follow one order: set the Run* fields, reset RunStimulusType
                // to NOTHING, send with PrepareAndSendPacketToMicro(false) and discard its result,
                // then add the log line.
                case "FanStop":
                    WriteToConsole("[RunEngine_EnterRunNode] Send Stop fan... ");


                    // The fan flag is set whenever the protocol drives the fan, whether on or off;
                    // FunctionDeclaration sets it back to false at the start of a run.
                    _runFanSetByProtocol = true;
                    myViewModel.RunFanActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;

                    _ = PrepareAndSendPacketToMicro(false);



                    WriteToConsole("[RunEngine_EnterRunNode] Done");

                    // Fan and aux log lines share the same light-blue color, so on screen they are
                    // told apart only by their text.
                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Fan stopped",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c1ecf5"))
                        });
                    });

                    break;

                // Aux steps set no _run...SetByProtocol flag, unlike the fan and the two lights.
                case "AuxStop":
                    WriteToConsole("[RunEngine_EnterRunNode] Send Stop aux... ");


                    myViewModel.RunAuxActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;

                    // The whole output state is sent, not just the aux change, so any other Run*
                    // values changed since the last send also reach the controller with this
                    // packet.
                    _ = PrepareAndSendPacketToMicro(false);



                    WriteToConsole("[RunEngine_EnterRunNode] Done");

                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Aux stopped",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c1ecf5"))
                        });
                    });

                    break;

                // StopAll marks IR, visible light and fan as protocol-set, then in a single packet
                // turns off fan, aux, both lights and white noise and zeroes the noise amplitude.
                // The tone and recording flags are left as they were.
                case "StopAll":
                    _runIrSetByProtocol = true;  // at stop all
                    _runVisSetByProtocol = true;
                    _runFanSetByProtocol = true;
                    // Resetting RunStimulusType to NOTHING before the send means this output
                    // packet goes out with no stimulus type selected, as in every other
                    // environment step.
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;

                    myViewModel.RunFanActive = false;
                    myViewModel.RunAuxActive = false;
                    myViewModel.RunIrLightActive = false;
                    myViewModel.RunVisLightActive = false;
                    myViewModel.RunWNoiseActive = false;
                    myViewModel.RunWNoiseAmplitude = 0;

                    WriteToConsole("RunEngine_EnterRunNode: Send Stop All... ");
                    // One packet carries every change made above, so the outputs switch off
                    // together rather than one step at a time.
                    _ = PrepareAndSendPacketToMicro(false);

                    WriteToConsole("RunEngine_EnterRunNode: Done");

                    Dispatcher.Invoke(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Stopped all environment outputs",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ffd4d4"))
                        });

                    });

                    break;

                // Visible-light stop marks the light as protocol-set, clears only the active flag
                // and keeps RunVisLightIntensity for the next start.
                case "VisibleLightStop":
                    _runVisSetByProtocol = true; // in vissble stop
                    myViewModel.RunVisLightActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;
                    WriteToConsole("[RunEngine_EnterRunNode] Send Stop Visible Light... ");



                    // Sent after the flag change so the packet carries the light as off.
                    _ = PrepareAndSendPacketToMicro(false);



                    WriteToConsole("[RunEngine_EnterRunNode] Done");

                    Dispatcher.Invoke(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Visible Light stopped",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#eff296"))
                        });
                    });
                    break;

                // StepName is read with ToString() directly, so a null StepName throws
                // NullReferenceException. The name stays in RunCurrentStepName until the next
                // step-name node, or until FunctionDeclaration blanks it.
                case "StepNameStatement":
                    string strStage = arg.Location.GetType().GetProperty("StepName").GetValue(arg.Location).ToString();

                    // Setting the step name does not talk to the controller; it only updates the
                    // view model and the log.
                    myViewModel.RunCurrentStepName = strStage;

                    Dispatcher.Invoke(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "STEP NAME: " + strStage,
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dce0ca"))
                        });
                    });
                    break;

                // Visible-light start marks the light as protocol-set and turns it on at the
                // intensity read from the node.
                case "VisibleLightStart":
                    _runVisSetByProtocol = true;  // in vissble start
                    myViewModel.RunVisLightActive = true;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;

                    // Intensity is read as a percentage value, and the log line below reports it
                    // exactly as the node gives it.
                    int intValVis = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));

                    // If MIN_PEAK_TO_PEAK is an integer constant, the division followed by the
                    // multiplication rounds the intensity down to a whole multiple of it. The run
                    // log still shows the unrounded intValVis.
                    myViewModel.RunVisLightIntensity = intValVis / MIN_PEAK_TO_PEAK * MIN_PEAK_TO_PEAK;
                    WriteToConsole("[RunEngine_EnterRunNode] Send Start Visible Light... ");

                    _ = PrepareAndSendPacketToMicro(false);

                    WriteToConsole("[RunEngine_EnterRunNode] Done");

                    Dispatcher.Invoke(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Visible Light started at " + intValVis + "% intensity",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#eff296"))
                        });
                    });
                    break;

                // Fan start marks the fan as protocol-set, like fan stop, and sends the full state
                // with the fan on.
                case "FanStart":
                    _runFanSetByProtocol = true;   // in fan start
                    myViewModel.RunFanActive = true;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;
                    WriteToConsole("[RunEngine_EnterRunNode] Send Start fan.... ");

                    // The send comes after RunFanActive is set, so the packet carries the new fan
                    // state.
                    _ = PrepareAndSendPacketToMicro(false);


                    WriteToConsole("[RunEngine_EnterRunNode] Done");

                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Fan started",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c1ecf5"))
                        });
                    });
                    break;

                // Aux start sets only the active flag; there is no intensity or amplitude value
                // for aux in this method.
                case "AuxStart":
                    myViewModel.RunAuxActive = true;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;
                    WriteToConsole("[RunEngine_EnterRunNode] Send Start aux.... ");

                    _ = PrepareAndSendPacketToMicro(false);


                    WriteToConsole("[RunEngine_EnterRunNode] Done");

                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Aux started",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c1ecf5"))
                        });
                    });
                    break;

                // Tone stop clears the active flag and the amplitude word but leaves
                // RunToneFrequency and RunToneAmplitude_dB as they were.
                case "ToneStop":
                    myViewModel.RunToneActive = false;
                    myViewModel.RunToneAmplitude = 0;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;

                    WriteToConsole("RunEngine_EnterRunNode: Send Stop Tone... ");
                    // The amplitude is already zero when this packet is sent, so the tone goes out
                    // both inactive and at amplitude 0.
                    _ = PrepareAndSendPacketToMicro(false);


                    WriteToConsole("RunEngine_EnterRunNode: Done");
                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Bg tone stopped",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c1f5c6"))
                        });
                    });
                    break;

                // IR stop mirrors visible-light stop: it marks the IR light as protocol-set and
                // keeps RunIrLightIntensity.
                case "IRLightStop":
                    _runIrSetByProtocol = true;       // In ir stop
                    myViewModel.RunIrLightActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;

                    WriteToConsole("RunEngine_EnterRunNode: Send Stop Ir Light... ");
                    _ = PrepareAndSendPacketToMicro(false);


                    WriteToConsole("RunEngine_EnterRunNode: Done");
                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "IR Light stopped",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#a19bbd"))
                        });
                    });

                    break;

                // ProtocolEnd clears every output flag and ends recording in the view model,
                // restores the default lights, logs completion and only then sends the all-off
                // packet. Unlike FunctionDeclaration, it does not reset the delay queues, the
                // stopwatch or the timer.
                case "ProtocolEnd":
                    myViewModel.RunFanActive = false;
                    myViewModel.RunAuxActive = false;
                    myViewModel.RunIrLightActive = false;
                    myViewModel.RunVisLightActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;
                    myViewModel.RunWNoiseActive = false;
                    myViewModel.RunWNoiseAmplitude = 0;
                    myViewModel.RunToneActive = false;
                    myViewModel.RunToneAmplitude = 0;
                    // Recording is marked as off here even if the protocol had no RecordingStop
                    // node.
                    myViewModel.RunRecordingActive = false;
                    WriteToConsole("RunEngine_EnterRunNode: Protocol End.... stop all");

                    RestoreDefaultLightsAfterRun();     // Return optical output of board to predefined (not-light) state

                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Protocol completed",
                            ForeColor = new SolidColorBrush(Colors.DarkViolet)
                        });
                    });



                    // This final output packet goes out after the light restore and after the
                    // completion line has been added to the log.
                    _ = PrepareAndSendPacketToMicro(false);

                    // Add to tests
                    try
                    {
                        // InvokeAsync only queues the lambda. An exception thrown inside it is
                        // captured in the discarded DispatcherOperation rather than reaching the
                        // catch below, which only sees errors raised while queuing.
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            // The current session name goes in at index 0. IndexOf returns the
                            // first match, which is the entry just inserted even when the same
                            // name is already listed.
                            ComboBoxTestRecord.Items.Insert(0, Classes.FilePath.CurrentSessionName);
                            ComboBoxTestRecord.SelectedIndex = ComboBoxTestRecord.Items.IndexOf(Classes.FilePath.CurrentSessionName);
                            // Scrolls the experiment list back to its top so the newly added
                            // session is in view.
                            scrExperiments.ScrollToTop();


                        });


                    }
                    catch (Exception ex)
                    {
                        // The error is shown in a message box from this handler, and ProtocolEnd
                        // still finishes its case afterwards.
                        _ = System.Windows.MessageBox.Show("error in ProtocolEnd: " + ex.Message, "Error");
                    }

                    break;


                // White noise Start
                case "WhiteNoiseStart":
                    // White-noise start keeps two values: the dB figure for the view and the log,
                    // and the word from ConvertDecibelToWord that the controller receives.
                    myViewModel.RunWNoiseActive = true;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;

                    // Convert and use decibel
                    int intValWn = Convert.ToInt32(arg.Location.GetType().GetProperty("Amplitude").GetValue(arg.Location));

                    myViewModel.RunWNoiseAmplitude_dB = intValWn;
                    // White noise passes frequency 0 to the conversion, whereas the tone and sound
                    // stimuli pass their own frequency.
                    myViewModel.RunWNoiseAmplitude = ConvertDecibelToWord(0, intValWn, 0);


                    WriteToConsole("RunEngine_EnterRunNode: Send Start WN... ");
                    // The amplitude word and the active flag are both set before this send.
                    _ = PrepareAndSendPacketToMicro(false);

                    WriteToConsole("RunEngine_EnterRunNode: Done");

                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "White noise started at " + intValWn + "dB intensity",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c1f5c6"))
                        });
                    });
                    break;

                // The braces give this case its own scope, so its delay and remaining-time locals
                // can share names with those in WaitExact and WaitRandomFromValues.
                case "WaitRandomRange":
                    {
                        // Different type string, convert to string / parse to int
                        int intValWaitMin = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMin").GetValue(arg.Location));
                        int intValWaitMax = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMax").GetValue(arg.Location));

                        // The (int) cast truncates. For example, DelayMin 1000, DelayMax 3000 and
                        // NextDouble 0.25 give 0.25 × 2000 + 1000 = 1500 ms. Because NextDouble is
                        // below 1, the delay runs from DelayMin up to but not including DelayMax
                        // when max is greater than min; equal bounds give exactly that value.
                        int delay = (int)(_rng.NextDouble() * (intValWaitMax - intValWaitMin) + intValWaitMin);
                        WriteToConsole("RunEngine_EnterRunNode: Start the random delay of " + delay + "...");

                        // The log line shows both the chosen delay and its limits, so a reader can
                        // check that the draw fell inside them.
                        Dispatcher.Invoke(() =>
                        {

                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                            {
                                Message = $"{GetNestingBars()}Random delay for {delay}ms (limits were {intValWaitMin} to {intValWaitMax})",
                                ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#bdbb9b"))

                            });
                        });

                        // Both remaining-time values are captured before the sleep and written
                        // back as captured minus a bound, so any change made to these properties
                        // during the sleep is replaced.
                        long lngRefRemainingMinimumTime = myViewModel.LngRemainingMinimumTime;  //for shifting time of 
                        long lngRefRemainingMaximumTime = myViewModel.LngRemainingMaximumTime;


                        // The sleep's return value is discarded, and the remaining-time updates
                        // below run whatever it returns.
                        _ = ThreadSleepIfActive(delay);

                        // The estimates shrink by the bounds rather than by the delay drawn. With
                        // limits 1000 to 3000, the minimum drops by 1000 and the maximum by 3000,
                        // even though 1500 ms was waited.
                        myViewModel.LngRemainingMinimumTime = lngRefRemainingMinimumTime - intValWaitMin;
                        myViewModel.LngRemainingMaximumTime = lngRefRemainingMaximumTime - intValWaitMax;
                        WriteToConsole("RunEngine_EnterRunNode: Done");

                    }
                    break;

                // White-noise stop zeroes both the flag and the amplitude word but leaves
                // RunWNoiseAmplitude_dB as it was.
                case "WhiteNoiseStop":
                    myViewModel.RunWNoiseActive = false;
                    myViewModel.RunWNoiseAmplitude = 0;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;

                    WriteToConsole("RunEngine_EnterRunNode: Send Stop WN... ");
                    _ = PrepareAndSendPacketToMicro(false);

                    WriteToConsole("RunEngine_EnterRunNode: Done");
                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "White noise stopped",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c1f5c6"))
                        });
                    });
                    break;

                // RecordingStart loads capture window, peak-to-peak distance, pre-recording time
                // and detection timeout into the view model. It sends them with
                // PrepareAndSendSettingPacket rather than the output packet.
                case "RecordingStart":
                    myViewModel.RunRecordingActive = true;
                    int acqWindow = Convert.ToInt32(arg.Location.GetType().GetProperty("CaptureWindow").GetValue(arg.Location));
                    myViewModel.RunCaptureWindow = acqWindow;

                    // Convert.ToByte throws OverflowException for values outside 0 to 255, so
                    // Peak2Peak has to fit in a byte.
                    byte valPeak = Convert.ToByte(arg.Location.GetType().GetProperty("Peak2Peak").GetValue(arg.Location));
                    myViewModel.RunPeak2PeakDistance = valPeak;

                    // The RunPreRecording and RunCaptureWindow values set here are added to every
                    // later non-randomized stimulus wait. The RecordingStart that runs before a
                    // stimulus therefore decides how long that stimulus blocks.
                    int preRecording = Convert.ToInt32(arg.Location.GetType().GetProperty("PreRecording").GetValue(arg.Location));
                    myViewModel.RunPreRecording = preRecording;

                    int detectionTimeOut = Convert.ToInt32(arg.Location.GetType().GetProperty("DetectionTimeout").GetValue(arg.Location));
                    myViewModel.RunDetectionTimeout = detectionTimeOut;
                    

                    WriteToConsole("RunEngine_EnterRunNode: Set start recording");


                    // Sent only after all four values are stored, so the settings packet sees the
                    // complete set.
                    PrepareAndSendSettingPacket();

                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Recording started.",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d16619"))
                        });
                    });
                    break;

                // Block nodes are containers whose children are entered on their own, so the block
                // itself needs no action.
                case "BlockStatement":
                    break;

                // Tone start keeps the dB value, the frequency and the converted amplitude word.
                case "ToneStart":
                    myViewModel.RunToneActive = true;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;

                    int intValTone = Convert.ToInt32(arg.Location.GetType().GetProperty("Amplitude").GetValue(arg.Location));
                    int toneFreq = Convert.ToInt32(arg.Location.GetType().GetProperty("ToneFrequency").GetValue(arg.Location));

                    myViewModel.RunToneAmplitude_dB = intValTone;
                    // The tone's frequency is passed to ConvertDecibelToWord, unlike white noise,
                    // which passes 0.
                    myViewModel.RunToneAmplitude = ConvertDecibelToWord(0, intValTone, toneFreq);
                    myViewModel.RunToneFrequency = toneFreq;

                    WriteToConsole("RunEngine_EnterRunNode: Send Start Tone... ");


                    // Frequency and amplitude are both set before the send.
                    _ = PrepareAndSendPacketToMicro(false);



                    WriteToConsole("RunEngine_EnterRunNode: Done");
                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Bg tone started at " + intValTone + "dB intensity ",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c1f5c6"))
                        });
                    });

                    break;

                // Scoped block, like WaitRandomRange, so its locals don't clash with those of the
                // other delay cases.
                case "WaitExact":
                    {
                        int intValWaitExact = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay").GetValue(arg.Location));
                        WriteToConsole("RunEngine_EnterRunNode: Start the exact delay of " + intValWaitExact + "...");

                        Dispatcher.Invoke(() =>
                        {

                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                            {
                                Message = $"{GetNestingBars()}Delay for {intValWaitExact}ms",
                                ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#bdbb9b"))
                            });
                        });

                        // Long are mutable copy by value
                        long lngRefRemainingMinimumTime = myViewModel.LngRemainingMinimumTime;  //for shifting time of 
                        long lngRefRemainingMaximumTime = myViewModel.LngRemainingMaximumTime;


                        // Uses ThreadSleepIfActive, like the other delay steps, rather than the
                        // plain Thread.Sleep used by the stimulus steps.
                        _ = ThreadSleepIfActive(intValWaitExact);

                        // Both estimates drop by the same exact delay: a 500 ms wait takes 500 off
                        // the minimum and 500 off the maximum. They are written from the values
                        // captured before the sleep.
                        myViewModel.LngRemainingMinimumTime = lngRefRemainingMinimumTime - intValWaitExact;
                        myViewModel.LngRemainingMaximumTime = lngRefRemainingMaximumTime - intValWaitExact;
                        WriteToConsole("RunEngine_EnterRunNode: Done");
                    }
                    break;

                // Randomize only stores the minimum and maximum delays for the randomized block
                // and raises the nesting depth. The trials that the randomized stimulus cases
                // queue are not run here.
                case "Randomize":
                    int intValDelayMin = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMinimum").GetValue(arg.Location));
                    myViewModel.RunRandomizeDelayMin = intValDelayMin;

                    int intValDelayMax = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMaximum").GetValue(arg.Location));
                    myViewModel.RunRandomizeDelayMax = intValDelayMax;
                    WriteToConsole("RunEngine_EnterRunNode: Set randomize block");

                    // The log marks the start of the randomized block; its trials appear in the
                    // log only when they are run later.
                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Start randomized block...",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f76565"))
                        });
                    });

                    intStackDepth++;
                    break;

                //Conditioned stimuli
                case "PrepulsePulse":


                    // Each stimulus case calls this first. The body below only ever sets Active
                    // flags to true and never back to false.
                    InitStimulusParameters();
                    int intValPPI = 0, randomIterations = 0;
                    // Quantity is read only when IsRandomized is true; otherwise randomIterations
                    // stays 0 and the stimulus is run at once.
                    bool blnRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                    // Type 3 tells the controller packet that both a prepulse and a pulse follow,
                    // separated by the interval.
                    myViewModel.CurrentStimulus.StimulusType = 3; // PrePulsePulse = 3,

                    if (blnRandomized)
                        randomIterations = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));


                    // intValPPI is reused as scratch for several values in turn: prepulse
                    // duration, prepulse noise dB, prepulse sound dB, interval, pulse duration and
                    // pulse dB. Each (ushort) cast keeps only the low 16 bits, so a value above
                    // 65535 wraps.
                    intValPPI = Convert.ToInt32(arg.Location.GetType().GetProperty("PPDuration").GetValue(arg.Location));  //PrePulseDuration
                    myViewModel.CurrentStimulus.PrePulseDuration = (ushort)intValPPI;

                    // PPWhiteNoise is unboxed with a direct (bool) cast, which throws
                    // InvalidCastException unless the property holds a bool. The other flags go
                    // through Convert.ToBoolean.
                    bool blnValWNPP = (bool)arg.Location.GetType().GetProperty("PPWhiteNoise").GetValue(arg.Location);

                    if (blnValWNPP)
                    {
                        myViewModel.CurrentStimulus.PrePulseWNoiseActive = true;
                        intValPPI = Convert.ToInt32(arg.Location.GetType().GetProperty("PPWNAmplitude").GetValue(arg.Location));
                        // Both the converted amplitude word and the dB figure are kept; the dB
                        // figure is what the log line shows.
                        myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude = ConvertDecibelToWord(0, intValPPI, 0);   //0 tolerance, dB to convert, frequency
                        myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude_dB = intValPPI;
                    }

                    bool blnValSoundPP = Convert.ToBoolean(arg.Location.GetType().GetProperty("PPSound").GetValue(arg.Location));

                    if (blnValSoundPP)
                    {
                        myViewModel.CurrentStimulus.PrePulseSoundActive = true;
                        intValPPI = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundAmplitude").GetValue(arg.Location));    // dB
                        int intValPPSoundFreq = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundFrequency").GetValue(arg.Location));  //Hz

                        // The prepulse sound's frequency is passed to the conversion and also
                        // stored as a ushort for the packet.
                        myViewModel.CurrentStimulus.PrePulseSoundAmplitude = ConvertDecibelToWord(0, intValPPI, intValPPSoundFreq);   //0 tolerance, dB to convert, frequency
                        myViewModel.CurrentStimulus.PrePulseSoundAmplitude_dB = intValPPI;
                        myViewModel.CurrentStimulus.PrePulseSoundFrequency = (ushort)intValPPSoundFreq;
                    }

                    bool blnValLightPP = Convert.ToBoolean(arg.Location.GetType().GetProperty("PPLight").GetValue(arg.Location));

                    if (blnValLightPP)
                        myViewModel.CurrentStimulus.PrePulseLightActive = true;

                    bool blnValAirPuffPP = Convert.ToBoolean(arg.Location.GetType().GetProperty("PPAirPuff").GetValue(arg.Location));

                    if (blnValAirPuffPP)
                        myViewModel.CurrentStimulus.PrePulseAirPuffActive = true;

                    bool blnValOut1PP = Convert.ToBoolean(arg.Location.GetType().GetProperty("PPOut1").GetValue(arg.Location));

                    if (blnValOut1PP)
                        myViewModel.CurrentStimulus.PrePulseOut1Active = true;

                    // IntervalMin and IntervalMax bound the gap between prepulse and pulse. For
                    // example, 30 and 120 with NextDouble 0.5 give 0.5 × 90 + 30 = 75 ms. Equal
                    // bounds skip the draw and use the fixed value.
                    intValPPI = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMin").GetValue(arg.Location)); //windowBetweenPulseMin
                    int intValPPmax = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMax").GetValue(arg.Location));  //windowBetweenPulseMax


                    //randomize interval
                    if (intValPPI != intValPPmax)
                    {
                        //get new random value
                        intValPPI = (int)((_rng.NextDouble() * (intValPPmax - intValPPI)) + intValPPI);
                    }
                    // IPIduration holds the interval chosen now. Each non-randomized trial
                    // therefore gets its own draw, while every randomized copy queued below shares
                    // this single value.
                    myViewModel.CurrentStimulus.IPIduration = (ushort)intValPPI;    // IPIduration
                    // Pulse duration reuses intValPPI after the interval has been stored.
                    intValPPI = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));  // PulseDuration
                    myViewModel.CurrentStimulus.PulseDuration = (ushort)intValPPI;

                    // Like PPWhiteNoise, WhiteNoise is unboxed with a direct (bool) cast.
                    bool blnValWNP = (bool)arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location);

                    if (blnValWNP)
                    {

                        myViewModel.CurrentStimulus.PulseWNoiseActive = true;
                        intValPPI = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        myViewModel.CurrentStimulus.PulseWNoiseAmplitude = ConvertDecibelToWord(0, intValPPI, 0);   //0 tolerance, dB to convert, frequency
                        myViewModel.CurrentStimulus.PulseWNoiseAmplitude_dB = intValPPI;
                    }

                    bool blnValSoundP = Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location));

                    if (blnValSoundP)
                    {
                        myViewModel.CurrentStimulus.PulseSoundActive = true;
                        intValPPI = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));   // dB
                        int intValSoundFreq = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));    // Hz

                        // The pulse sound's frequency is passed to the conversion in the same way
                        // as for the prepulse sound.
                        myViewModel.CurrentStimulus.PulseSoundAmplitude = ConvertDecibelToWord(0, intValPPI, intValSoundFreq);   //0 tolerance, dB to convert, frequency
                        myViewModel.CurrentStimulus.PulseSoundAmplitude_dB = intValPPI;
                        myViewModel.CurrentStimulus.PulseSoundFrequency = (ushort)intValSoundFreq;
                    }

                    bool blnValLightP = Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location));

                    if (blnValLightP)
                        myViewModel.CurrentStimulus.PulseLightActive = true;

                    bool blnValAirPuffP = Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location));

                    if (blnValAirPuffP)
                        myViewModel.CurrentStimulus.PulseAirPuffActive = true;
                    bool blnValOut1P = Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location));

                    if (blnValOut1P)
                        myViewModel.CurrentStimulus.PulseOut1Active = true;

                    // if we've randomized this event, we
                    // will add the Prepulse-Pulse event to our Queue a number of times equal to 'randomIterations'

                    if (!blnRandomized)
                    {
                        // strInfo builds the log's "prepulse - pulse" dB summary. A prepulse sound
                        // of 70 dB and a pulse noise of 110 dB give "70dB  - 110dB"; the double
                        // space comes from the trailing space after a sound value.
                        string strInfo = "";

                        if (myViewModel.CurrentStimulus.PrePulseSoundActive)
                            strInfo += myViewModel.CurrentStimulus.PrePulseSoundAmplitude_dB + "dB ";

                        if (myViewModel.CurrentStimulus.PrePulseWNoiseActive)
                            strInfo += myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude_dB + "dB";

                        strInfo += " - ";

                        if (myViewModel.CurrentStimulus.PulseSoundActive)
                            strInfo += myViewModel.CurrentStimulus.PulseSoundAmplitude_dB + "dB ";

                        if (myViewModel.CurrentStimulus.PulseWNoiseActive)
                            strInfo += myViewModel.CurrentStimulus.PulseWNoiseAmplitude_dB + "dB";

                        // Not randomized state, send packet now
                        WriteToConsole("RunEngine_EnterRunNode: Exec PPI Stimulus");

                        // The start is stamped from stopwatch sW, which FunctionDeclaration
                        // restarts, so StartleStart_ms is milliseconds since the protocol began.
                        // intNumActualPulses is incremented before use, so the first stimulus
                        // after a reset gets Progressive 1.
                        myViewModel.CurrentStimulus.StartleStart_ms = sW.ElapsedMilliseconds;
                        ++intNumActualPulses;

                        myViewModel.CurrentStimulus.Progressive = intNumActualPulses;

                        // Stimulus steps send with true and environment steps with false. The
                        // stamp and the counter are set before the send so they go out with this
                        // packet.
                        _ = PrepareAndSendPacketToMicro(true);

                        // Sleep during pulse presentation for pulse duration (setted from arduino, not prepulse duration) + 
                        // interval and sleep till recordingduration + window, remove retardation from min and max time to show in run

                        int intStimDuration = myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.CurrentStimulus.IPIduration + myViewModel.CurrentStimulus.PulseDuration;

                        Dispatcher.Invoke(() =>
                        {

                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                            {
                                Message = GetNestingBars() + $"Prepulse-Pulse Stimulus, total duration {intStimDuration.ToString()}ms [{strInfo}]",
                                ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#668bad"))

                            });
                        });


                        // Plain Thread.Sleep, unlike ThreadSleepIfActive in the delay steps. For
                        // example, PreRecording 100, prepulse 20, interval 75, pulse 40 and
                        // capture window 500 give a stimulus duration of 135 and a sleep of 100 +
                        // 135 + 500 + 100 = 835 ms.
                        Thread.Sleep(myViewModel.RunPreRecording + intStimDuration + myViewModel.RunCaptureWindow + 100);
                        StoreTrialResults();

                        // The estimates drop by 735 in that example: the extra 100 ms slept is not
                        // counted.
                        myViewModel.LngRemainingMinimumTime -= myViewModel.RunPreRecording + intStimDuration + myViewModel.RunCaptureWindow;
                        myViewModel.LngRemainingMaximumTime -= myViewModel.RunPreRecording + intStimDuration + myViewModel.RunCaptureWindow;

                        // The console total leaves out pre-recording, so it reads 135 + 500 = 635
                        // in that example.
                        WriteToConsole("RunEngine_EnterRunNode: sleep for stim duration + latency, total " + (intStimDuration + myViewModel.RunCaptureWindow) + " ms");

                    } // end check for randomized
                    else
                    {
                        // this part of code determine if the current Event will be added always (default classic behaviour), 
                        // or added a number of times equal to 'randomIterations' in queue in randomized moda

                        // add 'current' PPI-Pulse stimulus in our queue a number of time equal to 'randomIterations'

                        // if we reach this point of code, we have a randomized event,so we add parameters of 
                        // PPI Stimuli to that queue

                        StartleStimuli StimulusParmAtQueue = new StartleStimuli(myViewModel.CurrentStimulus);

                        // One StartleStimuli is built from CurrentStimulus, and that same instance
                        // is added Quantity times, so the list holds repeated references to one
                        // object. A Quantity of 0 or less queues nothing. For randomized trials no
                        // packet is sent and no log line is written here.
                        for (int intLoop = 0; intLoop < randomIterations; intLoop++)
                        {
                            // in this segment we add Parameters of current PPI-Pulse Stimulus in our queue

                            myViewModel.ListRandomizedStimuli.Add(StimulusParmAtQueue);
                        }
                    } // end of else randomized
                    break;

                // PrePulseAlone reads the same node property names as PulseAlone, but writes the
                // values into the PrePulse fields of CurrentStimulus.
                case "PrePulseAlone":
                    InitStimulusParameters();
                    int intValPrePulse = 0, intRandIteration = 0;
                    bool blnRandomEvent = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                    // Only the prepulse fields are filled for this type, so the pulse fields keep
                    // whatever state InitStimulusParameters left them in.
                    myViewModel.CurrentStimulus.StimulusType = 1; // PrePulseAlone = 1,

                    if (blnRandomEvent)
                        intRandIteration = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));


                    // Duration becomes PrePulseDuration. It is also the stimulus time used in this
                    // case's sleep and its remaining-time reduction.
                    intValPrePulse = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));  // PrePulseDuration
                    myViewModel.CurrentStimulus.PrePulseDuration = (ushort)intValPrePulse;

                    // Here WhiteNoise goes through Convert.ToBoolean, whereas PrepulsePulse
                    // unboxes its noise flags directly.
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseWNoiseActive = true;

                        intValPrePulse = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude = ConvertDecibelToWord(0, intValPrePulse, 0);   //0 tolerance, dB to convert, frequency
                        myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude_dB = intValPrePulse;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseSoundActive = true;
                        intValPrePulse = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                        int intValSoundFreq = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));

                        myViewModel.CurrentStimulus.PrePulseSoundAmplitude = ConvertDecibelToWord(0, intValPrePulse, intValSoundFreq);   //0 tolerance, dB to convert, frequency
                        myViewModel.CurrentStimulus.PrePulseSoundAmplitude_dB = intValPrePulse;
                        myViewModel.CurrentStimulus.PrePulseSoundFrequency = (ushort)intValSoundFreq;

                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location)))
                        myViewModel.CurrentStimulus.PrePulseLightActive = true;

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location)))
                        myViewModel.CurrentStimulus.PrePulseAirPuffActive = true;

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location)))
                        myViewModel.CurrentStimulus.PrePulseOut1Active = true;

                    // if we've randomized this event, we
                    // will add the Prepulse-Pulse event to our Queue a number of times equal to 'intRandIteration'

                    if (!blnRandomEvent)
                    {
                        // The log summary lists only prepulse dB values, for example "70dB " for a
                        // 70 dB sound prepulse.
                        string strInfo = "";
                        if (myViewModel.CurrentStimulus.PrePulseSoundActive)
                            strInfo += myViewModel.CurrentStimulus.PrePulseSoundAmplitude_dB + "dB ";

                        if (myViewModel.CurrentStimulus.PrePulseWNoiseActive)
                            strInfo += myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude_dB + "dB";

                        // Not randomized state, send packet now
                        WriteToConsole("RunEngine_EnterRunNode: Exec PrePulse Alone Stimulus");

                        // Same stamp and 1-based counter as in PrepulsePulse, shared across all
                        // stimulus types within a run.
                        myViewModel.CurrentStimulus.StartleStart_ms = sW.ElapsedMilliseconds;
                        ++intNumActualPulses;
                        myViewModel.CurrentStimulus.Progressive = intNumActualPulses;

                        _ = PrepareAndSendPacketToMicro(true);

                        Dispatcher.Invoke(() =>
                        {

                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                            {
                                Message = GetNestingBars() + $"PrePulse alone Stimulus, total duration {myViewModel.CurrentStimulus.PrePulseDuration.ToString()}ms [{strInfo}]",
                                ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#81acd4"))

                            });
                        });
                        // With PreRecording 100, Duration 20 and capture window 500, the sleep is
                        // 100 + 20 + 500 + 100 = 720 ms, and the estimates below drop by 620.
                        Thread.Sleep(myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow + 100);
                        StoreTrialResults();

                        myViewModel.LngRemainingMinimumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow;
                        myViewModel.LngRemainingMaximumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow;

                        WriteToConsole("RunEngine_EnterRunNode: sleep for stim duration + latency, total " + (myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow) + " ms");
                    }
                    else
                    {
                        // As in PrepulsePulse, one instance is queued Quantity times; nothing is
                        // sent now.
                        StartleStimuli StimulusParmAtQueue = new StartleStimuli(myViewModel.CurrentStimulus);

                        for (int intIndexLoop = 0; intIndexLoop < intRandIteration; intIndexLoop++)
                        {
                            // in this segment we add Parameters of current PPI-Pulse Stimulus in our queue

                            myViewModel.ListRandomizedStimuli.Add(StimulusParmAtQueue);
                        } // end for
                    }
                    break;

                // RecordingStop only clears RunRecordingActive and logs. No settings or output
                // packet is sent from this case, so the controller hears of it with the next send.
                case "RecordingStop":
                    myViewModel.RunRecordingActive = false;
                    WriteToConsole("RunEngine_EnterRunNode: Set stop recording");

                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Recording stopped.",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d16619"))
                        });
                    });
                    break;

                // Type 2 fills only the pulse fields: duration, white noise, sound, light, air
                // puff and Out1.
                case "PulseAlone":
                    InitStimulusParameters();
                    int intValPulse = 0, intRandomIteration = 0;
                    bool blnRandomizedP = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                    // Only the pulse fields are filled, so the prepulse values are left as
                    // InitStimulusParameters set them.
                    myViewModel.CurrentStimulus.StimulusType = 2; // PulseAlone = 2,

                    if (blnRandomizedP)
                        intRandomIteration = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));

                    // Duration becomes PulseDuration, which is the stimulus time in this case's
                    // sleep.
                    intValPulse = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));  // PulseDuration
                    myViewModel.CurrentStimulus.PulseDuration = (ushort)intValPulse;

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseWNoiseActive = true;
                        intValPulse = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        myViewModel.CurrentStimulus.PulseWNoiseAmplitude = ConvertDecibelToWord(0, intValPulse, 0);   //0 tolerance, dB to convert, frequency
                        myViewModel.CurrentStimulus.PulseWNoiseAmplitude_dB = intValPulse;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseSoundActive = true;

                        // intValPPI is the local declared in the PrepulsePulse case. C# scopes it
                        // to the whole switch block, and it is assigned here before use, so this
                        // case can reuse it.
                        intValPPI = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                        int intValSoundFreq = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));

                        myViewModel.CurrentStimulus.PulseSoundAmplitude = ConvertDecibelToWord(0, intValPPI, intValSoundFreq);   //0 tolerance, dB to convert, frequency
                        myViewModel.CurrentStimulus.PulseSoundAmplitude_dB = intValPPI;
                        myViewModel.CurrentStimulus.PulseSoundFrequency = (ushort)intValSoundFreq;

                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location)))
                        myViewModel.CurrentStimulus.PulseLightActive = true;

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location)))
                        myViewModel.CurrentStimulus.PulseAirPuffActive = true;

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location)))
                        myViewModel.CurrentStimulus.PulseOut1Active = true;

                    // if we've randomized this event, we
                    // will add the Prepulse-Pulse event to our Queue a number of times equal to 'intRandomIteration'

                    if (!blnRandomizedP)
                    {
                        // The summary lists the pulse's sound and noise dB values, for example
                        // "110dB" for a 110 dB noise pulse.
                        string strInfo = "";
                        if (myViewModel.CurrentStimulus.PulseSoundActive)
                            strInfo += myViewModel.CurrentStimulus.PulseSoundAmplitude_dB + "dB ";

                        if (myViewModel.CurrentStimulus.PulseWNoiseActive)
                            strInfo += myViewModel.CurrentStimulus.PulseWNoiseAmplitude_dB + "dB";

                        // Not randomized state, send packet now
                        WriteToConsole("RunEngine_EnterRunNode: Exec Pulse Alone Stimulus");

                        myViewModel.CurrentStimulus.StartleStart_ms = sW.ElapsedMilliseconds;
                        ++intNumActualPulses;
                        myViewModel.CurrentStimulus.Progressive = intNumActualPulses;


                        // Sent with true, after the start stamp and Progressive are set, as in the
                        // other stimulus cases.
                        _ = PrepareAndSendPacketToMicro(true);

                        Dispatcher.Invoke(() =>
                        {
                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                            {
                                Message = GetNestingBars() + $"Pulse alone Stimulus, total duration {myViewModel.CurrentStimulus.PulseDuration.ToString()}ms [{strInfo}]",
                                ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#719afb"))
                            });
                        });
                        // For example, PreRecording 100, pulse 40 and capture window 500 give a
                        // sleep of 740 ms, and the estimates below drop by 640.
                        Thread.Sleep(myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PulseDuration + myViewModel.RunCaptureWindow + 100);
                        StoreTrialResults();

                        myViewModel.LngRemainingMinimumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PulseDuration + myViewModel.RunCaptureWindow;
                        myViewModel.LngRemainingMaximumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PulseDuration + myViewModel.RunCaptureWindow;

                        WriteToConsole("RunEngine_EnterRunNode: sleep for stim duration + latency, total " + (myViewModel.CurrentStimulus.PulseDuration + myViewModel.RunCaptureWindow) + " ms");
                    }
                    else
                    {


                        // Queued as repeated references to one copy, like the other randomized
                        // stimuli.
                        StartleStimuli StimulusParmAtQueue = new StartleStimuli(myViewModel.CurrentStimulus);

                        for (int intLoop = 0; intLoop < intRandomIteration; intLoop++)
                        {
                            // in this segment we add Parameters of current PPI-Pulse Stimulus in our queue

                            myViewModel.ListRandomizedStimuli.Add(StimulusParmAtQueue);
                        }
                    } // end of else randomized

                    break;

                // NoStimulus is a timed trial with no output flags set.
                case "NoStimulus":
                    InitStimulusParameters();
                    int intValNStimulus = 0, intRandomIterationNS = 0;
                    bool blnRandomizedNS = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                    // Type 4 marks a trial with no outputs; only Duration is read from the node.
                    myViewModel.CurrentStimulus.StimulusType = 4;

                    if (blnRandomizedNS)
                        intRandomIterationNS = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));


                    // The duration goes into PrePulseDuration, which sets both how long the run
                    // waits and what the log reports.
                    intValNStimulus = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));  // PrePulseDuration

                    // SAME AS PrePulseDuration
                    myViewModel.CurrentStimulus.PrePulseDuration = (ushort)intValNStimulus;

                    // if we've randomized this event, we
                    // will add the Prepulse-Pulse event to our Queue a number of times equal to 'intRandomIteration'

                    if (!blnRandomizedNS)
                    {
                        // Not randomized state, send packet now
                        WriteToConsole("RunEngine_EnterRunNode: Exec No Stimulus");

                        myViewModel.CurrentStimulus.StartleStart_ms = sW.ElapsedMilliseconds;
                        ++intNumActualPulses;
                        myViewModel.CurrentStimulus.Progressive = intNumActualPulses;



                        // A packet is still sent, so the trial gets its own start stamp and
                        // Progressive number like any other stimulus.
                        _ = PrepareAndSendPacketToMicro(true);

                        Dispatcher.Invoke(() =>
                        {
                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                            {
                                Message = GetNestingBars() + $"No Stimulus, total duration {myViewModel.CurrentStimulus.PrePulseDuration.ToString()}ms",
                                ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#95cafc"))
                            });
                        });
                        // For example, PreRecording 100, Duration 300 and capture window 500 give
                        // a sleep of 1000 ms, and the estimates below drop by 900.
                        Thread.Sleep(myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow + 100);
                        StoreTrialResults();

                        myViewModel.LngRemainingMinimumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow;
                        myViewModel.LngRemainingMaximumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow;

                        WriteToConsole("RunEngine_EnterRunNode: sleep for stim duration + latency, total " + (myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow) + " ms");
                    }
                    else
                    {


                        // Queued Quantity times as one shared instance, with no packet or log line
                        // now.
                        StartleStimuli StimulusParmAtQueue = new StartleStimuli(myViewModel.CurrentStimulus);

                        for (int intIndexLoop = 0; intIndexLoop < intRandomIterationNS; intIndexLoop++)
                        {
                            // in this segment we add Parameters of current PPI-Pulse Stimulus in our queue

                            myViewModel.ListRandomizedStimuli.Add(StimulusParmAtQueue);
                        } // end for
                    }
                    break;


                case "FunctionDeclaration":

                    // Since the function declaration is a new run, we reset all the flags with new block start
                    // so we need to restart all flags with set to zero

                    _runIrSetByProtocol = false;
                    // These flags go back to false at the start of every run, so only steps of the
                    // current protocol count as protocol-set.
                    _runVisSetByProtocol = false;
                    _runFanSetByProtocol = false;

                    // Records the wall-clock start in DateTime ticks of 100 ns each, separately
                    // from stopwatch sW, which is restarted below.
                    runManager.StartTimerTicks = DateTime.Now.Ticks;

                    // Fan, aux, IR and visible light, white noise and recording are all cleared
                    // before the first packet of the run.
                    myViewModel.RunFanActive = false;
                    myViewModel.RunAuxActive = false;
                    myViewModel.RunIrLightActive = false;
                    myViewModel.RunVisLightActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;
                    myViewModel.RunWNoiseActive = false;
                    myViewModel.RunWNoiseAmplitude = 0;
                    myViewModel.RunRecordingActive = false;
                    myViewModel.RunCurrentStepName = ""; // reset the step name

                    // Total run time starts from zero for each run.
                    myViewModel.LngTotalRunTime = 0;

                    // Trials queued by randomized steps of an earlier run are dropped here, so
                    // each run starts with an empty list.
                    myViewModel.ListRandomizedStimuli.Clear();

                    WriteToConsole("[RunEngine_EnterRunNode] Clearint Stimuli queues...");
                    // Queues 0 to 3 are cleared by index through GetQueueStartleStimuli.
                    for (int i = 0; i < 4; i++)
                    {
                        myViewModel.GetQueueStartleStimuli(i).Clear();
                    }

                    // Restarting sW sets the zero point for every StartleStart_ms stamped later in
                    // this run.
                    sW.Restart();

                    // The timer calls UpdateProtocolTimer at once and then every 1000 ms, with
                    // autoEventUpdateDate as its state. The new timer replaces whatever
                    // tmrUpdateTime referred to before.
                    tmrUpdateTime = new System.Threading.Timer(UpdateProtocolTimer, autoEventUpdateDate, TimeSpan.FromMilliseconds(0), TimeSpan.FromMilliseconds(1000));

                    Dispatcher.Invoke(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Protocol started",
                            ForeColor = new SolidColorBrush(Colors.DarkViolet)
                        });
                    });






                    WriteToConsole("[RunEngine_EnterRunNode] Start all, send message  to stop all...");

                    // The counter is reset so the first stimulus of this run gets Progressive 1.
                    intNumActualPulses = 0;


                    // The first packet of the run goes out with every flag cleared above.
                    _ = PrepareAndSendPacketToMicro(false);     //uncommented so the program stops all 

                    Thread.Sleep(200); // Gave arduino enough time to *possibly* turn on all the stimuli at the same time so we can send the configure all packet


                    // The 200 ms pause comes off both estimates, as a 200 ms WaitExact would.
                    myViewModel.LngRemainingMinimumTime -= 200;
                    myViewModel.LngRemainingMaximumTime -= 200;

                    // The settings packet follows the pause, so it reaches the controller after
                    // the output packet.
                    PrepareAndSendSettingPacket(); // We simulate a "runupdate" which clears IR light and Vis light states back to POST-ready sate

                    WriteToConsole("[RunEngine_EnterRunNode] Done");





                    break;

                // IR start marks the IR light as protocol-set and applies the same intensity
                // rounding as visible-light start.
                case "IRLightStart":
                    _runIrSetByProtocol = true; // in IR start by protocol
                    myViewModel.RunIrLightActive = true;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING;

                    int intValIR = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));

                    // If MIN_PEAK_TO_PEAK is an integer constant, this rounds down to a multiple
                    // of it; the log shows the raw intValIR.
                    myViewModel.RunIrLightIntensity = intValIR / MIN_PEAK_TO_PEAK * MIN_PEAK_TO_PEAK;


                    WriteToConsole("RunEngine_EnterRunNode: Send Start Ir Light... ");
                    _ = PrepareAndSendPacketToMicro(false);

                    WriteToConsole("RunEngine_EnterRunNode: Done");
                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "IR Light started at " + intValIR + "% intensity",
                            ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#a19bbd"))
                        });
                    });
                    break;

                // Scoped block for the pick-one-of-five delay.
                case "WaitRandomFromValues":
                    {
                        int[] intValDelay;

                        intValDelay = new int[5];   // we check till 5

                        // Reads properties Delay1 to Delay5 by name into slots 0 to 4. If a node
                        // lacks one of them, GetProperty returns null and the GetValue call
                        // throws.
                        for (int intLoop = 1; intLoop < 6; intLoop++)
                            intValDelay[intLoop - 1] = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay" + intLoop.ToString()).GetValue(arg.Location));

                        // NextDouble is below 1, so the index runs from 0 to 4 with equal chance.
                        // For example, 0.63 gives 3.15, which is index 3, the Delay4 value. A
                        // value listed twice is twice as likely to be chosen.
                        int chosen = intValDelay[ (int)(_rng.NextDouble() * 5.0) ];
                        WriteToConsole("RunEngine_EnterRunNode: Start the random peak delay of " + chosen + "...");

                        Dispatcher.Invoke(() =>
                        {

                            // The log lists all five candidates alongside the chosen one.
                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                            {
                                Message = $"{GetNestingBars()}Chosen delay for {chosen}ms (from {intValDelay[0].ToString()}, {intValDelay[1].ToString()}, {intValDelay[2].ToString()}, {intValDelay[3].ToString()}, {intValDelay[4].ToString()})",
                                ForeColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#bdbb9b"))
                            });
                        });

                        // Snapshot taken before the sleep, as in the other delay steps, so changes
                        // made during the sleep are replaced.
                        long lngRefRemainingMinimumTime = myViewModel.LngRemainingMinimumTime;  //for shifting time of 
                        long lngRefRemainingMaximumTime = myViewModel.LngRemainingMaximumTime;


                        _ = ThreadSleepIfActive(chosen);

                        // The estimates shrink by the smallest and largest of the five values. For
                        // 200, 400, 400, 800 and 1000, the minimum drops by 200 and the maximum by
                        // 1000, whichever value was chosen.
                        myViewModel.LngRemainingMinimumTime = lngRefRemainingMinimumTime - intValDelay.Min();
                        myViewModel.LngRemainingMaximumTime = lngRefRemainingMaximumTime - intValDelay.Max();
                        WriteToConsole("RunEngine_EnterRunNode: Done");

                    }
                    break;


                // Any node class not matched above is reported on the console and as a red
                // "Unexpected step." line, and the run carries on.
                default:

                    WriteToConsole("RunEngine_EnterRunNode: !!!!!!!!! To be defined: " + TypeNext.Name);

                    Dispatcher.Invoke(() =>
                    {

                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage()
                        {
                            Message = GetNestingBars() + "Unexpected step.",
                            ForeColor = System.Windows.Media.Brushes.Red
                        });
                    });

                    break;
            } // end of ths switch based on step property


            // Optionally highlight the current step used for debugging
            if (IsHighlightStep && arg.Location is not null && arg.Location is ScratchNet.Statement)
            {
                // Runs only when highlighting is on and the location is a ScratchNet.Statement.
                // editor is assigned inside Invoke, which completes before the test below, so that
                // test sees the editor found.
                Control editor = null;

                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Lookup and highlight errors are caught and written to the console, so a
                        // failed highlight does not end the step.
                        editor = RunScriptEditor.FindEditorFor(arg.Location);

                        if (editor is not null)
                        {
                            RunScriptEditor.Highlight(editor, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteToConsole("RunEngine_EnterRunNode Exception: " + ex.Message);
                        WriteToConsole("RunEngine_EnterRunNode Exception: " + ex.StackTrace);
                    }
                });
                if (editor is not null)
                {
                    // The highlight stays for about 1 ms of this thread's time and is then
                    // cleared. Invoke waits for the UI thread, so the highlight is gone before the
                    // handler returns.
                    Thread.Sleep(1);
                    Dispatcher.Invoke(() =>
                    {
                        RunScriptEditor.ClearHighlight();
                    });
                }

            }

            return;
        }



    } // End of MainWindow class
} // enf of StartlePPI namespace
