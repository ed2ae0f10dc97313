/*
 * Runs the built program as a separate process for each argument and checks both what it prints
 * and the files the fake host leaves under WINHOST_DIR. Every call is a fresh process, so anything
 * that carries from one call to the next must come from what the previous process stored. The
 * "host" collection keeps these tests from running in parallel with the other classes over the
 * environment variables TestHome sets.
 */
using System;
using Xunit;

namespace SilentPresenter.Tests
{
    /// <summary>The command-line jobs, each run as its own process from Program.Main.</summary>
    [Collection("host")]
    public class CommandLineTests
    {
        [Fact]
        public void HelpAndVersionPrintTheirText()
        {
            using (var home = new TestHome())
            {
                string help = home.Run("--help");
                // The help text must open with AppInfo.Version, but --version is checked against a
                // literal, so changing the version means updating both assertions.
                Assert.StartsWith("발표 모드 (SilentPresenter) " + AppInfo.Version, help);
                Assert.Contains("--dnd-probe", help);
                Assert.Contains("단축키: Ctrl+Alt+P", help);
                Assert.Equal("SilentPresenter 1.1.0", home.Run("--version").Trim());
            }
        }

        [Fact]
        public void OnOffAndToggleCarryKeepAwakeAndPresentationSettingsAcrossProcesses()
        {
            using (var home = new TestHome())
            {
                // With do-not-disturb and muting saved off, only keep-awake and the presentation
                // setting change, so the checks below see just those two effects.
                new AppSettings { DoNotDisturb = false, MuteAudio = false }.Save();

                Assert.Contains("발표 모드: 켜짐", home.Run("--on"));
                Assert.Equal("flags=0x80000003", home.Read("execution-state"));
                Assert.Equal("started", home.Read("presentation"));
                string state = home.Run("--state");
                Assert.StartsWith("발표 모드: 켜짐 (", state);
                Assert.Contains("프레젠테이션 설정: 적용 중", state);

                Assert.Contains("발표 모드: 꺼짐", home.Run("--toggle"));
                Assert.Equal("flags=0x80000000", home.Read("execution-state"));
                Assert.Equal("stopped", home.Read("presentation"));
                Assert.Contains("프레젠테이션 설정: 해제", home.Run("--state"));
                // Replace turns "발표 모드: 켜짐" into "발표 모드 켜짐", so the check accepts either the colon
                // form or the spaced form of the message.
                Assert.Contains("발표 모드 켜짐", home.Run("--toggle").Replace(": ", " "));
                Assert.Contains("발표 모드를 끄고 원래 상태로 돌렸습니다", home.Run("--off"));
                // A second --off, with the mode already off, prints the already-off message and
                // still exits 0.
                Assert.Contains("발표 모드가 꺼져 있습니다.", home.Run("--off"));
            }
        }

        [Fact]
        public void SelfTestAndStateReportTheScreenCheckDetectionAndOs()
        {
            using (var home = new TestHome())
            {
                home.SetBuild(22631);
                int pid = home.StartApp("POWERPNT");
                // The slide-show window class is owned by the renamed POWERPNT process, so
                // detection reports that process name.
                home.Write("foreground", "class=screenClass\npid=" + pid + "\nwindow=0 0 800 600\n");

                string selftest = home.Run("--selftest");
                Assert.Contains("[통과] 화면 보호기·절전 방지", selftest);
                Assert.Contains("[정보] 전체 화면 감지: POWERPNT", selftest);
                Assert.Contains("[정보] 운영체제: Windows 11 (빌드 22631)", selftest);
                Assert.Contains("결과: 모든 항목 정상", selftest);

                // An empty foreground file means no foreground window, which the state report
                // shows as none.
                home.Write("foreground", "");
                string state = home.Run("--state");
                Assert.Contains("전체 화면 감지: 없음", state);
                Assert.Contains("운영체제: Windows 11 (빌드 22631)", state);
            }
        }
    }
}
