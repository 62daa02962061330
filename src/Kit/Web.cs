using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Addresses on lanmelio.com. Every link carries the app id and version, then its own query.
    /// </summary>
    internal static class SiteLinks
    {
        public const string Site = "https://lanmelio.com";

        public static string Go(string page, Dictionary<string, string> query)
        {
            var all = new Dictionary<string, string> { { "app", AppInfo.AppId }, { "v", AppInfo.Version } };
            if (query != null) foreach (var pair in query) all[pair.Key] = pair.Value;
            return Site + "/go/" + page + "?" + string.Join("&", all.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
        }

        public static Dictionary<string, string> P(string key, string value)
        {
            return new Dictionary<string, string> { { key, value } };
        }

        public static Dictionary<string, string> With(Dictionary<string, string> query, string key, string value)
        {
            query[key] = value;
            return query;
        }

        /// <summary>
        /// The maker and model, leaving out the ones that are not known.
        /// </summary>
        public static Dictionary<string, string> Machine(MachineInfo machine)
        {
            var query = new Dictionary<string, string>();
            if (machine == null) return query;
            if (!string.IsNullOrEmpty(machine.Maker)) query["maker"] = machine.Maker;
            if (!string.IsNullOrEmpty(machine.FriendlyModel)) query["model"] = machine.FriendlyModel;
            return query;
        }
    }

    internal static class Links
    {
        /// <summary>
        /// Opens the address in the default browser. A failure is logged, not shown.
        /// </summary>
        public static void Open(IWin32Window owner, string url)
        {
            try
            {
                var psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                using (Process.Start(psi)) { }
            }
            catch (Win32Exception e) { KitProgram.LogError(e); }
            catch (InvalidOperationException e) { KitProgram.LogError(e); }
            catch (System.IO.FileNotFoundException e) { KitProgram.LogError(e); }
        }
    }
}
