// Stand-in: the publisher's update worker, Updater.exe, which is not part of this project, written
// from its callers. Launcher.exe probes it with --worker-probe and runs it with --check-only or with no
// argument, the install folder being its working directory; it then installs the placeholder
// application that it carries in the layout that Setup checks, and without --check-only starts it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using Microsoft.Win32;

internal static class Worker
{
    private static void Status(string phase, long received, long total)
    {
        // The same fields that Setup's progress timer reads.
        File.WriteAllText("update-status.json", new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "phase", phase }, { "received", received }, { "total", total } }));
    }

    private static int Main(string[] args)
    {
        if (Array.IndexOf(args, "--worker-probe") >= 0) return 0;
        byte[] app;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("GarroNia.GamingLauncher"))
        using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); app = m.ToArray(); }

        Directory.CreateDirectory("versions");
        string temp = Path.Combine("versions", "GarroNia.GamingLauncher." + Guid.NewGuid().ToString("N") + ".tmp");
        using (FileStream f = new FileStream(temp, FileMode.CreateNew))
        {
            for (int at = 0; at < app.Length; at += 4096)
            {
                f.Write(app, at, Math.Min(4096, app.Length - at));
                Status("downloading", Math.Min(at + 4096, app.Length), app.Length);
            }
        }
        Status("verifying", app.Length, app.Length);
        string v = FileVersionInfo.GetVersionInfo(temp).FileVersion;

        Status("preparing", app.Length, app.Length);
        string exe = Path.Combine("versions", v, "GarroNia.GamingLauncher.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        if (File.Exists(exe)) File.Delete(exe);
        File.Move(temp, exe);
        // Placeholder: nothing in this project runs the uninstaller.
        File.WriteAllBytes("Uninstall.exe", new byte[0]);
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarroNiaGamingLauncher"))
            k.SetValue("DisplayVersion", v);
        // current.txt comes last: Setup takes it as the sign that the install is complete.
        File.WriteAllText("current.txt", v);
        File.AppendAllText("update.log", DateTime.UtcNow.ToString("o") + " Updater " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion + ": installed " + v + Environment.NewLine);

        if (Array.IndexOf(args, "--check-only") < 0)
            Process.Start(new ProcessStartInfo(Path.GetFullPath(exe)) { WorkingDirectory = Path.GetFullPath(Path.GetDirectoryName(exe)), UseShellExecute = false });
        return 0;
    }
}
