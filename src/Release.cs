using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SolvaRo.Setup
{
    /// <summary>
    /// The newest release, as the feed describes it: a flat JSON file, read the way Edition reads edition.json.
    /// Its addresses may be relative to the feed's own; http(s) and file:// both work.
    /// </summary>
    sealed class Release
    {
        private Uri _package;
        private Uri _setup;

        public string AppId { get; private set; }
        public string Version { get; private set; }
        public string Title { get; private set; }
        public string MainExe { get; private set; }
        public long PackageBytes { get; private set; }
        public long AppBytes { get; private set; }
        /// <summary>
        /// Escapes are undone first, so "%20" in the address comes out as a space in the name.
        /// </summary>
        public string PackageFile => Path.GetFileName(Uri.UnescapeDataString(_package.AbsolutePath));

        public static Release Fetch(string feed, string appId)
        {
            string json;
            Uri at;
            // Constructing the Uri is inside the try, so a malformed feed string is also reported
            // as an unreachable server.
            try
            {
                at = new Uri(feed);
                using (var r = WebRequest.Create(at).GetResponse())
                using (var s = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) json = s.ReadToEnd();
            }
            catch
            {
                throw new SetupException("Couldn’t reach the download server. Check your internet connection, then try again.");
            }

            var version = Value(json, "version");
            var package = Value(json, "package");
            var setup = Value(json, "setup");
            // Only these three are required; a missing title or exe falls back to the Edition's.
            if (version == null || package == null || setup == null)
                throw new SetupException("The download server sent something that isn’t a release. Try again later.");

            long packageBytes, appBytes;
            // A missing or non-numeric size is left at 0.
            long.TryParse(Value(json, "packageBytes"), out packageBytes);
            long.TryParse(Value(json, "appBytes"), out appBytes);
            return new Release
            {
                AppId = appId,
                Version = version,
                Title = Value(json, "title") ?? Edition.AppName,
                MainExe = Value(json, "exe") ?? Edition.Exe,
                PackageBytes = packageBytes,
                AppBytes = appBytes,
                _package = new Uri(at, package),
                _setup = new Uri(at, setup),
            };
        }

        public void DownloadPackage(string path, Action<double> fraction) => Download(_package, path, fraction);

        public void DownloadSetup(string path, Action<double> fraction) => Download(_setup, path, fraction);

        /// <summary>Writes the file as it arrives, telling how much of it is there, 0 to 1.</summary>
        private static void Download(Uri from, string path, Action<double> fraction)
        {
            try
            {
                using (var r = WebRequest.Create(from).GetResponse())
                using (var s = r.GetResponseStream())
                using (var f = File.Create(path))
                {
                    var total = r.ContentLength;
                    var buf = new byte[81920];
                    long done = 0;
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        f.Write(buf, 0, n);
                        done += n;
                        // ContentLength is -1 when the server gives none; then nothing is reported
                        // until the end. Min keeps an oversized body from passing 1.
                        if (total > 0) fraction(Math.Min(1, (double)done / total));
                    }
                }
                // Reported even when the length was unknown, so the bar always ends full.
                fraction(1);
            }
            catch
            {
                // A failure writing the file reads the same as a network one; path may hold part
                // of the file.
                throw new SetupException("The download stopped part-way. Check your internet connection, then try again.");
            }
        }

        /// <summary>A flat match on "key": "value" or "key": number; nesting and escaped quotes are not understood.</summary>
        private static string Value(string json, string key)
        {
            // The first match anywhere wins, inside nested objects too; only unsigned integers
            // count as numbers.
            var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(?:\"([^\"]*)\"|(\\d+))");
            var v = m.Groups[1].Value + m.Groups[2].Value;
            // A quoted empty string gives null, the same as an absent key.
            return m.Success && v.Length > 0 ? v : null;
        }
    }
}
