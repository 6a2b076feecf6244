/*
 * Defines the module framework. IModuleSystem holds ISystemModule instances. Each module is
 * initialized with an ISeServiceProvider, then run, stopped and deinitialized, and it returns
 * auxiliary interfaces as objects. GetAllAuxillaryFeatures returns a typed array of T.
 */
namespace TorteDex.SensorExplorer.Model.SystemModule
{
    public interface IModuleConfiguration
    {
        void LoadDefaultConfiguration();
    }
    public interface IModuleSystem
    {
        TorteDex.ComponentModel.IObservableCollection<TorteDex.SensorExplorer.Model.SystemModule.ISystemModule> SystemModules {get;}
        T[] GetAllAuxillaryFeatures<T>();
    }
    public interface IProgramOptionsProvider
    {
        TorteDex.SensorExplorer.Model.SystemModule.ProgramOptionsItem GetProgramOptions();
        void UpdateProgramOptions(TorteDex.SensorExplorer.Model.SystemModule.ProgramOptionsItem updatedProgramOptions);
    }
    public interface ISystemModule
    {
        void Initialize(ISeServiceProvider serviceBank);
        void Run();
        void Stop();
        void Deinitialize();
        object[] GetAuxiliaryInterfaces();
    }
    /// <summary>
    /// The five values, from Uninitialized at 0 to Deinitialized at 4, follow the same order as the
    /// ISystemModule Initialize, Run, Stop and Deinitialize methods.
    /// </summary>
    public enum SystemModuleState
    {
        Uninitialized = 0,
        Initialized = 1,
        Running = 2,
        Stopped = 3,
        Deinitialized = 4,
    }
}
