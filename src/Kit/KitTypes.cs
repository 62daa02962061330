/*
 * Shared kit definitions: enums for button and chart styles, mark shapes and status tones, and
 * string constants that each hold one character used as an icon. The enum members have explicit
 * values, so reordering them in source does not change the number behind any name.
 */
namespace LanmeLio.Kit
{
    internal enum ButtonKind
    {
        /// <summary>
        /// Primary is 0, so a ButtonKind field left at its default is a primary button.
        /// </summary>
        Primary = 0,
        Secondary = 1,
        Link = 2,
    }

    internal enum ChartKind
    {
        Line = 0,
        Bars = 1,
    }

    /// <summary>
    /// Each constant is one character from the Unicode private use area, so it shows as the
    /// intended icon only in a font that maps those code points.
    /// </summary>
    internal static class Glyphs
    {
        public const string Refresh = "\uE72C";
        public const string Play = "\uE768";
        public const string Stop = "\uE71A";
        public const string Globe = "\uE774";
        public const string More = "\uE712";
        public const string Save = "\uE74E";
        public const string Share = "\uE72D";
        public const string Copy = "\uE8C8";
        public const string Open = "\uE8E5";
        public const string Computer = "\uE7F8";
        public const string Battery = "\uE850";
        public const string Keyboard = "\uE765";
        public const string Camera = "\uE714";
        public const string Microphone = "\uE720";
        public const string Speaker = "\uE767";
        public const string Display = "\uE7F4";
        public const string Wifi = "\uE701";
        public const string Bluetooth = "\uE702";
        public const string Usb = "\uE88E";
        public const string HardDrive = "\uEDA2";
        public const string Memory = "\uE964";
        public const string Processor = "\uE950";
        public const string Settings = "\uE713";
        public const string Shield = "\uEA18";
        public const string Warning = "\uE7BA";
        public const string Info = "\uE946";
        public const string CheckMark = "\uE73E";
        public const string Cancel = "\uE711";
        public const string Cart = "\uE7BF";
        public const string Link = "\uE71B";
        public const string Plug = "\uE83E";
        public const string Lightning = "\uE945";
        public const string Fan = "\uE9CA";
        public const string Temperature = "\uE9CA";
        public const string Chart = "\uE9D2";
        public const string Clock = "\uE823";
        public const string Mouse = "\uE962";
        public const string Touchpad = "\uEFA5";
        public const string Upload = "\uE898";
        public const string Download = "\uE896";
        public const string Help = "\uE897";
        public const string Star = "\uE734";
    }

    /// <summary>
    /// Values run without gaps from 0 for Bolt to 21 for Fleet, 22 members in all.
    /// </summary>
    internal enum MarkGlyph
    {
        Bolt = 0,
        Magnifier = 1,
        ArrowUp = 2,
        Disk = 3,
        Plug = 4,
        Thermo = 5,
        Usb = 6,
        Wifi = 7,
        Display = 8,
        Info = 9,
        Gauge = 10,
        Pie = 11,
        Chip = 12,
        Alert = 13,
        Keys = 14,
        Scan = 15,
        Bell = 16,
        Pulse = 17,
        Moon = 18,
        Calibrate = 19,
        BatteryCheck = 20,
        Fleet = 21,
    }

    internal enum Tone
    {
        /// <summary>
        /// Neutral is 0, so default(Tone) and uninitialised fields are neutral rather than Good or
        /// Bad.
        /// </summary>
        Neutral = 0,
        Good = 1,
        Warn = 2,
        Bad = 3,
        Info = 4,
    }
}
