/*
 * Declares a print system that exposes a selected printable object and previews any object passed
 * in.
 */
namespace TorteDex.SensorExplorer.Model.Printing
{
    public interface IPrintSystem : System.ComponentModel.INotifyPropertyChanged
    {
        object SelectedPrintableObject {get;}
        void PrintPreview(object objectToPrint);
    }
}
