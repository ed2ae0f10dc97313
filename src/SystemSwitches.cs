/*
 * Small system switches the engine and the window use: the Windows build, the registry toast block
 * that stands in for do-not-disturb outside Windows 11, the Run entry that starts the tool with
 * Windows, and presentationsettings.exe for Windows' own presentation settings.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SilentPresenter
{
    internal static class WinVersion
    {
        /// <summary>CurrentBuildNumber from the registry, else the build of Environment.OSVersion.</summary>
        public static int Build
        {
            get
            {
                try
                {
                    object value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", null);
                    int build;
                    if (value != null && int.TryParse(value.ToString(), out build)) return build;
                }
                catch
                {
                }
                return Environment.OSVersion.Version.Build;
            }
        }

        public static bool IsWindows11 { get { return Build >= 22000; } }

        public static string Name
        {
            get
            {
                int build = Build;
                return build >= 22000 ? "Windows 11" : build >= 10240 ? "Windows 10" : "Windows";
            }
        }
    }

    /// <summary>알림 배너 차단 (ToastEnabled = 0) — 설정 앱 자동화가 실패할 때의 예비 수단.</summary>
    internal static class ToastSwitch
    {
        const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";

        public static bool IsBlocked()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
                {
                    object value = key == null ? null : key.GetValue("ToastEnabled");
                    return value is int && (int)value == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        public static void Block() { SetToastEnabled(0); }

        public static void Unblock() { SetToastEnabled(1); }

        static void SetToastEnabled(int value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
                    key.SetValue("ToastEnabled", value, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                Log.Write("알림 차단 설정 실패: " + e.Message);
            }
        }
    }

    internal static class Startup
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>Windows 시작 시 트레이로 실행되도록 Run 항목을 추가하거나 지운다.</summary>
        public static void SetEnabled(bool enabled)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (enabled) key.SetValue(AppInfo.Product, "\"" + Application.ExecutablePath + "\" --tray");
                    else key.DeleteValue(AppInfo.Product, false);
                }
            }
            catch (Exception e)
            {
                Log.Write("자동 실행 설정 실패: " + e.Message);
            }
        }
    }

    /// <summary>Windows 프레젠테이션 설정 (presentationsettings.exe /start, /stop).</summary>
    internal static class Presentation
    {
        public static void Start() { Run("/start"); }

        public static void Stop() { Run("/stop"); }

        static void Run(string argument)
        {
            try
            {
                var info = new ProcessStartInfo("presentationsettings.exe", argument) { UseShellExecute = false, CreateNoWindow = true };
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit(5000);
                }
            }
            catch (Exception e)
            {
                Log.Write("프레젠테이션 설정 " + argument + " 실패: " + e.Message);
            }
        }
    }
}
