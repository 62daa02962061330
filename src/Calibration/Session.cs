/*
 * Holds the two records the calibration log is built from. Sample turns a battery snapshot into a
 * one-minute row and round-trips it through a six-field invariant-culture CSV line; ClosedAfter is
 * not written to that line and is set by Store when it reads an exit marker. CalibrationSession
 * round-trips a capacity reading through a JSON object, filling defaults for missing fields.
 * EventKind lists the kinds of events that are distinguished.
 */
using System;
using System.Globalization;
using LanmeLio.Kit;

namespace LanmeLio.Calibration
{
    // One minute of the log. ClosedAfter is known after the app exits: a gap with the app not running is ambiguous (may be sleep).
    internal sealed class Sample
    {
        public DateTime Time { get; set; }
        public double Percent { get; set; }
        public long? RemainingMWh { get; set; }
        public long? FullMWh { get; set; }
        public long? RateMW { get; set; }
        public bool Ac { get; set; }
        public bool ClosedAfter { get; set; }

        /// <summary>
        /// Returns null when there is no snapshot, no battery was found or no percentage was read;
        /// Ac is true only when AcOnline is exactly true, so an unknown AC state counts as on
        /// battery.
        /// </summary>
        public static Sample From(BatterySnapshot s)
        {
            if (s == null || !s.Found || s.Percent == null) return null;
            return new Sample { Time = s.Time, Percent = s.Percent.Value, RemainingMWh = s.RemainingMWh, FullMWh = s.FullMWh,
                RateMW = s.RateMW, Ac = s.AcOnline == true };
        }

        public string ToCsv()
        {
            var inv = CultureInfo.InvariantCulture;
            // Percent keeps at most one decimal, so 57.46 is written as 57.5; null capacities and
            // rates become empty fields, and the invariant culture keeps commas out of numbers.
            return Time.ToString("yyyy-MM-dd'T'HH:mm:ss", inv) + "," + Percent.ToString("0.#", inv) + ","
                + N(RemainingMWh) + "," + N(FullMWh) + "," + N(RateMW) + "," + (Ac ? "1" : "0");
        }
        private static string N(long? v) { return v == null ? "" : v.Value.ToString(CultureInfo.InvariantCulture); }

        public static Sample Parse(string line)
        {
            var p = (line ?? "").Split(',');
            // Lines with fewer than six fields are rejected, which includes the two-field exit
            // markers; extra fields are ignored.
            if (p.Length < 6) return null;
            DateTime t;
            if (!DateTime.TryParseExact(p[0], "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return null;
            double pct;
            // Percentages outside 0 to 100 reject the whole line rather than being clamped.
            if (!double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out pct) || pct < 0 || pct > 100) return null;
            // Only a 1 after trimming counts as AC; any other value means battery.
            return new Sample { Time = t, Percent = pct, RemainingMWh = L(p[2]), FullMWh = L(p[3]), RateMW = L(p[4]), Ac = p[5].Trim() == "1" };
        }
        /// <summary>
        /// Empty or non-numeric text becomes null, matching the empty fields that ToCsv writes for
        /// missing values.
        /// </summary>
        private static long? L(string v) { long n; return long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? (long?)n : null; }
    }

    // A recorded capacity reading, labelled "before" or "after".
    internal sealed class CalibrationSession
    {
        public string Id { get; set; }
        public string Label { get; set; }              // "before" or "after"
        public DateTime Time { get; set; }

        public double? FullMWh { get; set; }
        public double? DesignMWh { get; set; }
        public double? WearPercent { get; set; }
        public int? Cycles { get; set; }

        public int Drops { get; set; }
        public double LargestDrop { get; set; }
        public double? ShutdownPercent { get; set; }
        public double? Score { get; set; }
        public double BatteryHours { get; set; }

        public JsonObject ToJson()
        {
            return new JsonObject { { "id", Id }, { "label", Label }, { "time", Time.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) },
                { "fullMWh", FullMWh }, { "designMWh", DesignMWh }, { "wearPercent", WearPercent }, { "cycles", Cycles },
                { "drops", Drops }, { "largestDrop", LargestDrop }, { "shutdownPercent", ShutdownPercent },
                { "score", Score }, { "batteryHours", BatteryHours } };
        }

        /// <summary>
        /// Returns null only when the time is missing or does not match the exact format; a missing
        /// id gets a new GUID, and any label other than "after" becomes "before".
        /// </summary>
        public static CalibrationSession FromJson(object o)
        {
            var s = new CalibrationSession { Id = Json.Str(o, "id") ?? Guid.NewGuid().ToString("N"), Label = Json.Str(o, "label") == "after" ? "after" : "before" };
            DateTime t;
            if (!DateTime.TryParseExact(Json.Str(o, "time") ?? "", "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return null;
            s.Time = t;
            s.FullMWh = Json.Num(o, "fullMWh"); s.DesignMWh = Json.Num(o, "designMWh"); s.WearPercent = Json.Num(o, "wearPercent");
            // Casting to int drops any fractional part of the stored cycle count.
            var cy = Json.Num(o, "cycles"); if (cy != null) s.Cycles = (int)cy.Value;
            // Missing drop counts, largest-drop values and battery hours default to 0, while the
            // nullable fields stay null.
            s.Drops = (int)(Json.Num(o, "drops") ?? 0); s.LargestDrop = Json.Num(o, "largestDrop") ?? 0;
            s.ShutdownPercent = Json.Num(o, "shutdownPercent"); s.Score = Json.Num(o, "score");
            s.BatteryHours = Json.Num(o, "batteryHours") ?? 0;
            return s;
        }
    }

    internal enum EventKind
    {
        /// <summary>
        /// Drop is 0, so a default EventKind value reads as a drop.
        /// </summary>
        Drop = 0,
        Rise = 1,
        Shutdown = 2,
    }
}
