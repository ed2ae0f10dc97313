/*
 * Entry point for the tool, which dispatches on the first command-line argument. Help, version,
 * state, probe, self-test and the on/off/toggle switches each do their work, print through
 * ConsoleHost and return an exit code without opening the main window. Any other argument, or
 * none, opens MainForm under a named mutex so only one windowed instance runs, and `--tray` or
 * `--silent` start it hidden. Each path loads AppSettings and builds its own PresenterEngine, and
 * every path that uses Dnd calls Dnd.Release before it returns. The exit code is 0 on success and
 * 1 when a switch or self-test check fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace SilentPresenter
{
    /// <summary>
    /// Shared constants: the window title, the product and version strings, the mutex name that
    /// enforces a single instance, and the hotkey label that is also built into the help text.
    /// </summary>
    internal static class AppInfo
    {
        public const string Title = "발표 모드";
        public const string Product = "SilentPresenter";
        public const string Version = "1.1.0";
        public const string MutexName = "SilentPresenter.SingleInstance";
        public const string HotkeyText = "Ctrl+Alt+P";
    }

    internal static class Program
    {
        private const string HelpText =
            "발표 모드 (SilentPresenter) " + AppInfo.Version + "\n" +
            "\n" +
            "사용법:\n" +
            "  SilentPresenter.exe                설정 창 열기\n" +
            "  SilentPresenter.exe --tray         트레이에서만 실행\n" +
            "  SilentPresenter.exe --on           발표 모드 켜기 (창 없이)\n" +
            "  SilentPresenter.exe --off          발표 모드 끄기 (창 없이)\n" +
            "  SilentPresenter.exe --toggle       현재 상태 반대로 전환\n" +
            "  SilentPresenter.exe --state        현재 상태 출력\n" +
            "  SilentPresenter.exe --selftest     동작 확인\n" +
            "  SilentPresenter.exe --dnd-probe    방해 금지(집중 지원) 자동화 진단\n" +
            "  SilentPresenter.exe --help         이 도움말\n" +
            "\n" +
            "단축키: " + AppInfo.HotkeyText + " (발표 모드 켜기/끄기)\n";

        [STAThread]
        private static int Main(string[] args)
        {
            // Only the first argument is read, trimmed and lower-cased, so " --ON" behaves like
            // "--on"; with no arguments the mode is empty and falls through to the windowed start.
            string mode = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";

            if (mode == "--help" || mode == "-h" || mode == "/?" || mode == "-?")
            {
                ConsoleHost.WriteLine(HelpText);
                return 0;
            }
            if (mode == "--version" || mode == "-v")
            {
                ConsoleHost.WriteLine("SilentPresenter " + AppInfo.Version);
                return 0;
            }
            if (mode == "--state")
            {
                AppSettings settings = AppSettings.Load();
                PresenterEngine engine = new PresenterEngine(settings);
                engine.RestoreFromRuntimeState();
                foreach (string line in engine.DescribeState())
                {
                    ConsoleHost.WriteLine(line);
                }
                Dnd.Release();
                return 0;
            }
            if (mode == "--selftest")
            {
                return RunSelfTest();
            }
            if (mode == "--dnd-probe")
            {
                foreach (string line in Dnd.ProbeLines())
                {
                    ConsoleHost.WriteLine(line);
                }
                Dnd.Release();
                return 0;
            }
            // Not listed in the help text: opens a hidden MainForm only to show the tray menu
            // preview, and it does not take the single-instance mutex.
            if (mode == "--menu-preview")
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        // Scale factor relative to 96 DPI, for example a 144 DPI screen gives 1.5;
                        // any failure to read the DPI falls back to 1.
                        Theme.Dpi = probe.DpiX / 96f;
                    }
                }
                catch
                {
                    Theme.Dpi = 1f;
                }
                AppSettings settings = AppSettings.Load();
                PresenterEngine engine = new PresenterEngine(settings);
                using (MainForm preview = new MainForm(settings, engine))
                {
                    preview.StartHidden = true;
                    // BeginInvoke queues the preview until after Load has returned, so the menu is
                    // shown once the form's handle and layout exist.
                    preview.Load += delegate
                    {
                        preview.BeginInvoke(new MethodInvoker(() => preview.ShowMenuPreview(320, 220)));
                    };
                    Application.Run(preview);
                }
                Dnd.Release();
                return 0;
            }

            // These switches never take the mutex, so they can change the mode while a tray
            // instance is running.
            if (mode == "--on" || mode == "--off" || mode == "--toggle")
            {
                AppSettings settings = AppSettings.Load();
                PresenterEngine engine = new PresenterEngine(settings);
                // Restoring the saved runtime state first means `--toggle` inverts the mode that
                // was last stored, not the default state of a fresh engine.
                engine.RestoreFromRuntimeState();
                bool desired = mode == "--on" ? true :
                               mode == "--off" ? false : !engine.Active;
                string status;
                // The second argument is false on every command-line path here; the exit code
                // follows only the success flag, whatever the resulting mode is.
                bool ok = engine.SetEnabled(desired, false, out status);
                ConsoleHost.WriteLine(status);
                ConsoleHost.WriteLine(desired ? "발표 모드: 켜짐" : "발표 모드: 꺼짐");
                Dnd.Release();
                return ok ? 0 : 1;
            }

            bool startHidden = mode == "--tray" || mode == "--silent";

            bool created;
            // Asking for initial ownership means `created` is true only for the first process to
            // make this named mutex; later launches print a notice and exit with 0.
            Mutex mutex = new Mutex(true, AppInfo.MutexName, out created);
            try
            {
                if (!created)
                {
                    ConsoleHost.WriteLine("이미 실행 중입니다. 트레이 아이콘을 확인하세요.");
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // These handlers only write to the log; the ThreadException handler also lets the
                // UI keep running after an exception on the UI thread.
                Application.ThreadException += delegate (object sender, ThreadExceptionEventArgs e)
                {
                    Log.Write("UI 예외: " + e.Exception);
                };
                AppDomain.CurrentDomain.UnhandledException += delegate (object sender, UnhandledExceptionEventArgs e)
                {
                    Log.Write("치명적 예외: " + e.ExceptionObject);
                };

                try
                {
                    using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        Theme.Dpi = probe.DpiX / 96f;
                    }
                }
                catch
                {
                    Theme.Dpi = 1f;
                }

                AppSettings settings = AppSettings.Load();
                PresenterEngine engine = new PresenterEngine(settings);
                engine.RestoreFromRuntimeState();
                try
                {
                    using (MainForm form = new MainForm(settings, engine))
                    {
                        form.StartHidden = startHidden;
                        Application.Run(form);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and then rethrown, so the process still fails; the
                    // finally block disposes the mutex on either path.
                    Log.Write("창 생성/실행 실패: " + ex);
                    throw;
                }
                Dnd.Release();
                // The mutex is released only after the form closes and Dnd is released, so a new
                // instance can start only once this one has finished with the window.
                mutex.ReleaseMutex();
            }
            finally
            {
                mutex.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Runs each check in turn and prints one line per check; only the do-not-disturb and
        /// screen-awake checks add to the failure count, while mute, sessions and full-screen
        /// detection are reported for information only.
        /// </summary>
        private static int RunSelfTest()
        {
            ConsoleHost.WriteLine(AppInfo.Title + " 동작 확인 (" + AppInfo.Product + " " + AppInfo.Version + ")");
            int failures = 0;

            bool? mute = SystemAudio.GetMute();
            if (mute.HasValue)
            {
                ConsoleHost.WriteLine("[확인] 기본 재생 장치: 음소거=" + (mute.Value ? "예" : "아니오"));
            }

            // An empty snapshot is reported as information, not as a failure, because no app may
            // be playing sound.
            List<string> sessions = AudioSessions.Snapshot();
            if (sessions.Count > 0)
            {
                ConsoleHost.WriteLine("[통과] 앱별 소리 제어 (세션 " + sessions.Count + "개 감지)");
                foreach (string s in sessions)
                {
                    ConsoleHost.WriteLine("        · " + s);
                }
            }
            else
            {
                ConsoleHost.WriteLine("[정보] 재생 중인 앱이 없어 소리 세션을 확인하지 못했습니다.");
            }

            bool? dnd = Dnd.GetState();
            if (dnd.HasValue)
            {
                ConsoleHost.WriteLine("[확인] " + WinVersion.Name + " · 방해 금지 컨트롤: " + (dnd.Value ? "켜짐" : "꺼짐"));
                string restoreError;
                // The check flips do-not-disturb to the opposite state and reads it back, so a
                // pass needs both a successful call and the expected new value.
                bool toggled = Dnd.SetState(!dnd.Value, out restoreError);
                bool? after = Dnd.GetState();
                bool toggleOk = toggled && after.HasValue && after.Value == !dnd.Value;
                if (toggleOk)
                {
                    ConsoleHost.WriteLine("[통과] 방해 금지 켜기/끄기");
                    // The original state is put back whenever the toggle went through, also when
                    // the read-back disagreed (below); a failed toggle shows its error text.
                    Dnd.SetState(dnd.Value, out restoreError);
                }
                else
                {
                    if (toggled) Dnd.SetState(dnd.Value, out restoreError);
                    ConsoleHost.WriteLine("[실패] 방해 금지 제어: " + (toggled ? "바꾼 상태를 다시 읽지 못했습니다." : restoreError));
                    failures++;
                }
            }
            else
            {
                ConsoleHost.WriteLine("[실패] 설정 앱의 '방해 금지' 스위치를 찾지 못했습니다.");
                failures++;
            }

            uint flags = Native.SetThreadExecutionState(Native.ES_CONTINUOUS |
                                                        Native.ES_SYSTEM_REQUIRED | Native.ES_DISPLAY_REQUIRED);
            Native.SetThreadExecutionState(Native.ES_CONTINUOUS);
            // SetThreadExecutionState returns the previous state flags, or zero when the request
            // fails, so a non-zero result from the first call counts as accepted.
            if (flags != 0)
            {
                ConsoleHost.WriteLine("[통과] 화면 보호기·절전 방지");
            }
            else
            {
                ConsoleHost.WriteLine("[실패] 화면 유지 요청이 거부되었습니다.");
                failures++;
            }

            string what;
            bool presenting = FullScreenDetector.IsPresenting(out what);
            ConsoleHost.WriteLine("[정보] 전체 화면 감지: " + (presenting ? what : "해당 없음"));
            ConsoleHost.WriteLine("[정보] 운영체제: " + WinVersion.Name + " (빌드 " + WinVersion.Build + ")");
            ConsoleHost.WriteLine("저장 위치: " + Paths.DataDir);
            ConsoleHost.WriteLine(failures == 0 ? "결과: 모든 항목 정상" : "결과: " + failures + "개 항목 실패");
            Dnd.Release();
            return failures == 0 ? 0 : 1;
        }
    }
}
