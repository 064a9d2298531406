/*
 * Carries every network call for the WinForms product and keeps one session of server, username
 * and token. Dispatch routes each request by its "op" to login, session, logout or a general API
 * request, and every HTTP call goes through Fetch, which checks the server and path with
 * NativePolicy and wraps the outcome in a dictionary of ok, status, data and error. The session is
 * loaded from a DPAPI-protected file at construction and written back after login. authLock keeps
 * login and logout from interleaving, while stateLock guards the three session fields, which other
 * operations copy before awaiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BelleLin {
  // The only network boundary for the WinForms product. Secrets stay in
  // Win32 memory and DPAPI; JavaScript can neither read nor modify them.
  internal sealed class NativeBroker : IDisposable {
    /// <summary>
    /// Protect and Unprotect both take this value, so the cache file only decrypts with the same
    /// bytes under the same Windows user.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BelleLin.Session.v1");
    /// <summary>
    /// Each access builds a new serializer capped at 4 MiB of JSON and 100 levels of nesting; a
    /// larger reply throws inside Fetch and becomes the unparsable-data result.
    /// </summary>
    internal JavaScriptSerializer Json {
      get {
        return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 100 };
      }
    }
    private readonly HttpClient client;
    /// <summary>
    /// A semaphore is used because a C# lock cannot be held across an await.
    /// </summary>
    private readonly SemaphoreSlim authLock = new SemaphoreSlim(1, 1);
    private readonly string cachePath;
    /// <summary>
    /// Guards server, username and token; readers copy all three under it so they see one
    /// consistent session.
    /// </summary>
    private readonly object stateLock = new object();
    private string server = NativePolicy.DefaultServer;
    private string username = "";
    private string token = "";

    internal NativeBroker(string dataDir) {
      cachePath = Path.Combine(dataDir, "session.dpapi");
      // This setting is process-wide, so it also limits other connections in the process to TLS
      // 1.2.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      // With redirects off, a 3xx reply comes back to Fetch as-is, so the Bearer header is never
      // resent to another host.
      var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
      // When this expires SendAsync throws TaskCanceledException, which Dispatch turns into status
      // 408.
      client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(190) };
      client.DefaultRequestHeaders.UserAgent.ParseAdd("BelleLin/1.0");
      LoadSession();
    }

    /// <summary>
    /// A missing key or null value gives ""; anything else goes through Convert.ToString, so the
    /// number 5 becomes "5".
    /// </summary>
    internal static string Text(IDictionary<string, object> value, string key) {
      object item;
      if (!value.TryGetValue(key, out item) || item == null) return "";
      return Convert.ToString(item);
    }

    /// <summary>
    /// True only for a real boolean true; the string "true" gives false.
    /// </summary>
    internal static bool Flag(IDictionary<string, object> value, string key) {
      object item;
      return value.TryGetValue(key, out item) && item is bool && (bool)item;
    }

    private void LoadSession() {
      try {
        if (!File.Exists(cachePath)) return;
        var data = ProtectedData.Unprotect(File.ReadAllBytes(cachePath), Entropy, DataProtectionScope.CurrentUser);
        var json = Encoding.UTF8.GetString(data);
        // Zeroes the decrypted buffer once it has been decoded to a string.
        Array.Clear(data, 0, data.Length);
        var value = Json.Deserialize<Dictionary<string, object>>(json);
        var oldServer = Text(value, "server");
        var selectedServer = NativePolicy.ResolveServer(oldServer);
        // If the stored server is no longer valid, the defaults stay: DefaultServer and an empty
        // token.
        if (selectedServer == "") return;
        server = selectedServer;
        username = Text(value, "username");
        // The token is kept only when resolving left the server unchanged apart from a trailing
        // slash; a stored apex host maps to DefaultServer, so its token is dropped.
        token = selectedServer == oldServer.TrimEnd('/') ? Text(value, "token") : "";
      } catch (Exception) {
        // An unreadable local cache is treated as logged out, never as a token.
        token = "";
      }
    }

    private void SaveSession(bool remember) {
      // When remember is off, the old cache is deleted so an earlier remembered session is not
      // reloaded on the next start.
      if (!remember || token == "") {
        if (File.Exists(cachePath)) File.Delete(cachePath);
        return;
      }
      var value = new { server = server, username = username, token = token };
      var plain = Encoding.UTF8.GetBytes(Json.Serialize(value));
      var data = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
      Array.Clear(plain, 0, plain.Length);
      Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
      File.WriteAllBytes(cachePath, data);
    }

    /// <summary>
    /// A null expectedToken clears the token regardless of its current value.
    /// </summary>
    private void ClearSession(string expectedToken) {
      lock (stateLock) {
        // A stale 401 from an old request must not erase a new account token.
        if (expectedToken != null && token != expectedToken) return;
        token = "";
        if (File.Exists(cachePath)) File.Delete(cachePath);
      }
    }

    /// <summary>
    /// Invalid input returns 400 and an oversized body returns 413, both before any request is
    /// sent. Transport exceptions from SendAsync propagate to Dispatch.
    /// </summary>
    private async Task<Dictionary<string, object>> Fetch(string selectedServer, string selectedToken,
        string method, string path, object body) {
      if (!NativePolicy.IsServer(selectedServer) || !NativePolicy.IsApiPath(path))
        return Result(false, 400, null, "服务器地址或接口路径无效");
      if (method != "GET" && method != "POST" && method != "PATCH" && method != "DELETE")
        return Result(false, 400, null, "不支持的请求方法");
      using (var request = new HttpRequestMessage(new HttpMethod(method),
          selectedServer.TrimEnd('/') + path)) {
        if (!string.IsNullOrEmpty(selectedToken))
          request.Headers.Authorization =
              new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", selectedToken);
        // A body passed with GET is ignored.
        if (body != null && method != "GET") {
          var raw = Json.Serialize(body);
          // The limit counts UTF-8 bytes, not characters: 400,000 three-byte characters make
          // 1,200,000 bytes, above 1,048,576.
          if (Encoding.UTF8.GetByteCount(raw) > 1024 * 1024)
            return Result(false, 413, null, "数据超过单次提交上限，请分批处理");
          request.Content = new StringContent(raw, Encoding.UTF8, "application/json");
        }
        using (var response = await client.SendAsync(request).ConfigureAwait(false)) {
          var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
          object data;
          // Any status is parsed as JSON, so error replies can carry their own "error" text.
          try { data = Json.DeserializeObject(raw); }
          catch (Exception) { return Result(false, (int)response.StatusCode, null, "云端返回了无法解析的数据"); }
          var item = data as IDictionary<string, object>;
          // When the reply is an object without "error", the error is "".
          var error = response.IsSuccessStatusCode ? "" :
              (item != null ? Text(item, "error") : "云端请求失败");
          return Result(response.IsSuccessStatusCode, (int)response.StatusCode, data, error);
        }
      }
    }

    private static Dictionary<string, object> Result(bool ok, int status, object data, string error) {
      return new Dictionary<string, object> { { "ok", ok }, { "status", status }, { "data", data }, { "error", error } };
    }

    internal async Task<Dictionary<string, object>> Dispatch(IDictionary<string, object> request) {
      try {
        var op = Text(request, "op");
        if (op == "login") {
          // Held until the session is saved, so a logout cannot interleave with a half-finished
          // login.
          await authLock.WaitAsync().ConfigureAwait(false);
          try {
            var candidate = NativePolicy.ResolveServer(Text(request, "server"));
            if (candidate == "") return Result(false, 400, null, "请填写有效的 HTTPS 服务器地址");
            var user = Text(request, "username");
            var pass = Text(request, "password");
            if (user == "" || pass == "") return Result(false, 400, null, "请填写账号和密码");
            // An empty token means no Authorization header is sent with the credentials.
            var login = await Fetch(candidate, "", "POST", "/api/v1/auth/login",
                new { username = user, password = pass }).ConfigureAwait(false);
            if (!(bool)login["ok"]) return login;
            var payload = login["data"] as IDictionary<string, object>;
            if (payload == null || Text(payload, "access_token") == "")
              return Result(false, 502, null, "云端未返回有效登录令牌");
            // All three fields change together, so no reader sees the new server with the old
            // token.
            lock (stateLock) {
              server = candidate;
              username = user;
              token = Text(payload, "access_token");
            }
            SaveSession(Flag(request, "remember"));
            // The token is removed before the payload is returned, so the caller never receives
            // it.
            payload.Remove("access_token"); payload.Remove("token_type");
            payload["server"] = server; payload["username"] = username;
            return login;
          } finally { authLock.Release(); }
        }

        string selectedServer, selectedToken, selectedUser;
        lock (stateLock) {
          selectedServer = server; selectedToken = token; selectedUser = username;
        }
        if (op == "session") {
          if (selectedToken == "") return Result(true, 200, new { authenticated = false, server = selectedServer, username = selectedUser }, "");
          var verified = await Fetch(selectedServer, selectedToken, "GET", "/api/v1/status", null).ConfigureAwait(false);
          // A 401 clears only the token that was checked and reports authenticated false with ok
          // true; other failures are returned unchanged.
          if ((int)verified["status"] == 401) ClearSession(selectedToken);
          if (!(bool)verified["ok"] && (int)verified["status"] != 401) return verified;
          return Result(true, 200, new { authenticated = (bool)verified["ok"], server = selectedServer, username = selectedUser }, "");
        }
        if (op == "logout") {
          await authLock.WaitAsync().ConfigureAwait(false);
          try {
            // Read again under authLock, so logout targets the token current after any login that
            // just finished.
            lock (stateLock) { selectedServer = server; selectedToken = token; }
            try {
              if (selectedToken != "") {
                // The server's reply is ignored; the finally block clears the local session even
                // if this call throws.
                await Fetch(selectedServer, selectedToken, "POST", "/api/v1/auth/logout", new { }).ConfigureAwait(false);
              }
            } finally { ClearSession(selectedToken); }
          } finally { authLock.Release(); }
          return Result(true, 200, new { authenticated = false }, "");
        }
        if (op != "request") return Result(false, 400, null, "未知操作");
        if (selectedToken == "") return Result(false, 401, null, "请先登录");
        object body;
        // A missing body leaves body null, so no content is sent.
        request.TryGetValue("body", out body);
        var response = await Fetch(selectedServer, selectedToken,
            Text(request, "method").ToUpperInvariant(), Text(request, "path"), body).ConfigureAwait(false);
        if ((int)response["status"] == 401) ClearSession(selectedToken);
        return response;
      } catch (TaskCanceledException) {
        return Result(false, 408, null, "云端请求超时，请查看任务状态后再重试");
      } catch (HttpRequestException) {
        return Result(false, 0, null, "无法连接云端，请检查服务器地址或网络");
      } catch (Exception) {
        return Result(false, 500, null, "客户端操作失败，请重新登录后重试");
      }
    }

    public void Dispose() { client.Dispose(); authLock.Dispose(); }
  }
}
