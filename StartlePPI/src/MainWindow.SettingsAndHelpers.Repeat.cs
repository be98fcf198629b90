/*
 * Holds shared MainWindow pieces (static plot timing values, a startup flag, a read-only TitleBar
 * dependency property and a message severity enum) and a small disposable helper that swaps the
 * mouse cursor. OverrideCursor is meant to wrap work in a using block: its constructor sets the
 * application-wide override cursor and Dispose clears it. Both steps run on the UI dispatcher, so
 * worker threads can use it too.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Xml.Schema;
using ClosedXML;
using ClosedXML.Excel;
using FilterDataGrid;
using FTD2XX_NET;
using HelixToolkit.Wpf;
using MahApps.Metro.Controls;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Series;
using ScratchNet;
using System.Windows.Markup;
using ToastNotifications;
using ToastNotifications.Lifetime.Clear;
using ToastNotifications.Messages;
using ToastNotifications.Position;
using System.Data.SQLite;
using System.Runtime.Remoting.Channels;
using OxyPlot.Wpf;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridTemplateColumn = System.Windows.Controls.DataGridTemplateColumn;
using DataTable = System.Data.DataTable;
using DragEventArgs = System.Windows.DragEventArgs;
using FileFormatException = System.IO.FileFormatException;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using NotifyCollectionChangedEventArgs = System.Collections.Specialized.NotifyCollectionChangedEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Slider = System.Windows.Controls.Slider;
using Style = System.Windows.Style;
using TabControl = MahApps.Metro.Controls.MetroTabControl;
using TextBox = System.Windows.Controls.TextBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;
using Window = System.Windows.Window;
using static StartlePPI.Control;
using static StartlePPI.Dialogs;
using Label = System.Windows.Controls.Label;

namespace StartlePPI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow, Fluent.IRibbonWindow
    {
        /// <summary>
        /// Static, so one flag is shared by every MainWindow instance. It starts true.
        /// </summary>
        private static bool blnIgnoreFirstTimeThresholdsRecalc = true;
        private static readonly int intPlotPointsPerSeconds = 1000;
        /// <summary>
        /// Seconds per plot point, the reciprocal of the points-per-second rate. The 3.0 factors
        /// cancel: 3.0 / (1000 * 3.0) = 0.001 s.
        /// </summary>
        private static readonly double dblPlotResolution =  3.0 / (intPlotPointsPerSeconds * 3.0);
        
        /// <summary>
        /// The key stays private, so only this class can set the value. The owner type is
        /// MetroWindow, not MainWindow.
        /// </summary>
        private static readonly DependencyPropertyKey TitleBarPropertyKey = DependencyProperty.RegisterReadOnly(nameof(TitleBar), typeof(Fluent.RibbonTitleBar), typeof(MetroWindow), new PropertyMetadata());
        /// <summary>
        /// The public identifier lets outside code read and bind TitleBar, but not set it.
        /// </summary>
        public static readonly DependencyProperty TitleBarProperty = TitleBarPropertyKey.DependencyProperty;

        /// <summary>
        /// Message severity, in rising order: Notice = 0, Warning = 1, Error = 2.
        /// </summary>
        public enum MessageType
        {
            Notice,
            Warning,
            Error
        }
    }
    
   
    
    // Overrides the mouse cursor until disposed
    public class OverrideCursor : IDisposable
    {
        /// <summary>
        /// Dispatcher.Invoke blocks until the UI thread has applied the cursor. The cursor is only
        /// assigned when it differs from the current override.
        /// </summary>
        public OverrideCursor(Cursor changeToCursor)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Mouse.OverrideCursor != changeToCursor)
                {
                    Mouse.OverrideCursor = changeToCursor;
                }
                
            });
        }

        /// <summary>
        /// Under a using statement this runs when the block exits, even if an exception is thrown,
        /// so the cursor is restored.
        /// </summary>
        public void Dispose()
        {
            // Dispose marshals through the application dispatcher and always clears to null,
            // so nesting two instances drops the outer cursor as soon as the inner one is
            // disposed.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Mouse.OverrideCursor = null;
            });
        }
    }
}
