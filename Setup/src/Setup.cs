/*
 * Installs a launcher executable for the current Windows user, then runs it to download and
 * register the application and checks the result. Main either installs without a window under
 * "--install-only" or shows a form whose button runs Install on a worker thread. Install takes two
 * named mutexes before it touches the launcher executable, then releases them before it runs that
 * executable with "--check-only". While installation runs, a timer reads update-status.json, which
 * the launcher writes, to drive the progress bar. Everything lives under Root, including
 * update.log, current.txt and the versions folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: AssemblyVersion("2.1.0.0")]

internal static class Setup
{
    /// <summary>
    /// Per-user local application data, so installing needs no elevation; Exe, logs and status
    /// files are all resolved against this folder.
    /// </summary>
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarroNia", "GamingLauncher");
    private static readonly string Exe = Path.Combine(Root, "Launcher.exe");

    /// <summary>
    /// An abandoned mutex still passes ownership to the waiting thread, so that case counts as
    /// acquired instead of failing the install.
    /// </summary>
    private static bool Lock(Mutex m, int ms)
    {
        try { return m.WaitOne(ms); }
        catch (AbandonedMutexException) { return true; }
    }

    private static void Log(string s)
    {
        // Any error is swallowed so logging cannot abort an install; before Root exists the append
        // fails and the line is lost. "o" writes a round-trip ISO 8601 UTC timestamp.
        try { File.AppendAllText(Path.Combine(Root, "update.log"), DateTime.UtcNow.ToString("o") + " Setup: " + s + Environment.NewLine); }
        catch { }
    }

    private static string Install()
    {
        // Root and its parent are refused if they are junctions or symbolic links, before
        // CreateDirectory can follow them.
        foreach (string path in new[] { Root, Path.GetDirectoryName(Root) })
        {
            if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A pasta de instalacao e uma ligacao.");
        }
        Directory.CreateDirectory(Root);
        // A unique temporary name beside Exe keeps the later Replace or Move on the same volume
        // and avoids clashing with a leftover file.
        string candidate = Exe + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The host mutex is taken first and the update mutex second; the finally block releases
        // them in reverse order, and only those actually acquired.
        using (Mutex h = new Mutex(false, "Local\\GarroNiaGamingLauncher-Host-v2"))
        using (Mutex u = new Mutex(false, "Local\\GarroNiaGamingLauncher-Update-v1"))
        {
            bool hl = false, ul = false;
            try
            {
                // Each wait lasts at most two seconds; a held host mutex means a launcher is
                // running, and a held update mutex means an update is in progress.
                hl = Lock(h, 2000);
                if (!hl) throw new IOException("Fecha o Launcher e tenta novamente.");
                ul = Lock(u, 2000);
                if (!ul) throw new IOException("O Launcher esta a atualizar. Tenta novamente.");
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("GarroNia.Bootstrap")) {
                    if (src == null) throw new IOException("Instalador incompleto.");
                    // CreateNew throws if the candidate path already exists, so an existing file
                    // is never overwritten.
                    using (FileStream dst = new FileStream(candidate, FileMode.CreateNew)) src.CopyTo(dst);
                }
                // The Version constructor throws on a missing or malformed FileVersion, which ends
                // the install. The minimum accepted version matches this assembly's own version.
                Version c = new Version(FileVersionInfo.GetVersionInfo(candidate).FileVersion);
                if (c < new Version(2, 1, 0, 0)) throw new IOException("Versao do iniciador invalida.");
                bool exists = File.Exists(Exe);
                if (exists && (File.GetAttributes(Exe) & FileAttributes.ReparsePoint) != 0) throw new IOException("Iniciador invalido.");
                Version cur;
                if (exists && Version.TryParse(FileVersionInfo.GetVersionInfo(Exe).FileVersion, out cur) && cur > c) Log("Newer host retained");
                else if (exists)
                {
                    // Replace keeps the old executable under a unique backup name.
                    File.Replace(candidate, Exe, Path.Combine(Root, "Launcher.previous." + Guid.NewGuid().ToString("N") + ".exe"));
                    Log("Host migrated to " + c);
                }
                else
                {
                    File.Move(candidate, Exe);
                    Log("Host installed " + c);
                }
            }
            finally { if (ul) u.ReleaseMutex(); if (hl) h.ReleaseMutex(); if (File.Exists(candidate)) File.Delete(candidate); }
        }
        // The launcher does the download and registration. The wait allows 900000 ms, which is 15
        // minutes, and exit codes 0 and 4 both count as success.
        using (Process p = Process.Start(new ProcessStartInfo(Exe, "--check-only") { WorkingDirectory = Root, UseShellExecute = false }))
        {
            if (p == null) throw new IOException("Nao foi possivel iniciar.");
            if (!p.WaitForExit(900000)) throw new IOException("A transferencia continua ou excedeu o tempo esperado. Consulta update.log.");
            if (p.ExitCode != 0 && p.ExitCode != 4) throw new IOException("Nao foi possivel instalar. Consulta update.log.");
        }
        string v = File.ReadAllText(Path.Combine(Root, "current.txt")).Trim();
        Version parsed;
        if (!Version.TryParse(v, out parsed) || parsed.Revision < 0 || parsed.ToString() != v || !File.Exists(Path.Combine(Root, "versions", v, "GarroNia.GamingLauncher.exe"))) throw new IOException("O Launcher ainda nao esta instalado.");
        // Completion also requires the per-user uninstall entry, Uninstall.exe, and a
        // DisplayVersion that matches current.txt exactly.
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\GarroNiaGamingLauncher"))
            if (k == null || !File.Exists(Path.Combine(Root, "Uninstall.exe")) || !string.Equals(k.GetValue("DisplayVersion") as string, v, StringComparison.Ordinal)) throw new IOException("A aplicacao foi transferida, mas o registo no Windows nao foi confirmado. Consulta update.log.");
        Log("Installation completed " + v);
        return v;
    }

    private static void Launch()
    {
        // The launcher starts without waiting; a start failure throws to the caller.
        Process.Start(new ProcessStartInfo(Exe) { WorkingDirectory = Root, UseShellExecute = false });
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Headless mode shows no form, logs the error message and returns 1 on failure.
        if (Array.IndexOf(args, "--install-only") >= 0)
        {
            try { Install(); return 0; } catch (Exception ex) { Log(ex.Message); return 1; }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        int result = 0;
        using (Form form = new Form())
        {
            form.Text = "GarroNia Gaming Launcher | Instalar";
            form.ClientSize = new System.Drawing.Size(650, 375);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.BackColor = System.Drawing.Color.FromArgb(11, 21, 32);
            form.ForeColor = System.Drawing.Color.White;
            form.Font = new System.Drawing.Font("Segoe UI", 10f);
            form.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

            Label brand = new Label{ Text = "GARRONIA  /  GAMING", Location = new System.Drawing.Point(28, 24), Size = new System.Drawing.Size(590, 42), Font = new System.Drawing.Font("Segoe UI", 24f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(0, 203, 232)};
            Label title = new Label{ Text = "Instalador oficial do Gaming Launcher", Location = new System.Drawing.Point(30, 77), Size = new System.Drawing.Size(590, 26), Font = new System.Drawing.Font("Segoe UI", 15f, System.Drawing.FontStyle.Bold)};
            Label msg = new Label{ Text = "Instalação para este utilizador do Windows.\nO programa verifica e descarrega as versões oficiais automaticamente.", Location = new System.Drawing.Point(30, 116), Size = new System.Drawing.Size(590, 57)};
            TextBox path = new TextBox{ ReadOnly = true, Text = Root, Location = new System.Drawing.Point(30, 183), Size = new System.Drawing.Size(590, 26), BackColor = System.Drawing.Color.FromArgb(24, 40, 52), ForeColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle };
            Label status = new Label{ Text = "Pronto para instalar. É necessária uma ligação à Internet.", Location = new System.Drawing.Point(30, 227), Size = new System.Drawing.Size(590, 48), ForeColor = System.Drawing.Color.FromArgb(188, 211, 228)};
            ProgressBar bar = new ProgressBar{ Location = new System.Drawing.Point(30, 280), Size = new System.Drawing.Size(590, 18), Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100 };
            Button install = new Button{ Text = "INSTALAR", Location = new System.Drawing.Point(350, 321), Size = new System.Drawing.Size(130, 35), FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(16, 87, 108), ForeColor = System.Drawing.Color.White};
            Button cancel = new Button{ Text = "Cancelar", Location = new System.Drawing.Point(490, 321), Size = new System.Drawing.Size(130, 35), FlatStyle = FlatStyle.Flat, ForeColor = System.Drawing.Color.White};
            form.Controls.AddRange(new Control[] { brand, title, msg, path, status, bar, install, cancel });

            // busy and done are shared by the handlers, which all run on the UI thread.
            bool busy = false, done = false;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 500 })
            {
                // Polls every 500 ms only while busy. A missing file, missing keys or bad JSON are
                // ignored, so the bar keeps its last state.
                timer.Tick += delegate
                {
                    if (!busy) return;
                    try {
                        var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Root, "update-status.json")));
                        string ph = Convert.ToString(d["phase"]);
                        long rx = Convert.ToInt64(d["received"]), tot = Convert.ToInt64(d["total"]);
                        if (ph == "downloading" && tot > 0) {
                            bar.Style = ProgressBarStyle.Continuous;
                            // Example: received 50 of total 200 gives 25; Math.Min caps the value
                            // at 100 if received overshoots total.
                            bar.Value = (int)Math.Min(100, rx * 100.0 / tot);
                            status.Text = "A descarregar a versão oficial... " + bar.Value + "%";
                        } else {
                            bar.Style = ProgressBarStyle.Marquee;
                            status.Text = ph == "verifying" ? "A verificar a assinatura e a integridade..." : ph == "preparing" ? "A preparar os ficheiros..." : "A verificar e instalar a versão oficial...";
                        }
                    } catch { }
                };
                // The window cannot be closed while an install is running.
                form.FormClosing += (s, e) => { if (busy) e.Cancel = true; };
                cancel.Click += delegate { if (!busy) form.Close(); };
                install.Click += async delegate
                {
                    // After a successful install the same button opens the launcher and closes the
                    // form; a launch error is shown in the status label.
                    if (done) { try { Launch(); form.Close(); } catch (Exception ex) { status.Text = ex.Message; } return; }
                    if (busy) return;
                    busy = true;
                    install.Enabled = cancel.Enabled = false;
                    bar.Style = ProgressBarStyle.Marquee;
                    timer.Start();
                    try
                    {
                        // Install runs on the thread pool; await resumes on the UI thread, so the
                        // control updates that follow run there.
                        string version = await Task.Run(delegate { return Install(); });
                        done = true;
                        result = 0;
                        status.Text = "Instalação concluída. Versão " + version + " pronta.";
                        bar.Style = ProgressBarStyle.Continuous;
                        bar.Value = 100;
                        install.Text = "ABRIR LAUNCHER";
                        cancel.Text = "Fechar";
                    }
                    catch (Exception ex)
                    {
                        Log(ex.Message); result = 1;
                        status.Text = ex.Message;
                        bar.Style = ProgressBarStyle.Continuous;
                        bar.Value = 0;
                        install.Text = "TENTAR DE NOVO";
                    }
                    finally
                    {
                        // The timer stops first so a late tick does not overwrite the final
                        // status; both buttons are enabled again whether the install succeeded or
                        // failed.
                        timer.Stop();
                        busy = false;
                        install.Enabled = cancel.Enabled = true;
                    }
                };
                Application.Run(form);
            }
        }
        // The result is 0 after a success or if no install was attempted, and 1 if the last
        // attempt failed.
        return result;
    }
}
