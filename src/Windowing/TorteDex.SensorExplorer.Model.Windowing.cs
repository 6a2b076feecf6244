/*
 * Defines the windowing contracts. The windowing system owns the main workspace and four
 * collections of WinForms controls: tool area, item list, item property and center area views. It
 * also owns a theme, status line, status bar flag, progress bar and dimming, and methods that
 * display graphs, 3D views, maps and arbitrary controls. IWindowPage is the unit passed to
 * DisplayNew3DView, and IKeyboardShortcuts registers key-to-handler maps.
 */
namespace TorteDex.SensorExplorer.Model.Windowing
{
    public interface IKeyboardShortcuts
    {
        /// <summary>
        /// The dictionary is keyed by WinForms Keys, so within one call each key maps to at most
        /// one EventHandler.
        /// </summary>
        void RegisterKeyboardShortcuts(System.Collections.Generic.IDictionary<System.Windows.Forms.Keys, System.EventHandler> keyboardShortcuts);
    }
    public interface IWindowPage : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// UniqueName and PageName are separate settable strings, and DisplayableControl is the
        /// Control the page carries.
        /// </summary>
        string UniqueName {get; set;}
        string PageName {get; set;}
        System.Windows.Forms.Control DisplayableControl {get; set;}
    }
    public interface IWindowingSystem
    {
        System.Windows.Forms.Control MainWorkspace {get;}
        System.Collections.Generic.ICollection<System.Windows.Forms.Control> ToolAreaViews {get;}
        System.Collections.Generic.ICollection<System.Windows.Forms.Control> ItemListViews {get;}
        System.Collections.Generic.ICollection<System.Windows.Forms.Control> ItemPropertyViews {get;}
        System.Collections.Generic.ICollection<System.Windows.Forms.Control> CenterAreaViews {get;}
        TorteDex.SensorExplorer.Model.Windowing.WindowTheme Theme {get; set;}
        string StatusLine {get; set;}
        bool DisplayStatusBar {get; set;}
        /// <summary>
        /// This has the same signature as IStatusBarNotify.SetProgressBarValue and takes a double.
        /// </summary>
        void SetProgressBarValue(double value);
        void DimWindows();
        void UnDimWindows();
        void RegisterGraph(TorteDex.SensorExplorer.Model.Graphing.Graph graph);
        void DisplayNewGraph(TorteDex.SensorExplorer.Model.Graphing.Graph graph);
        /// <summary>
        /// Unlike DisplayNewGraph, which returns nothing, this takes row and column counts and
        /// returns a WinForms Form.
        /// </summary>
        System.Windows.Forms.Form DisplayNewGraphs(TorteDex.SensorExplorer.Model.Graphing.Graph[] graphs, int numOfRows, int numOfColumns);
        void DisplayNew3DView(TorteDex.SensorExplorer.Model.Windowing.IWindowPage windowPage);
        void DisplayNewMap(TorteDex.Gis.IMap map);
        void DisplayNewCenterView(System.Windows.Forms.Control control, string pageTitleMember);
        void LoadDefaultWindows();
        void DisplayNewWindow(System.Windows.Forms.Control control, string title);
        void DisplayNewToolView(System.Windows.Forms.Control control, string title);
    }
    /// <summary>
    /// There are eight themes, numbered 0 to 7. Professional is zero and so is the default.
    /// </summary>
    public enum WindowTheme
    {
        Professional = 0,
        Blue = 1,
        Silver = 2,
        Black = 3,
        BlueSparkle = 4,
        OrangeSparkle = 5,
        PurpleSparkle = 6,
        TorteDex = 7,
    }
}
