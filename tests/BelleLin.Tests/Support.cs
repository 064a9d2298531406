using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelleLin.Tests
{
    static class Support
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        internal static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        // The build of this program that the tests reference, version 1.0.0.
        internal static readonly string Exe = typeof(NativePolicy).Assembly.Location;

        static string FindRoot(string folder)
        {
            return File.Exists(Path.Combine(folder, "BelleLin.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder));
        }

        internal static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "bellelin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The payload of a valid manifest for the package file, as the update service signs it.</summary>
        internal static Dictionary<string, object> Payload(string package, string version)
        {
            return new Dictionary<string, object>
            {
                { "format", 1 }, { "app", "bellelin" }, { "platform", "windows-x64" }, { "version", version },
                { "url", "https://downloads.example/ixvaria/desktop/windows-x64/releases/" + version + "/Ixvaria.exe" },
                { "sha256", DesktopUpdateManifest.Digest(package) }, { "size", new FileInfo(package).Length }, { "notes", "说明" }
            };
        }

        /// <summary>The envelope {payload, signature}, signed with the update service stand-in's key.</summary>
        internal static byte[] Envelope(byte[] payload, byte[] signed = null)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(File.ReadAllText(Path.Combine(Root, "stubs", "server", "update-private-key.xml")));
                byte[] signature = rsa.SignData(signed ?? payload, CryptoConfig.MapNameToOID("SHA256"));
                return Encoding.UTF8.GetBytes(Json.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
            }
        }

        internal static byte[] Envelope(Dictionary<string, object> payload)
        {
            return Envelope(Encoding.UTF8.GetBytes(Json.Serialize(payload)));
        }

        /// <summary>A downloaded update as DesktopUpdater leaves it: the signed manifest of Exe and the package.</summary>
        internal static string Cached(string root, string name, string version)
        {
            string folder = Path.Combine(root, name);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "manifest.json"), Envelope(Payload(Exe, version)));
            File.Copy(Exe, Path.Combine(folder, "package.download"));
            return folder;
        }

        /// <summary>
        /// An update folder under userDirectory/updates as DesktopUpdater.Install leaves it: a
        /// downloaded 1.0.0 update and the ticket install.json for target.
        /// </summary>
        internal static string Ticket(string userDirectory, string target)
        {
            string folder = Cached(Path.Combine(userDirectory, "updates"), Guid.NewGuid().ToString("N"), "1.0.0");
            string ticket = Path.Combine(folder, "install.json");
            File.WriteAllText(ticket, Json.Serialize(new { target = target, old_sha256 = "", parent_id = 0, parent_start = 0, nonce = "n" + Guid.NewGuid().ToString("N") }));
            return ticket;
        }

        internal static Dictionary<string, object> Read(string file)
        {
            return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        }

        /// <summary>Waits up to a minute for condition, checking twice a second.</summary>
        internal static bool Eventually(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(60)) return false;
                System.Threading.Thread.Sleep(500);
            }
            return true;
        }

        /// <summary>The names of the windows on the display, as xwininfo lists them.</summary>
        internal static string Windows()
        {
            var info = new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (Process xwininfo = Process.Start(info))
            {
                string text = xwininfo.StandardOutput.ReadToEnd();
                xwininfo.WaitForExit();
                return text;
            }
        }
    }

    /// <summary>
    /// The program started as a user starts it here, through stubs/start with the stand-ins, with
    /// its user data under a folder of its own. Its input is the page's messages, its output the
    /// replies. The whole process group (server, installer, restarted builds) ends with Dispose.
    /// </summary>
    sealed class Workbench : IDisposable
    {
        internal readonly string DataHome = Support.TempFolder();
        readonly Process process;
        readonly BlockingCollection<Dictionary<string, object>> replies = new BlockingCollection<Dictionary<string, object>>();
        int nextId;

        internal Workbench(params string[] args) : this(null, args) { }

        internal Workbench(string dataHome, string[] args)
        {
            if (dataHome != null) DataHome = dataHome;
            var info = new ProcessStartInfo("setsid", "\"" + Path.Combine(Support.Root, "stubs", "start") + "\" --account alice:s3cret " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
            };
            info.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
            process = Process.Start(info);
            new System.Threading.Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    if (line.StartsWith("{")) replies.Add(Support.Json.Deserialize<Dictionary<string, object>>(line));
                replies.CompleteAdding();
            }) { IsBackground = true }.Start();
        }

        internal string UserDirectory { get { return Path.Combine(DataHome, "BelleLin"); } }

        internal bool WaitForExit() { return process.WaitForExit(60000); }

        internal void Post(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>Posts the message op with the fields and a new id, and returns the reply to it.</summary>
        internal Dictionary<string, object> Send(string op, params object[] fields)
        {
            var message = new Dictionary<string, object> { { "op", op }, { "id", ++nextId } };
            for (int i = 0; i < fields.Length; i += 2) message[(string)fields[i]] = fields[i + 1];
            Post(Support.Json.Serialize(message));
            Dictionary<string, object> reply;
            Assert.True(replies.TryTake(out reply, TimeSpan.FromSeconds(30)), "no reply to " + message["op"]);
            Assert.Equal(nextId, reply["id"]);
            return reply;
        }

        internal Dictionary<string, object> Data(string op, params object[] fields)
        {
            return (Dictionary<string, object>)Send(op, fields)["data"];
        }

        internal Dictionary<string, object> Login(bool remember)
        {
            return Send("login", "server", "https://cloud.workbench.example", "username", "alice", "password", "s3cret", "remember", remember);
        }

        /// <summary>Asks update-status until the state is neither checking nor downloading.</summary>
        internal Dictionary<string, object> SettledUpdate()
        {
            Dictionary<string, object> status = null;
            Assert.True(Support.Eventually(() =>
            {
                status = Data("update-status");
                return (string)status["state"] != "checking" && (string)status["state"] != "downloading";
            }));
            return status;
        }

        public void Dispose()
        {
            using (Process kill = Process.Start("kill", "-KILL -- -" + process.Id)) kill.WaitForExit();
            process.Dispose();
        }
    }
}
