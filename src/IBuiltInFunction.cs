/*
 * Describes a function that takes input data streams, exposes observable output streams and maps
 * each batch of new values to an output array through ProcessNewData.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using TorteDex.ComponentModel;

namespace TorteDex.SensorExplorer.Model.Data
{
    public interface IBuiltInFunction
    {
        string Name { get; }

        string Description { get; }

        Control DetailsView { get; }

        ICollection<DataStream> InputDataStreams { get; }

        IObservableCollection<DataStream> OutputDataStreams { get; }

        void ClearInputDataStreams();

        void AddInputDataStream(DataStream ds);

        object[] ProcessNewData(object[] newData);
    }
}
