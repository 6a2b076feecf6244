namespace TorteDex.SensorExplorer.Model
{
    /// <summary>
    /// A sensor known to the program, as the program's systems hand it on.
    /// </summary>
    public class Sensor
    {
        public string Name { get; set; }
    }
}
