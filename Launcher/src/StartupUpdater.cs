/*
 * Picks, installs and runs a versioned updater worker, then returns that worker's exit code. Main
 * holds a per-session mutex and picks the newest worker folder under the updaters directory that
 * passes the manifest, signature, size, hash, file-version and probe checks. If no folder passes,
 * it installs an embedded seed worker. It then fetches the latest signed manifest and installs
 * that worker when its version is higher. A failed online update is only logged, and the chosen
 * worker still runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Manifest fields as read from JSON; the signature covers all the others through Payload, with
/// schema fixed at 1.
/// </summary>
internal class WorkerManifest {
 public int schema{get;set;} public string product{get;set;} public string channel{get;set;} public string version{get;set;}
 public string file{get;set;} public long bytes{get;set;} public string sha256{get;set;} public string signature{get;set;}
}
static class UpdateHost {
 const string Base="https://updates.launcher.example/gaming-launcher/updater/";
 const string PublicKey="<RSAKeyValue><Modulus>lXh5iVVafbNWKoaHhjREhBFqkQARUBN2s3PemixlIjF7eRkjeTXRqo+1AQeZhHGzwvh9ROzYU1qcdnU1dHrJGjIdZMX47rGlyNR3aMDQl22rRZDp5G4zSSIClrjA1IhZPUE9tRUfu/kVGvKEDS61iUX5seOK2Q3lGtQzxGj+Pnsw0JX6JWP9MuvoLiDcWjtQRjVvqpn8J6+ddWBGVJpGBB2ToV4lJr9/WoclgRvd18zcb/vTPFCprd9sqe9fxU8Lht7DY10YCawdvGOyG/DwIeyjS6FdGn5HiBPyESKKN2mvSZmv+4yqQyS6F91S9SE9d/LOPeqbc1cOuVC/eScxEFnZsvGvJMVHO4TtR5fmlnHiY+XIvM6ZHyMq5tvz3cjiofG2wekImWD38250MUS53qj67VyW8cYBjun21bYgvDYDo4T9Fe8AkAeeLpuJIj8NXoG2q/5Zxs01lgzcqk3Ad3NxBP2JFZC6NTIhLx4WWfIZFgYFpM9RFMrNBMFPs6K5</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 static readonly string Root=AppDomain.CurrentDomain.BaseDirectory; static readonly string Workers=Path.Combine(Root,"updaters");
 static void Log(string s){try{File.AppendAllText(Path.Combine(Root,"update.log"),DateTime.UtcNow.ToString("o")+" Host: "+s+Environment.NewLine);}catch{}}
 internal static bool ValidVersion(string s){ Version v; return !string.IsNullOrEmpty(s)&&Version.TryParse(s,out v)&&v.Revision>=0&&v.ToString()==s; }
 /// <summary>
 /// Builds the exact text the signature is checked against, one field per newline-terminated line;
 /// bytes is formatted invariantly so the text does not depend on the machine's culture.
 /// </summary>
 internal static string Payload(WorkerManifest m){return "DF-GAMING-UPDATER\nschema=1\nproduct="+m.product+"\nchannel="+m.channel+"\nversion="+m.version+"\nfile="+m.file+"\nbytes="+m.bytes.ToString(CultureInfo.InvariantCulture)+"\nsha256="+m.sha256+"\n";}
 /// <summary>
 /// The length cap applies before deserializing; any failed field check or signature check throws
 /// InvalidDataException.
 /// </summary>
 internal static WorkerManifest Parse(string raw){ if(raw==null||raw.Length>32768) throw new InvalidDataException("Worker manifest length");
  WorkerManifest m=new JavaScriptSerializer().Deserialize<WorkerManifest>(raw);
  // The file name must equal "updater-" plus the version plus ".exe", the size must be 4096 to
  // 4194304 bytes, and sha256 must be 64 lowercase hex characters, the form VerifyBytes produces.
  if(m==null||m.schema!=1||m.product!="garronia-gaming-updater"||m.channel!="stable"||!ValidVersion(m.version)||m.file!="updater-"+m.version+".exe"||m.bytes<4096||m.bytes>4194304||m.sha256==null||!Regex.IsMatch(m.sha256,"\\A[a-f0-9]{64}\\z")) throw new InvalidDataException("Invalid worker manifest");
  // Provider type 24 is the RSA/AES provider, which supports SHA-256; PersistKeyInCsp=false keeps
  // the imported key out of any key container.
  using(var rsa=new RSACryptoServiceProvider(new CspParameters(24)){PersistKeyInCsp=false}){rsa.FromXmlString(PublicKey);if(!rsa.VerifyData(Encoding.UTF8.GetBytes(Payload(m)),CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(m.signature)))throw new InvalidDataException("Invalid worker signature");}
  return m; }
 /// <summary>
 /// The length is compared first, so a wrong-sized file is rejected without hashing.
 /// </summary>
 internal static bool VerifyBytes(WorkerManifest m,byte[] data){ if(data.LongLength!=m.bytes)return false; using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(data)).Replace("-","").ToLowerInvariant()==m.sha256;}
 static byte[] Resource(string n){using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(n)){if(s==null)throw new IOException("Missing embedded updater");using(MemoryStream m=new MemoryStream()){s.CopyTo(m);return m.ToArray();}}}
 /// <summary>
 /// Redirects are off and the cache is bypassed; an environment variable, when set, replaces the
 /// base address.
 /// </summary>
 static byte[] Fetch(string name,long max,long exact){HttpWebRequest r=(HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("GARRONIA_UPDATE_BASE")??Base)+name);r.AllowAutoRedirect=false;r.Timeout=10000;r.ReadWriteTimeout=15000;r.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
  // An exact of -1 means the length is not fixed; an unknown ContentLength of -1 passes the header
  // check, and the read loop still enforces max.
  using(HttpWebResponse response=(HttpWebResponse)r.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>max||(exact>=0&&response.ContentLength!=exact))throw new IOException("Unexpected updater response");using(Stream s=response.GetResponseStream())using(MemoryStream m=new MemoryStream()){byte[] b=new byte[32768];int q;while((q=s.Read(b,0,b.Length))>0){if(m.Length+q>max)throw new IOException("Updater response too large");m.Write(b,0,q);}if(exact>=0&&m.Length!=exact)throw new IOException("Incomplete updater");return m.ToArray();}}}
 /// <summary>
 /// A worker that has not exited after ten seconds is killed; a timeout, an exception or a nonzero
 /// exit code all count as failure.
 /// </summary>
 static bool Probe(string exe){try{using(var p=Process.Start(new ProcessStartInfo(exe,"--worker-probe"){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(exe)})){if(!p.WaitForExit(10000)){p.Kill();return false;}return p.ExitCode==0;}}catch{return false;}}
 /// <summary>
 /// The folder name is the version; the function returns the Updater.exe path, or null on any
 /// mismatch or exception.
 /// </summary>
 static string ValidWorker(string dir){try{string version=Path.GetFileName(dir);if(!ValidVersion(version))return null;string mf=Path.Combine(dir,"manifest.json");if(new FileInfo(mf).Length>32768)return null;var m=Parse(File.ReadAllText(mf));string exe=Path.Combine(dir,"Updater.exe");if(m.version!=version||new FileInfo(exe).Length!=m.bytes||!VerifyBytes(m,File.ReadAllBytes(exe))||FileVersionInfo.GetVersionInfo(exe).FileVersion!=version)return null;return exe;}catch{return null;}}
 /// <summary>
 /// If the target folder already holds a valid worker, that worker is reused without writing
 /// anything.
 /// </summary>
 static string Install(WorkerManifest m,byte[] data,string raw){if(!VerifyBytes(m,data))throw new InvalidDataException("Worker hash mismatch");string final=Path.Combine(Workers,m.version);string cur=ValidWorker(final);if(cur!=null)return cur;
  // The worker is written and probed in a unique staging folder, so a failed probe never touches
  // the final folder.
  string stage=Path.Combine(Workers,"stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);try{string exe=Path.Combine(stage,"Updater.exe");File.WriteAllBytes(exe,data);File.WriteAllText(Path.Combine(stage,"manifest.json"),raw,new UTF8Encoding(false));if(FileVersionInfo.GetVersionInfo(exe).FileVersion!=m.version||!Probe(exe))throw new InvalidDataException("Worker probe failed");
   // An existing but invalid final folder is moved aside before the rename; finally deletes the
   // staging folder only when it was not moved into place.
   if(Directory.Exists(final))Directory.Move(final,Path.Combine(Workers,"invalid-"+Guid.NewGuid().ToString("N")));Directory.Move(stage,final);Log("Installed updater "+m.version);return Path.Combine(final,"Updater.exe");}finally{if(Directory.Exists(stage))Directory.Delete(stage,true);}}
 /// <summary>
 /// The sequence is lazy, so validation and probing stop at the first working version in descending
 /// order.
 /// </summary>
 static string Best(){return Directory.GetDirectories(Workers).Where(x=>ValidVersion(Path.GetFileName(x))).OrderByDescending(x=>new Version(Path.GetFileName(x))).Select(ValidWorker).FirstOrDefault(x=>x!=null&&Probe(x));}
 [STAThread] static int Main(string[] args){
  bool check=Array.IndexOf(args,"--check-only")>=0;
  // The probe flag returns success before the mutex or any file work.
  if(Array.IndexOf(args,"--host-probe")>=0)return 0;
  ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
  using(Mutex mutex=new Mutex(false,"Local\\GarroNiaGamingLauncher-Host-v2")){bool owned=false;
   // Check-only mode does not wait for the mutex; an abandoned mutex counts as acquired.
   try{try{owned=mutex.WaitOne(check?0:60000);}catch(AbandonedMutexException){owned=true;}
    if(!owned){if(!check)MessageBox.Show("O Launcher ja esta aberto ou a atualizar.","GarroNia");return 3;}
    Directory.CreateDirectory(Workers);
    string exe=Best();
    // Install returns a path inside a folder named after the version, so the comparison below
    // works for seed and installed workers alike.
    if(exe==null){string seedRaw=Encoding.UTF8.GetString(Resource("GarroNia.SeedManifest"));exe=Install(Parse(seedRaw),Resource("GarroNia.SeedWorker"),seedRaw);}
    try{string raw=Encoding.UTF8.GetString(Fetch("latest.json",32768,-1));WorkerManifest latest=Parse(raw);
     // The folder name of the current worker is its version, so only a strictly newer manifest
     // triggers a download.
     if(new Version(latest.version)>new Version(Path.GetFileName(Path.GetDirectoryName(exe)))){exe=Install(latest,Fetch(latest.file,latest.bytes,latest.bytes),raw);}}catch(Exception ex){Log("Updater update unavailable: "+ex.Message);}
    using(var p=Process.Start(new ProcessStartInfo(exe,check?"--check-only":""){UseShellExecute=false,WorkingDirectory=Root})){if(p==null)throw new IOException("Cannot start updater");p.WaitForExit();return p.ExitCode;}}
   catch(Exception ex){Log("Host failure: "+ex.Message);if(!check)MessageBox.Show(ex.Message,"GarroNia");return 2;}finally{if(owned)mutex.ReleaseMutex();}}}
}
