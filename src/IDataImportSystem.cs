namespace TorteDex.SensorExplorer.Model
{
    public interface IDataImportSystem
    {
        /// <summary>
        /// Tells this data import system to start importing data.
        /// </summary>
        void PerformDataImport();
    }
}
