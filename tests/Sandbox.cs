using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SolvaRo.Setup;
using SolvaRo.Setup.Ui;
using Xunit;
using View = SolvaRo.Setup.Ui.View;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaRo.Setup.Tests
{
    /// <summary>
    /// One test's own data, temp and registry folders (tests.runsettings gives the test process its own temp and
    /// home), releases packed by stubs/pack.py, and every window and app it started, closed at the end.
    /// </summary>
    sealed class Sandbox : IDisposable
    {
        /// <summary>Where the stand-ins are: the tests' own folder, not xunit's shadow copy of it.</summary>
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(new Uri(typeof(Sandbox).Assembly.CodeBase).LocalPath, "..", "..", "..", "..", "..", "stubs"));
        private readonly List<SetupWindow> _windows = new List<SetupWindow>();
        public readonly string Dir, Data, Temp, Home;

        public Sandbox()
        {
            Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "t-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
            Data = Directory.CreateDirectory(Path.Combine(Dir, "data")).FullName;
            Temp = Directory.CreateDirectory(Path.Combine(Dir, "temp")).FullName;
            Home = Directory.CreateDirectory(Path.Combine(Dir, "home")).FullName;
            // %LocalAppData% under Mono, read on every call, so this test's installs land here.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        }

        /// <summary>Packs a release and gives its feed's address.</summary>
        public string Pack(string version, string id = "SybedorDev.Hub")
        {
            var r = Start("python3", string.Format("\"{0}\" {1} \"{2}\" --id {3}", Path.Combine(Stubs, "pack.py"), version, Path.Combine(Dir, id + "-" + version), id));
            Assert.True(r.code == 0, r.output);
            return new Uri(r.output.Trim()).AbsoluteUri;
        }

        /// <summary>Runs the built setup as a user would, in this sandbox's folders.</summary>
        public (int code, string output) Setup(string edition, params string[] args)
            => Start("mono", "\"" + typeof(Target).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")), edition);

        private (int code, string output) Start(string exe, string args, string edition = null)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["TMPDIR"] = Temp;
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["SOLVARO_SETUP_EDITION"] = edition ?? "";
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(120000), exe + " " + args + " did not end");
                return (p.ExitCode, output.Result + error);
            }
        }

        /// <summary>The flow in a real SetupWindow on screen, with this thread as its UI thread.</summary>
        public SetupWindow Show(Flow flow)
        {
            Theme.Load();
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var w = new SetupWindow(flow);
            _windows.Add(w);
            w.Show();
            return w;
        }

        /// <summary>Pumps the window's messages until its page says done.</summary>
        public static View Until(SetupWindow w, Func<View, bool> done)
        {
            var waited = Stopwatch.StartNew();
            while (w.View == null || !done(w.View))
            {
                if (waited.Elapsed > TimeSpan.FromSeconds(90)) throw new TimeoutException("Still showing: " + w.View?.Heading);
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return w.View;
        }

        public static View Heading(SetupWindow w, string heading) => Until(w, v => v.Heading == heading);

        public static void Click(View v, string text) => v.Buttons.Concat(new[] { v.Link }).First(b => b != null && b.Text == text).Click();

        public void Dispose()
        {
            foreach (var w in _windows) w.Dispose();
            foreach (var p in Process.GetProcesses())
                using (p)
                    try { if (p.MainModule.FileName.StartsWith(Dir)) p.Kill(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
