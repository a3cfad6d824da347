using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SolvaRo.Setup.Ui;

namespace SolvaRo.Setup
{
    /// <summary>
    /// edition.json decides which product this setup installs. Without the file it is the hub's setup; with it,
    /// it installs the single module the file describes.
    /// </summary>
    internal static class Edition
    {
        public const string AppIdPrefix = "SybedorDev.Module.";
        private const string StoreFamilyPrefix = "Galvovel.SolvaRo_";

        /// <summary>
        /// A module edition is whatever edition.json exists; no file, or one that could not be
        /// read, means the hub's setup.
        /// </summary>
        public static bool IsSingle => Json != null;

        /// <summary>The edition id, such as 'imageposter'.</summary>
        public static string Id => Value("id");

        public static string Stem => Value("stem");

        /// <summary>The display name, such as 'ImagePoster'.</summary>
        public static string Name => Value("name") ?? (Id + " Module");

        /// <summary>The exe inside the package.</summary>
        public static string Exe => Value("exe") ?? "SolvaRo.exe";

        /// <summary>Where this edition installs: under its own AppId, never over the hub.</summary>
        public static string AppId => AppIdPrefix + Stem;

        /// <summary>The feed this edition's setup reads its release from.</summary>
        public static string Feed => "https://qaemdev.example/downloads/" + Stem + "-module-setup.json";

        /// <summary>The title, such as 'ImagePoster Setup'.</summary>
        public static string SetupTitle => Name + " Setup";

        public static Color Accent => Parse(Value("accent"));

        /// <summary>What this edition is called to the user.</summary>
        public static string AppName => IsSingle ? Name : "SolvaRo";

        /// <summary>
        /// Read once when the class is first touched, so every property sees the same text for the
        /// life of the process.
        /// </summary>
        private static readonly string Json = Read();

        /// <summary>From the file an environment variable names, else from the embedded resource.</summary>
        static string Read()
        {
            // Any failure reading either source falls back to null, which makes this the hub's
            // setup rather than stopping it.
            try
            {
                // A file named here wins over the embedded resource; a name that points nowhere is
                // ignored, not an error.
                var given = Environment.GetEnvironmentVariable("SOLVARO_SETUP_EDITION");
                if (!string.IsNullOrEmpty(given) && File.Exists(given))
                    return File.ReadAllText(given, Encoding.UTF8);
                using (var s = typeof(Edition).Assembly.GetManifestResourceStream("edition.json"))
                {
                    if (s == null) return null;
                    using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            catch { return null; }
        }

        private static string Value(string key)
        {
            if (Json == null) return null;
            // A flat match on "key": "value" strings only; escaped quotes, numbers and nesting are
            // not understood.
            var m = Regex.Match(Json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
            // An empty string counts as absent, so the ?? fallbacks on Name and Exe also cover "".
            return m.Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : null;
        }

        private static Color Parse(string hex)
        {
            // Only the exact form #RRGGBB is taken; anything else, or a missing key, falls back to
            // amber.
            try { if (hex != null && Regex.IsMatch(hex, "^#[0-9a-fA-F]{6}$")) return Theme.Hex(Convert.ToInt32(hex.Substring(1), 16)); }
            catch { }
            return Theme.Amber;
        }

        /// <summary>
        /// Whether the hub is there for a module to live in: installed, present on disk, installed from the store,
        /// or running.
        /// </summary>
        public static bool HubPresent()
        {
            try
            {
                // Checked cheapest first; each later probe covers a hub that the earlier ones
                // cannot see.
                var hub = new Target("SybedorDev.Hub", "SolvaRo.exe");
                if (hub.InstalledVersion != null) return true;
                if (File.Exists(hub.AppExe)) return true;
                var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
                try { if (Directory.Exists(packages) && Directory.EnumerateDirectories(packages, StoreFamilyPrefix + "*").Any()) return true; }
                catch { }
                Mutex probe;
                // The app's named mutex exists only while an instance runs, so opening it proves
                // one is running; being denied it proves the same, as for a hub that runs elevated.
                try { if (Mutex.TryOpenExisting("Local\\SolvaRo.App", out probe)) { probe.Dispose(); return true; } }
                catch (UnauthorizedAccessException) { return true; }
            }
            catch { }
            return false;
        }
    }
}
