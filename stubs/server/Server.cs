// Stand-in for the servers the workbench calls: the cloud service (cloud.workbench.example, or any
// other host the user picks) and the update service (updates.example, downloads.example). It is
// reached as an HTTPS proxy on a loopback port: it answers CONNECT host:443, then speaks TLS for
// that host with the certificate given to it, one request a connection.
//   --certificate FILE       PFX of the TLS certificate (made by stubs/start)
//   --port-file FILE         where the port it listens on is written
//   --account NAME:PASSWORD  an account that may log in (repeatable; none built in)
//   --tokens FILE            where issued tokens are kept, so that they outlive a restart
//   --package FILE           a build of the workbench that the update service offers
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace BelleLin.Stubs
{
    static class Server
    {
        const string ManifestPath = "/app/desktop/windows-x64/latest.json";
        static readonly Dictionary<string, string> Accounts = new Dictionary<string, string>();
        static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static X509Certificate2 certificate;
        static byte[] manifest, package;
        static string packagePath, tokenFile;

        static int Main(string[] args)
        {
            string portFile = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--certificate") certificate = new X509Certificate2(args[i + 1], "");
                if (args[i] == "--port-file") portFile = args[i + 1];
                if (args[i] == "--package") Publish(args[i + 1]);
                if (args[i] == "--tokens") tokenFile = args[i + 1];
                if (args[i] == "--account")
                {
                    string[] account = args[i + 1].Split(new[] { ':' }, 2);
                    Accounts[account[0]] = account.Length == 2 ? account[1] : "";
                }
            }
            if (File.Exists(tokenFile))
                foreach (string[] issued in Array.ConvertAll(File.ReadAllLines(tokenFile), line => line.Split(' '))) Tokens[issued[0]] = issued[1];
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            File.WriteAllText(portFile, ((IPEndPoint)listener.LocalEndpoint).Port + "\n");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Signs the manifest of the package with the private key that matches the program's
        /// update-public-key.xml: RSA with SHA-256 over the exact payload bytes.
        /// </summary>
        static void Publish(string file)
        {
            package = File.ReadAllBytes(file);
            string version = FileVersionInfo.GetVersionInfo(file).ProductVersion;
            packagePath = "/ixvaria/desktop/windows-x64/releases/" + version + "/Ixvaria.exe";
            string sha256;
            using (SHA256 sha = SHA256.Create()) sha256 = BitConverter.ToString(sha.ComputeHash(package)).Replace("-", "").ToLowerInvariant();
            byte[] payload = Encoding.UTF8.GetBytes(Json.Serialize(new
            {
                format = 1, app = "bellelin", platform = "windows-x64", version = version,
                url = "https://downloads.example" + packagePath, sha256 = sha256, size = package.Length,
                notes = "妙文工作台 " + version
            }));
            byte[] signature;
            using (var key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("update-private-key.xml")))
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key.ReadToEnd());
                signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            }
            manifest = Encoding.UTF8.GetBytes(Json.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (Stream stream = client.GetStream())
                {
                    string[] connect = ReadHead(stream)[0].Split(' ');
                    if (connect[0] != "CONNECT")
                    {
                        Send(stream, 405, new { error = "only CONNECT is served" });
                        return;
                    }
                    string host = connect[1].Split(':')[0].ToLowerInvariant();
                    byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    stream.Write(established, 0, established.Length);
                    using (var tls = new SslStream(stream))
                    {
                        // The server offers only TLS 1.2 and asks for no client certificate. The
                        // host named in the CONNECT line decides the answer, and the Host header
                        // inside the tunnel is not consulted.
                        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        List<string> head = ReadHead(tls);
                        string[] line = head[0].Split(' ');
                        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (string header in head.GetRange(1, head.Count - 1))
                        {
                            int colon = header.IndexOf(':');
                            headers[header.Substring(0, colon)] = header.Substring(colon + 1).Trim();
                        }
                        string length;
                        // Only a Content-Length header gives a body. A chunked request body, which
                        // HTTP/1.1 servers must accept, is not read here, so it is taken as empty.
                        byte[] body = new byte[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
                        for (int read = 0; read < body.Length; ) read += tls.Read(body, read, body.Length - read);
                        string authorization;
                        headers.TryGetValue("Authorization", out authorization);
                        Answer(tls, host, line[0], line[1].Split('?')[0], authorization ?? "", body);
                    }
                }
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("stand-in server: " + error.Message);
            }
        }

        static void Answer(Stream stream, string host, string method, string path, string authorization, byte[] body)
        {
            if (host == "updates.example")
            {
                if (method == "GET" && path == ManifestPath && manifest != null) Send(stream, 200, "application/json", manifest);
                else Send(stream, 404, new { error = "没有可用的更新" });
                return;
            }
            if (host == "downloads.example")
            {
                if (method == "GET" && path == packagePath) Send(stream, 200, "application/octet-stream", package);
                else Send(stream, 404, new { error = "文件不存在" });
                return;
            }
            // The Bearer scheme is matched case-sensitively, although HTTP treats authentication
            // schemes as case-insensitive. Any other spelling gives an empty token, and so a 401
            // on status and logout.
            string token = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : "";
            string user;
            if (method == "POST" && path == "/api/v1/auth/login")
            {
                var login = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                string name = Convert.ToString(login["username"]), password;
                if (!Accounts.TryGetValue(name, out password) || password != Convert.ToString(login["password"]))
                {
                    Send(stream, 401, new { error = "账号或密码错误" });
                    return;
                }
                byte[] random = new byte[32];
                using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
                token = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
                lock (Tokens) { Tokens[token] = name; SaveTokens(); }
                Send(stream, 200, new { access_token = token, token_type = "Bearer", username = name });
            }
            else if ((path == "/api/v1/status" && method == "GET") || (path == "/api/v1/auth/logout" && method == "POST"))
            {
                // Status leaves the token in place, while logout removes it. A token that was
                // never issued leaves user null, so both paths answer 401.
                lock (Tokens) if (Tokens.TryGetValue(token, out user) && path != "/api/v1/status") { Tokens.Remove(token); SaveTokens(); }
                if (user == null) Send(stream, 401, new { error = "登录已失效，请重新登录" });
                else if (path == "/api/v1/status") Send(stream, 200, new { username = user });
                else Send(stream, 200, new { logged_out = true });
            }
            else Send(stream, 404, new { error = "接口不存在：" + method + " " + path });
        }

        static void SaveTokens()
        {
            var lines = new List<string>();
            foreach (var issued in Tokens) lines.Add(issued.Key + " " + issued.Value);
            if (tokenFile != null) File.WriteAllLines(tokenFile, lines);
        }

        static void Send(Stream stream, int status, object value)
        {
            Send(stream, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Json.Serialize(value)));
        }

        static void Send(Stream stream, int status, string type, byte[] body)
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + HttpWorkerRequest.GetStatusDescription(status) +
                "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// Reads a request line and its headers, up to the empty line, one byte at a time so that
        /// nothing of the body or of the TLS handshake behind it is taken.
        /// </summary>
        static List<string> ReadHead(Stream stream)
        {
            var lines = new List<string>();
            var line = new MemoryStream();
            int value;
            while ((value = stream.ReadByte()) >= 0)
            {
                // A bare LF also ends a line, and every CR is dropped wherever it appears. HTTP
                // itself ends head lines with CRLF.
                if (value != '\n') { if (value != '\r') line.WriteByte((byte)value); continue; }
                if (line.Length == 0) return lines;
                lines.Add(Encoding.UTF8.GetString(line.ToArray()));
                line.SetLength(0);
            }
            throw new EndOfStreamException("the connection closed inside a request head");
        }
    }
}
