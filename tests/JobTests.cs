/*
 * Runs each setup job end to end. Flows are shown in a real SetupWindow through Sandbox.Show and
 * walked page by page with Heading and Click. The silent, module and screenshot runs instead start
 * the built setup as a child process through Sandbox.Setup. Releases come from Sandbox.Pack, and
 * InstallJob is run directly when a version must already be installed before a flow starts. Each
 * test then checks the disk, the registry and the running app through Target, and disposing the
 * sandbox closes its windows and processes and deletes its folder.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using SolvaRo.Setup.Ui;
using Xunit;
using static SolvaRo.Setup.Tests.Sandbox;

namespace SolvaRo.Setup.Tests
{
    /// <summary>Each job as a user runs it, through the program's own classes, on the stand-ins' releases.</summary>
    public class JobTests
    {
        /// <summary>
        /// A new Target is built on each read, with the hub's app id and executable name.
        /// </summary>
        private static Target Hub => new Target("SybedorDev.Hub", "SolvaRo.exe");

        [Fact]
        public void DownloadFailsThenTryAgainInstalls()
        {
            using (var box = new Sandbox())
            {
                // Points at the folder Pack will later write for 1.0.0 (Dir plus
                // "SybedorDev.Hub-1.0.0"), which doesn't exist yet, so the first attempt must fail
                // to download.
                var feed = new Uri(Path.Combine(box.Dir, "SybedorDev.Hub-1.0.0", "feed.json")).AbsoluteUri;
                var w = box.Show(new InstallFlow(feed, "SybedorDev.Hub", null));
                var failed = Heading(w, "Couldn’t download SolvaRo");
                Assert.Contains("try again", failed.Body);

                // Packing now creates that very feed, so the retry finds it without a new flow
                // being built.
                box.Pack("1.0.0");
                Click(failed, "Try again");
                var done = Heading(w, "SolvaRo is ready");
                Assert.Equal("Installed · 1.0.0", done.Eyebrow);
                Assert.True(Hub.IsRunning);
                Assert.Equal("1.0.0", Hub.InstalledVersion);
                // The uninstall entry has to launch the setup copied into the app's root with
                // --uninstall; StartsWith lets further arguments follow.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SybedorDev.Hub"))
                    Assert.StartsWith("\"" + Path.Combine(Hub.Root, "SolvaRo.Setup.exe") + "\" --uninstall", (string)key.GetValue("UninstallString"));
            }
        }

        [Fact]
        public void UpdateQuitsTheRunningAppAndStartsTheNewOne()
        {
            using (var box = new Sandbox())
            {
                // Installs 1.0.0 directly, without a window, so the flow below finds an older
                // version and offers an update.
                Assert.True(new InstallJob(Release.Fetch(box.Pack("1.0.0"), "SybedorDev.Hub"), Hub).Run().Ok);
                var old = Hub.IsRunning;
                var w = box.Show(new InstallFlow(box.Pack("1.1.0"), "SybedorDev.Hub", null));
                Click(Heading(w, "Update to 1.1.0"), "Update");
                Assert.Equal("Updated · 1.1.0", Heading(w, "SolvaRo is ready").Eyebrow);
                // old holds whether the app was running after the first install; both that and the
                // state after the update must be true.
                Assert.True(old && Hub.IsRunning);
                Assert.Equal("1.1.0", Hub.InstalledVersion);
            }
        }

        [Fact]
        public void SameVersionOffersReinstallAndAnOlderFeedSaysNewerIsInstalled()
        {
            using (var box = new Sandbox())
            {
                var older = box.Pack("1.0.0");
                var same = box.Pack("1.1.0");
                // With 1.1.0 installed, the same feed matches exactly and the 1.0.0 feed is older.
                Assert.True(new InstallJob(Release.Fetch(same, "SybedorDev.Hub"), Hub).Run().Ok);
                Assert.Equal("SolvaRo 1.1.0", Heading(box.Show(new InstallFlow(same, "SybedorDev.Hub", null)), "Already installed").Eyebrow);

                var w = box.Show(new InstallFlow(older, "SybedorDev.Hub", null));
                // The older feed offers a downgrade under its own version, and clicking it must
                // leave 1.0.0 installed.
                Click(Heading(w, "A newer one is installed"), "Reinstall 1.0.0");
                Assert.Equal("Reinstalled · 1.0.0", Heading(w, "SolvaRo is ready").Eyebrow);
                Assert.Equal("1.0.0", Hub.InstalledVersion);
            }
        }

        [Fact]
        public void FailedInstallShowsVelopacksErrorAndItsLogAndTriesTheSameAgain()
        {
            using (var box = new Sandbox())
            {
                // A setup that carries no package: the Velopack stand-in stops with an [ERROR] line.
                var feed = box.Pack("1.0.0");
                // The feed's address is a file URI, so its local path is the JSON file, which is
                // edited in place.
                var json = new Uri(feed).LocalPath;
                // Swaps the setup's file name in the feed for the address of the Update.exe built
                // under Stubs, so the install runs an executable that carries no package.
                File.WriteAllText(json, File.ReadAllText(json).Replace("SybedorDev.Hub-Setup.exe", new Uri(Path.Combine(Stubs, "Velopack", "bin", "Debug", "net48", "Update.exe")).AbsoluteUri));
                var w = box.Show(new InstallFlow(feed, "SybedorDev.Hub", null));
                var failed = Heading(w, "Couldn’t install");
                Assert.Equal("This setup carries no package.", failed.Body);
                Assert.Contains("[ERROR] This setup carries no package.", File.ReadAllText(InstallLog(failed)));

                Click(failed, "Try again");
                // Try again first returns to the splash with a job running and the installing
                // status, then fails the same way because the feed is unchanged.
                Assert.Equal("Installing SolvaRo", Until(w, v => v.Splash && v.Job != null).Status);
                Heading(w, "Couldn’t install");
            }
        }

        /// <summary>
        /// Requires a link on the failed page, then takes the newest install-*.log under this
        /// process's own temp folder, since the flow runs here and box.Temp is given only to child
        /// processes.
        /// </summary>
        private static string InstallLog(View failed)
        {
            Assert.NotNull(failed.Link);
            return Directory.GetFiles(Path.Combine(Path.GetTempPath(), "SolleMex"), "install-*.log").OrderBy(File.GetLastWriteTimeUtc).Last();
        }

        [Fact]
        public void UninstallAsksThenRemovesWhatIsInstalled()
        {
            using (var box = new Sandbox())
            {
                // With false the flow asks before removing; nothing is installed yet, so
                // confirming fails with the missing uninstaller message that names the root.
                var w = box.Show(new RemoveFlow(Hub, false));
                Click(Heading(w, "Remove SolvaRo?"), "Remove");
                Assert.Equal("SolvaRo's uninstaller is missing from " + Hub.Root + ".", Heading(w, "Couldn’t remove it").Body);

                Assert.True(new InstallJob(Release.Fetch(box.Pack("1.0.0"), "SybedorDev.Hub"), Hub).Run().Ok);
                // With true the question is skipped and removal starts at once.
                var confirmed = box.Show(new RemoveFlow(Hub, true));
                Heading(confirmed, "SolvaRo is removed");
                Assert.False(Hub.IsRunning);
                Assert.False(Directory.Exists(Hub.Root));
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SybedorDev.Hub"));
            }
        }

        [Fact]
        public void SilentInstallsOrLeavesALineAndCleansUpOldUninstallCopies()
        {
            using (var box = new Sandbox())
            {
                // An old uninstall-* folder in the child's TMPDIR, which must be gone even after a
                // failed run.
                var leftover = Directory.CreateDirectory(Path.Combine(box.Temp, "SolleMex", "uninstall-1a2b3c4d")).FullName;
                // Silent mode reports the unreachable feed with exit code 1 and a line in
                // silent.log.
                Assert.Equal(1, box.Setup(null, "--silent", "--feed", "file:///nowhere/feed.json").code);
                Assert.Contains("Couldn’t reach the download server", File.ReadAllText(Path.Combine(box.Temp, "SolleMex", "silent.log")));
                Assert.False(Directory.Exists(leftover));

                Assert.Equal(0, box.Setup(null, "--silent", "--feed", box.Pack("1.0.0")).code);
                Assert.Equal("1.0.0", Hub.InstalledVersion);
                Assert.True(Hub.IsRunning);
            }
        }

        [Fact]
        public void ModuleSetupDoesNothingSilentlyWhereTheHubIs()
        {
            using (var box = new Sandbox())
            {
                var edition = Path.Combine(box.Dir, "edition.json");
                // The child gets this file through SOLVARO_SETUP_EDITION, which makes it the
                // ImagePoster module's setup.
                File.WriteAllText(edition, "{\"id\": \"imageposter\", \"stem\": \"ImagePoster\", \"name\": \"ImagePoster\", \"accent\": \"#4FA3FF\"}");
                var module = new Target("SybedorDev.Module.ImagePoster", "SolvaRo.exe");
                var feed = box.Pack("1.0.0", module.AppId);
                Assert.Equal(0, box.Setup(edition, "--silent", "--feed", feed).code);
                Assert.Equal("1.0.0", module.InstalledVersion);

                // Removes the module, then puts an empty hub executable under Hub.Current; the
                // module setup then exits 0 without installing anything.
                Directory.Delete(module.Root, true);
                Directory.CreateDirectory(Hub.Current);
                File.WriteAllText(Hub.AppExe, "");
                Assert.Equal(0, box.Setup(edition, "--silent", "--feed", feed).code);
                Assert.False(Directory.Exists(module.Root));
            }
        }

        [Fact]
        public void ShotWritesEveryPageOrSaysWhyNot()
        {
            using (var box = new Sandbox())
            {
                var dir = Path.Combine(box.Dir, "shots");
                Assert.Equal(0, box.Setup(null, "--shot", dir, "--scale", "1").code);
                // Exactly these five pages and no other files, compared in name order.
                Assert.Equal(new[] { "done", "failed", "remove", "splash", "update" }, Directory.GetFiles(dir).Select(Path.GetFileNameWithoutExtension).OrderBy(f => f));
                using (var png = System.Drawing.Image.FromFile(Path.Combine(dir, "update.png"))) Assert.Equal(Scene.Width, png.Width);

                // A plain file where a folder is needed means the shots folder can't be created,
                // so the run must exit 1 and say why.
                File.WriteAllText(Path.Combine(box.Dir, "file"), "");
                var r = box.Setup(null, "--shot", Path.Combine(box.Dir, "file", "shots"));
                Assert.Equal(1, r.code);
                Assert.Contains("Couldn't write the screenshots", r.output);
            }
        }
    }
}
