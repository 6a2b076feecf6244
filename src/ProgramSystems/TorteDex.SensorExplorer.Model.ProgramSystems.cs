/*
 * Defines graph management. IGraphingSystem holds observable graphs, a primary selected graph and
 * global graph options. It creates plain graphs, unassigned dynamic graphs and dynamic graphs
 * assigned to a DynamicGraphType, and reports the assigned types as an array.
 */
namespace TorteDex.SensorExplorer.Model.ProgramSystems
{
    /// <summary>
    /// There are six values, 0 to 5. Attitude is zero and so is the default.
    /// </summary>
    public enum DynamicGraphType
    {
        Attitude = 0,
        Location = 1,
        Acceleration = 2,
        AngularRate = 3,
        Magnetic = 4,
        Temperature = 5,
    }
    public interface IGraphingSystem : System.ComponentModel.INotifyPropertyChanged
    {
        TorteDex.SensorExplorer.Model.PlottingEngine PlottingEngine {get; set;}
        TorteDex.SensorExplorer.Model.Graphing.Graph PrimarySelectedGraph {get; set;}
        TorteDex.ComponentModel.IObservableCollection<TorteDex.SensorExplorer.Model.Graphing.Graph> Graphs {get;}
        /// <summary>
        /// This is returned as an array of DynamicGraphType. CreateAssignedDynamicGraph and
        /// RemoveAssignedDynamicGraph each take one such value.
        /// </summary>
        TorteDex.SensorExplorer.Model.ProgramSystems.DynamicGraphType[] AssignedDynamicGraphTypes {get;}
        TorteDex.SensorExplorer.Model.Graphing.Graph GlobalGraphOptions {get;}
        object GlobalGraphProperties {get;}
        TorteDex.SensorExplorer.Model.Graphing.Graph CreateNewGraph();
        void AddDataStreamToGraph(TorteDex.SensorExplorer.Model.Graphing.Graph graph, TorteDex.SensorExplorer.Model.Data.DataStream dataStream);
        void LoadDefaultGraphs();
        void RemoveGraph(TorteDex.SensorExplorer.Model.Graphing.Graph graph);
        void PurgeData();
        TorteDex.SensorExplorer.Model.Graphing.Graph CreateUnassignedDynamicGraph();
        TorteDex.SensorExplorer.Model.Graphing.Graph CreateAssignedDynamicGraph(TorteDex.SensorExplorer.Model.ProgramSystems.DynamicGraphType type);
        void RemoveAssignedDynamicGraph(TorteDex.SensorExplorer.Model.ProgramSystems.DynamicGraphType type);
    }
}
