using System;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace SolvaRo.Setup.Ui
{
    internal enum ButtonStyle
    {
        Primary,
        Outline,
        Danger,
        Link,
        Close,
    }

    /// <summary>What the window shows, page after page; the window starts it once it is on screen.</summary>
    internal abstract class Flow
    {
        protected SetupWindow Window { get; private set; }

        internal void Begin(SetupWindow window)
        {
            Window = window;
            Start();
        }

        protected abstract void Start();

        protected ButtonSpec CloseButton(ButtonStyle style, bool isDefault = false)
            => new ButtonSpec("Close", style, () => Window.Close(), isDefault);

        /// <summary>The failure page of every flow: what went wrong, its log, and Try again.</summary>
        protected View Failed(string eyebrow, string heading, JobResult r, Action retry, bool offline = false)
        {
            return new View
            {
                Eyebrow = eyebrow,
                Dot = Theme.Red,
                Heading = heading,
                Body = r.Error,
                Link = r.Log != null ? new ButtonSpec("Open setup log", ButtonStyle.Link, () => OpenLog(r.Log)) : null,
                Buttons =
                {
                    (offline ? OfflineButton() : null) ?? CloseButton(ButtonStyle.Outline),
                    new ButtonSpec("Try again", ButtonStyle.Primary, retry, true),
                },
            };
        }

        /// <summary>With no network on this PC, a way to the network settings; else null.</summary>
        protected ButtonSpec OfflineButton()
        {
            if (NetworkInterface.GetIsNetworkAvailable()) return null;
            return new ButtonSpec("Network settings", ButtonStyle.Outline, () => Shell("ms-settings:network-status"));
        }

        protected static void OpenLog(string path) => Shell(path);

        /// <summary>Opens a file or an address the way Explorer would; a failure leaves the page as it is.</summary>
        private static void Shell(string what)
        {
            try { Process.Start(new ProcessStartInfo(what) { UseShellExecute = true })?.Dispose(); }
            catch { }
        }
    }
}
