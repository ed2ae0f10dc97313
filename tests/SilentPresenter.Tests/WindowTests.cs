/*
 * Drives MainForm inside the test process as a user would, through Ui helpers that reach private
 * fields and methods by reflection and pump WinForms messages until the engine and window settle.
 * Each test builds a form and a PresenterEngine as a pair and checks the window's cards and
 * switches, the tray menu, the hotkey message, saved settings, the startup Run value, or the
 * auto-detect streak rule. A mode change is complete only after messages are pumped, so AwaitMode
 * comes before any assertion, and each test ends through the exit link or the tray's exit item so
 * the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SilentPresenter.Tests
{
    /// <summary>
    /// Drives MainForm as a user would: a click is the control's own OnClick, a tray item is
    /// clicked on the menu that opening the tray builds.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Finds the field on the object's runtime type only, so a private field declared on a base
        /// class is not found; a wrong name gives a null FieldInfo and a NullReferenceException.
        /// </summary>
        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Walks from the runtime type up through each base class with DeclaredOnly, so a protected
        /// method such as Control.OnClick is found on whichever class declares it, the most derived
        /// first. If no class declares the name, method stays null and Invoke throws.
        /// </summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target.GetType();
            MethodInfo method = null;
            for (; method == null && type != null; type = type.BaseType)
                method = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            return method.Invoke(target, args);
        }

        /// <summary>Runs the UI until the engine is in that mode and the window has taken the result.</summary>
        public static void AwaitMode(MainForm form, PresenterEngine engine, bool active)
        {
            // Waiting for _busy to clear as well keeps assertions from running before the form has
            // taken the engine's result.
            TestHome.Pump(() => engine.Active == active && !Field<bool>(form, "_busy"));
        }

        /// <summary>
        /// Calling the protected OnClick raises Click as a real click would, without any mouse
        /// input.
        /// </summary>
        public static void Click(Control control) { Call(control, "OnClick", EventArgs.Empty); }

        public static ToolStripItem TrayItem(MainForm form, string text)
        {
            // The tray menu is rebuilt first, so its items and check marks match the current
            // settings.
            Call(form, "BuildTrayMenu");
            return Field<ContextMenuStrip>(form, "_menu").Items.Cast<ToolStripItem>().First(i => i.Text == text);
        }

        public static List<string> SummaryRows(MainForm form)
        {
            return Field<RowsCard>(form, "_rowsCard").Rows.Select(r => r.Label + "=" + r.Value).ToList();
        }

        public static MainForm Open(AppSettings settings, PresenterEngine engine)
        {
            // Show and one DoEvents create the handle and let startup messages run before the test
            // touches the form.
            var form = new MainForm(settings, engine);
            form.Show();
            Application.DoEvents();
            return form;
        }

        public static void Exit(MainForm form)
        {
            // The exit link is found by its text and its click is raised with its first link;
            // afterwards the form must be disposed, not just hidden.
            var exit = form.Controls.OfType<LinkLabel>().Single(l => l.Text == "프로그램 종료");
            Call(exit, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(exit.Links[0]));
            Assert.True(form.IsDisposed);
        }
    }

    /// <summary>
    /// The window and tray jobs, on MainForm joined to an engine as Program joins them, under Xvfb.
    /// A click is the control's own OnClick; the hotkey is WM_HOTKEY through MainForm.WndProc.
    /// </summary>
    [Collection("host")]
    public class WindowTests
    {
        [Fact]
        public void WindowShowsItsCardsButtonSwitchesAndNote()
        {
            using (new TestHome())
            {
                var form = Ui.Open(new AppSettings(), new PresenterEngine(new AppSettings()));
                Assert.Equal("발표 모드", form.Text);
                Assert.Equal("발표 모드 꺼짐", Ui.Field<StatusCard>(form, "_statusCard").Headline);
                Assert.Equal("발표 모드 시작", Ui.Field<PillButton>(form, "_button").Text);
                var captions = Ui.Field<CardPanel>(form, "_optionsCard").Controls.OfType<SwitchRow>().Select(r => r.Caption).ToList();
                Assert.Equal(new[] { "방해 금지 / 집중 지원", "다른 앱 소리 음소거", "브라우저 소리 유지 (YouTube 등)",
                                     "화면 보호기·절전 방지", "프레젠테이션 자동 감지", "Windows 시작 시 자동 실행" }, captions);
                Assert.Contains("다른 앱 소리=—", Ui.SummaryRows(form));
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text.StartsWith("우선 순위 알림"));

                form.Close();                     // closing only hides to the tray
                Assert.False(form.Visible);
                Assert.False(form.IsDisposed);
                Ui.Exit(form);
            }
        }

        [Fact]
        public void HiddenStartAndTrayMenuPreview()
        {
            using (new TestHome())
            {
                // StartHidden is set before Show, so the window must stay invisible after the
                // first message pump.
                var form = new MainForm(new AppSettings(), new PresenterEngine(new AppSettings())) { StartHidden = true };
                form.Show();
                Application.DoEvents();
                Assert.False(form.Visible);

                // ShowMenuPreview opens the tray menu at the given point; the expected list fixes
                // every item's text and order, with separators read as empty strings.
                form.ShowMenuPreview(320, 220);
                var menu = Ui.Field<ContextMenuStrip>(form, "_menu");
                Assert.True(menu.Visible);
                Assert.Equal(new[] { "발표 모드", "대기 중 · 알림 정상", "", "발표 모드 켜기", "설정 창 열기", "",
                                     "방해 금지 / 집중 지원", "다른 앱 소리 음소거", "브라우저 소리 유지", "프레젠테이션 자동 감지", "", "종료" },
                             menu.Items.Cast<ToolStripItem>().Select(i => i.Text ?? ""));
                menu.Close();
                menu.Items.Cast<ToolStripItem>().First(i => i.Text == "설정 창 열기").PerformClick();
                Assert.True(form.Visible);
                Ui.Exit(form);
            }
        }

        [Fact]
        public void ButtonTrayActionAndHotkeyEachSwitchTheMode()
        {
            using (var home = new TestHome())
            {
                var settings = new AppSettings { DoNotDisturb = false, MuteAudio = false };
                var engine = new PresenterEngine(settings);
                var form = Ui.Open(settings, engine);

                Ui.Click(Ui.Field<PillButton>(form, "_button"));
                Ui.AwaitMode(form, engine, true);
                Assert.Equal("started", home.Read("presentation"));
                Assert.Contains("화면 보호기·절전=방지 중", Ui.SummaryRows(form));
                Assert.Contains("프레젠테이션 설정=적용 중", Ui.SummaryRows(form));
                Assert.Equal("발표 모드 끄기 (원래대로)", Ui.Field<PillButton>(form, "_button").Text);

                // The tray item reads "발표 모드 끄기", shorter than the button's text, since items are
                // found by exact text.
                Ui.TrayItem(form, "발표 모드 끄기").PerformClick();
                Ui.AwaitMode(form, engine, false);
                Assert.Equal("stopped", home.Read("presentation"));
                // Turning off returns the keep-awake flags to the same value the command-line test
                // sees after --toggle.
                Assert.Equal("flags=0x80000000", home.Read("execution-state"));

                // 0x0312 is WM_HOTKEY; 0x5349 is the wParam the form takes as its hotkey, and
                // WndProc is called directly rather than posting the message.
                var hotkey = Message.Create(form.Handle, 0x0312, (IntPtr)0x5349, IntPtr.Zero);
                Ui.Call(form, "WndProc", hotkey);
                Ui.AwaitMode(form, engine, true);

                Ui.TrayItem(form, "종료").PerformClick();   // exit turns the mode off first
                Assert.False(engine.Active);
                Assert.Equal("stopped", home.Read("presentation"));
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void OptionSwitchesAndTheirTrayTwinsFlipSaveAndStayInStep()
        {
            using (new TestHome())
            {
                var settings = new AppSettings();
                var form = Ui.Open(settings, new PresenterEngine(settings));
                var mute = Ui.Field<SwitchRow>(form, "_switchMute");

                // One click flips the mute switch off, saves the settings file at once, and the
                // rebuilt tray item shows the same unchecked state; the tray twin then flips both
                // back.
                Ui.Click(mute);
                Assert.False(mute.Checked);
                Assert.False(AppSettings.Load().MuteAudio);
                Assert.False(((ToolStripMenuItem)Ui.TrayItem(form, "다른 앱 소리 음소거")).Checked);

                Ui.TrayItem(form, "다른 앱 소리 음소거").PerformClick();
                Assert.True(mute.Checked);
                Assert.True(AppSettings.Load().MuteAudio);

                Ui.TrayItem(form, "브라우저 소리 유지").PerformClick();
                Assert.False(Ui.Field<SwitchRow>(form, "_switchBrowser").Checked);
                Assert.Contains("브라우저 소리=함께 음소거", Ui.SummaryRows(form));

                // The startup switch writes a Run value named SilentPresenter ending in the quoted
                // executable path and --tray; a second click removes it and saves StartWithWindows
                // as false.
                const string run = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";
                Ui.Click(Ui.Field<SwitchRow>(form, "_switchStartup"));
                Assert.EndsWith(Application.ExecutablePath + "\" --tray", (string)Registry.GetValue(run, "SilentPresenter", null));
                Ui.Click(Ui.Field<SwitchRow>(form, "_switchStartup"));
                Assert.Null(Registry.GetValue(run, "SilentPresenter", null));
                Assert.False(AppSettings.Load().StartWithWindows);
                Ui.Exit(form);
            }
        }

        [Fact]
        public void AutoDetectNeedsTwoTicksInARowAndEndsOnlyWhatItStarted()
        {
            using (var home = new TestHome())
            {
                var settings = new AppSettings { DoNotDisturb = false, MuteAudio = false };
                var engine = new PresenterEngine(settings);
                var form = Ui.Open(settings, engine);
                // The timer is stopped so that only the explicit AutoTick calls below count toward
                // a streak.
                Ui.Field<Timer>(form, "_autoTimer").Stop();
                int show = home.StartApp("POWERPNT");
                string slideShow = "class=screenClass\npid=" + show + "\nwindow=0 0 1920 1080\n";

                home.Write("foreground", slideShow);
                // A slide-show tick followed by an empty one resets the count, so one matching
                // tick after that is still not enough.
                Ui.Call(form, "AutoTick");
                home.Write("foreground", "");
                Ui.Call(form, "AutoTick");           // the streak is broken
                home.Write("foreground", slideShow);
                Ui.Call(form, "AutoTick");
                Assert.False(engine.Active);
                // The second matching tick in a row turns the mode on, marked as started by
                // detection.
                Ui.Call(form, "AutoTick");
                Ui.AwaitMode(form, engine, true);
                Assert.True(engine.AutoActive);

                home.Write("foreground", "");
                // Ending also takes two ticks: after a single empty tick the mode stays on.
                Ui.Call(form, "AutoTick");
                Assert.True(engine.Active);
                Ui.Call(form, "AutoTick");
                Ui.AwaitMode(form, engine, false);

                Ui.Click(Ui.Field<PillButton>(form, "_button"));   // started by hand: detection leaves it on
                Ui.AwaitMode(form, engine, true);
                // The foreground is still empty, so three ticks would end an auto-started mode,
                // yet a mode turned on by hand stays on.
                Ui.Call(form, "AutoTick");
                Ui.Call(form, "AutoTick");
                Ui.Call(form, "AutoTick");
                Assert.True(engine.Active);
                Ui.Exit(form);
            }
        }
    }
}
