/*
 * Checks a protocol one block at a time as the script engine enters each node. The node's runtime
 * type name selects a case, and its settings are read by reflection. Problems that are found go
 * into Analyzer.Errors instead of being thrown. Analyzer.NodeStack holds the open Repeat and
 * Randomize blocks, so placement rules look at its depth or its innermost entry. Start and stop
 * blocks toggle shared Analyzer flags, so pairing depends on the order in which nodes are entered.
 * RecordingStart stores capture and pre-recording windows that later stimulus blocks add to
 * TotalMinimumTime and TotalMaximumTime. When IsHighlightStep is set, each statement is briefly
 * highlighted in RunScriptEditor on the UI thread.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using OxyPlot.Wpf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Fluent;
using FTD2XX_NET;
using ClosedXML.Excel;
using ScratchNet;
using OpenCvSharp;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Controls.Primitives;
using Microsoft.VisualBasic;
using System.Data.SQLite;
#pragma warning disable CS4014

namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Method to "visualize" the entrance of a Node running, in the log console
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="arg"></param>
        private void RunEngine_EnterVerifyNode(object obj, ExecutionEnterEventArgs arg)
        {
            //  Watch the stack to prevent deep recursion crash
            if (IsStackMonitored)
            {
                // Push on the stack
                stackTrace.Push(arg.Location);
                // check maximum size
                if (stackTrace.Count > MAX_PULSE_DURATION)
                {
                    // When monitoring is on, each entered location is pushed on stackTrace. Once
                    // the count passes MAX_PULSE_DURATION, a modal error is shown and the engine
                    // is stopped. The handler does not return here, so the current node is still
                    // checked below.
                    MessageBox.Show("Stack exceed the maximum allowed size!", "stack Overflow", MessageBoxButton.OK, MessageBoxImage.Error);
                    engine.Stop();
                }
            }
            // Logs the node, then each of its public properties other than Descriptor, read
            // through reflection. This runs for every node, including types the switch below does
            // not list.
            WriteToConsole("[RunEngine_EnterVerifyNode] ENTER NODE ------------> arg.Location: " + arg.Location);

            var targetType = arg.Location.GetType();

            foreach (var prop in targetType.GetProperties())
            {
                if (prop.Name != "Descriptor")
                    WriteToConsole("[RunEngine_EnterVerifyNode] " + prop.Name + " : " + prop.GetValue(arg.Location) + " -> " + prop.PropertyType.ToString());
            }

            // Cases match the simple class name of the node. A block type whose name is not listed
            // falls to the default branch, which only logs it and adds no error.
            switch (targetType.Name)
            {
                // A Literal is accepted only when the innermost open block is a Repeat, and its
                // number becomes that loop's repetition count.
                case "Literal":
                    int iRep = 0;

                    if (Analyzer.NodeStack.Count > 0)
                    {
                        if(Analyzer.NodeStack.Peek() == "Repeat")
                        {
                            // An empty Raw text leaves iRep at 0, which the range check below
                            // reports. Convert.ToInt32 on an empty string would throw instead.
                            if (arg.Location.GetType().GetProperty("Raw").GetValue(arg.Location).ToString() != "")
                            {
                                iRep = Convert.ToInt32(arg.Location.GetType().GetProperty("Raw").GetValue(arg.Location));
                                // The count and the running totals reached so far are stored per
                                // nesting level, at index depth minus one. A Repeat directly under
                                // the START block has depth 1 and uses slot 0; a Repeat nested in
                                // it uses slot 1.
                                intTemporaryRepetitions[(Analyzer.NodeStack.Count - 1)] = iRep;
                                lngTemporaryMinValue[(Analyzer.NodeStack.Count - 1)] = Analyzer.TotalMinimumTime;
                                lngTemporaryMaxValue[(Analyzer.NodeStack.Count - 1)] = Analyzer.TotalMaximumTime;
                            }

                            // Check values
                            if ((iRep < 2) || (iRep > 100))
                            {
                                // Counts from 2 to 100 inclusive pass. An empty value (0), a count
                                // of 1 or a count of 101 is reported.
                                Analyzer.Errors.Add("Invalid repetitions: " + iRep);
                            }
                        }
                        else
                        {
                            // The innermost open block is not a Repeat, so the value has no loop
                            // to count for; its name is put into the message.
                            Analyzer.Errors.Add("Unexpected " + Analyzer.NodeStack.Peek() + " element found");
                        }
                    }
                    else
                    {
                        // A Literal with no open block at all has nothing to count, so it is
                        // reported as a stray value.
                        Analyzer.Errors.Add("Unexpected value element found");
                    }
                    
                    // The count is pushed whether or not it passed, so RepetitionsStack receives
                    // one entry per Literal. That entry is 0 when the value was empty or the
                    // Literal was misplaced.
                    Analyzer.RepetitionsStack.Push(iRep);
                    break;
                case "FunctionDeclaration":
                    // Only a function named "main" is accepted, and only once, because MainExists
                    // is set by the first one and is not cleared in this handler.
                    if (arg.Location.GetType().GetProperty("Name").GetValue(arg.Location).ToString() == "main")
                    {
                        if (!Analyzer.MainExists)
                        {
                            Analyzer.MainExists = true;
                        }
                        else
                        {
                            Analyzer.Errors.Add("START block found more than once");
                        }
                    }
                    else
                    {
                        // The message names the node class, which is always FunctionDeclaration
                        // here, not the declared function name.
                        Analyzer.Errors.Add("Unexpected " + targetType.Name + " function found");
                    }

                    break;
                case "Repeat":
                    // Depth counts Repeat and Randomize entries together. With five open, a sixth
                    // is reported but still pushed, so the stack keeps one entry per opened block.
                    if (Analyzer.NodeStack.Count >= 5)
                    {
                        Analyzer.Errors.Add("Nested loops (Repeat/Randomize) are limited to " + 5 + " levels.");
                    }

                    // Only the innermost block is tested. A Repeat directly inside a Randomize is
                    // rejected, while a Repeat inside another Repeat is allowed.
                    if (Analyzer.NodeStack.Count > 0 && Analyzer.NodeStack.Peek() == "Randomize")
                    {
                        Analyzer.Errors.Add("REPEAT Loops are not allowed in RANDOMIZE blocks");
                    }
                    Analyzer.NodeStack.Push("Repeat");
                    break;
                // FAN //
                // Start fan
                case "FanStart":
                    // Fan blocks are valid only at top level, outside every Repeat and Randomize.
                    // EnvFanActive records the on/off state reached so far, so two starts with no
                    // stop between them are reported.
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Fan Start cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        if (Analyzer.EnvFanActive)
                        {
                            Analyzer.Errors.Add("Fan Started but was already ON");
                        }
                        else
                        {
                            // Only this valid start sets the flag that FanStop and StopAll later
                            // clear.
                            Analyzer.EnvFanActive = true;
                        }
                    }
                    break;
                // Stop Fan
                case "FanStop":
                    // Stop is checked against the same flag. The flag is cleared only when it was
                    // set, so a stop with no matching start is reported and the state stays
                    // unchanged.
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Fan Stop cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        if (!Analyzer.EnvFanActive)
                        {
                            Analyzer.Errors.Add("Fan Stopped but was already OFF");
                        }
                        else
                        {
                            Analyzer.EnvFanActive = false;
                        }
                    }
                    break;

                // EVENTS //
                // Start Aux
                case "AuxStart":
                    // Unlike the fan, lights, noise and recording, Aux start and stop have no loop
                    // check, so they are accepted inside Repeat and Randomize blocks. Only the
                    // on/off pairing is enforced.
                    if (Analyzer.EnvAuxActive)
                    {
                        Analyzer.Errors.Add("Aux Started but was already ON");
                    }
                    else
                    {
                        Analyzer.EnvAuxActive = true;
                    }
                    break;
                // Stop Aux
                case "AuxStop":
                    // A stop with no earlier start is reported. A valid stop clears the flag, so a
                    // later start is accepted again.
                    if (!Analyzer.EnvAuxActive)
                    {
                        Analyzer.Errors.Add("Aux Stopped but was already OFF");
                    }
                    else
                    {
                        Analyzer.EnvAuxActive = false;
                    }
                    break;
                // Start Visible Light
                case "VisibleLightStart":
                    // Visible light blocks follow the same top-level rule as the fan.
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Visible Light Start cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        if (Analyzer.EnvVisActive)
                        {
                            Analyzer.Errors.Add("Visible Light started but was already ON");
                        }
                        else
                        {
                            // Check intensity amplitude
                            int iTemp = 0;
                            // Intensity must be 0 to 100 inclusive. When it is out of range the
                            // light is not marked on. For example, intensity 150 followed by
                            // VisibleLightStop gives two errors: the range error here and "already
                            // OFF" at the stop.
                            iTemp = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));

                            if (iTemp < 0 || iTemp > 100)
                            {
                                Analyzer.Errors.Add("Environment Visible Light Intensity out of range: " + iTemp);
                            }
                            else
                            {
                                Analyzer.EnvVisActive = true;
                            }
                        }
                    }
                    break;
                // Stop Visible Light
                case "VisibleLightStop":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Visible Light Stop cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        // A stop with no earlier valid start is reported, and this includes a
                        // start that failed its intensity check.
                        if (!Analyzer.EnvVisActive)
                        {
                            Analyzer.Errors.Add("Visible light stopped but was already OFF");
                        }
                        else
                        {
                            Analyzer.EnvVisActive = false;
                        }
                    }
                    break;
                // Start IR Light
                case "IRLightStart":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("IR Light Start cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        if (Analyzer.EnvIRActive)
                        {
                            Analyzer.Errors.Add("IR Light started but was already ON");
                        }
                        else
                        {
                            // Check intensity amplitude
                            int iTemp = 0;
                            // IR intensity uses the same 0 to 100 range, and a failed start
                            // likewise leaves the flag off.
                            iTemp = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));

                            if (iTemp < 0 || iTemp > 100)
                            {
                                Analyzer.Errors.Add("Environment IR Intensity out of range: " + iTemp);
                            }
                            else
                            {
                                Analyzer.EnvIRActive = true;
                            }
                        }
                    }
                    break;
                // Stop IR Light
                case "IRLightStop":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("IR Light Stop cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        // As with visible light, an IR stop is accepted only after a start that
                        // passed its intensity check.
                        if (!Analyzer.EnvIRActive)
                        {
                            Analyzer.Errors.Add("IR Stopped but was already OFF");
                        }
                        else
                        {
                            Analyzer.EnvIRActive = false;
                        }
                    }
                    break;
                // Start White Noise
                case "WhiteNoiseStart":
                    // White noise blocks are valid only at top level.
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("White Noise Start cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        if (Analyzer.EnvWNActive)
                        {
                            Analyzer.Errors.Add("White Noise started but was already ON");
                        }
                        else
                        {
                            // Check amplitude
                            int iTemp = Convert.ToInt32(arg.Location.GetType().GetProperty("Amplitude").GetValue(arg.Location));

                            // Background noise amplitude must be 62 to 120 inclusive. Only a valid
                            // start stores EnvWNAmplitude and sets EnvWNActive. Stimulus blocks
                            // later compare their own noise amplitude against this stored value.
                            if (iTemp < 62 || iTemp > 120)
                            {
                                Analyzer.Errors.Add("Environment White Noise Amplitude out of range: " + iTemp);
                            }
                            else
                            {
                                Analyzer.EnvWNAmplitude = iTemp;
                                Analyzer.EnvWNActive = true;
                            }
                        }
                    }
                    break;
                // Stop White Noise
                case "WhiteNoiseStop":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("White Noise Stop cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        // A stop is accepted only after a valid start; a start with an
                        // out-of-range amplitude never set the flag.
                        if (!Analyzer.EnvWNActive)
                        {
                            Analyzer.Errors.Add("White Noise stopped but was already OFF");
                        }
                        else
                        {
                            // Stopping clears EnvWNActive but leaves EnvWNAmplitude as it was. The
                            // stored amplitude is only read while EnvWNActive is set, so the old
                            // value has no effect.
                            Analyzer.EnvWNActive = false;
                        }
                    }
                    break;
                // STOP ALL: all except recording
                case "StopAll":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Stop All element cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        // Resets the five environment flags at once, so a later stop of any of
                        // them reports "already OFF". RecordingActive is not touched, so a
                        // recording stays on across Stop All until its own Recording Stop.
                        Analyzer.EnvWNActive = false;
                        Analyzer.EnvFanActive = false;
                        Analyzer.EnvAuxActive = false;
                        Analyzer.EnvVisActive = false;
                        Analyzer.EnvIRActive = false;
                    }
                    break;
                // RECORDING //
                case "RecordingStart":
                    // Recording blocks are valid only at top level.
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Recording Start cannot be placed in a loop.");
                    }
                    else
                    {
                        // Check if was already active
                        if (Analyzer.RecordingActive)
                        {
                            // A second start with no stop between them is reported, and its
                            // settings are not read or stored.
                            Analyzer.Errors.Add("Recording started but was already ON");
                        }
                        else
                        {
                            // Check values
                            int captureWindow = Convert.ToInt32(arg.Location.GetType().GetProperty("CaptureWindow").GetValue(arg.Location));
                            int peak2peakWindow = Convert.ToInt32(arg.Location.GetType().GetProperty("Peak2Peak").GetValue(arg.Location));
                            int preRecordingWindow = Convert.ToInt32(arg.Location.GetType().GetProperty("PreRecording").GetValue(arg.Location));
                            int detectionTimeout = Convert.ToInt32(arg.Location.GetType().GetProperty("DetectionTimeout").GetValue(arg.Location));

                            // The four settings are stored before they are checked, so every later
                            // stimulus block adds the capture and pre-recording windows to its
                            // duration, whatever the outcome of the checks below.
                            Analyzer.RecCaptureWindow = captureWindow;
                            Analyzer.RecPeak2PeakWindow = peak2peakWindow;
                            Analyzer.RecPreRecordingWindow = preRecordingWindow;
                            Analyzer.RecDetectionTimeout = detectionTimeout;

                            // Capture
                            if (captureWindow < 200 || captureWindow > 500)
                            {
                                // The checks are chained, so only the first failing setting is
                                // reported; capture 600 with peak-to-peak 300 gives only the
                                // capture error. Accepted ranges, all inclusive: capture 200 to
                                // 500, peak-to-peak MIN_PEAK_TO_PEAK to 200, pre-recording 0 to
                                // 500, and detection timeout 100 to MAX_DETECTION_TIMEOUT.
                                Analyzer.Errors.Add("Recording Capture window time out of range: " + captureWindow);
                            }
                            else
                            {
                                // peak-to-peak
                                if (peak2peakWindow < MIN_PEAK_TO_PEAK || peak2peakWindow > 200)
                                {
                                    Analyzer.Errors.Add("Recording peak to peak time out of range: " + peak2peakWindow);
                                }
                                else
                                {
                                    // pre-recording
                                    if (preRecordingWindow < 0 || preRecordingWindow > 500)
                                    {
                                        Analyzer.Errors.Add("Recording pre-recording time out of range: " + preRecordingWindow);
                                    }
                                    else
                                    {
                                        // Detection timeout
                                        if (detectionTimeout < 100 || detectionTimeout > MAX_DETECTION_TIMEOUT)
                                        {
                                            Analyzer.Errors.Add("Detection timeout out of range: " + detectionTimeout);
                                        }
                                        else
                                        {
                                            // Looks good
                                            Analyzer.RecordingActive = true;
                                            // RecordingActive is set only when all four settings
                                            // pass, so a rejected start also makes a later
                                            // Recording Stop report "already OFF".
                                            // RecordingHasBeenUsed is never cleared in this
                                            // handler, so it shows that at least one valid
                                            // recording start was seen.
                                            Analyzer.RecordingHasBeenUsed = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;
                // Stop Recording
                case "RecordingStop":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        // Recording Stop follows the same top-level rule and is paired against
                        // RecordingActive.
                        Analyzer.Errors.Add("Recording Stop cannot be placed in a loop.");
                    }
                    else
                    {
                        if (!Analyzer.RecordingActive)
                        {
                            Analyzer.Errors.Add("Recording stopped but was already OFF");
                        }
                        else
                        {
                            // Looks good
                            Analyzer.RecordingActive = false;
                        }
                    }
                    break;
                // RANDOMIZE //
                // Randomize block start
                case "Randomize":
                    // Randomize blocks have the same five-level depth limit as Repeat, counted
                    // over both kinds of block.
                    if (Analyzer.NodeStack.Count >= 5)
                    {
                        Analyzer.Errors.Add("Nested repetitions are limited to " + 5 + " levels.");
                    }
                    // The block is pushed on NodeStack, with a 0 on RepetitionsStack, before its
                    // delays are read. Blocks nested in it are therefore judged as inside a
                    // Randomize even when the delays below are invalid.
                    Analyzer.NodeStack.Push("Randomize");
                    Analyzer.RepetitionsStack.Push(0);

                    int delay1 = 0;

                    int delay2 = 0;

                    delay1 = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMinimum").GetValue(arg.Location));

                    delay2 = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMaximum").GetValue(arg.Location));

                    // Check limits
                    if (delay1 < 20 || delay1 > 60000)
                    {
                        // Both delays must be 20 to 60000 inclusive, and the maximum may equal the
                        // minimum. For example, 500 and 500 pass here, while WaitRandomRange
                        // rejects that pair.
                        Analyzer.Errors.Add("Invalid Wait Random Minimum duration: " + delay1);
                    }
                    else
                    {
                        if (delay2 < 20 || delay2 > 60000)
                        {
                            Analyzer.Errors.Add("Invalid Wait Random Maximum duration: " + delay2);
                        }
                        else
                        {
                            if (delay2 < delay1)
                            {
                                Analyzer.Errors.Add("Invalid Wait Random duration, maximum lower than minimum");
                            }
                            else
                            {
                                // Only a fully valid pair is stored in RandomMinTime and
                                // RandomMaxTime; nothing is added to the run-time totals here.
                                Analyzer.RandomMinTime = delay1;
                                Analyzer.RandomMaxTime = delay2;
                            }
                        }
                    }
                    break;
                // PP Pulse randomize
                case "PrepulsePulse":
                    // A Prepulse-Pulse trial adds three timed parts: the prepulse duration, the
                    // IntervalMin/IntervalMax interval and the pulse duration. Each part adds to
                    // both totals, multiplied by the quantity when the block is randomized.
                    int PPDuration = 0;
                    int PPQuantity = 0;
                    bool isRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                    bool isPPOneActive = false;

                    // A randomized block must sit directly in a Randomize block. PPQuantity stays
                    // 0 when it does not, so every "times PPQuantity" sum below adds nothing for
                    // that block.
                    if (isRandomized)
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() == "Randomize")
                            {
                                // Quantity must be 1 to 100, and only an accepted quantity is
                                // added to TotalRandEventsQuantity. The value read stays in
                                // PPQuantity and still scales the times below; for example, 150 is
                                // reported yet multiplies each part by 150.
                                PPQuantity = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                                if ((PPQuantity < 1) || (PPQuantity > 100))
                                {
                                    Analyzer.Errors.Add("Prepulse-Pulse Randomize quantity out of range: " + PPQuantity);
                                }
                                else
                                {
                                    // TotalRandEventsQuantity sums the accepted quantities of
                                    // every randomized trial block of any kind; quantities 10 and
                                    // 5 in two blocks give 15.
                                    Analyzer.TotalRandEventsQuantity += PPQuantity;
                                }
                            }
                            else
                            {
                                // Only the innermost block counts, so a randomized block inside a
                                // Repeat is reported here.
                                Analyzer.Errors.Add("Randomized Prepulse-Pulse not in a randomize block!");
                            }
                        }
                        else
                        {
                            Analyzer.Errors.Add("Randomized Prepulse-Pulse not in a randomize block!");
                        }
                    }
                    else
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            // A block that is not randomized is allowed at top level or in a
                            // Repeat. Inside a Randomize it is reported but still counted once in
                            // the totals below.
                            if (Analyzer.NodeStack.Peek() == "Randomize")
                            {
                                Analyzer.Errors.Add("Not randomized Prepulse-Pulse found in a randomize block!");
                            }
                        }
                    }


                    // Pre-pulse duration
                    PPDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("PPDuration").GetValue(arg.Location));
                    // Check limits
                    if ((PPDuration < 4) || (PPDuration > MAX_PULSE_DURATION))
                    {
                        // Prepulse duration must be 4 to MAX_PULSE_DURATION inclusive. An
                        // out-of-range duration is reported and adds nothing to the totals.
                        Analyzer.Errors.Add("Invalid PPI PrePulse duration: " + PPDuration);
                    }
                    else
                    {
                        // The prepulse time is its duration plus the capture and pre-recording
                        // windows stored by RecordingStart. For example, duration 20, capture 300
                        // and pre-recording 100 give 420; randomized with quantity 10, that adds
                        // 4200 to both totals.
                        PPDuration += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;

                        if (isRandomized)
                        {
                            Analyzer.TotalMinimumTime += PPDuration * PPQuantity;
                            Analyzer.TotalMaximumTime += PPDuration * PPQuantity;
                        }
                        else
                        {
                            Analyzer.TotalMinimumTime += PPDuration;
                            Analyzer.TotalMaximumTime += PPDuration;
                        }
                    }

                    // Check if any stimulus is enabled in PP Duration
                    if ((bool)arg.Location.GetType().GetProperty("PPAirPuff").GetValue(arg.Location))
                    {
                        // The prepulse counts as having a stimulus when any of air puff, Out1,
                        // light, white noise or sound is enabled. The check after these tests
                        // reports a prepulse with none of them.
                        isPPOneActive = true;
                    }
                    if ((bool)arg.Location.GetType().GetProperty("PPOut1").GetValue(arg.Location))
                    {
                        isPPOneActive = true;
                    }
                    if ((bool)arg.Location.GetType().GetProperty("PPLight").GetValue(arg.Location))
                    {
                        isPPOneActive = true;
                    }
                    if ((bool)arg.Location.GetType().GetProperty("PPWhiteNoise").GetValue(arg.Location))
                    {
                        isPPOneActive = true;
                        // PPDuration is reused for the noise amplitude. The prepulse time was
                        // already added above, so this does not change the totals. An amplitude of
                        // 0 skips the range check.
                        PPDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("PPWNAmplitude").GetValue(arg.Location));
                        if(PPDuration != 0)
                        {
                            if (PPDuration < 62 || PPDuration > 120)
                            {
                                Analyzer.Errors.Add("PPI Prepulse White Noise amplitude out of range: " + PPDuration);
                            }
                        }
                        else
                        {
                            if (!Analyzer.EnvWNActive)
                            {
                                // A zero amplitude is reported only when no background white noise
                                // is on at this point in the protocol.
                                Analyzer.Errors.Add("PPI Prepulse GPIAS with no backbround White Noise");
                            }
                        }

                        if(Analyzer.EnvWNActive)
                        {
                            // A nonzero amplitude must exceed the background amplitude: with
                            // background 70, a prepulse of 70 is reported and 75 passes. An
                            // amplitude of 0 is exempt from this comparison.
                            if(PPDuration <= Analyzer.EnvWNAmplitude && PPDuration != 0)
                            {
                                Analyzer.Errors.Add("PPI Prepulse White Noise lower than (or equal to) Environment White Noise");
                            }
                        }
                    }
                    if ((bool)arg.Location.GetType().GetProperty("PPSound").GetValue(arg.Location))
                    {
                        isPPOneActive = true;
                        // Sound amplitude (62 to 120) and frequency (100 to MAX_SND_FREQ) are
                        // checked separately, so both can be reported for one block.
                        PPDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundAmplitude").GetValue(arg.Location));
                        if (PPDuration < 62 || PPDuration > 120)
                        {
                            Analyzer.Errors.Add("PPI Prepulse Sound amplitude out of range: " + PPDuration);
                        }
                        PPDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundFrequency").GetValue(arg.Location));
                        if (PPDuration < 100 || PPDuration > MAX_SND_FREQ)
                        {
                            Analyzer.Errors.Add("PPI Prepulse sound frequency out of range: " + PPDuration);
                        }
                    }
                    // Only reports a prepulse with no stimulus; the time already added for it
                    // stays in the totals.
                    if (!isPPOneActive)
                    {
                        Analyzer.Errors.Add("PPI Prepulse has no any stimulus enabled");
                    }

                    // Both interval bounds must be 6 to MAX_IPI inclusive. The checks are chained,
                    // and sError keeps only the first failure.
                    int delta = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMin").GetValue(arg.Location));

                    int delta2 = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMax").GetValue(arg.Location));

                    bool error = false;
                    string sError = "";
                    // Minumum interval
                    if ((delta < 6) || (delta > MAX_IPI))
                    {
                        error = true;
                        sError = "PPI min interval out of range: " + delta;
                    }
                    else
                    {
                        // Maximum interval
                        if ((delta2 < 6) || (delta2 > MAX_IPI))
                        {
                            error = true;
                            sError = "PPI max interval out of range: " + delta2;
                        }
                        else
                        {
                            // Equal bounds pass, for example 50 and 50, which gives a fixed
                            // interval; only a maximum below the minimum is rejected.
                            if (delta2 < delta)
                            {
                                error = true;
                                sError = "PPI max interval lower than min interval: " + delta2 + " - " + delta;
                            }
                        }
                    }

                    if (error)
                    {
                        // Show error)
                        Analyzer.Errors.Add(sError);
                    }
                    else
                    {
                        // With valid bounds, the minimum total gets IntervalMin and the maximum
                        // total gets IntervalMax, times the quantity when randomized. Min 30, max
                        // 100 and quantity 10 add 300 and 1000.
                        if (isRandomized)
                        {
                            Analyzer.TotalMinimumTime += delta * PPQuantity;
                            Analyzer.TotalMaximumTime += delta2 * PPQuantity;
                        }
                        else
                        {
                            Analyzer.TotalMinimumTime += delta;
                            Analyzer.TotalMaximumTime += delta2;
                        }
                    }

                    // Pulse Duration
                    isPPOneActive = false;

                    // The stimulus flag was reset so the pulse is checked for its own stimulus,
                    // separately from the prepulse. The pulse duration, 4 to MAX_PULSE_DURATION,
                    // is added without the recording windows, which enter the trial once, with the
                    // prepulse part.
                    delta = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));

                    if ((delta < 4) || (delta > MAX_PULSE_DURATION))
                    {
                        Analyzer.Errors.Add("PPI Pulse duration out of range: " + delta);
                    }
                    else
                    {
                        // For example, a pulse duration of 40 with quantity 10 adds 400 to both
                        // totals; a block that is not randomized adds 40.
                        if (isRandomized)
                        {
                            Analyzer.TotalMinimumTime += delta * PPQuantity;
                            Analyzer.TotalMaximumTime += delta * PPQuantity;
                        }
                        else
                        {
                            Analyzer.TotalMinimumTime += delta;
                            Analyzer.TotalMaximumTime += delta;
                        }
                    }
                    // Check if any stimulus is enabled in PP Duration
                    if ((bool)arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location))
                    {
                        isPPOneActive = true;
                    }
                    if ((bool)arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location))
                    {
                        isPPOneActive = true;
                    }
                    if ((bool)arg.Location.GetType().GetProperty("Light").GetValue(arg.Location))
                    {
                        isPPOneActive = true;
                    }
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                    {
                        isPPOneActive = true;
                        // Pulse noise follows the prepulse rules. An amplitude of 0 relies on the
                        // background, which must then be on. A nonzero amplitude must be 62 to 120
                        // and above the background amplitude when background noise is on.
                        PPDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        if (PPDuration != 0)
                        {
                            if (PPDuration < 62 || PPDuration > 120)
                            {
                                Analyzer.Errors.Add("PPI Pulse White Noise amplitude out of range:" + PPDuration);
                            }
                        }
                        else
                        {
                            if (!Analyzer.EnvWNActive)
                            {
                                Analyzer.Errors.Add("PrePulse-Pulse GPIAS with no background White Noise");
                            }
                        }

                        if (Analyzer.EnvWNActive)
                        {
                            if (PPDuration <= Analyzer.EnvWNAmplitude && PPDuration != 0)
                            {
                                Analyzer.Errors.Add("PPI Pulse White Noise lower than (or equal to) Environment White Noise");
                            }
                        }
                    }
                    if ((bool)arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location))
                    {
                        isPPOneActive = true;
                        // Pulse sound uses the same amplitude and frequency ranges as the
                        // prepulse, but these two messages leave out the offending value.
                        PPDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                        if (PPDuration < 62 || PPDuration > 120)
                        {
                            Analyzer.Errors.Add("PPI Pulse sound amplitude out of range");
                        }
                        PPDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                        if (PPDuration < 100 || PPDuration > MAX_SND_FREQ)
                        {
                            Analyzer.Errors.Add("PPI Pulse sound frequency out of range");
                        }
                    }
                    // The pulse needs its own stimulus; an enabled prepulse stimulus does not
                    // satisfy this check.
                    if (!isPPOneActive)
                    {
                        Analyzer.Errors.Add("PPI Pulse has no any stimulus enabled");
                    }
                    break;
                // A Pulse Alone trial has one timed part: its duration plus the recording windows,
                // multiplied by the quantity when randomized. Placement rules for randomized
                // blocks match Prepulse-Pulse.
                case "PulseAlone":
                    int Duration = 0;
                    int AloneQuantity = 0;
                    bool bIsAloneRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                    bool isAloneOneActive = false;

                    if (bIsAloneRandomized)
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() == "Randomize")
                            {
                                // Quantity rules match Prepulse-Pulse: an accepted value of 1 to
                                // 100 is counted in TotalRandEventsQuantity, and the value read
                                // still scales the time below.
                                AloneQuantity = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                                if ((AloneQuantity < 1) || (AloneQuantity > 100))
                                {
                                    Analyzer.Errors.Add("Pulse Alone Randomize quantity out of range: " + AloneQuantity);
                                }
                                else
                                {
                                    Analyzer.TotalRandEventsQuantity += AloneQuantity;
                                }
                            }
                            else
                            {
                                Analyzer.Errors.Add("Randomized Pulse Alone not in a randomize block!");
                            }
                        }
                        else
                        {
                            Analyzer.Errors.Add("Randomized Pulse Alone not in a randomize block!");
                        }
                    }
                    else
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() == "Randomize")
                            {
                                Analyzer.Errors.Add("Not randomized Pulse Alone found in a randomize block!");
                            }
                        }
                    }

                    // Duration
                    Duration = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));

                    // Check limits
                    if ((Duration < 4) || (Duration > MAX_PULSE_DURATION))
                    {
                        Analyzer.Errors.Add("Invalid Pulse Alone duration: " + Duration);
                    }
                    else
                    {
                        // For example, duration 40, capture 300 and pre-recording 0 give 340; when
                        // not randomized, that is added once to both totals.
                        Duration += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;
                        if (bIsAloneRandomized)
                        {
                            Analyzer.TotalMinimumTime += Duration * AloneQuantity;
                            Analyzer.TotalMaximumTime += Duration * AloneQuantity;
                        }
                        else
                        {
                            Analyzer.TotalMinimumTime += Duration;
                            Analyzer.TotalMaximumTime += Duration;
                        }
                    }

                    // Check if any stimulus is enabled in PP Duration
                    if ((bool)arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location))
                    {
                        isAloneOneActive = true;
                    }
                    if ((bool)arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location))
                    {
                        isAloneOneActive = true;
                    }
                    if ((bool)arg.Location.GetType().GetProperty("Light").GetValue(arg.Location))
                    {
                        isAloneOneActive = true;
                    }
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                    {
                        isAloneOneActive = true;
                        // Unlike Prepulse-Pulse, an amplitude of 0 gets no exemption here. Zero
                        // fails the 62 to 120 check and, with background noise on, is also
                        // reported as not above the background.
                        Duration = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        if (Duration < 62 || Duration > 120)
                        {
                            Analyzer.Errors.Add("Pulse Alone White Noise amplitude out of range:" + Duration);
                        }

                        if (Analyzer.EnvWNActive)
                        {
                            if (Duration <= Analyzer.EnvWNAmplitude)
                            {
                                Analyzer.Errors.Add("Pulse Alone White Noise lower than (or equal to) Environment White Noise");
                            }
                        }
                    }
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                    {
                        isAloneOneActive = true;
                        Duration = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                        if (Duration < 62 || Duration > 120)
                        {
                            Analyzer.Errors.Add("Pulse Alone sound amplitude out of range: " + Duration);
                        }
                        Duration = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                        if (Duration < 100 || Duration > MAX_SND_FREQ)
                        {
                            Analyzer.Errors.Add("Pulse Alone sound frequency out of range: " + Duration);
                        }
                    }
                    // Reported when none of air puff, Out1, light, white noise or sound is enabled
                    // for the block.
                    if (!isAloneOneActive)
                    {
                        Analyzer.Errors.Add("Pulse Alone has no any stimulus enabled");
                    }
                    break;
                // isRandomized comes from the Prepulse-Pulse case, since locals in a switch share
                // one scope, and it is reassigned before use. Timing is the duration plus the
                // recording windows, with no interval part.
                case "PrePulseAlone":
                    int duration = 0;
                    int quantity = 0;
                    bool bActive = false;
                    int intensity = 0;

                    isRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));

                    if (isRandomized)
                    {
                        if (Analyzer.NodeStack.Count > 0 )
                        {
                            if(Analyzer.NodeStack.Peek() == "Randomize")
                            {
                                quantity = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                                if (quantity < 1 || quantity > 100)
                                {
                                    Analyzer.Errors.Add("PrePulse Alone Randomize quantity out of range: " + quantity);
                                }
                                else
                                {
                                    // Accepted quantities add to the same TotalRandEventsQuantity
                                    // as the other trial blocks.
                                    Analyzer.TotalRandEventsQuantity += quantity;
                                }
                            }
                            else
                            {
                                Analyzer.Errors.Add("Randomized PrePulse Alone not in a randomize block!");
                            }
                        }
                        else
                        {
                            Analyzer.Errors.Add("Randomized PrePulse Alone not in a randomize block!");
                        }
                    }
                    else
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() == "Randomize")
                            {
                                Analyzer.Errors.Add("Not randomized PrePulse Alone found in a randomize block!");
                            }
                        }
                    }

                    // Duration
                    duration = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));

                    // Check limits
                    if ((duration < 4) || (duration > MAX_PULSE_DURATION))
                    {
                        Analyzer.Errors.Add("Invalid PrePulse Alone duration: " + duration);
                    }
                    else
                    {
                        // For example, duration 10 with capture 200 and pre-recording 100 gives
                        // 310, multiplied by the quantity when randomized.
                        duration += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;
                        if (isRandomized)
                        {
                            Analyzer.TotalMinimumTime += duration * quantity;
                            Analyzer.TotalMaximumTime += duration * quantity;
                        }
                        else
                        {
                            Analyzer.TotalMinimumTime += duration;
                            Analyzer.TotalMaximumTime += duration;
                        }
                    }

                    // Check if any stimulus is enabled in PP Duration
                    if ((bool)arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location))
                    {
                        bActive = true;
                    }
                    if ((bool)arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location))
                    {
                        bActive = true;
                    }
                    if ((bool)arg.Location.GetType().GetProperty("Light").GetValue(arg.Location))
                    {
                        bActive = true;
                    }
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                    {
                        bActive = true;
                        // An amplitude of 0 is allowed here as in Prepulse-Pulse, provided
                        // background noise is on. Nonzero values must be 62 to 120 and exceed the
                        // background amplitude.
                        duration = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                        if (duration != 0)
                        {
                            if (duration < 62 || duration > 120)
                            {
                                Analyzer.Errors.Add("PrePulse Alone White Noise amplitude out of range:" + duration);
                            }
                        }
                        else
                        {
                            if (!Analyzer.EnvWNActive)
                            {
                                Analyzer.Errors.Add("PrePulse Alone GPIAS with no background White Noise");
                            }
                        }

                        if (Analyzer.EnvWNActive)
                        {
                            if (duration <= Analyzer.EnvWNAmplitude && duration != 0)
                            {
                                Analyzer.Errors.Add("PrePulse Alone White Noise lower than (or equal to) Environment White Noise");
                            }
                        }
                    }
                    if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                    {
                        bActive = true;
                        duration = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                        if (duration < 62 || duration > 120)
                        {
                            Analyzer.Errors.Add("PrePulse Alone sound amplitude out of range: " + duration);
                        }
                        duration = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                        if (duration < 100 || duration > MAX_SND_FREQ)
                        {
                            Analyzer.Errors.Add("PrePulse Alone sound frequency out of range: " + duration);
                        }
                    }
                    // Reported when none of the five stimulus switches is set.
                    if (!bActive)
                    {
                        Analyzer.Errors.Add("PrePulse Alone has no any stimulus enabled");
                    }
                    break;
                // No Stimulus blocks only add time: duration 4 to MAX_PULSE_DURATION plus the
                // recording windows, times the quantity when randomized. No stimulus switch is
                // read, so a trial with none enabled is accepted.
                case "NoStimulus":
                    int duration2 = 0;
                    int quantity2 = 0;
                    bool bIsRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));

                    if (bIsRandomized)
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() == "Randomize")
                            {
                                quantity2 = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
                                if ((quantity2 < 1) || (quantity2 > 100))
                                {
                                    Analyzer.Errors.Add("No Stimulus Randomize quantity out of range: " + quantity2);
                                }
                                else
                                {
                                    Analyzer.TotalRandEventsQuantity += quantity2;
                                }
                            }
                            else
                            {
                                Analyzer.Errors.Add("Randomized No Stimulus not in a randomize block!");
                            }
                        }
                        else
                        {
                            Analyzer.Errors.Add("Randomized No Stimulus not in a randomize block!");
                        }
                    }
                    else
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() == "Randomize")
                            {
                                Analyzer.Errors.Add("Not randomized No Stimulus found in a randomize block!");
                            }
                        }
                    }

                    // Duration
                    duration2 = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));

                    // Check limits
                    if ((duration2 < 4) || (duration2 > MAX_PULSE_DURATION))
                    {
                        Analyzer.Errors.Add("Invalid No Stimulus duration: " + duration2);
                    }
                    else
                    {
                        // For example, duration 100, capture 250, pre-recording 50 and randomized
                        // quantity 20 give 400 each, so 8000 is added to both totals.
                        duration2 += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;
                        if (bIsRandomized)
                        {
                            Analyzer.TotalMinimumTime += duration2 * quantity2;
                            Analyzer.TotalMaximumTime += duration2 * quantity2;
                        }
                        else
                        {
                            Analyzer.TotalMinimumTime += duration2;
                            Analyzer.TotalMaximumTime += duration2;
                        }
                    }
                    break;
                // ProtocolEnd
                case "ProtocolEnd":
                    // Protocol End is valid only at top level. EndExists records that one was
                    // seen, and repeated ends raise no error here.
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Protocol End command cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        Analyzer.EndExists = true;
                    }
                    break;
                // Delay blocks may sit at top level or in a Repeat, but not directly in a
                // Randomize block. bFlagErr lets the case leave early after that error.
                case "WaitRandomRange":
                    int delayMin2 = 0;
                    int delayMax2 = 0;
                    bool bFlagErr = false;

                    // Delay block cannot be placed in a Randomize block
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        if (Analyzer.NodeStack.Peek() == "Randomize")
                        {
                            Analyzer.Errors.Add("Delays cannot be placed in a Randomize block.");
                            bFlagErr = true;
                        }
                    }
                    if (bFlagErr)
                    {
                        // Leaving here skips the range checks and adds no time for the misplaced
                        // delay.
                        break;
                    }

                    delayMin2 = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMin").GetValue(arg.Location));

                    delayMax2 = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMax").GetValue(arg.Location));

                    // Both bounds must be 20 to 60000 inclusive, and the maximum must be strictly
                    // greater, so 100 and 100 is rejected. A valid range adds its minimum to the
                    // minimum total and its maximum to the maximum total.
                    if (delayMin2 < 20 || delayMin2 > 60000)
                    {
                        Analyzer.Errors.Add("Invalid Wait Random Minimum duration: " + delayMin2);
                    }
                    else
                    {
                        if (delayMax2 < 20 || delayMax2 > 60000)
                        {
                            Analyzer.Errors.Add("Invalid Wait Random Maximum duration: " + delayMax2);
                        }
                        else
                        {
                            if (delayMax2 <= delayMin2)
                            {
                                Analyzer.Errors.Add("Invalid Wait Random duration, maximum lower than (or equal to) minimum");
                            }
                            else
                            {
                                // Minimum
                                Analyzer.TotalMinimumTime += delayMin2;
                                // Maximum
                                Analyzer.TotalMaximumTime += delayMax2;
                            }
                        }
                    }
                    break;
                case "WaitRandomFromValues":
                    // bFlagErr is declared in the WaitRandomRange case and reset here, since all
                    // cases share the switch scope.
                    bFlagErr = false;

                    // Delay block cannot be placed in a Randomize block
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        if (Analyzer.NodeStack.Peek() == "Randomize")
                        {
                            Analyzer.Errors.Add("Delays cannot be placed in a Randomize block.");
                            bFlagErr = true;
                        }
                    }
                    if (bFlagErr)
                    {
                        break;
                    }

                    int[] values = new int[5];

                    for (var i = 1; i < 6; i++)
                    {
                        // Properties Delay1 to Delay5 fill array slots 0 to 4.
                        values[(i - 1)] = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay" + i).GetValue(arg.Location));
                    }

                    // Check values
                    for (var i = 0; i < 5; i++)
                    {
                        // Each out-of-range value is reported on its own, but all five are still
                        // used for the totals. For example, 100, 200, 50, 400 and 300 add 50 to
                        // the minimum total and 400 to the maximum total.
                        if (values[i] < 20 || values[i] > 60000)
                        {
                            Analyzer.Errors.Add("Random delay from values contains out of range values: " + values[i]);
                        }
                    }

                    // Minimum
                    Analyzer.TotalMinimumTime += values.Min();
                    // Maximum
                    Analyzer.TotalMaximumTime += values.Max();
                    // Both totals take the extreme values even when some values were reported out
                    // of range.
                    break;
                case "WaitExact":
                    bFlagErr = false;

                    // Delay block cannot be placed in a Randomize block
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        if (Analyzer.NodeStack.Peek() == "Randomize")
                        {
                            Analyzer.Errors.Add("Delays cannot be placed in a Randomize block.");
                            bFlagErr = true;
                        }
                    }
                    if (bFlagErr)
                    {
                        break;
                    }
                    int waitTime = 0;
                    // An empty Delay leaves waitTime at 0, which the range check reports instead
                    // of letting the conversion throw.
                    if (arg.Location.GetType().GetProperty("Delay").GetValue(arg.Location).ToString() != "")
                    {
                        waitTime = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay").GetValue(arg.Location));
                    }

                    // A valid exact wait, 20 to 60000 inclusive, adds the same amount to both
                    // totals.
                    if (waitTime < 20 || waitTime > 60000)
                    {
                        Analyzer.Errors.Add("Invalid Wait Exact duration: " + waitTime);
                    }
                    else
                    {
                        Analyzer.TotalMaximumTime += waitTime;
                        Analyzer.TotalMinimumTime += waitTime;
                    }
                    break;
                // Comments and plain blocks have no settings to check and add no time.
                case "CommentStatement":
                    break;
                case "BlockStatement":
                    // nothing
                    break;
                case "StepNameStatement":
                    // A step name must not be empty. Nothing else about it is checked, and it adds
                    // no time.
                    if (arg.Location.GetType().GetProperty("StepName").GetValue(arg.Location).ToString() == "")
                    {
                        Analyzer.Errors.Add("Step Name has no content");
                    }
                    break;
                default:
                    // Unknown node types are only logged. They add no error, so they pass
                    // validation.
                    WriteToConsole("[RunEngine_EnterVerifyNode] !!!!!!!!! To be defined: " + targetType.Name);
                    break;
            }

            // Higlight step being executed
            if (IsHighlightStep)
            {
                // Highlighting applies only to nodes that are Statement instances; other nodes are
                // skipped.
                if (arg.Location != null)
                {
                    if (arg.Location is Statement)
                    {
                        // Dispatcher.Invoke runs the lookup on the UI thread and waits for it, so
                        // editor is already assigned when it is tested after the call. Exceptions
                        // from the lookup are logged inside the delegate and do not reach the
                        // engine.
                        System.Windows.Controls.Control editor = null;

                        // find editor for statement...
                        Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                editor = RunScriptEditor.FindEditorFor(arg.Location);

                                if (editor != null)
                                {
                                    RunScriptEditor.Highlight(editor);
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteToConsole("[RunEngine_EnterVerifyNode] Error: " + ex.Message);
                                WriteToConsole("[RunEngine_EnterVerifyNode] " + ex.StackTrace);
                            }
                        });

                        // Do highlight
                        if (editor != null)
                        {
                            // kind of flicker...
                            Thread.Sleep(1);

                            // The highlight is held for about a millisecond and then cleared
                            // through a second blocking Invoke, so each statement is shown only
                            // briefly as the check passes it.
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
