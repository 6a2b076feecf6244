using System;
using System.IO;
using System.Threading;

namespace TorteDex.SensorExplorer.Model.Tests
{
    /// <summary>
    /// A fresh folder under the system's temp folder, removed with all it holds on Dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "se-tests-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        /// <summary>
        /// Waits until the file is closed and holds length bytes: StopLoggingRawSensorData flushes and
        /// closes the raw side files about a second later on the thread pool.
        /// </summary>
        public static void WaitUntilWritten(string file, int length)
        {
            for (var tries = 0; tries < 200; tries++)
            {
                try
                {
                    using (var stream = System.IO.File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
                        if (stream.Length == length)
                            return;
                }
                catch (IOException)
                {
                }
                Thread.Sleep(25);
            }
            throw new TimeoutException(file);
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
                // A reader thread may still hold a file for a moment; the temp folder is left then.
            }
        }
    }
}
