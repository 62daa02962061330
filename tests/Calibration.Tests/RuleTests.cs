/*
 * Checks the calibration rules and their support code without a window. The tests cover jump and
 * shutdown detection, the order of calibration steps, reading restarts from a system log file, the
 * order of maker tips, saving sessions to JSON, building links and logging errors. Every test
 * builds its own readings from S at 30-second steps from T0 and passes them to Analyzer.Run. Tests
 * that touch files get their own folder from TempDir. Tests run one at a time because they set
 * process-wide state such as environment variables and static flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LanmeLio.Calibration;
using LanmeLio.Kit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanmeLio.Calibration.Tests
{
    public class RuleTests
    {
        static readonly DateTime T0 = new DateTime(2026, 12, 1, 9, 0, 0);

        /// <summary>
        /// xUnit creates a new instance for every test, so AppInfo is set up before each one; the
        /// link and error-log tests expect the app name and version it supplies.
        /// </summary>
        public RuleTests()
        {
            AppInfo.Init("LanmeLio Battery Calibration Assistant", "calibration", Program.Version);
        }

        /// <summary>
        /// Every sample has a full capacity of 50000, and on battery it draws 10000 by default (a
        /// negative rate), so a 30-second step should cost about 0.17 percentage points.
        /// </summary>
        static Sample S(DateTime t, double pct, bool ac = false, long? rate = -10000)
        {
            return new Sample { Time = t, Percent = pct, Ac = ac, RateMW = rate, FullMWh = 50000 };
        }

        internal static string TempDir()
        {
            // A new GUID for each call keeps one test's files out of another's folder.
            string dir = Path.Combine(Path.GetTempPath(), "calib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void DropsBeyondThePowerDrawAndRisesCostTheScore()
        {
            var s = new List<Sample>();
            double pct = 80;
            for (int i = 0; i < 60; i++)
            {
                if (i == 20) pct -= 8;        // far beyond 10 W on 50 Wh
                if (i == 40) pct += 4;        // a rise on battery
                if (i == 50) pct -= 4;        // 200 W in the reading before explains it
                s.Add(S(T0.AddSeconds(30 * i), pct, false, i == 49 ? -200000 : -10000));
                pct -= 0.2;
            }
            // The jump at step 20 is 8 plus that step's usual 0.2. The expected draw over half a
            // minute is 10000 × (0.5/60) / 50000 × 100 ≈ 0.167, so the excess is about 8.03. The
            // score is then round(100 − 2.5 × 8.03 − 4) = 76 for one drop and one rise, which the
            // test expects to read as "Slightly off".
            Diagnosis d = Analyzer.Run(s, null, null, T0);

            Assert.Equal(1, d.DropCount);
            Assert.Equal(1, d.RiseCount);
            GaugeEvent drop = d.Events.Single(e => e.Kind == EventKind.Drop);
            Assert.Equal(8.2, drop.Size, 6);
            Assert.Equal(8.2 - 10000 * (0.5 / 60) / 50000 * 100, drop.Excess, 6);
            Assert.Equal(Math.Round(100 - 2.5 * drop.Excess - 4), d.Score);
            Assert.Equal("Slightly off", d.Verdict);
        }

        [Fact]
        public void ARestartIsPinnedToTheLastReadingOnBatteryElseUnexplained()
        {
            var s = new List<Sample>();
            // Ten battery readings from 40% down to 35.5%, the last one 270 seconds after T0.
            for (int i = 0; i < 10; i++) s.Add(S(T0.AddSeconds(30 * i), 40 - 0.5 * i));
            // A reading three days earlier, marked ClosedAfter, so a boot ten minutes later has
            // the app closed before it.
            var closed = S(T0.AddDays(-3), 60);
            closed.ClosedAfter = true;
            s.Add(closed);
            var boots = new List<DateTime>
            {
                T0.AddSeconds(30 * 9).AddMinutes(3),    // 3 minutes after the 35.5% reading
                T0.AddDays(-3).AddMinutes(10),          // after the app was closed
                T0.AddDays(2),                          // no reading within 24 hours
                T0.AddSeconds(30 * 9).AddMinutes(40),   // a second boot with no reading between
            };
            // The last argument is five days before T0, earlier than every reading, so all of them
            // are included.
            Diagnosis d = Analyzer.Run(s, null, boots, T0.AddDays(-5));

            // Only the first boot follows a battery reading with nothing else between, so it
            // becomes the single Shutdown at 35.5%; the other three are counted as unexplained.
            GaugeEvent shut = d.Events.Single(e => e.Kind == EventKind.Shutdown);
            Assert.Equal(35.5, shut.FromPercent);
            Assert.Equal(T0.AddSeconds(270), shut.Time);
            Assert.Equal(35.5, d.ShutdownPercent);
            Assert.Equal(3, d.UnexplainedShutdowns.Count);
            Assert.Equal(75, d.Score);
        }

        [Fact]
        public void TheCalibrationCycleIsFoundInOrderAndScoringStartsAfterIt()
        {
            var s = new List<Sample>();
            DateTime t = T0;
            // The lambda captures the variable s, not the list, so after s is reassigned below it
            // appends to the new list; on AC the rate is +20000 and on battery −10000.
            Action<double, bool> add = (p, ac) => { s.Add(S(t, p, ac, ac ? 20000 : -10000)); t = t.AddSeconds(30); };
            for (int i = 0; i < 130; i++) add(100, true);                  // full, then 65 minutes plugged in
            for (double p = 99; p >= 5; p -= 1) add(p, false);             // run down to 5%
            t = t.AddMinutes(40);                                          // hibernated
            var before = s.ToList();
            // Steps of 2 from 5 end at 99, so the first reading at 99% or more on AC after the gap
            // is the 99% one, which the test takes as the recharge time.
            for (double p = 5; p <= 100; p += 2) add(Math.Min(100, p), true);
            DateTime recharged = s.First(x => x.Ac && x.Percent >= 99 && x.Time > before.Last().Time).Time;
            for (int i = 0; i < 80; i++) add(100 - 0.2 * i, false);       // 40 minutes on battery

            Diagnosis d = Analyzer.Run(s, null, null, T0);
            // The first 130 readings span 65 minutes at full on AC; the expected time is T0 plus
            // 60 minutes, the 121st reading.
            Assert.Equal(T0.AddMinutes(60), d.Progress.FullAndRested);
            Assert.Equal(5, d.Progress.RanDownTo);
            Assert.Equal(recharged, d.Progress.Recharged);
            Assert.True(d.Progress.Done);
            Assert.Equal(recharged, d.ScoreFrom);

            // Used on battery again at 50% without the full recharge: no recharge step.
            t = before.Last().Time.AddMinutes(40);
            // Reuses the copy taken before the recharge, so this scenario shares the rest and
            // run-down but recharges only to 49% before going back on battery.
            s = before;
            for (double p = 5; p <= 50; p += 2) add(p, true);
            for (int i = 0; i < 10; i++) add(50, false);
            d = Analyzer.Run(s, null, null, T0);
            Assert.NotNull(d.Progress.RanDown);
            Assert.False(d.Progress.Done);
            Assert.Null(d.ScoreFrom);
        }

        [Fact]
        public void RestartsLessThan15MinutesApartCountOnceFromTheSystemLog()
        {
            string dir = TempDir();
            DateTime t = DateTime.Now.AddHours(-5);
            // The log lines hold whole seconds only, so the sub-second part is cut off here to let
            // the parsed times equal t exactly.
            t = t.AddTicks(-(t.Ticks % TimeSpan.TicksPerSecond));
            Func<DateTime, string, int, string> line = (at, provider, id) => at.ToString("yyyy-MM-dd'T'HH:mm:ss") + "," + provider + "," + id;
            File.WriteAllLines(Path.Combine(dir, "System.log"), new[]
            {
                line(t, "Microsoft-Windows-Kernel-Power", 41),
                line(t.AddMinutes(5), "EventLog", 6008),
                line(t.AddMinutes(1), "Service Control Manager", 7036),
                line(t.AddMinutes(20), "Microsoft-Windows-Kernel-Power", 41),
                line(t.AddDays(-20), "EventLog", 6008),
            });
            // Points the reader at the temporary log folder; the finally block clears the variable
            // so later tests see no fake folder.
            Environment.SetEnvironmentVariable("EVENTLOG_DIR", dir);
            try
            {
                // The entry 5 minutes after t merges into it and the one 20 days back is outside
                // the range given by 14, leaving t and t + 20 minutes.
                Assert.Equal(new List<DateTime> { t, t.AddMinutes(20) }, Shutdowns.ReadUnexpected(14));
            }
            finally { Environment.SetEnvironmentVariable("EVENTLOG_DIR", null); }
        }

        [Fact]
        public void TheUsersMakerTipComesFirst()
        {
            bool matched;
            // A maker with a tip of its own moves to the front while the rest keep their order,
            // and matched is true.
            Assert.Equal(new[] { "Lenovo", "HP", "Dell", "ASUS", "Other" }, Guidance.For("Lenovo", out matched).Select(t => t.Maker));
            Assert.True(matched);
            // This maker gets the catch-all tip first and still counts as matched; the unknown
            // maker below keeps the default order with matched false.
            Assert.Equal(new[] { "Other", "Lenovo", "HP", "Dell", "ASUS" }, Guidance.For("MSI", out matched).Select(t => t.Maker));
            Assert.True(matched);
            Assert.Equal("Lenovo", Guidance.For("Toshiba", out matched)[0].Maker);
            Assert.False(matched);
        }

        [Fact]
        public void SessionsRoundTripThroughSessionsJsonAndAMalformedFileReadsAsNone()
        {
            string dir = TempDir();
            var store = new Store(dir, false);
            // The Id holds a quote, a backslash and a non-ASCII letter to test string escaping on
            // both save and load.
            var before = new CalibrationSession { Id = "a\"b\\c é", Label = "before", Time = T0, FullMWh = 50100, DesignMWh = 57000, WearPercent = 12.1,
                Cycles = 286, Drops = 2, LargestDrop = 9.5, ShutdownPercent = 23, Score = 39, BatteryHours = 2.76 };
            var after = new CalibrationSession { Id = "b", Label = "after", Time = T0.AddDays(1) };
            // Saved newest first, but read back oldest first, so LoadSessions returns them ordered
            // by time.
            store.SaveSessions(new List<CalibrationSession> { after, before });

            List<CalibrationSession> back = store.LoadSessions();
            Assert.Equal(new[] { "a\"b\\c é", "b" }, back.Select(x => x.Id));
            CalibrationSession b = back[0];
            // Cycles and Drops come back as int and the other numbers as double, so each expected
            // value must have the matching type for Assert.Equal.
            Assert.Equal(new object[] { "before", T0, 50100.0, 57000.0, 12.1, 286, 2, 9.5, 23.0, 39.0, 2.76 },
                new object[] { b.Label, b.Time, b.FullMWh, b.DesignMWh, b.WearPercent, b.Cycles, b.Drops, b.LargestDrop, b.ShutdownPercent, b.Score, b.BatteryHours });
            Assert.Null(back[1].FullMWh);
            Assert.Null(back[1].Score);

            // A file cut off in the middle of a session reads as no sessions rather than throwing.
            File.WriteAllText(Path.Combine(dir, "sessions.json"), "{\"sessions\": [{\"id\": \"x\",");
            Assert.Empty(store.LoadSessions());
        }

        [Fact]
        public void LinksCarryTheAppAndTheMachineEscaped()
        {
            // Expects the app name and version on every link, a space in a value escaped as %20,
            // and an '&' in a value as %26 so it cannot split the query.
            var q = SiteLinks.With(SiteLinks.Machine(new MachineInfo { Maker = "Lenovo", FriendlyModel = "ThinkPad T14 Gen 2" }), "wh", "57");
            Assert.Equal("https://lanmelio.com/go/battery?app=calibration&v=1.0&maker=Lenovo&model=ThinkPad%20T14%20Gen%202&wh=57", SiteLinks.Go("battery", q));
            Assert.Equal("https://lanmelio.com/go/guide?app=calibration&v=1.0&topic=a%26b", SiteLinks.Go("guide", SiteLinks.P("topic", "a&b")));
        }

        [Fact]
        public void CaughtErrorsAreAppendedToTheErrorLog()
        {
            string marker = Guid.NewGuid().ToString("N");
            KitProgram.LogError(new InvalidOperationException(marker));
            // Each logged error line begins with the app's short name and version, followed by the
            // exception's type and message.
            Assert.Contains("calibration 1.0: System.InvalidOperationException: " + marker, File.ReadAllText(KitProgram.ErrorLogPath));
        }
    }
}
