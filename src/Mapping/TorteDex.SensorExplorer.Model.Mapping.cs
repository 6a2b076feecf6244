/*
 * Declares the map system. It exposes an observable collection of IMap and two ways to create a
 * map. It also offers camera factories that tie a camera to a Sensor, or fix it by location, by
 * yaw-pitch-roll, or by both.
 */
namespace TorteDex.SensorExplorer.Model.Mapping
{
    public interface IMapSystem
    {
        TorteDex.ComponentModel.IObservableCollection<TorteDex.Gis.IMap> Maps {get;}
        TorteDex.Gis.IMap CreateNewMap();
        TorteDex.Gis.IMap CreateNewMapAndWaitForLoad();
        TorteDex.Gis.ICamera CreateCameraLinkedToSensor(TorteDex.SensorExplorer.Model.Sensor sensor);
        TorteDex.Gis.ICamera CreateStaticCamera(TorteDex.Maths.Navigation.Location location);
        TorteDex.Gis.ICamera CreateStaticCamera(TorteDex.Maths.Kinematics.YawPitchRoll ypr);
        TorteDex.Gis.ICamera CreateStaticCamera(TorteDex.Maths.Kinematics.YawPitchRoll ypr, TorteDex.Maths.Navigation.Location location);
    }
}
