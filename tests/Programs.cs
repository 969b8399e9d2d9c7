using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

internal static class Programs
{
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    // A closed port on this machine, so that no run reaches the publisher's update server.
    internal const string NoServer = "http://127.0.0.1:9/";

    internal static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "garronia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Setup's install folder for a user whose home is the given folder.
    internal static string InstallRoot(string home)
    {
        return Path.Combine(home, "data", "GarroNia", "GamingLauncher");
    }

    // Runs a built program with the user's data folder and Mono's registry under home.
    internal static int Run(string exe, string args, string home, string updateBase = NoServer)
    {
        ProcessStartInfo info = new ProcessStartInfo(exe, args) { UseShellExecute = false };
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
        info.EnvironmentVariables["HOME"] = home;
        info.EnvironmentVariables["GARRONIA_UPDATE_BASE"] = updateBase;
        using (Process p = Process.Start(info))
        {
            Assert.True(p.WaitForExit(120000), exe + " did not finish");
            return p.ExitCode;
        }
    }

    internal static void Until(Func<bool> condition, int seconds)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(50);
        }
    }
}
