/*
 * Drives Velopack's updater and one-file installer as child processes and turns what they write to
 * their log into a smoothly moving progress bar with plain step names. A job's Run calls Step when
 * a known log phrase appears and Measure when sizes on disk show real progress. Each call swaps in
 * a whole new Progress snapshot, and its Target eases the bar between that step's floor and
 * ceiling. RunVelopack polls the child and its log every 100 ms through LogTail, so the line
 * handlers and ticks run inside that loop. Squeeze remaps later steps so the download keeps its
 * share of the bar.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace SolvaRo.Setup
{
    // =====================================================================
    // Velopack's own engine, driven from outside.
    //
    // Anything the user sees is one of these step names, never Velopack's own words. The real log keeps every
    // word, and its path is there when someone asks.
    // =====================================================================

    sealed class Progress
    {
        /// <summary>
        /// An immutable snapshot: Floor and Ceiling are already mapped bar positions, Seconds is
        /// the easing time constant, Measured is the position proven by bytes on disk (0 until
        /// measured), and Since is the Stopwatch timestamp the step began.
        /// </summary>
        public Progress(double floor, double ceiling, double seconds, string step, double measured, long since)
        { Floor = floor; Ceiling = ceiling; Seconds = seconds; Step = step; Measured = measured; Since = since; }
        public double Floor { get; }
        public double Ceiling { get; }
        public double Seconds { get; }
        public string Step { get; }
        public double Measured { get; }
        public long Since { get; }

        /// <summary>Eases from the floor towards the ceiling, and never shows less than has been measured.</summary>
        public double Target(long now)
        {
            // Timestamps are in Stopwatch ticks, so dividing by Frequency gives seconds.
            var passed = (now - Since) / (double)Stopwatch.Frequency;
            // An exponential ease that covers about 63% of the gap after one time constant. With
            // floor 0.30, ceiling 0.72 and 2 seconds, 2 seconds in gives 0.30 + 0.42 × 0.632 ≈
            // 0.565. The 0.2 minimum keeps the divisor above zero.
            var eased = Floor + (Ceiling - Floor) * (1 - Math.Exp(-passed / Math.Max(0.2, Seconds)));
            // A measured value wins when it is ahead of the ease, but it is capped at the ceiling
            // so an overshooting size cannot push the bar into the next step.
            return Math.Max(eased, Math.Min(Measured, Ceiling));
        }
    }

    /// <summary>
    /// What Run hands back: Ok on success; otherwise Error, with Log set when a log file exists.
    /// </summary>
    sealed class JobResult
    {
        public bool Ok;
        public string Error;   // in the user's words
        public string Log;     // where to look
    }

    abstract class Job
    {
        /// <summary>
        /// Starts as an empty step at zero, so Progress is never null before Run calls Step.
        /// </summary>
        private Progress _progress = new Progress(0, 0, 1, "", 0, Stopwatch.GetTimestamp());
        /// <summary>
        /// The snapshot is replaced whole, never edited, so a reader sees either the old step or
        /// the new one, never a mix of both.
        /// </summary>
        public Progress Progress => Volatile.Read(ref _progress);

        /// <summary>
        /// The bar mapping set by Squeeze; with the defaults of origin 0, lo 0 and hi 1, Map
        /// returns its input unchanged.
        /// </summary>
        private double _hi = 1;
        private double _origin;
        private double _lo;

        public abstract JobResult Run();

        /// <summary>
        /// Starting a step resets Measured to 0 and restarts the clock, so the ease begins again
        /// from the new floor.
        /// </summary>
        protected void Step(double floor, double ceiling, string step, double seconds = 1.5)
        {
            Volatile.Write(ref _progress, new Progress(Map(floor), Map(ceiling), seconds, step, 0, Stopwatch.GetTimestamp()));
        }

        protected void Measure(double value)
        {
            // Keeps the step and its start time, so the ease carries on and only the measured
            // value moves.
            var p = Progress; Volatile.Write(ref _progress, new Progress(p.Floor, p.Ceiling, p.Seconds, p.Step, Map(value), p.Since));
        }

        /// <summary>Maps everything from origin on into the range lo to hi of the bar.</summary>
        protected void Squeeze(double origin, double lo, double hi) { _origin = origin; _lo = lo; _hi = hi; }
        /// <summary>
        /// Values below origin pin to lo. With Squeeze(0.25, 0.4, 1), x = 0.30 maps to 0.4 + (0.05
        /// / 0.75) × 0.6 = 0.44, and x = 1 maps to 1.
        /// </summary>
        private double Map(double x) { return _lo + (Math.Max(x, _origin) - _origin) / (1 - _origin) * (_hi - _lo); }

        /// <summary>
        /// Creates the folder whenever it is read, so callers can write into it straight away.
        /// </summary>
        protected static string LogDir
            => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SolleMex")).FullName;

        /// <summary>
        /// Each name carries the job kind and the local time to the second.
        /// </summary>
        protected static string NewLog(string what)
            => Path.Combine(LogDir, string.Format("{0}-{1:yyyyMMdd-HHmmss}.log", what, DateTime.Now));

        /// <summary>
        /// Asks the running app to quit and waits for it, when it is a module app or a version that understands
        /// being asked.
        /// </summary>
        protected void CloseApp(Target target, string version, double floor, double ceiling)
        {
            // Nothing is closed when the app isn't running, or when it is not a module app and its
            // installed version doesn't understand being asked to quit.
            if (!target.IsRunning || (!target.IsModuleApp && !Target.Understands(version))) return;
            Step(floor, ceiling, "Closing " + Edition.AppName, 3);
            // Waits only when the request was delivered; after 20 seconds it goes on whether or
            // not the app has quit.
            if (target.Send(new[] { "--quit" })) target.WaitUntil(() => !target.IsRunning, TimeSpan.FromSeconds(20));
        }

        /// <returns>(exit code, the first real error, in the user's words)</returns>
        protected static (int code, string error) RunVelopack(string exe, string args, string log,
                                                              Action<string> onLine, Action onTick, TimeSpan timeout)
        {
            var p = new ProcessStartInfo(exe, args)
            { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            using (var proc = Process.Start(p))
            {
                // The child writes its log to the file named in args, and the caller passes that
                // same path here to be tailed.
                var tail = new LogTail(log);
                string error = null;
                var waited = Stopwatch.StartNew();
                while (true)
                {
                    // Waiting at most 100 ms lets new log lines and ticks reach the caller while
                    // the child runs.
                    var exited = proc.WaitForExit(100);
                    // The log is read once more after the child exits, before the loop breaks, so
                    // its final lines are not missed.
                    foreach (var line in tail.ReadNew())
                    {
                        // Each [ERROR] line overwrites the last, so error ends up holding the
                        // latest one.
                        if (line.IndexOf("[ERROR]", StringComparison.Ordinal) >= 0) error = Clean(line);
                        onLine(line);
                    }
                    if (onTick != null) onTick();
                    if (exited) break;
                    // On timeout the child is killed, and the fixed message replaces any error
                    // seen so far.
                    if (waited.Elapsed > timeout)
                    {
                        try { proc.Kill(); } catch { }
                        return (-1, "Setup took too long and was stopped.");
                    }
                }
                return (proc.ExitCode, error);
            }
        }

        private static string Clean(string line)
        {
            // 7 is the length of "[ERROR]", so only the text after the tag is kept.
            var i = line.IndexOf("[ERROR]", StringComparison.Ordinal);
            var s = (i >= 0 ? line.Substring(i + 7) : line).Trim();
            // Anything longer than 240 characters becomes its first 239 characters plus the
            // ellipsis, 240 in all.
            return s.Length > 240 ? s.Substring(0, 239).TrimEnd() + "…" : s;
        }

        protected static bool Has(string line, string text) => line.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// What is actually on disk: the length of a file, or the total of every file under a folder.
        /// </summary>
        protected static long SizeOf(string path)
        {
            // A missing path, or any failure while reading it, counts as 0 bytes, so a progress
            // tick never throws.
            try
            {
                if (File.Exists(path)) return new FileInfo(path).Length;
                if (!Directory.Exists(path)) return 0;
                return new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            }
            catch { return 0; }
        }
    }

    // =====================================================================
    // Install
    // =====================================================================

    sealed class InstallJob : Job
    {
        private readonly Release _release;
        private readonly Target _target;

        public InstallJob(Release release, Target target) { _release = release; _target = target; }

        private string Title => _release.Title;

        private static string Blocked => "Something on this PC, most likely your antivirus, blocked " + Edition.AppName + "'s files. Allow " + Edition.AppName + " in your antivirus, then try again.";

        /// <summary>
        /// Downloaded before anything is closed, and the first 40% of the bar.
        /// </summary>
        private const double Downloaded = 0.4;

        public override JobResult Run()
        {
            var log = NewLog("install");
            var installed = _target.InstalledVersion;
            // An existing install that still has its updater gets the new package applied;
            // anything else runs the full one-file installer.
            var applying = installed != null && File.Exists(_target.UpdateExe);

            try
            {
                int code; string error;
                if (applying) { var r = ApplyPackage(log, installed); code = r.code; error = r.error; }
                else          { var r = RunSetup(log, installed);     code = r.code; error = r.error; }
                // A nonzero exit is a failure, reported with the last [ERROR] line from the log or
                // else the exit code.
                if (code != 0) return Failed(log, error ?? string.Format("Setup stopped (code {0}).", code));

                // Exit code 0 is not trusted on its own: the app exe must exist and the installed
                // version must equal the release's, otherwise the user gets the Blocked message.
                if (!File.Exists(_target.AppExe) || _target.InstalledVersion != _release.Version)
                    return Failed(log, Blocked);

                _target.RegisterUninstaller();

                // After Squeeze, 0.98 to 0.995 lands at the very end of the bar.
                Step(0.98, 0.995, "Starting " + Title, 2);
                _target.Start("--setup");
                // Only the hub and module apps are waited for, and they must be seen running
                // within 20 seconds.
                if ((_target.IsHub || _target.IsModuleApp)
                    && !_target.WaitUntil(() => _target.IsRunning, TimeSpan.FromSeconds(20)))
                    return new JobResult
                    { Log = log,
                      Error = Title + " is installed but didn't start. Your antivirus may be blocking it: allow " + Title
                            + " in it, then open " + Title + " from the Start menu." };

                Step(1, 1, "Done", 1.5);
                return new JobResult { Ok = true, Log = log };
            }
            catch (Exception e)
            {
                var se = e as SetupException;
                // A SetupException's own log is preferred; otherwise the job's log if it was ever
                // written.
                return Failed(se != null && se.Log != null ? se.Log : File.Exists(log) ? log : null, e.Message);
            }
        }

        private JobResult Failed(string log, string error)
        {
            // Never leave the user with nothing, whatever happened to the half-finished install.
            try { if (File.Exists(_target.AppExe) && !_target.IsRunning) _target.Start("--setup"); } catch { }
            return new JobResult { Log = log, Error = error };
        }

        private (int code, string error) ApplyPackage(string log, string installed)
        {
            // The package goes into the install's own packages folder, and that path is what the
            // updater is told to apply.
            var dir = Path.Combine(_target.Root, "packages");
            var package = Path.Combine(dir, _release.PackageFile);
            Directory.CreateDirectory(dir);

            Step(0, Downloaded, "Downloading " + Title, 120);
            // Download progress f from 0 to 1 fills the first 40% of the bar, so half downloaded
            // shows 0.2.
            _release.DownloadPackage(package, f => Measure(Downloaded * f));

            // Download steps ran before this call and so were unmapped; from here steps numbered
            // 0.25 and up are spread over 40% to 100%.
            Squeeze(0.25, Downloaded, 1);
            CloseApp(_target, installed, 0.25, 0.30);

            Step(0.30, 0.34, "Getting ready", 1);
            var staging = Path.Combine(dir, "VelopackTemp");
            // The staging size before the apply, so only growth during this run counts towards the
            // app's size.
            var before = SizeOf(staging);
            var copying = false;

            // In the line handler the first matching phrase wins; copying switches size ticks on
            // from "app files to" until the obsolete hook line. A tick measures staging growth
            // against AppBytes within 0.40 to 0.72, and a zero AppBytes leaves the bar to its
            // ease.
            return RunVelopack(_target.UpdateExe,
                "apply --silent --log \"" + log + "\" --package \"" + package + "\" --norestart", log,
                line =>
                {
                    if (Has(line, "pre-requisites")) Step(0.34, 0.38, "Checking your PC", 1);
                    else if (Has(line, "webview2") && (Has(line, "install") || Has(line, "download"))) Step(0.38, 0.40, "Installing Microsoft Edge WebView2", 45);
                    else if (Has(line, "app files to")) { copying = true; Step(0.40, 0.72, "Copying files", 2); }
                    else if (Has(line, "--veloapp-obsolete")) { copying = false; Step(0.72, 0.76, "Closing " + Title, 1); }
                    else if (Has(line, "Backing up current")) Step(0.76, 0.80, "Copying files", 1);
                    else if (Has(line, "Replacing current")) Step(0.80, 0.84, "Copying files", 1);
                    else if (Has(line, "uninstall registry")) Step(0.84, 0.86, "Setting up " + Title, 1);
                    else if (Has(line, "--veloapp-updated")) Step(0.86, 0.95, "Setting up " + Title, 2);
                    else if (Has(line, "applied successfully")) Step(0.95, 0.97, "Setting up " + Title, 1);
                },
                () => { if (copying && _release.AppBytes > 0) Measure(0.40 + 0.32 * Math.Min(1, (double)(SizeOf(staging) - before) / _release.AppBytes)); },
                TimeSpan.FromMinutes(20));
        }

        /// <summary>
        /// Velopack's own one-file installer, for a machine that has no install to apply a package to. The bar
        /// follows the package copy and the app folder growing towards their real sizes.
        /// </summary>
        private (int code, string error) RunSetup(string log, string installed)
        {
            // A temp folder under the log folder with a 12-character random name; the finally
            // below removes it even after a failure.
            var temp = Path.Combine(LogDir, Guid.NewGuid().ToString("N").Substring(0, 12));
            try
            {
                Directory.CreateDirectory(temp);
                var setup = Path.Combine(temp, "setup.exe");

                Step(0, Downloaded, "Downloading " + Title, 120);
                _release.DownloadSetup(setup, f => Measure(Downloaded * f));

                // Origin 0.10 here, so raw 0.10 sits at 40% of the bar and later steps spread over
                // 40% to 100%.
                Squeeze(0.10, Downloaded, 1);
                CloseApp(_target, installed, 0.10, 0.16);

                Step(0.12, 0.18, "Getting ready", 1);
                // The installer copies the package to this path, so its growing size measures the
                // package phase.
                var nupkg = Path.Combine(_target.Root, "packages", _release.PackageFile);
                // Picks what the tick measures: "package", "app", or nothing when empty.
                var phaseNow = "";

                return RunVelopack(setup, "--silent --log \"" + log + "\"", log,
                    line =>
                    {
                        if (Has(line, "pre-requisites")) Step(0.18, 0.24, "Checking your PC", 1);
                        else if (Has(line, "webview2") && (Has(line, "install") || Has(line, "download"))) Step(0.24, 0.46, "Installing Microsoft Edge WebView2", 45);
                        else if (Has(line, "Preparing and cleaning")) Step(0.46, 0.50, "Getting ready", 1);
                        else if (Has(line, "Starting installation")) Step(0.50, 0.53, "Copying files", 1);
                        else if (Has(line, "Copying nupkg")) { phaseNow = "package"; Step(0.53, 0.66, "Copying files", 2); }
                        else if (Has(line, "app files to")) { phaseNow = "app"; Step(0.66, 0.88, "Copying files", 2); }
                        else if (Has(line, "Creating shortcuts")) { phaseNow = ""; Step(0.88, 0.90, "Adding shortcuts", 1); }
                        else if (Has(line, "--veloapp-install")) Step(0.90, 0.96, "Setting up " + Title, 2);
                        else if (Has(line, "uninstall registry")) Step(0.96, 0.97, "Setting up " + Title, 1);
                        else if (Has(line, "completed successfully")) Step(0.97, 0.98, "Setting up " + Title, 1);
                    },
                    () =>
                    {
                        // Package bytes fill 0.53 to 0.66, then the app's Current folder fills
                        // 0.66 to 0.88, each ratio capped at 1.
                        if (phaseNow == "package" && _release.PackageBytes > 0)
                            Measure(0.53 + 0.13 * Math.Min(1, (double)SizeOf(nupkg) / _release.PackageBytes));
                        else if (phaseNow == "app" && _release.AppBytes > 0)
                            Measure(0.66 + 0.22 * Math.Min(1, (double)SizeOf(_target.Current) / _release.AppBytes));
                    },
                    TimeSpan.FromMinutes(20));
            }
            finally { try { Directory.Delete(temp, true); } catch { } }
        }
    }

    // =====================================================================
    // Uninstall
    // =====================================================================

    sealed class RemoveJob : Job
    {
        private readonly Target _target;
        public RemoveJob(Target target) { _target = target; }

        public override JobResult Run()
        {
            var log = NewLog("uninstall");
            try
            {
                // Without the updater there is nothing to run, so it returns at once and has no
                // log to point to.
                if (!File.Exists(_target.UpdateExe)) return new JobResult { Error = Edition.AppName + "'s uninstaller is missing from " + _target.Root + "." };

                var installed = _target.InstalledVersion;
                // No Squeeze is ever called here, so these numbers are bar positions as they
                // stand.
                Step(0, 0.06, "Closing " + Edition.AppName, 1);
                CloseApp(_target, installed, 0.06, 0.18);

                Step(0.18, 0.24, "Closing " + Edition.AppName, 1);
                // There is no size to measure, so no tick, and the uninstaller gets 5 minutes
                // before it is killed.
                var r = RunVelopack(_target.UpdateExe, "uninstall --silent --log \"" + log + "\"", log,
                    line =>
                    {
                        // Phrases from the uninstaller's log move the bar in the order it writes
                        // them; the uninstall hook step is slow, so it gets the widest span and a
                        // 3-second ease.
                        if (Has(line, "--veloapp-uninstall hook")) Step(0.24, 0.80, "Stopping modules", 3);
                        else if (Has(line, "Hook executed")) Step(0.80, 0.84, "Removing files", 1);
                        else if (Has(line, "Removing shortcut")) Step(0.84, 0.88, "Removing shortcuts", 1);
                        else if (Has(line, "Removing directory")) Step(0.88, 0.94, "Removing files", 1);
                        else if (Has(line, "uninstall registry")) Step(0.94, 0.97, "Removing files", 1);
                        else if (Has(line, "Finished successfully")) Step(0.97, 0.99, "Removing files", 1);
                    },
                    null, TimeSpan.FromMinutes(5));

                // The same failure rule as install: the last [ERROR] line, else the exit code.
                if (r.code != 0) return new JobResult { Log = log, Error = r.error ?? string.Format("The uninstaller stopped (code {0}).", r.code) };

                Step(1, 1, "Done", 1.5);
                return new JobResult { Ok = true, Log = log };
            }
            catch (Exception e) { return new JobResult { Log = File.Exists(log) ? log : null, Error = e.Message }; }
        }
    }
}
