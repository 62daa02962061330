using System;
using System.Management;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The computer's maker and model as Windows reports them through WMI. Settable, so sample data
    /// can describe a machine of its own.
    /// </summary>
    internal sealed class MachineInfo
    {
        public string ComputerName { get; set; }

        /// <summary>
        /// The short brand: Lenovo, HP, Dell, ASUS, Acer, MSI, Microsoft, else the maker as reported.
        /// </summary>
        public string Maker { get; set; }

        /// <summary>
        /// The model as people name it, or null when unknown.
        /// </summary>
        public string FriendlyModel { get; set; }

        public bool IsVirtualMachine { get; set; }

        public string DisplayName
        {
            get
            {
                string name = ((Maker ?? "") + " " + (FriendlyModel ?? "")).Trim();
                return name.Length > 0 ? name : ComputerName;
            }
        }

        /// <summary>
        /// Never throws for a missing WMI: the result then holds the computer's name alone.
        /// </summary>
        public static MachineInfo Collect()
        {
            var m = new MachineInfo { ComputerName = Environment.MachineName };
            try
            {
                string maker = null, model = null, version = null;
                foreach (ManagementBaseObject o in Query("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                {
                    maker = Text(o["Manufacturer"]);
                    model = Text(o["Model"]);
                }
                foreach (ManagementBaseObject o in Query("SELECT Version FROM Win32_ComputerSystemProduct"))
                    version = Text(o["Version"]);

                m.Maker = ShortMaker(maker);
                // Lenovo's Model holds a type number such as 20W0005XUS; Version has the name.
                m.FriendlyModel = m.Maker == "Lenovo" && version != null ? version : model;
                string both = ((maker ?? "") + " " + (model ?? "")).ToLowerInvariant();
                foreach (string vm in new[] { "virtual", "vmware", "qemu", "xen", "kvm", "parallels", "bochs" })
                    if (both.Contains(vm)) m.IsVirtualMachine = true;
            }
            catch (NotImplementedException) { }
            catch (PlatformNotSupportedException) { }
            catch (ManagementException) { }
            catch (System.Runtime.InteropServices.COMException) { }
            catch (UnauthorizedAccessException) { }
            return m;
        }

        private static ManagementObjectCollection Query(string wql)
        {
            return new ManagementObjectSearcher(wql).Get();
        }

        /// <summary>
        /// A WMI property as trimmed text, or null when it is missing or blank.
        /// </summary>
        public static string Text(object value)
        {
            string s = value == null ? null : value.ToString().Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        private static string ShortMaker(string maker)
        {
            if (maker == null) return null;
            string m = maker.ToLowerInvariant();
            if (m.Contains("lenovo")) return "Lenovo";
            if (m.Contains("hewlett-packard") || m == "hp" || m.StartsWith("hp ", StringComparison.Ordinal)) return "HP";
            if (m.Contains("dell")) return "Dell";
            if (m.Contains("asus")) return "ASUS";
            if (m.Contains("acer")) return "Acer";
            if (m.Contains("micro-star") || m == "msi") return "MSI";
            if (m.Contains("microsoft")) return "Microsoft";
            return maker;
        }
    }
}
