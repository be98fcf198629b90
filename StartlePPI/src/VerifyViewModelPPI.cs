/*
 * Holds the state of the verification view for white noise (WN) and tones (SND) side by side. Each
 * side has a coloured log list, a plot model, queues of real and expected plot points and a
 * current position, and one IntMaxGraphPoints value is shared by both. Each property setter stores
 * the new value and raises PropertyChanged with its name, so WPF bindings update when a whole
 * collection, plot or queue is replaced.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using OxyPlot;

namespace StartlePPI
{
    public class VerifyViewModelPPI : INotifyPropertyChanged
    {
        /// <summary>
        /// Both log lists start empty rather than null. ObservableCollection reports its own adds
        /// and removes, so appending log lines needs no PropertyChanged.
        /// </summary>
        private ObservableCollection<LogMessageWN> listLogMessagesWN = new ObservableCollection<LogMessageWN>();
        private ObservableCollection<LogMessageSND> listLogMessagesSND = new ObservableCollection<LogMessageSND>();

        private PlotModel verSNDdB, verWNdB;
        /// <summary>
        /// These queues stay null until assigned. Queue raises no change events, so enqueuing
        /// points notifies no one; only assigning a new queue does.
        /// </summary>
        private Queue<DataPoint> realPointsWN, expectedPointsWN, realPointsSND, expectedPointsSND;
        private int intMaxGraphPoints;
        private int intCurrentPositionSND, intCurrentPositionWN;

        public ObservableCollection<LogMessageSND> ListLogMessagesSND 
        {
            get => listLogMessagesSND;
            set { listLogMessagesSND = value; OnPropertyChanged(nameof(ListLogMessagesSND)); }
        }
        public ObservableCollection<LogMessageWN> ListLogMessagesWN
        {
            get => listLogMessagesWN;
            set { listLogMessagesWN = value; OnPropertyChanged(nameof(ListLogMessagesWN)); }
        }

        public PlotModel VerSNDdB
        {
            get => verSNDdB;
            set { verSNDdB = value; OnPropertyChanged(nameof(VerSNDdB)); }
        }

        public PlotModel VerWNdB
        {
            get => verWNdB;
            set { verWNdB = value; OnPropertyChanged(nameof(VerWNdB)); }
        }

        public Queue<DataPoint> RealPointsWN
        {
            get => realPointsWN;
            set { realPointsWN = value; OnPropertyChanged(nameof(RealPointsWN)); }
        }

        public Queue<DataPoint> ExpectedPointsWN
        {
            get => expectedPointsWN;
            set { expectedPointsWN = value; OnPropertyChanged(nameof(ExpectedPointsWN)); }
        }

        public Queue<DataPoint> RealPointsSND
        {
            get => realPointsSND;
            set { realPointsSND = value; OnPropertyChanged(nameof(RealPointsSND)); }
        }

        public Queue<DataPoint> ExpectedPointsSND
        {
            get => expectedPointsSND;
            set { expectedPointsSND = value; OnPropertyChanged(nameof(ExpectedPointsSND)); }
        }

        public int IntMaxGraphPoints
        {
            get => intMaxGraphPoints;
            set { intMaxGraphPoints = value; OnPropertyChanged(nameof(IntMaxGraphPoints)); }
        }

        public int IntCurrentPositionSND
        {
            get => intCurrentPositionSND;
            set { intCurrentPositionSND = value; OnPropertyChanged(nameof(IntCurrentPositionSND)); }
        }

        public int IntCurrentPositionWN
        {
            get => intCurrentPositionWN;
            set { intCurrentPositionWN = value; OnPropertyChanged(nameof(IntCurrentPositionWN)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when none is passed. The setters here pass
        /// nameof explicitly, which gives the same name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// A log line with its text colour. It does not implement INotifyPropertyChanged, so
        /// changing Message or ForeColor after the line is shown does not update the view.
        /// </summary>
        public class LogMessageWN
        {
            public string Message { get; set; }
            public SolidColorBrush ForeColor { get; set; }
        }

        /// <summary>
        /// Same shape as LogMessageWN, kept as a separate type for the tone log.
        /// </summary>
        public class LogMessageSND
        {
            public string Message { get; set; }
            public SolidColorBrush ForeColor { get; set; }
        }
    }
}
