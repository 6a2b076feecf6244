/*
 * Gives direct access to the program's system module object.
 */
using TorteDex.SensorExplorer.Model.SystemModule;

namespace TorteDex.SensorExplorer.Model
{
    public interface IRawAccessV1
    {
        ISystemModule GetSystemModule();
    }
}
