using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace SolvaRo.Setup.Ui
{
    /// <summary>One picture of each kind of page, painted off screen by the window's own paint code.</summary>
    internal static class Shots
    {
        /// <summary>
        /// Returns the process's exit code: 0 once every picture is written, 1 after any failure,
        /// with the reason on stderr.
        /// </summary>
        public static int Render(string dir, float scale)
        {
            var name = Edition.AppName;
            // Fixed sample texts; progress and step only show on the splash.
            var pages = new (string file, View view, double progress, string step)[]
            {
                ("splash", new View { Splash = true, Status = "Installing " + name, Version = "1.2.0" }, 0.46, "Copying files"),
                ("update", new View
                {
                    Eyebrow = "Installed: 1.1.0", Heading = "Update to 1.2.0", Body = "Your modules and settings stay as they are.",
                    Buttons = { new ButtonSpec("Open", ButtonStyle.Outline, null), new ButtonSpec("Update", ButtonStyle.Primary, null, true) },
                }, 0, ""),
                ("done", new View
                {
                    Eyebrow = "Installed · 1.2.0", Dot = Theme.Green, Heading = name + " is ready",
                    Body = "It runs in the tray and starts with Windows. Open it to add the modules your widgets use.",
                    Buttons = { new ButtonSpec("Close", ButtonStyle.Outline, null), new ButtonSpec("Open " + name, ButtonStyle.Primary, null, true) },
                }, 0, ""),
                ("failed", new View
                {
                    Eyebrow = "Setup stopped", Dot = Theme.Red, Heading = "Couldn’t install",
                    Body = "Something on this PC, most likely your antivirus, blocked " + name + "'s files. Allow " + name + " in your antivirus, then try again.",
                    Link = new ButtonSpec("Open setup log", ButtonStyle.Link, null),
                    Buttons = { new ButtonSpec("Close", ButtonStyle.Outline, null), new ButtonSpec("Try again", ButtonStyle.Primary, null, true) },
                }, 0, ""),
                ("remove", new View
                {
                    Eyebrow = "Uninstall", Heading = "Remove " + name + "?",
                    Body = "Every module stops and is removed, and the widgets that use them stop working until you install it again.",
                    Buttons = { new ButtonSpec("Cancel", ButtonStyle.Outline, null), new ButtonSpec("Remove", ButtonStyle.Danger, null, true) },
                }, 0, ""),
            };
            try
            {
                Directory.CreateDirectory(dir);
                foreach (var page in pages)
                    using (var bmp = new Bitmap((int)Math.Ceiling(Scene.Width * scale), (int)Math.Ceiling(Scene.Height * scale)))
                    {
                        using (var g = Graphics.FromImage(bmp))
                            SetupWindow.Draw(g, scale, page.view, new Scene.State { Progress = page.progress, Step = page.step }, -1, -1, -1, null);
                        // Files are named after each page, so a second run replaces the first
                        // run's pictures.
                        bmp.Save(Path.Combine(dir, page.file + ".png"), ImageFormat.Png);
                    }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Couldn't write the screenshots to " + dir + ": " + e.Message);
                return 1;
            }
        }
    }
}
