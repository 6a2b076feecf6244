/*
 * Declares the project system. It exposes the current Project and its save location, and raises
 * Saving and Loaded. It saves and loads either with an explicit file or through the Attempt
 * methods, and each of these returns a bool. It stores config sections as strings that can be
 * flagged dirty or clean by section name.
 */
namespace TorteDex.SensorExplorer.Model.Projects
{
    public interface IProjectSystem : System.ComponentModel.INotifyPropertyChanged
    {
        TorteDex.SensorExplorer.Model.Projects.Project CurrentProject {get;}
        string SaveFileLocation {get;}
        event System.EventHandler Saving;
        event System.EventHandler Loaded;
        bool SaveAs(string saveFile);
        bool Save();
        bool Load(string loadFile);
        bool AttemptSavingProject();
        bool AttemptSavingProjectAs();
        bool AttemptOpeningProject();
        string GetConfigSection(string configSectionName);
        /// <summary>
        /// This takes only a config string, with no section name, whereas GetConfigSection takes a
        /// section name.
        /// </summary>
        void SetConfigSection(string config);
        void SignalConfigSectionIsDirty(string configSection);
        void SignalConfigSectionIsClean(string configSection);
        void LoadPreviousProjectOrLoadDefault();
    }
}
