using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanmeLio.Calibration
{
    /// <summary>
    /// Result of one Analyzer.Run. The lists and Latest exist from construction, so callers never
    /// see them null.
    /// </summary>
    internal sealed class Diagnosis
    {
        public Diagnosis()
        {
            Events = new List<GaugeEvent>();
            UnexplainedShutdowns = new List<DateTime>();
            Latest = new ChartData();
        }

        public List<GaugeEvent> Events { get; private set; }
        public List<DateTime> UnexplainedShutdowns { get; private set; }

        public int SampleCount { get; set; }
        public double BatteryHours { get; set; }
        public DateTime? FirstSample { get; set; }
        public bool RateKnown { get; set; }

        // ---- findings

        public int DropCount { get { return Events.Count(e => e.Kind == EventKind.Drop); } }
        public int RiseCount { get { return Events.Count(e => e.Kind == EventKind.Rise); } }
        public double LargestDrop { get { return Events.Where(e => e.Kind == EventKind.Drop).Select(e => e.Size).DefaultIfEmpty(0).Max(); } }
        /// <summary>
        /// A shutdown only counts as early when the last reading was 10% or more. Dying lower than
        /// that is treated as a normal run-down.
        /// </summary>
        public IEnumerable<GaugeEvent> EarlyShutdowns { get { return Events.Where(e => e.Kind == EventKind.Shutdown && e.FromPercent >= 10); } }
        public double? ShutdownPercent
        {
            get
            {
                var s = EarlyShutdowns.ToList();
                // The highest level the laptop died at early, or null when there was none.
                return s.Count == 0 ? (double?)null : s.Max(e => e.FromPercent);
            }
        }

        // ---- score: what the numbers say NOW (everything, or since a calibration)

        public DateTime? ScoreFrom { get; set; }
        public double ScoredHours { get; set; }
        public IEnumerable<GaugeEvent> ScoredEvents
        {
            // With no ScoreFrom, every event is scored. Otherwise only events at or after that
            // moment count.
            get { return ScoreFrom == null ? Events : Events.Where(e => e.Time >= ScoreFrom.Value); }
        }
        public double? GaugeMismatch { get; set; }
        public double? Score { get; set; }
        public string Verdict { get; set; }
        public LanmeLio.Kit.Tone Tone { get; set; }
        public string ScoreCaption { get; set; }

        public CalibrationProgress Progress { get; set; }

        // ---- the curve being drawn

        /// <summary>Up to the last 12 hours, or the last 300 samples when that holds fewer than 20.</summary>
        public ChartData Latest { get; set; }

        /// <summary>The largest single drop, strung out far enough to see how it happened.</summary>
        public ChartData BiggestJump { get; set; }
    }

    /// <summary>
    /// One jump, rise or shutdown found in the log.
    /// </summary>
    internal sealed class GaugeEvent
    {
        public EventKind Kind { get; set; }
        public DateTime Time { get; set; }
        public double FromPercent { get; set; }
        public double ToPercent { get; set; }
        public double Minutes { get; set; }
        public double? ExpectedDrop { get; set; }

        /// <summary>How far the percentage moved, as a positive number for a drop.</summary>
        public double Size { get { return FromPercent - ToPercent; } }

        /// <summary>
        /// The part of the change that the power draw does not explain: all of it with no
        /// expectation, never below 0.
        /// </summary>
        public double Excess { get { return Math.Max(0, Size - (ExpectedDrop ?? 0)); } }
    }

    /// <summary>
    /// How far the calibration cycle has come since a moment. Each step is null until reached.
    /// </summary>
    internal sealed class CalibrationProgress
    {
        public DateTime Since { get; set; }
        public DateTime? FullAndRested { get; set; }
        public DateTime? RanDown { get; set; }
        public double? RanDownTo { get; set; }
        public DateTime? Recharged { get; set; }

        public bool Done { get { return Recharged != null; } }
    }

    internal static class Analyzer
    {
        /// <summary>
        /// Readings further apart than this (sleep, app closed) are ignored, so a gap never looks
        /// like a sudden drop.
        /// </summary>
        private const double MaxStepMinutes = 5;
        private const double DropThreshold = 3;      // percent, reported size
        private const double ExcessThreshold = 2.5;  // percent, beyond what drawing power explains

        public static Diagnosis Run(IList<Sample> samples, BatterySnapshot now, IList<DateTime> shutdowns, DateTime progressSince)
        {
            var d = new Diagnosis();
            // This sorted copy is what everything below relies on, so the caller's order does not
            // matter.
            var s = samples.OrderBy(x => x.Time).ToList();
            d.SampleCount = s.Count;
            if (s.Count > 0) d.FirstSample = s[0].Time;
            // A rate of 0 counts as unknown, the same as null.
            d.RateKnown = s.Any(x => x.RateMW != null && x.RateMW.Value != 0);

            double typical = TypicalDrainPerMinute(s);

            for (int i = 1; i < s.Count; i++)
            {
                var a = s[i - 1];
                var b = s[i];
                double dt = (b.Time - a.Time).TotalMinutes;
                // A zero or negative step means duplicate or out-of-order times, and is skipped.
                if (dt <= 0 || dt > MaxStepMinutes) continue;
                // Charging on either side, or the app closing after a, makes the change
                // meaningless.
                if (a.ClosedAfter || a.Ac || b.Ac) continue;

                d.BatteryHours += dt / 60.0;
                double drop = a.Percent - b.Percent;
                double? expected = Expected(a, b, dt, typical);

                if (drop >= DropThreshold)
                {
                    // A 3% or larger drop is an event only if it beats the expected drop by 2.5
                    // points. A 4% drop against 1% expected counts; against 2% expected it does
                    // not. With no expectation at all, every 3% drop counts.
                    if (expected == null || drop - expected.Value >= ExcessThreshold)
                        d.Events.Add(new GaugeEvent { Kind = EventKind.Drop, Time = b.Time, FromPercent = a.Percent, ToPercent = b.Percent, Minutes = dt, ExpectedDrop = expected });
                }
                else if (-drop >= DropThreshold)
                {
                    // A rise of 3% or more while unplugged is always an event.
                    d.Events.Add(new GaugeEvent { Kind = EventKind.Rise, Time = b.Time, FromPercent = a.Percent, ToPercent = b.Percent, Minutes = dt, ExpectedDrop = expected });
                }
            }

            if (shutdowns != null)
                foreach (var boot in shutdowns)
                {
                    // The shutdown is pinned to the last reading before the boot. That reading
                    // must be on battery, the app must not have closed after it, it must be
                    // within 24 hours, and no other boot may lie between it and this one. Any
                    // other boot is kept as unexplained.
                    var last = s.LastOrDefault(x => x.Time < boot);
                    if (last != null && !last.ClosedAfter && !last.Ac && (boot - last.Time).TotalHours <= 24
                        && !shutdowns.Any(x => x > last.Time && x < boot)
                        && !s.Any(x => x.Time > last.Time && x.Time < boot))
                        d.Events.Add(new GaugeEvent
                        {
                            Kind = EventKind.Shutdown,
                            Time = last.Time,
                            FromPercent = last.Percent,
                            ToPercent = 0,
                            Minutes = (boot - last.Time).TotalMinutes
                        });
                    else
                        d.UnexplainedShutdowns.Add(boot);
                }

            // Newest first.
            d.Events.Sort((x, y) => y.Time.CompareTo(x.Time));

            // Measured in percentage points, and only when both figures are known.
            if (now != null && now.WindowsPercent != null && now.GaugePercent != null)
                d.GaugeMismatch = Math.Abs(now.WindowsPercent.Value - now.GaugePercent.Value);

            d.Progress = Progress(s, progressSince);

            // ---- what the diagnosis is ABOUT
            //
            // A calibration cannot rewrite the unit's memory, so its history stays and the
            // whole-period diagnosis stays "Can't be trusted" forever.  Once a full cycle has
            // finished after the calibration, score what the gauge has done SINCE — which is
            // the only thing that tells you whether this battery is still lying.
            d.ScoredHours = d.BatteryHours;
            // With no finished cycle, or under half an hour on battery since the recharge, the
            // whole history stays scored.
            if (d.Progress.Done)
            {
                double after = BatteryHoursAfter(s, d.Progress.Recharged.Value);
                if (after >= 0.5)
                {
                    d.ScoreFrom = d.Progress.Recharged;
                    d.ScoredHours = after;
                }
            }
            // Must run after ScoreFrom and ScoredHours are set, because ScoredEvents and the
            // caption read them.
            Score(d, now);

            BuildChart(d, s, typical);
            return d;
        }

        /// <summary>Hours on the battery strictly after a moment — what the score is judged on.</summary>
        private static double BatteryHoursAfter(List<Sample> s, DateTime from)
        {
            // Counts a step only when its earlier reading is at or after from, using the same
            // filters as the main loop.
            double hours = 0;
            for (int i = 1; i < s.Count; i++)
            {
                if (s[i - 1].Time < from) continue;
                double dt = (s[i].Time - s[i - 1].Time).TotalMinutes;
                if (dt <= 0 || dt > MaxStepMinutes || s[i - 1].ClosedAfter || s[i].Ac || s[i - 1].Ac) continue;
                hours += dt / 60.0;
            }
            return hours;
        }

        // ------------------------------------------------------------------
        // What the percentage SHOULD have been between two readings.
        // ------------------------------------------------------------------

        private static double? Expected(Sample a, Sample b, double dt, double typicalPerMinute)
        {
            // Only a negative (discharging) rate is used, taken from a first and then b. A null
            // rate compares false and is skipped.
            long? rate = a.RateMW < 0 ? a.RateMW : (b.RateMW < 0 ? b.RateMW : (long?)null);
            long? full = a.FullMWh ?? b.FullMWh;

            // -15000 mW for 4 minutes on a 50000 mWh pack gives 1000 mWh, which is 2%.
            if (rate != null && full != null && full.Value > 0)
                return (-rate.Value) * (dt / 60.0) / full.Value * 100.0;

            // No rate available — fall back on the laptop's own normal drain for this session.
            if (typicalPerMinute > 0)
                return typicalPerMinute * dt;

            // Null means no basis. Drops are then judged on size alone.
            return null;
        }

        /// <summary>Median %-drop per minute over steady, unplugged stretches.</summary>
        private static double TypicalDrainPerMinute(List<Sample> s)
        {
            var rates = new List<double>();
            for (int i = 1; i < s.Count; i++)
            {
                double dt = (s[i].Time - s[i - 1].Time).TotalMinutes;
                if (dt <= 0 || dt > MaxStepMinutes || s[i].Ac || s[i - 1].Ac || s[i - 1].ClosedAfter) continue;
                // Rises count as zero drain, so they do not pull the median down below zero.
                rates.Add(Math.Max(0, s[i - 1].Percent - s[i].Percent) / dt);
            }
            // Fewer than 10 usable steps gives 0, which Expected treats as no fallback.
            if (rates.Count < 10) return 0;
            rates.Sort();
            // For an even count this takes the upper middle. With 10 rates it is the sixth.
            return rates[rates.Count / 2];
        }

        // ------------------------------------------------------------------
        // Score
        // ------------------------------------------------------------------

        private static void Score(Diagnosis d, BatterySnapshot now)
        {
            var scored = d.ScoredEvents.ToList();
            // Needs half an hour on battery or any scored event. Otherwise no score is shown, even
            // though one is computed.
            bool observed = d.ScoredHours >= 0.5 || scored.Count > 0;

            double score = 100.0;
            // Each point of excess costs 2.5. A total excess of 10 costs 25, and 18 or more
            // reaches the 45 cap.
            score -= Math.Min(45, scored.Where(e => e.Kind == EventKind.Drop).Sum(e => e.Excess) * ExcessThreshold);
            // Each rise costs 4 and the cap is 10, so a third rise adds only 2.
            score -= Math.Min(10, scored.Count(e => e.Kind == EventKind.Rise) * 4);
            // Each early shutdown costs 25 and the cap is 40, so two reach it.
            score -= Math.Min(40, scored.Count(e => e.Kind == EventKind.Shutdown && e.FromPercent >= 10) * 25);
            // The wear and mismatch penalties use the current snapshot, even when scoring only
            // since a calibration.
            if (now != null && now.WearPercent != null && now.WearPercent.Value >= 40) score -= 15;
            else if (now != null && now.WearPercent != null && now.WearPercent.Value >= 25) score -= 7;
            if (d.GaugeMismatch != null && d.GaugeMismatch.Value > 5) score -= 10;

            score = Math.Max(0, Math.Min(100, score));

            if (!observed)
            {
                d.Score = null;
                d.Verdict = "Collecting";
                d.Tone = LanmeLio.Kit.Tone.Info;
                d.ScoreCaption = "Use the laptop on battery with this app open for at least 30 minutes for a result.";
                return;
            }

            // The bands test the unrounded score, so 84.6 shows as 85 but lands in "Slightly off".
            d.Score = Math.Round(score);
            if (score >= 85) { d.Verdict = "Accurate"; d.Tone = LanmeLio.Kit.Tone.Good; d.ScoreCaption = "The percentage follows the real energy use."; }
            else if (score >= 65) { d.Verdict = "Slightly off"; d.Tone = LanmeLio.Kit.Tone.Warn; d.ScoreCaption = "Small jumps: a calibration cycle usually fixes this."; }
            else if (score >= 40) { d.Verdict = "Unreliable"; d.Tone = LanmeLio.Kit.Tone.Bad; d.ScoreCaption = "Big jumps or early shutdowns: calibrate, then compare."; }
            else { d.Verdict = "Can't be trusted"; d.Tone = LanmeLio.Kit.Tone.Bad; d.ScoreCaption = "The battery likely needs replacing if calibration doesn't help."; }

            // Say what the number is now about, rather than pretending it never saw the situation this calibration was run for.
            if (d.ScoreFrom != null)
                d.ScoreCaption = "Since the calibration: " + Hours(d.ScoredHours) + " on battery. " + d.ScoreCaption;
            else if (d.ScoredHours < 2)
                d.ScoreCaption = d.ScoreCaption + " Based on " + Hours(d.ScoredHours) + " on battery so far.";
        }

        /// <summary>
        /// 0.004 h gives "1 min", 0.5 gives "30 min", 2.5 gives "2.5 h", 12.4 gives "12 h".
        /// </summary>
        public static string Hours(double h)
        {
            if (h < 1) return Math.Max(1, (int)Math.Round(h * 60)) + " min";
            return h.ToString(h < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " h";
        }

        // ------------------------------------------------------------------
        // Have the three manufacturer cycles been done?
        //
        //   1. charge to 100% and rest an hour with it plugged in
        //   2. run down to its own shutdown while actually in use
        //   3. charge fully again
        //
        // Only samples from the start moment on count.
        // ------------------------------------------------------------------

        private static CalibrationProgress Progress(List<Sample> s, DateTime since)
        {
            // The three steps are found strictly in order, each scanning on from where the
            // previous one stopped. An unfinished cycle returns whatever was reached.
            var p = new CalibrationProgress { Since = since };
            var w = s.Where(v => v.Time >= since).ToList();

            int i = 0;
            DateTime? top = null;
            var rested = false;
            for (; i < w.Count; i++)
            {
                // Unplugging restarts the rest timer.
                if (!w[i].Ac) { top = null; continue; }
                if (w[i].Percent >= 99 && top == null) top = w[i].Time;
                // The timer starts at the first reading of 99% or more, and only a fall below 97%
                // resets it.
                if (w[i].Percent < 97) top = null;
                if (top != null && (w[i].Time - top.Value).TotalMinutes >= 60)
                {
                    p.FullAndRested = w[i].Time;
                    // The run-down search starts after the rested reading.
                    i++;
                    rested = true;
                    break;
                }
            }
            if (!rested) return p;

            while (i < w.Count)
            {
                // The last reading never counts through the gap rule; it must reach 7% itself.
                bool gap = i == w.Count - 1 || ((w[i + 1].Time - w[i].Time).TotalMinutes > 30 && !w[i].ClosedAfter);
                // A run-down is reached at 7% or lower on battery. It is also reached below 10%
                // when a silence of over 30 minutes follows without the app closing, which is
                // taken as the laptop dying.
                if (!w[i].Ac && (w[i].Percent <= 7 || (gap && w[i].Percent < 10 && i < w.Count - 1)))
                {
                    p.RanDown = w[i].Time;
                    p.RanDownTo = w[i].Percent;
                    // Follows the same discharge while readings stay on battery and at most 30
                    // minutes apart, keeping its lowest point.
                    while (i + 1 < w.Count && !w[i + 1].Ac && (w[i + 1].Time - w[i].Time).TotalMinutes <= 30)
                    {
                        i++;
                        if (w[i].Percent < p.RanDownTo.Value) { p.RanDownTo = w[i].Percent; p.RanDown = w[i].Time; }
                    }
                    i++;
                    break;
                }
                i++;
            }
            if (p.RanDown == null) return p;

            while (i < w.Count)
            {
                // Back on battery more than 3 points above the low (say 10% after 6%) means it was
                // used without a full charge. The cycle stops there with no recharge.
                if (!w[i].Ac && w[i].Percent > (p.RanDownTo ?? 0) + 3) return p;
                // The recharge is done at the first plugged-in reading of 99% or more.
                if (w[i].Ac && w[i].Percent >= 99) { p.Recharged = w[i].Time; break; }
                i++;
            }
            return p;
        }

        // ------------------------------------------------------------------
        // The curve: reported level and what it should have been.
        // ------------------------------------------------------------------

        private static void BuildChart(Diagnosis d, List<Sample> s, double typicalPerMinute)
        {
            if (s.Count == 0) return;

            var end = s[s.Count - 1].Time;
            var window = s.Where(v => v.Time >= end.AddHours(-12)).ToList();
            if (window.Count < 20) window = s.Skip(Math.Max(0, s.Count - 300)).ToList();

            d.Latest = Chart(d, window, typicalPerMinute);

            // The largest single drop, strung out far enough to see how it happened.
            var big = d.Events.Where(e => e.Kind == EventKind.Drop)
                .OrderByDescending(e => e.Excess).FirstOrDefault();
            if (big == null) return;

            // A drop's Time is the reading after the fall.
            int at = s.FindIndex(v => v.Time == big.Time);
            if (at < 0) return;

            // Widens both ways while on battery, with steps of at most 10 minutes and never across
            // an app close.
            int start = at, finish = at;
            while (start > 0 && !s[start - 1].Ac && !s[start - 1].ClosedAfter && (s[start].Time - s[start - 1].Time).TotalMinutes <= 10) start--;
            while (finish < s.Count - 1 && !s[finish + 1].Ac && (s[finish + 1].Time - s[finish].Time).TotalMinutes <= 10 && !s[finish].ClosedAfter) finish++;

            var jump = s.Skip(start).Take(finish - start + 1).ToList();
            if (jump.Count < 3) return;
            // Not charted twice when the stretch lies wholly inside the main chart.
            if (window.Count > 0 && jump[0].Time >= window[0].Time && jump[jump.Count - 1].Time <= window[window.Count - 1].Time)
                return; // already on the main chart

            d.BiggestJump = Chart(d, jump, typicalPerMinute);
        }

        private static ChartData Chart(Diagnosis d, List<Sample> w, double typicalPerMinute)
        {
            var c = new ChartData();
            if (w.Count == 0) return c;

            var inv = CultureInfo.InvariantCulture;
            // Thins to about 180 points. 1000 readings give a step of 6.
            int step = Math.Max(1, (int)Math.Ceiling(w.Count / 180.0));
            // Event times, and the reading just before each, are always kept, so thinning cannot
            // hide a jump.
            var eventTimes = new HashSet<DateTime>(d.Events.Select(e => e.Time));

            double est = double.NaN;
            Sample prev = null;
            bool found = false;

            for (int i = 0; i < w.Count; i++)
            {
                var k = w[i];
                bool gap = prev != null && ((k.Time - prev.Time).TotalMinutes > 10 || prev.ClosedAfter);

                // The estimate restarts from the reported value at the first reading, after a gap,
                // and while charging.
                if (k.Ac || gap || double.IsNaN(est)) est = k.Percent;
                else
                {
                    double? e = Expected(prev, k, (k.Time - prev.Time).TotalMinutes, typicalPerMinute);
                    // From there it only subtracts the expected drain, floored at 0, so it drifts
                    // away from the reported line.
                    if (e != null) { est = Math.Max(0, est - e.Value); found = true; }
                    else est = k.Percent;   // no basis — do not invent one
                }

                if (gap && i > 0) { c.Percent.Add(double.NaN); c.Estimate.Add(double.NaN); c.Labels.Add(""); }

                bool keep = i % step == 0 || i == w.Count - 1 || eventTimes.Contains(k.Time) || (i + 1 < w.Count && eventTimes.Contains(w[i + 1].Time));
                if (keep)
                {
                    c.Percent.Add(k.Percent);
                    c.Estimate.Add(k.Ac ? double.NaN : est);
                    c.Labels.Add(k.Time.ToString("HH:mm", inv));
                }
                prev = k;
            }

            var first = w[0].Time;
            var last = w[w.Count - 1].Time;
            c.Note = first.ToString("MMM d, HH:mm", inv) + " – " + (first.Date == last.Date ? last.ToString("HH:mm", inv) : last.ToString("MMM d, HH:mm", inv));
            // If no step had a basis, there is no estimate line at all. Estimate is then shorter
            // than Percent.
            if (!found) c.Estimate.Clear();
            return c;
        }
    }

    internal sealed class ChartData
    {
        public ChartData()
        {
            Percent = new List<double>();
            Estimate = new List<double>();
            Labels = new List<string>();
        }

        /// <summary>What Windows reported at each point.  NaN to break the line across a gap.</summary>
        public List<double> Percent { get; private set; }

        /// <summary>What the percentage should have been.  NaN where there was no basis.</summary>
        public List<double> Estimate { get; private set; }

        /// <summary>An hour marker, sparse.</summary>
        public List<string> Labels { get; private set; }

        public string Note { get; set; }
    }
}
