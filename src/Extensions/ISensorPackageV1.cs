namespace TorteDex.SensorExplorer.Model.Extensions
{
    /// <summary>
    /// A package that connects one kind of sensor; the program hands it to ISensorSystem.ConnectToSensor.
    /// </summary>
    public interface ISensorPackageV1
    {
    }
}
