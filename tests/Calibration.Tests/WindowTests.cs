/*
 * Drives the real main window in-process and polls the message loop until the expected cards
 * appear. The tests find cards, buttons and private fields by title, button text and reflection.
 * They cover demo mode, the no-battery screen, the fake battery's log files, saved sessions,
 * background start and a command-line screen capture. Each test gets a fresh temporary data folder
 * and resets the shared static flags in the constructor, because tests before it may have changed
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanmeLio.Calibration;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Calibration.Tests
{
    // Windows Forms needs a display: run under xvfb-run.
    public class WindowTests
    {
        /// <summary>
        /// BatteryReader.Fake and KitProgram.Background are static and some tests turn them on, so
        /// every test starts with both off.
        /// </summary>
        public WindowTests()
        {
            AppInfo.Init("LanmeLio Battery Calibration Assistant", "calibration", Program.Version);
            BatteryReader.Fake = false;
            KitProgram.Background = false;
        }

        /// <summary>
        /// Pumps Windows messages every 10 ms until done returns true or 30 seconds pass, then
        /// asserts once more, so a timeout fails the test instead of hanging it.
        /// </summary>
        static void Pump(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        static List<CardBase> Cards(Form w)
        {
            // Expects exactly one Panel on the form holding all the cards; Single throws when the
            // layout differs.
            return w.Controls.OfType<Panel>().Single().Controls.OfType<CardBase>().ToList();
        }

        static CardBase Card(Form w, string title)
        {
            return Cards(w).SingleOrDefault(c => c.Title == title);
        }

        static List<Item> Items(CardBase card)
        {
            // Reads the private items field through reflection, so renaming that field in
            // ItemsCard breaks these tests at run time.
            return (List<Item>)typeof(ItemsCard).GetField("items", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(card);
        }

        static FlatButton Button(Control root, string text)
        {
            // Searches depth first through all nested controls and returns the first FlatButton
            // with that exact text, or null.
            foreach (Control c in root.Controls)
            {
                if (c is FlatButton && c.Text == text) return (FlatButton)c;
                FlatButton inner = Button(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        static MainWindow Open(bool demo, string dir, string firstCard)
        {
            // A null dir in demo mode means the window runs without a data folder.
            var w = new MainWindow(demo, dir);
            w.Show();
            // With no first card named, the window is ready once it offers the demo.
            Pump(() => Cards(w).Any(c => firstCard != null ? c.Title == firstCard : Button(c, "Show demo") != null));
            return w;
        }

        /// <summary>
        /// Collects the lines of every daily log-*.csv file in the folder, in the order GetFiles
        /// returns the files.
        /// </summary>
        static string[] LogLines(string dir)
        {
            return Directory.GetFiles(dir, "log-*.csv").SelectMany(File.ReadAllLines).ToArray();
        }

        [Fact]
        public void TheDemoShowsTheSampleThinkPadsStory()
        {
            using (MainWindow w = Open(true, null, "Percentage accuracy"))
            {
                // The first card has no title; the list fixes the order in which the demo lays out
                // its cards.
                Assert.Equal(new[] { null, "Percentage accuracy", "Charge now", "Full charge vs design", "Charge cycles", "Diagnosis", "Biggest jump in the log",
                    "Latest readings", "Before / after calibration", "Calibration progress", "Jumps and shutdowns", "How to calibrate",
                    "Your laptop maker's tools", "Batteries and chargers for ThinkPad T14 Gen 2", "More free tools" }, Cards(w).Select(c => c.Title));
                Assert.Contains(Items(Card(w, "Jumps and shutdowns")), i => i.Title == "Lost power at 23% on battery");
                Assert.Contains(Items(Card(w, "Jumps and shutdowns")), i => i.Title == "Dropped from 66% to 57% in 1 min");
                Assert.Equal("Calibration done", Items(Card(w, "Calibration progress")).Last().Title);
                Item lenovo = Items(Card(w, "Your laptop maker's tools"))[0];
                Assert.Equal("Lenovo", lenovo.Title);
                Assert.Equal("Your laptop", lenovo.Chips.Single().Key);
            }
        }

        [Fact]
        public void NoBatteryOffersTheDemoAndTheHeaderSwitchesBack()
        {
            using (MainWindow w = Open(false, RuleTests.TempDir(), null))
            {
                Assert.Equal("No battery found", Items(Cards(w).Single())[0].Title);
                Button(Cards(w).Single(), "Show demo").PerformClick();
                Assert.NotNull(Card(w, "Percentage accuracy"));
                Button(w, "Use my battery").PerformClick();
                // After switching back, the window again has only the single card that offers the
                // demo.
                Pump(() => Cards(w).Count == 1 && Button(Cards(w)[0], "Show demo") != null);
            }
        }

        [Fact]
        public void TheFakeBatteryIsLoggedOnStartAndOnCloseAndOldLogsGo()
        {
            BatteryReader.Fake = true;
            string dir = RuleTests.TempDir();
            string old = Path.Combine(dir, "log-" + DateTime.Today.AddDays(-15).ToString("yyyyMMdd") + ".csv");
            // A log named for 15 days ago, which opening the window is expected to delete.
            File.WriteAllText(old, DateTime.Today.AddDays(-15).ToString("yyyy-MM-dd'T'HH:mm:ss") + ",50,,,,0\r\n");
            using (MainWindow w = Open(false, dir, "Percentage accuracy"))
            {
                Assert.Equal("Collecting", typeof(ScoreCard).GetField("verdict", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Card(w, "Percentage accuracy")));
                Assert.NotNull(Card(w, "Charge now"));
                Assert.False(File.Exists(old));
                // The only line left is the start-up reading from the fake battery, ending in its
                // fixed capacity and rate values.
                Assert.Matches(@",\d+,\d+,50160,-9000,0$", LogLines(dir).Single());
                w.Close();
            }
            // Closing the window adds a final line ending in ",exit".
            Assert.EndsWith(",exit", LogLines(dir).Last());
        }

        [Fact]
        public void RefreshReadsTheBatteryAgain()
        {
            BatteryReader.Fake = true;
            string dir = RuleTests.TempDir();
            using (MainWindow w = Open(false, dir, "Percentage accuracy"))
            {
                Button(w, "Refresh").PerformClick();
                // Refresh writes a second reading, which may arrive after a delay, so the line
                // count is polled.
                Pump(() => LogLines(dir).Length == 2);
            }
        }

        [Fact]
        public void AnAfterNeedsABeforeAndBothAreSaved()
        {
            BatteryReader.Fake = true;
            KitProgram.Background = true;
            string dir = RuleTests.TempDir();
            var store = new Store(dir, true);
            using (MainWindow w = Open(false, dir, "Percentage accuracy"))
            {
                // With no "before" saved yet, "Save as after" stores nothing.
                Button(w, "Save as after").PerformClick();
                Assert.Empty(store.LoadSessions());
                Button(w, "Save as before").PerformClick();
                Button(w, "Save as after").PerformClick();
                Assert.Equal(new[] { "before", "after" }, store.LoadSessions().Select(s => s.Label));
            }
        }

        [Fact]
        public void InTheBackgroundTheWindowStartsMinimizedAndClearsSnapshotsAndLogWithoutAsking()
        {
            BatteryReader.Fake = true;
            KitProgram.Background = true;
            string dir = RuleTests.TempDir();
            DateTime yesterday = DateTime.Now.AddDays(-1);
            File.WriteAllText(Path.Combine(dir, "log-" + yesterday.ToString("yyyyMMdd") + ".csv"), yesterday.ToString("yyyy-MM-dd'T'HH:mm:ss") + ",90,,,,0\r\n");
            using (var w = new MainWindow(false, dir))
            {
                // The window state as the window is shown: minimizing needs a window manager.
                Assert.Equal(FormWindowState.Minimized, w.WindowState);
                w.Show();
                Pump(() => Card(w, "Percentage accuracy") != null);
                Button(w, "Save as before").PerformClick();
                Button(w, "Clear").PerformClick();
                Assert.Empty(new Store(dir, true).LoadSessions());
                // Clearing rewrites sessions.json with an empty sessions array rather than
                // deleting the file.
                Assert.Contains("\"sessions\": []", File.ReadAllText(Path.Combine(dir, "sessions.json")));

                // Yesterday's line plus today's start-up reading; "Clear log" leaves only one
                // line.
                Assert.Equal(2, LogLines(dir).Length);
                Button(w, "Clear log").PerformClick();
                Assert.Single(LogLines(dir));
            }
        }

        [Fact]
        public void CaptureSavesAPngOfTheReadyWindowAndExits()
        {
            string dir = RuleTests.TempDir();
            string exe = typeof(MainWindow).Assembly.Location;
            string args = "--demo --capture \"" + dir + "\"";
            // On the Mono runtime the assembly has to be started through mono; elsewhere the built
            // executable runs directly.
            var psi = Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("mono", "\"" + exe + "\" " + args) : new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                // Fails if the capture run takes over 60 seconds or exits with a nonzero code.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
            using (var png = new Bitmap(Path.Combine(dir, "calibration.png")))
            {
                Assert.True(png.Width > 1000 && png.Height > 700);
                // The header is white, the body grey and the score green: the cards were drawn.
                var colours = new HashSet<Color>();
                // Sampling every 7th pixel in both directions is enough to count distinct colours
                // without reading the whole image.
                for (int x = 0; x < png.Width; x += 7)
                    for (int y = 0; y < png.Height; y += 7) colours.Add(png.GetPixel(x, y));
                Assert.True(colours.Count > 20);
            }
        }
    }
}
