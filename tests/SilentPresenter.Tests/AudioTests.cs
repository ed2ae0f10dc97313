/*
 * Checks that other apps' audio is muted while presentation mode is on and that afterwards only
 * the sessions this program muted are unmuted. The tests drive the code three ways: by calling
 * AudioSessions directly, by running the program as a separate process with --on, --off, --toggle,
 * --state and --selftest, and through the tray window. Each test works inside a TestHome, writes
 * the session list it wants into the host's sessions file, and reads that file back to see what
 * was muted. Sessions that were already muted before the program acted are expected to stay muted
 * after restoring.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace SilentPresenter.Tests
{
    /// <summary>Muting other apps and restoring them, through Core Audio's stand-in.</summary>
    [Collection("host")]
    public class AudioTests
    {
        /// <summary>
        /// Builds one line of the sessions file as these tests write it: the pid, a field fixed at
        /// 1, the mute bit, and the session id, so Line(42, true, "{zoom}") gives "42 1 1 {zoom}".
        /// </summary>
        static string Line(int pid, bool muted, string id) { return pid + " 1 " + (muted ? "1 " : "0 ") + id; }

        [Fact]
        public void MuteOthersSkipsThisProgramAllowedAndPreMutedSessionsAndRestoresOnlyItsOwn()
        {
            using (var home = new TestHome())
            {
                // The muted and pre-muted id lists are static, so they are emptied first to keep
                // ids left by another test out of the counts.
                AudioSessions.LoadMutedIds(new List<string>());
                AudioSessions.LoadPreMutedIds(new List<string>());
                // self is this test process, which MuteOthers must skip. Chrome is kept by the
                // default browser setting, and kakaotalk's session starts muted, so zoom is the
                // only session the first pass mutes.
                int self = Process.GetCurrentProcess().Id, chrome = home.StartApp("chrome"), zoom = home.StartApp("zoom");
                string[] sessions = { Line(self, false, "{self}"), Line(chrome, false, "{chrome}|tab 1"),
                                      Line(zoom, false, "{zoom}"), Line(home.StartApp("kakaotalk"), true, "{kakao}") };
                home.Sessions(sessions);
                var keepBrowsers = new AppSettings().AllowedProcesses();
                int count;
                string error;

                Assert.True(AudioSessions.MuteOthers(keepBrowsers, out count, out error));
                Assert.Equal(1, count);
                Assert.Equal(new[] { Line(self, false, "{self}"), Line(chrome, false, "{chrome}|tab 1"),
                                     Line(zoom, true, "{zoom}"), sessions[3] }, home.Read("sessions").Split('\n'));
                Assert.True(AudioSessions.MuteOthers(keepBrowsers, out count, out error));
                Assert.Equal(0, count);                                       // nothing new this pass

                // Rewrites the file as the host would show it after the first pass, with zoom
                // muted, and adds a session from a newly started app. It then mutes again with
                // browsers no longer kept.
                home.Sessions(sessions[0], sessions[1], Line(zoom, true, "{zoom}"), sessions[3], Line(home.StartApp("discord"), false, "{late}"));
                Assert.True(AudioSessions.MuteOthers(new AppSettings { KeepBrowserAudio = false }.AllowedProcesses(), out count, out error));
                Assert.Equal(2, count);                                       // the late app and, browsers no longer kept, chrome
                // Muted ids keep the order they were muted in: zoom from the first pass, then
                // chrome and the late app. kakao is tracked separately as pre-muted.
                Assert.Equal(new[] { "{zoom}", "{chrome}|tab 1", "{late}" }, AudioSessions.GetMutedIds());
                Assert.Equal(new[] { "{kakao}" }, AudioSessions.GetPreMutedIds());

                AudioSessions.RestoreAll();
                Assert.Equal(0, AudioSessions.MutedSessionCount);
                // Removing kakao's line first must leave no " 1 {" in the file, meaning no other
                // line has its mute bit set just before its id.
                Assert.DoesNotContain(" 1 {", home.Read("sessions").Replace(sessions[3], ""));
                Assert.Contains(sessions[3], home.Read("sessions"));           // muted before: stays muted
            }
        }

        [Fact]
        public void OnMutesOtherAppsAndOffInALaterProcessUnmutesExactlyThose()
        {
            using (var home = new TestHome())
            {
                // The child processes read the settings saved here, so DoNotDisturb is turned off
                // on disk rather than only in memory.
                new AppSettings { DoNotDisturb = false }.Save();
                int chrome = home.StartApp("chrome"), zoom = home.StartApp("zoom"), kakao = home.StartApp("kakaotalk");
                home.Sessions(Line(chrome, false, "{chrome}"), Line(zoom, false, "{zoom}"), Line(kakao, true, "{kakao}"));

                // --on and --off run as separate processes, so the record of which sessions to
                // unmute has to carry over between them. --off leaving kakao muted shows that it
                // restores only the sessions --on muted.
                home.Run("--on");
                string state = home.Run("--state");
                Assert.Contains("  · zoom (PID " + zoom + ") · 음소거", state);
                Assert.Contains("  · chrome (PID " + chrome + ") · 재생 중", state);
                Assert.Contains("  · kakaotalk (PID " + kakao + ") · 음소거", state);

                home.Run("--off");
                Assert.Equal(new[] { Line(chrome, false, "{chrome}"), Line(zoom, false, "{zoom}"), Line(kakao, true, "{kakao}") },
                             home.Read("sessions").Split('\n'));
                // Run again while off, --toggle turns the mode back on and mutes zoom a second
                // time.
                home.Run("--toggle");
                Assert.Contains(Line(zoom, true, "{zoom}"), home.Read("sessions"));
            }
        }

        [Fact]
        public void WithoutASessionsFileMutingReportsItsErrorAndTheOtherStepsStillApply()
        {
            using (var home = new TestHome())
            {
                new AppSettings { DoNotDisturb = false }.Save();
                // With the sessions file gone, muting reports an error, yet the presentation step
                // still runs and writes "started".
                System.IO.File.Delete(System.IO.Path.Combine(home.WinHost, "sessions"));
                string output = home.Run("--on", 1);
                Assert.Contains("앱 소리를 제어할 수 없습니다", output);
                Assert.Contains("발표 모드: 켜짐", output);
                Assert.Equal("started", home.Read("presentation"));
                Assert.Contains("재생 중인 앱 소리: 없음", home.Run("--state"));

                // Sets the default playback device's mute flag and empties the session list before
                // the self-test reads them.
                home.Write("endpoint-mute", "1");
                home.Sessions();
                string selftest = home.Run("--selftest");
                Assert.Contains("[확인] 기본 재생 장치: 음소거=예", selftest);
                Assert.Contains("[정보] 재생 중인 앱이 없어 소리 세션을 확인하지 못했습니다.", selftest);
                // The "4242 0 0 {quiet}" line has 0 in its second field, and the self-test reports
                // one session, so only zoom's line is counted.
                home.Sessions(Line(home.StartApp("zoom"), false, "{zoom}"), "4242 0 0 {quiet}");
                Assert.Contains("[통과] 앱별 소리 제어 (세션 1개 감지)", home.Run("--selftest"));
            }
        }

        [Fact]
        public void InTheWindowTheRefreshMutesALateAppAndTheSummaryCountsThem()
        {
            using (var home = new TestHome())
            {
                // Clears the static muted ids so the window's summary counts only sessions muted
                // in this test.
                AudioSessions.LoadMutedIds(new List<string>());
                var settings = new AppSettings { DoNotDisturb = false, KeepAwake = false };
                var engine = new PresenterEngine(settings);
                var form = Ui.Open(settings, engine);
                int zoom = home.StartApp("zoom");
                home.Sessions(Line(zoom, false, "{zoom}"));
                Ui.TrayItem(form, "발표 모드 켜기").PerformClick();
                Ui.AwaitMode(form, engine, true);
                Assert.Contains("다른 앱 소리=음소거 (1개 앱)", Ui.SummaryRows(form));

                home.Sessions(Line(zoom, true, "{zoom}"), Line(home.StartApp("discord"), false, "{late}"));
                // Calls the refresh timer's OnTick handler by name instead of waiting for the
                // timer. The refresh mutes the app that started after the mode went on.
                Ui.Call(Ui.Field<Timer>(form, "_refreshTimer"), "OnTick", EventArgs.Empty);
                Assert.Contains(" 1 1 {late}", home.Read("sessions"));
                Assert.Contains("다른 앱 소리=음소거 (2개 앱)", Ui.SummaryRows(form));
                Ui.Exit(form);
                // Exiting the window restores what it muted, so no line is left with both its
                // second field and its mute bit at 1.
                Assert.DoesNotContain(" 1 1 ", home.Read("sessions"));
            }
        }
    }
}
