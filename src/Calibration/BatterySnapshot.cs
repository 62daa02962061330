using System;
using System.Linq;

namespace LanmeLio.Calibration
{
    /// <summary>
    /// Battery state from Windows.
    /// </summary>
    internal sealed class BatterySnapshot
    {
        /// <summary>
        /// Stamped with local time when the snapshot is created.
        /// </summary>
        public BatterySnapshot() { Time = DateTime.Now; }

        public DateTime Time { get; set; }
        public bool Found { get; set; }
        public int PackCount { get; set; }

        /// <summary>What Battery Saver / the taskbar shows.  null when it is not reported at all.</summary>
        public int? WindowsPercent { get; set; }
        public bool? AcOnline { get; set; }
        public bool Charging { get; set; }
        public bool Discharging { get; set; }

        public long? RemainingMWh { get; set; }
        public long? FullMWh { get; set; }
        public long? DesignMWh { get; set; }
        public long? RateMW { get; set; }
        public long? VoltageMV { get; set; }
        public int? CycleCount { get; set; }
        public string Chemistry { get; set; }
        public string Manufacturer { get; set; }
        public string DeviceName { get; set; }

        public bool RelativeOnly { get; set; } // true when mWh are unavailable and only %-units were reported
        public string Source { get; set; }

        /// <summary>What the gauge itself says, as a percentage.  This is the number that lies.</summary>
        public double? GaugePercent
        {
            get
            {
                if (RemainingMWh == null || FullMWh == null || FullMWh.Value <= 0L) return null;
                // 42000 of 50000 mWh gives 84. The result is clamped to 0–100.
                return Math.Max(0, Math.Min(100, RemainingMWh.Value * 100.0 / FullMWh.Value));
            }
        }

        /// <summary>
        /// Windows' value when present, otherwise the gauge's own.
        /// </summary>
        public double? Percent
        {
            get
            {
                // Windows' figure wins even when the gauge's own differs. GaugeMismatch measures
                // that gap.
                if (WindowsPercent != null) return WindowsPercent.Value;
                return GaugePercent;
            }
        }

        public double? WearPercent
        {
            get
            {
                if (FullMWh == null || DesignMWh == null || DesignMWh.Value <= 0L) return null;
                // 40000 full against 50000 design gives 20. A pack above design gives 0, not a
                // negative value.
                return Math.Max(0, (1.0 - (double)FullMWh.Value / DesignMWh.Value) * 100.0);
            }
        }

        public double? HealthPercent
        {
            get
            {
                if (FullMWh == null || DesignMWh == null || DesignMWh.Value <= 0L) return null;
                // 55000 against 50000 gives 110. The result is capped at 130 but has no floor.
                return Math.Min(130, FullMWh.Value * 100.0 / DesignMWh.Value);
            }
        }
    }
}
