/*
 * Holds static settings and nested helper types for the main window, which is a partial class
 * spread over several files. Video code reads and changes the per-cubicle idle lights through
 * CubicleLightsAdapter, which stores the values in window fields and refuses changes while a
 * protocol runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using Fluent;
using MahApps.Metro.Controls;
using ScratchNet;
using StartlePPI.Video;

#nullable disable

namespace StartlePPI
{
    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, IRibbonWindow
    {
        private static bool blnIgnoreFirstTimeThresholdsRecalc = true;
        /// <summary>
        /// Four entries, the same count as the cubicle indices 0–3 that IsCubicleConnected accepts.
        /// </summary>
        internal static readonly bool[] PcmSoundGenerator = new bool[4];

        private static readonly int intPlotPointsPerSeconds = 1000;

        /// <summary>
        /// Evaluates to 3.0 / (1000 * 3) = 0.001, which equals 1 / intPlotPointsPerSeconds.
        /// </summary>
        private static readonly double dblPlotResolution = 3.0/(intPlotPointsPerSeconds*3);

        /// <summary>
        ///     Dependency Property Key for the TitleBar
        /// </summary>
        private static readonly DependencyPropertyKey TitleBarPropertyKey = DependencyProperty.RegisterReadOnly(
            "TitleBar",
            typeof(RibbonTitleBar),
            typeof(MetroWindow),
            new PropertyMetadata());

        /// <summary>
        ///     Identifies the TitleBar dependency property
        /// </summary>
        public static readonly DependencyProperty TitleBarProperty = TitleBarPropertyKey.DependencyProperty;

        /// <summary>
        ///     Compares statements by reference instead of by value.
        /// </summary>
        private sealed class NeRefComparer : IEqualityComparer<Statement>
        {
            /// <summary>
            /// Two distinct Statement objects with equal content count as different keys.
            /// RuntimeHelpers.GetHashCode gives the identity hash even if Statement overrides
            /// GetHashCode, which keeps it consistent with ReferenceEquals.
            /// </summary>
            public bool Equals(Statement first, Statement second)
            {
                return ReferenceEquals(first, second);
            }

            public int GetHashCode(Statement statement)
            {
                return RuntimeHelpers.GetHashCode(statement);
            }
        }

        /// <summary>
        /// Pairs a text with a lower and an upper bound in milliseconds.
        /// </summary>
        private sealed class NextEvtResult
        {
            public string Text;
            public long MinMs;
            public long MaxMs;
        }

        /// <summary>
        ///     Gives the video part access to the idle lights of the cubicles.
        /// </summary>
        private sealed class CubicleLightsAdapter : ICubicleLights
        {
            private readonly MainWindow _w;

            public CubicleLightsAdapter(MainWindow w)
            {
                _w = w;
            }

            public bool IsRunActive => _w.IsProtocolRunning;

            public bool IsCubicleConnected(int cubicle)
            {
                // An index outside 0–3 returns false instead of throwing; the other adapter
                // members index the window arrays without this check.
                return cubicle >= 0 && cubicle < 4 && _w.blnCubicleconnected[cubicle];
            }

            public int GetBoardIrDefault(int cubicle)
            {
                return _w._boardIrDefaultPct[cubicle];
            }

            public void GetLights(int cubicle, out int irPct, out int visPct)
            {
                irPct = _w._idleIrPct[cubicle];
                visPct = _w._idleVisPct[cubicle];
            }

            public void SetLights(int cubicle, int irPct, int visPct)
            {
                // Requests made during a run are dropped, not queued, so the stored idle values
                // stay unchanged.
                if (_w.IsProtocolRunning)
                {
                    return;
                }

                // Both values are clamped to 0–100; for example, irPct 120 and visPct -5 are
                // stored as 100 and 0.
                _w._idleIrPct[cubicle] = Math.Max(0, Math.Min(100, irPct));
                _w._idleVisPct[cubicle] = Math.Max(0, Math.Min(100, visPct));
                // The flag and the stored values are set before FlushIdleLightsSoon is called,
                // because that call receives only the cubicle index.
                _w._idleLightsPending[cubicle] = true;
                _w.FlushIdleLightsSoon(cubicle);
            }
        }

        public enum MessageType
        {
            Notice,
            Warning,
            Error
        }

        /// <summary>
        /// Marks a position as a block plus an index within it, together with the owning statement.
        /// </summary>
        private struct NextEvtPos
        {
            public BlockStatement Block;
            public int Index;
            public Statement Owner;
        }

        private enum RxState
        {
            WaitSTX,
            WaitLenH,
            WaitLenL,
            WaitPayload,
            WaitETX
        }
    }
}
