/*
 * Handles each node the script engine enters while a protocol runs. It matches the node's runtime
 * type name and turns that node into view-model changes, packets sent through
 * PrepareAndSendPacketToMicro or PrepareAndSendSettingPacket, timed sleeps and coloured run-log
 * entries. Node parameters are read by reflection from properties of arg.Location, so each case
 * depends on the block class having exactly the property names it asks for. The handler blocks the
 * thread that raises the event: waits and immediate stimuli sleep in place, while log and UI
 * changes go to the WPF dispatcher. FunctionDeclaration resets outputs, queues, the stopwatch and
 * the pulse counter, later stimuli are timed against that stopwatch, and ProtocolEnd switches
 * everything off and lists the session name.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fluent;
using MahApps.Metro.Controls;
using ScratchNet;
using StartlePPI.Classes;
using StartlePPI.ViewModel;
using Color = System.Windows.Media.Color;


namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow , IRibbonWindow
    {
        /// <summary>
        /// Runs once for each entered node, in a fixed order: the optional stack check, a console
        /// trace, the message-bar update, the node's own message, the type-specific switch and
        /// finally the optional editor highlight.
        /// </summary>
        private void RunEngine_EnterRunNode(object obj, ExecutionEnterEventArgs arg)
        {
            // With monitoring on, every entered location is pushed and this handler never pops
            // one, so the count grows with each node entered. Once it passes MAX_PULSE_DURATION,
            // the modal box blocks this thread until it is dismissed, and only then is the engine
            // told to stop.
            if (IsStackMonitored)
            {
                stackTrace.Push(arg.Location);
                if (stackTrace.Count > MAX_PULSE_DURATION)
                {
                    MessageBox.Show("Stack exceed the maximum allowed size!", "stack Overflow", MessageBoxButton.OK, MessageBoxImage.Error);
                    // There is no return after Stop, so the rest of this handler still runs for
                    // the current node, including its packets and sleeps.
                    engine.Stop();
                }
            }

            WriteToConsole("[RunEngine_EnterRunNode] ENTER NODE ------------> arg.Location: " + arg.Location);
            // The switch below uses t.Name, the simple runtime type name of the node. A block
            // class with a new or changed name therefore falls to the default branch and is logged
            // as unexpected.
            Type t = arg.Location.GetType();

            var list = t.GetProperties();

            // InvokeAsync queues the status text without waiting, so the UI thread does not hold
            // up the node's work below. Because t is captured, the text names this node's type
            // even if the update runs late.
            Dispatcher.InvokeAsync(new Action(() =>
            {
                txbMessageBar.Text = "Running protocol: last step is " + t.Name;
            }));

            // A message carried by the node is logged with the nesting prefix before any entry the
            // switch adds for the same node.
            if (arg.Message != string.Empty)
            {

                // Unlike the InvokeAsync above, Invoke waits until the entry is in
                // ListRunLogMessages, so log order matches node order. Every log entry below is
                // added with the same synchronous call.
                Dispatcher.Invoke(new Action(() =>
                {
                    myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                    {
                        Message = GetNestingBars() + arg.Message,
                        ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFAB19")),
                    });
                }));
            }

            switch (t.Name)
            {
                // CommentStatement and BlockStatement do nothing beyond the common steps before
                // and after the switch.
                case "CommentStatement":
                    break;
                // Every output flag and the white-noise amplitude are cleared before the final
                // packet, so the last packet goes out with all outputs off. RunCurrentStepName and
                // the remaining-time counters are left as they are.
                case "ProtocolEnd":

                    myViewModel.RunFanActive = false;
                    myViewModel.RunAuxActive = false;
                    myViewModel.RunIrLightActive = false;
                    myViewModel.RunVisLightActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli
                    myViewModel.RunWNoiseActive = false;
                    myViewModel.RunWNoiseAmplitude = 0;
                    myViewModel.RunRecordingActive = false;

                    WriteToConsole("RunEngine_EnterRunNode: Protocol End.... stop all");

                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Protocol completed",
                            ForeColor = new SolidColorBrush(Colors.DarkViolet)
                        });
                    }));

                    // Sent only after the flags are cleared and the completion line is logged,
                    // following the same set-then-send order as the output cases.
                    PrepareAndSendPacketToMicro(); // Stop tutto

                    try
                    {
                        Dispatcher.InvokeAsync(new Action(() =>
                        {
                            // Puts the session name at index 0 of the record combo box and selects
                            // it. IndexOf returns the first match, which is always the entry just
                            // inserted, even if the same name was already listed further down.
                            ComboBoxTestRecord.Items.Insert(0, FilePath.CurrentSessionName);
                            ComboBoxTestRecord.SelectedIndex = ComboBoxTestRecord.Items.IndexOf(FilePath.CurrentSessionName);

                            // Brings the experiments view back to its top once the run has
                            // finished.
                            scrExperiments.ScrollToTop();

                        }));
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("error in ProtocolEnd: " + ex.Message, "Error");
                    }

                    break;
                // Resets the run state that later nodes rely on: the start ticks, every output
                // flag, the step name, total run time, the randomized list and the stimulus
                // queues, the stopwatch, the pulse counter and a 200 ms deduction from the
                // remaining-time counters.
                case "FunctionDeclaration":
                    // Send the first message to stop eveything. Then the PERIOD timer is setup, to send all settings periodically
                    runManager.StartTimerTicks = DateTime.Now.Ticks;

                    // Like ProtocolEnd and StopAll, this reset clears RunVisLightActive, so the
                    // first packet turns off a visible light left on from before the run.
                    myViewModel.RunFanActive = false;
                    myViewModel.RunAuxActive = false;
                    myViewModel.RunIrLightActive = false;
                    myViewModel.RunVisLightActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli
                    myViewModel.RunWNoiseActive = false;
                    myViewModel.RunWNoiseAmplitude = 0;
                    myViewModel.RunRecordingActive = false;
                    // The step name and total run time also restart here, which ProtocolEnd and
                    // StopAll do not do.
                    myViewModel.RunCurrentStepName = "";
                    myViewModel.LngTotalRunTime = 0L;

                    // Clear stimuli queues
                    myViewModel.ListRandomizedStimuli.Clear();
                    WriteToConsole("[RunEngine_EnterRunNode] Clearint Stimuli queues...");
                    // Each pass fetches one queue by index through GetQueueStartleStimuli and
                    // empties it, so no stimulus queued in an earlier run carries over.
                    for (int intI = 0; intI < 4; intI++)  // 4 *type* are defined at now: 0-NoType (not used), 1-Startle, 2-PrePulse, 3-PrePulse Alone
                    {
                        myViewModel.GetQueueStartleStimuli(intI).Clear();
                    }

                    // sW counts from zero again, and the StartleStart_ms of every immediate
                    // stimulus is read from it, so those stamps are milliseconds since this node.
                    // The timer created next calls UpdateProtocolTimer at once and then every 1000
                    // ms, with autoEventUpdateDate as its state.
                    sW.Restart();  // esegue il clear del tempo scaduto
                    // Reactivate recording timer
                    tmrUpdateTime = new Timer(UpdateProtocolTimer, autoEventUpdateDate, TimeSpan.FromMilliseconds(0), TimeSpan.FromMilliseconds(1000));

                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Protocol started",
                            ForeColor = new SolidColorBrush(Colors.DarkViolet)
                        });
                    }));

                    WriteToConsole("[RunEngine_EnterRunNode] Start all, send message  to stop all...");
                    // Reset here so the first immediate stimulus of this run gets Progressive 1.
                    intNumActualPulses = 0;

                    // The all-off packet goes out before the settings packet. The 200 ms pause
                    // between them is taken off both remaining-time counters; for example, 60000
                    // and 90000 become 59800 and 89800.
                    PrepareAndSendPacketToMicro(); // Stop tutto
                    Thread.Sleep(200); // PPI
                    myViewModel.LngRemainingMinimumTime -= 200;
                    myViewModel.LngRemainingMaximumTime -= 200;

                    // Sent last, so the settings arrive after the outputs have been switched off.
                    PrepareAndSendSettingPacket(); // Aggiorna le altre variabili impostate dalle macro
                    WriteToConsole("[RunEngine_EnterRunNode] Done");
                    break;

                // Only leaves a trace, and it goes to Console.WriteLine directly rather than
                // through WriteToConsole like the other cases.
                case "Repeat":
                    Console.WriteLine("[RunEngine_EnterRunNode] Repetition...");
                    break;
                // Every Literal node is treated as a repeat count. Raw goes through
                // Convert.ToInt32, so a value that cannot be converted throws, and a null value
                // gives 0.
                case "Literal":
                    int intRepeat = Convert.ToInt32(arg.Location.GetType().GetProperty("Raw").GetValue(arg.Location));
                    WriteToConsole("[RunEngine_EnterRunNode] Repetitions loop of " + intRepeat.ToString());
                    // The count is only stored here; this handler never counts it down.
                    myViewModel.RunRepetitionsCounter = intRepeat;

                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Repeat " + intRepeat.ToString() + " times...",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFAB19"))
                        });
                    }));
                    // Raised here and in Randomize, and never lowered in this handler.
                    intStackDepth++;
                    break;
                case "IRLightStart":

                    // The flag and intensity are set first and the packet is sent after them, the
                    // set-then-send order every output case here follows.
                    myViewModel.RunIrLightActive = true;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli

                    int intValIR = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));
                    // Intensity is divided and then multiplied by MIN_PEAK_TO_PEAK. When both are
                    // integers the division truncates, so the value drops to a multiple of the
                    // constant (with a constant of 5, 47 becomes 45). The log line below still
                    // shows the unrounded percentage.
                    myViewModel.RunIrLightIntensity = intValIR / MIN_PEAK_TO_PEAK * MIN_PEAK_TO_PEAK;

                    WriteToConsole("RunEngine_EnterRunNode: Send Start Ir Light... ");
                    PrepareAndSendPacketToMicro();
                    WriteToConsole("RunEngine_EnterRunNode: Done");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "IR Light started at " + intValIR.ToString() + "% intensity",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#a19bbd"))
                        });
                    }));

                    break;
                case "VisibleLightStart":
                    myViewModel.RunVisLightActive = true;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli

                    int intValVis = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));
                    // Same rescaling by MIN_PEAK_TO_PEAK as the IR intensity above, with the
                    // unrounded value shown in the log.
                    myViewModel.RunVisLightIntensity = intValVis / MIN_PEAK_TO_PEAK * MIN_PEAK_TO_PEAK;
                    WriteToConsole("[RunEngine_EnterRunNode] Send Start Visible Light... ");
                    PrepareAndSendPacketToMicro();
                    WriteToConsole("[RunEngine_EnterRunNode] Done");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Visible Light started at " + intValVis.ToString() + "% intensity",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#eff296"))
                        });
                    }));
                    break;

                // Fan and aux read no parameters; only their flag changes before the packet.
                case "FanStart":
                    myViewModel.RunFanActive = true;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli

                    WriteToConsole("[RunEngine_EnterRunNode] Send Start fan.... ");
                    PrepareAndSendPacketToMicro();
                    WriteToConsole("[RunEngine_EnterRunNode] Done");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Fan started",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#c1ecf5"))
                        });
                    }));
                    break;
                case "AuxStart":
                    myViewModel.RunAuxActive = true;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli

                    WriteToConsole("[RunEngine_EnterRunNode] Send Start aux.... ");
                    PrepareAndSendPacketToMicro();
                    WriteToConsole("[RunEngine_EnterRunNode] Done");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Aux started",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#c1ecf5"))
                        });
                    }));
                    break;
                // Stopping clears only the flag and keeps the stored intensity, which the next
                // start overwrites.
                case "IRLightStop":
                    myViewModel.RunIrLightActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli
                    WriteToConsole("RunEngine_EnterRunNode: Send Stop Ir Light... ");
                    PrepareAndSendPacketToMicro();
                    WriteToConsole("RunEngine_EnterRunNode: Done");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "IR Light stopped",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#a19bbd"))
                        });
                    }));
                    break;
                case "VisibleLightStop":
                    // As with the IR stop, RunVisLightIntensity is left unchanged.
                    myViewModel.RunVisLightActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli
                    WriteToConsole("[RunEngine_EnterRunNode] Send Stop Visible Light... ");
                    PrepareAndSendPacketToMicro();
                    WriteToConsole("[RunEngine_EnterRunNode] Done");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Visible Light stopped",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#eff296"))
                        });
                    }));
                    break;

                case "FanStop":
                    WriteToConsole("[RunEngine_EnterRunNode] Send Stop fan... ");
                    // The flag is cleared after the console trace but before the packet, so the
                    // packet still follows the change.
                    myViewModel.RunFanActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli
                    PrepareAndSendPacketToMicro();
                    WriteToConsole("[RunEngine_EnterRunNode] Done");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Fan stopped",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#c1ecf5"))
                        });
                    }));
                    break;
                case "AuxStop":
                    WriteToConsole("[RunEngine_EnterRunNode] Send Stop aux... ");
                    myViewModel.RunAuxActive = false;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli
                    PrepareAndSendPacketToMicro();
                    WriteToConsole("[RunEngine_EnterRunNode] Done");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Aux stopped",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#c1ecf5"))
                        });
                    }));
                    break;
                // Clears the same outputs as ProtocolEnd, but leaves RunRecordingActive, the step
                // name and the time counters untouched.
                case "StopAll":
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli
                    myViewModel.RunFanActive = false;
                    myViewModel.RunAuxActive = false;
                    myViewModel.RunIrLightActive = false;
                    myViewModel.RunVisLightActive = false;
                    myViewModel.RunWNoiseActive = false;
                    myViewModel.RunWNoiseAmplitude = 0;

                    WriteToConsole("RunEngine_EnterRunNode: Send Stop All... ");
                    PrepareAndSendPacketToMicro();
                    WriteToConsole("RunEngine_EnterRunNode: Done");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Stopped all environment outputs",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#ffd4d4"))
                        });
                    }));

                    break;
                case "WhiteNoiseStart":
                    myViewModel.RunWNoiseActive = true;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli

                    // The amplitude is kept twice: in dB for display, and as the word from
                    // ConvertDecibelToWord with frequency 0, the same conversion the stimulus
                    // cases use for white noise.
                    int intValWn = Convert.ToInt32(arg.Location.GetType().GetProperty("Amplitude").GetValue(arg.Location));
                    myViewModel.RunWNoiseAmplitude_dB = intValWn;
                    myViewModel.RunWNoiseAmplitude = CalibrationData.ConvertDecibelToWord(0, intValWn, 0);
                    WriteToConsole("RunEngine_EnterRunNode: Send Start WN... ");
                    PrepareAndSendPacketToMicro();
                    WriteToConsole("RunEngine_EnterRunNode: Done");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "White noise started at " + intValWn.ToString() + "dB intensity",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#c1f5c6"))
                        });
                    }));
                    break;
                case "WhiteNoiseStop":
                    myViewModel.RunWNoiseActive = false;
                    // The amplitude word is zeroed as well as the flag, unlike the light stops,
                    // which keep their intensity.
                    myViewModel.RunWNoiseAmplitude = 0;
                    myViewModel.RunStimulusType = ProgramInfoViewModel.StimulusType.NOTHING; // Nessuna visualizzazione di stimoli

                    WriteToConsole("RunEngine_EnterRunNode: Send Stop WN... ");
                    PrepareAndSendPacketToMicro();
                    WriteToConsole("RunEngine_EnterRunNode: Done");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "White noise stopped",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#c1f5c6"))
                        });
                    }));
                    break;
                case "WaitRandomRange":
                    int intValWaitMin = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMin").GetValue(arg.Location));
                    int intValWaitMax = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMax").GetValue(arg.Location));
                    Random rnd = new Random();
                    // NextDouble is in [0,1), so after truncation the delay falls in [DelayMin,
                    // DelayMax). For example, limits 1000 and 3000 with a draw of 0.25 give 1500
                    // ms. Equal limits give exactly DelayMin, and a DelayMax below DelayMin still
                    // yields a value between the two.
                    int delay = (int)(rnd.NextDouble() * (intValWaitMax - intValWaitMin) + intValWaitMin);

                    WriteToConsole("RunEngine_EnterRunNode: Start the random delay of " + delay.ToString() + "...");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Random delay for " + delay.ToString() + "ms (limits were " + intValWaitMin.ToString() + " to " + intValWaitMax.ToString() + ")",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#bdbb9b"))
                        });
                    }));

                    // Both counters are read before the wait and written back after it. The
                    // minimum is lowered by DelayMin and the maximum by DelayMax, whatever delay
                    // was drawn, so they still bound the time left. For example, 60000 and 90000
                    // with limits 1000 and 3000 become 59000 and 87000.
                    long tMin = myViewModel.LngRemainingMinimumTime;
                    long tMax = myViewModel.LngRemainingMaximumTime;
                    // The waits go through ThreadSleepIfActive, while the immediate stimuli below
                    // call Thread.Sleep directly.
                    ThreadSleepIfActive(delay);
                    myViewModel.LngRemainingMinimumTime = tMin - intValWaitMin;
                    myViewModel.LngRemainingMaximumTime = tMax - intValWaitMax;

                    WriteToConsole("RunEngine_EnterRunNode: Done");

                    break;
                case "WaitExact":
                    int intValWaitExact = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay").GetValue(arg.Location));

                    WriteToConsole("RunEngine_EnterRunNode: Start the exact delay of " + intValWaitExact.ToString() + "...");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Delay for " + intValWaitExact.ToString() + "ms",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#bdbb9b"))
                        });
                    }));

                    // tMin and tMax are the variables declared in the WaitRandomRange section; a
                    // switch block is one scope, so they are reassigned here before use.
                    tMin = myViewModel.LngRemainingMinimumTime;
                    tMax = myViewModel.LngRemainingMaximumTime;
                    ThreadSleepIfActive(intValWaitExact);
                    myViewModel.LngRemainingMinimumTime = tMin - intValWaitExact;
                    // Both counters drop by the same exact delay; for example, 500 ms takes 60000
                    // and 90000 to 59500 and 89500.
                    myViewModel.LngRemainingMaximumTime = tMax - intValWaitExact;
                    WriteToConsole("RunEngine_EnterRunNode: Done");

                    break;
                case "WaitRandomFromValues":

                    // The node is read through Delay1 to Delay5 into slots 0 to 4. If a DelayN
                    // property is missing, GetProperty returns null and the GetValue call throws.
                    int[] intValDelay = new int[5];
                    for (int intI = 1; intI < 6; intI++)
                    {
                        intValDelay[intI - 1] = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay" + intI.ToString()).GetValue(arg.Location));
                    }
                    Random rndFromValues = new Random();
                    // (int)(NextDouble() * 5.0) is an index from 0 to 4, each equally likely, so a
                    // value listed twice is chosen twice as often. For example, a draw of 0.61
                    // gives index 3, which holds Delay4.
                    int chosen = intValDelay[(int)(rndFromValues.NextDouble() * 5.0)]; // 5 = intValDelay.Count

                    WriteToConsole("RunEngine_EnterRunNode: Start the random peak delay of " + chosen.ToString() + "...");
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Chosen delay for " + chosen.ToString() + "ms (from " + intValDelay[0].ToString() + ", " + intValDelay[1].ToString() + ", " + intValDelay[2].ToString() + ", " + intValDelay[3].ToString() + ", " + intValDelay[4].ToString() + ")",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#bdbb9b"))
                        });
                    }));

                    long tMinFromValues = myViewModel.LngRemainingMinimumTime;
                    long tMaxFromValues = myViewModel.LngRemainingMaximumTime;
                    ThreadSleepIfActive(chosen);
                    // The minimum is lowered by the smallest candidate and the maximum by the
                    // largest, whichever value was chosen. For example, with values 100 to 500,
                    // counters of 60000 and 90000 become 59900 and 89500.
                    myViewModel.LngRemainingMinimumTime = tMinFromValues - intValDelay.Min();
                    myViewModel.LngRemainingMaximumTime = tMaxFromValues - intValDelay.Max();
                    WriteToConsole("RunEngine_EnterRunNode: Done");
                    break;
                case "RecordingStart":

                    // The flag is set before the settings are read and the settings packet is
                    // sent.
                    myViewModel.RunRecordingActive = true;

                    // Setta eventuali parametri contenuti nel ramo
                    int intRecWindow = Convert.ToInt32(arg.Location.GetType().GetProperty("CaptureWindow").GetValue(arg.Location));
                    myViewModel.RunCaptureWindow = intRecWindow;
                    // Convert.ToByte throws OverflowException for values above 255 or below 0.
                    byte intValP2P = Convert.ToByte(arg.Location.GetType().GetProperty("Peak2Peak").GetValue(arg.Location));
                    myViewModel.RunPeak2PeakDistance = intValP2P;
                    int intValPreRec = Convert.ToInt32(arg.Location.GetType().GetProperty("PreRecording").GetValue(arg.Location));
                    myViewModel.RunPreRecording = intValPreRec;
                    int intValTimeout = Convert.ToInt32(arg.Location.GetType().GetProperty("DetectionTimeout").GetValue(arg.Location));
                    myViewModel.RunDetectionTimeout = intValTimeout;

                    WriteToConsole("RunEngine_EnterRunNode: Set start recording");
                    // Recording start goes out in the settings packet, not through
                    // PrepareAndSendPacketToMicro.
                    PrepareAndSendSettingPacket();

                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Recording started.",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#d16619"))
                        });
                    }));
                    break;
                case "RecordingStop":
                    // Only the flag and the log change in this case.
                    myViewModel.RunRecordingActive = false;
                    WriteToConsole("RunEngine_EnterRunNode: Set stop recording");

                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Recording stopped.",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#d16619"))
                        });
                    }));
                    break;
                case "StepNameStatement":
                    // The StepName value is turned into text with ToString, so a null value throws
                    // here.
                    string strStage = arg.Location.GetType().GetProperty("StepName").GetValue(arg.Location).ToString();
                    // Kept until the next StepNameStatement or the reset in FunctionDeclaration.
                    myViewModel.RunCurrentStepName = strStage;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "STEP NAME: " + strStage,
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#dce0ca"))
                        });
                    }));
                    break;
                // Stores the delay limits of the randomized block and raises the nesting depth. No
                // packet is sent and nothing waits here.
                case "Randomize":
                    int intMin = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMinimum").GetValue(arg.Location));
                    myViewModel.RunRandomizeDelayMin = intMin;
                    int intMax = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMaximum").GetValue(arg.Location));
                    myViewModel.RunRandomizeDelayMax = intMax;
                    WriteToConsole("RunEngine_EnterRunNode: Set randomize block");

                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Start randomized block...",
                            ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#f76565"))
                        });
                    }));
                    intStackDepth++;
                    break;

                case "BlockStatement":
                    //nothing to do
                    break;
                case "PrepulsePulse":

                    // InitStimulusParameters runs first, and each component flag below is only
                    // ever set to true. Any component the node does not enable therefore keeps the
                    // value InitStimulusParameters left.
                    InitStimulusParameters();

                    // intPPAmplitude is reused several times: first for the prepulse duration,
                    // then for the prepulse amplitudes, then for the pulse duration and pulse
                    // amplitudes.
                    int intPPAmplitude, intPPsoundFrequency,
                        intPPIMin, intPPIMax,
                        intAmplitude, intSoundFrequency,
                        intQuantity = 0;

                    // IsRandomized decides how the case ends: false sends the stimulus and waits
                    // now, while true only queues Quantity copies. Quantity is read only in the
                    // randomized case.
                    bool blnRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));

                    myViewModel.CurrentStimulus.StimulusType = 3;

                    if (blnRandomized)
                    {
                        intQuantity = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                    }

                    //Prepulse:
                    intPPAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("PPDuration").GetValue(arg.Location));
                    // The cast to UInt16 keeps only 16 bits in an unchecked context, so durations
                    // over 65535 ms wrap.
                    myViewModel.CurrentStimulus.PrePulseDuration = (UInt16)intPPAmplitude;

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPWhiteNoise").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseWNoiseActive = true;
                        intPPAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("PPWNAmplitude").GetValue(arg.Location));
                        // The white-noise conversion passes frequency 0, while the sound
                        // conversion below passes the node's frequency.
                        myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude = CalibrationData.ConvertDecibelToWord(0, intPPAmplitude, 0);
                        myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude_dB = intPPAmplitude;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPSound").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseSoundActive = true;
                        intPPAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundAmplitude").GetValue(arg.Location));
                        intPPsoundFrequency = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundFrequency").GetValue(arg.Location));
                        myViewModel.CurrentStimulus.PrePulseSoundAmplitude = CalibrationData.ConvertDecibelToWord(0, intPPAmplitude, intPPsoundFrequency);
                        myViewModel.CurrentStimulus.PrePulseSoundAmplitude_dB = intPPAmplitude;
                        myViewModel.CurrentStimulus.PrePulseSoundFrequency = (UInt16)intPPsoundFrequency;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPLight").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseLightActive = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPAirPuff").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseAirPuffActive = true;
                    }

                    // TTLOut
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPOut1").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseOut1Active = true;
                    }

                    //IPI duration
                    intPPIMin = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMin").GetValue(arg.Location));
                    intPPIMax = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMax").GetValue(arg.Location));
                    // With different limits, the IPI is drawn in [IntervalMin, IntervalMax) as in
                    // WaitRandomRange; for example, 30 and 120 with a draw of 0.5 give 75 ms.
                    // Equal limits keep the fixed value and skip the draw.
                    if (intPPIMin != intPPIMax)
                    {
                        Random rndIPI = new Random();
                        intPPIMin = (int)(rndIPI.NextDouble() * (intPPIMax - intPPIMin) + intPPIMin);
                    }
                    // The IPI, fixed or drawn, is stored as UInt16 with the same 16-bit wrap as
                    // the durations.
                    myViewModel.CurrentStimulus.IPIduration = (UInt16)intPPIMin;

                    //Pulse:
                    intPPAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
                    // The pulse half follows the prepulse pattern, using the pulse property names
                    // and pulse fields.
                    myViewModel.CurrentStimulus.PulseDuration = (UInt16)intPPAmplitude;

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseWNoiseActive = true;
                        intPPAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        myViewModel.CurrentStimulus.PulseWNoiseAmplitude = CalibrationData.ConvertDecibelToWord(0, intPPAmplitude, 0);
                        myViewModel.CurrentStimulus.PulseWNoiseAmplitude_dB = intPPAmplitude;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseSoundActive = true;
                        intPPAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                        intSoundFrequency = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                        myViewModel.CurrentStimulus.PulseSoundAmplitude = CalibrationData.ConvertDecibelToWord(0, intPPAmplitude, intSoundFrequency);
                        myViewModel.CurrentStimulus.PulseSoundAmplitude_dB = intPPAmplitude;
                        myViewModel.CurrentStimulus.PulseSoundFrequency = (UInt16)intSoundFrequency;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseLightActive = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseAirPuffActive = true;
                    }

                    // TTL
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseOut1Active = true;
                    }

                    if (blnRandomized == false)
                    {
                        // The summary lists the prepulse levels, a dash, then the pulse levels.
                        // For example, prepulse sound 70 dB and pulse white noise 120 dB give
                        // "70dB  - 120dB", with two spaces because the sound part ends in a space.
                        string strInfo = "";

                        if (myViewModel.CurrentStimulus.PrePulseSoundActive)
                        {
                            strInfo = strInfo + myViewModel.CurrentStimulus.PrePulseSoundAmplitude_dB.ToString() + "dB ";
                        }
                        if (myViewModel.CurrentStimulus.PrePulseWNoiseActive)
                        {
                            strInfo = strInfo + myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude_dB.ToString() + "dB";
                        }

                        strInfo = strInfo + " - ";

                        if (myViewModel.CurrentStimulus.PulseSoundActive)
                        {
                            strInfo = strInfo + myViewModel.CurrentStimulus.PulseSoundAmplitude_dB.ToString() + "dB ";
                        }
                        if (myViewModel.CurrentStimulus.PulseWNoiseActive)
                        {
                            strInfo = strInfo + myViewModel.CurrentStimulus.PulseWNoiseAmplitude_dB.ToString() + "dB";
                        }

                        WriteToConsole("RunEngine_EnterRunNode: Exec PPI Stimulus");
                        // Stamped just before the packet, in milliseconds on sW since
                        // FunctionDeclaration restarted it.
                        myViewModel.CurrentStimulus.StartleStart_ms = sW.ElapsedMilliseconds;

                        // Every immediate stimulus, whatever its type, takes the next Progressive
                        // number from this shared counter.
                        intNumActualPulses++;
                        myViewModel.CurrentStimulus.Progressive = intNumActualPulses;
                        PrepareAndSendPacketToMicro(true);

                        // The stimulus span is prepulse + IPI + pulse; for example, 20 + 75 + 40 =
                        // 135 ms.
                        int intStimDuration = myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.CurrentStimulus.IPIduration + myViewModel.CurrentStimulus.PulseDuration;

                        Dispatcher.Invoke(new Action(() =>
                        {
                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                            {
                                Message = GetNestingBars() + "Prepulse-Pulse Stimulus, total duration " + intStimDuration.ToString() + "ms [" + strInfo + "]",
                                ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#668bad"))
                            });
                        }));
                        // The thread sleeps for pre-recording + stimulus + capture window + 100
                        // ms. With 50 ms of pre-recording and a 200 ms window that is 50 + 135 +
                        // 200 + 100 = 485 ms, but the counters below drop by only 385, leaving the
                        // extra 100 ms out.
                        Thread.Sleep(myViewModel.RunPreRecording + intStimDuration + myViewModel.RunCaptureWindow + 100);

                        myViewModel.LngRemainingMinimumTime -= myViewModel.RunPreRecording + intStimDuration + myViewModel.RunCaptureWindow;
                        myViewModel.LngRemainingMaximumTime -= myViewModel.RunPreRecording + intStimDuration + myViewModel.RunCaptureWindow;
                        WriteToConsole("RunEngine_EnterRunNode: sleep for stim duration + latency, total " + (intStimDuration + myViewModel.RunCaptureWindow).ToString() + " ms");
                    }
                    else
                    {
                        // Clona lo stimolo per l'ultima volta con PK2PK Max dal capture window
                        StartleStimuli tempStimulus;
                        // The entry is built from CurrentStimulus by the StartleStimuli
                        // constructor, and that one value is added Quantity times. Nothing is
                        // sent, Progressive and StartleStart_ms are not set, and a Quantity of 0
                        // queues nothing.
                        tempStimulus = new StartleStimuli(myViewModel.CurrentStimulus);
                        for (int intI = 0; intI < intQuantity; intI++)
                        {
                            myViewModel.ListRandomizedStimuli.Add(tempStimulus);
                        }
                    }
                    break;
                case "PrePulseAlone":

                    // Same flow as PrepulsePulse, but only the prepulse fields are filled, from
                    // the node's Duration, WhiteNoise, Sound, Light, AirPuff and Out1 properties.
                    InitStimulusParameters();

                    // intPPAmplitude, intSoundFrequency, intQuantity and blnRandomized are the
                    // variables declared in PrepulsePulse; the shared switch scope lets this
                    // section reassign them.
                    intPPAmplitude = 0;
                    intSoundFrequency = 0;
                    intQuantity = 0;
                    blnRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));

                    myViewModel.CurrentStimulus.StimulusType = 1;

                    if (blnRandomized)
                    {
                        intQuantity = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                    }

                    intPPAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
                    // Prepulse alone stores its duration in PrePulseDuration, which drives the
                    // sleep. The console line shows PulseDuration instead.
                    myViewModel.CurrentStimulus.PrePulseDuration = (UInt16)intPPAmplitude;

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseWNoiseActive = true;
                        intPPAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude = CalibrationData.ConvertDecibelToWord(0, intPPAmplitude, 0);
                        myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude_dB = intPPAmplitude;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseSoundActive = true;
                        intPPAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                        intSoundFrequency = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                        myViewModel.CurrentStimulus.PrePulseSoundAmplitude = CalibrationData.ConvertDecibelToWord(0, intPPAmplitude, intSoundFrequency);
                        myViewModel.CurrentStimulus.PrePulseSoundAmplitude_dB = intPPAmplitude;
                        myViewModel.CurrentStimulus.PrePulseSoundFrequency = (UInt16)intSoundFrequency;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseLightActive = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseAirPuffActive = true;
                    }

                    // TTLOut
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PrePulseOut1Active = true;
                    }

                    if (blnRandomized == false)
                    {
                        string strInfo = "";

                        // Only prepulse levels are listed, so the summary has no dash; a prepulse
                        // sound of 70 dB alone gives "70dB ".
                        if (myViewModel.CurrentStimulus.PrePulseSoundActive)
                        {
                            strInfo = strInfo + myViewModel.CurrentStimulus.PrePulseSoundAmplitude_dB.ToString() + "dB ";
                        }
                        if (myViewModel.CurrentStimulus.PrePulseWNoiseActive)
                        {
                            strInfo = strInfo + myViewModel.CurrentStimulus.PrePulseWNoiseAmplitude_dB.ToString() + "dB";
                        }

                        WriteToConsole("RunEngine_EnterRunNode: Exec PrePulse Alone Stimulus");
                        myViewModel.CurrentStimulus.StartleStart_ms = sW.ElapsedMilliseconds;

                        intNumActualPulses++;
                        myViewModel.CurrentStimulus.Progressive = intNumActualPulses;

                        PrepareAndSendPacketToMicro(true);
                        Dispatcher.Invoke(new Action(() =>
                        {
                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                            {
                                Message = GetNestingBars() + "PrePulse alone Stimulus, total duration " + myViewModel.CurrentStimulus.PrePulseDuration.ToString() + "ms [" + strInfo + "]",
                                ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#81acd4"))
                            });
                        }));

                        // The sleep and the counters use PrePulseDuration only; for example, 50 +
                        // 40 + 200 + 100 = 390 ms slept, and 290 ms taken off each counter.
                        Thread.Sleep(myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow + 100);
                        myViewModel.LngRemainingMinimumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow;
                        myViewModel.LngRemainingMaximumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow;
                        WriteToConsole("RunEngine_EnterRunNode: sleep for stim duration + latency, total " + (myViewModel.CurrentStimulus.PulseDuration + myViewModel.RunCaptureWindow).ToString() + " ms");
                    }
                    else
                    {
                        // Clona lo stimolo per l'ultima volta con PK2PK Max dal capture window
                        StartleStimuli tempStimulus;
                        // As in PrepulsePulse, one value built from CurrentStimulus is queued
                        // Quantity times, and nothing is sent or timed.
                        tempStimulus = new StartleStimuli(myViewModel.CurrentStimulus);
                        for (int intI = 0; intI < intQuantity; intI++)
                        {
                            myViewModel.ListRandomizedStimuli.Add(tempStimulus);
                        }
                    }
                    break;
                case "PulseAlone":

                    // Mirror of PrePulseAlone that fills the pulse fields instead; the sleep and
                    // the counters below use PulseDuration.
                    InitStimulusParameters();

                    // intAmplitude is declared in PrepulsePulse but first assigned here. Like
                    // intPPAmplitude there, it holds the duration first and then the amplitudes.
                    intAmplitude = 0; intSoundFrequency = 0; intQuantity = 0;
                    blnRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));

                    myViewModel.CurrentStimulus.StimulusType = 2;

                    if (blnRandomized)
                    {
                        intQuantity = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                    }

                    intAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
                    myViewModel.CurrentStimulus.PulseDuration = (UInt16)intAmplitude;

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseWNoiseActive = true;
                        intAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        myViewModel.CurrentStimulus.PulseWNoiseAmplitude = CalibrationData.ConvertDecibelToWord(0, intAmplitude, 0);
                        myViewModel.CurrentStimulus.PulseWNoiseAmplitude_dB = intAmplitude;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseSoundActive = true;
                        intAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                        intSoundFrequency = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                        myViewModel.CurrentStimulus.PulseSoundAmplitude = CalibrationData.ConvertDecibelToWord(0, intAmplitude, intSoundFrequency);
                        myViewModel.CurrentStimulus.PulseSoundAmplitude_dB = intAmplitude;
                        myViewModel.CurrentStimulus.PulseSoundFrequency = (UInt16)intSoundFrequency;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseLightActive = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseAirPuffActive = true;
                    }

                    // TTLOut
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location)))
                    {
                        myViewModel.CurrentStimulus.PulseOut1Active = true;
                    }

                    if (blnRandomized == false)
                    {
                        string strInfo = "";

                        // Only pulse levels are listed; pulse white noise of 120 dB alone gives
                        // "120dB".
                        if (myViewModel.CurrentStimulus.PulseSoundActive)
                        {
                            strInfo = strInfo + myViewModel.CurrentStimulus.PulseSoundAmplitude_dB.ToString() + "dB ";
                        }
                        if (myViewModel.CurrentStimulus.PulseWNoiseActive)
                        {
                            strInfo = strInfo + myViewModel.CurrentStimulus.PulseWNoiseAmplitude_dB.ToString() + "dB";
                        }

                        WriteToConsole("RunEngine_EnterRunNode: Exec Pulse Alone Stimulus");
                        myViewModel.CurrentStimulus.StartleStart_ms = sW.ElapsedMilliseconds;

                        intNumActualPulses++;
                        myViewModel.CurrentStimulus.Progressive = intNumActualPulses;

                        PrepareAndSendPacketToMicro(true);
                        Dispatcher.Invoke(new Action(() =>
                        {
                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                            {
                                Message = GetNestingBars() + "Pulse alone Stimulus, total duration " + myViewModel.CurrentStimulus.PulseDuration.ToString() + "ms [" + strInfo + "]",
                                ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#719afb"))
                            });
                        }));

                        // For example, 50 ms of pre-recording, a 40 ms pulse and a 200 ms window
                        // give 390 ms of sleep and take 290 ms off each counter.
                        Thread.Sleep(myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PulseDuration + myViewModel.RunCaptureWindow + 100);
                        myViewModel.LngRemainingMinimumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PulseDuration + myViewModel.RunCaptureWindow;
                        myViewModel.LngRemainingMaximumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PulseDuration + myViewModel.RunCaptureWindow;
                        WriteToConsole("RunEngine_EnterRunNode: sleep for stim duration + latency, total " + (myViewModel.CurrentStimulus.PulseDuration + myViewModel.RunCaptureWindow).ToString() + " ms");
                    }
                    else
                    {
                        // Clona lo stimolo per l'ultima volta con PK2PK Max dal capture window
                        StartleStimuli tempStimulus;
                        // Queued the same way as the other randomized stimuli, with no packet and
                        // no timing.
                        tempStimulus = new StartleStimuli(myViewModel.CurrentStimulus);
                        for (int intI = 0; intI < intQuantity; intI++)
                        {
                            myViewModel.ListRandomizedStimuli.Add(tempStimulus);
                        }
                    }
                    break;
                case "NoStimulus":

                    // Reads only IsRandomized, Quantity and Duration. No component flag is set, so
                    // the packet carries whatever InitStimulusParameters left.
                    InitStimulusParameters();

                    intAmplitude = 0; intSoundFrequency = 0; intQuantity = 0;
                    blnRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));

                    myViewModel.CurrentStimulus.StimulusType = 4;

                    if (blnRandomized)
                    {
                        intQuantity = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                    }

                    int intDuration = 0;

                    intDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));

                    myViewModel.CurrentStimulus.PrePulseDuration = (UInt16)intDuration;  // Usare la struct anche per la lista della faseC

                    if (blnRandomized == false)
                    {

                        WriteToConsole("RunEngine_EnterRunNode: Exec No Stimulus");
                        myViewModel.CurrentStimulus.StartleStart_ms = sW.ElapsedMilliseconds;

                        intNumActualPulses++;
                        myViewModel.CurrentStimulus.Progressive = intNumActualPulses;

                        PrepareAndSendPacketToMicro(true);
                        Dispatcher.Invoke(new Action(() =>
                        {
                            myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                            {
                                Message = GetNestingBars() + "No Stimulus, total duration " + myViewModel.CurrentStimulus.PulseDuration.ToString() + "ms",
                                ForeColor = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#95cafc"))
                            });
                        }));

                        // The sleep and the counters use the Duration stored in PrePulseDuration,
                        // with the same extra 100 ms slept but not counted.
                        Thread.Sleep(myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow + 100);
                        myViewModel.LngRemainingMinimumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow;
                        myViewModel.LngRemainingMaximumTime -= myViewModel.RunPreRecording + myViewModel.CurrentStimulus.PrePulseDuration + myViewModel.RunCaptureWindow;
                        WriteToConsole("RunEngine_EnterRunNode: sleep for stim duration + latency, total " + (myViewModel.CurrentStimulus.PulseDuration + myViewModel.RunCaptureWindow).ToString() + " ms");
                    }
                    else
                    {
                        // Clona lo stimolo per l'ultima volta con PK2PK Max dal capture window
                        StartleStimuli tempStimulus;
                        // Queued like the other randomized stimuli, keeping StimulusType 4 and the
                        // duration in PrePulseDuration.
                        tempStimulus = new StartleStimuli(myViewModel.CurrentStimulus);
                        for (int intI = 0; intI < intQuantity; intI++)
                        {
                            myViewModel.ListRandomizedStimuli.Add(tempStimulus);
                        }

                    }
                    break;
                default:
                    // Any type name not matched above logs a red "Unexpected step." line and
                    // changes no output or timing.
                    WriteToConsole("RunEngine_EnterRunNode: !!!!!!!!! To be defined: " + t.Name);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        myViewModel.ListRunLogMessages.Add(new ProgramInfoViewModel.RunLogMessage
                        {
                            Message = GetNestingBars() + "Unexpected step.",
                            ForeColor = Brushes.Red
                        });
                    }));
                    break;
            }

            // Highlighting runs after the node's work, so for waits and immediate stimuli the
            // editor is highlighted only once the sleep has finished.
            if (IsHighlightStep)
            {
                // Only locations that are ScratchNet.Statement instances are highlighted; the is
                // test is also false for null.
                if (arg.Location != null && arg.Location is ScratchNet.Statement)
                {
                    Control editor = null;

                    // editor is assigned inside the synchronous Invoke, so the check below sees
                    // the value found on the UI thread. Errors in finding or highlighting the
                    // editor are only written to the console.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            editor = RunScriptEditor.FindEditorFor(arg.Location);
                            if (editor != null)
                                RunScriptEditor.Highlight(editor, null);
                        }
                        catch (Exception ex)
                        {
                            WriteToConsole("RunEngine_EnterRunNode Exception: " + ex.Message);
                            WriteToConsole("RunEngine_EnterRunNode Exception: " + ex.StackTrace);
                        }

                    }));

                    if (editor != null)
                    {
                        // The highlight stays on for the 1 ms sleep and is then cleared with a
                        // second synchronous call.
                        Thread.Sleep(1);
                        Dispatcher.Invoke(new Action(() =>
                        {
                            RunScriptEditor.ClearHighlight();
                        }));
                    }
                }
            }
        }
    }
}
