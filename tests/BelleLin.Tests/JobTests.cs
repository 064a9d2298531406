/*
 * End-to-end tests that start the whole program through a Workbench helper, send it operations and
 * check the replies, window titles and files under the user folder. NewerBuild compiles the same
 * project once as version 1.0.1 so the update service has a newer package to offer; only the tests
 * that start with --package use it. Two tests reuse a data home across two starts to see what is
 * kept on disk between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BelleLin.Tests
{
    /// <summary>Each job of the program, through stubs/start as a user starts it here.</summary>
    public class JobTests
    {
        /// <summary>
        /// Lazy runs the dotnet build at most once per test process, and only when a test first
        /// reads Value. The output goes to the Release folder while the program under test runs
        /// from Debug, so the two builds do not overwrite each other.
        /// </summary>
        static readonly Lazy<string> NewerBuild = new Lazy<string>(() =>
        {
            // The same program built as version 1.0.1, for the update service stand-in to offer.
            var info = new System.Diagnostics.ProcessStartInfo("dotnet", "build \"" + Path.Combine(Support.Root, "src", "BelleLin.csproj") + "\" -c Release -p:Version=1.0.1 -nologo -v q") { UseShellExecute = false };
            using (var build = System.Diagnostics.Process.Start(info)) build.WaitForExit();
            return Path.Combine(Support.Root, "src", "bin", "Release", "net48", "BelleLin.exe");
        });

        [Fact]
        public void StartOpensTheWindowAndThePageAndAnswersClientReady()
        {
            using (var workbench = new Workbench())
            {
                // The raw Post and the Send helper both issue client-ready; only the reply to Send
                // is checked.
                workbench.Post("{\"op\":\"client-ready\"}");
                var reply = workbench.Send("client-ready");
                Assert.True((bool)reply["ok"]);
                Assert.Equal(true, ((Dictionary<string, object>)reply["data"])["ready"]);
                string windows = Support.Windows();
                Assert.Contains("\"妙文工作台 v1.0.0\"", windows);
                Assert.Contains("\"https://app.ixvaria.local/index.html\"", windows);
                string app = Directory.GetDirectories(Path.Combine(workbench.UserDirectory, "app")).Single();
                // The app folder name is expected to be exactly 16 lowercase hex characters, and
                // it must be the only folder under app.
                Assert.Matches("^[0-9a-f]{16}$", Path.GetFileName(app));
                foreach (string part in new[] { "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
                    Assert.True(File.Exists(Path.Combine(app, part)), part);
                // The page served from the app folder must match the source index.html exactly.
                Assert.Equal(File.ReadAllText(Path.Combine(Support.Root, "src", "ui", "index.html")), File.ReadAllText(Path.Combine(app, "web", "index.html")));
            }
        }

        [Fact]
        public void DiagnosticStartKeepsItsOwnProfileAndRefusesABadOne()
        {
            // The profile id is given with an uppercase tail; the folder under diagnostics is
            // expected to use the all-lowercase form.
            using (var workbench = new Workbench("--inspect-ui", "--diagnostic-profile", "0123456789abcdef0123456789ABCDEF"))
            {
                Assert.True((bool)workbench.Send("client-ready")["ok"]);
                Assert.True(Directory.Exists(Path.Combine(workbench.UserDirectory, "diagnostics", "0123456789abcdef0123456789abcdef", "app")));
            }
            // Without --inspect-ui the same profile option is expected to leave no user directory
            // at all. The test waits for a window whose title carries no version.
            using (var workbench = new Workbench("--diagnostic-profile", "0123456789abcdef0123456789abcdef"))
            {
                Assert.True(Support.Eventually(() => Support.Windows().Contains("\"妙文工作台\":")));
                Assert.False(Directory.Exists(workbench.UserDirectory));
            }
        }

        [Fact]
        public void LoginChecksThePasswordAndRemembersTheSession()
        {
            using (var workbench = new Workbench())
            {
                // A wrong password is expected to come back as 401 with the server's own message.
                var refused = workbench.Send("login", "server", "https://cloud.workbench.example", "username", "alice", "password", "wrong", "remember", true);
                Assert.Equal(401, refused["status"]);
                Assert.Equal("账号或密码错误", refused["error"]);
                var reply = workbench.Login(true);
                Assert.True((bool)reply["ok"]);
                var data = (Dictionary<string, object>)reply["data"];
                Assert.Equal("alice", data["username"]);
                // Only the username reaches the page; the access token must stay out of the reply.
                Assert.False(data.ContainsKey("access_token"));
                Assert.True(File.Exists(Path.Combine(workbench.UserDirectory, "session.dpapi")));
            }
        }

        [Fact]
        public void SessionIsRestoredAtTheNextStart()
        {
            string dataHome;
            using (var workbench = new Workbench())
            {
                // Before any login, the session is expected to report that it is not
                // authenticated.
                Assert.Equal(false, workbench.Data("session")["authenticated"]);
                workbench.Login(true);
                Assert.Equal(true, workbench.Data("session")["authenticated"]);
                dataHome = workbench.DataHome;
            }
            // A second start with the same data home and no extra arguments is expected to restore
            // the session from session.dpapi.
            using (var workbench = new Workbench(dataHome, new string[0]))
            {
                var session = workbench.Data("session");
                Assert.Equal(true, session["authenticated"]);
                Assert.Equal("alice", session["username"]);
            }
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            using (var workbench = new Workbench())
            {
                workbench.Login(true);
                // The logout reply itself reports not authenticated. Afterwards a request gets
                // 401, and the remembered session file is gone.
                Assert.Equal(false, workbench.Data("logout")["authenticated"]);
                Assert.Equal(false, workbench.Data("session")["authenticated"]);
                Assert.Equal(401, workbench.Send("request", "method", "GET", "path", "/api/v1/status")["status"]);
                Assert.False(File.Exists(Path.Combine(workbench.UserDirectory, "session.dpapi")));
            }
        }

        [Fact]
        public void RequestReachesTheCloudServiceWithTheSessionToken()
        {
            using (var workbench = new Workbench())
            {
                // Login(false) does not remember the session, yet requests in the same run must
                // still carry the token.
                workbench.Login(false);
                // The lowercase method "get" is expected to be accepted.
                var reply = workbench.Send("request", "method", "get", "path", "/api/v1/status");
                Assert.Equal(200, reply["status"]);
                Assert.Equal("alice", ((Dictionary<string, object>)reply["data"])["username"]);
                // The object body is sent as JSON. The server's 404 message is expected to be
                // passed through as error.
                var missing = workbench.Send("request", "method", "POST", "path", "/api/v1/missing", "body", new { a = 1 });
                Assert.Equal(404, missing["status"]);
                Assert.Equal("接口不存在：POST /api/v1/missing", missing["error"]);
            }
        }

        [Fact]
        public void UpdateCheckIsSkippedOnceAndFailsWithoutAnUpdate()
        {
            // --skip-update-once leaves the status idle at start. An explicit update-check still
            // runs and, with no package offered, settles in error.
            using (var workbench = new Workbench("--skip-update-once"))
            {
                Assert.Equal("idle", workbench.Data("update-status")["state"]);
                Assert.Equal("checking", workbench.Data("update-check")["state"]);
                var status = workbench.SettledUpdate();
                Assert.Equal("error", status["state"]);
                Assert.Equal("更新服务暂时无法连接，请稍后重试", status["error"]);
            }
        }

        [Fact]
        public void UpdateCheckAtStartDownloadsAndVerifiesTheNewerBuild()
        {
            // With a package offered, the check that runs at start is expected to reach ready
            // without any further request.
            using (var workbench = new Workbench("--package", NewerBuild.Value))
            {
                var status = workbench.SettledUpdate();
                Assert.Equal("ready", status["state"]);
                Assert.Equal("1.0.1", status["latest_version"]);
                string folder = Directory.GetDirectories(Path.Combine(workbench.UserDirectory, "updates")).Single();
                // The download folder is named by 32 lowercase hex characters, and its
                // package.download must have the same digest as the built file.
                Assert.Matches("^[0-9a-f]{32}$", Path.GetFileName(folder));
                Assert.Equal(DesktopUpdateManifest.Digest(NewerBuild.Value), DesktopUpdateManifest.Digest(Path.Combine(folder, "package.download")));
            }
        }

        [Fact]
        public void UpdateInstallHandsTheTicketToTheInstaller()
        {
            using (var workbench = new Workbench("--package", NewerBuild.Value))
            {
                Assert.Equal("ready", workbench.SettledUpdate()["state"]);
                // The program is expected to exit after it answers installing, leaving
                // install.json and update-host.exe in the update folder.
                Assert.Equal("installing", workbench.Data("update-install")["state"]);
                Assert.True(workbench.WaitForExit());
                string folder = Directory.GetDirectories(Path.Combine(workbench.UserDirectory, "updates")).Single();
                var ticket = Support.Read(Path.Combine(folder, "install.json"));
                // The ticket's target must resolve to the Debug executable the test runs.
                Assert.Equal(Path.Combine(Support.Root, "src", "bin", "Debug", "net48", "BelleLin.exe"), Path.GetFullPath((string)ticket["target"]));
                Assert.True(File.Exists(Path.Combine(folder, "update-host.exe")));
                string result = Path.Combine(folder, "result.json");
                // result.json is written after the program has exited, so the test polls for it.
                Assert.True(Support.Eventually(() => File.Exists(result)));
                // On this OS the installer's rule against the Windows folder refuses every target.
                var journal = Support.Read(result);
                Assert.Equal("failed", journal["status"]);
                Assert.Equal("更新目标无效", journal["message"]);
            }
        }

        [Fact]
        public void ClientReadyAfterAnUpdateMarksTheTicketReady()
        {
            string dataHome = Support.TempFolder();
            string exe = Path.Combine(Support.Root, "src", "bin", "Debug", "net48", "BelleLin.exe");
            // A ticket is prepared by hand under the data home. After client-ready the program is
            // expected to write ready.json beside it, echoing the ticket's nonce and its own
            // version.
            string ticket = Support.Ticket(Path.Combine(dataHome, "BelleLin"), exe);
            using (var workbench = new Workbench(dataHome, new[] { "--update-ticket", ticket }))
            {
                Assert.True((bool)workbench.Send("client-ready")["ok"]);
                var ready = Support.Read(Path.Combine(Path.GetDirectoryName(ticket), "ready.json"));
                Assert.Equal(Support.Read(ticket)["nonce"], ready["nonce"]);
                Assert.Equal("1.0.0", ready["version"]);
            }
        }
    }
}
