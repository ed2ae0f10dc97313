/*
 * Tests do-not-disturb with muting and keep-awake saved off by OnlyDnd, so the host's dnd file
 * reflects only what the mode did. Most tests run the program as separate processes and vary the
 * dnd, dnd-layout and build inputs that TestHome writes: the Windows 11 toggle, the Windows 10
 * alarms-only choice, the registry fallback when no switch exists, and the probe and self-test
 * reports. Two private matching helpers are reached by reflection, and one test drives MainForm
 * inside the test process.
 */
using System.Reflection;
using Xunit;

namespace SilentPresenter.Tests
{
    /// <summary>Do-not-disturb through the Settings app's switch, seen through UI Automation's stand-in.</summary>
    [Collection("host")]
    public class DndTests
    {
        /// <summary>
        /// The caller owns the returned home and must dispose it; DoNotDisturb keeps its default.
        /// </summary>
        static TestHome OnlyDnd()
        {
            var home = new TestHome();
            new AppSettings { MuteAudio = false, KeepAwake = false }.Save();
            return home;
        }

        [Fact]
        public void OnTurnsTheSwitchOnAndOffInALaterProcessTurnsOffOnlyWhatItTurnedOn()
        {
            using (var home = OnlyDnd())
            {
                home.Run("--on");
                Assert.Equal("on", home.Read("dnd"));
                Assert.Contains("방해 금지(알림 배너): 켜짐", home.Run("--state"));
                home.Run("--off");
                Assert.Equal("off", home.Read("dnd"));

                home.Write("dnd", "on");          // the user had it on already
                // The switch was already on before --on, so --off must leave it on; the later
                // process can know this only from what the earlier one stored.
                home.Run("--on");
                home.Run("--off");
                Assert.Equal("on", home.Read("dnd"));
            }
        }

        [Fact]
        public void Windows10FocusAssistSelectsAlarmsOnlyThenOff()
        {
            using (var home = OnlyDnd())
            {
                // The win10 layout offers focus assist as radio choices, and the probe must find
                // the alarms-only one by its name.
                home.Write("dnd-layout", "win10");
                Assert.Contains("[이름 기반] 라디오(알람만) · 이름=알람만", home.Run("--dnd-probe"));
                home.Run("--on");
                Assert.Equal("alarms", home.Read("dnd"));
                home.Run("--off");
                Assert.Equal("off", home.Read("dnd"));

                home.Write("dnd", "priority");    // neither known choice: unknown, and the mode sets alarms only
                Assert.Contains("[현재 상태] 확인 불가", home.Run("--dnd-probe"));
                home.Run("--on");
                Assert.Equal("alarms", home.Read("dnd"));
            }
        }

        [Fact]
        public void WithoutASwitchWindows10BlocksToastsAndWindows11ReportsTheError()
        {
            using (var home = OnlyDnd())
            {
                // With no switch at all on build 19045, --on falls back to blocking toasts through
                // the registry, and --off lifts that block.
                home.Write("dnd-layout", "none");
                home.SetBuild(19045);
                home.Run("--on");
                Assert.Contains("알림 차단(예비 수단): 적용됨", home.Run("--state"));
                Assert.Contains("[예비 수단] 레지스트리 알림 차단 적용됨", home.Run("--dnd-probe"));
                home.Run("--off");
                Assert.Contains("알림 차단(예비 수단): 해제됨", home.Run("--state"));

                // On build 22631 the same missing switch is an error: --on exits 1 yet still
                // starts the presentation setting, and no registry fallback is applied. Saving new
                // settings here also turns keep-awake back on, since only MuteAudio is overridden.
                home.SetBuild(22631);
                new AppSettings { MuteAudio = false }.Save();
                string output = home.Run("--on", 1);
                Assert.Contains("'방해 금지'(Windows 10은 '집중 지원') 스위치를 찾지 못했습니다", output);
                Assert.Equal("started", home.Read("presentation"));
                Assert.Contains("알림 차단(예비 수단): 해제됨", home.Run("--state"));

                string selftest = home.Run("--selftest", 1);
                Assert.Contains("[실패] 설정 앱의 '방해 금지' 스위치를 찾지 못했습니다.", selftest);
                Assert.Contains("결과: 1개 항목 실패", selftest);
            }
        }

        [Fact]
        public void ProbeAndSelfTestFindToggleAndRestoreTheSwitch()
        {
            using (var home = OnlyDnd())
            {
                home.SetBuild(22631);
                // The probe report is compared line by line, so the order and count of its five
                // lines are fixed; Trim drops the trailing newline before Split.
                Assert.Equal(new[] { "[자동화ID] 있음 · 이름=방해 금지", "[이름 기반] 토글 · 이름=방해 금지", "[현재 상태] 꺼짐",
                                     "[운영체제] Windows 11 (빌드 22631)", "[예비 수단] 레지스트리 알림 차단 해제됨" },
                             home.Run("--dnd-probe").Trim().Split('\n'));
                // The self-test switches do-not-disturb on and off to check it, and must leave the
                // switch off, as it found it.
                string selftest = home.Run("--selftest");
                Assert.Contains("[확인] Windows 11 · 방해 금지 컨트롤: 꺼짐", selftest);
                Assert.Contains("[통과] 방해 금지 켜기/끄기", selftest);
                Assert.Equal("off", home.Read("dnd"));
            }
        }

        [Fact]
        public void OffHintsMatchWholeWordsAndFocusHintsAnyCase()
        {
            // Both helpers are private statics found by name; renaming one makes GetMethod return
            // null and Invoke throw.
            MethodInfo equals = typeof(Dnd).GetMethod("EqualsHint", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo contains = typeof(Dnd).GetMethod("ContainsHint", BindingFlags.NonPublic | BindingFlags.Static);
            string[] off = { "끄기", "off" };
            // EqualsHint ignores case and surrounding spaces and accepts a hint as a whole word
            // ("off now"), but not as the start of a longer word ("Office"); null gives false.
            Assert.True((bool)equals.Invoke(null, new object[] { " Off ", off }));
            Assert.True((bool)equals.Invoke(null, new object[] { "off now", off }));
            Assert.False((bool)equals.Invoke(null, new object[] { "Office", off }));
            Assert.False((bool)equals.Invoke(null, new object[] { null, off }));
            // ContainsHint finds a hint anywhere in any case, and an empty string matches nothing.
            Assert.True((bool)contains.Invoke(null, new object[] { "Turn on Do Not Disturb", new[] { "do not disturb" } }));
            Assert.False((bool)contains.Invoke(null, new object[] { "", new[] { "do not disturb" } }));
        }

        [Fact]
        public void TheWindowSummaryShowsDoNotDisturbOnWhileTheModeIsOn()
        {
            using (var home = new TestHome())
            {
                var settings = new AppSettings { MuteAudio = false, KeepAwake = false };
                // The engine runs inside the test process, so the dnd file it changes is found
                // through the WINHOST_DIR this TestHome set.
                var engine = new PresenterEngine(settings);
                var form = Ui.Open(settings, engine);
                Ui.Click(Ui.Field<PillButton>(form, "_button"));
                Ui.AwaitMode(form, engine, true);
                Assert.Equal("on", home.Read("dnd"));
                Assert.Contains("방해 금지 / 집중 지원=켜짐", Ui.SummaryRows(form));
                Ui.Exit(form);
                Assert.Equal("off", home.Read("dnd"));
            }
        }
    }
}
