/*
 * Declares shared contracts: simple playback of a loaded IDataSet with play, stop and position
 * change, and status bar notification with a progress bar. It also defines enums for playback
 * state, plotting engine and service updates.
 */
namespace TorteDex.SensorExplorer.Model
{
    public interface ISimplePlayback : System.ComponentModel.INotifyPropertyChanged
    {
        TorteDex.SensorExplorer.Model.PlaybackState State {get;}
        System.DateTime CurrentPlaybackPosition {get;}
        TorteDex.SensorExplorer.Model.Data.IDataSet LoadedPlaybackData {get;}
        event System.EventHandler PlayBackStarted;
        void LoadPlaybackData(TorteDex.SensorExplorer.Model.Data.IDataSet dataRecording);
        void Play();
        void Stop();
        /// <summary>
        /// The position is passed as a percentage in a double, not as a DateTime like
        /// CurrentPlaybackPosition.
        /// </summary>
        void RequestChangePlaybackPosition(double locationAsPercentage);
    }
    public interface IStatusBarNotify
    {
        void UpdateStatusBar(string message);
        bool DisplayProgressBar {get; set;}
        void SetProgressBarValue(double value);
    }
    /// <summary>
    /// Zero is NoDataLoaded, so a default-initialized state means no data is loaded.
    /// </summary>
    public enum PlaybackState
    {
        NoDataLoaded = 0,
        Stopped = 1,
        Playing = 2,
    }
    /// <summary>
    /// DescriptionAttribute gives each value a display text that is separate from its identifier.
    /// </summary>
    public enum PlottingEngine
    {
        [System.ComponentModel.DescriptionAttribute("National Instruments")]
        NationalInstruments = 0,
        [System.ComponentModel.DescriptionAttribute("TorteDex C++ Library")]
        TorteDex = 1,
    }
    public enum ServiceUpdate
    {
        ServiceAdded = 0,
        ServiceRemoved = 1,
    }
}
