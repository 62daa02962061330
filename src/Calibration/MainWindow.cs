/*
 * Reads the current battery state, the stored reading log, recent unexpected-restart times and
 * saved calibration snapshots on a background task (or takes them all from demo data), then turns
 * them into dashboard cards. Render scores the readings taken since the latest "before" snapshot
 * with Analyzer.Run, passes the resulting diagnosis to a chain of Fill methods that each populate
 * cards, and lays the cards out. While a live battery is shown, a timer reads the battery again,
 * appends each reading to the store and re-renders without scrolling. The fields store, snap,
 * samples, sessions and diag are state shared by every method here, so Analyzer must run before
 * any Fill method reads diag. Saving or clearing snapshots, clearing the log and switching demo
 * mode each change that state and then render again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.Calibration {
  /// <summary>
  /// Battery Calibration Assistant. Reads the batteries the OS already exposes, works out whether
  /// the percentage can be trusted, and shows a before/after calibration comparison. Nothing is
  /// uploaded; readings and snapshots stay on this PC.
  /// </summary>
  internal sealed class MainWindow : AppWindow {
    /// <summary>
    /// Interval of the live sampling timer, in seconds. The "every 30 seconds" texts in
    /// FillFindings and the constructor spell the number out, so they only match this value if it
    /// is changed by hand in all of them.
    /// </summary>
    const int SampleSeconds = 30;
    /// <summary>
    /// Days of history used three ways: AddSample drops older readings from memory, the restart
    /// lookup reads this many days, and it is the scoring window when no "before" snapshot exists.
    /// </summary>
    const int LookbackDays = 14;

    /// <summary>
    /// Log folder handed to the live Store; demo mode builds its Store with null instead.
    /// </summary>
    readonly string dataDir;
    /// <summary>
    /// Flipped by ToggleDemo and checked again inside the async callbacks, so results that arrive
    /// after a switch to demo are dropped.
    /// </summary>
    bool demo;

    /// <summary>
    /// Replaced on every Start, so the timer and the save actions always write to the store of the
    /// current mode.
    /// </summary>
    Store store;
    MachineInfo machine;
    /// <summary>
    /// Latest battery reading; Tick replaces it only when the battery was found.
    /// </summary>
    BatterySnapshot snap;
    /// <summary>
    /// Recomputed at the top of each Render; every Fill method and Current read it.
    /// </summary>
    Diagnosis diag;

    /// Set once this run has added a reading to the log; closing then records the exit.
    bool loggedThisRun;

    /// <summary>
    /// Kept so ToggleDemo can change its label and glyph in place.
    /// </summary>
    readonly FlatButton demoButton;

    readonly NoticeCard notice;
    readonly ScoreCard score;
    readonly StatCard nowCard, capCard, cycleCard;
    readonly ItemsCard findings, events, progress, steps, makers;
    readonly ChartCard latestChart, jumpChart;
    readonly CompareCard compare;
    readonly CtaCard cta;
    readonly ToolsCard tools;

    /// <summary>
    /// AddSample looks only at index 0 before pruning, so this list is expected to run oldest
    /// first.
    /// </summary>
    List<Sample> samples = new List<Sample>();
    List<DateTime> shutdowns = new List<DateTime>();
    /// <summary>
    /// SaveSession caps this at 20 entries, dropping from the front.
    /// </summary>
    List<CalibrationSession> sessions = new List<CalibrationSession>();

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds the header buttons and the cards but reads nothing; the first load happens once the
    /// window is shown.
    /// </summary>
    public MainWindow(bool demo, string dataDir) : base(MarkStyle.Calibration) {
      this.demo = demo;
      this.dataDir = dataDir;
      InitialSize = new Size(1180, 820);

      PrivacyText = "Reads the battery's charge, capacity and power draw from Windows, and the times of unexpected restarts from the System event log. Readings and your saved snapshots stay on this PC (in your local app data folder). Nothing is uploaded, and no serial numbers or user names are read. Links open lanmelio.com in your browser.";

      AddHeaderButton("Refresh", Glyphs.Refresh, ButtonKind.Secondary, "Read the battery again (F5)", Start);
      demoButton = AddHeaderButton(demo ? "Use my battery" : "Show demo",
        demo ? Glyphs.Battery : Glyphs.Play, ButtonKind.Secondary,
        "Switch between your battery and sample data", ToggleDemo);
      AddStandardButtons("/apps/battery-calibration-assistant");

      notice = new NoticeCard(T);
      score = new ScoreCard(T, "Percentage accuracy");
      nowCard = new StatCard(T, "Charge now");
      capCard = new StatCard(T, "Full charge vs design");
      cycleCard = new StatCard(T, "Charge cycles");
      findings = new ItemsCard(T, "Diagnosis");
      latestChart = new ChartCard(T, "Battery % vs power-draw estimate");
      jumpChart = new ChartCard(T, "Biggest jump in the log");
      events = new ItemsCard(T, "Jumps and shutdowns");
      progress = new ItemsCard(T, "Calibration progress");
      compare = new CompareCard(T, "Before / after calibration");
      steps = new ItemsCard(T, "How to calibrate");
      makers = new ItemsCard(T, "Your laptop maker's tools");
      cta = new CtaCard(T);
      tools = new ToolsCard(T, this);

      latestChart.YUnit = "%"; latestChart.YMin = 0; latestChart.YMax = 100;
      latestChart.EmptyText = "Readings appear here every 30 seconds.";
      jumpChart.YUnit = "%"; jumpChart.YMin = 0; jumpChart.YMax = 100;
      events.EmptyText = "No jumps or early shutdowns found yet.";
      // Span 6 puts these cards two to a row, where Render gives a lone chart a span of 12.
      progress.Span = 6; compare.Span = 6; steps.Span = 6; makers.Span = 6;

      compare.AddAction("Save as before", ButtonKind.Secondary, Glyphs.Save, () => SaveSession("before"));
      compare.AddAction("Save as after", ButtonKind.Primary, Glyphs.CheckMark, () => SaveSession("after"));
      compare.AddAction("Clear", ButtonKind.Link, null, ClearSessions);

      // Created stopped; only a live load that finds a battery starts it, and Start stops it again
      // before every reload.
      timer = new System.Windows.Forms.Timer();
      timer.Interval = SampleSeconds * 1000;
      timer.Tick += delegate { Tick(); };
    }

    readonly System.Windows.Forms.Timer timer;

    /// <summary>
    /// The first load waits until the window is visible, so its busy state can show.
    /// </summary>
    protected override void OnShown(EventArgs e) {
      base.OnShown(e);
      Start();
    }

    /// <summary>
    /// F5 does the same as the Refresh header button.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
      if (keyData == Keys.F5) { Start(); return true; }
      return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// An exit is appended only for a live run that actually logged a reading, so demo runs and
    /// runs that found no battery leave the log untouched.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
      timer.Stop();
      if (!demo && loggedThisRun && store != null) store.AppendExit(DateTime.Now);
      base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing) {
      if (disposing) timer.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Relabelling can change the button's width, so the header buttons are laid out again before
    /// the reload.
    /// </summary>
    void ToggleDemo() {
      demo = !demo;
      Header.Relabel(demoButton, demo ? "Use my battery" : "Show demo");
      demoButton.Glyph = demo ? Glyphs.Battery : Glyphs.Play;
      Header.LayoutButtons();
      Start();
    }

    /// <summary>
    /// Stopping the timer first keeps a Tick from reading while the data is being replaced. The
    /// demo path runs synchronously and never starts the timer.
    /// </summary>
    void Start() {
      timer.Stop();
      if (demo) {
        store = new Store(null, true);
        DemoData d = DemoData.Create();
        machine = d.Machine; snap = d.Snapshot; samples = d.Samples; shutdowns = d.Shutdowns; sessions = d.Sessions;
        Render(true);
        return;
      }
      store = new Store(dataDir, false);
      // The background delegate uses this local copy, so it keeps loading from the store created
      // by this call even if another Start replaces the field meanwhile.
      var s = store;
      SetSubtitle("Reading your battery…");
      ShowBusy("Reading your battery", "Charge, capacity, power draw and the log of earlier readings.");
      // The first delegate runs off the UI thread and gathers every input in one Loaded object;
      // the second applies it; the third shows a retryable error.
      this.RunAsync(delegate {
        return new Loaded {
          Machine = MachineInfo.Collect(),
          Snapshot = BatteryReader.Read(),
          Samples = s.LoadSamples(),
          Shutdowns = Shutdowns.ReadUnexpected(LookbackDays),
          Sessions = s.LoadSessions()
        };
      }, delegate(Loaded l) {
        // The user may have switched to demo while the load was running; the demo stays.
        if (demo) return;
        // All five fields are replaced together, so the Fill methods never mix live and demo data.
        machine = l.Machine; snap = l.Snapshot; samples = l.Samples; shutdowns = l.Shutdowns; sessions = l.Sessions;
        // Without a battery no reading is logged, nothing is rendered and the timer stays stopped.
        if (!snap.Found) { ShowNoBattery(); return; }
        // The fresh snapshot goes into the log before rendering, so the analysis includes the
        // current reading.
        AddSample(snap);
        Render(true);
        timer.Start();
      }, delegate(Exception ex) {
        // Try again simply runs the whole load again.
        ShowMessage(Tone.Bad, "Could not read the battery", ex.Message)
          .AddAction("Try again", ButtonKind.Primary, Glyphs.Refresh, Start);
        Relayout();
      });
    }

    /// <summary>
    /// Falls back to "This PC" and the desktop wording when machine information is missing.
    /// </summary>
    void ShowNoBattery() {
      SetSubtitle((machine == null ? "This PC" : machine.DisplayName) + " · no battery");
      string why = (machine != null && machine.IsVirtualMachine)
        ? "This looks like a virtual machine, which has no battery for Windows to read."
        : "Windows reports no laptop battery on this PC, so there is no percentage to check. Desktop PCs have none.";
      ShowMessage(Tone.Info, "No battery found", why + " Show demo to see how the assistant checks a laptop battery: sudden % drops, early shutdowns, capacity and a before/after calibration comparison.")
        .AddAction("Show demo", ButtonKind.Primary, Glyphs.Play, ToggleDemo);
      Relayout();
      ContentReady();
    }

    /// <summary>
    /// Sample.From can return null for a snapshot it cannot use, and then nothing is stored. An
    /// accepted reading goes both to the in-memory list and to the store, and marks this run as
    /// logged. Pruning runs only when the first reading is older than the cutoff: with a 14-day
    /// window, readings from 15 days ago are removed from memory.
    /// </summary>
    void AddSample(BatterySnapshot s) {
      Sample v = Sample.From(s);
      if (v == null) return;
      samples.Add(v);
      store.Append(v);
      loggedThisRun = true;
      DateTime oldest = DateTime.Now.AddDays(-LookbackDays);
      if (samples.Count > 0 && samples[0].Time < oldest) samples.RemoveAll(delegate(Sample x) { return x.Time < oldest; });
    }

    /// <summary>
    /// The reading flag allows only one background read at a time, so a slow read makes later ticks
    /// skip. A read that finds no battery is ignored instead of switching to the no-battery screen.
    /// Errors are logged and the flag is cleared, so the next tick tries again.
    /// </summary>
    void Tick() {
      if (demo || reading) return;
      reading = true;
      this.RunAsync<BatterySnapshot>(delegate { return BatteryReader.Read(); }, delegate(BatterySnapshot s) {
        reading = false;
        if (demo || !s.Found) return;
        snap = s;
        AddSample(s);
        Render(false);
      }, delegate(Exception ex) { reading = false; KitProgram.LogError(ex); }, true);
    }

    bool reading;

    // ------------------------------------------------------------ sessions

    /// <summary>The most recent "before" snapshot in time order, whatever order it was saved in.</summary>
    CalibrationSession LatestBefore {
      get {
        // Sorting by time before LastOrDefault ignores save order, and the result is null when no
        // "before" exists.
        return sessions.Where(delegate(CalibrationSession s) { return s.Label == "before"; })
          .OrderBy(delegate(CalibrationSession s) { return s.Time; }).LastOrDefault();
      }
    }

    /// <summary>
    /// Only "after" snapshots taken later than the latest "before" belong to the current
    /// comparison; with no "before", any "after" counts. Example: with a "before" at 10:00 and
    /// afters at 09:00 and 11:00, the 11:00 one is returned.
    /// </summary>
    CalibrationSession LatestAfter {
      get {
        CalibrationSession before = LatestBefore;
        return sessions.Where(delegate(CalibrationSession s) {
          return s.Label == "after" && (before == null || s.Time > before.Time);
        }).OrderBy(delegate(CalibrationSession s) { return s.Time; }).LastOrDefault();
      }
    }

    /// <summary>
    /// scrollTop is true for full loads and false for ticks and saves, so the user's scroll
    /// position is kept.
    /// </summary>
    void Render(bool scrollTop) {
      CalibrationSession before = LatestBefore;

      // Score only what has happened since the last calibration ("before") snapshot.
      DateTime from = before == null ? DateTime.Now.AddDays(-LookbackDays) : before.Time;
      // In demo mode the fallback window starts at the first sample rather than 14 days back, so
      // the whole sample log is scored; this indexes samples[0] and needs a non-empty demo log.
      if (demo) from = before != null ? before.Time : samples[0].Time;
      // Every Fill call below reads diag, so this has to run first.
      diag = Analyzer.Run(samples, snap, shutdowns, from);

      // machine must be non-null here; both the live load and the demo data set it.
      SetSubtitle(machine.DisplayName + (demo ? " · demo" : ""));
      FillHeadline();
      FillFindings();
      FillCharts();
      FillEvents();
      FillProgress(before);
      FillCompare(before);
      FillGuidance();
      FillCta();

      List<CardBase> cards = new List<CardBase>();
      // FillHeadline clears the notice with a neutral empty message when there is nothing to say,
      // and then it is left out of the layout.
      if (demo || notice.HasContent) cards.Add(notice);
      cards.AddRange(new CardBase[] { score, nowCard, capCard, cycleCard, findings });
      // Two charts side by side when there's a jump to compare with the latest readings.
      if (diag.BiggestJump != null) { jumpChart.Span = 6; latestChart.Span = 6; cards.Add(jumpChart); }
      else latestChart.Span = 12;
      cards.Add(latestChart);
      cards.AddRange(new CardBase[] { compare, progress, events, steps, makers, cta, tools });
      // ContentReady is also called on the no-battery screen, so every finished load signals
      // readiness.
      ShowCards(scrollTop, cards.ToArray());
      ContentReady();
    }

    void FillHeadline() {
      if (demo) notice.Set(Tone.Info, "Demo data — a sample ThinkPad whose percentage jumped and that shut down at 23%, then calibrated. Nothing here is from your PC.", "Use my battery", ToggleDemo);
      else if (snap.RelativeOnly) notice.Set(Tone.Warn, "This battery reports only relative values, not energy in Wh, so capacity and power-draw checks are limited.", null, null);
      else notice.Set(Tone.Neutral, null, null, null);

      score.Set(diag.Score, null, diag.Verdict, diag.Tone, diag.ScoreCaption);

      // Charge now
      double? pct = snap.Percent;
      // AcOnline is nullable, so an unknown AC state is shown as "On battery".
      string state = (snap.AcOnline == true) ? (snap.Charging ? "Charging" : "Plugged in") : "On battery";
      // The rate is shown only when it is non-zero, as a magnitude because its sign depends on
      // charging or discharging; milliwatts are divided by 1000 to get watts.
      string rate = (snap.RateMW.HasValue && snap.RateMW.Value != 0)
        ? " · " + Fmt.Watts(Math.Abs(snap.RateMW.Value) / 1000.0) : "";
      nowCard.Set(pct.HasValue ? Math.Round(pct.Value).ToString("0", Inv) : null, "%", state + rate, Tone.Neutral);
      nowCard.Fraction = pct.HasValue ? pct.Value / 100.0 : (double?)null;

      // Full charge vs design (capacity)
      double? health = snap.HealthPercent;
      if (health.HasValue) {
        // Health thresholds: 80% or more is good, 60–79% a warning, below 60% bad. Example: 72%
        // gives Warn.
        Tone t = health.Value >= 80 ? Tone.Good : health.Value >= 60 ? Tone.Warn : Tone.Bad;
        // Relies on FullMWh and DesignMWh having values whenever HealthPercent does.
        capCard.Set(Math.Round(health.Value).ToString("0", Inv), "%",
          Wh1(snap.FullMWh.Value / 1000.0) + " of " + Wh1(snap.DesignMWh.Value / 1000.0) + " when new", t);
        // Clamped so a health above 100% cannot overfill the gauge.
        capCard.Fraction = Math.Min(1, health.Value / 100.0);
      } else {
        capCard.Set(null, null, "Not reported by this battery", Tone.Neutral);
        capCard.Fraction = null;
      }

      // Cycles
      if (snap.CycleCount.HasValue && snap.CycleCount.Value > 0) {
        // 800 or more reported cycles turns the card to a warning; a count of zero is treated as
        // not reported.
        Tone t = snap.CycleCount.Value >= 800 ? Tone.Warn : Tone.Neutral;
        cycleCard.Set(snap.CycleCount.Value.ToString("0", Inv), null,
          Join(" · ", snap.Chemistry, snap.Manufacturer) ?? "Full charge-discharge cycles so far", t);
      } else {
        cycleCard.Set(null, null, "Not reported by this battery", Tone.Neutral);
      }
    }

    /// <summary>
    /// Builds the diagnosis list in a fixed order: drops, shutdowns, capacity, gauge agreement,
    /// then the log or sample note.
    /// </summary>
    void FillFindings() {
      List<Item> items = new List<Item>();
      // Drops count as scored only after at least half an hour on battery in the scoring window.
      bool scored = diag.ScoredHours >= 0.5;
      List<GaugeEvent> scoredEvents = diag.ScoredEvents.ToList();
      // Events from before the "before" snapshot are the total minus those in the scoring window.
      // Example: DropCount 5 with 2 scored gives the chip "3 drops before calibration".
      int earlierDrops = diag.DropCount - scoredEvents.Count(delegate(GaugeEvent e) { return e.Kind == EventKind.Drop; });
      // Shutdowns in the scoring window count only when the last reading was 10% or more.
      int earlierShut = diag.EarlyShutdowns.Count() - scoredEvents.Count(delegate(GaugeEvent e) {
        return e.Kind == EventKind.Shutdown && e.FromPercent >= 10; });

      List<GaugeEvent> scoredDrops = scoredEvents.Where(delegate(GaugeEvent e) { return e.Kind == EventKind.Drop; }).ToList();
      if (scoredDrops.Count > 0) {
        // The worst drop is the one with the largest Excess over the power-draw estimate, but its
        // tone and wording come from Size: 8 points or more is bad, under 5 is a minor step, and
        // anything between is a warning. Example: a 6-point drop gives Warn and "A sudden % drop".
        GaugeEvent worst = scoredDrops.OrderByDescending(delegate(GaugeEvent e) { return e.Excess; }).First();
        bool minor = worst.Size < 5;
        Item drop = new Item(
          worst.Size >= 8 ? Tone.Bad : minor ? Tone.Info : Tone.Warn,
          minor ? (scoredDrops.Count == 1 ? "A small % step" : scoredDrops.Count + " small % steps")
                : (scoredDrops.Count == 1 ? "A sudden % drop" : scoredDrops.Count + " sudden % drops"),
          (scoredDrops.Count == 1 ? "" : "Largest: ") + P(worst.FromPercent) + " → " + P(worst.ToPercent) + " in " + Minutes(worst.Minutes) + Explained(worst)
            + (minor ? " A step this small now and then is normal; watch for bigger ones." : " A gauge that jumps like this usually needs a calibration cycle."));
        drop.Value = "−" + P(worst.Size);
        if (earlierDrops > 0) drop.Chip(earlierDrops + (earlierDrops == 1 ? " drop" : " drops") + " before calibration", Tone.Neutral);
        items.Add(drop);
      } else if (scored) {
        // Reached when there were no drops but enough time on battery to trust that result.
        Item good = new Item(Tone.Good, "No sudden % drops", "In " + Analyzer.Hours(diag.ScoredHours) + " on battery" + (diag.ScoreFrom != null ? " since the calibration" : "") + ", the percentage went down in step with the power draw.");
        if (earlierDrops > 0) good.Chip(earlierDrops + (earlierDrops == 1 ? " drop" : " drops") + " before calibration", Tone.Neutral);
        items.Add(good);
      } else {
        Item want = new Item(Tone.Info, "Watching for sudden % drops",
          "Use the laptop on battery with this window open (minimized is fine). A reading is taken every 30 seconds and compared with the power draw.");
        want.Glyph = Glyphs.Clock;
        if (earlierDrops > 0) want.Chip(earlierDrops + (earlierDrops == 1 ? " drop" : " drops") + " before calibration", Tone.Neutral);
        items.Add(want);
      }

      // Shutdowns from under 10% are treated as the battery running empty, not as a gauge fault.
      List<GaugeEvent> realShutdowns = scoredEvents.Where(delegate(GaugeEvent e) {
        return e.Kind == EventKind.Shutdown && e.FromPercent >= 10; }).ToList();
      if (realShutdowns.Count > 0) {
        GaugeEvent highest = realShutdowns.OrderByDescending(delegate(GaugeEvent e) { return e.FromPercent; }).First();
        Item shut = new Item(Tone.Bad, "Shut down at " + P(highest.FromPercent) + " on battery",
          "The last reading before Windows lost power was " + P(highest.FromPercent) + " (" + When(highest.Time) + "). A calibrated, healthy battery runs down to a few percent. Calibrate first; if it keeps happening, the battery is likely worn out.");
        shut.Value = realShutdowns.Count == 1 ? "once" : realShutdowns.Count + " times";
        if (earlierShut > 0) shut.Chip(earlierShut + " before calibration", Tone.Neutral);
        items.Add(shut);
      } else if (earlierShut > 0) {
        // Nothing in the scoring window, so the message cites the highest shutdown from the whole
        // log.
        GaugeEvent highest = diag.EarlyShutdowns.OrderByDescending(delegate(GaugeEvent e) { return e.FromPercent; }).First();
        Item all = new Item(Tone.Good, "No early shutdowns since the calibration",
          "Before it, the laptop lost power at " + P(highest.FromPercent) + " on battery (" + When(highest.Time) + ").");
        items.Add(all);
      } else if (diag.UnexplainedShutdowns.Count > 0) {
        int n = diag.UnexplainedShutdowns.Count;
        Item u = new Item(Tone.Info,
          n == 1 ? "1 unexpected restart in " + LookbackDays + " days" : n + " unexpected restarts in " + LookbackDays + " days",
          "There's no battery reading from just before " + (n == 1 ? "it" : "them") + ". If the laptop switched itself off on battery, keep this app open so the next one shows the %.");
        // Max gives the most recent restart time.
        u.Value = When(diag.UnexplainedShutdowns.Max());
        u.PlainValue = true;
        items.Add(u);
      } else {
        items.Add(new Item(Tone.Good, "No early shutdowns",
          "Windows hasn't lost power unexpectedly in the last " + LookbackDays + " days."));
      }

      double? health = snap.HealthPercent;
      if (health.HasValue) {
        Tone t = health.Value >= 80 ? Tone.Good : health.Value >= 60 ? Tone.Warn : Tone.Bad;
        // The advice uses the same 60 and 80 bands as the capacity card.
        string advice = health.Value < 60 ? " A battery this worn often shuts down early even after calibration: a replacement is the real fix."
          : health.Value < 80 ? " Some wear is normal; it makes early shutdowns more likely, not the % wrong by itself."
          : " Healthy capacity.";
        string cycles = (snap.CycleCount.HasValue && snap.CycleCount.Value > 0) ? ", " + snap.CycleCount.Value + " cycles." : ".";
        Item cap = new Item(t, "Holds " + Math.Round(health.Value).ToString("0", Inv) + "% of its design capacity",
          Wh1(snap.FullMWh.Value / 1000.0) + " now vs " + Wh1(snap.DesignMWh.Value / 1000.0) + " when new" + cycles + advice);
        cap.Value = Math.Round(health.Value).ToString("0", Inv) + "%";
        items.Add(cap);
      } else {
        items.Add(new Item(Tone.Neutral, "Capacity not reported",
          "This battery doesn't tell Windows its design and full-charge capacity, so wear can't be measured."));
      }

      if (diag.GaugeMismatch != null) {
        // A gap of up to 3 points counts as agreement. Example: Windows 50% against 54% from the
        // energy figures gives a gap of 4 and a warning. The warning text needs WindowsPercent and
        // GaugePercent to be set whenever GaugeMismatch is.
        bool ok = diag.GaugeMismatch.Value <= 3;
        items.Add(new Item(ok ? Tone.Good : Tone.Warn,
          ok ? "Windows shows what the battery reports" : "Windows % differs from the battery's own numbers",
          ok ? "The percentage in the taskbar matches remaining ÷ full-charge energy."
             : "Windows shows " + P(snap.WindowsPercent.Value) + " but remaining ÷ full charge is " + P(snap.GaugePercent.Value) + ". This often settles after a full charge."));
      } else {
        items.Add(new Item(Tone.Neutral, "Energy readings not available",
          "The battery doesn't report remaining energy, so only the percentage can be compared over time."));
      }
      if (demo) {
        // The "3 days" in this text is fixed wording, while the reading count comes from the
        // analysis.
        Item sample = new Item(Tone.Info, "Sample log", "3 days of readings every 30 seconds from a sample laptop, with " + diag.SampleCount.ToString("N0", Inv) + " readings.");
        sample.Glyph = Glyphs.Chart;
        items.Add(sample);
      } else {
        Item log = new Item(Tone.Info, "Logging every 30 seconds while this window is open",
          (diag.FirstSample.HasValue ? "Readings since " + When(diag.FirstSample.Value) : "Readings") + " stay on this PC for " + LookbackDays + " days. Minimize the window to keep logging.");
        log.Glyph = Glyphs.Chart;
        // Shows the total time on battery in the log, not only the scored part.
        log.Value = Analyzer.Hours(diag.BatteryHours) + " on battery";
        log.PlainValue = true;
        // Clear log asks for confirmation and keeps the saved snapshots.
        log.WithAction("Clear log", null, ClearLog);
        log.ActionKind = ButtonKind.Link;
        items.Add(log);
      }
      findings.SetItems(items);
    }

    /// <summary>
    /// Expected drops under 1% keep one decimal and larger ones are rounded. Example: 0.46 shows
    /// "0.5", 3.6 shows "4". FillEvents repeats this formatting inline.
    /// </summary>
    string Explained(GaugeEvent e) {
      if (e.ExpectedDrop == null) return ".";
      return ", while the power draw explains about " + (e.ExpectedDrop.Value < 1 ? e.ExpectedDrop.Value.ToString("0.#", Inv) : Math.Round(e.ExpectedDrop.Value).ToString("0", Inv)) + "%.";
    }

    /// <summary>
    /// With a jump to show, the latest chart is retitled so the two side-by-side charts are told
    /// apart.
    /// </summary>
    void FillCharts() {
      SetChart(latestChart, diag.Latest, false);
      latestChart.TitleNote = diag.Latest.Note;
      if (diag.BiggestJump != null) {
        SetChart(jumpChart, diag.BiggestJump, true);
        jumpChart.TitleNote = diag.BiggestJump.Note;
        latestChart.Title = "Latest readings";
      } else {
        latestChart.Title = "Battery % vs power-draw estimate";
      }
    }

    /// <summary>
    /// The estimate series is added only when the analysis produced one, and the amber 20%
    /// reference line appears only on the latest-readings chart.
    /// </summary>
    static void SetChart(ChartCard c, ChartData d, bool jump) {
      List<ChartSeries> series = new List<ChartSeries>();
      series.Add(new ChartSeries("Battery %", Palette.Indigo, d.Percent));
      if (d.Estimate.Count > 0) series.Add(new ChartSeries("Estimate from power draw", Palette.Green, d.Estimate));
      c.SetData(series, d.Labels);
      c.SetLines(jump ? null : new ChartLine[] { new ChartLine(20, "20%", Palette.Amber) });
    }

    /// <summary>
    /// Shows the first eight of diag.Events; the title note calls them the latest, so that list is
    /// expected newest first.
    /// </summary>
    void FillEvents() {
      List<Item> items = new List<Item>();
      foreach (GaugeEvent e in diag.Events.Take(8)) {
        // Events earlier than the scoring start get a "Before calibration" chip; with no "before"
        // snapshot, no chip appears.
        bool before = diag.ScoreFrom != null && e.Time < diag.ScoreFrom.Value;
        Item it;
        if (e.Kind == EventKind.Drop) {
          // Same size bands as in FillFindings: 8 or more bad, under 5 info, otherwise a warning.
          Tone tone = e.Size >= 8 ? Tone.Bad : e.Size < 5 ? Tone.Info : Tone.Warn;
          it = new Item(tone, "Dropped from " + P(e.FromPercent) + " to " + P(e.ToPercent) + " in " + Minutes(e.Minutes),
            "On battery." + (e.ExpectedDrop == null ? "" : " The power draw explains about " + (e.ExpectedDrop.Value < 1 ? e.ExpectedDrop.Value.ToString("0.#", Inv) : Math.Round(e.ExpectedDrop.Value).ToString("0", Inv)) + "%."));
        } else if (e.Kind == EventKind.Rise) {
          it = new Item(Tone.Info, "Went up from " + P(e.FromPercent) + " to " + P(e.ToPercent) + " on battery",
            "The gauge corrected itself upward, a sign it had lost track.");
        } else {
          // A shutdown from under 10% is neutral because the battery simply ran empty.
          it = new Item(e.FromPercent >= 10 ? Tone.Bad : Tone.Neutral,
            "Lost power at " + P(e.FromPercent) + " on battery",
            e.FromPercent >= 10
              ? "Windows restarted " + Minutes(e.Minutes) + " after this last reading, without a proper shutdown."
              : "It ran nearly empty, which is expected.");
        }
        it.Value = When(e.Time);
        it.PlainValue = true;
        if (before) it.Chip("Before calibration", Tone.Neutral);
        items.Add(it);
      }
      events.SetItems(items);
      // The note appears only when events were cut off at eight.
      events.TitleNote = diag.Events.Count > 8 ? "latest 8 of " + diag.Events.Count : null;
    }

    /// <summary>
    /// Lists the three calibration steps from diag.Progress, each with its completion time or a
    /// hint, and adds a closing or tip item.
    /// </summary>
    void FillProgress(CalibrationSession before) {
      CalibrationProgress p = diag.Progress;
      progress.TitleNote = before != null ? "since " + When(before.Time) : "last " + LookbackDays + " days";
      List<Item> items = new List<Item> {
        Step(p.FullAndRested, "Full charge, then an hour more on the charger", "Charge to 100% and stay plugged in for at least an hour."),
        Step(p.RanDown, "Ran down on battery to about 5%", p.RanDownTo == null ? "Unplug and use it until Windows hibernates at a low level." : null),
        Step(p.Recharged, "Charged back to 100% in one go", "Plug in and charge to 100% without unplugging.")
      };
      // Once the run-down step is done, its detail shows the lowest reading instead of the hint.
      if (p.RanDown != null && p.RanDownTo != null) items[1].Detail = "Lowest reading " + P(p.RanDownTo.Value) + ".";
      if (p.Done) {
        bool saved = LatestAfter != null;
        // The message uses p.Recharged.Value, so Done is expected to imply a recharge time.
        items.Add(new Item(diag.ScoreFrom != null ? Tone.Good : Tone.Info,
          saved ? "Calibration done and compared" : "Calibration done",
          saved ? "Your after snapshot is in the comparison." : diag.ScoreFrom != null
            ? "Accuracy now counts only readings since " + When(p.Recharged.Value) + ". Click Save as after to compare."
            : "Use the laptop on battery for 30 minutes or more with this app open, then click Save as after.") { Glyph = Glyphs.Star });
      } else if (before == null) {
        items.Add(new Item(Tone.Info, "Tip: save a before snapshot first",
          "Progress is then tracked from that moment, and you can compare the results afterwards.") { Glyph = Glyphs.Info });
      }
      progress.SetItems(items);
    }

    /// <summary>
    /// A finished step shows when it happened; an unfinished one shows "not yet" with its hint.
    /// </summary>
    Item Step(DateTime? done, string title, string hint) {
      if (done != null) return new Item(Tone.Good, title, null) { Value = When(done.Value), PlainValue = true };
      return new Item(Tone.Neutral, title, hint) { Value = "not yet", PlainValue = true };
    }

    // ------------------------------------------------------------ before / after

    CalibrationSession Current(string label) {
      // Copies capacity figures from snap and scores from diag, so it must run after a Render has
      // set diag. Each snapshot gets a fresh id.
      CalibrationSession s = new CalibrationSession();
      s.Id = Guid.NewGuid().ToString("N");
      s.Label = label;
      s.Time = DateTime.Now;
      s.FullMWh = snap.FullMWh;
      s.DesignMWh = snap.DesignMWh;
      s.WearPercent = snap.WearPercent;
      s.Cycles = snap.CycleCount;
      List<GaugeEvent> scored = diag.ScoredEvents.ToList();
      s.Drops = scored.Count(delegate(GaugeEvent e) { return e.Kind == EventKind.Drop; });
      s.LargestDrop = scored.Where(delegate(GaugeEvent e) { return e.Kind == EventKind.Drop; })
        .Select(delegate(GaugeEvent e) { return e.Size; }).DefaultIfEmpty(0).Max();
      List<GaugeEvent> early = scored.Where(delegate(GaugeEvent e) {
        return e.Kind == EventKind.Shutdown && e.FromPercent >= 10; }).ToList();
      // This holds the highest starting percentage among shutdowns at 10% or above.
      s.ShutdownPercent = early.Count == 0 ? (double?)null : early.Max(delegate(GaugeEvent e) { return e.FromPercent; });
      s.Score = diag.Score;
      // Time on battery is stored rounded to two decimal hours.
      s.BatteryHours = Math.Round(diag.ScoredHours, 2);
      return s;
    }

    /// <summary>
    /// Builds the before/after table; with neither snapshot saved it shows only the instructions.
    /// </summary>
    void FillCompare(CalibrationSession before) {
      CalibrationSession after = LatestAfter;
      if (before == null && after == null) {
        compare.Set("Before", "After", null,
          "Save a snapshot before you calibrate, and another one after. Each snapshot keeps the capacity, the jumps, early shutdowns and the accuracy score.");
        return;
      }
      // An unsaved after side shows the current values.
      CalibrationSession afterOrNow = after ?? (diag != null ? Current("now") : null);
      string title = after != null ? "After" : "Now (not saved)";

      List<CompareRow> rows = new List<CompareRow>();
      rows.Add(new CompareRow("Saved", before == null ? null : When(before.Time), after == null ? "—" : When(after.Time), null, Tone.Neutral));
      // Full charge differences are divided by 1000 to be shown in Wh. Example: 50,000 mWh before
      // and 48,500 mWh now gives "−1.5 Wh".
      rows.Add(new CompareRow("Full charge", before == null ? null : Wh(before.FullMWh), Wh(afterOrNow.FullMWh), Delta(before == null ? null : before.FullMWh, afterOrNow.FullMWh, 1000, " Wh", "0.0", Tone.Neutral, Tone.Neutral), Tone.Neutral));
      double? healthBefore = before == null ? null : Health(before);
      double? healthNow = Health(afterOrNow);
      rows.Add(new CompareRow("Health vs design", Pct(healthBefore), Pct(healthNow), Delta(healthBefore, healthNow, 1, " pts", "0", Tone.Neutral, Tone.Neutral), Tone.Neutral));
      // The count dominates the comparison key and the largest size breaks ties. Example: 2 drops
      // up to 9% gives 2.09, 2 drops up to 4% gives 2.04, so the second reads as Better. This
      // holds while the largest drop stays under 100.
      rows.Add(Better("Sudden % drops", before == null ? null : DropText(before), DropText(afterOrNow), before == null ? (double?)null : before.Drops + before.LargestDrop / 100.0, afterOrNow.Drops + afterOrNow.LargestDrop / 100.0, true));
      // "No shutdown" counts as 0, so any early shutdown compares worse than none.
      rows.Add(Better("Shut down on battery at", before == null ? null : ShutText(before), ShutText(afterOrNow), before == null ? (double?)null : (before.ShutdownPercent == null ? 0 : before.ShutdownPercent.Value), afterOrNow.ShutdownPercent == null ? 0 : afterOrNow.ShutdownPercent.Value, true));
      // The accuracy score is higher-is-better, so Better shows a signed point difference instead
      // of a word.
      rows.Add(Better("Accuracy score", before == null ? null : Num(before.Score), Num(afterOrNow.Score), before == null ? (double?)null : before.Score, afterOrNow.Score, false));
      rows.Add(new CompareRow("Logged on battery", before == null ? null : Analyzer.Hours(before.BatteryHours), Analyzer.Hours(afterOrNow.BatteryHours), null, Tone.Neutral));

      string note = "After a calibration the full-charge value often goes down a little: the gauge now reports what the battery really holds. That isn't new wear.";
      if (before == null) note = "Save as before is missing, so only the after snapshot is shown. " + note;

      compare.Set("Before", title, rows, note);
    }

    /// <summary>
    /// A missing side gives no verdict, and a difference under 0.005 reads "Same". For
    /// lower-is-better rows the text is Better or Worse; otherwise it is the rounded signed
    /// difference. Example: a score going from 62 to 80 shows "+18" in the good tone.
    /// </summary>
    static CompareRow Better(string label, string a, string b, double? va, double? vb, bool lowerIsBetter) {
      if (va == null || vb == null) return new CompareRow(label, a, b, null, Tone.Neutral);
      double delta = vb.Value - va.Value;
      if (Math.Abs(delta) < 0.005) return new CompareRow(label, a, b, "Same", Tone.Neutral);
      bool better = lowerIsBetter ? delta < 0 : delta > 0;
      string d = better ? "Better" : "Worse";
      if (!lowerIsBetter) d = (delta > 0 ? "+" : "−") + Math.Abs(Math.Round(delta)).ToString("0", Inv);
      return new CompareRow(label, a, b, d, better ? Tone.Good : Tone.Warn);
    }

    /// <summary>
    /// The threshold is applied after dividing, so it is in display units. Example: a 3-point
    /// health rise with div 1 and format "0" gives "+3 pts".
    /// </summary>
    static string Delta(double? a, double? b, double div, string unit, string fmt, Tone up, Tone down) {
      if (a == null || b == null) return null;
      double d = (b.Value - a.Value) / div;
      if (Math.Abs(d) < 0.005) return "Same";
      return (d > 0 ? "+" : "−") + Math.Abs(d).ToString(fmt, Inv) + unit;
    }

    /// <summary>
    /// Rounded to a whole percent; a missing figure or a design capacity of zero or less gives null
    /// instead of dividing by it.
    /// </summary>
    static double? Health(CalibrationSession s) {
      if (s.FullMWh == null || s.DesignMWh == null || s.DesignMWh.Value <= 0) return null;
      return Math.Round(s.FullMWh.Value * 100.0 / s.DesignMWh.Value);
    }

    static string DropText(CalibrationSession s) {
      if (s.Drops == 0) return "None";
      return s.Drops + " (up to " + Math.Round(s.LargestDrop).ToString("0", Inv) + "%)";
    }

    static string ShutText(CalibrationSession s) {
      if (s.ShutdownPercent == null) return "No";
      return Math.Round(s.ShutdownPercent.Value).ToString("0", Inv) + "%";
    }

    static string Wh(double? mwh) {
      if (mwh == null) return null;
      return Wh1(mwh.Value / 1000.0);
    }

    /// <summary>
    /// Values under 100 Wh keep one decimal; larger ones are whole numbers.
    /// </summary>
    static string Wh1(double wh) {
      return wh.ToString(wh >= 100 ? "0" : "0.0", Inv) + " Wh";
    }

    static string Pct(double? v) {
      if (v == null) return null;
      return Math.Round(v.Value).ToString("0", Inv) + "%";
    }

    static string Num(double? v) {
      if (v == null) return "n/a";
      return Math.Round(v.Value).ToString("0", Inv);
    }

    /// <summary>
    /// Does nothing before the first analysis. An "after" needs a "before" to compare with; outside
    /// Quiet mode (capture directory or background run) a dialog explains this.
    /// </summary>
    void SaveSession(string label) {
      if (diag == null || snap == null) return;
      if (label == "after" && LatestBefore == null) {
        if (!Quiet) MessageBox.Show(this, "Save a before snapshot first, then calibrate, then save after.", AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }
      CalibrationSession s = Current(label);
      // Saving a fresh "before" starts a new comparison, so drop the afters saved since the previous before.
      if (label == "before") sessions.RemoveAll(delegate(CalibrationSession x) { return x.Label == "after" && x.Time > (LatestBefore == null ? DateTime.MinValue : LatestBefore.Time); });
      sessions.Add(s);
      while (sessions.Count > 20) sessions.RemoveAt(0);
      // The store is rewritten before rendering, so what is shown matches what was saved.
      store.SaveSessions(sessions);
      Render(false);
    }

    /// <summary>
    /// Skips the prompt when there is nothing to delete; Quiet mode deletes without asking.
    /// </summary>
    void ClearSessions() {
      if (sessions.Count == 0) return;
      if (!Quiet && MessageBox.Show(this, "Delete the saved before/after snapshots?", AppInfo.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
      sessions.Clear();
      store.SaveSessions(sessions);
      Render(false);
    }

    /// <summary>
    /// After clearing, the current snapshot is logged again, so the charts keep at least one
    /// reading and the next close records an exit again.
    /// </summary>
    void ClearLog() {
      if (!Quiet && MessageBox.Show(this, "Delete the battery readings logged so far? Saved snapshots are kept.", AppInfo.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
      store.ClearLog();
      samples.Clear();
      loggedThisRun = false;
      AddSample(snap);
      Render(false);
    }

    // ------------------------------------------------------------ calibration guidance + laptop tips

    static bool Quiet { get { return KitProgram.CaptureDir != null || KitProgram.Background; } }

    /// <summary>
    /// The fourth step (index 3) gets a link to the power settings.
    /// </summary>
    void FillGuidance() {
      List<Item> steps = new List<Item>();
      for (int i = 0; i < Guidance.Steps.Length; i++) {
        Item it = new Item(Tone.Neutral, (i + 1) + ". " + Guidance.Steps[i][0], Guidance.Steps[i][1]);
        if (i == 3) {
          Item link = it.WithAction("Power settings", Glyphs.Settings, OpenPowerSettings);
          link.ActionKind = ButtonKind.Link;
        }
        steps.Add(it);
      }
      steps.Add(new Item(Tone.Warn, "Not a routine", Guidance.Caution));
      this.steps.SetItems(steps);

      bool highlighted;
      string maker = machine == null ? null : machine.Maker;
      List<Item> tips = new List<Item>();
      // Guidance.For reports through highlighted whether it matched this maker; only the first tip
      // is then marked as the user's laptop.
      foreach (MakerTip t in Guidance.For(maker, out highlighted)) {
        Item it = new Item(Tone.Info, t.Title, t.Text);
        it.Glyph = Glyphs.Computer;
        if (highlighted && tips.Count == 0) { it.Chip("Your laptop", Tone.Good); it.Tone = Tone.Good; }
        tips.Add(it);
      }
      Item guide = new Item(Tone.Info, "Read the full guide", "Why percentages drift, when calibration helps and when a battery is simply worn out.");
      guide.Glyph = Glyphs.Globe;
      guide.WithAction("Calibration guide", Glyphs.Link, delegate { Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-calibration"))); }).ActionKind = ButtonKind.Link;
      tips.Add(guide);
      makers.SetItems(tips);
    }

    /// <summary>Open Windows power settings.</summary>
    void OpenPowerSettings() {
      // Opens the settings page through the shell. Failures to launch are only logged, and the
      // using block releases the process handle at once.
      try {
        ProcessStartInfo psi = new ProcessStartInfo("ms-settings:powersleep");
        psi.UseShellExecute = true;
        using (Process.Start(psi)) {}
      } catch (Win32Exception ex) {
        KitProgram.LogError(ex);
      } catch (InvalidOperationException ex) {
        KitProgram.LogError(ex);
      }
    }

    /// <summary>
    /// The battery counts as worn when health is under 70% or there was an early shutdown in the
    /// scoring window (any at all when no "before" exists), and the wording changes to match.
    /// </summary>
    void FillCta() {
      double? health = snap.HealthPercent;
      bool worn = (health != null && health.Value < 70) || diag.EarlyShutdowns.Any(delegate(GaugeEvent e) {
        return diag.ScoreFrom == null || e.Time >= diag.ScoreFrom.Value; });
      Dictionary<string, string> p = SiteLinks.Machine(machine);
      // The design capacity is added to the link in whole Wh.
      if (snap.DesignMWh != null) SiteLinks.With(p, "wh", Math.Round(snap.DesignMWh.Value / 1000.0).ToString("0", Inv));
      // Needs machine to be non-null, as in Render.
      string noun = machine.FriendlyModel ?? "your laptop";
      if (worn) {
        cta.Set("Still shutting down early? Find a battery for " + noun,
                "If calibration doesn't stop early shutdowns, the battery is worn out. See replacement batteries that fit this exact model.",
                "Find a replacement battery", "Calibration guide");
      } else {
        cta.Set("Batteries and chargers for " + noun,
                "When the time comes, see replacement batteries and chargers that fit this exact model.",
                "Find a compatible battery", "Calibration guide");
      }
      cta.PrimaryAction = delegate { Links.Open(this, SiteLinks.Go("battery", p)); };
      cta.SecondaryAction = delegate { Links.Open(this, SiteLinks.Go("guide", SiteLinks.P("topic", "battery-calibration"))); };
    }

    /// <summary>
    /// Rounds to a whole percent with invariant formatting.
    /// </summary>
    static string P(double pct) { return Math.Round(pct).ToString("0", Inv) + "%"; }

    /// <summary>
    /// Under 1.5 minutes reads "1 min", under 90 reads as rounded minutes, longer spans as hours.
    /// Example: 135 minutes goes to Analyzer.Hours(2.25).
    /// </summary>
    static string Minutes(double m) {
      if (m < 1.5) return "1 min";
      if (m < 90) return Math.Round(m).ToString("0", Inv) + " min";
      return Analyzer.Hours(m / 60.0);
    }

    /// <summary>A short when: time on today, date and time otherwise.</summary>
    static string When(DateTime t) {
      // Compares calendar dates only, so a time just after midnight already counts as today.
      if (t.Date == DateTime.Today) return "today " + t.ToString("HH:mm", Inv);
      if (t.Date == DateTime.Today.AddDays(-1)) return "yesterday " + t.ToString("HH:mm", Inv);
      return t.ToString("MMM d, HH:mm", Inv);
    }

    /// <summary>
    /// Drops null and empty parts; returns null instead of an empty string, so callers can use ??
    /// for a fallback.
    /// </summary>
    static string Join(string sep, params string[] parts) {
      string joined = string.Join(sep, parts.Where(delegate(string p) { return !string.IsNullOrEmpty(p); }));
      return joined.Length == 0 ? null : joined;
    }

    /// <summary>
    /// Bundles everything the background load gathers, so the UI callback applies it in one step.
    /// </summary>
    sealed class Loaded {
      public MachineInfo Machine;
      public BatterySnapshot Snapshot;
      public List<Sample> Samples;
      public List<DateTime> Shutdowns;
      public List<CalibrationSession> Sessions;
    }
  }
}
