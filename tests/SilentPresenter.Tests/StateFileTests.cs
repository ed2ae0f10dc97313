/*
 * Covers the two files kept under local application data: the settings file AppSettings saves and
 * loads, and the runtime state file a PresenterEngine writes when the mode turns on so a later
 * engine can take it up. TestHome points XDG_DATA_HOME at a fresh folder, so each test starts
 * without either file.
 */
using System;
using System.IO;
using Xunit;

namespace SilentPresenter.Tests
{
    [Collection("host")]
    public class StateFileTests
    {
        [Fact]
        public void SettingsRoundTripThroughTheirFile()
        {
            using (new TestHome())
            {
                // With no file yet, Load returns defaults, in which MuteAudio is on.
                AppSettings settings = AppSettings.Load();
                Assert.True(settings.MuteAudio);
                settings.MuteAudio = false;
                settings.StartWithWindows = true;
                settings.Save();

                AppSettings loaded = AppSettings.Load();
                Assert.False(loaded.MuteAudio);
                Assert.True(loaded.StartWithWindows);
                // DoNotDisturb was never touched, so its default true must survive the round trip.
                Assert.True(loaded.DoNotDisturb);
            }
        }

        [Fact]
        public void UnreadableSettingsFileGivesDefaults()
        {
            using (new TestHome())
            {
                // A directory at the settings path makes reading fail; Load must then return
                // defaults instead of throwing.
                Directory.CreateDirectory(Paths.SettingsFile);   // a folder where the file should be
                AppSettings settings = AppSettings.Load();
                Assert.True(settings.DoNotDisturb && settings.MuteAudio && settings.KeepAwake);
            }
        }

        [Fact]
        public void AllowedProcessesFollowKeepBrowserAudio()
        {
            var settings = new AppSettings();
            // CHROME passes here while the last check uses lowercase silentpresenter, so names in
            // the returned collection are matched without regard to case.
            Assert.Contains("CHROME", settings.AllowedProcesses());
            Assert.Contains("SilentPresenter", settings.AllowedProcesses());
            settings.KeepBrowserAudio = false;
            // Turning KeepBrowserAudio off drops the browser but keeps the program's own name.
            Assert.DoesNotContain("chrome", settings.AllowedProcesses());
            Assert.Contains("silentpresenter", settings.AllowedProcesses());
        }

        [Fact]
        public void RuntimeStateWrittenByOneEngineIsReadBackByANewOne()
        {
            using (new TestHome())
            {
                var settings = new AppSettings { DoNotDisturb = false, MuteAudio = false, KeepAwake = false };
                string message;
                // Turning the mode on also writes the state file that the second engine reads.
                Assert.True(new PresenterEngine(settings).SetEnabled(true, false, out message));
                AudioSessions.LoadMutedIds(new System.Collections.Generic.List<string>());

                var later = new PresenterEngine(settings);
                // A new engine recovers the active mode from the state file alone.
                Assert.True(later.RestoreFromRuntimeState());
                Assert.True(later.Active);
                Assert.True(later.SetEnabled(false, false, out message));
                // Turning off deletes the state file, so a third engine finds nothing to restore.
                Assert.False(File.Exists(Paths.StateFile));
                Assert.False(new PresenterEngine(settings).RestoreFromRuntimeState());
            }
        }
    }
}
