/*
 * Bindable items that expose a Control to show them; Graph implements it.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace TorteDex.SensorExplorer.Model
{
    public interface IAsset : INotifyPropertyChanged
    {
        Control UiView { get; }
    }
}
