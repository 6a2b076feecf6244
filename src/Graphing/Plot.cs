/*
 * Describes one plotted series: its name, its color and the two axes it is drawn against, each
 * raising PropertyChanged when set. Data is not stored here. AppendData only wraps the given
 * timestamps and values in a TimedDataAppendedEventArgs and passes them to TimedDataAppended
 * subscribers, so data appended with no subscribers is dropped.
 */
using System;
using System.ComponentModel;
using System.Drawing;

namespace TorteDex.SensorExplorer.Model.Graphing
{
    public class TimedDataAppendedEventArgs : EventArgs
    {
        /// <summary>
        /// Nothing here checks that XValues and YValues are non-null or have the same length.
        /// </summary>
        public DateTime[] XValues { get; set; }

        public object[] YValues { get; set; }

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public TimedDataAppendedEventArgs()
        {
        }

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        public TimedDataAppendedEventArgs(DateTime[] xValues, object[] yValues)
        {
            XValues = xValues;
            YValues = yValues;
        }
    }

    public class Plot : INotifyPropertyChanged
    {
        private string _name;
        private Color _color;
        private Axis _xAxis;
        private Axis _yAxis;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        public Color Color
        {
            get { return _color; }
            set { _color = value; OnPropertyChanged("Color"); }
        }

        public Axis XAxis
        {
            get { return _xAxis; }
            set { _xAxis = value; OnPropertyChanged("XAxis"); }
        }

        public Axis YAxis
        {
            get { return _yAxis; }
            set { _yAxis = value; OnPropertyChanged("YAxis"); }
        }

        public event EventHandler<TimedDataAppendedEventArgs> TimedDataAppended;

        public void AppendData(DateTime[] xValues, object[] yValues)
        {
            // The event is read once into a local, so the check and the call see the same
            // subscribers.
            var handler = TimedDataAppended;

            if (handler != null) handler(this, new TimedDataAppendedEventArgs(xValues, yValues));
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
