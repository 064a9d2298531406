/*
 * Starts a WinForms desktop host for a bundled HTML interface. Main reads the command line and
 * then either hands off to DesktopUpdateInstaller or extracts the embedded WebView2 libraries and
 * ui.zip into a content-named folder under local application data before opening WorkbenchForm.
 * The WebView2 managed assemblies come from embedded resources through an AssemblyResolve handler,
 * so that handler must be registered before any WebView2 type is needed. WorkbenchForm maps the
 * extracted web folder to a virtual host, filters navigation through NativePolicy, and answers
 * JSON web messages, handling update operations itself and passing every other operation to
 * NativeBroker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BelleLin
{
    static class Program
    {
        /// <summary>
        /// Root of the extracted assets, set by PrepareAssets; the form maps its "web" subfolder to
        /// the virtual host.
        /// </summary>
        internal static string AssetDirectory;
        /// <summary>
        /// Starts as the per-user data folder and may be narrowed to a diagnostics subfolder;
        /// profile, assets, broker and updater all live under it.
        /// </summary>
        internal static string UserDirectory;
        /// <summary>
        /// Zero means inspection is off; any other value enables DevTools and becomes the remote
        /// debugging port.
        /// </summary>
        internal static int InspectPort;
        internal static string UpdateTicket;
        internal static bool SkipUpdate;

        /// <summary>
        /// SetLastError is required so Marshal.GetLastWin32Error in Main reports why the load
        /// failed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibraryEx(string name, IntPtr reserved, uint flags);

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                // Registered first, because resolving WebView2 types fails until this handler can
                // serve them from resources.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
                UserDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelleLin");
                // The update path needs exactly two arguments and returns the installer's exit
                // code without showing any UI.
                if (args.Length == 2 && args[0] == "--apply-update")
                {
                    return DesktopUpdateInstaller.Run(args[1], UserDirectory);
                }
                string profile = null;
                bool inspect = false;
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--skip-update-once") SkipUpdate = true;
                    if (args[i] == "--update-ticket" && i + 1 < args.Length)
                    {
                        // The pre-increment consumes the value, so it is never re-read as a flag
                        // on the next pass.
                        UpdateTicket = args[++i];
                    }
                    if (args[i] == "--inspect-ui") inspect = true;
                    if (args[i] == "--diagnostic-profile" && i + 1 < args.Length)
                    {
                        profile = args[++i];
                    }
                }
                if (profile != null)
                {
                    Guid parsed;
                    // A diagnostic profile is accepted only with --inspect-ui and only as 32 hex
                    // digits with no dashes, so the folder name cannot contain path characters.
                    if (!inspect || !Guid.TryParseExact(profile, "N", out parsed))
                    {
                        throw new ArgumentException("Invalid isolated diagnostic profile");
                    }
                    UserDirectory = Path.Combine(UserDirectory, "diagnostics", parsed.ToString("N"));
                }
                AssetDirectory = PrepareAssets();
                // Loaded by full path from the extracted folder before any WebView2 call, so that
                // copy is the one in use.
                IntPtr loader = LoadLibraryEx(Path.Combine(AssetDirectory, "WebView2Loader.dll"), IntPtr.Zero, 0x00001100);
                if (loader == IntPtr.Zero)
                {
                    throw new Exception("无法加载 WebView2 组件，系统错误 " + Marshal.GetLastWin32Error());
                }
                // The port is fixed; the later loop repeats the --inspect-ui check made in the
                // first one.
                foreach (string arg in args) if (arg == "--inspect-ui") InspectPort = 9223;
                SetProcessDPIAware();
                return RunApp();
            }
            catch (Exception ex)
            {
                MessageBox.Show("妙文工作台启动失败：\n" + ex.Message, "妙文工作台", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            // Returning null for other names leaves their resolution to the runtime's normal
            // failure path.
            if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
            return Assembly.Load(Resource(name + ".dll"));
        }

        static byte[] Resource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                // A missing embedded resource is reported by name instead of failing later on a
                // null stream.
                if (stream == null) throw new IOException("缺少应用组件：" + name);
                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }

        static string Digest(byte[] data)
        {
            // Returns the SHA-256 hash as 64 lowercase hex characters with the dashes of
            // BitConverter removed.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        static string PrepareAssets()
        {
            byte[] zip = Resource("ui.zip");
            // Three 64-character digests make a 192-character key, so a change in any of these
            // resources produces a new key.
            string version = Digest(zip) + Digest(Resource("Microsoft.Web.WebView2.Core.dll")) + Digest(Resource("WebView2Loader.dll"));
            // The key is hashed again and cut to 16 hex characters, giving one short folder per
            // resource combination, so new builds never overwrite an older extraction.
            string root = Path.Combine(UserDirectory, "app", Digest(Encoding.ASCII.GetBytes(version)).Substring(0, 16));
            Directory.CreateDirectory(root);
            foreach (string native in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
            {
                byte[] data = Resource(native);
                string path = Path.Combine(root, native);
                // Each DLL is rewritten only when it is missing or its bytes differ from the
                // embedded copy.
                if (!File.Exists(path) || Digest(File.ReadAllBytes(path)) != Digest(data)) File.WriteAllBytes(path, data);
            }
            using (MemoryStream stream = new MemoryStream(zip))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Entries ending in "/" are directories; their folders are created when files
                    // inside them are written.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) continue;
                    string path = Path.GetFullPath(Path.Combine(root, "web", entry.FullName));
                    string boundary = Path.GetFullPath(Path.Combine(root, "web")) + Path.DirectorySeparatorChar;
                    // A resolved path outside root\web, such as one from an entry named "../x",
                    // stops extraction with an error; the trailing separator keeps a sibling such
                    // as "web2" from passing.
                    if (!path.StartsWith(boundary, StringComparison.OrdinalIgnoreCase)) throw new IOException("应用资源路径无效");
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (Stream input = entry.Open())
                    using (FileStream output = File.Create(path)) input.CopyTo(output);
                }
            }
            return root;
        }

        /// <summary>
        /// Kept out of Main so that WorkbenchForm and its WebView2 types are compiled only after
        /// Main has registered the resolver.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunApp()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new WorkbenchForm());
            return 0;
        }
    }

    sealed class WorkbenchForm : Form
    {
        readonly WebView2 view;
        readonly NativeBroker broker;
        readonly DesktopUpdater updater;
        /// <summary>
        /// Set once closing begins; message handling checks it so that no replies or restarts
        /// happen during shutdown.
        /// </summary>
        bool closing;

        internal WorkbenchForm()
        {
            view = new WebView2();
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            Text = "妙文工作台 v" + DesktopUpdater.CurrentVersion;
            // Caps the size at 1440x960 or the working area less 24 pixels; a 1280x720 area gives
            // 1256x696, with a minimum size of 1024x696.
            Width = Math.Min(1440, area.Width - 24);
            Height = Math.Min(960, area.Height - 24);
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            MinimumSize = new System.Drawing.Size(Math.Min(1024, area.Width - 24), Math.Min(700, area.Height - 24));
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = System.Drawing.Color.White;
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            broker = new NativeBroker(Program.UserDirectory);
            updater = new DesktopUpdater(Program.UserDirectory);
            // WebView2 setup waits until the window is shown, and its errors are handled inside
            // Initialize.
            Shown += async (s, e) => await Initialize();
            FormClosing += (s, e) => closing = true;
            FormClosed += (s, e) => { view.Dispose(); broker.Dispose(); };
        }

        async Task Initialize()
        {
            try
            {
                var environmentOptions = new CoreWebView2EnvironmentOptions();
                // Remote debugging is added only in inspect mode, using the port set in Main.
                if (Program.InspectPort != 0) environmentOptions.AdditionalBrowserArguments = "--remote-debugging-port=" + Program.InspectPort;
                // Browser data goes in a "profile" folder under UserDirectory, so each diagnostic
                // profile gets a separate browser store.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.UserDirectory, "profile"), environmentOptions);
                await view.EnsureCoreWebView2Async(environment);
                view.CoreWebView2.Settings.AreDevToolsEnabled = Program.InspectPort != 0;
                view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                view.CoreWebView2.Settings.IsStatusBarEnabled = false;
                view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                view.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                view.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
                // Pages are served from the extracted web folder under a virtual HTTPS host, with
                // cross-origin access to it denied.
                view.CoreWebView2.SetVirtualHostNameToFolderMapping("app.ixvaria.local", Path.Combine(Program.AssetDirectory, "web"), CoreWebView2HostResourceAccessKind.DenyCors);
                // Top-level and frame navigations are cancelled when
                // NativePolicy.IsTrustedDocument returns false for the target URI.
                view.CoreWebView2.NavigationStarting += (s, e) => { if (!NativePolicy.IsTrustedDocument(e.Uri)) e.Cancel = true; };
                view.CoreWebView2.FrameNavigationStarting += (s, e) => { if (!NativePolicy.IsTrustedDocument(e.Uri)) e.Cancel = true; };
                // Marking the request handled without setting a new window means no popup opens.
                view.CoreWebView2.NewWindowRequested += (s, e) => e.Handled = true;
                view.CoreWebView2.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
                view.CoreWebView2.WebMessageReceived += OnMessage;
                view.Source = new Uri("https://app.ixvaria.local/index.html");
                // The update check starts after navigation is requested and is skipped when
                // --skip-update-once was given.
                if (!Program.SkipUpdate) updater.Check();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                MessageBox.Show("当前 Windows 缺少 Microsoft Edge WebView2 Runtime。请安装 WebView2 Evergreen Runtime 后重新打开。", "缺少 WebView2 运行环境", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("工作台初始化失败：\n" + ex.Message, "妙文工作台", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Being async void, it must catch its own exceptions; the outer catch turns them into an
        /// error reply.
        /// </summary>
        async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (closing || !NativePolicy.IsTrustedDocument(e.Source)) return;
            object requestId = null;
            try
            {
                // Messages over 2097152 characters (2 MiB) are dropped without a reply.
                if (e.WebMessageAsJson.Length > 2097152) return;
                var request = broker.Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                // Without an "id" there is nothing to correlate a reply to, so the message is
                // ignored.
                if (request == null || !request.TryGetValue("id", out requestId)) return;
                string operation = NativeBroker.Text(request, "op");
                bool restart = false;
                Dictionary<string, object> result;
                // These four operations are answered here, in the same ok/status/data/error shape
                // as the other replies.
                if (operation == "update-status" || operation == "update-check" ||
                    operation == "update-install" || operation == "client-ready")
                {
                    object body;
                    if (operation == "client-ready")
                    {
                        DesktopUpdateInstaller.MarkReady(Program.UpdateTicket, Program.UserDirectory);
                        body = new { ready = true };
                    }
                    else if (operation == "update-install")
                    {
                        body = updater.Install();
                        // A restart is queued only after Install returns; if it throws, the catch
                        // replies with an error and the form stays open.
                        restart = true;
                    }
                    else
                    {
                        if (operation == "update-check") updater.Check();
                        body = updater.Status();
                    }
                    result = new Dictionary<string, object>
                    {
                        { "ok", true }, { "status", 200 }, { "data", body }, { "error", "" }
                    };
                }
                else result = await broker.Dispatch(request);
                // The request id is copied onto every reply so the page can match it to its
                // request.
                result["id"] = requestId;
                // Checked again after the await, because the form may have begun closing or
                // navigated elsewhere in the meantime.
                if (!closing && !IsDisposed && view.CoreWebView2 != null && NativePolicy.IsTrustedDocument(view.Source.ToString()))
                {
                    view.CoreWebView2.PostWebMessageAsJson(broker.Json.Serialize(result));
                }
                // Close is posted rather than called, so the install reply goes out before the
                // form shuts down.
                if (restart && !closing) BeginInvoke(new Action(Close));
            }
            catch (Exception)
            {
                // An error reply is sent only if an id was read; otherwise the failure is silent.
                if (requestId != null && !closing && !IsDisposed && view.CoreWebView2 != null)
                {
                    view.CoreWebView2.PostWebMessageAsJson(broker.Json.Serialize(
                        new { id = requestId, ok = false, status = 500, error = "客户端消息处理失败" }));
                }
            }
        }
    }
}
