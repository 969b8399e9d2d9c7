// Stand-in: the publisher's release signing, which is not part of this project. It signs a worker
// build with the project's own key pair (publisher-key.xml beside it; UpdateHost.PublicKey is its
// public half) and publishes it into a folder as updater-<v>.exe and latest.json, the folder that
// Launcher.exe embeds as its seed and that the update server stand-in serves.
// Usage: mono Publish.exe <private key file> <Updater.exe> <folder>
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class Publish
{
    private static int Main(string[] args)
    {
        byte[] data = File.ReadAllBytes(args[1]);
        string v = FileVersionInfo.GetVersionInfo(args[1]).FileVersion;
        WorkerManifest m = new WorkerManifest { schema = 1, product = "garronia-gaming-updater", channel = "stable", version = v, file = "updater-" + v + ".exe", bytes = data.LongLength };
        using (SHA256 h = SHA256.Create()) m.sha256 = BitConverter.ToString(h.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)) { PersistKeyInCsp = false })
        {
            string key = File.ReadAllText(args[0]);
            // The key file opens with a comment that says what it is.
            rsa.FromXmlString(key.Substring(key.IndexOf("<RSAKeyValue>")));
            m.signature = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(UpdateHost.Payload(m)), "SHA256"));
        }
        Directory.CreateDirectory(args[2]);
        File.WriteAllBytes(Path.Combine(args[2], m.file), data);
        File.WriteAllText(Path.Combine(args[2], "latest.json"), new JavaScriptSerializer().Serialize(m));
        return 0;
    }
}
