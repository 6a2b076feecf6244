/*
 * Defines AxisMode. Zero, the default, is AutoScale and one is Fixed.
 */
namespace TorteDex.SensorExplorer.Model.Graphing
{
    public enum AxisMode
    {
        AutoScale = 0,
        Fixed = 1,
    }
}
