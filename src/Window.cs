/*
 * Declares an empty Window class with no members or behavior.
 */
namespace TorteDex.SensorExplorer.Model
{
    public class Window
    {
    }
}
