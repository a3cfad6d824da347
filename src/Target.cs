using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace SolvaRo.Setup
{
    /// <summary>
    /// One installed app in Velopack's layout: everything under %LocalAppData%\&lt;AppId&gt;, the app itself in current\.
    /// </summary>
    sealed class Target
    {
        private const string HubId = "SybedorDev.Hub";

        /// <summary>The first hub version that takes --quit.</summary>
        private const string FirstQuitVersion = "1.0.0";

        public Target(string appId, string exe) { AppId = appId; Exe = exe; }

        public string AppId { get; }
        public string Exe { get; }

        public string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppId);
        public string Current => Path.Combine(Root, "current");
        public string AppExe => Path.Combine(Current, Exe);
        public string UpdateExe => Path.Combine(Root, "Update.exe");

        public bool IsHub => AppId == HubId;
        public bool IsModuleApp => AppId.StartsWith(Edition.AppIdPrefix, StringComparison.Ordinal);

        /// <summary>The version in current\sq.version, the package's nuspec that Velopack keeps; null when there is none.</summary>
        public string InstalledVersion
        {
            get
            {
                try
                {
                    var file = Path.Combine(Current, "sq.version");
                    if (!File.Exists(file)) return null;
                    var m = Regex.Match(File.ReadAllText(file), "<version>\\s*([^<\\s]+)\\s*</version>");
                    return m.Success ? m.Groups[1].Value : null;
                }
                catch { return null; }
            }
        }

        /// <summary>A process of this exe's name that runs from AppExe: a module's exe may share the hub's name.</summary>
        public bool IsRunning
        {
            get
            {
                var mine = Path.GetFullPath(AppExe);
                foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)))
                    using (p)
                        try { if (string.Equals(Path.GetFullPath(p.MainModule.FileName), mine, StringComparison.OrdinalIgnoreCase)) return true; }
                        catch { }
                return false;
            }
        }

        public static bool Understands(string version) => version != null && SemVer.Compare(version, FirstQuitVersion) >= 0;

        public void Start(params string[] args) => Send(args);

        public void Open() => Send(new string[0]);

        /// <summary>Starts the app with these arguments, and says whether it started.</summary>
        public bool Send(string[] args)
        {
            try
            {
                var rest = string.Join(" ", args.Select(a => a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a));
                Process.Start(new ProcessStartInfo(AppExe, rest) { UseShellExecute = false, WorkingDirectory = Current })?.Dispose();
                return true;
            }
            catch { return false; }
        }

        /// <summary>Polls the condition until it holds or the time is up, and says whether it held.</summary>
        public bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            var waited = Stopwatch.StartNew();
            while (!condition())
            {
                if (waited.Elapsed > timeout) return false;
                Thread.Sleep(250);
            }
            return true;
        }

        /// <summary>
        /// Keeps a copy of this setup beside the app and makes it the app's uninstaller, so removing the app shows
        /// this setup's window and not Velopack's silent one.
        /// </summary>
        public void RegisterUninstaller()
        {
            var self = typeof(Target).Assembly.Location;
            var copy = Path.Combine(Root, Path.GetFileName(self));
            File.Copy(self, copy, true);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId))
                key.SetValue("UninstallString", string.Format("\"{0}\" --uninstall --app {1} --exe {2}", copy, AppId, Exe));
        }
    }
}
