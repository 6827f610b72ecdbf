/*
 * These tests start the app through Host with a transport of "none", "usb" or "bluetooth", drive
 * it with text commands, and check the text dump of the screen that each command returns, the
 * host's log, and the state of the simulated nanoTymp. The App helpers add polling: Until repeats
 * "show" or a condition every 50 ms, because the device and the app run on their own threads and
 * results arrive later. Steps run in a fixed order, with Ready before any measurement, because the
 * pump must report ready first. Code that touches Xamarin.Forms objects or device events goes
 * through host.Ui.Send, which runs it on the host's UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CommunicationLayer;
using Dorvera.CommunicationLayer;
using Xamarin.Forms;
using Xunit;

namespace XamaCurvea.Tests
{
    /// <summary>
    /// The app as the host starts it (MainActivity on the host's UI thread), on the simulated nanoTymp,
    /// driven through the screen's commands.
    /// </summary>
    static class App
    {
        /// <summary>
        /// Each test gets a fresh host, and the finally block quits it even when the test fails, so
        /// no device link or UI thread outlives the test.
        /// </summary>
        public static void Run(string transport, Action<Host> test)
        {
            var host = Host.Start(transport);
            try { test(host); }
            finally { host.Quit(); }
        }

        /// <summary>
        /// Only the screen after the last command is returned; with no commands the result is an
        /// empty string.
        /// </summary>
        public static string Do(this Host host, params string[] commands)
        {
            var screen = "";
            foreach (var command in commands)
                screen = host.Command(command);
            return screen;
        }

        /// <summary>
        /// Sends "show" every 50 ms and returns the first screen that contains the text; on timeout
        /// the failure message carries the last screen seen, to show what was on it instead.
        /// </summary>
        public static string Until(this Host host, string text, double seconds = 10)
        {
            var screen = "";
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
                if ((screen = host.Command("show")).Contains(text)) return screen;
            throw new Xunit.Sdk.XunitException("not shown: " + text + "\n" + screen);
        }

        /// <summary>
        /// The condition is checked before each deadline check, so one that already holds returns
        /// at once; otherwise Assert.True fails on the first poll after the deadline.
        /// </summary>
        public static void Until(Func<bool> condition, double seconds = 5)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !condition(); Thread.Sleep(50))
                Assert.True(DateTime.Now < end, "condition not met in time");
        }

        /// <summary>
        /// Takes the first line that is exactly two spaces, Label: and a quoted text, with an
        /// optional carriage return for CRLF dumps; for example the line  Label: "Pump ready" gives
        /// Pump ready, and no such line gives an empty string.
        /// </summary>
        public static string Status(string screen) => Regex.Match(screen, "^  Label: \"(.*)\"\r?$", RegexOptions.Multiline).Groups[1].Value;

        /// <summary>
        /// Parses the first group of the first match with the invariant culture, so "0.70" reads
        /// the same under any locale; for example Number("ECV 1.01 ml", "ECV ([-.0-9]+) ml") is
        /// 1.01. A pattern that does not match leaves an empty string, which double.Parse rejects.
        /// </summary>
        public static double Number(string text, string pattern) =>
            double.Parse(Regex.Match(text, pattern).Groups[1].Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// The serial 20417 is the number the simulated device puts into its configuration report.
        /// </summary>
        public static string Ready(this Host host) => host.Until("Pump ready; serial 20417");

        public static string Tympanogram(this Host host)
        {
            host.Command("tap btnStart");
            return host.Until("Tympanogram done");
        }

        /// <summary>
        /// The ranges bracket the simulated ear's defaults from ProbeInEar: ECV 1.00 ml, a peak of
        /// 0.70 ml and a peak pressure of -20 daPa.
        /// </summary>
        public static void AssertTrueTympanogram(string screen)
        {
            Assert.InRange(Number(screen, "ECV ([-.0-9]+) ml"), 0.98, 1.06);
            Assert.InRange(Number(screen, "peak ([-.0-9]+) ml"), 0.63, 0.72);
            Assert.InRange(Number(screen, "at ([-0-9]+) daPa"), -26, -14);
        }
    }

    public class ScreenTests
    {
        [Fact]
        public void StartScreenShowsVersionEarsProtocolsAndTabsAndResumeKeepsTheSelections() => App.Run("none", host =>
        {
            var screen = host.Do("show");
            Assert.Contains("VersionLabel: \"Curvea 1.0.0 r" + SVNProps.svnrev + "\"", screen);
            Assert.Contains("lvEarSelection: *Left ear, Right ear", screen);
            Assert.Contains("listProtocols: *Tymp 226 Hz, Tymp 1000 Hz", screen);
            Assert.Contains("SidebarTab: selected tab Test", screen);
            Assert.Contains("MainTab: selected tab Tympanogram", screen);

            // Picks the right ear (index 1) and the 1000 Hz protocol, then steps the reflex
            // frequency up once from 500 Hz 90 dB; resume must keep all three choices, which is
            // why 1 kHz 90 dB is expected.
            host.Do("pick lvEarSelection 1", "pick listProtocols 1", "tap tabReflex", "tap btnRFp");
            screen = host.Do("resume");
            Assert.Contains("lvEarSelection: Left ear, *Right ear", screen);
            Assert.Contains("listProtocols: Tymp 226 Hz, *Tymp 1000 Hz", screen);
            Assert.Contains("\"1 kHz 90 dB\"", screen);
            // No log line may start with "error" after the resume.
            Assert.DoesNotContain(host.Log, line => line.StartsWith("error"));
        });

        [Fact]
        public void TabButtonSelectsItsTabAndHidesTheOthers() => App.Run("none", host =>
        {
            var screen = host.Do("tap tabReport");
            Assert.Contains("MainTab: selected tab Report", screen);
            Assert.Contains("Entry tbFina", screen);
            Assert.DoesNotContain("plotReflexLeft", screen);
            Assert.DoesNotContain("Tympanogram: curve", screen);
            screen = host.Do("tap tabReflex");
            Assert.Contains("plotReflexLeft", screen);
            Assert.DoesNotContain("tbFina", screen);
        });

        /// <summary>
        /// Xamarin.Forms objects are built inside host.Ui.Send so that they live on the host's UI
        /// thread.
        /// </summary>
        [Fact]
        public void TabButtonOutsideATabHeaderThrowsWhenClicked() => App.Run("none", host =>
            host.Ui.Send(_ =>
            {
                var button = new BetterTabButton();
                new StackLayout { Children = { button } };
                // The button's parent is a plain StackLayout, not a tab header; xUnit's
                // Assert.Throws matches the exact type, so the click must throw Exception itself
                // and not a subclass.
                Assert.Throws<Exception>(() => button.SendClicked());
            }, null));
    }

    public class DeviceLinkTests
    {
        [Fact]
        public void UsbLinkConnectsAndReconnectsAfterAnUnplug() => App.Run("usb", host =>
        {
            // Switching tabs away and back makes the status show the state after the unplug;
            // replugging must reconnect without restarting the app and bring the pump back to
            // ready.
            host.Ready();
            host.Tymp.Unplugged = true;
            host.Until("Device disconnected");
            Assert.Equal("Pump not ready", App.Status(host.Do("tap tabCalibration", "tap tabTest")));
            host.Tymp.Unplugged = false;
            host.Until("Device connected");
            host.Ready();
        });

        [Fact]
        public void BluetoothLinkPassesOnlyFramedMessages() => App.Run("bluetooth", host =>
        {
            var messages = new List<byte[]>();
            // Subscribing and later reading the list both run through host.Ui.Send, on the host's
            // UI thread.
            host.Ui.Send(_ => PlatformSpecificDevice.Device.DataReceived += messages.Add, null);
            host.Ready();
            App.AssertTrueTympanogram(host.Tympanogram());
            host.Ui.Send(_ =>
            {
                Assert.Contains(messages, m => m[1] == 'C');
                // The device acknowledges every frame with an 'A' message; none may reach
                // DataReceived, and each message must be a whole 49-byte Bluetooth message that
                // starts with 2.
                Assert.All(messages, m => Assert.True(m.Length == 49 && m[0] == 2 && "CMS".Contains((char)m[1])));
            }, null);
        });

        [Fact]
        public void QuitClosesASilentBluetoothLinkAtOnceAndForGood()
        {
            // Host.Start and Quit are called directly because the time Quit takes is itself under
            // test.
            var host = Host.Start("bluetooth");
            host.Ready();
            host.Tymp.Unplugged = true;
            var quit = DateTime.Now;
            host.Quit();
            // With the device silent, Quit must return within one second.
            Assert.InRange((DateTime.Now - quit).TotalSeconds, 0, 1);
            host.Tymp.Unplugged = false;
            // After the device is replugged and 1.5 s pass, the link must still be closed, so
            // nothing reopens it after Quit.
            Thread.Sleep(1500);
            Assert.False(host.Tymp.LinkOpen);
        }

        [Fact]
        public void NextCalibrationDateIsWrittenBackOnce()
        {
            // DateTime.Today has no time part, so it compares equal to the whole date the device
            // stores.
            var nextYear = DateTime.Today.AddYears(1);
            App.Run("usb", host =>
            {
                // Build 900 knows SET_NEXT_CAL_DATE; the date shown, one year from today, must
                // also reach the device.
                host.Tymp.Build = 900;
                Assert.Contains("next calibration " + nextYear.ToString("yyyy-MM-dd"), host.Ready());
                App.Until(() => host.Tymp.NextCalDate == nextYear);
            });
            App.Run("usb", host =>
            {
                // Build 861 ignores SET_NEXT_CAL_DATE and stores dates only through
                // TYMP_STORE_CALTAB, so the next date must still arrive while the last calibration
                // date stays 2026-01-15.
                host.Tymp.Build = 861;
                host.Ready();
                App.Until(() => host.Tymp.NextCalDate == nextYear);
                Assert.Equal(new DateTime(2026, 1, 15), host.Tymp.LastCalDate);
            });
            App.Run("usb", host =>
            {
                var yesterday = DateTime.Today.AddDays(-1);
                // A date already set on the device must be shown as expired and, after 300 ms,
                // still be unchanged.
                host.Tymp.NextCalDate = yesterday;
                Assert.Contains(yesterday.ToString("yyyy-MM-dd") + "; calibration expired", host.Ready());
                Thread.Sleep(300);
                Assert.Equal(yesterday, host.Tymp.NextCalDate);
            });
        }
    }

    public class TympanometryTests
    {
        [Fact]
        public void TympanogramOfTheSelectedEarShowsItsResults() => App.Run("usb", host =>
        {
            host.Ready();
            // The sweep starts from the Report tab, so the check below shows that a finished
            // tympanogram brings its tab forward.
            host.Do("tap tabReport");
            var screen = host.Tympanogram();
            App.AssertTrueTympanogram(screen);
            Assert.Contains("MainTab: selected tab Tympanogram", screen);
            Assert.True(App.Number(screen, @"curve \((\d+) points\)") > 100);
            // Waits for the pressure to return to 0 before switching ears; the right ear must then
            // show an empty curve and no results, and switching back shows the left ear's results
            // again.
            App.Until(() => host.Tymp.Pressure == 0);
            screen = host.Do("pick lvEarSelection 1");
            Assert.Contains("curve (0 points)", screen);
            Assert.DoesNotContain("ECV", screen);
            App.AssertTrueTympanogram(host.Do("pick lvEarSelection 0"));
        });

        [Fact]
        public void StopAbortsTheSweepAndReleasesThePressure() => App.Run("usb", host =>
        {
            host.Ready();
            host.Do("tap btnStart");
            // The second tap on btnStart comes only once the pressure is moving, so it stops a
            // running sweep.
            App.Until(() => host.Tymp.Pressure < 0);
            Assert.Equal("Measurement stopped", App.Status(host.Do("tap btnStart")));
            App.Until(() => host.Tymp.Pressure == 0);
            // Even 0.3 s after the stop, no results may appear.
            Assert.DoesNotContain("ECV", host.Do("wait 0.3"));
        });

        [Fact]
        public void StartIsRefusedWithoutDeviceOrLicence()
        {
            App.Run("none", host =>
            {
                Assert.Equal("No device connected", App.Status(host.Do("tap btnStart")));
                Assert.Equal("No device connected", App.Status(host.Do("tap btnRPresent")));
                Assert.Equal("No device connected", App.Status(host.Do("tap tabCalibration", "tap btnCalibrate")));
            });
            App.Run("usb", host =>
            {
                host.Ready();
                // The device reports no licence modules, so the 1000 Hz protocol is refused, and
                // the probe tone still being 226 Hz shows the sweep never started.
                Assert.Contains("not licensed", App.Status(host.Do("pick listProtocols 1", "tap btnStart")));
                Assert.Equal(226, host.Tymp.ProbeTone);
            });
        }

        [Fact]
        public void LicensedDeviceRunsThe1000HzSweep() => App.Run("usb", host =>
        {
            // Set before Ready, so the licence bit is already in the configuration report when the
            // serial shows up.
            host.Tymp.Modules = License.TYMP1K;
            host.Ready();
            host.Do("pick listProtocols 1");
            App.AssertTrueTympanogram(host.Tympanogram());
            Assert.Equal(1000, host.Tymp.ProbeTone);
        });

        [Fact]
        public void QuitDuringASweepReleasesThePressureAndDisconnects()
        {
            // The host is started by hand because Quit happens in the middle of the test.
            var host = Host.Start("usb");
            host.Ready();
            host.Do("tap btnStart");
            App.Until(() => host.Tymp.Pressure < -50);
            host.Quit();
            Assert.False(host.Tymp.LinkOpen);
            // The simulated device keeps moving toward its last target after the link is closed,
            // so reaching 0 shows the app set the target to 0 before it disconnected.
            App.Until(() => host.Tymp.Pressure == 0);
        }
    }

    public class ReflexTests
    {
        [Fact]
        public void PresentedStimulusBecomesASeriesOnTheEarsPlot() => App.Run("usb", host =>
        {
            host.Ready();
            Assert.Contains("\"1 kHz 95 dB\"", host.Do("tap tabReflex", "tap btnRFp", "tap btnRLp"));
            host.Do("tap btnRPresent", "tap tabTympanogram");
            // The reflex result is awaited from the Tympanogram tab, so the tab check below shows
            // that a result brings the Reflex tab forward.
            var screen = host.Until("Reflex 1 kHz 95 dB:");
            Assert.InRange(App.Number(App.Status(screen), ": ([-.0-9]+) ml"), -0.095, -0.085);
            Assert.Contains("MainTab: selected tab Reflex", screen);
            Assert.Matches(@"plotReflexLeft: Left ear: 1 kHz 95 dB \(\d+ points\)", screen);
            // The right ear's plot has a title but no series.
            Assert.Contains("PlotView: Right ear: \n", screen);

            // Three 5 dB steps down from 95 dB give 80 dB; at that level the simulated device's
            // drop, (level - 85) * 0.01 ml clipped at 0, is zero, so the reading sits near 0.
            host.Do("tap btnRLm", "tap btnRLm", "tap btnRLm", "tap btnRPresent");
            screen = host.Until("Reflex 1 kHz 80 dB:");
            Assert.InRange(App.Number(App.Status(screen), ": ([-.0-9]+) ml"), -0.01, 0.01);

            Assert.Contains("plotReflexLeft: Left ear: \n", host.Do("tap btnClearReflexes"));
        });

        [Fact]
        public void StimulusStepsStopAtTheirBounds()
        {
            // Without a device the level stops at 100 dB, where three 5 dB steps from 90 dB would
            // reach 105.
            App.Run("none", host =>
                Assert.Contains("\"500 Hz 100 dB\"", host.Do("tap tabReflex", "tap btnRLp", "tap btnRLp", "tap btnRLp")));
            App.Run("usb", host =>
            {
                host.Ready();
                Thread.Sleep(200);
                // The bounds follow the device's max-level table (500 Hz 100, 1 kHz 105, 2 kHz
                // 105, 4 kHz 95 dB), and 500 Hz is the lowest frequency, so stepping down stays at
                // 500 Hz.
                Assert.Contains("\"500 Hz 90 dB\"", host.Do("tap tabReflex", "tap btnRFm"));
                // From 1 kHz 90 dB, four steps up stop at 105 dB.
                Assert.Contains("\"1 kHz 105 dB\"", host.Do("tap btnRFp", "tap btnRLp", "tap btnRLp", "tap btnRLp", "tap btnRLp"));
                // Two steps reach 4 kHz and the third stays there; the 105 dB level is clipped to
                // 4 kHz's 95 dB, and a further step up keeps it there.
                Assert.Contains("\"4 kHz 95 dB\"", host.Do("tap btnRFp", "tap btnRFp", "tap btnRFp", "tap btnRLp"));
                // Six steps down from 95 dB stop at 70 dB, and four steps down from 4 kHz go to 2
                // kHz, 1 kHz, 500 Hz and stay at 500 Hz.
                Assert.Contains("\"500 Hz 70 dB\"", host.Do(Enumerable.Repeat("tap btnRLm", 6).Concat(Enumerable.Repeat("tap btnRFm", 4)).ToArray()));
            });
        }
    }

    public class CalibrationTests
    {
        [Fact]
        public void CalibrationAdjustsTheReadingToTheCavity() => App.Run("usb", host =>
        {
            host.Ready();
            // With a gain of 1.2, the 2.0 ml cavity reads 2.40 ml; calibrating must bring it to
            // 2.00 ml, and the tympanogram in the ear afterwards must fall in the normal ranges
            // again.
            host.Tymp.Gain = 1.2;
            host.Do("probe cavity 2.0", "tap tabCalibration");
            host.Until("Probe in the 2 ml cavity: 2.40 ml");
            host.Do("tap btnCalibrate");
            host.Until("Adjusted to 2 ml: 2.00 ml");
            Assert.Equal("Pump ready", App.Status(host.Do("tap tabTest", "wait 0.2")));
            host.Do("probe ear");
            App.AssertTrueTympanogram(host.Tympanogram());
        });
    }

    public class ReportTests
    {
        [Fact]
        public void ReportIsWrittenOpenedAndTheSessionCleared() => App.Run("usb", host =>
        {
            var folder = Path.Combine(Path.GetTempPath(), "curvea-" + Guid.NewGuid());
            // HOME points at a fresh temp folder, and the documents folder is created there, so
            // the file count below sees only this test's reports.
            Environment.SetEnvironmentVariable("HOME", folder);
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
            host.Ready();
            host.Tympanogram();
            host.Do("pick lvEarSelection 1");
            host.Tympanogram();
            var screen = host.Do("tap tabReport", "type tbLana Muster", "type tbFina Erika", "date dob 1980-05-17", "type tbComm Routine check", "tap btnReport");

            var pdf = Assert.Single(host.OpenedPdfs);
            Assert.Equal(documents, Path.GetDirectoryName(pdf));
            Assert.Contains(host.Log, line => line.StartsWith("PDF viewer opens content://com.quarevel.provider/"));
            var text = File.ReadAllText(pdf);
            // The PDF has exactly one page and embeds a TrueType font program (/FontFile2); in PDF
            // names, #20 is an escaped space.
            Assert.Single(Regex.Matches(text, @"/Type /Page\b"));
            Assert.Contains("/FontFile2", text);
            Assert.Contains("Open#20Sans", text);
            // After the report, the patient fields are cleared.
            Assert.Contains("tbFina: \"\"", screen);
            Assert.Contains("tbLana: \"\"", screen);
            Assert.Contains("tbComm: \"\"", screen);
            Assert.DoesNotContain("Muster", screen);

            // With no PDF viewer installed, a report of a reflex alone is still written, and the
            // app shows a toast instead.
            host.ViewerInstalled = false;
            host.Do("tap tabReflex", "tap btnRPresent");
            host.Until("Reflex 500 Hz 90 dB:");
            host.Do("tap tabReport", "tap btnReport");
            Assert.Contains("Toast: No Application Available to View PDF", host.Log);

            // The session was cleared after the last report, so a third tap finds nothing, and the
            // folder holds exactly the two reports.
            Assert.Equal("Nothing to report: no ear was measured", App.Status(host.Do("tap btnReport")));
            Assert.Equal(2, Directory.GetFiles(documents).Length);
        });
    }
}
