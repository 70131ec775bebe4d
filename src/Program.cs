using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using MELDEMEX.Classes;
using MELDEMEX.Tools;

namespace MELDEMEX
{
    /// <summary>
    /// Entry point, and the state that the window and the actions share.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main window; Core.Invoker shows its dialogs over it.
        /// </summary>
        public static Form Owner { get; set; }

        /// <summary>
        /// File Locations from the registry, the diagnostic config's variables, USERNAME and SERIAL.
        /// </summary>
        public static Dictionary<string, string> Variables = new Dictionary<string, string>();

        public static List<Dispatcher> DispatcherList = new List<Dispatcher>();
        public static List<MarqueeServer> MarqueeServers = new List<MarqueeServer>();
        public static List<CyveLiaServer> CyveLiaServers = new List<CyveLiaServer>();
        public static CyveLiaSettings CyveLiaSettings = new CyveLiaSettings();
        public static PermissionCheckTools PermissionChecks { get; set; }
        public static Dictionary<string, List<string>> AppFiles = new Dictionary<string, List<string>>();
        public static bool IsLimitedMode { get; set; }

        public static string CyveLiaDir
        {
            get { return Variables.ContainsKey("CyveLiaDir") ? Variables["CyveLiaDir"] : null; }
        }

        /// <summary>
        /// CacheDir when the install names one, otherwise CyveLiaDir\CACHE.
        /// </summary>
        public static string CacheDir
        {
            get
            {
                if (Variables.ContainsKey("CacheDir"))
                    return Variables["CacheDir"];
                return CyveLiaDir == null ? null : Path.Combine(CyveLiaDir, "CACHE");
            }
        }

        /// <summary>
        /// OCDir when the install names one, otherwise the OnlineComponents folder of the cache.
        /// </summary>
        public static string OCDir
        {
            get
            {
                if (Variables.ContainsKey("OCDir"))
                    return Variables["OCDir"];
                return CacheDir == null ? null : Path.Combine(CacheDir, "OnlineComponents");
            }
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MELDEMEXForm());
        }
    }
}
