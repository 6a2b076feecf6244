/*
 * Declares how an object exposes its properties to the UI, in one of three modes: reflection,
 * filling and unloading a supplied PropertyGrid, or a custom WinForms Control. It raises
 * RepopulatePropertyGridRequired and can resync its properties.
 */
namespace TorteDex.SensorExplorer.Model.Ui.Properties
{
    public interface IUiProperties
    {
        TorteDex.SensorExplorer.Model.Ui.Properties.UiPropertyMode Mode {get;}
        System.Windows.Forms.Control CustomView {get;}
        event System.EventHandler RepopulatePropertyGridRequired;
        void PopulatePropertyGrid(VisualHint.SmartPropertyGrid.PropertyGrid propertyGrid);
        void UnloadPropertyGrid(VisualHint.SmartPropertyGrid.PropertyGrid propertyGrid);
        void ResyncProperties();
    }
    /// <summary>
    /// Zero is Reflection, so an unassigned mode reads as Reflection.
    /// </summary>
    public enum UiPropertyMode
    {
        Reflection = 0,
        SmartPropertyGrid = 1,
        Custom = 2,
    }
}
