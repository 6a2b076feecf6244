/*
 * Links a legend to the Graph it belongs to; the Graph can be replaced later through the setter.
 */
namespace TorteDex.SensorExplorer.Model.Graphing
{
    public class Legend
    {
        public Graph Graph { get; set; }

        public Legend(Graph graph)
        {
            Graph = graph;
        }       
    }
}
