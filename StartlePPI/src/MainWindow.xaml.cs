/*
 * Checks a protocol built from visual blocks while a ScratchNet engine steps through it: each time
 * the engine enters a node, this handler checks that node and adds any problems to Analyzer.Errors
 * as text. It chooses the check by the node's runtime type name and reads the block's settings by
 * reflection, so each property name string must match a property on the block class. The state
 * that carries over between calls lives in Analyzer. It holds a NodeStack of open Repeat and
 * Randomize blocks, a RepetitionsStack, on/off flags for each environment output, the recording
 * windows, and running minimum and maximum protocol times in milliseconds. Because of this, the
 * order in which the engine visits blocks decides which checks pass. After each check the
 * statement block can be briefly highlighted in the editor on the dispatcher thread.
 */
using FTD2XX_NET;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using OxyPlot;
using ScratchNet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ToastNotifications;
using ToastNotifications.Messages;

namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Runs once for each node the engine enters. It does four things in order: the optional
        /// stack-depth guard, a console dump of the node, the type-specific check, and the optional
        /// highlight. A `break` inside a case leaves only the switch, so the highlight step still
        /// runs for nodes whose check stopped early. Checks never throw on bad values; they append
        /// messages and carry on. The reflection reads can still throw if a block lacks a named
        /// property or holds a value that Convert cannot turn into a number.
        /// </summary>
        private void Engine_EnterVerifyNode(object obj, ExecutionEnterEventArgs arg)
        {
            // Scratch value reused by several cases for repetitions, intensities and delays. Each
            // case that reads it sets it first.
            int elementNumber;

            // With monitoring on, every entered node is pushed onto stackTrace and nothing in this
            // handler pops it. When the count passes the limit, the user is told and engine.Stop
            // is called, but the rest of this handler still runs for the current node.
            if (IsStackMonitored)
            {
                // Records the node now being entered so that the depth check below counts it.
                stackTrace.Push(arg.Location);

                if (stackTrace.Count > MAX_PULSE_DURATION) // SAME ADJUSTABLE ACTUAL PULSE DURATION
                {
                    // Shown with MessageBox from the engine's callback, so verification waits
                    // until the user closes the dialog.
                    MessageBox.Show("Stack exceed the maximum allowed size!", "stack Overflow", MessageBoxButton.OK, MessageBoxImage.Error);
                    engine.Stop();
                }
            }

            // Every node is logged, including types that fall to the default case, so the console
            // shows the full visiting order.
            WriteToConsole($"[Engine_EnterVerifyNode] ENTER NODE ------------> arg.Location: {arg.Location}");

            // Prints all properties of the ScratchNet element
            Type type = arg.Location.GetType();
            // Calling GetValue runs each public property getter on the node. The Descriptor
            // property is skipped in this dump.
            foreach (var prop in type.GetProperties())
            {
                // Descriptor is left out of the dump; every other public property is printed with
                // its value.
                if (prop.Name != "Descriptor")
                {
                    WriteToConsole($"[Engine_EnterVerifyNode] {prop.Name} : {prop.GetValue(arg.Location)} -> {prop.PropertyType.ToString()}");
                }
            }


            // Matches on the simple class name only, without a namespace. A block type that is not
            // listed lands in default and is only logged, with no check and no error.
            switch (type.Name)
            {
                // A Literal is valid only as the repetition count of the Repeat just opened, that
                // is, when the top of NodeStack is "Repeat". Anywhere else it is reported and
                // still pushes a count of 0.
                case "Literal":
                    {
                        // Reset so that a Literal outside a Repeat, or one with an empty Raw,
                        // pushes 0. Under a Repeat that 0 then fails the range check as "Invalid
                        // repetitions: 0".
                        elementNumber = 0;

                        // An empty NodeStack means the Literal sits at the top level of main,
                        // outside any loop.
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            // Only the top of the stack counts, so a Literal directly under a
                            // Randomize that is itself inside a Repeat is still rejected.
                            if (Analyzer.NodeStack.Peek() == "Repeat") // Previous element was Repeat
                            {
                                // An empty Raw skips the conversion. A non-numeric Raw would make
                                // Convert.ToInt32 throw rather than add an error.
                                if (arg.Location.GetType().GetProperty("Raw").GetValue(arg.Location).ToString() != "")
                                {
                                    // Gets repetitions
                                    elementNumber = Convert.ToInt32(arg.Location.GetType().GetProperty("Raw").GetValue(arg.Location));

                                    // Index Count - 1 is the depth of the Repeat that was just
                                    // pushed. For example, the outermost Repeat uses slot 0, and a
                                    // Repeat nested inside it uses slot 1.
                                    intTemporaryRepetitions[Analyzer.NodeStack.Count - 1] = elementNumber;              // Temporary val used to set repetitions in stack

                                    // Records the running totals as they stood when this loop's
                                    // count was read, before any time from the loop body is added.
                                    // Later totals minus these values give the body's own
                                    // contribution.
                                    lngTemporaryMinValue[Analyzer.NodeStack.Count - 1] = Analyzer.TotalMinimumTime;     // Temporary val to copy all elements inside loop
                                    lngTemporaryMaxValue[Analyzer.NodeStack.Count - 1] = Analyzer.TotalMaximumTime;     // Temporary val to copy all elements inside loop
                                }

                                // Verifies that repetitions are within expected range (can't be 0 or 1, or greater than allowed by protocol, should not happen)
                                if (elementNumber < 2 || elementNumber > 100) // LITERAL REPETITIONS ADJUSTABLE VARIABLES
                                {
                                    // Accepted counts are 2 through 100. For example, 1 and 101
                                    // each produce this message. The value is still pushed below
                                    // as it was read.
                                    Analyzer.Errors.Add($"Invalid repetitions: {elementNumber}");
                                }
                            }
                            else
                            {
                                // Reached when the innermost open block is a Randomize; the
                                // message names that block type.
                                Analyzer.Errors.Add($"Unexpected {Analyzer.NodeStack.Peek()} element found");
                            }
                        }
                        else
                        {
                            // A value block at the top level has nothing to supply a count to.
                            Analyzer.Errors.Add($"Unexpected value element found");
                        }
                        // Runs on every path, including the error paths, so each Literal adds
                        // exactly one RepetitionsStack entry. A Repeat pushes none itself, so each
                        // Repeat's count entry comes from its Literal.
                        Analyzer.RepetitionsStack.Push(elementNumber);
                    }
                    break;

                // Comments and plain block containers carry no settings to check and change no
                // Analyzer state.
                case "CommentStatement":
                case "BlockStatement":
                    break;

                // A step name is required; an empty string adds an error but nothing else changes.
                case "StepNameStatement":
                    if (arg.Location.GetType().GetProperty("StepName").GetValue(arg.Location).ToString() == "")
                    {
                        Analyzer.Errors.Add("Step Name has no content");
                    }
                    break;

                // Fan blocks are rejected while any Repeat or Randomize is open, and the fan flag
                // is only changed at the top level. For example, FanStart followed by FanStop
                // passes, but FanStop first reports "already OFF".
                case "FanStop":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Fan Stop cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        // The flag is still set to off after this error, so a second FanStop in a
                        // row reports again.
                        if (Analyzer.EnvFanActive == false)
                        {
                            Analyzer.Errors.Add("Fan Stopped but was already OFF");
                        }
                        Analyzer.EnvFanActive = false;
                    }
                    break;

                case "FanStart":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Fan Start cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        if (Analyzer.EnvFanActive == true)
                        {
                            Analyzer.Errors.Add("Fan Started but was already ON");
                        }
                        // Setting the flag even when it was already on keeps a second FanStart
                        // reporting each time it is seen.
                        Analyzer.EnvFanActive = true;
                    }
                    break;

                // Unlike the other outputs, Aux has no loop check. It toggles the flag each time
                // the engine enters the node, wherever the node is placed.
                case "AuxStart":
                    {
                        if (Analyzer.EnvAuxActive == true)
                        {
                            // A repeated start reports and keeps the flag on, so the next AuxStop
                            // passes.
                            Analyzer.Errors.Add("Aux Started but was already ON");
                        }
                        Analyzer.EnvAuxActive = true;
                    }
                    break;

                case "AuxStop":
                    {
                        // Stopping an output that is already off reports an error but leaves the
                        // state unchanged.
                        if (Analyzer.EnvAuxActive == false)
                        {
                            Analyzer.Errors.Add("Aux Stopped but was already OFF");
                        }
                        Analyzer.EnvAuxActive = false;
                    }
                    break;

                // Top-level only. If the light is already on, the `break` leaves the switch before
                // the intensity is read, so a second start reports only the "already ON" message.
                case "VisibleLightStart":
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            Analyzer.Errors.Add("Visible Light Start cannot be placed in a loop. Please remove it.");
                        }
                        else
                        {
                            if (Analyzer.EnvVisActive == true)
                            {
                                Analyzer.Errors.Add("Visible Light started but was already ON");
                                break;
                            }

                            // Convert.ToInt32 turns the property's value into a number; a null
                            // value becomes 0, which is in range.
                            elementNumber = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));

                            // Verifies that intensity is within expected range
                            if (elementNumber < 0 || elementNumber > 100) // VISIBLE LIGHT INTENSITY ADJUSTABLE VARIABLES
                            {
                                // For example, 0 to 100 is accepted and 101 is rejected. On
                                // rejection the flag stays off, so a later VisibleLightStop will
                                // also report "already OFF".
                                Analyzer.Errors.Add($"Environment Visible Light Intensity out of range: {elementNumber}");
                            }
                            else
                            {
                                Analyzer.EnvVisActive = true;
                            }
                        }
                    }
                    break;

                case "VisibleLightStop":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Visible Light Stop cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        // Reports a stop without a matching earlier start, then forces the flag
                        // off either way.
                        if (Analyzer.EnvVisActive == false)
                        {
                            Analyzer.Errors.Add("Visible light stopped but was already OFF");
                        }
                        Analyzer.EnvVisActive = false;
                    }
                    break;

                // Same pattern as the visible light: top-level only, the `break` skips the
                // intensity read when already on, and the flag is set only for an intensity of 0
                // to 100.
                case "IRLightStart":
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            Analyzer.Errors.Add("IR Light Start cannot be placed in a loop. Please remove it.");
                        }
                        else
                        {
                            if (Analyzer.EnvIRActive == true)
                            {
                                Analyzer.Errors.Add("IR Light started but was already ON");
                                break;
                            }

                            elementNumber = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));

                            // Verifies that intensity is within expected range
                            if (elementNumber < 0 || elementNumber > 100) // IR LIGHT INTENSITY ADJUSTABLE VARIABLES
                            {
                                // An out-of-range intensity leaves EnvIRActive false, so the IR
                                // light counts as off for later blocks.
                                Analyzer.Errors.Add($"Environment IR Intensity out of range: {elementNumber}");
                            }
                            else
                            {
                                Analyzer.EnvIRActive = true;
                            }
                        }
                    }
                    break;

                case "IRLightStop":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("IR Light Stop cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        // Stopping while the IR flag is off is reported, and the flag is forced
                        // off either way.
                        if (Analyzer.EnvIRActive == false)
                        {
                            Analyzer.Errors.Add("IR Stopped but was already OFF");
                        }
                        Analyzer.EnvIRActive = false;
                    }
                    break;

                // Background white noise is top-level only. Its amplitude must be 62 to 120, and
                // only an accepted start turns the flag on.
                case "WhiteNoiseStart":
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            Analyzer.Errors.Add("White Noise Start cannot be placed in a loop. Please remove it.");
                        }
                        else
                        {
                            if (Analyzer.EnvWNActive == true)
                            {
                                Analyzer.Errors.Add("White Noise started but was already ON");
                                break;
                            }

                            elementNumber = Convert.ToInt32(arg.Location.GetType().GetProperty("Amplitude").GetValue(arg.Location));

                            // Verifies that amplitudes are within expected range
                            if (elementNumber < 62 || elementNumber > 120) // WHITE NOISE BACKGROUND AMPLITUDE ADJUSTABLE VARIABLES
                            {
                                // The rejected amplitude is not stored, so EnvWNAmplitude keeps
                                // the value from the last accepted start.
                                Analyzer.Errors.Add($"Environment White Noise Amplitude out of range: {elementNumber}");
                            }
                            else
                            {
                                // The stored level is the floor that later prepulse and pulse
                                // white-noise amplitudes must exceed while the background is on.
                                Analyzer.EnvWNAmplitude = elementNumber;
                                Analyzer.EnvWNActive = true;
                            }
                        }
                    }
                    break;

                case "WhiteNoiseStop":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("White Noise Stop cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        // Only the flag is cleared; EnvWNAmplitude keeps its last value, but the
                        // later comparisons read it only while EnvWNActive is true.
                        if (Analyzer.EnvWNActive == false)
                        {
                            Analyzer.Errors.Add("White Noise stopped but was already OFF");
                        }
                        Analyzer.EnvWNActive = false;
                    }
                    break;

                // Background tone: top-level only, and the same already-on `break` as the other
                // outputs. Only the amplitude is range-checked; the frequency is stored as read.
                case "ToneStart":
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            Analyzer.Errors.Add("Background Tone Start cannot be placed in a loop. Please remove it.");
                        }
                        else
                        {
                            if (Analyzer.EnvSNDActive == true)
                            {
                                Analyzer.Errors.Add("Tone started but was already ON");
                                break;
                            }

                            // Both values are read before the check, but they are stored only when
                            // the amplitude is accepted.
                            int sndAmplitude = Convert.ToInt32(arg.Location.GetType().GetProperty("Amplitude").GetValue(arg.Location));
                            int sndFrequency = Convert.ToInt32(arg.Location.GetType().GetProperty("ToneFrequency").GetValue(arg.Location));

                            // Verifies that amplitudes are within expected range
                            if (sndAmplitude < 62 || sndAmplitude > 120) // TONE BACKGROUND AMPLITUDE ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"Environment Tone Amplitude out of range: {sndAmplitude}");
                            }
                            else
                            {
                                // For example, amplitude 80 with frequency 4000 stores both and
                                // turns the tone on. Amplitude 50 stores neither and leaves the
                                // tone off.
                                Analyzer.EnvSNDAmplitude = sndAmplitude;
                                Analyzer.EnvSNDActive = true;
                                Analyzer.EnvSNDFrequency = sndFrequency;
                            }
                        }
                    }
                    break;

                case "ToneStop":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Background Tone Stop cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        // A stop with no tone running is reported, and the flag is cleared
                        // regardless.
                        if (Analyzer.EnvSNDActive == false)
                        {
                            Analyzer.Errors.Add("Tone stopped but was already OFF");
                        }
                        Analyzer.EnvSNDActive = false;
                    }
                    break;

                // StopAll is top-level only. It clears all six environment flags at once without
                // reporting any that were already off. RecordingActive is not touched.
                case "StopAll":
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            Analyzer.Errors.Add("Stop All element cannot be placed in a loop. Please remove it.");
                        }
                        else
                        {
                            // Disables all environment
                            Analyzer.EnvWNActive = Analyzer.EnvSNDActive = Analyzer.EnvFanActive = Analyzer.EnvAuxActive = Analyzer.EnvVisActive = Analyzer.EnvIRActive = false;
                        }
                    }
                    break;

                // Delays are rejected only when the innermost open block is a Randomize. A delay
                // directly inside a Repeat is accepted.
                case "WaitRandomRange":
                    {
                        bool hasErrors = false;
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                            {
                                Analyzer.Errors.Add("Delays cannot be placed in a Randomize block.");
                                // Marks the delay as rejected so its settings are not read and no
                                // time is added.
                                hasErrors = true;
                            }
                        }

                        // For a rejected delay, both totals are left unchanged.
                        if (!hasErrors)
                        {
                            int ptDelayMin = 0;
                            int ptDelayMax = 0;
                            // Both bounds are read as integers, in the same units as the running
                            // totals.
                            ptDelayMin = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMin").GetValue(arg.Location));
                            ptDelayMax = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMax").GetValue(arg.Location));

                            // This else-if chain reports only the first failing check. For
                            // example, min 10 with max 70000 reports only the minimum. The maximum
                            // must be strictly greater, so 100 to 100 is rejected.
                            if (ptDelayMin < 20 || ptDelayMin > 60000) // WAIT RANDOM MIN ADJUSTABLE VARIABLES (minor than 20 should not happen)
                            {
                                Analyzer.Errors.Add($"Invalid Wait Random Minimum duration: {ptDelayMin}");
                            }
                            else if (ptDelayMax < 20 || ptDelayMax > 60000) // WAIT RANDOM MAX ADJUSTABLE VARIABLES (minor than 20 should not happen)
                            {
                                Analyzer.Errors.Add($"Invalid Wait Random Maximum duration: {ptDelayMax}");
                            }
                            else if (ptDelayMax <= ptDelayMin)
                            {
                                // Equal bounds are rejected here. The Randomize block below
                                // accepts them.
                                Analyzer.Errors.Add($"Invalid Wait Random duration, maximum lower than (or equal to) minimum");
                            }
                            else
                            {
                                // Add element to Analyzer for execution
                                Analyzer.TotalMinimumTime += ptDelayMin;
                                // Minimum and maximum feed different totals. For example, 500 to
                                // 1500 adds 500 to TotalMinimumTime and 1500 to TotalMaximumTime.
                                Analyzer.TotalMaximumTime += ptDelayMax;
                            }
                        }

                    }
                    break;

                // Same Randomize rule as WaitRandomRange, then a single fixed delay of 20 to 60000
                // that is added to both totals.
                case "WaitExact":
                    {
                        bool hasErrors = false;
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                            {
                                Analyzer.Errors.Add("Delays cannot be placed in a Randomize block.");
                                hasErrors = true;
                            }
                        }

                        if (!hasErrors)
                        {
                            elementNumber = 0;
                            // An empty Delay leaves elementNumber at 0, which then fails the range
                            // check as "Invalid Wait Exact duration: 0".
                            if (arg.Location.GetType().GetProperty("Delay").GetValue(arg.Location).ToString() != "")
                            {
                                elementNumber = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay").GetValue(arg.Location));
                            }

                            if (elementNumber < 20 || elementNumber > 60000) // WAIT EXACT ADJUSTABLE VARIABLES (minor than 20 should not happen)
                            {
                                // A rejected delay adds no time to either total.
                                Analyzer.Errors.Add($"Invalid Wait Exact duration: {elementNumber}");
                            }
                            else
                            {
                                // Add element to Analyzer for execution
                                Analyzer.TotalMaximumTime += elementNumber;
                                // For example, a delay of 1000 adds 1000 to both TotalMinimumTime
                                // and TotalMaximumTime.
                                Analyzer.TotalMinimumTime += elementNumber;
                            }
                        }
                    }
                    break;

                // One of five listed delays. The shortest goes to the minimum total and the
                // longest to the maximum total.
                case "WaitRandomFromValues":
                    {
                        bool hasErrors = false;
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                            {
                                Analyzer.Errors.Add("Delays cannot be placed in a Randomize block.");
                                hasErrors = true;
                            }
                        }

                        if (!hasErrors)
                        {
                            // Holds the values of the properties Delay1 to Delay5.
                            int[] DelayArray = new int[5];

                            // The loop counter runs from 1 to 5 to build the property names, and
                            // is stored at indices 0 to 4.
                            for (int val = 1; val < 6; val++)
                            {
                                DelayArray[val - 1] = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay" + val.ToString()).GetValue(arg.Location));
                            }

                            // Each out-of-range value gets its own message, so two bad values give
                            // two errors.
                            for (int val = 0; val < 5; val++)
                            {
                                if (DelayArray[val] < 20 || DelayArray[val] > 60000) // WAIT RANDOM FROM VALUES ADJUSTABLE VARIABLES (minor than 20 should not happen)
                                {
                                    Analyzer.Errors.Add($"Random delay from values contains out of range values: {DelayArray[val]}");
                                }
                            }

                            // Add element to Analyzer for execution
                            Analyzer.TotalMinimumTime += DelayArray.Min();
                            // Added even when some values were just reported as out of range. For
                            // example, values 100, 250, 50, 400 and 300 add 50 to the minimum and
                            // 400 to the maximum.
                            Analyzer.TotalMaximumTime += DelayArray.Max();
                        }
                    }
                    break;

                // Opens a Randomize block and pushes onto both stacks. A Repeat pushes only
                // NodeStack because its count comes from the following Literal, so the two stacks
                // stay in step only if each Repeat has exactly one Literal.
                case "Randomize":
                    {
                        // The depth limit is checked before the push, so a sixth nested block is
                        // reported but is still pushed.
                        if (Analyzer.NodeStack.Count >= 5)
                        {
                            Analyzer.Errors.Add($"Nested repetitions are limited to {5} levels.");
                        }

                        Analyzer.NodeStack.Push("Randomize"); // Pushes Randomize element into the node stack
                        // A Randomize has no count of its own, so 0 is pushed as its
                        // RepetitionsStack entry.
                        Analyzer.RepetitionsStack.Push(0); // Pushes Randomize repetitions into the node repetitions stack

                        int ptRandomMin = 0;
                        int ptRandomMax = 0;         
                        // These bounds belong to the Randomize block itself and are checked with
                        // the same 20 to 60000 range as the other delays.
                        ptRandomMin = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMinimum").GetValue(arg.Location));
                        ptRandomMax = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMaximum").GetValue(arg.Location));

                        if (ptRandomMin < 20 || ptRandomMin > 60000) // WAIT RANDOM MIN RANDOMIZE ADJUSTABLE VARIABLES (minor than 20 should not happen)
                        {
                            Analyzer.Errors.Add($"Invalid Wait Random Minimum duration: {ptRandomMin}");
                        }
                        else if (ptRandomMax < 20 || ptRandomMax > 60000) // WAIT RANDOM MAX RANDOMIZE ADJUSTABLE VARIABLES (minor than 20 should not happen)
                        {
                            Analyzer.Errors.Add($"Invalid Wait Random Maximum duration: {ptRandomMax}");
                        }
                        else if (ptRandomMax < ptRandomMin)
                        {
                            // Unlike WaitRandomRange, equal bounds are accepted here. For example,
                            // 200 to 200 is valid.
                            Analyzer.Errors.Add($"Invalid Wait Random duration, maximum lower than minimum");
                        }
                        else
                        {
                            // Add element to Analyzer for execution
                            Analyzer.RandomMinTime = ptRandomMin;
                            // These values are overwritten rather than added, and they are not
                            // added to the totals here. Analyzer holds the bounds of the last
                            // accepted Randomize.
                            Analyzer.RandomMaxTime = ptRandomMax;
                        }
                    }                    
                    break;

                
                // Recording is top-level only. If it is already on, the `break` skips reading and
                // storing the windows.
                case "RecordingStart":
                    {
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            Analyzer.Errors.Add("Recording Start cannot be placed in a loop.");
                        }
                        else
                        {
                            if (Analyzer.RecordingActive == true)
                            {
                                Analyzer.Errors.Add("Recording started but was already ON");
                                break;
                            }

                            // Each window is read as an integer, and all four are stored before
                            // any range check.
                            int ptCaptureWindow = 0;
                            int ptPeak2Peak = 0;
                            int ptPreRecording = 0;
                            int ptDetectionTimeout = 0;

                            ptCaptureWindow = Convert.ToInt32(arg.Location.GetType().GetProperty("CaptureWindow").GetValue(arg.Location));
                            ptPeak2Peak = Convert.ToInt32(arg.Location.GetType().GetProperty("Peak2Peak").GetValue(arg.Location));
                            ptPreRecording = Convert.ToInt32(arg.Location.GetType().GetProperty("PreRecording").GetValue(arg.Location));
                            ptDetectionTimeout = Convert.ToInt32(arg.Location.GetType().GetProperty("DetectionTimeout").GetValue(arg.Location));

                            // The four windows are stored before they are checked, so rejected
                            // values still reach Analyzer. Every later trial block adds
                            // RecCaptureWindow + RecPreRecordingWindow to its duration.
                            Analyzer.RecCaptureWindow = ptCaptureWindow;
                            Analyzer.RecPeak2PeakWindow = ptPeak2Peak;
                            Analyzer.RecPreRecordingWindow = ptPreRecording;
                            Analyzer.RecDetectionTimeout = ptDetectionTimeout;

                            // Verifies that capture window is within expected range
                            if (ptCaptureWindow < 200 || ptCaptureWindow > 500) // CAPTURE WINDOW ADJUSTABLE VARIABLES
                            {
                                // The checks run in order and only the first failure is reported:
                                // capture window 200 to 500, peak-to-peak MIN_PEAK_TO_PEAK to 200,
                                // pre-recording 0 to 500, then detection timeout 100 to
                                // MAX_DETECTION_TIMEOUT.
                                Analyzer.Errors.Add($"Recording Capture window time out of range: {ptCaptureWindow}");
                            }
                            else if (ptPeak2Peak < MIN_PEAK_TO_PEAK || ptPeak2Peak > 200) // PEAK TO PEAK WINDOW ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"Recording peak to peak time out of range: {ptPeak2Peak}");
                            }
                            else if (ptPreRecording < 0 || ptPreRecording > 500) // PRE RECORDING WINDOW ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"Recording pre-recording time out of range: {ptPreRecording}");
                            }
                            else if (ptDetectionTimeout < 100 || ptDetectionTimeout > MAX_DETECTION_TIMEOUT) // DETECTION TIMEOUT WINDOW ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"Detection timeout out of range: {ptDetectionTimeout}");
                            }
                            else
                            {
                                // Only a recording whose four values all pass is marked active.
                                Analyzer.RecordingActive = true;
                                // Nothing in this handler clears RecordingHasBeenUsed, so it stays
                                // true after a later RecordingStop.
                                Analyzer.RecordingHasBeenUsed = true; // Init recording capabilities (once)
                            }

                        }
                    }
                    break;

                case "RecordingStop":
                    {
                        // Same rules as RecordingStart: top-level only, with a stop while off
                        // reported as an error.
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            Analyzer.Errors.Add("Recording Stop cannot be placed in a loop.");
                        }
                        else
                        {
                            if (Analyzer.RecordingActive == false)
                            {
                                Analyzer.Errors.Add("Recording stopped but was already OFF");
                            }
                            Analyzer.RecordingActive = false;
                        }
                    }
                    break;

                // A full trial has three timed parts: the prepulse (padded with the recording
                // windows), the interval between prepulse and pulse, and the pulse itself. Both
                // the prepulse and the pulse must have at least one stimulus enabled.
                case "PrepulsePulse":
                    {
                        int ptPPDuration = 0;
                        int ptRandomQuantity = 0;
                        int ptIntervalMin = 0;
                        int ptIntervalMax = 0;
                        // IsRandomized decides two things: whether the block must sit directly
                        // inside a Randomize, and whether its times are multiplied by Quantity.
                        bool IsRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                        bool hasStimulus = false;


                        // Quantity is read only when the innermost open block is a Randomize.
                        // Otherwise it stays 0, so a randomized trial placed elsewhere is reported
                        // and adds 0 to the totals.
                        if (IsRandomized) // Randomized presentations
                        {
                            if (Analyzer.NodeStack.Count > 0)
                            {
                                if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                                {
                                    // The value read here is later used to multiply the times,
                                    // whether or not it passes the range check.
                                    ptRandomQuantity = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));

                                    if (ptRandomQuantity < 1 || ptRandomQuantity > 100) // RANDOMIZE QUANTITY ADJUSTABLE VARIABLES
                                    {
                                        Analyzer.Errors.Add($"Prepulse-Pulse Randomize quantity out of range: {ptRandomQuantity}");
                                    }
                                    else
                                    {
                                        // Counts every randomized presentation across all trial
                                        // blocks. For example, quantities 10 and 5 give 15.
                                        Analyzer.TotalRandEventsQuantity += ptRandomQuantity;
                                    }
                                }
                                else
                                {
                                    Analyzer.Errors.Add("Randomized Prepulse-Pulse not in a randomize block!");
                                }
                            }
                            else
                            {
                                Analyzer.Errors.Add("Randomized Prepulse-Pulse not in a randomize block!");
                            }
                        }
                        else // Not randomized presentations
                        {
                            // A non-randomized trial is rejected only directly inside a Randomize.
                            // Inside a Repeat it is accepted.
                            if (Analyzer.NodeStack.Count > 0)
                            {
                                if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                                {
                                    Analyzer.Errors.Add("Not randomized Prepulse-Pulse found in a randomize block!");
                                }
                            }
                        }


                        // Gets duration
                        ptPPDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("PPDuration").GetValue(arg.Location));
                        // Verifies that duration is within expected range
                        if (ptPPDuration < 4 || ptPPDuration > MAX_PULSE_DURATION) // PREPULSE DURATION ADJUSTABLE VARIABLES
                        {
                            // The prepulse duration must be 4 to MAX_PULSE_DURATION. A rejected
                            // duration adds no prepulse time.
                            Analyzer.Errors.Add($"Invalid PPI PrePulse duration: {ptPPDuration}");
                        }
                        else
                        {
                            // For example, a duration of 20 with capture window 300 and
                            // pre-recording 100 gives 420. The windows come from the last
                            // RecordingStart seen, even one that failed its range check.
                            ptPPDuration += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;
                            if (IsRandomized)
                            {
                                // The same per-trial time goes to both totals, multiplied by the
                                // quantity. For example, 420 with quantity 5 adds 2100 to each.
                                Analyzer.TotalMinimumTime += ptPPDuration * ptRandomQuantity;
                                Analyzer.TotalMaximumTime += ptPPDuration * ptRandomQuantity;
                            }
                            else
                            {
                                Analyzer.TotalMinimumTime += ptPPDuration;
                                Analyzer.TotalMaximumTime += ptPPDuration;
                            }
                        }

                        // Verifies that has at least 1 stimulus enabled, and correct values for amplitude and frequency (if selected)
                        if ((bool)arg.Location.GetType().GetProperty("PPAirPuff").GetValue(arg.Location))
                        {
                            // The first three flags only mark that a stimulus is present. White
                            // noise and sound also have their levels checked.
                            hasStimulus = true;
                        }
                        if ((bool)arg.Location.GetType().GetProperty("PPOut1").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                        }
                        if ((bool)arg.Location.GetType().GetProperty("PPLight").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                        }
                        if ((bool)arg.Location.GetType().GetProperty("PPWhiteNoise").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                            // ptPPDuration now holds the prepulse white-noise amplitude. Its time
                            // has already been added, so reusing the variable does not change the
                            // totals.
                            ptPPDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("PPWNAmplitude").GetValue(arg.Location));

                            // An amplitude of 0 is the "Alone GPIAS" case and needs background
                            // white noise on. Any other value must be 62 to 120.
                            if (ptPPDuration != 0) // PREPULSE WN AMPLITUDE MIN ADJUSTABLE VARIABLES
                            {
                                if (ptPPDuration < 62 || ptPPDuration > 120) // PREPULSE WN AMPLITUDE MAX ADJUSTABLE VARIABLES
                                {
                                    Analyzer.Errors.Add($"PPI PrepulsePulse White Noise amplitude out of range: {ptPPDuration}");
                                }
                            }
                            else // Alone GPIAS
                            {
                                if (!Analyzer.EnvWNActive)
                                {
                                    Analyzer.Errors.Add($"PPI PrepulsePulse GPIAS without background White Noise");
                                }
                            }

                            // While background noise is on, a nonzero prepulse level must be
                            // strictly above it. For example, with a background of 70, a prepulse
                            // of 70 is rejected and 75 is accepted.
                            if (Analyzer.EnvWNActive)
                            {
                                if (ptPPDuration != 0)
                                {
                                    if (ptPPDuration <= Analyzer.EnvWNAmplitude)
                                    {
                                        Analyzer.Errors.Add($"PPI Prepulse White Noise lower than (or equal to) Environment White Noise");
                                    }
                                }
                            }
                        }
                        if ((bool)arg.Location.GetType().GetProperty("PPSound").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                            // The amplitude and frequency are checked separately, so one sound can
                            // add two errors.
                            ptPPDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundAmplitude").GetValue(arg.Location));
                            if (ptPPDuration < 62 || ptPPDuration > 120) // PREPULSE SND AMPLITUDE ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"PPI Prepulse Sound amplitude out of range: {ptPPDuration}");
                            }
                            ptPPDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundFrequency").GetValue(arg.Location));
                            // The frequency must be 100 to MAX_SND_FREQ.
                            if (ptPPDuration < 100 || ptPPDuration > MAX_SND_FREQ) // PREPULSE SND FREQUENCY ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"PPI Prepulse sound frequency out of range: {ptPPDuration}");
                            }
                        }

                        // Reported once when none of the five prepulse stimuli is enabled.
                        if (hasStimulus == false)
                        {
                            Analyzer.Errors.Add("PPI Prepulse has no any stimulus enabled");
                        }

                        // Adds PPI Interval (randomized or not)
                        ptIntervalMin = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMin").GetValue(arg.Location));
                        // The interval can be randomized between its minimum and maximum, so the
                        // two bounds feed the two totals separately.
                        ptIntervalMax = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMax").GetValue(arg.Location));

                        // At most one interval message is collected, following the else-if order:
                        // minimum range first (6 to MAX_IPI), then maximum range, then maximum
                        // below minimum. Equal bounds are accepted.
                        bool IntervalHasError = false;
                        string IntervalError = "";

                        // Verifies that intervals are within expected range
                        if (ptIntervalMin < 6 || ptIntervalMin > MAX_IPI) // PPI MIN INTERVAL ADJUSTABLE VARIABLES
                        {
                            IntervalHasError = true;
                            IntervalError = $"PPI min interval out of range: {ptIntervalMin}";
                        }
                        else if (ptIntervalMax < 6 || ptIntervalMax > MAX_IPI) // PPI MAX INTERVAL ADJUSTABLE VARIABLES
                        {
                            IntervalHasError = true;
                            IntervalError = $"PPI max interval out of range: {ptIntervalMax}";
                        }
                        else if (ptIntervalMax < ptIntervalMin)
                        {
                            IntervalHasError = true;
                            IntervalError = $"PPI max interval lower than min interval: {ptIntervalMax} - {ptIntervalMin}";
                        }

                        if (IntervalHasError)
                        {
                            Analyzer.Errors.Add(IntervalError);
                        }
                        else
                        {
                            if (IsRandomized)
                            {
                                Analyzer.TotalMinimumTime += ptIntervalMin * ptRandomQuantity;
                                // For example, an interval of 30 to 100 with quantity 5 adds 150
                                // to the minimum and 500 to the maximum.
                                Analyzer.TotalMaximumTime += ptIntervalMax * ptRandomQuantity;
                            }
                            else
                            {
                                // For a non-randomized trial the bounds are added once each.
                                Analyzer.TotalMinimumTime += ptIntervalMin;
                                Analyzer.TotalMaximumTime += ptIntervalMax;
                            }

                        }

                        // Pulse: Verifies that has at least 1 stimulus enabled, and correct values for amplitude and frequency (if selected)
                        hasStimulus = false;
                        // hasStimulus is reset for the pulse part, and ptIntervalMin is reused for
                        // the pulse duration. Unlike the prepulse, the pulse duration is not
                        // padded with the recording windows.
                        ptIntervalMin = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
                        if (ptIntervalMin < 4 || ptIntervalMin > MAX_PULSE_DURATION) // PREPULSE DURATION PART 2 ADJUSTABLE VARIABLES
                        {
                            Analyzer.Errors.Add($"PPI Pulse duration out of range: {ptIntervalMin}");
                        }
                        else
                        {
                            if (IsRandomized)
                            {
                                Analyzer.TotalMinimumTime += ptIntervalMin * ptRandomQuantity;
                                // For example, a pulse of 40 with quantity 5 adds 200 to both
                                // totals. Together with the examples above, one trial spans 420 +
                                // 30 + 40 = 490 ms at least and 420 + 100 + 40 = 560 ms at most.
                                Analyzer.TotalMaximumTime += ptIntervalMin * ptRandomQuantity;
                            }
                            else
                            {
                                Analyzer.TotalMinimumTime += ptIntervalMin;
                                Analyzer.TotalMaximumTime += ptIntervalMin;
                            }
                        }

                        // The first three pulse flags only mark that a stimulus is present.
                        // AirPuff, Out1 and Light are cast to bool, while WhiteNoise and Sound go
                        // through Convert.ToBoolean.
                        if ((bool)arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                        }
                        if ((bool)arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                        }
                        if ((bool)arg.Location.GetType().GetProperty("Light").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                        }
                        // The pulse white noise has no 0 case: its amplitude must be 62 to 120.
                        if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                        {
                            hasStimulus = true;
                            ptIntervalMin = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                            if (ptIntervalMin < 62 || ptIntervalMin > 120) // PULSE WN AMPLITUDE ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"PPI Pulse White Noise amplitude out of range:{ptIntervalMin}");
                            }
                            // With background noise on, the pulse level must also be strictly
                            // above the background level.
                            if (Analyzer.EnvWNActive)
                            {
                                if (ptIntervalMin <= Analyzer.EnvWNAmplitude)
                                {
                                    Analyzer.Errors.Add($"PPI Pulse White Noise lower than (or equal to) Environment White Noise");
                                }
                            }
                        }
                        if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                        {
                            hasStimulus = true;
                            // The amplitude and frequency are checked independently; these two
                            // messages do not include the value.
                            ptIntervalMin = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                            if (ptIntervalMin < 62 || ptIntervalMin > 120) // PULSE SND AMPLITUDE ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"PPI Pulse sound amplitude out of range");
                            }
                            ptIntervalMin = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                            if (ptIntervalMin < 100 || ptIntervalMin > MAX_SND_FREQ) // PULSE SND FREQUENCY ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"PPI Pulse sound frequency out of range");
                            }
                        }
                        if (hasStimulus == false)
                        {
                            Analyzer.Errors.Add("PPI Pulse has no any stimulus enabled");
                            // This `break` leaves the switch, just like the one after the block,
                            // so the highlight step still runs.
                            break;
                        }
                    }
                    break;

                // A trial with only the startle pulse. It has the same placement and quantity
                // rules as PrepulsePulse and a duration padded with the recording windows, but no
                // interval part.
                case "PulseAlone":
                    {
                        int ptPADuration = 0;
                        int ptRandomQuantity = 0;
                        bool IsRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                        bool hasStimulus = false;


                        if (IsRandomized) // Randomized presentations
                        {
                            if (Analyzer.NodeStack.Count > 0)
                            {
                                if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                                {
                                    // As in PrepulsePulse, Quantity is read only directly under a
                                    // Randomize. Elsewhere it stays 0, and a randomized block adds
                                    // no time.
                                    ptRandomQuantity = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));

                                    if (ptRandomQuantity < 1 || ptRandomQuantity > 100) // RANDOMIZE QUANTITY ADJUSTABLE VARIABLES
                                    {
                                        Analyzer.Errors.Add($"Pulse Alone Randomize quantity out of range: {ptRandomQuantity}");
                                    }
                                    else
                                    {
                                        // The accepted quantity is added to
                                        // TotalRandEventsQuantity.
                                        Analyzer.TotalRandEventsQuantity += ptRandomQuantity;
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
                        else // Not randomized presentations
                        {
                            if (Analyzer.NodeStack.Count > 0)
                            {
                                if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                                {
                                    Analyzer.Errors.Add("Not randomized Pulse Alone found in a randomize block!");
                                }
                            }
                        }

                        // Gets duration
                        ptPADuration = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
                        // Verifies that duration is within expected range
                        if (ptPADuration < 4 || ptPADuration > MAX_PULSE_DURATION) // PRE PULSE DURATION ADJUSTABLE VARIABLES 
                        {
                            // A rejected duration adds no time to either total.
                            Analyzer.Errors.Add($"Invalid Pulse Alone duration: {ptPADuration}");
                        }
                        else
                        {
                            // For example, a duration of 40 with capture window 300 and
                            // pre-recording 100 gives 440 per presentation, or 4400 with quantity
                            // 10.
                            ptPADuration += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;
                            if (IsRandomized)
                            {
                                Analyzer.TotalMinimumTime += ptPADuration * ptRandomQuantity;
                                Analyzer.TotalMaximumTime += ptPADuration * ptRandomQuantity;
                            }
                            else
                            {
                                Analyzer.TotalMinimumTime += ptPADuration;
                                Analyzer.TotalMaximumTime += ptPADuration;
                            }
                        }

                        // Verifies that has at least 1 stimulus enabled, and correct values for amplitude and frequency (if selected)
                        if ((bool)arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                        }
                        if ((bool)arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                        }
                        if ((bool)arg.Location.GetType().GetProperty("Light").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                        }
                        if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                        {
                            hasStimulus = true;
                            // ptPADuration is reused for the stimulus levels after its time has
                            // been added. Pulse-alone white noise allows no 0 amplitude.
                            ptPADuration = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
                            if (ptPADuration < 62 || ptPADuration > 120) // PULSE ALONE WN AMPLITUDE ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"Pulse Alone White Noise amplitude out of range:{ptPADuration}");
                            }
                            // While background noise is on, the pulse white-noise level must be
                            // strictly above EnvWNAmplitude.
                            if (Analyzer.EnvWNActive)
                            {
                                if (ptPADuration <= Analyzer.EnvWNAmplitude)
                                {
                                    Analyzer.Errors.Add($"Pulse Alone White Noise lower than (or equal to) Environment White Noise");
                                }
                            }
                        }
                        if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                        {
                            hasStimulus = true;
                            // The amplitude must be 62 to 120 and the frequency 100 to
                            // MAX_SND_FREQ; each failure gets its own message.
                            ptPADuration = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                            if (ptPADuration < 62 || ptPADuration > 120) // PULSE ALONE SND AMPLITUDE ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"Pulse Alone sound amplitude out of range: {ptPADuration}");
                            }
                            ptPADuration = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                            if (ptPADuration < 100 || ptPADuration > MAX_SND_FREQ) // PULSE ALONE SND FREQUENCY ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"Pulse Alone sound frequency out of range: {ptPADuration}");
                            }
                        }

                        if (hasStimulus == false)
                        {
                            Analyzer.Errors.Add("Pulse Alone has no any stimulus enabled");
                        }
                    }
                    break;

                // A trial with only the prepulse. It follows PulseAlone, except that a white-noise
                // amplitude of 0 is allowed as the GPIAS case when background noise is on.
                case "PrePulseAlone":
                    {
                        int ptPADuration = 0;
                        int ptRandomQuantity = 0;                        
                       
                        bool IsRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
                        bool hasStimulus = false;

                        if (IsRandomized) // Randomized presentations
                        {
                            if (Analyzer.NodeStack.Count > 0)
                            {
                                if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                                {
                                    // Quantity is read only when the innermost open block is a
                                    // Randomize; otherwise it stays 0.
                                    ptRandomQuantity = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));

                                    if (ptRandomQuantity < 1 || ptRandomQuantity > 100) // RANDOMIZE QUANTITY ADJUSTABLE VARIABLES
                                    {
                                        Analyzer.Errors.Add($"PrePulse Alone Randomize quantity out of range: {ptRandomQuantity}");
                                    }
                                    else
                                    {
                                        Analyzer.TotalRandEventsQuantity += ptRandomQuantity;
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
                        else // Not randomized presentations
                        {
                            if (Analyzer.NodeStack.Count > 0)
                            {
                                if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                                {
                                    Analyzer.Errors.Add("Not randomized PrePulse Alone found in a randomize block!");
                                }
                            }
                        }

                        // Gets duration
                        ptPADuration = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
                        // Verifies that duration is within expected range
                        if (ptPADuration < 4 || ptPADuration > MAX_PULSE_DURATION) // PREPULSE ALONE DURATION ADJUSTABLE VARIABLES
                        {
                            // A rejected duration adds nothing to the totals.
                            Analyzer.Errors.Add($"Invalid PrePulse Alone duration: {ptPADuration}");
                        }
                        else
                        {
                            // The recording windows are added to the duration before the totals
                            // are updated, as in the other trial blocks.
                            ptPADuration += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;
                            if (IsRandomized)
                            {
                                Analyzer.TotalMinimumTime += ptPADuration * ptRandomQuantity;
                                Analyzer.TotalMaximumTime += ptPADuration * ptRandomQuantity;
                            }
                            else
                            {
                                Analyzer.TotalMinimumTime += ptPADuration;
                                Analyzer.TotalMaximumTime += ptPADuration;
                            }
                        }

                        // Verifies that has at least 1 stimulus enabled, and correct values for amplitude and frequency (if selected)
                        if ((bool)arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                        }
                        if ((bool)arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                        }
                        if ((bool)arg.Location.GetType().GetProperty("Light").GetValue(arg.Location))
                        {
                            hasStimulus = true;
                        }
                        if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
                        {
                            hasStimulus = true;
                            ptPADuration = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));

                            // Same rule as the PrepulsePulse prepulse: 0 needs background white
                            // noise, and any other value must be 62 to 120.
                            if (ptPADuration != 0) // PULSE ALONE WN AMPLITUDE MIN ADJUSTABLE VARIABLES
                            {
                                if (ptPADuration < 62 || ptPADuration > 120) // PULSE ALONE WN AMPLITUDE MAX ADJUSTABLE VARIABLES
                                {
                                    Analyzer.Errors.Add($"PrePulse Alone White Noise amplitude out of range:{ptPADuration}");
                                }
                            }
                            else // Alone GPIAS
                            {
                                if (!Analyzer.EnvWNActive)
                                {
                                    Analyzer.Errors.Add($"PPI Prepulse GPIAS without background White Noise");
                                }
                            }

                            // The background comparison is skipped for 0, so a GPIAS prepulse is
                            // never compared with EnvWNAmplitude.
                            if (Analyzer.EnvWNActive)
                            {
                                if (ptPADuration != 0)
                                {
                                    if (ptPADuration <= Analyzer.EnvWNAmplitude)
                                    {
                                        Analyzer.Errors.Add($"PrePulse Alone White Noise lower than (or equal to) Environment White Noise");
                                    }
                                }
                            }
                        }
                        if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
                        {
                            hasStimulus = true;
                            // The amplitude and frequency checks are separate, so both can report.
                            ptPADuration = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
                            if (ptPADuration < 62 || ptPADuration > 120) // PREPULSE ALONE SND AMPLITUDE ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"PrePulse Alone sound amplitude out of range: {ptPADuration}");
                            }
                            ptPADuration = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
                            if (ptPADuration < 100 || ptPADuration > MAX_SND_FREQ) // PREPULSE ALONE SND FREQUENCY ADJUSTABLE VARIABLES
                            {
                                Analyzer.Errors.Add($"PrePulse Alone sound frequency out of range: {ptPADuration}");
                            }
                        }

                        if (hasStimulus == false)
                        {
                            // Reported when none of the five stimulus flags is set on this block.
                            Analyzer.Errors.Add("PrePulse Alone has no any stimulus enabled");
                        }
                    }
                    break;

                // A trial with no stimulus. It has the same placement, quantity and
                // padded-duration rules as the other trials, and no stimulus is required.
                case "NoStimulus":
                    {
                        int ptDuration = 0;
                        int ptRandomQuantity = 0;                        
                        bool IsRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));

                        if (IsRandomized) // Randomized presentations
                        {
                            if (Analyzer.NodeStack.Count > 0)
                            {
                                if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                                {
                                    // As in the other trials, Quantity is read only directly
                                    // inside a Randomize; elsewhere it stays 0.
                                    ptRandomQuantity = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));

                                    if (ptRandomQuantity < 1 || ptRandomQuantity > 100) // RANDOMIZE QUANTITY ADJUSTABLE VARIABLES
                                    {
                                        Analyzer.Errors.Add($"No Stimulus Randomize quantity out of range: {ptRandomQuantity}");
                                    }
                                    else
                                    {
                                        Analyzer.TotalRandEventsQuantity += ptRandomQuantity;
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
                        else // Not randomized presentations
                        {
                            if (Analyzer.NodeStack.Count > 0)
                            {
                                if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                                {
                                    Analyzer.Errors.Add("Not randomized No Stimulus found in a randomize block!");
                                }
                            }
                        }

                        // Gets duration
                        ptDuration = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
                        // Verifies that duration is within expected range
                        if (ptDuration < 4 || ptDuration > MAX_PULSE_DURATION) // NO STIMULUS DURATION ADJUSTABLE VARIABLES
                        {
                            Analyzer.Errors.Add($"Invalid No Stimulus duration: {ptDuration}");
                        }
                        else
                        {
                            // For example, a duration of 10 with capture window 300 and
                            // pre-recording 100 adds 410, multiplied by the quantity when
                            // randomized.
                            ptDuration += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;
                            if (IsRandomized)
                            {
                                Analyzer.TotalMinimumTime += ptDuration * ptRandomQuantity;
                                Analyzer.TotalMaximumTime += ptDuration * ptRandomQuantity;
                            }
                            else
                            {
                                Analyzer.TotalMinimumTime += ptDuration;
                                Analyzer.TotalMaximumTime += ptDuration;
                            }
                        }
       
                    }

                    break;

                // The end block is accepted only at the top level; only then is EndExists set.
                case "ProtocolEnd":
                    if (Analyzer.NodeStack.Count > 0)
                    {
                        Analyzer.Errors.Add("Protocol End command cannot be placed in a loop. Please remove it.");
                    }
                    else
                    {
                        Analyzer.EndExists = true;
                    }
                    break;


                // Opens a loop by pushing "Repeat" onto NodeStack. Its count arrives with the
                // Literal the engine enters next, which checks that the top of the stack is
                // "Repeat".
                case "Repeat":
                    {
                        // Repeat and Randomize share the five-level limit because both push onto
                        // NodeStack. A deeper block is reported but still pushed.
                        if (Analyzer.NodeStack.Count >= 5)
                        {
                            Analyzer.Errors.Add($"Nested loops (Repeat/Randomize) are limited to {5} levels.");
                        }

                        // A Repeat directly inside a Randomize is rejected, but it is still pushed
                        // so that the following Literal is accepted as its count.
                        if (Analyzer.NodeStack.Count > 0)
                        {
                            if (Analyzer.NodeStack.Peek() == "Randomize") // Previous element was Randomize
                            {
                                Analyzer.Errors.Add("REPEAT Loops are not allowed in RANDOMIZE blocks");
                            }
                        }

                        Analyzer.NodeStack.Push("Repeat"); // Pushes Repeat element into the node stack
                    }
                    break;

                // Only one function, named "main", is expected. It marks the start of the
                // protocol.
                case "FunctionDeclaration":
                    {
                        if (arg.Location.GetType().GetProperty("Name").GetValue(arg.Location).ToString() == "main")
                        {
                            // A second "main" is reported, and MainExists stays true.
                            if (!Analyzer.MainExists)
                            {
                                Analyzer.MainExists = true; // START of the protocol
                            }
                            else
                            {
                                Analyzer.Errors.Add("START block found more than once");
                            }
                        }
                        else
                        {
                            // The message uses the node's type name, so it reads "Unexpected
                            // FunctionDeclaration function found" whatever the function is called.
                            Analyzer.Errors.Add($"Unexpected {type.Name} function found");
                        }
                    }
                    break;

                default:
                    // Unlisted block types are only logged. They add no error, change no Analyzer
                    // state, and can still be highlighted below.
                    WriteToConsole($"[Engine_EnterVerifyNode] !!!!!!!!! To be defined: {type.Name}");
                    break;
            }

            // Highlighting is optional and runs after the check for every case, including those
            // that left the switch early through `break`.
            if (IsHighlightStep) // Highlight blocks
            {
                if (arg.Location != null)
                {
                    // Only Statement nodes are highlighted; expression nodes such as a Literal are
                    // skipped unless they derive from Statement.
                    if (arg.Location is Statement)
                    {
                        Control editor = null;
                        // The editor lookup and highlight run on the window's dispatcher thread.
                        // Invoke waits for them to finish, so `editor` is set before the check
                        // below reads it.
                        Dispatcher.Invoke(() =>
                        {
                            // A failure to find or highlight the editor is logged and swallowed,
                            // so highlighting can never stop verification.
                            try
                            {
                                editor = Editor.FindEditorFor(arg.Location);
                                if (editor != null)
                                {
                                    Editor.Highlight(editor);
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteToConsole($"[Engine_EnterVerifyNode] Error: {ex.Message}");
                                WriteToConsole($"[Engine_EnterVerifyNode] {ex.StackTrace}");
                            }
                        });

                        // The highlight is cleared only when an editor was found and highlighted
                        // above.
                        if (editor != null)
                        {
                            // Blocks the engine's thread for at least 1 ms, so the highlighted
                            // block stays marked briefly before the highlight is cleared.
                            Thread.Sleep(1);
                            // Clearing also goes through the dispatcher, since the editor controls
                            // belong to the UI thread.
                            Dispatcher.Invoke(() =>
                            {
                                Editor.ClearHighlight();
                            });
                        }
                    }
                }
            }
        }
    }
}
