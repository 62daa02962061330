/*
 * Keeps the app's data in one folder: one CSV log per day named log-yyyyMMdd.csv, plus
 * sessions.json. Append writes each sample to the file for its own date, and AppendExit adds an
 * exit marker to that day's file. LoadSamples reads the files back and uses those markers to set
 * ClosedAfter on the preceding sample. Logs past KeepDays are deleted during loading. When the
 * store is read-only, every write and delete is skipped, so loading still works on a folder that
 * must not change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.Calibration
{
    // Daily logs older than KeepDays are deleted when loading; sessions are kept in one JSON file.
    internal sealed class Store
    {
        public const int KeepDays = 14;
        private readonly string dir;
        private readonly bool readOnly;

        public Store(string dataDir, bool readOnly)
        {
            this.readOnly = readOnly;
            // Without an explicit folder it uses a per-user folder under local application data.
            dir = dataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeLio", "BatteryCalibration");
        }

        public string Folder { get { return dir; } }

        public List<Sample> LoadSamples()
        {
            var all = new List<Sample>();
            if (!Directory.Exists(dir)) return all;
            // A file stamped 15 days before today is removed, while one stamped exactly 14 days
            // before is kept.
            DateTime cutoff = DateTime.Today.AddDays(-KeepDays);
            // The yyyyMMdd stamp makes name order chronological, which matters because an exit
            // marker attaches to the last sample loaded so far, possibly from an earlier file.
            foreach (var file in Directory.GetFiles(dir, "log-*.csv").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // Drops the four-character "log-" prefix; names whose remainder is not a valid
                // date are skipped and never deleted.
                string stamp = Path.GetFileNameWithoutExtension(file).Substring(4);
                DateTime day;
                if (!DateTime.TryParseExact(stamp, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) continue;
                if (day < cutoff) { if (!readOnly) TryDelete(file); continue; }
                try
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        if (line.EndsWith(",exit", StringComparison.Ordinal))
                        {
                            // A marker at the very start of the first file has no sample to mark
                            // and is dropped.
                            if (all.Count > 0) all[all.Count - 1].ClosedAfter = true;
                            continue;
                        }
                        var s = Sample.Parse(line);
                        if (s != null) all.Add(s);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Sorting comes after the ClosedAfter marks are set, so those marks follow file order
            // rather than time order.
            return all.OrderBy(s => s.Time).ToList();
        }

        public void Append(Sample s)
        {
            if (readOnly || s == null) return;
            try
            {
                Directory.CreateDirectory(dir);
                // The file is chosen by the sample's own timestamp, so a sample taken just after
                // midnight starts the next day's file.
                File.AppendAllText(Path.Combine(dir, "log-" + s.Time.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv"),
                    s.ToCsv() + "\r\n", Encoding.ASCII);
            }
            catch (IOException e) { KitProgram.LogError(e); } catch (UnauthorizedAccessException e) { KitProgram.LogError(e); }
        }

        public void AppendExit(DateTime t)
        {
            if (readOnly) return;
            string f = Path.Combine(dir, "log-" + t.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv");
            // No file is created just to hold an exit marker; with no samples logged that day
            // there is nothing to mark.
            if (!File.Exists(f)) return;
            try { File.AppendAllText(f, t.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + ",exit\r\n", Encoding.ASCII); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        public List<CalibrationSession> LoadSessions()
        {
            var list = new List<CalibrationSession>();
            string f = Path.Combine(dir, "sessions.json");
            if (!File.Exists(f)) return list;
            try
            {
                object root = Json.Parse(File.ReadAllText(f));
                // Entries whose time cannot be parsed are dropped one by one instead of failing
                // the whole load.
                foreach (var o in Json.Arr(root, "sessions")) { var s = CalibrationSession.FromJson(o); if (s != null) list.Add(s); }
            }
            catch (FormatException e) { KitProgram.LogError(e); }
            catch (IOException e) { KitProgram.LogError(e); }
            catch (UnauthorizedAccessException e) { KitProgram.LogError(e); }
            return list.OrderBy(s => s.Time).ToList();
        }

        public void SaveSessions(IList<CalibrationSession> sessions)
        {
            if (readOnly) return;
            try
            {
                Directory.CreateDirectory(dir);
                var root = new JsonObject { { "app", "LanmeLio Battery Calibration Assistant" }, { "sessions", sessions.Select(s => (object)s.ToJson()).ToList() } };
                string path = Path.Combine(dir, "sessions.json");
                // Writes the full text to a .tmp file first, so a failed write leaves the existing
                // sessions.json in place.
                File.WriteAllText(path + ".tmp", Json.Serialize(root, true), Encoding.ASCII);
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            }
            catch (IOException e) { KitProgram.LogError(e); }
            catch (UnauthorizedAccessException e) { KitProgram.LogError(e); }
        }

        public void ClearLog()
        {
            // Only the daily logs are removed; sessions.json is kept.
            if (readOnly || !Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir, "log-*.csv")) TryDelete(f);
        }

        private static void TryDelete(string f) { try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
