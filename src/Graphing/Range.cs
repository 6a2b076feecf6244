/*
 * Holds a minimum and a maximum as doubles that raise PropertyChanged on every set, even when the
 * value is unchanged. Nothing ties the two together, so Minimum may exceed Maximum.
 */
using System;
using System.ComponentModel;

namespace TorteDex.SensorExplorer.Model.Graphing
{
    public class Range : INotifyPropertyChanged
    {
        private double _minimum;
        private double _maximum;
        
        public event PropertyChangedEventHandler PropertyChanged;

        public double Minimum
        {
            get { return _minimum; }
            set
            {
                _minimum = value;
                // Listeners receive the property name string "Minimum", and filters by name must
                // use that exact text.
                OnPropertyChanged("Minimum");
            }
        }
        
        public double Maximum
        {
            get { return _maximum; }
            set
            {
                _maximum = value;
                OnPropertyChanged("Maximum");

            }
        }

        public Range()
        {

        }

        /// <summary>
        /// Sets Minimum before Maximum; no listener can be attached yet, so neither change is heard.
        /// </summary>
        public Range(double minium, double maximum)
        {
            Minimum = minium;
            Maximum = maximum;
        }        

        private void OnPropertyChanged(string propertyName)
        {
            // Only attached handlers are called; with none, setting a property just stores the
            // value.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
