/*
 * Holds the fixed text for a battery calibration cycle: the ordered steps, a caution and one tip
 * per laptop maker. For looks up the caller's maker among the tips. It returns every tip with that
 * maker's tip moved to the front, and reports whether a match was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Calibration {
    // One maker's advice; Maker is the key Guidance.For matches.
    internal sealed class MakerTip {
        /// <summary>
        /// Stores the three strings as given, without checks. The private setters keep them fixed
        /// after construction.
        /// </summary>
        public MakerTip(string maker, string title, string text) {
            Maker = maker;
            Title = title;
            Text = text;
        }

        public string Maker { get; private set; }
        public string Title { get; private set; }
        public string Text { get; private set; }
    }

    // The calibration cycle as it exists on its own, and what each maker's tools say about it.
    static class Guidance {
        // Steps: { short label, what to expect }.
        public static readonly string[][] Steps = {
            new[] { "Save a \"before\" snapshot", "Click Save as before here, so you can compare after the calibration." },
            new[] { "Turn off any charge limit for now", "A limit like 80% stops the battery from reaching a real full charge, and the gauge needs one. Turn it back on when you're done." },
            new[] { "Charge to 100% and leave it plugged in 1–2 hours more", "The battery tops up its last few percent slowly. Keep using the laptop if you like." },
            new[] { "Let Windows hibernate at a low level", "In Power Options, set the critical battery action to Hibernate at about 5%, and stop the screen from sleeping on battery for now, so the laptop can run down without losing your work." },
            new[] { "Unplug and use it until it hibernates", "Normal work is fine. Don't stop early: the gauge learns the empty point at the end." },
            new[] { "Charge to 100% in one go", "Plug in and leave it until it shows 100%. You can use the laptop meanwhile, but don't unplug." },
            new[] { "Restore your settings and save \"after\"", "Put back your charge limit and sleep settings, use the laptop on battery for a while with this app open, then click Save as after." },
        };

        /// <summary>
        /// As a const, this text is compiled into each caller that reads it.
        /// </summary>
        public const string Caution =
            "A full calibration cycle is a deep discharge. Do it when the percentage looks wrong, at most every couple of months, not as a routine.";

        /// <summary>
        /// The order here is the order For uses for the tips after the matched one. The Other entry
        /// is reached through the mapping in For.
        /// </summary>
        static readonly MakerTip[] Tips = {
            new MakerTip("Lenovo", "Lenovo", "On many ThinkPads, Lenovo Vantage (Device → Power) has a battery gauge reset that runs the whole charge and discharge cycle for you while plugged in. Switch off Conservation mode or custom charge thresholds first."),
            new MakerTip("HP", "HP", "HP Support Assistant has a battery check, and HP's built-in hardware diagnostics (press F2 while the laptop starts) can test the battery. If they suggest calibrating, use the manual cycle here. Turn off Battery Care or Adaptive Battery Optimizer while you do it."),
            new MakerTip("Dell", "Dell", "Dell's BIOS setup (F2 at start) shows battery health and the built-in diagnostics (F12 at start) test it. In Dell Power Manager or Dell Optimizer, choose Standard charging during the cycle instead of Primarily AC use or Adaptive."),
            new MakerTip("ASUS", "ASUS", "In MyASUS, set Battery Health Charging to Full Capacity Mode for the cycle, then go back to Balanced or Maximum Lifespan. Most ASUS laptops have no gauge reset tool, so the manual cycle is the way to go."),
            new MakerTip("Other", "Acer, MSI, Microsoft Surface and others", "Acer Care Center and MSI Center offer a battery check or calibration on many models; turn off their charge limit first. Surface batteries manage the gauge themselves: turn off Battery Limit in the Surface UEFI for the cycle. Everyone else: the manual cycle works on any laptop."),
        };

        public static List<MakerTip> For(string maker, out bool matched) {
            string key = maker;
            // Acer, MSI and Microsoft have no entry of their own and share the Other tip. This
            // comparison is case-sensitive, so "acer" is not mapped and finds no tip.
            if (key == "Acer" || key == "MSI" || key == "Microsoft") key = "Other";
            // The null check makes a null maker match nothing. The lookup ignores case, so "dell"
            // finds Dell.
            var mine = Tips.FirstOrDefault(t => key != null && string.Equals(t.Maker, key, StringComparison.OrdinalIgnoreCase));
            // This is false for a null, empty or unknown maker, and the list then holds only the
            // general tips in array order.
            matched = mine != null;

            var list = new List<MakerTip>();
            if (mine != null) list.Add(mine);
            // Every tip appears exactly once. With no match, ReferenceEquals against null is false
            // for each tip, so the whole array is added. For example, "asus" gives ASUS, Lenovo,
            // HP, Dell, Other.
            list.AddRange(Tips.Where(t => !ReferenceEquals(t, mine)));
            // A new list is built on each call, so callers can reorder it without affecting Tips.
            return list;
        }
    }
}
