/*
 * Decides whether the foreground window is showing a presentation and names the program behind it.
 * It reads the window's class and owning process and treats the PowerPoint slide-show class as
 * presenting outright. It rejects shell and system classes and processes, and otherwise requires
 * the window to cover at least 96% of its nearest monitor.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SilentPresenter {
    // 발표 중인지 판정하는 감지기입니다. 포그라운드 창이 자신의 모니터를 가득 채우는지로 판정하며,
    // 작업 표시줄·바탕 화면 같은 셸 창과 일부 시스템 프로세스는 제외합니다.
    static class FullScreenDetector {
        static readonly string[] ExcludedClasses = {
            "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW",
            "ForegroundStaging", "ApplicationFrameWindow", "Windows.UI.Core.CoreWindow",
            "XamlExplorerHostIslandWindow", "MultitaskingViewFrame", "TaskSwitcherWnd",
            "NotifyIconOverflowWindow", "TopLevelWindowForOverflowXamlIsland",
            "Windows.UI.Composition.DesktopWindowContentBridge",
            "TscShellContainerClass", "IHWindowClass", "TscShellAxHostClass", "RDPClientWindow"
        };
        static readonly string[] ExcludedProcesses = {
            "explorer", "systemsettings", "shellexperiencehost", "shellhost", "searchhost",
            "startmenuexperiencehost", "textinputhost", "lockapp", "logonui", "dwm", "taskmgr",
            "mstsc", "rdpclip", "silentpresenter", "applicationframehost"
        };

        /// <summary>
        /// Returns true with appName set only when presenting; appName stays null on every false
        /// result.
        /// </summary>
        public static bool IsPresenting(out string appName) {
            appName = null;
            var hwnd = Native.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return false;

            var cls = new StringBuilder(256);
            Native.GetClassName(hwnd, cls, cls.Capacity);
            string className = cls.ToString();

            uint pid;
            Native.GetWindowThreadProcessId(hwnd, out pid);
            // Windows of this program itself never count as presenting.
            if ((int)pid == Process.GetCurrentProcess().Id) return false;

            string processName = null;
            try {
                // If the process cannot be opened, processName stays null and the process
                // exclusion list is skipped.
                using (var process = Process.GetProcessById((int)pid)) processName = process.ProcessName;
            } catch {
            }

            // PowerPoint 슬라이드 쇼 창(screenClass)은 창 크기와 관계없이 발표 중으로 봅니다.
            if (className == "screenClass") {
                appName = string.IsNullOrEmpty(processName) ? "PowerPoint" : processName;
                return true;
            }

            foreach (var ex in ExcludedClasses) {
                if (string.Equals(className, ex, StringComparison.OrdinalIgnoreCase)) return false;
            }
            if (!string.IsNullOrEmpty(processName)) {
                foreach (var ex in ExcludedProcesses) {
                    if (string.Equals(processName, ex, StringComparison.OrdinalIgnoreCase)) return false;
                }
            }

            Native.RECT rect;
            if (!Native.GetWindowRect(hwnd, out rect)) return false;

            // The nearest monitor is used so a window lying partly off-screen is still measured
            // against one monitor.
            var monitor = Native.MonitorFromWindow(hwnd, Native.MONITOR_DEFAULTTONEAREST);
            if (monitor == IntPtr.Zero) return false;
            var info = new Native.MONITORINFO();
            info.cbSize = Marshal.SizeOf(typeof(Native.MONITORINFO));
            if (!Native.GetMonitorInfo(monitor, ref info)) return false;

            // The full monitor rectangle is the reference, not the work area, so space left for
            // the taskbar counts against coverage.
            var area = info.rcMonitor;
            long monitorArea = (long)area.Width * area.Height;
            if (monitorArea <= 0) return false;

            // Width and height of the window clipped to the monitor, so any part hanging past an
            // edge is not counted.
            long width = Math.Min(rect.Right, area.Right) - Math.Max(rect.Left, area.Left);
            long height = Math.Min(rect.Bottom, area.Bottom) - Math.Max(rect.Top, area.Top);
            if (width <= 0 || height <= 0) return false;

            double coverage = (double)(width * height) / monitorArea;
            // On a 1920×1080 monitor a 1920×1040 window covers about 0.963 and passes, while a
            // 1920×1030 window covers about 0.954 and is rejected.
            if (coverage < 0.96) return false;

            appName = string.IsNullOrEmpty(processName) ? "전체 화면 앱" : processName;
            return true;
        }
    }
}
