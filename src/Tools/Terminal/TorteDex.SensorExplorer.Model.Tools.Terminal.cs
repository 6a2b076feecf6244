/*
 * Declares an ordered list of custom terminal commands. Callers read the list as an array and can
 * add, update or delete a command, or move one command up or down in the list.
 */
namespace TorteDex.SensorExplorer.Model.Tools.Terminal
{
    public interface ICustomTerminalCommands
    {
        TorteDex.SensorExplorer.Model.Tools.Terminal.CustomCommand[] GetCustomCommands();
        void UpdateCustomCommand(TorteDex.SensorExplorer.Model.Tools.Terminal.CustomCommand updatedCommand);
        void AddCustomCommand(TorteDex.SensorExplorer.Model.Tools.Terminal.CustomCommand newCommand);
        void DeleteCustomCommand(TorteDex.SensorExplorer.Model.Tools.Terminal.CustomCommand commandToDelete);
        void MoveCustomCommandUpInList(TorteDex.SensorExplorer.Model.Tools.Terminal.CustomCommand commandToMoveUp);
        void MoveCustomCommandDownInList(TorteDex.SensorExplorer.Model.Tools.Terminal.CustomCommand commandToMoveDown);
    }
}
