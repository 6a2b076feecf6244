/*
 * Defines the 3D view contracts. The graphics system exposes its main view as a WinForms Control
 * and creates 3D and panoramic views. Each view is an IBasic3DView that carries orientation
 * inversion, express card location, displayed object, projection, current attitude, source name,
 * and the sensor or attitude stream it is tied to. Three enums choose the displayed object, the
 * card location and the projection.
 */
namespace TorteDex.SensorExplorer.Model.Graphics
{
    /// <summary>
    /// Zero is TorteDexCube, so an unassigned field shows that object. Custom is the last value, 4.
    /// </summary>
    public enum DisplayedObject
    {
        TorteDexCube = 0,
        Vn100Dev = 1,
        Vn100Rugged = 2,
        VnCoordinateSystem = 3,
        Custom = 4,
    }
    /// <summary>
    /// Zero is LeftSideUp, so an unassigned field reads as LeftSideUp.
    /// </summary>
    public enum ExpressCardLocation
    {
        LeftSideUp = 0,
        RightSideUp = 1,
    }
    /// <summary>
    /// Because IBasic3DView extends IWindowPage, each view also carries UniqueName, PageName and
    /// DisplayableControl. An IWindowPage is what IWindowingSystem.DisplayNew3DView accepts.
    /// </summary>
    public interface IBasic3DView : TorteDex.SensorExplorer.Model.Windowing.IWindowPage, System.ComponentModel.INotifyPropertyChanged
    {
        bool InvertOrientation {get; set;}
        TorteDex.SensorExplorer.Model.Graphics.ExpressCardLocation LocationOfExpressCard {get; set;}
        TorteDex.SensorExplorer.Model.Sensor AssociatedSensor {get; set;}
        TorteDex.SensorExplorer.Model.Data.DataStream AttitudeDataStream {get; set;}
        TorteDex.SensorExplorer.Model.Graphics.DisplayedObject DisplayedObject {get; set;}
        TorteDex.Maths.Kinematics.Attitude CurrentAttitude {get; set;}
        TorteDex.SensorExplorer.Model.Graphics.ProjectionType Projection {get; set;}
        string SourceName {get; set;}
    }
    public interface IGraphicsSystem : System.ComponentModel.INotifyPropertyChanged
    {
        System.Windows.Forms.Control MainGraphicsView {get;}
        /// <summary>
        /// The displayed object and projection are settable on the system as well as on each
        /// IBasic3DView.
        /// </summary>
        TorteDex.SensorExplorer.Model.Graphics.DisplayedObject ThreeDViewDisplayedObject {get; set;}
        TorteDex.SensorExplorer.Model.Graphics.ProjectionType ThreeDViewProjection {get; set;}
        TorteDex.SensorExplorer.Model.Graphics.IBasic3DView CreateNew3DView();
        TorteDex.SensorExplorer.Model.Graphics.IBasic3DView CreateNewPanoramicView();
    }
    /// <summary>
    /// Zero is Perspective, so an unassigned field reads as Perspective.
    /// </summary>
    public enum ProjectionType
    {
        Perspective = 0,
        Orthographic = 1,
    }
}
