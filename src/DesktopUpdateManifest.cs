/*
 * Reads a signed update manifest and checks a downloaded update file against it. Read decodes a
 * JSON envelope holding base64 payload and signature, verifies the signature with an RSA public
 * key given as XML, and only then parses the payload and checks its app, platform, version
 * pattern, URL, hash and size. VerifyFile later compares a file's length and SHA-256 with the
 * manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BelleLin
{
    internal sealed class DesktopUpdateManifest
    {
        internal const string Host = "downloads.example";
        internal const string Prefix = "/ixvaria/desktop/windows-x64/";
        internal const long MaxSize = 64L * 1024L * 1024L;
        internal string Version;
        internal string Url;
        internal string Sha256;
        internal string Notes;
        internal long Size;

        /// <summary>
        /// Version compares parts numerically, so "1.10.0" is newer than "1.9.0" because 10 &gt; 9.
        /// </summary>
        internal static bool IsNewer(string next, string current)
        {
            return new Version(next).CompareTo(new Version(current)) > 0;
        }

        /// <summary>
        /// Produces lowercase hex without dashes, the form Read demands of Sha256, so VerifyFile
        /// can use plain string equality.
        /// </summary>
        internal static string Digest(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Every condition must hold. Rejecting '%' and ".." in the raw string stops escaped or
        /// dotted segments from changing the path once Uri normalizes it.
        /// </summary>
        internal static bool AllowedUrl(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) &&
                uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.Host == Host &&
                uri.UserInfo == "" && uri.Query == "" && uri.Fragment == "" &&
                !value.Contains("%") && !value.Contains("..") &&
                uri.AbsolutePath.StartsWith(Prefix + "releases/", StringComparison.Ordinal) &&
                uri.AbsolutePath.EndsWith("/Ixvaria.exe", StringComparison.Ordinal);
        }

        internal static DesktopUpdateManifest Read(byte[] envelope, string publicKey)
        {
            // The byte count is checked before any decoding work is done.
            if (envelope.Length > 128 * 1024) throw new InvalidDataException("更新清单过大");
            var json = new JavaScriptSerializer { MaxJsonLength = 128 * 1024, RecursionLimit = 16 };
            var outer = json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(envelope));
            byte[] payload = Convert.FromBase64String((string)outer["payload"]);
            byte[] signature = Convert.FromBase64String((string)outer["signature"]);
            // A missing key or bad base64 throws before this point, so the signature check never
            // runs on partial input.
            if (payload.Length > 64 * 1024 || signature.Length > 1024) throw new InvalidDataException("更新清单无效");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the machine's key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("更新清单签名不正确");
            }
            // The payload is trusted only after VerifyData succeeded on these exact bytes.
            var item = json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(payload));
            if (Convert.ToInt32(item["format"]) != 1 ||
                (string)item["app"] != "bellelin" ||
                (string)item["platform"] != "windows-x64") throw new InvalidDataException("更新清单不属于此软件");
            var result = new DesktopUpdateManifest
            {
                Version = (string)item["version"], Url = (string)item["url"],
                Sha256 = (string)item["sha256"], Size = Convert.ToInt64(item["size"]),
                Notes = item.ContainsKey("notes") ? (string)item["notes"] : ""
            };
            // "2.0.13" passes, "0.1.0" fails because the first part must start with 1-9, and Size
            // must lie between 1024 bytes and MaxSize (64 MiB).
            if (!Regex.IsMatch(result.Version, @"^[1-9]\d{0,4}\.\d{1,5}\.\d{1,5}$") ||
                !AllowedUrl(result.Url) || !Regex.IsMatch(result.Sha256, "^[a-f0-9]{64}$") ||
                result.Size < 1024 || result.Size > MaxSize ||
                result.Notes.Length > 4000) throw new InvalidDataException("更新文件信息无效");
            return result;
        }

        internal void VerifyFile(string path)
        {
            // The cheap length test runs first, so the file is hashed only when its length
            // matches.
            if (new FileInfo(path).Length != Size || Digest(path) != Sha256)
                throw new InvalidDataException("更新文件校验失败，请重新下载");
        }
    }
}
