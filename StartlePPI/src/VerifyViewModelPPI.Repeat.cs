/*
 * Holds bindable state for a verification view with two stimulus channels, WN and SND. Each
 * channel has a coloured log list, a plot model, queues of measured and expected data points and a
 * current position, and both share one maximum point count. Every setter stores the value and then
 * raises PropertyChanged with the property's name, so bound views read it again. Values are only
 * stored and announced here; no member computes anything from them.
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
        /// LogMessageSND and LogMessageWN have the same shape but are separate types, so each list
        /// accepts only its own channel's entries.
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

        #region Property
        /// <summary>
        /// Both log lists are created at field initialisation, so they are non-null from
        /// construction. Adding items raises the collection's own change events without going
        /// through the setters.
        /// </summary>
        private ObservableCollection<LogMessageWN> listLogMessagesWN = new ObservableCollection<LogMessageWN>();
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

        public ObservableCollection<LogMessageWN> ListLogMessagesWN
        {
            get { return listLogMessagesWN; }
            set
            {
                listLogMessagesWN = value;
                OnPropertyChanged("ListLogMessagesWN");
            }
        }

        /// <summary>
        /// Stays null until assigned, since the constructor sets nothing.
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

        #region WN_Stimulus
        /// <summary>
        /// Queue&lt;T&gt; raises no change events, so Enqueue and Dequeue go unseen by bindings;
        /// only assigning a new queue through the setter notifies.
        /// </summary>
        private Queue<DataPoint> realPointsWN;
        private Queue<DataPoint> expectedPointsWN;
        /// <summary>
        /// The limit is only stored here; neither queue is trimmed to it in this class.
        /// </summary>
        private int intMaxGraphPoints; //筆

        public Queue<DataPoint> RealPointsWN
        {
            get { return realPointsWN; }
            set
            {
                realPointsWN = value;
                OnPropertyChanged("RealPointsWN");
            }
        }

        public Queue<DataPoint> ExpectedPointsWN
        {
            get { return expectedPointsWN; }
            set
            {
                expectedPointsWN = value;
                OnPropertyChanged("ExpectedPointsWN");
            }
        }

        public int IntMaxGraphPoints
        {
            get { return intMaxGraphPoints; }
            set
            {
                intMaxGraphPoints = value;
                OnPropertyChanged("IntMaxGraphPoints");
            }
        }
        #endregion

        #region SND_Stimulus
        private Queue<DataPoint> realPointsSND;
        private Queue<DataPoint> expectedPointsSND;

        public Queue<DataPoint> RealPointsSND
        {
            get { return realPointsSND; }
            set
            {
                realPointsSND = value;
                OnPropertyChanged("RealPointsSND");
            }
        }

        public Queue<DataPoint> ExpectedPointsSND
        {
            get { return expectedPointsSND; }
            set
            {
                expectedPointsSND = value;
                OnPropertyChanged("ExpectedPointsSND");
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
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in name when it is omitted. The setters here pass the name
        /// explicitly, so each literal must match its property name for bindings to update.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Plot models and point queues stay null after construction.
        /// </summary>
        public VerifyViewModelPPI() 
        {
        }
    }
}
