/*
 * Checks a block-based protocol script while the script engine walks it, one node at a time,
 * building up a verification report instead of running hardware. Each entered node is matched by
 * its runtime type name. Its properties are read by reflection and checked against fixed ranges.
 * Problems go into Analyzer.Errors, and valid timing values are added to the running
 * TotalMinimumTime and TotalMaximumTime estimates. Environment on/off flags, the recording
 * settings and the NodeStack of open Repeat/Randomize blocks are shared across calls, so each
 * check depends on the nodes entered before it; an optional step then briefly highlights the
 * matching block in the editor.
 */
using ClosedXML.Excel;
using FTD2XXExamples.D2XXDataTypes;
using Fluent;
using FTD2XX_NET;
using HelixToolkit.Wpf;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Wpf;
using ScratchNet;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Printing;
using System.Reflection;
using System.Security.Policy;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ToastNotifications;
using ToastNotifications.Messages;
using WPFFolderBrowser;

namespace StartlePPI
{
    public partial class MainWindow : MetroWindow, Fluent.IRibbonWindow
    {
        /// <summary>
        /// Engine callback run on entry to every node during verification. It reports problems only
        /// by adding strings to Analyzer.Errors and updating Analyzer counters. Unknown node types
        /// are only logged, and checks with several rules stop at the first failing rule through
        /// break, so one node usually adds at most one error per rule group.
        /// </summary>
        private void RunEngine_EnterVerifyNode(object obj, ExecutionEnterEventArgs arg)
        {
            // An exception in the following will stop the script execution

            if (IsStackMonitored)
            {
                // Procedure to avoid loss of stack overflow exceptions for malformed scripts
                stackTrace.Push(arg.Location);

                // Every entered location is pushed onto stackTrace, so its count grows by one per
                // node while monitoring is on. Once the count exceeds MAX_PULSE_DURATION, the user
                // is warned and the engine is stopped; the node still falls through to the checks
                // below.
                if (stackTrace.Count > MAX_PULSE_DURATION)
                {
                    MessageBox.Show("Stack exceed the maximum allowed size!", "stack Overflow", MessageBoxButton.OK, MessageBoxImage.Hand);

                    // The stop request is issued from inside the callback, so the rest of this
                    // node's verification still runs before the engine halts.
                    engine.Stop();
                }
            }

            // The null-conditional only guards the ToString call; arg.Location itself is
            // dereferenced without a check in the reflection step that follows.
            WriteToConsole("[RunEngine_EnterVerifyNode] ENTER NODE ------------> arg.Location: " + (arg.Location)?.ToString());

            #region --- get info
            // The runtime type is reused below, so the switch dispatches on the concrete block
            // class name rather than on any property value.
            Type type = arg.Location.GetType();
            PropertyInfo[] propertyInfos = type.GetProperties();
            foreach (PropertyInfo propertyInfo in propertyInfos)
            {
                // Every public property except Descriptor is dumped to the console with its value
                // and type, giving a trace of what each block held when verified.
                if (propertyInfo.Name != "Descriptor")
                { WriteToConsole("[RunEngine_EnterVerifyNode] " + propertyInfo.Name + " : " + propertyInfo.GetValue(arg.Location) + " -> " + propertyInfo.PropertyType.ToString()); }
            }
            #endregion
            #region --- Var definition
            // Scratch values shared by every case. Each case resets the ones it relies on, because
            // the same names hold durations, amplitudes or quantities depending on the block.
            int var0 = 0;
            int var1 = 0;
            int var2 = 0;
            string strTemp = "";
            bool BoolTemp = false;
            bool IsRandomized = false;
            bool PPIStimuliCount = false;
            bool NoStimuliCount = false;
            #endregion
            #region --- verify statements
            // The case labels must match the block class names exactly. A renamed block class
            // lands in default and is silently accepted apart from a console line.
            switch (type.Name)
            {
                #region ---------- A
                // The Aux flag is a simple toggle, so two starts or two stops in a row each add an
                // error. Unlike the fan and lights, Aux is not rejected inside a loop.
                case "AuxStart":
                    if (!Analyzer.EnvAuxActive)
                    { Analyzer.EnvAuxActive = true; }
                    else
                    { Analyzer.Errors.Add("Aux Started but was already ON"); }
                    break;
                case "AuxStop":
                    if (Analyzer.EnvAuxActive)
                    { Analyzer.EnvAuxActive = false; }
                    else
                    { Analyzer.Errors.Add("Aux Stopped but was already OFF"); }
                    break;
                #endregion
                #region ---------- C
                case "CommentStatement":
                    //Comments will just be ignored in the verification
                    break;
                #endregion
                #region ---------- F
                // Environment starts and stops are only allowed at top level. Any open Repeat or
                // Randomize on NodeStack adds an error, and break skips the on/off bookkeeping for
                // that block.
                case "FanStart":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("Fan Start cannot be placed in a loop. Please remove it."); break; }
                    if (!Analyzer.EnvFanActive)
                    { Analyzer.EnvFanActive = true; }
                    else
                    { Analyzer.Errors.Add("Fan Started but was already ON"); }
                    break;
                case "FanStop":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("Fan Stop cannot be placed in a loop. Please remove it."); break; }
                    if (Analyzer.EnvFanActive)
                    { Analyzer.EnvFanActive = false; }
                    else
                    { Analyzer.Errors.Add("Fan Stopped but was already OFF"); }
                    break;
                // Only a function named main is accepted, and only once, so MainExists marks that
                // the START block was found. A missing or null Name property throws here, which
                // stops the verification run.
                case "FunctionDeclaration":
                    if (arg.Location.GetType().GetProperty("Name").GetValue(arg.Location).ToString() == "main")
                    {
                        if (Analyzer.MainExists)
                        { Analyzer.Errors.Add("START block found more than once"); }
                        else
                        { Analyzer.MainExists = true; }
                    }
                    else
                    { Analyzer.Errors.Add("Unexpected " + type.Name + " function found"); }
                    break;
                #endregion
                #region ---------- I
                // The intensity is checked only when the light is currently off. Out of 0..100 it
                // breaks before EnvIRActive is set, so a later IRLightStop will also report the
                // light as already OFF.
                case "IRLightStart":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("IR Light Start cannot be placed in a loop. Please remove it."); break; }
                    if (!Analyzer.EnvIRActive)
                    {
                        var1 = 0;
                        // Convert.ToInt32 throws on a non-numeric string value, and the exception
                        // ends script execution as the note at the top of the method says.
                        var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));

                        if (var1 < 0 || var1 > 100)
                        { Analyzer.Errors.Add("Environment IR Intensity out of range: " + var1.ToString()); break; }

                        Analyzer.EnvIRActive = true;
                    }
                    else
                    { Analyzer.Errors.Add("IR Light started but was already ON"); }
                    break;
                case "IRLightStop":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("IR Light Stop cannot be placed in a loop. Please remove it."); break; }
                    if (Analyzer.EnvIRActive)
                    { Analyzer.EnvIRActive = false; }
                    else
                    { Analyzer.Errors.Add("IR Stopped but was already OFF"); }
                    break;
                #endregion
                #region ---------- L
                // A literal is only expected as the repetition count of the innermost Repeat, so
                // the top of NodeStack decides whether it is valid.
                case "Literal":
                    var0 = 0;
                    // Verify if we are at a repetitions value
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        if (Analyzer.NodeStack.Peek() == "Repeat")
                        {
                            // The raw text is compared by its string form. An empty raw value
                            // leaves var0 at 0, which the range check below then rejects as
                            // "Invalid repetitions: 0".
                            if ((arg.Location).GetType().GetProperty("Raw").GetValue(arg.Location).ToString() != "")
                            {
                                var0 = Convert.ToInt32((arg.Location).GetType().GetProperty("Raw").GetValue(arg.Location));
                                // The three temporary arrays are indexed by nesting depth (Count -
                                // 1), so a Repeat at depth 2 writes slot 1. Each slot records the
                                // count together with the time totals as they stood when the loop
                                // began, so later code can scale the loop body's added time by the
                                // count.
                                intTemporaryRepetitions[Analyzer.NodeStack.Count - 1] = var0;
                                lngTemporaryMinValue[Analyzer.NodeStack.Count - 1] = Analyzer.TotalMinimumTime;
                                lngTemporaryMaxValue[Analyzer.NodeStack.Count - 1] = Analyzer.TotalMaximumTime;
                            }
                            // Valid counts run from 2 to MAX_LOOP_REPETITIONS inclusive. A count
                            // of 1 is rejected even though it parses.
                            if (var0 < 2 || var0 > MAX_LOOP_REPETITIONS)
                            { Analyzer.Errors.Add("Invalid repetitions: " + var0.ToString()); }
                        }
                        else
                        { Analyzer.Errors.Add("Unexpected " + Analyzer.NodeStack.Peek() + " element found"); }
                    }
                    else
                    { Analyzer.Errors.Add("Unexpected value element found"); }
                    // Exactly one value is pushed per literal in every branch, 0 when it was
                    // rejected. This keeps RepetitionsStack aligned one-to-one with the values
                    // later removed from it.
                    Analyzer.RepetitionsStack.Push(var0); //Even if there is an issue we need to push the var0 value for later pops
                    break;
                #endregion
                #region ---------- N
                // The three stimulus blocks (NoStimulus, PrePulseAlone, PulseAlone) share one
                // placement rule. A randomized block must sit directly inside a Randomize, and a
                // non-randomized one must not. Quantity is read only when the placement is valid.
                case "NoStimulus":
                    var0 = 0;
                    var1 = 0;
                    IsRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                    if (IsRandomized)
                    {
                        //Check that there is a randomizer
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() != "Randomize")
                            { Analyzer.Errors.Add("Randomized No Stimulus not in a randomize block!"); }
                            else
                            {
                                // Accepted quantities (1..100) are summed into
                                // TotalRandEventsQuantity across all randomized stimulus blocks. A
                                // rejected quantity still stays in var1 and is used as the
                                // multiplier further down.
                                var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                                if (var1 < 1 || var1 > 100)
                                { Analyzer.Errors.Add("No Stimulus Randomize quantity out of range: " + var1.ToString()); }
                                else
                                { Analyzer.TotalRandEventsQuantity += var1; }
                            }
                        }
                        else { Analyzer.Errors.Add("Randomized No Stimulus not in a randomize block!"); }
                    }
                    else
                    { if (Analyzer.NodeStack.Count > 0 && Analyzer.NodeStack.Peek() == "Randomize") { Analyzer.Errors.Add("Not randomized No Stimulus found in a randomize block!"); } }

                    //Validate duration:
                    var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
                    // Durations outside 4..MAX_PULSE_DURATION add an error and break, so nothing
                    // is added to the time totals for this block.
                    if (var0 < 4 || var0 > MAX_PULSE_DURATION)
                    { Analyzer.Errors.Add("Invalid No Stimulus duration: " + var0.ToString()); break; }

                    // Each stimulus is charged its own duration plus the capture and pre-recording
                    // windows from the last RecordingStart. For example, 50 with a 300 capture
                    // window and a 100 pre-recording window gives 450.
                    var0 += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;

                    // When randomized, the cost is multiplied by the quantity. With the 450 above
                    // and a quantity of 3, both totals grow by 1350, since a fixed stimulus has no
                    // spread between minimum and maximum.
                    if (IsRandomized)
                    {
                        Analyzer.TotalMinimumTime += var0 * var1;
                        Analyzer.TotalMaximumTime += var0 * var1;
                    }
                    else
                    {
                        Analyzer.TotalMinimumTime += var0;
                        Analyzer.TotalMaximumTime += var0;
                    }
                    break;
                #endregion
                #region ---------- P
                // EndExists only records that a top-level end block was seen. Placing it inside a
                // loop reports an error and does not set the flag.
                case "ProtocolEnd":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("Protocol End command cannot be placed in a loop. Please remove it."); break; }
                    Analyzer.EndExists = true;
                    break;
                #endregion
                #region ---------- R
                // Recording may only be started at top level, and only when it is not already on.
                case "RecordingStart":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("Recording Start cannot be placed in a loop."); break; }
                    if (!Analyzer.RecordingActive)
                    {
                        // All four settings are read before any is checked, so one bad value is
                        // reported even if others are also bad.
                        int captureWindow = Convert.ToInt32(arg.Location.GetType().GetProperty("CaptureWindow").GetValue(arg.Location));
                        int peak2Peak = Convert.ToInt32(arg.Location.GetType().GetProperty("Peak2Peak").GetValue(arg.Location));
                        int preRecording = Convert.ToInt32(arg.Location.GetType().GetProperty("PreRecording").GetValue(arg.Location));
                        int detectionTimeout = Convert.ToInt32(arg.Location.GetType().GetProperty("DetectionTimeout").GetValue(arg.Location));

                        // The values are stored before the range checks. A rejected setting still
                        // changes the windows that later stimulus blocks add to their durations,
                        // even though RecordingActive stays false.
                        Analyzer.RecCaptureWindow = captureWindow;
                        Analyzer.RecPeak2PeakWindow = peak2Peak;
                        Analyzer.RecPreRecordingWindow = preRecording;
                        Analyzer.RecDetectionTimeout = detectionTimeout;

                        // The checks run in order (capture window 200..500, peak-to-peak
                        // MIN_PEAK_TO_PEAK..200, pre-recording 0..500, timeout
                        // 100..MAX_DETECTION_TIMEOUT), and only the first failure is reported
                        // because each one breaks.
                        if (captureWindow < 200 || captureWindow > 500)
                        { Analyzer.Errors.Add("Recording Capture window time out of range: " + captureWindow.ToString()); break; }
                        if (peak2Peak < MIN_PEAK_TO_PEAK || peak2Peak > 200)
                        { Analyzer.Errors.Add("Recording peak to peak time out of range: " + peak2Peak.ToString()); break; }
                        if (preRecording < 0 || preRecording > 500)
                        { Analyzer.Errors.Add("Recording pre-recording time out of range: " + preRecording.ToString()); break; }
                        if (detectionTimeout < 100 || detectionTimeout > MAX_DETECTION_TIMEOUT)
                        { Analyzer.Errors.Add("Detection timeout out of range: " + detectionTimeout.ToString()); break; }

                        // RecordingHasBeenUsed stays true after a stop, so it records that
                        // recording was ever started during the script, while RecordingActive
                        // tracks the current state.
                        Analyzer.RecordingActive = true;
                        Analyzer.RecordingHasBeenUsed = true;
                    }
                    else
                    { Analyzer.Errors.Add("Recording started but was already ON"); }
                    break;
                case "RecordingStop":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("Recording Stop cannot be placed in a loop."); break; }

                    // Stop mirrors start: only valid at top level, and a stop while already off is
                    // reported.
                    if (Analyzer.RecordingActive)
                    { Analyzer.RecordingActive = false; }
                    else
                    { Analyzer.Errors.Add("Recording stopped but was already OFF"); }
                    break;
                #endregion
                #region ---------- S
                case "StepNameStatement":
                    // An empty step name is reported. A null value would throw on ToString and
                    // stop the run.
                    if (arg.Location.GetType().GetProperty("StepName").GetValue(arg.Location).ToString() == "")
                    { Analyzer.Errors.Add("Step Name has no content"); }
                    break;
                case "StopAll":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("Stop All element cannot be placed in a loop. Please remove it."); break; }
                    // StopAll clears the five environment flags unconditionally, so a later start
                    // of any of them is accepted without an "already ON" error. RecordingActive is
                    // left unchanged.
                    Analyzer.EnvWNActive = false;
                    Analyzer.EnvFanActive = false;
                    Analyzer.EnvAuxActive = false;
                    Analyzer.EnvVisActive = false;
                    Analyzer.EnvIRActive = false;
                    break;
                #endregion
                #region ---------- V
                // Same on/off pattern and 0..100 intensity range as the IR light. An out-of-range
                // intensity leaves the light recorded as off.
                case "VisibleLightStart":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("Visible Light Start cannot be placed in a loop. Please remove it."); break; }
                    if (!Analyzer.EnvVisActive)
                    {
                        var1 = 0;
                        var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));

                        if (var1 < 0 || var1 > 100)
                        { Analyzer.Errors.Add("Environment Visible Light Intensity out of range: " + var1.ToString()); break; }

                        Analyzer.EnvVisActive = true;
                    }
                    else
                    { Analyzer.Errors.Add("Visible Light started but was already ON"); }
                    break;
                case "VisibleLightStop":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("Visible Light Stop cannot be placed in a loop. Please remove it."); break; }
                    if (Analyzer.EnvVisActive)
                    { Analyzer.EnvVisActive = false; }
                    else
                    { Analyzer.Errors.Add("Visible light stopped but was already OFF"); }
                    break;
                #endregion
                #region ---------- W
                case "WaitExact":
                    BoolTemp = false;
                    // A delay placed directly in a Randomize block is rejected, and BoolTemp
                    // carries that out of the nested if so the case can break before reading the
                    // delay.
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        if (Analyzer.NodeStack.Peek() == "Randomize")
                        { Analyzer.Errors.Add("Delays cannot be placed in a Randomize block."); BoolTemp = true; }
                    }
                    if (BoolTemp) { break; }

                    var0 = 0;
                    //Validate delay:
                    if (arg.Location.GetType().GetProperty("Delay").GetValue(arg.Location).ToString() != "")
                    {
                        // An empty Delay string leaves var0 at 0, which the next check reports as
                        // an invalid duration.
                        var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay").GetValue(arg.Location));
                    }
                    // Exact waits from 20 to 60000 inclusive add the same amount to both totals.
                    // Invalid ones add nothing.
                    if (var0 < 20 || var0 > 60000)
                    { Analyzer.Errors.Add("Invalid Wait Exact duration: " + var0.ToString()); break; }
                    Analyzer.TotalMaximumTime += var0;
                    Analyzer.TotalMinimumTime += var0;
                        break;
                // Random-range waits add their minimum to TotalMinimumTime and their maximum to
                // TotalMaximumTime. For example, 100..500 widens the spread between the two totals
                // by 400.
                case "WaitRandomRange":
                    BoolTemp = false;
                    //Check that there is not a randomizer
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        if (Analyzer.NodeStack.Peek() == "Randomize")
                        { Analyzer.Errors.Add("Delays cannot be placed in a Randomize block."); BoolTemp = true; }
                    }
                    if (BoolTemp) { break; }
                    //Validate range:
                    var0 = 0;
                    var1 = 0;
                    var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMin").GetValue(arg.Location));
                    var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMax").GetValue(arg.Location));
                    if (var0 < 20 || var0 > 60000)
                    { Analyzer.Errors.Add("Invalid Wait Random Minimum duration: " + var0.ToString()); break; }
                    if (var1 < 20 || var1 > 60000)
                    { Analyzer.Errors.Add("Invalid Wait Random Maximum duration: " + var1.ToString()); break; }
                    // Here the maximum must be strictly greater than the minimum, so 200..200 is
                    // an error, while the Randomize block and the PPI interval below accept equal
                    // bounds.
                    if (var1 <= var0)
                    { Analyzer.Errors.Add("Invalid Wait Random duration, maximum lower than (or equal to) minimum"); break; }
                    Analyzer.TotalMinimumTime += var0;
                    Analyzer.TotalMaximumTime += var1;
                    break;
                case "WaitRandomFromValues":
                    BoolTemp = false;
                    //Check that there is not a randomizer
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        if (Analyzer.NodeStack.Peek() == "Randomize")
                        { Analyzer.Errors.Add("Delays cannot be placed in a Randomize block."); BoolTemp = true; }
                    }
                    if (BoolTemp) { break; }
                    // The block always has exactly five delay properties, Delay1 to Delay5, and
                    // the loop builds their names at runtime to fill slots 0..4.
                    int[] inDelays = new int[5];
                    for (var0 = 1; var0 < 6; var0++)
                    {
                        inDelays[var0 - 1] = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay" + var0.ToString()).GetValue(arg.Location));
                    }
                    // Each out-of-range value adds its own error, so one block can report up to
                    // five. There is no break, so the totals below are still updated.
                    for (var0 = 0; var0 < 5; var0++)
                    {
                        if (inDelays[var0] < 20 || inDelays[var0] > 60000)
                        { Analyzer.Errors.Add("Random delay from values contains out of range values: " + inDelays[var0].ToString()); }
                    }

                    // Only the extremes matter for the estimate. Delays 100, 200, 50, 300 and 150
                    // add 50 to the minimum total and 300 to the maximum total.
                    Analyzer.TotalMinimumTime += inDelays.Min();
                    Analyzer.TotalMaximumTime += inDelays.Max();
                    break;
                case "WhiteNoiseStart":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("White Noise Start cannot be placed in a loop. Please remove it."); break; }
                    if (!Analyzer.EnvWNActive)
                    {
                        var1 = 0;
                        var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("Amplitude").GetValue(arg.Location));

                        // Background white noise amplitude must be within 62..120. A failing value
                        // breaks before EnvWNAmplitude is stored, so the previous amplitude
                        // remains.
                        if (var1 < 62 || var1 > 120)
                        { Analyzer.Errors.Add("Environment White Noise Amplitude out of range: " + var1.ToString()); break; }

                        // The stored amplitude is the floor that every prepulse or pulse white
                        // noise must exceed while background noise is on.
                        Analyzer.EnvWNAmplitude = var1;
                        Analyzer.EnvWNActive = true;
                    }
                    else
                    { Analyzer.Errors.Add("White Noise started but was already ON"); }
                    break;
                case "WhiteNoiseStop":
                    if (Analyzer.NodeStack.Count > 0)
                    { Analyzer.Errors.Add("White Noise Stop cannot be placed in a loop. Please remove it."); break; }
                    if (Analyzer.EnvWNActive)
                    { Analyzer.EnvWNActive = false; }
                    else
                    { Analyzer.Errors.Add("White Noise stopped but was already OFF"); }
                    break;
                #endregion
                #region ---------- General elements
                case "BlockStatement":
                    break;
                // A prepulse-pulse block is checked in four parts: placement and quantity,
                // prepulse duration and stimuli, the interval between them, and pulse duration and
                // stimuli. Each part adds its own time when it passes.
                case "PrepulsePulse":
                    var0 = 0;
                    var1 = 0;
                    var2 = 0;

                    IsRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                    // PPIStimuliCount works as a flag for at least one enabled stimulus. It is
                    // reset again before the pulse part so each half is checked on its own.
                    PPIStimuliCount = false; //To see if the component had at least 1 stimuli, initialize as false

                    //Validate intensity:
                    if (IsRandomized)   //If randomized check that there is a randomizer
                    {
                        // The same placement rule as the other stimulus blocks applies. The
                        // quantity lands in var2 because var0 and var1 are reused for durations
                        // and intervals below.
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() != "Randomize")
                            { Analyzer.Errors.Add("Randomized Prepulse-Pulse not in a randomize block!"); }
                            else
                            {
                                //Check quantity
                                var2 = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                                if (var2 < 1 || var2 > 100)
                                { Analyzer.Errors.Add("Prepulse-Pulse Randomize quantity out of range: " + var2.ToString()); }
                                else
                                { Analyzer.TotalRandEventsQuantity += var2; }
                            }
                        }
                        else { Analyzer.Errors.Add("Randomized Prepulse-Pulse not in a randomize block!"); }
                    }
                    else   //Not randomized, check that it is not in a randomize block
                    { if (Analyzer.NodeStack.Count > 0 && Analyzer.NodeStack.Peek() == "Randomize") { Analyzer.Errors.Add("Not randomized Prepulse-Pulse found in a randomize block!"); } }

                    //Validate prepulse duration:
                    var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("PPDuration").GetValue(arg.Location));
                    // An invalid prepulse duration is reported without break, so the stimulus,
                    // interval and pulse checks still run and can add further errors and time.
                    if (var0 < 4 || var0 > MAX_PULSE_DURATION)
                    { Analyzer.Errors.Add("Invalid PPI PrePulse duration: " + var0.ToString());  }
                    else
                    {
                        //Add pre-recording and capture window times, same for calculation of intervals and pulse duration
                        var0 += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;

                        //Add times to totals
                        if (IsRandomized)
                        {
                            Analyzer.TotalMinimumTime += var0 * var2;
                            Analyzer.TotalMaximumTime += var0 * var2;
                        }
                        else
                        {
                            Analyzer.TotalMinimumTime += var0;
                            Analyzer.TotalMaximumTime += var0;
                        }
                    }

                    //Validate prepulse stimuli and settings
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPAirPuff").GetValue(arg.Location)))
                    {
                        // Any one of the five prepulse outputs being enabled satisfies the
                        // at-least-one-stimulus rule. Only white noise and sound carry extra
                        // settings to validate.
                        PPIStimuliCount = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPOut1").GetValue(arg.Location)))
                    {
                        PPIStimuliCount = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPLight").GetValue(arg.Location)))
                    {
                        PPIStimuliCount = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPWhiteNoise").GetValue(arg.Location)))
                    {
                        PPIStimuliCount = true;
                        //Validate white noise
                        var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("PPWNAmplitude").GetValue(arg.Location));
                        // An amplitude of 0 means the prepulse reuses the background noise. So 0
                        // is valid only while background white noise is on, and any non-zero value
                        // must lie in 62..120.
                        if (var1 != 0)
                        {
                            //Only an error if it was not 0
                            //When amplitude is 0, this prepulse's white noise should take the background white noise, if active
                            if (var1 < 62 || var1 > 120)
                            { Analyzer.Errors.Add("PPI Prepulse White Noise amplitude out of range: " + var1.ToString()); }
                        }
                        else
                        {
                            //It  is 0, if env wn is off, show error
                            if (!Analyzer.EnvWNActive)
                            { Analyzer.Errors.Add("PPI Prepulse GPIAS with no backbround White Noise"); }
                        }

                        // A non-zero prepulse noise must be louder than the background. With
                        // background at 70, 68 and 70 are errors while 75 passes.
                        if (Analyzer.EnvWNActive && var1 <= Analyzer.EnvWNAmplitude && var1 != 0)
                        { Analyzer.Errors.Add("PPI Prepulse White Noise lower than (or equal to) Environment White Noise"); }
                    }

                    // Sound needs both an amplitude in 62..120 and a frequency in
                    // 100..MAX_SND_FREQ, and each range failure adds its own error.
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPSound").GetValue(arg.Location)))
                    {
                        PPIStimuliCount = true;

                        //Validate sound amplitude
                        var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundAmplitude").GetValue(arg.Location));
                        if (var1 < 62 || var1 > 120)
                        { Analyzer.Errors.Add("PPI Prepulse Sound amplitude out of range: " + var1.ToString()); }
                        //Validate sound frequency
                        var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundFrequency").GetValue(arg.Location));
                        if (var1 < 100 || var1 > MAX_SND_FREQ)
                        { Analyzer.Errors.Add("PPI Prepulse sound frequency out of range: " + var1.ToString()); }
                    }

                    // A prepulse with all five outputs disabled is reported, but its duration has
                    // already been added to the totals.
                    if (PPIStimuliCount == false) //no stimuli was selected
                    { Analyzer.Errors.Add("PPI Prepulse has no any stimulus enabled"); }

                    //Validate PPI interval
                    var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMin").GetValue(arg.Location));
                    // The interval bounds are checked in order and only the first problem is kept
                    // in strTemp. Equal min and max are allowed, giving a fixed interval.
                    var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMax").GetValue(arg.Location));

                    // BoolTemp and strTemp are reset here because earlier cases may have left
                    // values in them during the same call.
                    BoolTemp = false;
                    strTemp = "";
                    //Verify min limit
                    if (var0 < 6 || var0 > MAX_IPI)
                    {
                        BoolTemp = true;
                        strTemp = "PPI min interval out of range: " + var0.ToString();
                    }
                    //Verify max limit
                    else if (var1 < 6 || var1 > MAX_IPI)
                    {
                        BoolTemp = true;
                        strTemp = "PPI max interval out of range: " + var1.ToString();
                    }
                    //Verify that maxvalue is greater than minvalue
                    else if (var1 < var0)
                    {
                        BoolTemp = true;
                        strTemp = "PPI max interval lower than min interval: " + var1.ToString() + " - " + var0.ToString();
                    }

                    // A valid interval adds its min and max to the totals, multiplied by the
                    // quantity when randomized. Interval 30..100 with quantity 2 adds 60 to the
                    // minimum and 200 to the maximum.
                    if (BoolTemp)
                    { Analyzer.Errors.Add(strTemp); }
                    else if (IsRandomized)
                    {
                        Analyzer.TotalMinimumTime += var0 * var2;
                        Analyzer.TotalMaximumTime += var1 * var2;
                    }
                    else
                    {
                        Analyzer.TotalMinimumTime += var0;
                        Analyzer.TotalMaximumTime += var1;
                    }

                    //Validate Pulse
                    PPIStimuliCount = false; //To see if the component had at least 1 stimuli, initialize as false

                    //Validate pulse duration:
                    var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
                    // The pulse duration is added as is, without the recording windows that the
                    // prepulse duration received. For example, prepulse 20 with windows 300 and
                    // 100, interval 30..100 and pulse 40 add 490 to the minimum and 560 to the
                    // maximum when not randomized.
                    if (var0 < 4 || var0 > MAX_PULSE_DURATION)
                    { Analyzer.Errors.Add("PPI Pulse duration out of range: " + var0.ToString()); }
                    else
                    {
                        // As with the prepulse, a randomized block charges the pulse once per
                        // repetition of its quantity.
                        if (IsRandomized)
                        {
                            Analyzer.TotalMinimumTime += var0 * var2;
                            Analyzer.TotalMaximumTime += var0 * var2;
                        }
                        else
                        {
                            Analyzer.TotalMinimumTime += var0;
                            Analyzer.TotalMaximumTime += var0;
                        }
                    }

                    //Validate pulse stimuli and settings
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location)))
                    {
                        PPIStimuliCount = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location)))
                    {
                        PPIStimuliCount = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location)))
                    {
                        PPIStimuliCount = true;
                    }

                    // Pulse white noise follows the prepulse rule: 0 means background noise and
                    // needs EnvWNActive, and a non-zero value must be in range and above the
                    // background amplitude.
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                    {
                        PPIStimuliCount = true;
                        //Validate white noise
                        var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        if (var1 != 0)
                        {
                            //Only an error if it was not 0
                            //When amplitude is 0, this Pulse's white noise should take the background white noise, if active
                            if (var1 < 62 || var1 > 120)
                            { Analyzer.Errors.Add("PPI Pulse White Noise amplitude out of range:" + var1.ToString()); }
                        }
                        else
                        {
                            //It  is 0, if env wn is off, show error
                            if (!Analyzer.EnvWNActive)
                            { Analyzer.Errors.Add("PrePulse-Pulse GPIAS with no background White Noise"); }
                        }

                        if (Analyzer.EnvWNActive && var1 <= Analyzer.EnvWNAmplitude && var1 != 0)
                        { Analyzer.Errors.Add("PPI Pulse White Noise lower than (or equal to) Environment White Noise"); }
                    }

                    // These pulse sound messages carry no value, unlike the matching prepulse
                    // ones, so the offending number appears only in the logged properties.
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                    {
                        PPIStimuliCount = true;

                        //Validate sound amplitude
                        var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                        if (var1 < 62 || var1 > 120)
                        { Analyzer.Errors.Add("PPI Pulse sound amplitude out of range"); }
                        //Validate sound frequency
                        var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                        if (var1 < 100 || var1 > MAX_SND_FREQ)
                        { Analyzer.Errors.Add("PPI Pulse sound frequency out of range"); }
                    }

                    // This check covers only the pulse outputs, since the flag was reset after the
                    // prepulse part.
                    if (PPIStimuliCount == false) //no stimuli was selected
                    { Analyzer.Errors.Add("PPI Pulse has no any stimulus enabled"); }
                    break;
                // A prepulse on its own uses the shared placement rule and charges its duration
                // plus recording windows, like NoStimulus, but keeps checking stimuli after a bad
                // duration.
                case "PrePulseAlone":
                    var0 = 0;
                    var1 = 0;
                    NoStimuliCount = false;
                    //Validate depending on the randomized status of the prepulse
                    IsRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                    if (IsRandomized)
                    {
                        //Check that there is a randomizer
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() != "Randomize")
                            { Analyzer.Errors.Add("Randomized PrePulse Alone not in a randomize block!"); }
                            else
                            {
                                //Check quantity
                                var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                                if (var1 < 1 || var1 > 100)
                                { Analyzer.Errors.Add("PrePulse Alone Randomize quantity out of range: " + var1.ToString()); }
                                else
                                { Analyzer.TotalRandEventsQuantity += var1; }
                            }
                        }
                        else { Analyzer.Errors.Add("Randomized PrePulse Alone not in a randomize block!"); }
                    }
                    else
                    { if (Analyzer.NodeStack.Count > 0 && Analyzer.NodeStack.Peek() == "Randomize") { Analyzer.Errors.Add("Not randomized PrePulse Alone found in a randomize block!"); } }

                    //Validate duration:
                    var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
                    // A rejected duration adds an error but no time, and validation continues to
                    // the stimulus checks without break.
                    if (var0 < 4 || var0 > MAX_PULSE_DURATION)
                    { Analyzer.Errors.Add("Invalid PrePulse Alone duration: " + var0.ToString()); }
                    else
                    {
                        //Add pre-recording and capture window times, same for calculation of intervals and pulse duration
                        var0 += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;

                        //Add times to totals
                        if (IsRandomized)
                        {
                            Analyzer.TotalMinimumTime += var0 * var1;
                            Analyzer.TotalMaximumTime += var0 * var1;
                        }
                        else
                        {
                            Analyzer.TotalMinimumTime += var0;
                            Analyzer.TotalMaximumTime += var0;
                        }
                    }

                    // var0 is free to reuse from here because the duration has already been added
                    // to the totals.
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location)))
                    {
                        NoStimuliCount = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location)))
                    {
                        NoStimuliCount = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location)))
                    {
                        NoStimuliCount = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                    {
                        NoStimuliCount = true;
                        //Validate white noise
                        var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        // As for prepulses in a prepulse-pulse block, an amplitude of 0 means
                        // background noise and is accepted only while background white noise is
                        // on.
                        if (var0 != 0)
                        {
                            //Only an error if it was not 0
                            //When amplitude is 0, this prepulse's white noise should take the background white noise, if active
                            if (var0 < 62 || var0 > 120)
                            { Analyzer.Errors.Add("PrePulse Alone White Noise amplitude out of range:" + var0.ToString()); }
                        }
                        else
                        {
                            //It  is 0, if env wn is off, show error
                            if (!Analyzer.EnvWNActive)
                            { Analyzer.Errors.Add("PrePulse Alone GPIAS with no background White Noise"); }
                        }

                        // A non-zero amplitude must be strictly above the background amplitude
                        // whenever background noise is active.
                        if (Analyzer.EnvWNActive && var0 <= Analyzer.EnvWNAmplitude && var0 != 0)
                        { Analyzer.Errors.Add("PrePulse Alone White Noise lower than (or equal to) Environment White Noise"); }
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                    {
                        NoStimuliCount = true;

                        //Validate sound amplitude
                        var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                        if (var0 < 62 || var0 > 120)
                        { Analyzer.Errors.Add("PrePulse Alone sound amplitude out of range: " + var0.ToString()); }
                        //Validate sound frequency
                        var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                        if (var0 < 100 || var0 > MAX_SND_FREQ)
                        { Analyzer.Errors.Add("PrePulse Alone sound frequency out of range: " + var0.ToString()); }
                    }

                    if (NoStimuliCount == false) //no stimuli was selected
                    { Analyzer.Errors.Add("PrePulse Alone has no any stimulus enabled"); }
                    break;
                // A pulse on its own is checked like PrePulseAlone, except for the white noise
                // rule below.
                case "PulseAlone":
                    var0 = 0;
                    var1 = 0;
                    NoStimuliCount = false;
                    //Validate depending on the randomized status of the pulse
                    IsRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                    if (IsRandomized)
                    {
                        //Check that there is a randomizer
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() != "Randomize")
                            { Analyzer.Errors.Add("Randomized Pulse Alone not in a randomize block!"); }
                            else
                            {
                                //Check quantity
                                var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                                if (var1 < 1 || var1 > 100)
                                { Analyzer.Errors.Add("Pulse Alone Randomize quantity out of range: " + var1.ToString()); }
                                else
                                { Analyzer.TotalRandEventsQuantity += var1; }
                            }
                        }
                        else { Analyzer.Errors.Add("Randomized Pulse Alone not in a randomize block!"); }
                    }
                    else
                    { if (Analyzer.NodeStack.Count > 0 && Analyzer.NodeStack.Peek() == "Randomize") { Analyzer.Errors.Add("Not randomized Pulse Alone found in a randomize block!"); } }

                    //Validate Pulse duration:
                    var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
                    if (var0 < 4 || var0 > MAX_PULSE_DURATION)
                    { Analyzer.Errors.Add("Invalid Pulse Alone duration: " + var0.ToString()); }
                    else
                    {
                        //Add pre-recording and capture window times, same for calculation of intervals and pulse duration
                        var0 += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;

                        //Add times to totals
                        if (IsRandomized)
                        {
                            // A randomized pulse of 40 with windows 300 and 100 and quantity 5
                            // adds 2200 to both totals.
                            Analyzer.TotalMinimumTime += var0 * var1;   //Plus quantity
                            Analyzer.TotalMaximumTime += var0 * var1;
                        }
                        else
                        {
                            Analyzer.TotalMinimumTime += var0;
                            Analyzer.TotalMaximumTime += var0;
                        }
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location)))
                    {
                        NoStimuliCount = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location)))
                    {
                        NoStimuliCount = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location)))
                    {
                        NoStimuliCount = true;
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                    {
                        NoStimuliCount = true;
                        //Validate white noise
                        var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        // There is no 0-means-background exception for a standalone pulse. An
                        // amplitude of 0 is out of range, and with background noise on it also
                        // fails the louder-than-background test, adding two errors.
                        if (var0 < 62 || var0 > 120)
                        { Analyzer.Errors.Add("Pulse Alone White Noise amplitude out of range:" + var0.ToString()); }

                        if (Analyzer.EnvWNActive && var0 <= Analyzer.EnvWNAmplitude)
                        { Analyzer.Errors.Add("Pulse Alone White Noise lower than (or equal to) Environment White Noise"); }
                    }

                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                    {
                        NoStimuliCount = true;

                        //Validate sound amplitude
                        var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                        if (var0 < 62 || var0 > 120)
                        { Analyzer.Errors.Add("Pulse Alone sound amplitude out of range: " + var0.ToString()); }
                        //Validate sound frequency
                        var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                        if (var0 < 100 || var0 > MAX_SND_FREQ)
                        { Analyzer.Errors.Add("Pulse Alone sound frequency out of range: " + var0.ToString()); }
                    }

                    if (NoStimuliCount == false) //no stimuli was selected
                    { Analyzer.Errors.Add("Pulse Alone has no any stimulus enabled"); }
                    break;
                #endregion
                #region ---------- Randomize
                // The depth limit only adds an error, and the push still happens, so NodeStack
                // keeps one entry per open block even past five levels.
                case "Randomize":
                    //Check nesting levels
                    if (Analyzer.NodeStack.Count >= 5)
                    { Analyzer.Errors.Add("Nested repetitions are limited to 5 levels."); }
                    //Add to nodeStack
                    Analyzer.NodeStack.Push("Randomize");
                    //Add to repeatsStack -- for unvalidating nested randomize
                    Analyzer.RepetitionsStack.Push(0);

                    // The Randomize delay bounds are validated like a random-range wait but stored
                    // in RandomMinTime and RandomMaxTime instead of the totals. An invalid bound
                    // breaks and leaves the previous stored values unchanged.
                    var0 = 0;
                    var1 = 0;
                    //Save into minTime and maxTime of Analyzer
                    var0 = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMinimum").GetValue(arg.Location));
                    var1 = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMaximum").GetValue(arg.Location));
                    if (var0 < 20 || var0 > 60000)
                    { Analyzer.Errors.Add("Invalid Wait Random Minimum duration: " + var0.ToString()); break; }
                    if (var1 < 20 || var1 > 60000)
                    { Analyzer.Errors.Add("Invalid Wait Random Maximum duration: " + var1.ToString()); break; }
                    if (var1 < var0)
                    { Analyzer.Errors.Add("Invalid Wait Random duration, maximum lower than minimum"); break; }
                    // Equal bounds pass here, since only a maximum below the minimum is rejected.
                    Analyzer.RandomMinTime = var0;
                    Analyzer.RandomMaxTime = var1;
                    break;
                #endregion
                #region ---------- Repeat
                // Repeat only opens a loop level. Its count arrives as the Literal child entered
                // next, which reads the top of NodeStack, so the push must happen here before that
                // child is entered.
                case "Repeat":
                    //Check nesting levels
                    if (Analyzer.NodeStack.Count >= 5)
                    { Analyzer.Errors.Add("Nested loops (Repeat/Randomize) are limited to 5 levels."); }
                    //Verify is not inside a randomizer
                    if (Analyzer.NodeStack.Count > 0 && Analyzer.NodeStack.Peek() == "Randomize")
                    { Analyzer.Errors.Add("REPEAT Loops are not allowed in RANDOMIZE blocks"); }
                    //Add to nodeStack; 
                    Analyzer.NodeStack.Push("Repeat");
                    break;
                #endregion
                default:
                    WriteToConsole("[RunEngine_EnterVerifyNode] !!!!!!!!! To be defined: " + type.Name);
                    break;
            }
            #endregion


            // Highlighting is optional and applies only to statement nodes, so function
            // declarations and expressions such as literals are not highlighted.
            if (IsHighlightStep && (arg.Location) != null && (arg.Location) is Statement)
            {
                Control editor = null;

                // The callback runs off the UI thread, so editor lookup and highlighting are
                // marshalled through Dispatcher.Invoke. Invoke is synchronous, so editor is set
                // before the check below. Errors there are only logged and do not stop
                // verification.
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        editor = RunScriptEditor.FindEditorFor(arg.Location);
                        if (editor != null)
                        {
                            RunScriptEditor.Highlight(editor, null);
                        }
                    }
                    catch (Exception exc)
                    {
                        WriteToConsole("[RunEngine_EnterVerifyNode] Error: " + exc.Message);
                        WriteToConsole("[RunEngine_EnterVerifyNode] " + exc.StackTrace);
                    }
                });


                if (editor != null)
                {
                    // The highlight stays for about one millisecond, then is cleared by a second
                    // synchronous UI call, so at most one block is highlighted at a time.
                    Thread.Sleep(1);

                    this.Dispatcher.Invoke(() =>
                    {
                        RunScriptEditor.ClearHighlight();
                    });

                }
            }
        }
    }
}
