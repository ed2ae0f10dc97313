using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SilentPresenter.Tests
{
    /// <summary>
    /// A fresh user and "system" for one test: local application data and $WINHOST_DIR for this
    /// process, and a whole environment (HOME, registry) for the program started as a new process.
    /// </summary>
    sealed class TestHome : IDisposable
    {
        public static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Root = Path.Combine(Path.GetTempPath(), "sp-test-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> _apps = new List<Process>();

        public string WinHost { get { return Path.Combine(Root, "winhost"); } }

        public TestHome()
        {
            Directory.CreateDirectory(WinHost);
            Directory.CreateDirectory(Path.Combine(Root, "bin"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("WINHOST_DIR", WinHost);
            Write("sessions", "");
        }

        public void Write(string name, string text) { File.WriteAllText(Path.Combine(WinHost, name), text); }

        public string Read(string name)
        {
            string path = Path.Combine(WinHost, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        /// <summary>Starts a real process of that name (a copy of sleep) and returns its id.</summary>
        public int StartApp(string name)
        {
            string path = Path.Combine(Root, "bin", name);
            File.Copy("/bin/sleep", path);
            Process app = Process.Start(new ProcessStartInfo(path, "300") { UseShellExecute = false });
            _apps.Add(app);
            // Mono forks before it execs, so the new process carries the test's name for a moment.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (Process.GetProcessById(app.Id).ProcessName != name && DateTime.Now < end) Thread.Sleep(10);
            return app.Id;
        }

        /// <summary>Writes the sessions file: each session as "pid playing muted id".</summary>
        public void Sessions(params string[] lines) { Write("sessions", string.Join("\n", lines) + "\n"); }

        /// <summary>Runs SilentPresenter.exe from its start, as this home's user; returns its output.</summary>
        public string Run(string argument, int expectedExit = 0)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(OutDir, "SilentPresenter.exe") + "\" " + argument)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["HOME"] = Root;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Root, "data");
            info.EnvironmentVariables["WINHOST_DIR"] = WinHost;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = OutDir;
            info.EnvironmentVariables["PATH"] = OutDir + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(info))
            {
                var errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(expectedExit == process.ExitCode, argument + " exited " + process.ExitCode + ":\n" + output + errors.Result);
                return output;
            }
        }

        /// <summary>Sets the Windows build the program's process sees (HKLM under MONO_REGISTRY_PATH).</summary>
        public void SetBuild(int build)
        {
            string key = Path.Combine(Root, "registry", "LocalMachine", "software", "microsoft", "windows nt", "currentversion");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"CurrentBuildNumber\" type=\"string\">" + build + "</value></values>");
        }

        /// <summary>Runs the UI thread's messages until the condition holds (at most 15 s).</summary>
        public static void Pump(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            foreach (Process app in _apps) { try { app.Kill(); } catch { } }
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
