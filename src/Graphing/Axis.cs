/*
 * Describes a graph axis whose Name, Mode and Range setters raise PropertyChanged so that bound
 * views can react; DataType is fixed at construction.
 */
using System;
using System.ComponentModel;

namespace TorteDex.SensorExplorer.Model.Graphing
{
    public class Axis : INotifyPropertyChanged
    {
        /// <summary>
        /// Every Axis gets its own Guid, so two separately created axes never compare equal, even
        /// with the same range and data type.
        /// </summary>
        private readonly Guid _uniqueId = Guid.NewGuid();
        private string _name;
        private AxisMode _mode;
        private Range _range;

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public Type DataType { get; private set; }

        public AxisMode Mode
        {
            get { return _mode; }
            set
            {
                _mode = value;
                OnPropertyChanged("Mode");
            }
        }

        public Range Range
        {
            get { return _range; }
            set
            {
                _range = value;
                OnPropertyChanged("Range");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Axis(Type dataType)
        {
            DataType = dataType;
	        // New axes start with a range of 0 to 10; no handler can be attached yet, so this
	        // raises no visible event.
	        Range = new Range(0,10);
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying to a local keeps the null check and the call on the same delegate if a
            // handler unsubscribes in between.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Equality

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type match: an instance of a class derived from Axis is never equal to an
            // Axis.
            if (obj.GetType() != typeof (Axis)) return false;
            return Equals((Axis)obj);
        }

        public bool Equals(Axis other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(other._range, _range) && other._uniqueId.Equals(_uniqueId) && Equals(other.DataType, DataType);
        }

        /// <summary>
        /// Range is left out of the hash, so the hash stays the same when Range is set; Name and
        /// Mode take no part in Equals either.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = _uniqueId.GetHashCode();
                hashCode = (hashCode*397) ^ (DataType != null ? DataType.GetHashCode() : 0);
                return hashCode;
            }
        }

        #endregion
    }
}
