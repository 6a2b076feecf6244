/*
 * Forms a tree of option entries, each with a name, an optional Control to show and child items.
 * The child collection is created once, and only its contents change. It is an
 * ObservableCollection, though exposed as an ICollection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace TorteDex.SensorExplorer.Model.SystemModule
{
    public class ProgramOptionsItem
    {
        private readonly ObservableCollection<ProgramOptionsItem> _items = new ObservableCollection<ProgramOptionsItem>();

        public string Name { get; set; }

        public ICollection<ProgramOptionsItem> Items
        {
            get { return _items; }
        }

        public Control OptionView { get; set; }

        public ProgramOptionsItem()
        {
            
        }

        public ProgramOptionsItem(string name, Control optionView)
        {
            Name = name;
            OptionView = optionView;
        }
    }
}
