/*
 * Holds one graph's settings as a bindable model: its name, id, colors, layout mode, its plots and
 * axes, and a Control that shows it. Each property setter stores the new value and then raises
 * PropertyChanged with that property's name, so views bound to the graph update after every
 * assignment. The plot and axis collections are readonly fields exposed only through getters, so
 * callers change their contents rather than replace them.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TorteDex.ComponentModel;

namespace TorteDex.SensorExplorer.Model.Graphing
{
    public class Graph : IAsset
    {
        /// <summary>
        /// A new Guid is drawn for each instance; the Id setter can replace it, and nothing here
        /// checks that ids stay unique.
        /// </summary>
        private Guid _id = Guid.NewGuid();
        private Control _uiView;
        private string _name;
        private Color _backgroundColor = Color.White;
        private Color _borderColor = Color.Black;
        private Color _textColor = Color.Black;
        private readonly ObservableCollection<Plot> _plots = new ObservableCollection<Plot>();
        private readonly ObservableCollection<Axis> _xAxes = new ObservableCollection<Axis>();
        private readonly ObservableCollection<Axis> _yAxes = new ObservableCollection<Axis>();
        private GraphLayoutMode _layoutMode;

        /// <summary>
        /// A graph whose LayoutMode is never set uses Combined, since that first member is the
        /// enum's zero default.
        /// </summary>
        public enum GraphLayoutMode
        {
            Combined,
            IndependentlyScaled,
            Individual
        }

        public Control UiView
        {
            get { return _uiView; }
            set { _uiView = value; OnPropertyChanged("UiView"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Id
        {
            get { return _id; }
            set { _id = value; OnPropertyChanged("Id"); }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        public Color BackgroundColor
        {
            get { return _backgroundColor; }
            set { _backgroundColor = value; OnPropertyChanged("BackgroundColor"); }
        }

        public Color BorderColor
        {
            get { return _borderColor; }
            set { _borderColor = value; OnPropertyChanged("BorderColor"); }
        }

        public Color TextColor
        {
            get { return _textColor; }
            set { _textColor = value; OnPropertyChanged("TextColor"); }
        }

        public IObservableCollection<Plot> Plots
        {
            get { return _plots; }
        }

        public IObservableCollection<Axis> XAxes
        {
            get { return _xAxes; }
        }

        public IObservableCollection<Axis> YAxes
        {
            get { return _yAxes; }
        }

        public GraphLayoutMode LayoutMode
        {
            get { return _layoutMode; }
            set { _layoutMode = value; OnPropertyChanged("LayoutMode"); }
        }

        /// <summary>
        /// Copying the event into a local first means the null check and the call use the same
        /// delegate list, even if a handler is removed in between.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
