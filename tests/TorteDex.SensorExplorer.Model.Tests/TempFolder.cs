using System;
using System.IO;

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
