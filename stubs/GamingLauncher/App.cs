// Stand-in: a placeholder for the gaming launcher application itself, which is not part of this
// project. The stand-in worker carries it and installs it as versions/<v>/GarroNia.GamingLauncher.exe;
// it only shows a plain window whose title names it and its version.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

internal static class App
{
    [STAThread]
    private static void Main()
    {
        string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        Application.Run(new Form { Text = "GarroNia Gaming Launcher " + version });
    }
}
