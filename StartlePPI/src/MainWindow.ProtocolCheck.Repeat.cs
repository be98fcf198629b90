/*
 * Checks a protocol script one node at a time, as the execution engine enters each node during a
 * verification run. Each node's settings are read by reflection, using property names. The handler
 * checks where the node sits by looking at Analyzer.NodeStack, which holds the open Repeat and
 * Randomize blocks. It also tracks device on/off state in the Env* and Recording flags. Rule
 * violations are added to Analyzer.Errors, and each timed element adds to TotalMinimumTime and
 * TotalMaximumTime. Because the checks use state left by earlier nodes, order matters:
 * RecordingStart must come before any stimulus that uses its window values, and WhiteNoiseStart
 * must come before any pulse amplitude that is compared against it.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Windows;
using FTD2XX_NET;
using System.Diagnostics;
using System.Data;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Controls;
using System.ComponentModel;
using System.Reflection;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using ToastNotifications;
using ToastNotifications.Lifetime;
using ToastNotifications.Position;
using ToastNotifications.Messages;
using ScratchNet;
using FilterDataGrid;
using System.Security.Cryptography;
using static StartlePPI.ScriptHandlers;
using ClosedXML.Excel;
using static StartlePPI.FormMenu;
using System.Printing;
using static System.Net.Mime.MediaTypeNames;
using ToastNotifications.Messages.Error;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using HelixToolkit.Wpf;
using System.Data.SqlTypes;
using System.Reflection.Emit;

namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
    {
		/// <summary>
		/// Runs once for each node the engine enters. It updates the shared Analyzer state, logs
		/// the node, and can briefly highlight the matching editor block. All checks depend on
		/// Analyzer state built up by the nodes entered before this one.
		/// </summary>
		private void Engine_EnterVerifyNode(object obj, ExecutionEnterEventArgs arg)
		{
			// Check if execution stack is being monitored
			if (IsStackMonitored)
			{
				// Each entered location is pushed while monitoring is on. When the count goes past
				// MAX_PULSE_DURATION, a dialog is shown and the engine is stopped, ending the
				// verification run.
				stackTrace.Push(arg.Location);
				if (stackTrace.Count > MAX_PULSE_DURATION)
				{
					MessageBox.Show("Stack exceed the maximum allowed size!", "stack Overflow", MessageBoxButton.OK, MessageBoxImage.Hand);
					engine.Stop();
				}
			}

			// Diagnostic output only. The node and every public property except Descriptor are
			// written to the console, and none of this affects the checks below.
			WriteToConsole("[Engine_EnterVerifyNode] ENTER NODE ------------> arg.Location: " + arg.Location);
			var t = arg.Location.GetType(); // Get the node type			

			foreach (var pInfo in t.GetProperties())
			{
				if (pInfo.Name == "Descriptor") 
					continue; // do not show descriptors...
				WriteToConsole("[Engine_EnterVerifyNode] " + pInfo.Name + " : " + pInfo.GetValue(arg.Location) + " -> " + pInfo.GetType());
			}

			#region START Nodes 
			//------------------------------------------------------------------------------
			// Node type checks to perform verification
			switch (t.Name)
			{
				// VALUE
				case "Literal":
					// intValue stays 0 when Raw is empty, so a blank count fails the range check
					// below as "Invalid repetitions: 0". A value is pushed onto RepetitionsStack
					// in every branch, including the error paths.
					var intValue = 0;
					if (Analyzer.NodeStack.Count > 0)
					{
						// A count literal is accepted only as the direct child of an open Repeat,
						// because the Repeat case pushes "Repeat" before its literal is entered.
						// Under Randomize, or with nothing open, the literal is reported as
						// unexpected.
						if (Analyzer.NodeStack.Peek() == "Repeat")							{								
							// Is the value empty? When it's an identifier
							if (arg.Location.GetType().GetProperty("Raw").GetValue(arg.Location).ToString() != "") 
							{
								// The arrays are indexed by nesting level: the innermost open
								// block gives NodeStack.Count minus one, so a Repeat inside one
								// other block writes slot 1. The running time totals are recorded
								// as they stand when the loop starts.
								intValue = Convert.ToInt32(arg.Location.GetType().GetProperty("Raw").GetValue(arg.Location));

								// The temporary repetitions are also stored...
								intTemporaryRepetitions[Analyzer.NodeStack.Count - 1] = intValue;
								lngTemporaryMinValue[Analyzer.NodeStack.Count - 1]    = Analyzer.TotalMinimumTime;
								lngTemporaryMaxValue[Analyzer.NodeStack.Count - 1]    = Analyzer.TotalMaximumTime;
							}

							// A valid count is between 2 and MAX_LOOP_REPETITIONS inclusive. A
							// count of 1 or 0 is rejected.
							if (intValue < 2 || intValue > MAX_LOOP_REPETITIONS)
								Analyzer.Errors.Add("Invalid repetitions: " + intValue);
						}
						else
						{
							Analyzer.Errors.Add("Unexpected " + Analyzer.NodeStack.Peek() + " element found");
						}
					}
					else
						Analyzer.Errors.Add("Unexpected value element found");

					Analyzer.RepetitionsStack.Push(intValue);
					break;
				case "FanStop":

					// Fan start and stop are allowed only at top level, meaning no Repeat or
					// Randomize is open. A second start without a stop, or a stop without a start,
					// is reported instead of toggling the flag.
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("Fan Stop cannot be placed in a loop. Please remove it.");
					else
					{
						// Fan check check if it is stopped but was already off
						if (Analyzer.EnvFanActive) Analyzer.EnvFanActive = false;
						else
							Analyzer.Errors.Add("Fan Stopped but was already OFF");
					}
					break;
				case "FanStart":
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("Fan Start cannot be placed in a loop. Please remove it.");
					else
					{
						// Fan check check if it is already started
						if (!Analyzer.EnvFanActive) Analyzer.EnvFanActive = true;
						else
							Analyzer.Errors.Add("Fan Started but was already ON");
					}
					break;
				case "AuxStop":
					// Unlike the other devices, the Aux toggles do not check NodeStack. They are
					// allowed inside loops, and only the on/off state is checked.
					if (Analyzer.EnvAuxActive) Analyzer.EnvAuxActive = false;
					else
						Analyzer.Errors.Add("Aux Stopped but was already OFF");
					break;
				case "AuxStart":
					if (!Analyzer.EnvAuxActive) Analyzer.EnvAuxActive = true;
					else
						Analyzer.Errors.Add("Aux Started but was already ON");
					break;
				case "VisibleLightStart":
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("Visible Light Start cannot be placed in a loop. Please remove it.");
					else
					{
						// Visible Light check check if it is already started
						if (!Analyzer.EnvVisActive)
						{
							// Check also Type because probably it will be an object not the final type!
							var vis = 0;
							// Intensity must be between 0 and 100 inclusive. If it is out of
							// range, EnvVisActive stays false, so a later VisibleLightStop also
							// reports "already OFF".
							vis = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));

							if (vis < 0 || vis > 100)
								Analyzer.Errors.Add("Environment Visible Light Intensity out of range: " + vis);
							else
								Analyzer.EnvVisActive = true;
						}
						else
							Analyzer.Errors.Add("Visible Light started but was already ON");
					}
					break;
				case "VisibleLightStop":
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("Visible Light Stop cannot be placed in a loop. Please remove it.");
					else
					{
						// Visible check check if it is already started
						if (Analyzer.EnvVisActive) Analyzer.EnvVisActive = false;
						else
							Analyzer.Errors.Add("Visible light stopped but was already OFF");
					}
					break;
				case "IRLightStart":
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("IR Light Start cannot be placed in a loop. Please remove it.");
					else
					{
						// IR check check if it is already started
						if (!Analyzer.EnvIRActive)
						{
							var ir = 0;
							// This uses the same rule as visible light: intensity must be between
							// 0 and 100, and on an error the IR flag is left off.
							ir = Convert.ToInt32(arg.Location.GetType().GetProperty("Intensity").GetValue(arg.Location));
							if (ir < 0 || ir > 100)
								Analyzer.Errors.Add("Environment IR Intensity out of range: " + ir);
							else
								Analyzer.EnvIRActive = true;
						}
						else
							Analyzer.Errors.Add("IR Light started but was already ON");
					}
					break;
				case "IRLightStop":
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("IR Light Stop cannot be placed in a loop. Please remove it.");
					else
					{
						// IR check check if it is already started
						if (Analyzer.EnvIRActive) Analyzer.EnvIRActive = false;
						else
							Analyzer.Errors.Add("IR Stopped but was already OFF");
					}
					break;

				case "WhiteNoiseStart":
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("White Noise Start cannot be placed in a loop. Please remove it.");
					else
					{
						// WhiteNoise check check if it is already started
						if (!Analyzer.EnvWNActive)
						{
							var wn = 0;
							// The background noise amplitude must be between 62 and 120. Only a
							// valid amplitude is stored in EnvWNAmplitude, which pulse white noise
							// levels are later compared against.
							wn = Convert.ToInt32(arg.Location.GetType().GetProperty("Amplitude").GetValue(arg.Location));
							if (wn < 62 || wn > 120)
								Analyzer.Errors.Add("Environment White Noise Amplitude out of range: " + wn);
							else
							{
								Analyzer.EnvWNAmplitude = wn;
								Analyzer.EnvWNActive = true;
							}
						}
						else
							Analyzer.Errors.Add("White Noise started but was already ON");
					}
					break;
				case "WhiteNoiseStop":
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("White Noise Stop cannot be placed in a loop. Please remove it.");
					else
					{
						// WhiteNoise check check if it is already started
						if (Analyzer.EnvWNActive) Analyzer.EnvWNActive = false;
						else
							Analyzer.Errors.Add("White Noise stopped but was already OFF");
					}
					break;
				case "StopAll":
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("Stop All element cannot be placed in a loop. Please remove it.");
					else
					{
						// Clears all five device flags at once and reports no error, even if a
						// device was already off. EnvWNAmplitude and RecordingActive are not
						// changed.
						Analyzer.EnvWNActive = false;
						Analyzer.EnvFanActive = false;
						Analyzer.EnvAuxActive = false;
						Analyzer.EnvVisActive = false;
						Analyzer.EnvIRActive = false;
					}
					break;

				case "WaitRandomRange":
					// Delays are not allowed directly inside a Randomize block, and the flag skips
					// all timing work in that case. Each check below uses break, which leaves only
					// the switch, so the highlight section after it still runs.
					var bWaitRandQuit = false;
					if (Analyzer.NodeStack.Count > 0)
					{
						if (Analyzer.NodeStack.Peek() == "Randomize")
						{
							Analyzer.Errors.Add("Delays cannot be placed in a Randomize block.");
							bWaitRandQuit = true;
						}
					}
					if (!bWaitRandQuit)
					{
						var intMinDelayRand = 0;
						var intMaxDelayRand = 0;
						intMinDelayRand = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMin").GetValue(arg.Location));
						intMaxDelayRand = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMax").GetValue(arg.Location));
						// Both bounds must be between 20 and 60000, and the maximum must be
						// strictly greater than the minimum. Only the first failed check is
						// reported, and nothing is added to the totals. Example: min 100 and max
						// 500 add 100 to TotalMinimumTime and 500 to TotalMaximumTime.
						if (intMinDelayRand < 20 || intMinDelayRand > 60000)
						{
							Analyzer.Errors.Add("Invalid Wait Random Minimum duration: " + intMinDelayRand);
							break;
						}

						if (intMaxDelayRand < 20 || intMaxDelayRand > 60000)
						{
							Analyzer.Errors.Add("Invalid Wait Random Maximum duration: " + intMaxDelayRand);
							break;
						}
						if (intMaxDelayRand <= intMinDelayRand)
						{
							Analyzer.Errors.Add("Invalid Wait Random duration, maximum lower than (or equal to) minimum");
							break;
						}
						else
						{
							Analyzer.TotalMinimumTime += intMinDelayRand;
							Analyzer.TotalMaximumTime += intMaxDelayRand;
						}
					}
					break;
				case "WaitRandomFromValues":
					var bWaitValuesQuit = false;
					if (Analyzer.NodeStack.Count > 0)
					{
						if (Analyzer.NodeStack.Peek() == "Randomize")
						{
							Analyzer.Errors.Add("Delays cannot be placed in a Randomize block.");
							bWaitValuesQuit = true;
						}
					}
					if (!bWaitValuesQuit)
					{
						// Read the five candidate delays
						var delayValues = new int[5];
						// Reads the properties Delay1 to Delay5 in that order into positions 0 to
						// 4.
						for (var i = 1; i < 6; i++)
							delayValues[i - 1] = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay" + i).GetValue(arg.Location));

						for (var i = 0; i < 5; i++)
						{
							// Each out-of-range delay gets its own error, so three bad values give
							// three messages.
							if (delayValues[i] < 20 || delayValues[i] > 60000)
								Analyzer.Errors.Add("Random delay from values contains out of range values: " + delayValues[i]);
						}

						// The smallest and largest of the five values are added whether or not
						// they passed the range check. Example: 100, 200, 300, 400 and 500 add 100
						// to the minimum total and 500 to the maximum total.
						Analyzer.TotalMinimumTime += delayValues.Min();
						Analyzer.TotalMaximumTime += delayValues.Max();
					}
					break;
				case "WaitExact":
					var bWaitQuit = false;
					if (Analyzer.NodeStack.Count > 0)
					{
						if (Analyzer.NodeStack.Peek() == "Randomize")
						{
							Analyzer.Errors.Add("Delays cannot be placed in a Randomize block.");
							bWaitQuit = true;
						}
					}
					if (!bWaitQuit)
					{
						var intDelay = 0;
						// An empty Delay leaves intDelay at 0, which then fails the 20 to 60000
						// check. A valid delay is added to both totals, because its length is
						// fixed.
						if (arg.Location.GetType().GetProperty("Delay").GetValue(arg.Location).ToString() != "")
							intDelay = Convert.ToInt32(arg.Location.GetType().GetProperty("Delay").GetValue(arg.Location));

						if (intDelay < 20 || intDelay > 60000)
							Analyzer.Errors.Add("Invalid Wait Exact duration: " + intDelay);
						else
						{
							Analyzer.TotalMaximumTime += intDelay;
							Analyzer.TotalMinimumTime += intDelay;
						}
					}
					break;
				// STATEMENT
				case "CommentStatement":
					// Don't analyze it!
					break;
				case "StepNameStatement":
					// A step name is accepted as long as it is not an empty string.
					if (arg.Location.GetType().GetProperty("StepName").GetValue(arg.Location).ToString() == "")
						Analyzer.Errors.Add("Step Name has no content");
					break;
				case "BlockStatement":
					// Don't analyze it!
					break;
				// The depth check runs before the push. With five blocks already open, a sixth
				// gets an error but is still pushed, so later nodes still see it as their parent.
				case "Randomize":

					// Limit loop levels to 5
					if (Analyzer.NodeStack.Count >= 5)
						Analyzer.Errors.Add("Nested repetitions are limited to " + 5 + " levels.");
					Analyzer.NodeStack.Push(t.Name);
					// The 0 pushed here takes the place of a repetition count, since a Randomize
					// has no count literal of its own.
					Analyzer.RepetitionsStack.Push(0);

					var intMinDelayRandom = 0;
					var intMaxDelayRandom = 0;
					// Here the maximum may equal the minimum, unlike in WaitRandomRange. On any
					// error, break leaves RandomMinTime and RandomMaxTime as they were set by an
					// earlier Randomize.
					intMinDelayRandom = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMinimum").GetValue(arg.Location));
					intMaxDelayRandom = Convert.ToInt32(arg.Location.GetType().GetProperty("DelayMaximum").GetValue(arg.Location));

					if (intMinDelayRandom < 20 || intMinDelayRandom > 60000)
					{
						Analyzer.Errors.Add("Invalid Wait Random Minimum duration: " + intMinDelayRandom);
						break;
					}

					if (intMaxDelayRandom < 20 || intMaxDelayRandom > 60000)
					{
						Analyzer.Errors.Add("Invalid Wait Random Maximum duration: " + intMaxDelayRandom);
						break;
					}
					if (intMaxDelayRandom < intMinDelayRandom)
					{
						Analyzer.Errors.Add("Invalid Wait Random duration, maximum lower than minimum");
						break;
					}
					else
					{
						Analyzer.RandomMinTime = intMinDelayRandom;
						Analyzer.RandomMaxTime = intMaxDelayRandom;
					}

					break;
				// Only the node name is pushed here. The repetition count comes from the Literal
				// child entered next, which checks that "Repeat" is on top of the stack.
				case "Repeat":

					// Check the nested repeats
					if (Analyzer.NodeStack.Count >= 5)
						Analyzer.Errors.Add("Nested loops (Repeat/Randomize) are limited to " + 5 + " levels.");

					// Check that it's not inside of Randomize
					if (Analyzer.NodeStack.Count > 0)
					{
						// Only the innermost open block is checked. A Repeat inside a Repeat that
						// is itself inside a Randomize is not reported by this check.
						if (Analyzer.NodeStack.Peek() == "Randomize")
							Analyzer.Errors.Add("REPEAT Loops are not allowed in RANDOMIZE blocks");
					}

					Analyzer.NodeStack.Push(t.Name);

					break;
				// Recording may start only at top level and only while it is off.
				case "RecordingStart":
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("Recording Start cannot be placed in a loop.");
					else
					{
						if (Analyzer.RecordingActive)
							Analyzer.Errors.Add("Recording started but was already ON");
						else
						{
							// REC check if it is already started
							var cw = Convert.ToInt32(arg.Location.GetType().GetProperty("CaptureWindow").GetValue(arg.Location));
							// The four window values are stored in Analyzer before they are
							// checked, so even rejected values are used later when stimulus
							// durations add RecCaptureWindow and RecPreRecordingWindow.
							var pp = Convert.ToInt32(arg.Location.GetType().GetProperty("Peak2Peak").GetValue(arg.Location));
							var pr = Convert.ToInt32(arg.Location.GetType().GetProperty("PreRecording").GetValue(arg.Location));
							var dt = Convert.ToInt32(arg.Location.GetType().GetProperty("DetectionTimeout").GetValue(arg.Location));

							Analyzer.RecCaptureWindow = cw;
							Analyzer.RecPeak2PeakWindow = pp;
							Analyzer.RecPreRecordingWindow = pr;
							Analyzer.RecDetectionTimeout = dt;

							// The accepted ranges are: capture window 200 to 500, peak to peak
							// MIN_PEAK_TO_PEAK to 200, pre-recording 0 to 500, and detection
							// timeout 100 to MAX_DETECTION_TIMEOUT. The first failure breaks out,
							// leaving RecordingActive false.
							if (cw < 200 || cw > 500)
							{
								Analyzer.Errors.Add("Recording Capture window time out of range: " + cw);
								break;
							}
							if (pp < MIN_PEAK_TO_PEAK || pp > 200)
							{
								Analyzer.Errors.Add("Recording peak to peak time out of range: " + pp);
								break;
							}
							if (pr < 0 || pr > 500)
							{
								Analyzer.Errors.Add("Recording pre-recording time out of range: " + pr);
								break;
							}
							if (dt < 100 || dt > MAX_DETECTION_TIMEOUT)
							{
								Analyzer.Errors.Add("Detection timeout out of range: " + dt);
								break;
							}

							Analyzer.RecordingActive = true;
							// Once set, RecordingHasBeenUsed stays true after RecordingStop.
							Analyzer.RecordingHasBeenUsed = true;
						}
					}
					break;
				case "RecordingStop":
					// Stopping follows the same top-level rule, and reports an error if no
					// recording is active.
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("Recording Stop cannot be placed in a loop.");
					else
					{
						if (Analyzer.RecordingActive)
							Analyzer.RecordingActive = false;
						else
							Analyzer.Errors.Add("Recording stopped but was already OFF");
					}
					break;
				case "PrepulsePulse":
					// Read timing values
					var PPTime = 0;
					var randQty = 0;
					// IsRandomized decides both where the element may sit and how its time is
					// counted: randomized elements are multiplied by Quantity, fixed ones are
					// counted once.
					var fRandomized = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
					var contentOK = false;

					// Is randomized but is not in a Randomize node
					if (fRandomized)
					{
						// A randomized element must be the direct child of a Randomize. A fixed
						// element must not be. A fixed element at top level or inside a Repeat
						// passes.
						if (Analyzer.NodeStack.Count > 0)
						{
							if (Analyzer.NodeStack.Peek() == "Randomize")
							{
								// Read Quantity value
								randQty = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
								// Quantity must be between 1 and 100, and only a valid quantity is
								// added to TotalRandEventsQuantity. randQty keeps the value that
								// was read even when it is rejected. When the element is outside a
								// Randomize, randQty stays 0, so its time contributions below are
								// multiplied by zero.
								if (randQty < 1 || randQty > 100)
									Analyzer.Errors.Add("Prepulse-Pulse Randomize quantity out of range: " + randQty);
								else
									Analyzer.TotalRandEventsQuantity += randQty;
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
					else
					{
						if (Analyzer.NodeStack.Count > 0)
						{
							if (Analyzer.NodeStack.Peek() == "Randomize")
							{
								Analyzer.Errors.Add("Not randomized Prepulse-Pulse found in a randomize block!");
							}
						}
					}

					// Pre pulse duration check
					PPTime = Convert.ToInt32(arg.Location.GetType().GetProperty("PPDuration").GetValue(arg.Location));
					// The prepulse slot counts its duration plus the capture and pre-recording
					// windows. Example: PPDuration 20, capture 300 and pre-recording 100 give 420.
					// With Quantity 10, 4200 is added to both totals.
					if (PPTime < 4 || PPTime > MAX_PULSE_DURATION)
						Analyzer.Errors.Add("Invalid PPI PrePulse duration: " + PPTime);
					else
					{
						PPTime += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;
						if (fRandomized)
						{
							Analyzer.TotalMinimumTime += PPTime * randQty;
							Analyzer.TotalMaximumTime += PPTime * randQty;
						}
						else
						{
							Analyzer.TotalMinimumTime += PPTime;
							Analyzer.TotalMaximumTime += PPTime;
						}
					}
					// Must have a Stimulus enabled
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPAirPuff").GetValue(arg.Location))) contentOK = true;
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPOut1").GetValue(arg.Location))) contentOK = true;
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPLight").GetValue(arg.Location))) contentOK = true;

					// White Noise amplitude check
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPWhiteNoise").GetValue(arg.Location)))
					{
						contentOK = true;
						// PPTime is reused from here on to hold amplitudes and frequencies, after
						// its duration has already been added to the totals.
						PPTime = Convert.ToInt32(arg.Location.GetType().GetProperty("PPWNAmplitude").GetValue(arg.Location));
						// An amplitude of 0 selects the background noise and is accepted only
						// while environment white noise is on. A non-zero amplitude must be
						// between 62 and 120.
						if (PPTime != 0) // Zero is mean background white noise
						{
							if (PPTime < 62 || PPTime > 120)
								Analyzer.Errors.Add("PPI PrepulsePulse White Noise amplitude out of range: " + PPTime);
						}
						else
						{
							if (!Analyzer.EnvWNActive)
								Analyzer.Errors.Add("PPI PrepulsePulse GPIAS without background White Noise");
						}
						// Compare Enviroment state
						if (Analyzer.EnvWNActive && PPTime != 0)
							if (PPTime <= Analyzer.EnvWNAmplitude)
								Analyzer.Errors.Add("PPI Prepulse White Noise lower than (or equal to) Environment White Noise");

					}
					// Sound amplitude and frequency check
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("PPSound").GetValue(arg.Location)))
					{
						contentOK = true;
						PPTime = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundAmplitude").GetValue(arg.Location));
						// Sound amplitude must be between 62 and 120, and sound frequency between
						// 100 and MAX_SND_FREQ. Each value is reported separately.
						if (PPTime < 62 || PPTime > 120)
							Analyzer.Errors.Add("PPI Prepulse Sound amplitude out of range: " + PPTime);

						PPTime = Convert.ToInt32(arg.Location.GetType().GetProperty("PPSoundFrequency").GetValue(arg.Location));
						if (PPTime < 100 || PPTime > MAX_SND_FREQ)
							Analyzer.Errors.Add("PPI Prepulse sound frequency out of range: " + PPTime);
					}

					if (!contentOK) Analyzer.Errors.Add("PPI Prepulse has no any stimulus enabled");

					// Inter pulse interval
					var intMinPulse = 0;
					var intMaxPulse = 0;
					intMinPulse = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMin").GetValue(arg.Location));
					intMaxPulse = Convert.ToInt32(arg.Location.GetType().GetProperty("IntervalMax").GetValue(arg.Location));
					var bErrorFound = false;
					var sError = "";
					// The interval bounds must each be between 6 and MAX_IPI, and the maximum may
					// not be below the minimum. The else-if chain keeps only the first problem, so
					// just one interval error is added.
					if (intMinPulse < 6 || intMinPulse > MAX_IPI)
					{
						bErrorFound = true; sError = "PPI min interval out of range: " + intMinPulse;
					}
					else if (intMaxPulse < 6 || intMaxPulse > MAX_IPI)
					{
						bErrorFound = true; sError = "PPI max interval out of range: " + intMaxPulse;
					}
					else if (intMaxPulse < intMinPulse)
					{
						bErrorFound = true; sError = "PPI max interval lower than min interval: " + intMaxPulse + " - " + intMinPulse;
					}

					if (bErrorFound)
						Analyzer.Errors.Add(sError);
					else
					{
						// A valid interval adds its minimum to TotalMinimumTime and its maximum to
						// TotalMaximumTime, each multiplied by the quantity when the element is
						// randomized. Example: 30 to 100 with Quantity 10 adds 300 and 1000.
						if (fRandomized)
						{
							Analyzer.TotalMinimumTime += intMinPulse * randQty;
							Analyzer.TotalMaximumTime += intMaxPulse * randQty;
						}
						else
						{
							Analyzer.TotalMinimumTime += intMinPulse;
							Analyzer.TotalMaximumTime += intMaxPulse;
						}
					}
					// The flag is reset so that the pulse half needs its own enabled stimulus,
					// separate from the prepulse.
					contentOK = false;
					// Pulse duration check
					PPTime = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
					// Pulse duration adds no recording windows. A full fixed element with
					// PPDuration 20, windows 300 and 100, interval 30 to 100 and Duration 40 adds
					// 490 to the minimum total and 560 to the maximum total.
					if (PPTime < 4 || PPTime > MAX_PULSE_DURATION)
						Analyzer.Errors.Add("PPI Pulse duration out of range: " + PPTime);
					else
					{
						if (fRandomized)
						{
							Analyzer.TotalMinimumTime += PPTime * randQty;
							Analyzer.TotalMaximumTime += PPTime * randQty;
						}
						else
						{
							Analyzer.TotalMinimumTime += PPTime;
							Analyzer.TotalMaximumTime += PPTime;
						}
					}
					// Must have a Stimulus enabled
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location))) contentOK = true;
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location))) contentOK = true;
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location))) contentOK = true;
					// White Noise amplitude check
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
					{
						contentOK = true;
						// Pulse white noise has no zero-means-background option, so 0 falls
						// outside 62 to 120. When environment noise is on, the pulse level must
						// also be higher than it.
						PPTime = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));

						if (PPTime < 62 || PPTime > 120)
							Analyzer.Errors.Add("PPI Pulse White Noise amplitude out of range:" + PPTime);

						// Compare Enviroment state
						if (Analyzer.EnvWNActive)
							if (PPTime <= Analyzer.EnvWNAmplitude)
								Analyzer.Errors.Add("PPI Pulse White Noise lower than (or equal to) Environment White Noise");
					}
					// Sound amplitude and frequency check
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
					{
						contentOK = true;
						PPTime = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
						if (PPTime < 62 || PPTime > 120)
							Analyzer.Errors.Add("PPI Pulse sound amplitude out of range");

						PPTime = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
						if (PPTime < 100 || PPTime > MAX_SND_FREQ)
							Analyzer.Errors.Add("PPI Pulse sound frequency out of range");
					}

					// This pulse check runs even if the prepulse check already reported that no
					// stimulus was enabled.
					if (!contentOK) Analyzer.Errors.Add("PPI Pulse has no any stimulus enabled");
					break;
				case "PulseAlone":
					// Read timing values
					var PATime = 0;
					// Pulse Alone uses the same placement and quantity rules as PrepulsePulse, but
					// has no prepulse part and no interval.
					var fRandomizedPA = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));
					var bPAOK = false;
					var randPAQty = 0;

					// Is randomized but is not in a Randomize node
					if (fRandomizedPA)
					{
						if (Analyzer.NodeStack.Count > 0)
						{
							if (Analyzer.NodeStack.Peek() == "Randomize")
							{
								// Read Quantity value
								randPAQty = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
								if (randPAQty < 1 || randPAQty > 100)
									Analyzer.Errors.Add("Pulse Alone Randomize quantity out of range: " + randPAQty);
								else
									Analyzer.TotalRandEventsQuantity += randPAQty;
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

					// Duration check
					PATime = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
					// The duration, plus the capture and pre-recording windows, is added once or
					// multiplied by the quantity. Example: 40 + 300 + 100 = 440, and with Quantity
					// 5 this adds 2200 to both totals.
					if (PATime < 4 || PATime > MAX_PULSE_DURATION)
						Analyzer.Errors.Add("Invalid Pulse Alone duration: " + PATime);
					else
					{
						PATime += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;
						if (fRandomizedPA)
						{
							Analyzer.TotalMinimumTime += PATime * randPAQty;
							Analyzer.TotalMaximumTime += PATime * randPAQty;
						}
						else
						{
							Analyzer.TotalMinimumTime += PATime;
							Analyzer.TotalMaximumTime += PATime;
						}
					}
					// Must have a Stimulus enabled
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location))) bPAOK = true;
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location))) bPAOK = true;
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location))) bPAOK = true;

					// White Noise amplitude check
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
					{
						bPAOK = true;
						PATime = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));

						// Pulse Alone white noise, like the pulse in PrepulsePulse, must be
						// between 62 and 120 and higher than any active background noise.
						if (PATime < 62 || PATime > 120)
							Analyzer.Errors.Add("Pulse Alone White Noise amplitude out of range:" + PATime);

						// Compare Enviroment state
						if (Analyzer.EnvWNActive)
							if (PATime <= Analyzer.EnvWNAmplitude)
								Analyzer.Errors.Add("Pulse Alone White Noise lower than (or equal to) Environment White Noise");
					}
					// Sound amplitude and frequency check
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
					{
						bPAOK = true;
						PATime = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
						if (PATime < 62 || PATime > 120)
							Analyzer.Errors.Add("Pulse Alone sound amplitude out of range: " + PATime);

						PATime = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));

						if (PATime < 100 || PATime > MAX_SND_FREQ)
							Analyzer.Errors.Add("Pulse Alone sound frequency out of range: " + PATime);
					}

					if (!bPAOK) Analyzer.Errors.Add("Pulse Alone has no any stimulus enabled");
					break;

				case "PrePulseAlone":
					// Read timing values
					var PPATime = 0;
					var bStimQuit = false;
					var randQtyQQ = 0;
					// PrePulse Alone uses the same placement, quantity and duration rules as Pulse
					// Alone, and the same zero-means-background white noise rule as the
					// PrepulsePulse prepulse.
					var fRandomizedPPA = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));

					// Is randomized but is not in a Randomize node
					if (fRandomizedPPA)
					{
						if (Analyzer.NodeStack.Count > 0) 
						{ 
							if (Analyzer.NodeStack.Peek() == "Randomize")
							{
								// Read Quantity value
								randQtyQQ = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
								if (randQtyQQ < 1 || randQtyQQ > 100)
									Analyzer.Errors.Add("PrePulse Alone Randomize quantity out of range: " + randQtyQQ);
								else
									Analyzer.TotalRandEventsQuantity += randQtyQQ;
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

					// Time check
					PPATime = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
					if (PPATime < 4 || PPATime > MAX_PULSE_DURATION)
						Analyzer.Errors.Add("Invalid PrePulse Alone duration: " + PPATime);
					else
					{
						PPATime += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;
						if (fRandomizedPPA)
						{
							Analyzer.TotalMinimumTime += PPATime * randQtyQQ;
							Analyzer.TotalMaximumTime += PPATime * randQtyQQ;
						}
						else
						{
							Analyzer.TotalMinimumTime += PPATime;
							Analyzer.TotalMaximumTime += PPATime;
						}
					}
					// Must have a Stimulus enabled
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("AirPuff").GetValue(arg.Location))) bStimQuit = true;
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Out1").GetValue(arg.Location))) bStimQuit = true;
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Light").GetValue(arg.Location))) bStimQuit = true;

					// White Noise amplitude check
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("WhiteNoise").GetValue(arg.Location)))
					{
						bStimQuit = true;
						PPATime = Convert.ToInt32(arg.Location.GetType().GetProperty("WNAmplitude").GetValue(arg.Location));
						// An amplitude of 0 selects the background noise and is accepted only when
						// environment white noise is active. Any other value must be between 62
						// and 120, and higher than the environment level while the environment
						// noise is on.
						if (PPATime != 0) // Zero is mean background white noise
						{
							if (PPATime < 62 || PPATime > 120)
								Analyzer.Errors.Add("PrePulse Alone White Noise amplitude out of range:" + PPATime);
						}
						else
						{
							if (!Analyzer.EnvWNActive)
								Analyzer.Errors.Add("PPI Prepulse GPIAS without background White Noise");
						}
						// Compare Enviroment state
						if (Analyzer.EnvWNActive && PPATime != 0)
							if (PPATime <= Analyzer.EnvWNAmplitude)
								Analyzer.Errors.Add("PrePulse Alone White Noise lower than (or equal to) Environment White Noise");
					}
					// Sound amplitude and frequency check
					if (Convert.ToBoolean(arg.Location.GetType().GetProperty("Sound").GetValue(arg.Location)))
					{
						bStimQuit = true;
						PPATime = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundAmplitude").GetValue(arg.Location));
						if (PPATime < 62 || PPATime > 120)
							Analyzer.Errors.Add("PrePulse Alone sound amplitude out of range: " + PPATime);

						PPATime = Convert.ToInt32(arg.Location.GetType().GetProperty("SoundFrequency").GetValue(arg.Location));
						if (PPATime < 100 || PPATime > MAX_SND_FREQ)
							Analyzer.Errors.Add("PrePulse Alone sound frequency out of range: " + PPATime);
					}

					if (!bStimQuit) Analyzer.Errors.Add("PrePulse Alone has no any stimulus enabled");
					break;
				case "NoStimulus":
					// Read timing values
					var randQtyNS = 0;
					var intDNS = 0;
					// No Stimulus follows the same placement and quantity rules, but needs no
					// enabled stimulus. It only adds time.
					var fRandomizedNS = Convert.ToBoolean(arg.Location.GetType().GetProperty("IsRandomized").GetValue(arg.Location));

					// Is randomized but is not in a Randomize node
					if (fRandomizedNS)
					{
						if (Analyzer.NodeStack.Count > 0)
						{
							if (Analyzer.NodeStack.Peek() == "Randomize")
							{
								// Read Quantity value
								randQtyNS = Convert.ToInt32(arg.Location.GetType().GetProperty("Quantity").GetValue(arg.Location));
								if (randQtyNS < 1 || randQtyNS > 100)
									Analyzer.Errors.Add("No Stimulus Randomize quantity out of range: " + randQtyNS);
								else
									Analyzer.TotalRandEventsQuantity += randQtyNS;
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

					intDNS = Convert.ToInt32(arg.Location.GetType().GetProperty("Duration").GetValue(arg.Location));
					// An invalid duration breaks out at once, so nothing is added to the totals. A
					// valid one counts as duration plus the capture and pre-recording windows,
					// multiplied by the quantity when randomized.
					if (intDNS < 4 || intDNS > MAX_PULSE_DURATION)
					{
						Analyzer.Errors.Add("Invalid No Stimulus duration: " + intDNS);
						break;
					}
					else
					{
						intDNS += Analyzer.RecCaptureWindow + Analyzer.RecPreRecordingWindow;
						if (fRandomizedNS)
						{
							Analyzer.TotalMinimumTime += intDNS * randQtyNS;
							Analyzer.TotalMaximumTime += intDNS * randQtyNS;
						}
						else
						{
							Analyzer.TotalMinimumTime += intDNS;
							Analyzer.TotalMaximumTime += intDNS;
						}
					}
					break;
				case "ProtocolEnd":
					// The end marker counts only at top level. Inside a loop, EndExists stays
					// unset.
					if (Analyzer.NodeStack.Count > 0)
						Analyzer.Errors.Add("Protocol End command cannot be placed in a loop. Please remove it.");
					else
						Analyzer.EndExists = true;
					break;
				//------------------------------------------------------------------------------
				// Functions
				case "FunctionDeclaration":
					// Specific main block check for "main" Function Declaration and other function types
					if (arg.Location.GetType().GetProperty("Name").GetValue(arg.Location).ToString() == "main")
					{
						if (!Analyzer.MainExists)
							Analyzer.MainExists = true;
						else
							Analyzer.Errors.Add("START block found more than once");
					}
					else
					{
						Analyzer.Errors.Add("Unexpected " + t.Name + " function found");
					}
					break;

				default:
					// Node types with no case here are only logged. They add no error and leave
					// all Analyzer state unchanged.
					WriteToConsole("[Engine_EnterVerifyNode] !!!!!!!!! To be defined: " + t.Name);
					break;
			}
			#endregion

			#region Syntax Node Highlight			
			//------------------------------------------------------------------------------
			// Set syntax highlight - Stops when ENTER NODE TYPE ------------------------------------------------------------------------------
			// Check for Debugger step settings			
			if (IsHighlightStep)
			{
				// Highlighting runs only when IsHighlightStep is set, and only for statement
				// nodes. Literals and other non-statement nodes are skipped.
				if (arg.Location != null && arg.Location is Statement) // If it is a step...
				{
					System.Windows.Controls.Control editor = null;
					// Dispatcher.Invoke runs the lambda on the window's dispatcher thread and
					// waits for it to finish, so editor has been assigned by the time it is tested
					// afterwards. A failure while finding or highlighting is logged instead of
					// being thrown.
					Dispatcher.Invoke(() =>
					{
						try
						{
							// Find the corresponding editor
							editor = Editor.FindEditorFor(arg.Location);
							if (editor != null)
							{
								Editor.Highlight(editor, null);
							}
						}
						catch (Exception ex)
						{
							WriteToConsole("[Engine_EnterVerifyNode] Error: " + ex.Message);
							WriteToConsole("[Engine_EnterVerifyNode] " + ex.StackTrace);
						}
					});

					if (editor != null)
					{
						// The highlight stays visible for about one millisecond on this thread
						// before a second dispatcher call clears it. The clear is skipped when no
						// editor was found.
						Thread.Sleep(1);

						// Clear highlight
						Dispatcher.Invoke(() =>
						{
							Editor.ClearHighlight();
						});
					}
				}
			}
			//------------------------------------------------------------------------------
			#endregion
		}
	}
}
