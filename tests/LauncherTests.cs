/*
 * Tests the launcher's update host in two ways: directly, by calling UpdateHost.Parse and
 * VerifyBytes on the manifest and worker embedded beside UpdateHost, and end to end, by running a
 * private copy of Launcher.exe with --check-only in a fresh folder. The helpers build on each
 * other. SeededLauncher gives a copy that already holds the seed worker. Signed re-signs a changed
 * manifest so that only the field checks can refuse it. RunServed points the copy at a local HTTP
 * server over a feed folder. Results are read back from the updaters folders and update.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// Reads a whole embedded resource of the assembly that defines UpdateHost into a byte array.
    /// </summary>
    private static byte[] Resource(string name)
    {
        using (Stream s = typeof(UpdateHost).Assembly.GetManifestResourceStream(name))
        using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    /// <summary>
    /// The seed manifest exactly as embedded, so tests can parse the signed text unchanged; Seed
    /// gives each test its own mutable copy.
    /// </summary>
    private static readonly string SeedRaw = Encoding.UTF8.GetString(Resource("GarroNia.SeedManifest"));

    private static WorkerManifest Seed()
    {
        return new JavaScriptSerializer().Deserialize<WorkerManifest>(SeedRaw);
    }

    // Signs the manifest with the stand-in publisher key, as the publishing tool does.
    private static string Signed(WorkerManifest m)
    {
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            string key = File.ReadAllText(Path.Combine(Programs.Bin, "publisher-key.xml"));
            // The key file holds text before the key XML, so parsing starts at the RSAKeyValue
            // element.
            rsa.FromXmlString(key.Substring(key.IndexOf("<RSAKeyValue>")));
            // Signs the UTF-8 bytes of UpdateHost.Payload, the text whose signature Parse checks,
            // so any field changed before this call still carries a valid signature.
            m.signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(UpdateHost.Payload(m)), "SHA256"));
        }
        return new JavaScriptSerializer().Serialize(m);
    }

    private static string Message(string raw)
    {
        // Parse must refuse with InvalidDataException, and its message tells which check refused.
        return Assert.Throws<InvalidDataException>(() => UpdateHost.Parse(raw)).Message;
    }

    // A Launcher.exe of its own in a fresh folder, run once so that it holds the seed worker.
    private static string SeededLauncher()
    {
        string root = Programs.NewFolder(), exe = Path.Combine(root, "Launcher.exe");
        File.Copy(Path.Combine(Programs.Bin, "Launcher.exe"), exe);
        Assert.Equal(0, Programs.Run(exe, "--check-only", root));
        Assert.True(File.Exists(Path.Combine(root, "updaters", "1.0.0.0", "Updater.exe")));
        return exe;
    }

    // Runs the Launcher with --check-only against the update server stand-in: Python's static file
    // server over the folder, on this machine.
    private static int RunServed(string exe, string folder)
    {
        // Binding port 0 lets the system pick a free port, and stopping the listener at once
        // leaves that port for the Python server.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using (Process server = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 " + port + " --directory \"" + folder + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
        {
            try
            {
                // Polls for up to 20 seconds until a connection succeeds, so the launcher does not
                // start before the server listens.
                Programs.Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } }, 20);
                // The fourth argument becomes GARRONIA_UPDATE_BASE, pointing the launcher at this
                // server's root instead of the closed NoServer port.
                return Programs.Run(exe, "--check-only", Path.GetDirectoryName(exe), "http://127.0.0.1:" + port + "/");
            }
            finally { server.Kill(); }
        }
    }

    [Fact]
    public void HostProbeExitsZero()
    {
        Assert.Equal(0, Programs.Run(Path.Combine(Programs.Bin, "Launcher.exe"), "--host-probe", Programs.NewFolder()));
    }

    [Fact]
    public void ParseAcceptsOnlyAWellFormedManifestSignedWithTheKey()
    {
        // The seed parses both as embedded and after re-signing with the key file, which shows the
        // key file matches the key Parse checks.
        Assert.Equal("1.0.0.0", UpdateHost.Parse(SeedRaw).version);
        Assert.Equal("1.0.0.0", UpdateHost.Parse(Signed(Seed())).version);

        WorkerManifest changed = Seed();
        // Raising bytes without re-signing changes the signed payload, so the signature check
        // refuses it.
        changed.bytes += 1;
        Assert.Equal("Invalid worker signature", Message(new JavaScriptSerializer().Serialize(changed)));
        WorkerManifest unreadable = Seed();
        unreadable.signature = "not base64!";
        // An unreadable signature surfaces as FormatException rather than InvalidDataException.
        Assert.Throws<FormatException>(() => UpdateHost.Parse(new JavaScriptSerializer().Serialize(unreadable)));

        // Signed, and still refused by the field checks.
        WorkerManifest otherFile = Seed();
        otherFile.file = "updater-1.1.0.0.exe";
        Assert.Equal("Invalid worker manifest", Message(Signed(otherFile)));
        // 4095 and 4194305 lie one byte outside 4096 and 4194304, and the test expects each to be
        // refused even when signed.
        foreach (long bytes in new long[] { 4095, 4194305 })
        {
            WorkerManifest size = Seed();
            size.bytes = bytes;
            Assert.Equal("Invalid worker manifest", Message(Signed(size)));
        }
    }

    [Fact]
    public void VerifyBytesRefusesAWrongLengthOrHash()
    {
        WorkerManifest m = Seed();
        byte[] worker = Resource("GarroNia.SeedWorker");
        Assert.True(UpdateHost.VerifyBytes(m, worker));
        byte[] longer = new byte[worker.Length + 1];
        worker.CopyTo(longer, 0);
        // A single trailing zero byte makes the length differ from the manifest's bytes.
        Assert.False(UpdateHost.VerifyBytes(m, longer));
        // Flipping the lowest bit of byte 100 keeps the length, so only the SHA-256 comparison can
        // catch it.
        worker[100] ^= 1;
        Assert.False(UpdateHost.VerifyBytes(m, worker));
    }

    [Fact]
    public void AnAlteredWorkerIsPassedOverAndTheSeedInstalledAgain()
    {
        string exe = SeededLauncher(), root = Path.GetDirectoryName(exe), dir = Path.Combine(root, "updaters", "1.0.0.0");
        byte[] worker = File.ReadAllBytes(Path.Combine(dir, "Updater.exe"));
        worker[100] ^= 1;
        File.WriteAllBytes(Path.Combine(dir, "Updater.exe"), worker);

        // The rerun must cope with the altered file and still exit 0.
        Assert.Equal(0, Programs.Run(exe, "--check-only", root));
        // The worker now in place matches its manifest again.
        Assert.True(UpdateHost.VerifyBytes(UpdateHost.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json"))), File.ReadAllBytes(Path.Combine(dir, "Updater.exe"))));
        // Exactly one invalid-* folder must exist under updaters after the altered worker was
        // found.
        Assert.Single(Directory.GetDirectories(Path.Combine(root, "updaters"), "invalid-*"));
    }

    [Fact]
    public void ANewerSignedWorkerFromTheServerIsInstalledAndRun()
    {
        string exe = SeededLauncher(), root = Path.GetDirectoryName(exe);
        Assert.Equal(0, RunServed(exe, Path.Combine(Programs.Bin, "feed-1.1.0.0")));
        Assert.True(File.Exists(Path.Combine(root, "updaters", "1.1.0.0", "Updater.exe")));
        string log = File.ReadAllText(Path.Combine(root, "update.log"));
        Assert.Contains("Host: Installed updater 1.1.0.0", log);
        Assert.Contains("Updater 1.1.0.0: installed", log);
    }

    [Fact]
    public void AManifestChangedAfterSigningInstallsNothingAndTheCurrentWorkerRuns()
    {
        string exe = SeededLauncher(), root = Path.GetDirectoryName(exe), feed = Programs.NewFolder();
        // Copies the feed into a fresh folder, so the shared feed in the build folder stays intact
        // for the other tests.
        foreach (string file in Directory.GetFiles(Path.Combine(Programs.Bin, "feed-1.1.0.0"))) File.Copy(file, Path.Combine(feed, Path.GetFileName(file)));
        WorkerManifest latest = new JavaScriptSerializer().Deserialize<WorkerManifest>(File.ReadAllText(Path.Combine(feed, "latest.json")));
        // Changing sha256 after signing keeps the manifest well-formed but changes the signed
        // payload, so Parse must report a signature error.
        latest.sha256 = new string('0', 64);
        File.WriteAllText(Path.Combine(feed, "latest.json"), new JavaScriptSerializer().Serialize(latest));
        File.Delete(Path.Combine(root, "update.log"));

        Assert.Equal(0, RunServed(exe, feed));
        Assert.False(Directory.Exists(Path.Combine(root, "updaters", "1.1.0.0")));
        string log = File.ReadAllText(Path.Combine(root, "update.log"));
        Assert.Contains("Updater update unavailable: Invalid worker signature", log);
        Assert.Contains("Updater 1.0.0.0: installed", log);
    }
}
