/*
 * Where the tool keeps its files, its log, and the user's option switches. Everything lives in one
 * folder under the user's local application data; settings are key=value lines like the runtime
 * state file, and a missing or unreadable file gives the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SilentPresenter
{
    internal static class Paths
    {
        /// <summary>%LOCALAPPDATA%\SilentPresenter, created on first use.</summary>
        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Product);
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string StateFile { get { return Path.Combine(DataDir, "state.txt"); } }
        public static string SettingsFile { get { return Path.Combine(DataDir, "settings.txt"); } }
        public static string LogFile { get { return Path.Combine(DataDir, "log.txt"); } }
    }

    internal static class Log
    {
        static readonly object Sync = new object();

        /// <summary>시간을 붙여 로그 파일에 한 줄 추가한다. 실패해도 예외를 내지 않는다.</summary>
        public static void Write(string text)
        {
            try
            {
                lock (Sync)
                {
                    File.AppendAllText(Paths.LogFile,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }

    internal sealed class AppSettings
    {
        /// <summary>
        /// Process names whose sound is kept while KeepBrowserAudio is on: Chrome, Edge, Whale and
        /// Firefox.
        /// </summary>
        static readonly string[] BrowserProcesses = { "chrome", "msedge", "whale", "firefox" };

        public bool DoNotDisturb = true;
        public bool MuteAudio = true;
        public bool KeepBrowserAudio = true;
        public bool KeepAwake = true;
        public bool AutoDetect = true;
        public bool StartWithWindows;

        public static AppSettings Load()
        {
            var settings = new AppSettings();
            try
            {
                if (!File.Exists(Paths.SettingsFile)) return settings;
                foreach (string rawLine in File.ReadAllLines(Paths.SettingsFile, Encoding.UTF8))
                {
                    int sep = rawLine.IndexOf('=');
                    if (sep <= 0) continue;
                    string value = rawLine.Substring(sep + 1).Trim();
                    bool flag = value == "1" || String.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
                    switch (rawLine.Substring(0, sep).Trim())
                    {
                        case "DoNotDisturb": settings.DoNotDisturb = flag; break;
                        case "MuteAudio": settings.MuteAudio = flag; break;
                        case "KeepBrowserAudio": settings.KeepBrowserAudio = flag; break;
                        case "KeepAwake": settings.KeepAwake = flag; break;
                        case "AutoDetect": settings.AutoDetect = flag; break;
                        case "StartWithWindows": settings.StartWithWindows = flag; break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("설정 읽기 실패, 기본값 사용: " + e.Message);
                return new AppSettings();
            }
            return settings;
        }

        public void Save()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("DoNotDisturb=" + (DoNotDisturb ? "1" : "0"));
                sb.AppendLine("MuteAudio=" + (MuteAudio ? "1" : "0"));
                sb.AppendLine("KeepBrowserAudio=" + (KeepBrowserAudio ? "1" : "0"));
                sb.AppendLine("KeepAwake=" + (KeepAwake ? "1" : "0"));
                sb.AppendLine("AutoDetect=" + (AutoDetect ? "1" : "0"));
                sb.AppendLine("StartWithWindows=" + (StartWithWindows ? "1" : "0"));
                File.WriteAllText(Paths.SettingsFile, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception e)
            {
                Log.Write("설정 저장 실패: " + e.Message);
            }
        }

        /// <summary>음소거하지 않을 프로세스 이름 — 이 프로그램과, 설정에 따라 브라우저.</summary>
        public HashSet<string> AllowedProcesses()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { AppInfo.Product };
            if (KeepBrowserAudio) names.UnionWith(BrowserProcesses);
            return names;
        }
    }
}
