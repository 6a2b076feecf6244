/*
 * Declares a named processing block, plus an internal per-call transform from one object array to
 * another.
 */
namespace TorteDex.SensorExplorer.Model.DataProc
{
    public interface IDpBlock
    {
        string Name {get;}
    }
    internal interface ISimpleDpBlock
    {
        object[] ProcessData(object[] newValues);
    }
}
