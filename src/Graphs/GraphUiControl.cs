/*
 * Pairs a Graph with the Control that shows it. Both are plain settable properties, and the
 * parameterless constructor leaves both null until they are assigned.
 */
using System.Windows.Forms;
using TorteDex.SensorExplorer.Model.Graphing;

namespace TorteDex.SensorExplorer.Model.Graphs
{
    public class GraphUiControl
    {
        public Graph Graph { get; set; }
        public Control UiControl { get; set; }

        public GraphUiControl()
        {
            
        }

        public GraphUiControl(Graph graph, Control control)
        {
            Graph  = graph;
            UiControl = control;
        }
    }
}
