using System.Collections.Generic;

namespace TorteDex.SensorExplorer.Model
{
    /// <summary>
    /// This class assigns default names to SE-owned objects. It does so 
    /// in such a way as to use the names that are in the current project but not
    /// in more than one projects.
    /// </summary>
    public interface INamingSystem
    {
        /// <summary>
        /// Gets the nextDefaultItemName given a list of current names and the object to apply the default name to.
        /// </summary>
        /// <param name="currentNamesList">list of current names</param>
        /// <param name="itemClass">object class to name</param>
        /// <returns>next default item name</returns>
        string NextDefaultItemName(IEnumerable<string> currentNamesList, string itemClass);
    }
}
