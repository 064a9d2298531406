/*
 * Keeps a desktop application's self-update state. It fetches a signed manifest, downloads the
 * package into a fresh cache folder and starts a helper process to install it. Every mutable field
 * is guarded by gate: callers poll Status while Check runs the fetch on a background task. Install
 * proceeds only from "ready" when no check is busy. A verified download already in the cache is
 * restored at construction and after a failed check, so it stays installable offline.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BelleLin
{
    internal sealed class DesktopUpdater
    {
        /// <summary>
        /// Only this URL is requested directly; the package URL is taken from the manifest once it
        /// has been read with the public key.
        /// </summary>
        internal const string ManifestUrl = "https://updates.example/app/desktop/windows-x64/latest.json";

        /// <summary>
        /// Guards state, error, folder, busy, received and manifest, which the background task and
        /// callers share.
        /// </summary>
        private readonly object gate = new object();
        private readonly string root;
        /// <summary>
        /// Values set in this class: idle, checking, current, downloading, ready, installing,
        /// error.
        /// </summary>
        private string state = "idle";
        private string error = "";
        private string folder = "";
        /// <summary>
        /// True while a Check task runs; it blocks a second Check and also Install.
        /// </summary>
        private bool busy;
        private long received;
        private DesktopUpdateManifest manifest;

        internal DesktopUpdater(string userDirectory)
        {
            root = Path.Combine(userDirectory, "updates");
            // RestoreCached runs first so Trim is given the restored folder to keep; folder is
            // still empty when nothing was restored.
            RestoreCached();
            DesktopUpdateCache.Trim(root, folder);
        }

        /// <summary>
        /// Returns false without touching any field when no cached download is found; here Find
        /// gets null instead of a freshly fetched manifest.
        /// </summary>
        private bool RestoreCached()
        {
            string directory;
            DesktopUpdateManifest cached;
            if (!DesktopUpdateCache.Find(root, CurrentVersion, PublicKey, null, out directory, out cached)) return false;
            lock (gate)
            {
                manifest = cached;
                folder = directory;
                received = cached.Size;
                state = "ready";
            }
            return true;
        }

        internal static string CurrentVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        internal static string PublicKey
        {
            get
            {
                // The key XML is read from an embedded resource on each access.
                using (Stream raw = Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public-key.xml"))
                using (var reader = new StreamReader(raw)) return reader.ReadToEnd();
            }
        }

        internal object Status()
        {
            // The snapshot is taken under the lock so the fields agree with each other; total is 0
            // before any manifest is known.
            lock (gate)
            {
                return new
                {
                    state = state,
                    current_version = CurrentVersion,
                    latest_version = manifest == null ? "" : manifest.Version,
                    notes = manifest == null ? "" : manifest.Notes,
                    received = received,
                    total = manifest == null ? 0L : manifest.Size,
                    error = error
                };
            }
        }

        internal void Check()
        {
            lock (gate)
            {
                // Calls while a check runs or after install started are ignored.
                if (busy || state == "installing") return;
                busy = true;
                state = "checking";
                error = "";
            }
            // Check returns at once; results arrive only through Status.
            Task.Run(async () =>
            {
                try
                {
                    await Fetch();
                }
                catch (Exception ex)
                {
                    // A cached verified download brings the state back to ready with a warning
                    // instead of error. Only InvalidDataException messages reach the user; any
                    // other failure gets a generic connection message.
                    bool cached = RestoreCached();
                    lock (gate)
                    {
                        if (!cached) state = "error";
                        error = cached ? "暂时无法检查新版，已验证的下载仍可安装" : (ex is InvalidDataException ? ex.Message : "更新服务暂时无法连接，请稍后重试");
                    }
                }
                finally
                {
                    // Cleared in finally so a failed check never blocks later checks or Install.
                    lock (gate) busy = false;
                }
            });
        }

        private async Task Fetch()
        {
            // This setting applies to the whole process, not only this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) })
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("IxvariaUpdater/" + CurrentVersion);
                byte[] body;
                // This 12-second deadline covers both the manifest request and reading its body.
                using (CancellationTokenSource deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl))
                    {
                        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false))
                        {
                            if (!response.IsSuccessStatusCode) throw new IOException("update unavailable");
                            using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (MemoryStream collected = new MemoryStream())
                            {
                                byte[] buffer = new byte[8192]; int count;
                                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false)) > 0)
                                {
                                    // Caps the manifest at 131072 bytes; the check precedes the
                                    // write, so the buffer never exceeds the cap.
                                    if (collected.Length + count > 128 * 1024) throw new InvalidDataException("更新清单过大");
                                    collected.Write(buffer, 0, count);
                                }
                                body = collected.ToArray();
                            }
                        }
                    }
                }
                var next = DesktopUpdateManifest.Read(body, PublicKey);
                // Progress is reset because a new manifest may describe a different package.
                lock (gate) { manifest = next; received = 0; }
                // The manifest stays stored even when not newer, so Status still reports the
                // latest version and notes.
                if (!DesktopUpdateManifest.IsNewer(next.Version, CurrentVersion))
                {
                    lock (gate) state = "current";
                    return;
                }
                string cached; DesktopUpdateManifest cachedManifest;
                // Passing next restricts reuse to a cached download matching this manifest.
                if (DesktopUpdateCache.Find(root, CurrentVersion, PublicKey, next, out cached, out cachedManifest))
                {
                    lock (gate) { folder = cached; manifest = cachedManifest; received = cachedManifest.Size; state = "ready"; }
                    DesktopUpdateCache.Trim(root, cached);
                    return;
                }
                // Each download gets a new random folder, with the raw manifest bytes saved beside
                // the package.
                string directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(directory);
                File.WriteAllBytes(Path.Combine(directory, "manifest.json"), body);
                string target = Path.Combine(directory, "package.download");
                lock (gate) { folder = directory; state = "downloading"; }
                using (var response = await client.GetAsync(next.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) throw new IOException("download failed");
                    // A declared length must equal the manifest size; a missing length is allowed
                    // because the running total below enforces the limit.
                    if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != next.Size)
                        throw new InvalidDataException("更新文件大小不正确");
                    using (CancellationTokenSource deadline = new CancellationTokenSource(TimeSpan.FromSeconds(120)))
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[65536]; int count; long total = 0;
                        while ((count = await source.ReadAsync(buffer, 0, buffer.Length, deadline.Token).ConfigureAwait(false)) > 0)
                        {
                            total += count;
                            // With Size 1000 and chunks of 600 and 600, total reaches 1200 and
                            // throws before the second write, so the file never exceeds the
                            // declared size.
                            if (total > next.Size) throw new InvalidDataException("更新文件超过声明大小");
                            await output.WriteAsync(buffer, 0, count).ConfigureAwait(false);
                            lock (gate) received = total;
                        }
                    }
                }
                next.VerifyFile(target);
                // The package must both match the manifest and carry a ProductVersion equal to the
                // manifest version, e.g. "1.5.0" against "1.5.0".
                if (FileVersionInfo.GetVersionInfo(target).ProductVersion != next.Version) throw new InvalidDataException("更新文件版本与清单不一致");
                lock (gate) state = "ready";
                // Trim runs only after verification and keeps this directory.
                DesktopUpdateCache.Trim(root, directory);
            }
        }

        internal object Install()
        {
            lock (gate)
            {
                // Throws unless a verified download is ready and no check is running.
                if (state != "ready" || busy) throw new InvalidOperationException("更新文件尚未准备好");
                Process current = Process.GetCurrentProcess();
                string exe = Assembly.GetExecutingAssembly().Location;
                // The package is verified again right before install, since the file may have
                // changed on disk since it was downloaded.
                manifest.VerifyFile(Path.Combine(folder, "package.download"));
                string helper = Path.Combine(folder, "update-host.exe");
                // Copies the running executable into the folder as the helper; overwrite is false,
                // so an existing helper makes this throw.
                File.Copy(exe, helper, false);
                // The parent id together with its UTC start ticks identifies this exact process,
                // the digest records the file being replaced, and the nonce is new for each
                // install.
                var plan = new
                {
                    target = exe,
                    old_sha256 = DesktopUpdateManifest.Digest(exe),
                    parent_id = current.Id,
                    parent_start = current.StartTime.ToUniversalTime().Ticks,
                    nonce = Guid.NewGuid().ToString("N")
                };
                string planPath = Path.Combine(folder, "install.json");
                File.WriteAllText(planPath, new JavaScriptSerializer().Serialize(plan));
                Process.Start(new ProcessStartInfo(helper, "--apply-update \"" + planPath + "\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
                // Set only after Start succeeds; if Start throws, state stays ready.
                state = "installing";
                // Status takes gate again; C# locks are reentrant on the same thread, so this does
                // not deadlock.
                return Status();
            }
        }
    }
}
