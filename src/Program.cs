using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SolvaRo.Setup.Ui;

namespace SolvaRo.Setup
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Theme.Load();

            // A module's setup wears its edition's accent colour.
            if (Edition.IsSingle) Theme.SetAccent(Edition.Accent);

            var shot = Arg(args, "--shot");
            // Renders screenshots and exits before any install or uninstall logic runs.
            if (shot != null)
            {
                float scale;
                return Shots.Render(shot, Single.TryParse(Arg(args, "--scale"), out scale) ? scale : 2f);
            }

            var exe = Application.ExecutablePath;

            // Temp copies of this process can be left over from earlier uninstalls. Nobody needs them.
            CleanUpCopies(exe);

            if (Has(args, "--uninstall"))
            {
                var target = new Target(Arg(args, "--app") ?? (Edition.IsSingle ? Edition.AppId : "SybedorDev.Hub"),
                                        Arg(args, "--exe") ?? (Edition.IsSingle ? Edition.Exe : "SolvaRo.exe"));

                // Windows may run the uninstaller straight from the install folder, which the uninstall deletes,
                // so it first copies itself off and runs from there.
                if (!Has(args, "--copy") && IsUnder(exe, target.Root))
                    return Relaunch(exe, args);

                using (var mutex = OneAtATime())
                {
                    // Another setup already holds the mutex; its window was brought forward and
                    // this run quietly ends.
                    if (mutex == null) return 0;
                    Application.Run(new SetupWindow(new RemoveFlow(target, Has(args, "--confirmed"))));
                }
                return 0;
            }

            var feed = Arg(args, "--feed") ?? (Edition.IsSingle ? Edition.Feed : "https://qaemdev.example/downloads/solvaro-setup.json");
            var appId = Arg(args, "--app") ?? (Edition.IsSingle ? Edition.AppId : "SybedorDev.Hub");

            using (var mutex = OneAtATime())
            {
                if (mutex == null) return 0;

                // An install with nothing on screen: it either succeeds or leaves a line in the silent log.
                if (Has(args, "--silent"))
                {
                    // A module's silent install does nothing when the hub is present.
                    if (Edition.IsSingle && Edition.HubPresent()) return 0;
                    string quietError;
                    try
                    {
                        var quiet = Release.Fetch(feed, appId);
                        var done = new InstallJob(quiet, new Target(quiet.AppId, Arg(args, "--exe") ?? quiet.MainExe)).Run();
                        if (done.Ok) return 0;
                        quietError = done.Error;
                    }
                    catch (Exception e) { quietError = e.ToString(); }
                    // Kept where there is somewhere to look, because there is nothing on screen to put it.
                    try
                    {
                        var dir = Path.Combine(Path.GetTempPath(), "SolleMex");
                        Directory.CreateDirectory(dir);
                        File.AppendAllText(Path.Combine(dir, "silent.log"),
                            string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, quietError, Environment.NewLine));
                    }
                    catch { }
                    return 1;
                }

                Application.Run(new SetupWindow(new InstallFlow(feed, appId, Arg(args, "--exe"))));
            }
            return 0;
        }

        private static bool Has(string[] args, string name)
            => args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));

        private static string Arg(string[] args, string name)
        {
            var i = Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
            // A name given as the last argument, with no value after it, counts as absent.
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        private static bool IsUnder(string file, string dir)
            => Path.GetFullPath(file).StartsWith(Path.GetFullPath(dir).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs a temp copy of this exe with the same arguments, and exits. The copy carries its own flag so it
        /// never copies itself again.
        /// </summary>
        private static int Relaunch(string exe, string[] args)
        {
            var dir = Path.Combine(Path.GetTempPath(), "SolleMex", "uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            // The name is what shows in Task Manager, so it says what it is.
            var copy = Path.Combine(dir, Edition.AppName + " Uninstall.exe");
            File.Copy(exe, copy, true);

            // Arguments are quoted again because they arrive already split.
            var rest = string.Join(" ", args.Concat(new[] { "--copy" }).Select(Quote));
            // Lets the copy bring its window to the foreground.
            Native.AllowSetForegroundWindow(-1);
            var p = new ProcessStartInfo(copy, rest) { UseShellExecute = false };
            Process.Start(p)?.Dispose();
            return 0;
        }

        private static string Quote(string a)
            => string.IsNullOrEmpty(a) || a.IndexOfAny(new[] { ' ', '"' }) >= 0 ? "\"" + a.Replace("\"", "\\\"") + "\"" : a;

        private static Mutex OneAtATime()
        {
            var m = new Mutex(false, "Local\\SolvaRo.Setup");
            bool mine;
            try { mine = m.WaitOne(0); }
            catch (AbandonedMutexException) { mine = true; }
            if (mine) return m;

            m.Dispose();
            var w = Native.FindWindow(null, SetupWindow.Title);
            // Another setup already runs, so its window is restored and brought forward instead.
            if (w != IntPtr.Zero) { if (Native.IsIconic(w)) Native.ShowWindow(w, 9 /*SW_RESTORE*/); Native.SetForegroundWindow(w); }
            return null;
        }

        private static void CleanUpCopies(string exe)
        {
            try
            {
                var mine = Path.GetFullPath(Path.GetDirectoryName(exe)).TrimEnd('\\');
                var tmp = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "SolleMex"));
                if (!tmp.Exists) return;
                foreach (var d in tmp.GetDirectories("uninstall-*"))
                    if (!d.FullName.TrimEnd('\\').Equals(mine, StringComparison.OrdinalIgnoreCase))
                        try { d.Delete(true); } catch { }
            }
            catch { }
        }
    }
}
