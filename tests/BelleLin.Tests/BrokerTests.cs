/*
 * Unit tests that call the policy checks directly and drive a broker's Dispatch with hand-built
 * requests. Each refusal is checked for its ok flag, status and message. Dispatch builds a fresh
 * broker for every call and disposes it afterwards, so the only state shared between calls is what
 * lies in the data folder, such as the remembered session written before the request checks.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BelleLin.Tests
{
    /// <summary>The rules that login, session, logout and request rest on.</summary>
    public class BrokerTests
    {
        [Fact]
        public void ServersAreHttpsRootsAndTheApexGoesToTheDefault()
        {
            // The trailing slash is expected to be dropped, and the bare apex is expected to
            // resolve to DefaultServer rather than to itself.
            Assert.Equal("https://eu.workbench.example", NativePolicy.ResolveServer("https://eu.workbench.example/"));
            Assert.Equal(NativePolicy.DefaultServer, NativePolicy.ResolveServer("https://workbench.example"));
            // Each form is expected to fail both IsServer and ResolveServer: a leading space,
            // plain http, an explicit port, user info, a path, a query, a fragment, and a missing
            // scheme.
            foreach (string refused in new[] { "", " https://a.example", "http://a.example", "https://a.example:8443",
                "https://user@a.example", "https://a.example/api", "https://a.example/?q", "https://a.example/#f", "a.example" })
            {
                Assert.False(NativePolicy.IsServer(refused), refused);
                Assert.Equal("", NativePolicy.ResolveServer(refused));
            }
        }

        [Fact]
        public void ApiPathsStayUnderApiV1()
        {
            Assert.True(NativePolicy.IsApiPath("/api/v1/tasks?page=2"));
            // Expected refusals: null, another API version, dot segments whether raw or
            // percent-encoded, an empty segment, and an embedded CRLF that would start a new
            // header.
            foreach (string refused in new[] { null, "/api/v2/x", "/api/v1/../admin", "/api/v1//x",
                "/api/v1/%2e%2e/x", "/api/v1/x\r\nHost: y" })
                Assert.False(NativePolicy.IsApiPath(refused), refused);
        }

        [Fact]
        public void OnlyTheAppDocumentIsTrusted()
        {
            Assert.True(NativePolicy.IsTrustedDocument("https://app.ixvaria.local/index.html"));
            foreach (string refused in new[] { "http://app.ixvaria.local/index.html", "https://app.ixvaria.local:444/",
                "https://x@app.ixvaria.local/", "https://evil.example/index.html", "" })
                Assert.False(NativePolicy.IsTrustedDocument(refused), refused);
        }

        static Dictionary<string, object> Dispatch(string dataDirectory, params object[] fields)
        {
            var request = new Dictionary<string, object>();
            // Arguments come in name/value pairs; for example "op", "login" becomes request["op"]
            // = "login".
            for (int i = 0; i < fields.Length; i += 2) request[(string)fields[i]] = fields[i + 1];
            // Result blocks until the task ends, so the reply is complete before the using block
            // disposes the broker.
            using (var broker = new NativeBroker(dataDirectory)) return broker.Dispatch(request).Result;
        }

        static void Refused(int status, string error, Dictionary<string, object> reply)
        {
            Assert.False((bool)reply["ok"]);
            Assert.Equal(status, reply["status"]);
            Assert.Equal(error, reply["error"]);
        }

        [Fact]
        public void RefusesBadRequestsBeforeAnyNetworkCall()
        {
            string data = Support.TempFolder();
            Refused(400, "请填写有效的 HTTPS 服务器地址", Dispatch(data, "op", "login", "server", "http://cloud.workbench.example", "username", "a", "password", "b"));
            Refused(400, "请填写账号和密码", Dispatch(data, "op", "login", "server", NativePolicy.DefaultServer, "username", "a"));
            Refused(400, "未知操作", Dispatch(data, "op", "delete-everything"));
            // With no session file in the folder yet, a request is expected to stop at 401 before
            // any path or method check.
            Refused(401, "请先登录", Dispatch(data, "op", "request", "method", "GET", "path", "/api/v1/status"));

            // A remembered session, so that request reaches its own checks.
            byte[] plain = Encoding.UTF8.GetBytes(Support.Json.Serialize(new { server = NativePolicy.DefaultServer, username = "alice", token = "t" }));
            // The session is protected with DPAPI for the current user and this entropy. If the
            // broker could not unprotect it, the requests below would stop at 401 instead of
            // reaching their own checks.
            File.WriteAllBytes(Path.Combine(data, "session.dpapi"), ProtectedData.Protect(plain, Encoding.UTF8.GetBytes("BelleLin.Session.v1"), DataProtectionScope.CurrentUser));
            // The body is 1,048,576 characters, which is expected to exceed the single-request
            // limit and give 413.
            Refused(413, "数据超过单次提交上限，请分批处理", Dispatch(data, "op", "request", "method", "POST", "path", "/api/v1/items", "body", new string('x', 1024 * 1024)));
            Refused(400, "不支持的请求方法", Dispatch(data, "op", "request", "method", "PUT", "path", "/api/v1/items"));
            Refused(400, "服务器地址或接口路径无效", Dispatch(data, "op", "request", "method", "GET", "path", "/admin"));
        }
    }
}
