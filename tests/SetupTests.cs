/*
 * Runs Setup.exe's install end to end in two ways: silently as a separate process with
 * --install-only, and once through its window, loaded into this process and driven by button
 * clicks. Each test gives Setup a fresh home folder, and Programs.InstallRoot names where the
 * install lands under it. The tests check what Setup leaves there: current.txt naming the version,
 * the versioned application, Launcher.exe, the seed worker and lines in update.log. The window
 * test also holds the host mutex to force one failure before letting the install succeed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class SetupTests
{
    private static readonly string SetupExe = Path.Combine(Programs.Bin, "Setup.exe");

    [Fact]
    public void SilentInstallLeavesTheApplicationAndAgainMigratesTheHost()
    {
        string home = Programs.NewFolder(), root = Programs.InstallRoot(home);
        Assert.Equal(0, Programs.Run(SetupExe, "--install-only", home));
        string v = File.ReadAllText(Path.Combine(root, "current.txt"));
        string app = Path.Combine(root, "versions", v, "GarroNia.GamingLauncher.exe");
        // The application's own file version must match the version folder that current.txt names.
        Assert.Equal(v, FileVersionInfo.GetVersionInfo(app).FileVersion);
        Assert.True(File.Exists(Path.Combine(root, "Launcher.exe")));
        Assert.True(File.Exists(Path.Combine(root, "updaters", "1.0.0.0", "Updater.exe")));
        Assert.True(File.Exists(Path.Combine(root, "updaters", "1.0.0.0", "manifest.json")));
        Assert.Contains("Installation completed " + v, File.ReadAllText(Path.Combine(root, "update.log")));

        // A second silent install over the first must keep one backup of the old Launcher.exe and
        // log the host migration.
        Assert.Equal(0, Programs.Run(SetupExe, "--install-only", home));
        Assert.Single(Directory.GetFiles(root, "Launcher.previous.*.exe"));
        Assert.Contains("Host migrated to 2.1.0.0", File.ReadAllText(Path.Combine(root, "update.log")));
    }

    [Fact]
    public void SilentInstallRefusesALinkedInstallFolder()
    {
        string home = Programs.NewFolder(), root = Programs.InstallRoot(home), elsewhere = Programs.NewFolder();
        // Only the parent is created, so ln can make the install folder itself a symbolic link.
        Directory.CreateDirectory(Path.GetDirectoryName(root));
        using (Process ln = Process.Start("ln", "-s \"" + elsewhere + "\" \"" + root + "\""))
        {
            ln.WaitForExit();
            Assert.Equal(0, ln.ExitCode);
        }
        // Setup exits 1 on the linked folder, its log read through the link must say why, and no
        // Launcher.exe may appear.
        Assert.Equal(1, Programs.Run(SetupExe, "--install-only", home));
        Assert.Contains("A pasta de instalacao e uma ligacao.", File.ReadAllText(Path.Combine(root, "update.log")));
        Assert.False(File.Exists(Path.Combine(root, "Launcher.exe")));
    }

    // The window is driven in this process, as a user would click it; Setup reads the data folder
    // once, so this is the one test here that runs Setup in-process. Mono's registry here is under the
    // test run's own HOME (Tests.csproj).
    [Fact]
    public void InstallWindowShowsProgressAndFailureThenInstallsAndOpensTheLauncher()
    {
        string home = Programs.NewFolder(), root = Programs.InstallRoot(home);
        // Set in this process before Setup loads, because Setup reads the data folder once and
        // runs in-process here; NoServer keeps it from reaching any update server.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        Environment.SetEnvironmentVariable("GARRONIA_UPDATE_BASE", Programs.NoServer);
        Directory.CreateDirectory(root);
        // A status of 30 of 120 bytes received should show as 25% when the first click starts.
        File.WriteAllText(Path.Combine(root, "update-status.json"), "{\"phase\":\"downloading\",\"received\":30,\"total\":120}");

        // Main is private and static, so it is fetched by reflection from the loaded Setup.exe.
        MethodInfo main = Assembly.LoadFrom(SetupExe).GetType("Setup").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        int result = -1;
        // Windows Forms needs an STA thread, and as a background thread it cannot keep the test
        // process alive if the window never closes.
        Thread ui = new Thread(() => result = (int)main.Invoke(null, new object[] { new string[0] }));
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        Form form = null;
        // Waits up to 60 seconds for Setup's form to have a created handle, which Invoke needs.
        Programs.Until(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null && form.IsHandleCreated, 60);
        // Each read goes through Invoke, so control properties are read on the window's own
        // thread.
        Func<Func<string>, string> read = f => (string)form.Invoke(f);
        // Single fails the test unless exactly one control has this text.
        Control install = (Control)form.Invoke((Func<Control>)(() => form.Controls.Cast<Control>().Single(c => c.Text == "INSTALAR")));
        Control status = (Control)form.Invoke((Func<Control>)(() => form.Controls.Cast<Control>().Single(c => c.Text.StartsWith("Pronto para instalar"))));
        Action click = () => form.Invoke((Action)(() => ((Button)install).PerformClick()));

        // The mutex is created already owned, and while it is held the test expects the click to
        // show progress from the status file and then offer a retry.
        using (Mutex host = new Mutex(true, "Local\\GarroNiaGamingLauncher-Host-v2"))
        {
            click();
            Programs.Until(() => read(() => status.Text) == "A descarregar a versão oficial... 25%", 10);
            Programs.Until(() => read(() => install.Text) == "TENTAR DE NOVO", 10);
            Assert.Equal("Fecha o Launcher e tenta novamente.", read(() => status.Text));
            // The owned mutex is released before disposal, so the next click's install can
            // proceed.
            host.ReleaseMutex();
        }

        click();
        // The real install gets up to 120 seconds before the button must offer to open the
        // launcher.
        Programs.Until(() => read(() => install.Text) == "ABRIR LAUNCHER", 120);
        string v = File.ReadAllText(Path.Combine(root, "current.txt"));
        Assert.Equal("Instalação concluída. Versão " + v + " pronta.", read(() => status.Text));

        // The third click opens the application and ends Main, which must return 0 on its thread.
        click();
        Assert.True(ui.Join(60000));
        Assert.Equal(0, result);
        string app = Path.Combine(root, "versions", v, "GarroNia.GamingLauncher.exe");
        Process started = null;
        // The opened application runs as its own process, so it is found through /proc and killed
        // before the test ends.
        Programs.Until(() => (started = Running(app)) != null, 60);
        started.Kill();
    }

    // The process whose command line names the given program, if one runs.
    private static Process Running(string program)
    {
        // Each numeric entry of /proc is a process whose cmdline holds its arguments separated by
        // null characters, so a substring test on the path still matches.
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            int pid;
            if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
            // A process can end between listing and reading: reading its cmdline then throws
            // IOException, and GetProcessById throws ArgumentException, and both skip it.
            try { if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(program)) return Process.GetProcessById(pid); }
            catch (IOException) { }
            catch (ArgumentException) { }
        }
        return null;
    }
}
