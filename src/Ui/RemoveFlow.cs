/*
 * Removes the installed target. If the flow is already confirmed, Start runs the removal at once.
 * Otherwise it asks first, with Cancel closing the window and Remove calling Run. Run shows a
 * progress splash bound to a new RemoveJob, awaits it through Window.RunJob, pauses briefly, then
 * shows the removed page or Failed with Run as its retry.
 */
using System.Threading.Tasks;

namespace SolvaRo.Setup.Ui
{
    internal sealed class RemoveFlow : Flow
    {
        private readonly Target _target;
        /// <summary>
        /// When true, Start skips the confirmation page.
        /// </summary>
        private readonly bool _confirmed;

        public RemoveFlow(Target target, bool confirmed)
        {
            _target = target;
            _confirmed = confirmed;
        }

        protected override void Start()
        {
            if (_confirmed) { Run(); return; }

            Window.ShowView(new View
            {
                Eyebrow = "Uninstall",
                Heading = "Remove " + Edition.AppName + "?",
                Body = Edition.IsSingle
                    ? "It stops, and the widgets that use it stop working until you install it again. Your settings stay on this PC."
                    : "Every module stops and is removed, and the widgets that use them stop working until you install SolvaRo again. Your settings stay on this PC.",
                Buttons =
                {
                    new ButtonSpec("Cancel", ButtonStyle.Outline, Window.Close),
                    new ButtonSpec("Remove", ButtonStyle.Danger, Run, true),
                },
            });
        }

        private async void Run()
        {
            var job = new RemoveJob(_target);
            // Version is read from the target before the job runs, so the splash shows the version
            // being removed.
            Window.ShowView(new View { Splash = true, Job = job, Status = "Removing " + Edition.AppName, Version = _target.InstalledVersion });

            var r = await Window.RunJob(job);
            // The same pause as an install: 500 ms after success and 150 ms after failure.
            await Task.Delay(r.Ok ? 500 : 150);

            Window.ShowView(r.Ok
                ? new View
                {
                    Eyebrow = "Uninstalled",
                    Dot = Theme.Dim,
                    Heading = Edition.AppName + " is removed",
                    Body = "Your settings stay on this PC, in case you install it again.",
                    Buttons = { CloseButton(ButtonStyle.Primary, true) },
                }
                : Failed("Uninstall stopped", "Couldn’t remove it", r, Run));
        }
    }
}
