// Stand-in for Velopack's Update.exe and one-file Setup.exe, which can't be had here (they are Windows
// binaries). Built as Update.exe; stubs/pack.py appends a release's package to it to make that release's
// Setup.exe. It does the work for real, on this machine: unpacks, copies and removes the app's files under
// %LocalAppData%\<package id>, runs the app's hooks and keeps its uninstall entry in the registry, logging
// each step to the --log file as it goes, and an [ERROR] line and a non-zero exit when one fails.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

static class Velopack
{
    /// <summary>A Setup.exe ends with its package, the package's length (8 bytes) and this.</summary>
    const string Magic = "VPKSETUP";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    static StreamWriter _log;

    static int Main(string[] args)
    {
        var i = Array.IndexOf(args, "--log");
        var log = i >= 0 && i + 1 < args.Length ? args[i + 1] : Path.Combine(Path.GetTempPath(), "velopack.log");
        using (_log = new StreamWriter(new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true })
        {
            try
            {
                var self = typeof(Velopack).Assembly.Location;
                var root = Path.GetDirectoryName(self);
                i = Array.IndexOf(args, "--package");
                if (args.FirstOrDefault() == "apply") Apply(root, args[i + 1]);
                else if (args.FirstOrDefault() == "uninstall") Uninstall(root);
                else Install(self);
                return 0;
            }
            catch (Exception e)
            {
                Log("[ERROR] " + e.Message);
                return 1;
            }
        }
    }

    static void Install(string self)
    {
        var all = File.ReadAllBytes(self);
        if (all.Length < 16 || Encoding.ASCII.GetString(all, all.Length - 8, 8) != Magic)
            throw new InvalidDataException("This setup carries no package.");
        var length = (int)BitConverter.ToInt64(all, all.Length - 16);
        var start = all.Length - 16 - length;

        Log("Checking for pre-requisites");
        using (var zip = new ZipArchive(new MemoryStream(all, start, length)))
        {
            var spec = Nuspec(zip);
            string id = Tag(spec, "id"), version = Tag(spec, "version");
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), id);
            var current = Path.Combine(root, "current");

            Log("Preparing and cleaning install folder " + root);
            Delete(current);
            Delete(Path.Combine(root, "packages"));
            Log("Starting installation");
            Directory.CreateDirectory(Path.Combine(root, "packages"));
            using (var f = File.Create(Path.Combine(root, "Update.exe"))) f.Write(all, 0, start);

            var nupkg = Path.Combine(root, "packages", id + "-" + version + "-full.nupkg");
            Log("Copying nupkg to " + nupkg);
            using (var f = File.Create(nupkg))
                for (var at = start; at < start + length; at += 65536) { f.Write(all, at, Math.Min(65536, start + length - at)); f.Flush(); }

            Log("Extracting app files to " + current);
            Extract(zip, current, spec);
            // This stub makes no shortcuts; Velopack's setup adds Desktop and Start Menu ones by
            // default.
            Hook(current, spec, "--veloapp-install " + version);

            // Only three values are written here; Velopack's own entry also carries install
            // location, icon and publisher.
            Log("Writing uninstall registry key");
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey + id))
            {
                key.SetValue("DisplayName", Tag(spec, "title") ?? id);
                key.SetValue("DisplayVersion", version);
                key.SetValue("UninstallString", "\"" + Path.Combine(root, "Update.exe") + "\" uninstall");
            }
            Log("Installation completed successfully");
        }
    }

    static void Apply(string root, string package)
    {
        Log("Checking for pre-requisites for " + package);
        using (var zip = ZipFile.OpenRead(package))
        {
            var spec = Nuspec(zip);
            var current = Path.Combine(root, "current");
            var staging = Path.Combine(root, "packages", "VelopackTemp");
            var backup = Path.Combine(root, "current-backup");

            Delete(staging);
            Log("Extracting app files to " + staging);
            Extract(zip, staging, spec);
            var old = Path.Combine(current, "sq.version");
            if (File.Exists(old)) Hook(current, File.ReadAllText(old), "--veloapp-obsolete");

            Log("Backing up current to " + backup);
            Delete(backup);
            if (Directory.Exists(current)) Directory.Move(current, backup);
            Log("Replacing current with " + staging);
            Directory.Move(staging, current);

            Log("Updating uninstall registry key");
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey + Path.GetFileName(root)))
                key.SetValue("DisplayVersion", Tag(spec, "version"));
            Hook(current, spec, "--veloapp-updated " + Tag(spec, "version"));
            Delete(backup);
            Log("Package applied successfully");
        }
    }

    static void Uninstall(string root)
    {
        var current = Path.Combine(root, "current");
        var spec = Path.Combine(current, "sq.version");
        if (File.Exists(spec)) Hook(current, File.ReadAllText(spec), "--veloapp-uninstall");
        Log("Removing directory " + root);
        Directory.Delete(root, true);
        Log("Removing uninstall registry key");
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + Path.GetFileName(root), false);
        Log("Finished successfully");
    }

    static string Nuspec(ZipArchive zip)
    {
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase));
        if (entry == null) throw new InvalidDataException("The package has no nuspec.");
        using (var r = new StreamReader(entry.Open())) return r.ReadToEnd();
    }

    static string Tag(string xml, string name)
    {
        var m = Regex.Match(xml, "<" + name + ">([^<]*)</" + name + ">");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>The package's lib\app\ folder into dir, with the nuspec kept beside it as sq.version.</summary>
    static void Extract(ZipArchive zip, string dir, string spec)
    {
        Directory.CreateDirectory(dir);
        foreach (var e in zip.Entries.Where(e => e.FullName.StartsWith("lib/app/") && e.Name.Length > 0))
        {
            var path = Path.Combine(dir, e.FullName.Substring("lib/app/".Length));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            e.ExtractToFile(path, true);
        }
        File.WriteAllText(Path.Combine(dir, "sq.version"), spec);
        // Zip keeps no Unix modes: the app is marked runnable again.
        chmod(Path.Combine(dir, Tag(spec, "mainExe")), Convert.ToUInt32("755", 8));
    }

    static void Hook(string dir, string spec, string args)
    {
        var exe = Path.Combine(dir, Tag(spec, "mainExe") ?? "");
        if (!File.Exists(exe)) return;
        Log("Running " + args + " hook on " + exe);
        using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = dir }))
            if (!p.WaitForExit(30000)) throw new TimeoutException("The app's " + args + " hook did not return.");
        Log("Hook executed successfully");
    }

    static void Delete(string dir)
    {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    static void Log(string line) => _log.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, line.StartsWith("[") ? line : "[INFO] " + line);

    [DllImport("libc")]
    static extern int chmod(string path, uint mode);
}
