/*
 * Holds a project's name and saved flag, raising PropertyChanged after each change. A new project
 * starts named "New Project" and marked as saved.
 */
using System.ComponentModel;
using System.Data;

namespace TorteDex.SensorExplorer.Model.Projects
{
    public class Project : INotifyPropertyChanged
    {
        private string _name = "New Project";

        private bool _isSaved = true;

        public string Name
        {
            get { return _name; }
            set
            {
                // A null name throws NoNullAllowedException before anything changes; empty strings
                // are accepted.
                if (value == null)
                {
                    throw new NoNullAllowedException();
                }

                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public bool IsSaved
        {
            get { return _isSaved; }
            set { _isSaved = value; OnPropertyChanged("IsSaved"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
