/*
 * Checks FullScreenDetector.IsPresenting against a fake foreground window described in the host's
 * foreground file: class, owning process id, window rectangle and a 1920 by 1080 monitor. The
 * owner must be a live process, so StartApp runs a renamed copy of sleep and the detector reports
 * that process name, or null when nothing counts.
 */
using System.Diagnostics;
using Xunit;

namespace SilentPresenter.Tests
{
    [Collection("host")]
    public class FullScreenDetectorTests
    {
        static bool Presenting(TestHome home, string cls, int pid, string window, out string app)
        {
            home.Write("foreground", "class=" + cls + "\npid=" + pid + "\nwindow=" + window + "\nmonitor=0 0 1920 1080\n");
            return FullScreenDetector.IsPresenting(out app);
        }

        [Fact]
        public void SlideShowAlwaysCountsAndOtherWindowsMustCoverTheMonitor()
        {
            using (var home = new TestHome())
            {
                string app;
                Assert.False(FullScreenDetector.IsPresenting(out app));   // no foreground window
                Assert.Null(app);

                int powerpoint = home.StartApp("POWERPNT");
                // The slide-show class counts even though the 800 by 600 window covers only part
                // of the monitor.
                Assert.True(Presenting(home, "screenClass", powerpoint, "100 100 900 700", out app));
                Assert.Equal("POWERPNT", app);

                int player = home.StartApp("vlc");
                // 1920 by 1040 is 1,996,800 of the monitor's 2,073,600 pixels, about 96.3%, while
                // 1030 rows give about 95.4%, so the coverage cutoff must lie between the two.
                Assert.True(Presenting(home, "Qt5QWindowIcon", player, "0 0 1920 1040", out app));   // 96.3%
                Assert.Equal("vlc", app);
                Assert.False(Presenting(home, "Qt5QWindowIcon", player, "0 0 1920 1030", out app));  // 95.4%
                Assert.Null(app);
                // The rectangle reaches 50 pixels past every edge; clipped to 0 0 1920 1080 it
                // covers the whole monitor.
                Assert.True(Presenting(home, "Qt5QWindowIcon", player, "-50 -50 1970 1130", out app)); // clipped to the monitor
            }
        }

        [Fact]
        public void ShellWindowsSystemProcessesAndThisProgramNeverCount()
        {
            using (var home = new TestHome())
            {
                string app;
                int player = home.StartApp("vlc");
                Assert.False(Presenting(home, "Progman", player, "0 0 1920 1080", out app));
                Assert.False(Presenting(home, "WORKERW", player, "0 0 1920 1080", out app));
                Assert.False(Presenting(home, "CabinetWClass", home.StartApp("explorer"), "0 0 1920 1080", out app));
                // Even the slide-show class is rejected when the owner is the process the detector
                // itself runs in.
                Assert.False(Presenting(home, "screenClass", Process.GetCurrentProcess().Id, "0 0 1920 1080", out app));
            }
        }
    }
}
