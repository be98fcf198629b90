/*
 * Holds the bindable state for a verification view: two message logs, two OxyPlot plot models,
 * measured and expected point queues for the WN and SND channels, a maximum point count and two
 * current positions. Each property setter stores the new value and then raises PropertyChanged
 * with that property's name, so WPF bindings refresh when a whole object is swapped. Nothing in
 * this class fills, trims or reads the queues or plots.
 */
using OxyPlot;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace StartlePPI
{
    public class VerifyViewModelFC : INotifyPropertyChanged
    {
        /// <summary>
        /// LogMessageSND and LogMessageWN have the same shape: a line of text paired with the brush
        /// used for its foreground.
        /// </summary>
        public class LogMessageSND
        {
            public string Message { get; set; }
            public SolidColorBrush ForeColor { get; set; }
        }

        public class LogMessageWN
        {
            public string Message { get; set; }
            public SolidColorBrush ForeColor { get; set; }
        }

        /// <summary>
        /// Created empty so a bound list can be filled at once. The setter's notification covers
        /// only replacing the collection; adding or removing items raises the collection's own
        /// change events.
        /// </summary>
        private ObservableCollection<LogMessageWN> listLogMessagesWN = new ObservableCollection <LogMessageWN>();
        public ObservableCollection<LogMessageWN> ListLogMessagesWN
        {
            get { return listLogMessagesWN; }
            set
            {
                listLogMessagesWN = value;
                OnPropertyChanged("ListLogMessagesWN");
            }
        }

        private ObservableCollection<LogMessageSND> listLogMessagesSND = new ObservableCollection<LogMessageSND>();
        public ObservableCollection<LogMessageSND> ListLogMessagesSND
        {
            get { return listLogMessagesSND; }
            set
            {
                listLogMessagesSND = value;
                OnPropertyChanged("ListLogMessagesSND");
            }
        }

        #region Plots

        /// <summary>
        /// Starts null until assigned. Changes made inside an existing PlotModel, such as to its
        /// series, raise no notification from this setter.
        /// </summary>
        private PlotModel verSNDdB;
        public PlotModel VerSNDdB
        {
            get { return verSNDdB; }
            set
            {
                verSNDdB = value;
                OnPropertyChanged("VerSNDdB");
            }
        }

        private PlotModel verWNdB;
        public PlotModel VerWNdB
        {
            get { return verWNdB; }
            set
            {
                verWNdB = value;
                OnPropertyChanged("VerWNdB");
            }
        }

        #endregion

        #region Points

        /// <summary>
        /// These four queues start null and must be assigned before anything is enqueued. Queue
        /// raises no events on Enqueue or Dequeue, so reassigning the property is the only change
        /// this class announces.
        /// </summary>
        private Queue<DataPoint> realPointsWN;
        public Queue<DataPoint> RealPointsWN
        {
            get { return realPointsWN; }
            set
            {
                realPointsWN = value;
                OnPropertyChanged("RealPointsWN");
            }
        }

        private Queue<DataPoint> expectedPointsWN;
        public Queue<DataPoint> ExpectedPointsWN
        {
            get { return expectedPointsWN; }
            set
            {
                expectedPointsWN = value;
                OnPropertyChanged("ExpectedPointsWN");
            }
        }

        private Queue<DataPoint> realPointsSND;
        public Queue<DataPoint> RealPointsSND
        {
            get { return realPointsSND; }
            set
            {
                realPointsSND = value;
                OnPropertyChanged("RealPointsSND");
            }
        }

        private Queue<DataPoint> expectedPointsSND;
        public Queue<DataPoint> ExpectedPointsSND
        {
            get { return expectedPointsSND; }
            set
            {
                expectedPointsSND = value;
                OnPropertyChanged("ExpectedPointsSND");
            }
        }

        #endregion

        /// <summary>
        /// Stored and announced only; no code here limits a queue to this many points. It and both
        /// positions default to 0.
        /// </summary>
        private int intMaxGraphPoints;
        public int IntMaxGraphPoints
        {
            get { return intMaxGraphPoints; }
            set
            {
                intMaxGraphPoints = value;
                OnPropertyChanged("IntMaxGraphPoints");
            }
        }

        private int intCurrentPositionSND;
        public int IntCurrentPositionSND
        {
            get { return intCurrentPositionSND; }
            set
            {
                intCurrentPositionSND = value;
                OnPropertyChanged("IntCurrentPositionSND");
            }
        }

        private int intCurrentPositionWN;
        public int IntCurrentPositionWN
        {
            get { return intCurrentPositionWN; }
            set
            {
                intCurrentPositionWN = value;
                OnPropertyChanged("IntCurrentPositionWN");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters pass explicit names, so a renamed property needs its string changed too, or
        /// its bindings stop updating. Without subscribers the handler is null and nothing is
        /// raised.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
