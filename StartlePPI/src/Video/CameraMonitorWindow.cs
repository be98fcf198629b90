/*
 * Hosts one live-preview window for four cubicle cameras, with every control built in code: a
 * toolbar of show buttons, C1..C4 checkboxes and layout options, a grid of four prebuilt tiles, an
 * action bar and a message log. Capture callbacks from the VideoManager channels hand in grey
 * frames, which are copied into each tile's WriteableBitmap on the UI thread before the buffer is
 * released with PreviewConsumed. A 500 ms timer refreshes each tile's title, status, recording
 * LED, buttons and light combos from the channel and from VideoManager.Lights. The _loading flag
 * stays true until LoadOptions has applied the stored options, so the checkbox and combo events
 * raised during construction neither rebuild the layout nor write settings. Closing saves the
 * options, and Closed stops the timer, unsubscribes, detaches the previews and clears the single
 * instance.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using StartlePPI.Classes;

namespace StartlePPI.Video
{
    /// <summary>
    /// "Cameras" — a window that shows the cameras of the session, one per cubicle, with live preview,
    /// buttons to replace the camera, open its properties dialog and remove it, the cubicle lights
    /// (outside the protocol) and a small status (frame size, measured fps, frames received, clips saved,
    /// last error).
    ///
    /// Checkboxes C1..C4 (each cubicle) show or hide a camera; the layout takes all the available space:
    /// Auto chooses the arrangement with the largest images for the window shape (and re-arranges when
    /// the window is resized), or it can be fixed to grid / single column / single row. "Compact" removes
    /// the per-camera bars, the action bar, the status lines and the log, leaving only the pictures.
    /// The options, always-on-top and the window position are remembered in section [CamerasWindow].
    /// </summary>
    public sealed class CameraMonitorWindow : Window
    {
        // ---------------- single instance ----------------

        private static CameraMonitorWindow _instance;

        /// <summary>
        /// Every Read and IniFile.WriteValue call in the window uses this section name, so renaming
        /// it means previously stored options are no longer found.
        /// </summary>
        private const string IniSection = "CamerasWindow";
        /// <summary>
        /// Used only by BestGrid, and only when Compact is off, as the height taken off each row
        /// before the image is fitted.
        /// </summary>
        private const double HeaderHeight = 48;   // approximate height of one tile's header + status (for sizing)

        /// <summary>Shows the single Cameras window — bringing the open one forward — at the right place
        /// and on top (the always-on-top state comes from its own settings).</summary>
        public static void ShowSingle(Window owner)
        {
            // The first call creates and shows the window, and the Closed handler sets _instance
            // back to null, so a call made after closing builds a new window.
            if (_instance == null)
            {
                _instance = new CameraMonitorWindow();
                // Owner is set before Show so the CenterOwner start position has a window to
                // centre on; a null owner leaves the window unowned.
                if (owner != null) _instance.Owner = owner;
                _instance.Show();
                return;
            }
            // A repeated call only restores a minimised window and activates it; the owner
            // argument is not used then.
            if (_instance.WindowState == WindowState.Minimized) _instance.WindowState = WindowState.Normal;
            _instance.Activate();
        }

        // ---------------- controls ----------------

        private DockPanel _bottomBar;
        /// <summary>
        /// The third and fourth root rows: _rowBar is Auto and shrinks when the action bar is
        /// collapsed, while _rowLog has a fixed height that ApplyCompact sets to zero.
        /// </summary>
        private RowDefinition _rowBar;
        private RowDefinition _rowLog;
        /// <summary>
        /// Drives RefreshStatus every 500 ms; it is stopped in the Closed handler.
        /// </summary>
        private readonly DispatcherTimer _timer;

        /// <summary>
        /// Indexed 0..3 by cubicle; all four tiles are built once in the constructor, and
        /// RebuildLayout only re-parents their Root borders into _tilesGrid.
        /// </summary>
        private readonly Tile[] _tiles = new Tile[4];
        /// <summary>
        /// Mirrors the C1..C4 checkboxes and is what RebuildLayout, UpdatePreviewEnable and
        /// SaveOptions read.
        /// </summary>
        private readonly bool[] _visible = new bool[4];
        private readonly CheckBox[] _chkCubicle = new CheckBox[4];
        /// <summary>
        /// Capped at 300 entries by VideoManager_Message.
        /// </summary>
        private readonly ListBox _log = new ListBox();
        /// <summary>
        /// Receives the visible tiles; its rows and columns are recreated on every RebuildLayout.
        /// </summary>
        private readonly Grid _tilesGrid = new Grid { Margin = new Thickness(2) };
        private readonly ComboBox _cboLayout = new ComboBox { Width = 90, Margin = new Thickness(4, 0, 10, 0) };
        private readonly CheckBox _chkCompact = new CheckBox
        {
            Content = "Compact", Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Show only the images (no buttons, status and log)"
        };
        private readonly CheckBox _chkTopmost = new CheckBox
        {
            Content = "Always on top", VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Keep this window over the main window"
        };
        /// <summary>
        /// Sits in the same cell as _tilesGrid and is shown only while no cubicle is ticked.
        /// </summary>
        private readonly TextBlock _txtNone = new TextBlock
        {
            Text = "No camera selected: tick a cubicle above.", Foreground = Brushes.DimGray,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// True from construction until LoadOptions has finished, so that handlers fired by setting
        /// the loaded values return early.
        /// </summary>
        private bool _loading = true;

        /// <summary>
        /// The values 0..3 match the order of the Layout combo items and the stored Layout number,
        /// so all three must stay in the same order.
        /// </summary>
        private enum LayoutMode { Auto, Grid, Column, Row }

        /// <summary>
        /// Private so that windows are created only through ShowSingle.
        /// </summary>
        private CameraMonitorWindow()
        {
            Title = "Cameras";
            Width = 1000;
            Height = 760;
            MinWidth = 200;
            MinHeight = 160;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.WhiteSmoke;
            ShowInTaskbar = true;

            // ---- layout: [toolbar][tiles][actions][log] ----
            var root = new Grid();
            // Root rows: toolbar (Auto), tiles (takes the rest), action bar (Auto) and log (110
            // px).
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _rowBar = new RowDefinition { Height = GridLength.Auto };
            _rowLog = new RowDefinition { Height = new GridLength(110) };
            root.RowDefinitions.Add(_rowBar);
            root.RowDefinitions.Add(_rowLog);

            // ---- top toolbar (show buttons + show checkboxes + layout) ----
            var bar = new WrapPanel { Margin = new Thickness(6, 3, 6, 1) };
            bar.Children.Add(new TextBlock
            {
                Text = "Show:", VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            // Each button calls ShowFirst with its own count; for example, the 2 button ticks C1
            // and C2 and unticks C3 and C4.
            foreach (int n in new[] { 1, 2, 4 })
            {
                int count = n;
                var b = new Button
                {
                    Content = n.ToString(CultureInfo.InvariantCulture), MinWidth = 26,
                    Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 0, 3, 0),
                    ToolTip = "Show the first " + n + " camera(s)"
                };
                b.Click += (s, e) => ShowFirst(count);
                bar.Children.Add(b);
            }
            bar.Children.Add(new Border { Width = 8 });
            for (int i = 0; i < 4; i++)
            {
                // The index is copied because the lambdas would otherwise capture the shared loop
                // variable, which is 4 once the loop ends.
                int idx = i;
                var c = new CheckBox
                {
                    Content = "C" + (i + 1).ToString(CultureInfo.InvariantCulture),
                    Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Show the camera of cubicle " + (i + 1)
                };
                // Ticking or unticking a cubicle goes through SetVisible, which updates preview,
                // layout and options.
                c.Checked += (s, e) => SetVisible(idx, true);
                c.Unchecked += (s, e) => SetVisible(idx, false);
                _chkCubicle[i] = c;
                bar.Children.Add(c);
            }
            bar.Children.Add(new TextBlock
            {
                Text = "Layout:", VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            });
            _cboLayout.Items.Add("Auto");
            _cboLayout.Items.Add("Grid");
            _cboLayout.Items.Add("Column");
            _cboLayout.Items.Add("Row");
            _cboLayout.ToolTip = "Auto: grid, column or row according to the window shape";
            // While _loading is true, both RebuildLayout and SaveOptions return at once, so the
            // selection made by LoadOptions has no effect until the explicit RebuildLayout call.
            _cboLayout.SelectionChanged += (s, e) => { RebuildLayout(); SaveOptions(); };
            bar.Children.Add(_cboLayout);
            // Both states call the same method, which reads the checkbox itself.
            _chkCompact.Checked += (s, e) => ApplyCompact();
            _chkCompact.Unchecked += (s, e) => ApplyCompact();
            bar.Children.Add(_chkCompact);
            // Topmost is applied as soon as the box changes, and the change is stored.
            _chkTopmost.Checked += (s, e) => { Topmost = true; SaveOptions(); };
            _chkTopmost.Unchecked += (s, e) => { Topmost = false; SaveOptions(); };
            bar.Children.Add(_chkTopmost);

            Grid.SetRow(bar, 0);
            root.Children.Add(bar);

            // ---- tiles grid ----
            for (int i = 0; i < 4; i++) BuildTile(i);
            // _txtNone and _tilesGrid share one cell; when nothing is visible the grid is empty,
            // so only the message shows.
            var tileHolder = new Grid();
            tileHolder.Children.Add(_txtNone);
            tileHolder.Children.Add(_tilesGrid);
            Grid.SetRow(tileHolder, 1);
            root.Children.Add(tileHolder);

            // ---- action bar ----
            _bottomBar = new DockPanel { Margin = new Thickness(6, 2, 6, 2), LastChildFill = true };
            var btnFolder = new Button
            {
                Content = "Open video folder",
                Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0)
            };
            btnFolder.Click += (s, e) => OpenFolder();
            DockPanel.SetDock(btnFolder, Dock.Right);
            _bottomBar.Children.Add(btnFolder);
            var info = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.DimGray,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The hint is replaced by the initialisation error in red when video is unavailable.
            info.Text = VideoManager.Available
                ? "Clips are saved automatically for each stimulus (pre-recording + stimulus + recording window). Settings: StartlePPI.config, section [Video]."
                : "VIDEO NOT AVAILABLE: " + (VideoManager.InitError ?? "unknown error");
            if (!VideoManager.Available) info.Foreground = Brushes.Firebrick;
            _bottomBar.Children.Add(info);
            Grid.SetRow(_bottomBar, 2);
            root.Children.Add(_bottomBar);

            // ---- log ----
            _log.FontFamily = new FontFamily("Consolas");
            _log.FontSize = 11;
            _log.Margin = new Thickness(6, 0, 6, 6);
            Grid.SetRow(_log, 3);
            root.Children.Add(_log);
            // Pre-fills the log with messages VideoManager reported before the window opened.
            foreach (string m in VideoManager.RecentMessages) _log.Items.Add(m);
            ScrollLogToEnd();

            Content = root;

            // ---- options ----
            LoadOptions();
            // _loading is cleared only after LoadOptions, so the events it raised were ignored;
            // ApplyCompact and RebuildLayout are then called directly to apply the loaded state
            // once.
            _loading = false;
            ApplyCompact();
            RebuildLayout();

            // ---- events & timer ----
            VideoManager.Message += VideoManager_Message;
            // Attached after the options are loaded, because SetVisible skipped
            // UpdatePreviewEnable during loading and the stored visibility must now decide which
            // previews run.
            AttachPreviews();
            // Background priority runs each tick after pending input and rendering work.
            _timer = new DispatcherTimer(DispatcherPriority.Background);
            _timer.Interval = TimeSpan.FromMilliseconds(500);
            _timer.Tick += (s, e) => RefreshStatus();
            _timer.Start();
            // Fills titles and statuses immediately instead of after the first 500 ms tick.
            RefreshStatus();

            // Only Auto depends on the window shape; the fixed layouts keep their arrangement on
            // resize.
            SizeChanged += (s, e) => { if (CurrentLayout() == LayoutMode.Auto) RebuildLayout(); };
            // Options are saved on Closing, while the window is still loaded, so that SaveOptions
            // also stores its position and size.
            Closing += (s, e) => SaveOptions();
            Closed += CameraMonitorWindow_Closed;
        }

        /// <summary>One camera tile: a header bar (recording LED, source selector, properties, remove), the
        /// preview area (black, image scaled uniformly) and a status line.</summary>
        private sealed class Tile
        {
            /// <summary>
            /// Cubicle index 0..3, used for the lights calls.
            /// </summary>
            public int Index;
            public Border Root;
            public DockPanel Header;
            public Image Image;
            /// <summary>
            /// Created on the first frame and recreated whenever the frame size changes; it is
            /// cleared when the camera is no longer open.
            /// </summary>
            public WriteableBitmap Bitmap;
            public TextBlock Title, Status, Badge;
            public Ellipse RecLed;
            public Button BtnSelect, BtnProps, BtnRemove;
            public ComboBox CboIr, CboVis;   // the session lights of this cubicle (outside the protocol)
            /// <summary>
            /// Kept so the same delegate can be removed in DetachPreviews; while null,
            /// UpdatePreviewEnable keeps preview off for this channel.
            /// </summary>
            public Action<CameraChannel, byte[], int, int> PreviewHandler;
        }

        /// <summary>
        /// Builds the tile controls and wires their buttons and combos; the tile is placed in the
        /// grid later by RebuildLayout.
        /// </summary>
        private void BuildTile(int i)
        {
            var t = new Tile { Index = i };
            _tiles[i] = t;

            // Blue border, removed in compact mode by ApplyCompact.
            t.Root = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 147, 223)), BorderThickness = new Thickness(1),
                Margin = new Thickness(2), Background = Brushes.White
            };
            var inner = new DockPanel();

            var header = new DockPanel { Margin = new Thickness(4, 2, 4, 2) };
            t.RecLed = new Ellipse
            {
                Width = 12, Height = 12, Fill = Brushes.LightGray, Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center, ToolTip = "Recording"
            };
            header.Children.Add(t.RecLed);
            t.BtnRemove = new Button { Content = "Remove", Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(3, 0, 0, 0) };
            t.BtnProps = new Button { Content = "Properties…", Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(3, 0, 0, 0) };
            t.BtnSelect = new Button { Content = "Camera…", Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(3, 0, 0, 0) };
            // Right-docked children stack from the right edge in the order they are added, so
            // Remove ends up rightmost, followed by Properties… and Camera…, with the light combos
            // to their left.
            DockPanel.SetDock(t.BtnRemove, Dock.Right);
            DockPanel.SetDock(t.BtnProps, Dock.Right);
            DockPanel.SetDock(t.BtnSelect, Dock.Right);
            header.Children.Add(t.BtnRemove);
            header.Children.Add(t.BtnProps);
            header.Children.Add(t.BtnSelect);

            // Docked right after the buttons; the title takes whatever is left.
            t.CboVis = new ComboBox { Width = 78, FontSize = 11, Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            t.CboIr = new ComboBox { Width = 84, FontSize = 11, Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Both combos start with no selection; the first RefreshLights selects the current
            // levels.
            FillLightCombo(t.CboIr, "IR", -1);
            FillLightCombo(t.CboVis, "VIS", -1);
            DockPanel.SetDock(t.CboVis, Dock.Right);
            DockPanel.SetDock(t.CboIr, Dock.Right);
            header.Children.Add(t.CboVis);
            header.Children.Add(t.CboIr);

            t.Title = new TextBlock
            {
                FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            header.Children.Add(t.Title);
            // Header docks to the top and the status line to the bottom, and the image holder,
            // added last, fills the rest of the tile.
            DockPanel.SetDock(header, Dock.Top);
            inner.Children.Add(header);
            t.Header = header;

            t.Status = new TextBlock
            {
                Margin = new Thickness(4, 0, 4, 2), FontSize = 11, Foreground = Brushes.DimGray,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            DockPanel.SetDock(t.Status, Dock.Bottom);
            inner.Children.Add(t.Status);

            // Uniform keeps the camera aspect ratio inside the tile, and the black holder shows
            // around the image.
            t.Image = new Image { Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(t.Image, BitmapScalingMode.LowQuality);
            // Cubicle label drawn over the top-left of the image on a translucent black background
            // (alpha 153 of 255), so it stays visible in compact mode.
            t.Badge = new TextBlock
            {
                Text = "C" + (i + 1).ToString(CultureInfo.InvariantCulture),
                Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
                Padding = new Thickness(4, 1, 4, 1), FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4)
            };
            var viewport = new Grid();
            viewport.Children.Add(t.Image);
            viewport.Children.Add(t.Badge);
            var imageHolder = new Border { Background = Brushes.Black, Child = viewport };
            inner.Children.Add(imageHolder);

            t.Root.Child = inner;

            // Copied for the lambdas, so each tile's handlers keep its own index.
            int idx = i;
            t.BtnSelect.Click += (s, e) => SelectCamera(idx);
            t.BtnProps.Click += (s, e) => ShowProperties(idx);
            t.BtnRemove.Click += (s, e) => RemoveCamera(idx);
            t.CboIr.SelectionChanged += (s, e) => LightComboChanged(idx);
            t.CboVis.SelectionChanged += (s, e) => LightComboChanged(idx);
            // With video unavailable the buttons stay disabled; otherwise RefreshStatus sets
            // Properties and Remove from the channel state on every tick.
            bool enabled = VideoManager.Available;
            t.BtnSelect.IsEnabled = enabled;
            t.BtnProps.IsEnabled = enabled;
            t.BtnRemove.IsEnabled = enabled;
        }

        // ---------------- layout ----------------

        private LayoutMode CurrentLayout()
        {
            // An index outside 0..3, including -1 for no selection, counts as Auto.
            int i = _cboLayout.SelectedIndex;
            return (i >= 0 && i <= 3) ? (LayoutMode)i : LayoutMode.Auto;
        }

        private void ShowFirst(int count)
        {
            // Setting IsChecked fires Checked or Unchecked only when the value changes, and each
            // change calls SetVisible, so several rebuilds and saves may run in a row.
            for (int i = 0; i < 4; i++) _chkCubicle[i].IsChecked = i < count;
        }

        private void SetVisible(int idx, bool visible)
        {
            // The flag is stored even while loading; only the follow-up work is skipped.
            _visible[idx] = visible;
            if (_loading) return;
            UpdatePreviewEnable(idx);
            RebuildLayout();
            SaveOptions();
        }

        private void UpdatePreviewEnable(int idx)
        {
            // Preview runs only while the tile is visible and a handler is attached.
            if (!VideoManager.Available) return;
            var ch = VideoManager.Channels[idx];
            if (ch == null) return;
            ch.PreviewEnabled = _visible[idx] && _tiles[idx].PreviewHandler != null;
            // Switching preview off makes the same PreviewConsumed call that OnPreviewFrame makes
            // after a frame.
            if (!ch.PreviewEnabled) ch.PreviewConsumed();
        }

        private void RebuildLayout()
        {
            if (_loading) return;
            // Tiles are detached and re-added each time, so their order and position come entirely
            // from _visible and the layout.
            _tilesGrid.Children.Clear();
            _tilesGrid.RowDefinitions.Clear();
            _tilesGrid.ColumnDefinitions.Clear();

            int visibleCount = 0;
            for (int i = 0; i < 4; i++) if (_visible[i]) visibleCount++;
            _txtNone.Visibility = visibleCount == 0 ? Visibility.Visible : Visibility.Collapsed;
            // With nothing visible the grid stays empty and the message behind it shows.
            if (visibleCount == 0) return;

            int cols, rows;
            switch (CurrentLayout())
            {
                case LayoutMode.Column: cols = 1; rows = visibleCount; break;
                case LayoutMode.Row: cols = visibleCount; rows = 1; break;
                // For example, 3 visible tiles give cols = ceil(sqrt(3)) = 2 and rows = ceil(3 /
                // 2) = 2, leaving one cell empty.
                case LayoutMode.Grid: cols = (int)Math.Ceiling(Math.Sqrt(visibleCount)); rows = (int)Math.Ceiling(visibleCount / (double)cols); break;
                // Auto picks the columns and rows that give the largest image for the current
                // size.
                default: BestGrid(visibleCount, out cols, out rows); break;
            }
            for (int r = 0; r < rows; r++) _tilesGrid.RowDefinitions.Add(new RowDefinition());
            for (int c = 0; c < cols; c++) _tilesGrid.ColumnDefinitions.Add(new ColumnDefinition());

            // k counts only visible tiles and fills row by row; with 3 visible in 2 columns, the
            // third goes to row 1, column 0.
            int k = 0;
            for (int i = 0; i < 4; i++)
            {
                if (!_visible[i]) continue;
                Border tile = _tiles[i].Root;
                Grid.SetRow(tile, k / cols);
                Grid.SetColumn(tile, k % cols);
                _tilesGrid.Children.Add(tile);
                k++;
            }
        }

        /// <summary>Chooses how many columns and rows to use so each camera image gets the most pixels
        /// for the current window shape (taking each tile's header and status lines into account).</summary>
        private void BestGrid(int n, out int bestCols, out int bestRows)
        {
            // Before the grid has been measured (ActualWidth 0 during construction), the window
            // size less a margin is used, with floors of 200 x 150.
            double availW = _tilesGrid.ActualWidth > 10 ? _tilesGrid.ActualWidth : Math.Max(ActualWidth - 20, 200);
            double availH = _tilesGrid.ActualHeight > 10 ? _tilesGrid.ActualHeight : Math.Max(ActualHeight - 200, 150);
            double aspect = CameraAspect();
            // In compact mode the tile has no header or status line, so no height is reserved for
            // them.
            double chrome = _chkCompact.IsChecked == true ? 0 : HeaderHeight;

            // If no candidate leaves a positive tile size, n columns in one row is kept.
            bestCols = n; bestRows = 1;
            double best = -1;
            // Example with 1000 x 600 available, aspect 4:3, chrome 48 and n = 4: one column gives
            // 128 x 96, two give 328 x 246 (80688), three give about 327 x 245 (80361) and four
            // give 244 x 183, so two columns win.
            for (int cols = 1; cols <= n; cols++)
            {
                int rows = (int)Math.Ceiling(n / (double)cols);
                double tileW = availW / cols - 6;
                double tileH = availH / rows - 6 - chrome;
                if (tileW <= 0 || tileH <= 0) continue;
                double imgW = Math.Min(tileW, tileH * aspect);
                double imgH = imgW / aspect;
                double area = imgW * imgH;
                // A later, wider candidate must beat the best area by more than half a pixel, so
                // near-ties keep the smaller number of columns.
                if (area > best + 0.5) { best = area; bestCols = cols; bestRows = rows; }
            }
        }

        /// <summary>
        /// Returns the width/height ratio of the first channel that reports a frame size, applied
        /// to all tiles; otherwise 4:3.
        /// </summary>
        private static double CameraAspect()
        {
            if (VideoManager.Available)
                foreach (var ch in VideoManager.Channels)
                    if (ch != null && ch.Width > 0 && ch.Height > 0) return ch.Width / (double)ch.Height;
            return 4.0 / 3.0;
        }

        /// <summary>
        /// Shows or hides the tile headers, status lines, action bar and log, and thins the tile
        /// borders and margins.
        /// </summary>
        private void ApplyCompact()
        {
            bool compact = _chkCompact.IsChecked == true;
            Visibility v = compact ? Visibility.Collapsed : Visibility.Visible;
            foreach (Tile t in _tiles)
            {
                t.Header.Visibility = v;
                t.Status.Visibility = v;
                t.Root.BorderThickness = compact ? new Thickness(0) : new Thickness(1);
                t.Root.Margin = compact ? new Thickness(1) : new Thickness(2);
            }
            _bottomBar.Visibility = v;
            _log.Visibility = v;
            // The fixed 110 px row would still take space after the log is collapsed, so its
            // height is set to zero as well.
            _rowLog.Height = compact ? new GridLength(0) : new GridLength(110);
            // During construction the caller rebuilds once after loading, so only later changes
            // rebuild and save here.
            if (!_loading) { RebuildLayout(); SaveOptions(); }
        }

        // ---------------- options (StartlePPI.config, section [CamerasWindow]) ----------------

        private void LoadOptions()
        {
            // One character per cubicle; "1010" shows C1 and C3, and a shorter string leaves the
            // missing cubicles hidden. The default shows all four.
            string vis = Read("Visible", "1111");
            for (int i = 0; i < 4; i++)
            {
                bool v = i < vis.Length && vis[i] == '1';
                _visible[i] = v;
                // This fires SetVisible, which stores the flag and then returns because _loading
                // is still true.
                _chkCubicle[i].IsChecked = v;
            }
            int lay;
            // A missing, unreadable or out-of-range value falls back to Auto (0).
            _cboLayout.SelectedIndex = (int.TryParse(Read("Layout", "0"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out lay) && lay >= 0 && lay <= 3) ? lay : 0;
            _chkCompact.IsChecked = Read("Compact", "0") == "1";
            _chkTopmost.IsChecked = Read("Topmost", "0") == "1";
            // Topmost follows the loaded checkbox state.
            Topmost = _chkTopmost.IsChecked == true;

            CultureInfo inv = CultureInfo.InvariantCulture;
            double left, top, width, height;
            // Position and size are used only when all four parse with the invariant culture and
            // the size is at least the minimum.
            if (double.TryParse(Read("Left", ""), NumberStyles.Float, inv, out left) &&
                double.TryParse(Read("Top", ""), NumberStyles.Float, inv, out top) &&
                double.TryParse(Read("Width", ""), NumberStyles.Float, inv, out width) &&
                double.TryParse(Read("Height", ""), NumberStyles.Float, inv, out height) &&
                width >= MinWidth && height >= MinHeight)
            {
                // keep the window from opening somewhere with no screen behind it any more
                var r = new Rect(left, top, width, height);
                var v = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                    SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
                // Requires the window to overlap the virtual screen, to have more than 100 px of
                // its width right of its left edge (with width 800 and screen left 0, left must
                // exceed -700), and to have its top at most 10 px above it.
                if (v.IntersectsWith(r) && r.Left > v.Left - width + 100 && r.Top >= v.Top - 10)
                {
                    // Otherwise the window keeps CenterOwner and the default 1000 x 760 size.
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = left; Top = top; Width = width; Height = height;
                }
            }
        }

        private void SaveOptions()
        {
            // Events raised while loading would otherwise write back partly applied values.
            if (_loading) return;
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                var vis = new char[4];
                for (int i = 0; i < 4; i++) vis[i] = _visible[i] ? '1' : '0';
                IniFile.WriteValue(IniSection, "Visible", new string(vis));
                // Stores the layout index 0..3, which LoadOptions reads back into the combo.
                IniFile.WriteValue(IniSection, "Layout", CurrentLayout() == LayoutMode.Auto ? "0" : ((int)CurrentLayout()).ToString(inv));
                IniFile.WriteValue(IniSection, "Compact", _chkCompact.IsChecked == true ? "1" : "0");
                IniFile.WriteValue(IniSection, "Topmost", _chkTopmost.IsChecked == true ? "1" : "0");
                // Geometry is stored only in the Normal state once the window is loaded, so
                // maximised or minimised bounds are not saved as the normal size.
                if (WindowState == WindowState.Normal && IsLoaded)
                {
                    IniFile.WriteValue(IniSection, "Left", Left.ToString("0", inv));
                    IniFile.WriteValue(IniSection, "Top", Top.ToString("0", inv));
                    IniFile.WriteValue(IniSection, "Width", ActualWidth.ToString("0", inv));
                    IniFile.WriteValue(IniSection, "Height", ActualHeight.ToString("0", inv));
                }
            }
            catch { }
        }

        // ---------------- local reads of the [CamerasWindow] options this window uses ----------------

        private static string Read(string key, string def)
        {
            // A blank value, or a failing read, returns the default; other values are trimmed.
            try { string v = IniFile.ReadValue(IniSection, key); return string.IsNullOrEmpty(v) ? def : v.Trim(); }
            catch { return def; }
        }

        // ---------------- preview frames ----------------

        /// <summary>Connects the capture callbacks to the tiles.</summary>
        private void AttachPreviews()
        {
            // Without video there are no channels to subscribe to, so the tiles keep no handler.
            if (!VideoManager.Available) return;
            for (int i = 0; i < 4; i++)
            {
                CameraChannel ch = VideoManager.Channels[i];
                Tile t = _tiles[i];
                // The lambda captures the tile, so frames from each channel are drawn into their
                // own tile.
                t.PreviewHandler = (c, buf, w, h) => OnPreviewFrame(t, c, buf, w, h);
                ch.PreviewFrame += t.PreviewHandler;
                // Turns preview on for the channel only if its tile is currently visible.
                UpdatePreviewEnable(i);
            }
        }

        private void DetachPreviews()
        {
            if (!VideoManager.Available) return;
            for (int i = 0; i < 4; i++)
            {
                CameraChannel ch = VideoManager.Channels[i];
                Tile t = _tiles[i];
                // Preview is turned off before the handler is removed.
                ch.PreviewEnabled = false;
                if (t.PreviewHandler != null) ch.PreviewFrame -= t.PreviewHandler;
                t.PreviewHandler = null;
                ch.PreviewConsumed();
            }
        }

        // Runs on the capture thread: the bitmap is updated in place on the UI thread and the buffer is
        // handed back in the same dispatcher operation.
        private void OnPreviewFrame(Tile t, CameraChannel ch, byte[] buf, int w, int h)
        {
            try
            {
                // Frames arrive on the capture thread and are drawn at Render priority on the UI
                // thread; the buffer is read inside that operation, and every path in it ends with
                // PreviewConsumed.
                Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() =>
                {
                    try
                    {
                        if (t.Bitmap == null || t.Bitmap.PixelWidth != w || t.Bitmap.PixelHeight != h)
                        {
                            // Gray8 uses one byte per pixel, so the stride is w and the buffer
                            // must hold w*h bytes; for example, 640 x 480 gives stride 640 and
                            // 307200 bytes.
                            t.Bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Gray8, null);
                            t.Image.Source = t.Bitmap;
                        }
                        // Writes into the existing bitmap, so the Image keeps the same source when
                        // the frame size stays the same.
                        t.Bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, w, h), buf, w, 0);
                    }
                    catch { }
                    finally { ch.PreviewConsumed(); }
                }));
            }
            catch
            {
                ch.PreviewConsumed();   // the window is closing
            }
        }

        // ---------------- session lights (outside the protocol) ----------------

        /// <summary>20..100% in steps of 20, plus Off.</summary>
        private static void FillLightCombo(ComboBox cb, string name, int defaultPct)
        {
            // Six items: Off with Tag 0, then 20, 40, 60, 80 and 100 with the percentage as an int
            // Tag, which ComboPct reads back.
            cb.Items.Clear();
            cb.Items.Add(new ComboBoxItem { Content = name + " off", Tag = 0 });
            for (int p = 20; p <= 100; p += 20)
                cb.Items.Add(new ComboBoxItem { Content = name + " " + p.ToString(CultureInfo.InvariantCulture) + "%", Tag = p });
        }

        /// <summary>
        /// Returns -1 when nothing is selected or the item has no int Tag.
        /// </summary>
        private static int ComboPct(ComboBox cb)
        {
            var it = cb.SelectedItem as ComboBoxItem;
            return (it != null && it.Tag is int) ? (int)it.Tag : -1;
        }

        private static void SelectPct(ComboBox cb, string name, int pct)
        {
            // A negative level clears the selection.
            if (pct < 0) { cb.SelectedIndex = -1; return; }
            foreach (object o in cb.Items)
            {
                var it = o as ComboBoxItem;
                if (it != null && it.Tag is int && (int)it.Tag == pct) { cb.SelectedItem = it; return; }
            }
            // A value that is not in the list gets its own item.
            var extra = new ComboBoxItem { Content = name + " " + pct.ToString(CultureInfo.InvariantCulture) + "%", Tag = pct };
            // The added item stays in the list, so the same value is found directly the next time.
            cb.Items.Add(extra);
            cb.SelectedItem = extra;
        }

        /// <summary>
        /// Set while RefreshLights changes the selection, so that LightComboChanged does not send
        /// the shown values back to the lights.
        /// </summary>
        private bool _updatingLights;

        /// <summary>The two cubicle light combos follow VideoManager.Lights, but not while a drop-down is
        /// open; while a protocol runs or the cubicle is not connected they are disabled and say why.</summary>
        private void RefreshLights(Tile t)
        {
            // Without a lights interface, both combos are disabled and left as they are.
            ICubicleLights l = VideoManager.Lights;
            if (l == null) { t.CboIr.IsEnabled = false; t.CboVis.IsEnabled = false; return; }

            bool running = l.IsRunActive;
            bool connected = l.IsCubicleConnected(t.Index);
            // The combos can be changed only when no protocol runs and the cubicle is connected.
            bool open = !running && connected;
            t.CboIr.IsEnabled = open;
            t.CboVis.IsEnabled = open;
            string why = running ? "A protocol is running: the lights are set by the protocol"
                       : !connected ? "Cubicle not connected" : null;
            t.CboIr.ToolTip = why ?? "IR light of this cubicle (outside the protocol)";
            t.CboVis.ToolTip = why ?? "Visible light of this cubicle (outside the protocol)";

            // No sync while a drop-down is open, so the list does not change under the user's
            // pointer.
            if (t.CboIr.IsDropDownOpen || t.CboVis.IsDropDownOpen) return;
            int ir, vis; l.GetLights(t.Index, out ir, out vis);
            _updatingLights = true;
            try
            {
                // Only a differing value is selected, which avoids raising SelectionChanged
                // needlessly.
                if (ComboPct(t.CboIr) != ir) SelectPct(t.CboIr, "IR", ir);
                if (ComboPct(t.CboVis) != vis) SelectPct(t.CboVis, "VIS", vis);
            }
            finally { _updatingLights = false; }
        }

        private void LightComboChanged(int idx)
        {
            // Ignores the changes made by RefreshLights and by construction, and nothing is sent
            // while a protocol runs.
            if (_updatingLights || _loading) return;
            ICubicleLights l = VideoManager.Lights;
            if (l == null || l.IsRunActive) return;
            Tile t = _tiles[idx];
            // Both levels are sent together, so changing one combo resends the other's current
            // choice.
            int ir = ComboPct(t.CboIr), vis = ComboPct(t.CboVis);
            // A combo with no selection keeps the current value.
            int curIr, curVis; l.GetLights(idx, out curIr, out curVis);
            // For example, a blank IR combo with a current IR of -1 sends 0.
            if (ir < 0) ir = Math.Max(0, curIr);
            if (vis < 0) vis = Math.Max(0, curVis);
            l.SetLights(idx, ir, vis);
            // Logged through VideoManager_Message, so the line joins the log the same way as
            // manager messages.
            VideoManager_Message(DateTime.Now.ToString("HH:mm:ss") + "  Cubicle " + (idx + 1) + ": lights IR " + ir + "%, VIS " + vis + "%");
        }

        // ---------------- periodic refresh ----------------

        private void RefreshStatus()
        {
            // Runs on each tick and after camera actions, and updates all four tiles, visible or
            // not.
            for (int i = 0; i < 4; i++)
            {
                Tile t = _tiles[i];
                RefreshLights(t);
                // Without video, each tile shows its cubicle name and an unavailable status.
                CameraChannel ch = VideoManager.Available ? VideoManager.Channels[i] : null;
                if (ch == null)
                {
                    t.Title.Text = "Cubicle " + (i + 1);
                    t.Status.Text = "video not available";
                }
                else
                {
                    t.Title.Text = ch.DisplayName + "  —  " + ch.DeviceDescription;
                    // Streaming shows size, measured fps, frame and clip counts, and the last
                    // error if there is one.
                    if (ch.IsStreaming)
                    {
                        t.Status.Text = string.Format(CultureInfo.InvariantCulture,
                            "{0}x{1}   {2:0.0} fps   frames {3}   clips saved {4}{5}",
                            ch.Width, ch.Height, ch.MeasuredFps, ch.FramesReceived, ch.ClipsSaved,
                            string.IsNullOrEmpty(ch.LastError) ? "" : "   last error: " + ch.LastError);
                    }
                    else if (ch.IsOpen)
                    {
                        t.Status.Text = "open, not streaming" + (string.IsNullOrEmpty(ch.LastError) ? "" : " — " + ch.LastError);
                    }
                    else
                    {
                        t.Status.Text = string.IsNullOrEmpty(ch.LastError) ? "no camera assigned" : ch.LastError;
                        // Clearing the image removes the last frame once the camera is no longer
                        // open.
                        if (t.Image.Source != null) { t.Image.Source = null; t.Bitmap = null; }
                    }
                    // LED: red while recording, green while streaming, grey otherwise.
                    t.RecLed.Fill = ch.IsRecording ? Brushes.Red : (ch.IsStreaming ? Brushes.LimeGreen : Brushes.LightGray);
                    // Properties needs a streaming camera and Remove needs an open one, matching
                    // the checks in those actions.
                    t.BtnProps.IsEnabled = ch.IsStreaming;
                    t.BtnRemove.IsEnabled = ch.IsOpen;
                }
            }
        }

        private void VideoManager_Message(string m)
        {
            // Queued to the dispatcher, so the log is only changed on the UI thread whichever
            // thread raises Message.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                _log.Items.Add(m);
                while (_log.Items.Count > 300) _log.Items.RemoveAt(0);
                // Keeps the newest message in view.
                ScrollLogToEnd();
            }));
        }

        private void ScrollLogToEnd()
        {
            // Needs at least one item to scroll to.
            if (_log.Items.Count > 0) _log.ScrollIntoView(_log.Items[_log.Items.Count - 1]);
        }

        // ---------------- camera actions ----------------

        private void SelectCamera(int idx)
        {
            if (!VideoManager.Available) return;
            try
            {
                // A null result ends without changes, and the finally block still refreshes.
                CameraDevice d = CameraSelectDialog.Select(this, idx);
                if (d == null) return;
                int other = VideoManager.FindCubicleOf(d);
                // Reassigning the camera already in this cubicle is allowed; a camera in another
                // cubicle must be removed there first.
                if (other >= 0 && other != idx)
                {
                    MessageBox.Show(this, "This camera is already assigned to Cubicle " + (other + 1) +
                        ".\nRemove it from there first.", "Cameras", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                VideoManager.AssignCamera(idx, d);
                // Re-applies preview for this cubicle after the new camera is assigned.
                UpdatePreviewEnable(idx);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Cannot open the camera:\n" + ex.Message, "Cameras", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs after success, cancel, refusal or error, so the tile reflects the outcome
                // at once.
                RefreshStatus();
            }
        }

        private void ShowProperties(int idx)
        {
            if (!VideoManager.Available) return;
            CameraChannel ch = VideoManager.Channels[idx];
            // The settings dialog is requested only for a streaming camera.
            if (!ch.IsStreaming) return;
            ch.RequestSettingsDialog();
        }

        private void RemoveCamera(int idx)
        {
            if (!VideoManager.Available) return;
            if (MessageBox.Show(this, "Remove the camera from Cubicle " + (idx + 1) + "?", "Cameras",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Runs only after the user confirms with Yes.
            VideoManager.RemoveCamera(idx);
            RefreshStatus();
        }

        private void OpenFolder()
        {
            try
            {
                // Prefers the current session folder and falls back to the configured output
                // folder when the session folder is unset or missing.
                string folder = VideoManager.SessionFolder;
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    folder = VideoManager.Settings != null ? VideoManager.Settings.OutputFolder : null;
                if (string.IsNullOrEmpty(folder)) return;
                // Creates the folder if needed so Explorer has something to open; the path is
                // quoted so spaces survive.
                Directory.CreateDirectory(folder);
                Process.Start("explorer.exe", "\"" + folder + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Cameras", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CameraMonitorWindow_Closed(object sender, EventArgs e)
        {
            // Stops the refresh before detaching, so no tick runs against channels being released.
            _timer.Stop();
            VideoManager.Message -= VideoManager_Message;
            DetachPreviews();
            // Allows ShowSingle to create a new window the next time.
            _instance = null;
        }
    }
}
