/*
 * Runs one install from fetch to finished page. Start fetches the newest release on the thread
 * pool behind a splash that stays up for at least 700 ms, then reads the installed version of the
 * target. With nothing installed it goes straight to Run; otherwise Choice offers update,
 * reinstall or open, chosen by how the two versions compare. Run shows a progress splash bound to
 * a fresh InstallJob and ends on Done or Failed. Start is the only writer of _release and _target,
 * so every other member is reachable only after a successful fetch.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SolvaRo.Setup.Ui
{
    /// <summary>
    /// Drives one install: fetch the newest release, compare it with what is installed, then
    /// install, update or reinstall.
    /// </summary>
    internal sealed class InstallFlow : Flow
    {
        /// <summary>
        /// _feed and _appId are passed to Release.Fetch; _exe, when not null, replaces the
        /// release's own MainExe as the program to look for and open.
        /// </summary>
        private readonly string _feed;
        private readonly string _appId;
        private readonly string _exe;
        /// <summary>
        /// Both stay null until Start's fetch succeeds; Name, Choice, Run, Done and Open all read
        /// them.
        /// </summary>
        private Release _release;
        private Target _target;

        public InstallFlow(string feed, string appId, string exe)
        {
            _feed = feed;
            _appId = appId;
            _exe = exe;
        }

        /// <summary>
        /// Reads _release, so it works only after Start has stored a fetched release.
        /// </summary>
        private string Name { get { return _release.Title; } }

        /// <summary>
        /// The "Try again" button passes Start itself, so a retry repeats everything, including the
        /// hub check and a new 700 ms floor.
        /// </summary>
        protected override async void Start()
        {
            // The early exit: a single module whose hub is here has nothing to install
            if (Edition.IsSingle && Edition.HubPresent() && new Target(Edition.AppId, Edition.Exe).InstalledVersion == null)
            {
                Window.ShowView(IncludedInHub());
                return;
            }

            Window.ShowView(new View { Splash = true });
            // The delay starts before the fetch and is awaited on both the error and success
            // paths. A fetch that takes 200 ms still leaves the splash up for about 700 ms in all.
            Task min = Task.Delay(700);

            // Task.Run moves the fetch onto the thread pool, and an exception from Fetch surfaces
            // at this await.
            try { _release = await Task.Run(() => Release.Fetch(_feed, _appId)); }
            catch (Exception ex)
            {
                await min;
                // The log link appears only for a SetupException that carries a Log. When
                // OfflineButton returns null, an outline Close button takes its place.
                Window.ShowView(new View
                {
                    Eyebrow = "Setup stopped",
                    Dot = Theme.Red,
                    Heading = "Couldn’t download " + Edition.AppName,
                    Body = ex.Message,
                    Link = ex is SetupException se && se.Log != null
                        ? new ButtonSpec("Open setup log", ButtonStyle.Link, () => OpenLog(se.Log)) : null,
                    Buttons =
                    {
                        OfflineButton() ?? CloseButton(ButtonStyle.Outline),
                        new ButtonSpec("Try again", ButtonStyle.Primary, Start, true),
                    },
                });
                return;
            }

            // The target uses the AppId from the fetched release, not the one given to the
            // constructor.
            _target = new Target(_release.AppId, _exe ?? _release.MainExe);
            string installed = _target.InstalledVersion;

            await min;
            // With nothing installed there is no choice to make, so the install starts at once.
            if (installed == null) { Run(Mode.Install); return; }
            // Adds a further 250 ms before the choice page replaces the splash.
            await Task.Delay(250);
            Window.ShowView(Choice(installed));
        }

        /// <summary>
        /// Removes every " Module" in the name, so "Foo Module" becomes "Foo".
        /// </summary>
        private static string ShortName { get { return Edition.Name.Replace(" Module", ""); } }

        private View IncludedInHub()
        {
            return new View
            {
                Eyebrow = Edition.Name,
                Dot = Theme.Green,
                Heading = "Already in SolvaRo",
                Body = "SolvaRo is on this PC and has every module, " + ShortName + " too. There is nothing to install: open SolvaRo to use it.",
                Buttons =
                {
                    CloseButton(ButtonStyle.Outline),
                    new ButtonSpec("Open SolvaRo", ButtonStyle.Primary, OpenHub, true),
                },
            };
        }

        private void OpenHub()
        {
            try
            {
                var hub = new Target("SybedorDev.Hub", "SolvaRo.exe");
                if (hub.InstalledVersion != null) hub.Open();
                else { var psi = new ProcessStartInfo("solvaro://module/" + Edition.Id) { UseShellExecute = true }; Process.Start(psi)?.Dispose(); }
            }
            catch { }
            // Sits outside the try, so the window closes whether or not the hub could be opened.
            Window.Close();
        }

        private View Choice(string installed)
        {
            // Only the sign matters. Above zero means the release is newer, for example 2.1.0
            // against 2.0.3 gives Update; below zero means the installed copy is newer; zero means
            // they are equal.
            int cmp = SemVer.Compare(_release.Version, installed);

            if (cmp > 0)
            {
                return new View
                {
                    Eyebrow = "Installed: " + installed,
                    Heading = "Update to " + _release.Version,
                    Body = Edition.IsSingle ? "Your settings and sign-ins stay as they are." : "Your modules and settings stay as they are.",
                    Buttons =
                    {
                        new ButtonSpec("Open", ButtonStyle.Outline, Open),
                        new ButtonSpec("Update", ButtonStyle.Primary, () => Run(Mode.Update), true),
                    },
                };
            }
            // The installed copy is newer, so Open is the default button and Reinstall is offered
            // as the outline button.
            if (cmp < 0)
            {
                return new View
                {
                    Eyebrow = "Installed: " + installed,
                    Heading = "A newer one is installed",
                    Body = "The newest is " + _release.Version + ". Open the " + Name + " you have, or reinstall " + _release.Version + " over it.",
                    Buttons =
                    {
                        new ButtonSpec("Reinstall " + _release.Version, ButtonStyle.Outline, () => Run(Mode.Reinstall)),
                        new ButtonSpec("Open", ButtonStyle.Primary, Open, true),
                    },
                };
            }
            // The versions are equal, so Reinstall is the default button, to repair the install.
            return new View
            {
                Eyebrow = Name + " " + installed,
                Heading = "Already installed",
                Body = "Reinstall it to repair it, or open the one you have.",
                Buttons =
                {
                    new ButtonSpec("Open", ButtonStyle.Outline, Open),
                    new ButtonSpec("Reinstall", ButtonStyle.Primary, () => Run(Mode.Reinstall), true),
                },
            };
        }

        private async void Run(Mode mode)
        {
            // Each call builds a new job, so a retry from Failed starts fresh with the same
            // release and target.
            var job = new InstallJob(_release, _target);
            Window.ShowView(new View
            {
                Splash = true,
                Version = _release.Version,
                Job = job,
                Status = (mode == Mode.Update ? "Updating " : mode == Mode.Reinstall ? "Reinstalling " : "Installing ") + Name,
            });

            var r = await Window.RunJob(job);
            // Waits 500 ms after success and 150 ms after failure before replacing the splash.
            await Task.Delay(r.Ok ? 500 : 150);

            // The retry action reruns Run with the same mode.
            Window.ShowView(r.Ok ? Done(mode) : Failed("Setup stopped", "Couldn’t install", r, () => Run(mode), true));
        }

        private View Done(Mode mode)
        {
            return new View
            {
                Eyebrow = (mode == Mode.Update ? "Updated" : mode == Mode.Install ? "Installed" : "Reinstalled") + " · " + _release.Version,
                Dot = Theme.Green,
                Heading = Name + " is ready",
                Body = mode == Mode.Install
                    ? (Edition.IsSingle
                        ? "It runs in the background and starts with Windows. Open it from the Start menu to set it up for your widget."
                        : "It runs in the tray and starts with Windows. Open it to add the modules your widgets use.")
                    : (Edition.IsSingle ? "Your settings and sign-ins are just as you left them." : "Your modules and settings are just as you left them."),
                Link = Edition.IsSingle ? new ButtonSpec("Get all modules", ButtonStyle.Link, GetAll) : null,
                Buttons = { CloseButton(ButtonStyle.Outline), new ButtonSpec("Open " + Name, ButtonStyle.Primary, Open, true) },
            };
        }

        private void Open()
        {
            // Used by the Open buttons on both Choice and Done; it launches the target and then
            // closes setup.
            _target.Open();
            Window.Close();
        }

        private static void GetAll()
        {
            // Any failure to start the browser is caught. Unlike OpenHub, the window stays open
            // afterwards.
            try
            {
                var psi = new ProcessStartInfo("https://vendor.example/products/hub") { UseShellExecute = true };
                Process.Start(psi)?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Picks the status verb in Run and the eyebrow and body text in Done.
        /// </summary>
        private enum Mode
        {
            Install,
            Update,
            Reinstall,
        }
    }
}
