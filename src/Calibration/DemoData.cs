using System;
using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.Calibration
{
    /// <summary>
    /// Sample data for the demo: a ThinkPad whose percentage jumped and that shut down at 23%,
    /// then went through a full calibration cycle. Generated the same way every time, ending now.
    /// </summary>
    internal sealed class DemoData
    {
        public MachineInfo Machine { get; private set; }
        public BatterySnapshot Snapshot { get; private set; }
        public List<Sample> Samples { get; private set; }
        public List<DateTime> Shutdowns { get; private set; }
        public List<CalibrationSession> Sessions { get; private set; }

        private const long FullMWh = 48700;
        private const long DesignMWh = 57000;
        private const long DrawMW = 11000;
        private const long ChargeMW = 20000;
        private const int StepSeconds = 30;

        private DateTime time;
        private double level = 100;

        public static DemoData Create()
        {
            DateTime now = DateTime.Now;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            var d = new DemoData { Samples = new List<Sample>(), time = now };

            // On battery from full: the gauge jumps 9 points at 66% and 6 at 40%, and the laptop
            // loses power three minutes after its last reading, 23%.
            d.Drain(66);
            d.level -= 9;
            d.Drain(40);
            d.level -= 6;
            d.Drain(23);
            DateTime last = d.time.AddSeconds(-StepSeconds);
            DateTime boot = last.AddMinutes(3);
            d.time = last.AddMinutes(6);
            // Plugged in after the restart; the before snapshot is saved while it charges.
            DateTime saved = d.time.AddMinutes(10);
            d.Charge();
            d.Rest(90);
            // The calibration: run down to 5%, hibernated for 40 minutes, charged in one go.
            d.Drain(5);
            d.time = d.time.AddMinutes(40);
            d.Charge();
            d.Rest(30);
            // Since then the percentage follows the power draw.
            d.Drain(d.level - 20);

            // Everything moves so the last reading is now; three days back are plugged in at full.
            TimeSpan shift = now - d.Samples[d.Samples.Count - 1].Time;
            foreach (var s in d.Samples) s.Time += shift;
            var story = d.Samples;
            d.Samples = new List<Sample>();
            d.time = now.AddDays(-3);
            d.level = 100;
            while (d.time < story[0].Time) d.Add(true);
            d.Samples.AddRange(story);
            d.level = story[story.Count - 1].Percent;

            d.Shutdowns = new List<DateTime> { boot + shift };
            d.Sessions = new List<CalibrationSession>
            {
                new CalibrationSession { Id = "demo-before", Label = "before", Time = saved + shift, FullMWh = 50100, DesignMWh = DesignMWh,
                    WearPercent = 12.1, Cycles = 286, Drops = 2, LargestDrop = 9, ShutdownPercent = 23, Score = 39, BatteryHours = 2.76 }
            };
            d.Machine = new MachineInfo { ComputerName = "DEMO-LAPTOP", Maker = "Lenovo", FriendlyModel = "ThinkPad T14 Gen 2" };
            d.Snapshot = new BatterySnapshot
            {
                Time = now, Found = true, PackCount = 1, WindowsPercent = (int)d.level, AcOnline = false, Discharging = true,
                RemainingMWh = (long)(FullMWh * d.level / 100), FullMWh = FullMWh, DesignMWh = DesignMWh, RateMW = -DrawMW,
                VoltageMV = 11800, CycleCount = 287, Chemistry = "LiP", Manufacturer = "SMP", DeviceName = "Demo battery", Source = "demo"
            };
            return d;
        }

        /// <summary>One reading of the current level, then the clock moves on a step.</summary>
        private void Add(bool ac)
        {
            Samples.Add(new Sample { Time = time, Percent = Math.Round(level), RemainingMWh = (long)(FullMWh * level / 100), FullMWh = FullMWh,
                RateMW = ac ? (level < 100 ? ChargeMW : 0) : -DrawMW, Ac = ac });
            time = time.AddSeconds(StepSeconds);
        }

        /// <summary>On battery, at the power draw, down to the level to; the last reading is to.</summary>
        private void Drain(double to)
        {
            do
            {
                level = Math.Max(to, level - DrawMW * (StepSeconds / 3600.0) / FullMWh * 100);
                Add(false);
            }
            while (level > to);
        }

        /// <summary>Plugged in until 100%.</summary>
        private void Charge()
        {
            do
            {
                level = Math.Min(100, level + ChargeMW * (StepSeconds / 3600.0) / FullMWh * 100);
                Add(true);
            }
            while (level < 100);
        }

        /// <summary>Plugged in at 100% for the minutes given.</summary>
        private void Rest(int minutes)
        {
            for (int i = 0; i < minutes * 60 / StepSeconds; i++) Add(true);
        }
    }
}
