using System;
using System.IO;

namespace SilentPresenter.Tests
{
    /// <summary>A fresh local application-data folder for one in-process test.</summary>
    sealed class TestHome : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "sp-test-" + Guid.NewGuid().ToString("N"));

        public TestHome()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
