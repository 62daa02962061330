/*
 * Starts the calibration assistant and provides a reader for unexpected-restart events in the
 * Windows System log. Main registers the app's name and version, sets the battery reader's fake
 * mode from a command-line flag, then hands the arguments to the shared kit runner along with a
 * factory for the main window. Shutdowns.ReadUnexpected queries the event log, sorts the
 * timestamps it finds and collapses near-duplicates into single restart times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Calibration
{
    internal static class Program
    {
        public const string Version = "1.0";

        [STAThread]
        static int Main(string[] args)
        {
            AppInfo.Init("LanmeLio Battery Calibration Assistant", "calibration", Version);
            // Set before Run starts so that the window and anything it creates see the chosen
            // battery mode.
            BatteryReader.Fake = KitProgram.HasFlag(args, "--fake-battery");
            // The factory gets its own argument array and reads the demo flag and data-folder
            // option from it; a missing data-dir option is passed through for Store to replace
            // with its default folder.
            return KitProgram.Run(args, a => new MainWindow(KitProgram.HasFlag(a, "--demo"), KitProgram.Option(a, "--data-dir")));
        }
    }

    // Unexpected restarts = power disruptions, cause never recorded. Both event IDs describe the same restart,
    // so restarts closer together than 15 minutes count once, at the first of them.
    internal static class Shutdowns
    {
        /// <summary>
        /// Returns at most 500 collapsed restart times from the last `days` days, in ascending
        /// order; on a read failure it returns whatever was collected before the error.
        /// </summary>
        public static List<DateTime> ReadUnexpected(int days)
        {
            var raw = new List<DateTime>();
            // timediff works in milliseconds, and the long multiplier keeps large day counts from
            // overflowing int: 7 days gives 604800000.
            string q = "*[System[((Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) or (Provider[@Name='EventLog'] and EventID=6008)) and TimeCreated[timediff(@SystemTime) <= " + (days * 86400000L) + "]]]";
            try
            {
                var query = new EventLogQuery("System", PathType.LogName, q);
                using (var reader = new EventLogReader(query))
                {
                    // Caps the read at 500 records; a null record means the query has no more
                    // results.
                    for (int i = 0; i < 500; i++)
                    {
                        using (EventRecord rec = reader.ReadEvent())
                        {
                            if (rec == null) break;
                            // Records without a creation time are skipped rather than given a
                            // placeholder time.
                            if (rec.TimeCreated.HasValue) raw.Add(rec.TimeCreated.Value);
                        }
                    }
                }
            }
            catch (EventLogException e) { KitProgram.LogError(e); }
            catch (UnauthorizedAccessException e) { KitProgram.LogError(e); }
            catch (InvalidOperationException e) { KitProgram.LogError(e); }

            var events = new List<DateTime>();
            foreach (var t in raw.OrderBy(t => t))
            {
                // Each time is compared with the last kept event, not the previous raw one: 10:00,
                // 10:10 and 10:20 keep 10:00 and 10:20, because 10:20 is 20 minutes after 10:00.
                if (events.Count > 0 && (t - events[events.Count - 1]).TotalMinutes < 15) continue;
                events.Add(t);
            }
            return events;
        }
    }
}
