/*
 * Unit tests for the update parts used without starting the program: reading signed manifests,
 * checking a downloaded file, finding and trimming cached update folders, and the installer's
 * ticket and lock rules. Read wraps a payload dictionary in a signed envelope and reads it with
 * the app's public key. Invalid expects an InvalidDataException carrying an exact message, so the
 * user-facing texts are part of what these tests fix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace BelleLin.Tests
{
    /// <summary>The rules that update check, install and the ready mark rest on.</summary>
    public class UpdateTests
    {
        static DesktopUpdateManifest Read(Dictionary<string, object> payload)
        {
            return DesktopUpdateManifest.Read(Support.Envelope(payload), DesktopUpdater.PublicKey);
        }

        static void Invalid(string message, Action read)
        {
            Assert.Equal(message, Assert.Throws<InvalidDataException>(read).Message);
        }

        [Fact]
        public void ManifestIsReadOnlyWithAGoodSignatureForThisApp()
        {
            // The payload describes Support.Exe itself, so VerifyFile on that same file is
            // expected to pass.
            var manifest = Read(Support.Payload(Support.Exe, "1.2.3"));
            Assert.Equal("1.2.3", manifest.Version);
            Assert.Equal(new FileInfo(Support.Exe).Length, manifest.Size);
            manifest.VerifyFile(Support.Exe);

            byte[] payload = Encoding.UTF8.GetBytes(Support.Json.Serialize(Support.Payload(Support.Exe, "1.2.3")));
            byte[] changed = Encoding.UTF8.GetBytes(Support.Json.Serialize(Support.Payload(Support.Exe, "9.2.3")));
            // The envelope is built from two payloads that differ only in version, and it must
            // fail the signature check.
            Invalid("更新清单签名不正确", () => DesktopUpdateManifest.Read(Support.Envelope(changed, payload), DesktopUpdater.PublicKey));
            // A correctly signed manifest whose app or platform is changed is expected to be
            // refused as belonging to other software.
            foreach (var field in new[] { "app", "platform" })
            {
                var other = Support.Payload(Support.Exe, "1.2.3");
                other[field] = "other";
                Invalid("更新清单不属于此软件", () => Read(other));
            }
        }

        [Fact]
        public void ManifestRefusesBadUrlVersionOrHash()
        {
            // Each change must be refused with the same message: plain http, another host, a dot
            // segment, another file name, a version with a leading zero, and an uppercase hash.
            var refusals = new[]
            {
                new[] { "url", "http://downloads.example/ixvaria/desktop/windows-x64/releases/1.2.3/Ixvaria.exe" },
                new[] { "url", "https://evil.example/ixvaria/desktop/windows-x64/releases/1.2.3/Ixvaria.exe" },
                new[] { "url", "https://downloads.example/ixvaria/desktop/windows-x64/releases/../x/Ixvaria.exe" },
                new[] { "url", "https://downloads.example/ixvaria/desktop/windows-x64/releases/1.2.3/Other.exe" },
                new[] { "version", "01.2.3" },
                new[] { "sha256", new string('A', 64) },
            };
            foreach (var refusal in refusals)
            {
                var payload = Support.Payload(Support.Exe, "1.2.3");
                payload[refusal[0]] = refusal[1];
                Invalid("更新文件信息无效", () => Read(payload));
            }
        }

        [Fact]
        public void VerifyFileRefusesAnotherFile()
        {
            var manifest = Read(Support.Payload(Support.Exe, "1.2.3"));
            string copy = Path.Combine(Support.TempFolder(), "package.download");
            byte[] data = File.ReadAllBytes(Support.Exe);
            // Flipping one bit in the middle keeps the size, so only the hash can catch it. The
            // second write instead changes the size by one byte.
            data[data.Length / 2] ^= 1;
            File.WriteAllBytes(copy, data);
            Invalid("更新文件校验失败，请重新下载", () => manifest.VerifyFile(copy));
            File.WriteAllBytes(copy, new byte[data.Length - 1]);
            Invalid("更新文件校验失败，请重新下载", () => manifest.VerifyFile(copy));
        }

        [Fact]
        public void CacheFindsOnlyAVerifiedNewerPackageInAnOwnedFolder()
        {
            string root = Support.TempFolder(), folder;
            DesktopUpdateManifest manifest;
            // Of the four folders, only the first is usable. The second already holds
            // install.json, the third has a name that is not a GUID, and the fourth has one extra
            // byte appended to its package.
            string good = Support.Cached(root, Guid.NewGuid().ToString("N"), "1.0.0");
            File.WriteAllText(Path.Combine(Support.Cached(root, Guid.NewGuid().ToString("N"), "1.0.0"), "install.json"), "{}");
            Support.Cached(root, "not-a-guid", "1.0.0");
            File.AppendAllText(Path.Combine(Support.Cached(root, Guid.NewGuid().ToString("N"), "1.0.0"), "package.download"), "x");

            // The installed version is 0.9.0, so the cached 1.0.0 counts as newer. At 1.0.0
            // nothing is newer, and at 566 an expected manifest whose size is off by one matches
            // no folder.
            Assert.True(DesktopUpdateCache.Find(root, "0.9.0", DesktopUpdater.PublicKey, null, out folder, out manifest));
            Assert.Equal(good, folder);
            Assert.False(DesktopUpdateCache.Find(root, "1.0.0", DesktopUpdater.PublicKey, null, out folder, out manifest));
            var expected = Read(Support.Payload(Support.Exe, "1.0.0"));
            expected.Size++;
            Assert.False(DesktopUpdateCache.Find(root, "0.9.0", DesktopUpdater.PublicKey, expected, out folder, out manifest));
        }

        [Fact]
        public void TrimKeepsTheNewestThreeAndUnfinishedOrForeignFolders()
        {
            string root = Support.TempFolder();
            var folders = new List<string>();
            // Eight folders are created; folder N is given a last-write time N hours ago at 587.
            // The times are set after the files are written, because writing a file would move
            // them.
            for (int age = 0; age < 8; age++)
            {
                string folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "manifest.json"), "{}");
                folders.Add(folder);
            }
            File.WriteAllText(Path.Combine(folders[3], "install.json"), "{}");
            File.WriteAllText(Path.Combine(folders[3], "result.json"), "{\"status\":\"installed\"}");
            File.WriteAllText(Path.Combine(folders[4], "install.json"), "{}");
            File.WriteAllText(Path.Combine(folders[4], "result.json"), "{\"status\":\"starting\"}");
            File.WriteAllText(Path.Combine(folders[5], "notes.txt"), "");
            for (int age = 0; age < 8; age++) Directory.SetLastWriteTimeUtc(folders[age], DateTime.UtcNow.AddHours(-age));

            // folders[6] is passed as the folder that must be kept.
            DesktopUpdateCache.Trim(root, folders[6]);

            // Folders 0 to 2 are the newest three. Folder 3 finished with installed and is
            // deleted. Folder 4 is still starting, folder 5 holds a file that the cache does not
            // own, and folder 6 was named by the caller, so all three are kept. Folder 7 is old
            // and is deleted.
            var kept = new[] { true, true, true, false, true, true, true, false };
            for (int age = 0; age < 8; age++) Assert.True(kept[age] == Directory.Exists(folders[age]), "folder " + age);
        }

        [Fact]
        public void TicketsLieInOneUpdateFolderByName()
        {
            string user = Support.TempFolder(), id = Guid.NewGuid().ToString("N");
            // Only install.json directly inside updates, in a folder named by a GUID, is accepted.
            // Another file name, an extra level, a name that is not a GUID, or a look-alike root
            // are refused.
            Assert.True(DesktopUpdateInstaller.ValidTicket(Path.Combine(user, "updates", id, "install.json"), user));
            Assert.False(DesktopUpdateInstaller.ValidTicket(Path.Combine(user, "updates", id, "other.json"), user));
            Assert.False(DesktopUpdateInstaller.ValidTicket(Path.Combine(user, "updates", "x", id, "install.json"), user));
            Assert.False(DesktopUpdateInstaller.ValidTicket(Path.Combine(user, "updates", "not-a-guid", "install.json"), user));
            Assert.False(DesktopUpdateInstaller.ValidTicket(Path.Combine(user, "updates2", id, "install.json"), user));
        }

        [Fact]
        public void InstallerRefusesAndJournalsWithoutTouchingTheTarget()
        {
            string user = Support.TempFolder();
            string target = Path.Combine(user, "missing", "BelleLin.exe");

            // A ticket outside any update folder is expected to return 1.
            Assert.Equal(1, DesktopUpdateInstaller.Run(Path.Combine(user, "install.json"), user));

            string ticket = Support.Ticket(user, target);
            string result = Path.Combine(Path.GetDirectoryName(ticket), "result.json");
            using (var held = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false))
            {
                // This thread holds the per-session mutex that the installer also takes. While it
                // is held, Run must return 1 and write no result.json.
                var holder = new Thread(() =>
                {
                    using (var gate = new Mutex(false, "Local\\BelleLinUpdater." + Process.GetCurrentProcess().SessionId))
                    {
                        gate.WaitOne();
                        held.Set();
                        release.WaitOne();
                        gate.ReleaseMutex();
                    }
                });
                holder.Start();
                held.WaitOne();
                Assert.Equal(1, DesktopUpdateInstaller.Run(ticket, user));
                release.Set();
                holder.Join();
            }
            Assert.False(File.Exists(result));

            // Once the mutex is released, Run goes on and journals a failure, because the target
            // does not exist.
            Assert.Equal(1, DesktopUpdateInstaller.Run(ticket, user));
            Assert.Equal("failed", Support.Read(result)["status"]);
            Assert.Equal("更新目标无效", Support.Read(result)["message"]);

            // The target is still missing, yet the message now names the package check, so the
            // package is verified before the target is judged.
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(ticket), "package.download"), "x");
            Assert.Equal(1, DesktopUpdateInstaller.Run(ticket, user));
            Assert.Equal("更新文件校验失败，请重新下载", Support.Read(result)["message"]);
        }
    }
}
