/*
 * Handles installing a downloaded update and managing the folders that hold cached updates. Each
 * folder is named by a GUID in "N" format and sits under an updates root; it holds a signed
 * manifest.json and a package.download. Run swaps the verified package in for the running
 * executable, starts the new build and waits for that build's MarkReady to write ready.json; if
 * ready.json does not arrive, Run restores the backup. Progress is reported through result.json.
 * DesktopUpdateCache.Find picks the newest cached folder that verifies, and Trim deletes old
 * folders whose files are all known and whose ticket, if any, has finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelleLin
{
    static class DesktopUpdateInstaller
    {
        /// <summary>
        /// Parses the whole file as a JSON object; a missing key fails later, when the dictionary
        /// is indexed, not here.
        /// </summary>
        private static Dictionary<string, object> Read(string file)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        }
        internal static bool ValidTicket(string file, string userDirectory)
        {
            // The trailing separator stops a sibling such as "updates2" from passing the prefix
            // test.
            string root = Path.GetFullPath(Path.Combine(userDirectory, "updates")) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(file);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(full) != "install.json") return false;
            // Going up two directories must land exactly on the root, so install.json nested
            // deeper than one GUID folder is rejected.
            string folder = Path.GetDirectoryName(Path.GetDirectoryName(full)).TrimEnd(Path.DirectorySeparatorChar);
            if (folder != root.TrimEnd(Path.DirectorySeparatorChar)) return false;
            Guid id;
            return Guid.TryParseExact(Path.GetFileName(Path.GetDirectoryName(full)), "N", out id);
        }
        /// <summary>
        /// Overwrites result.json each time, so only the latest status survives; Trim reads its
        /// status field to decide whether a folder is finished.
        /// </summary>
        private static void Journal(string folder, string status, int pid, string message)
        {
            File.WriteAllText(Path.Combine(folder, "result.json"), new JavaScriptSerializer().Serialize(new { status = status, pid = pid, message = message, time = DateTime.UtcNow.ToString("o") }));
        }
        /// <summary>
        /// Called by the newly started build, which Run launches with --update-ticket. It writes
        /// ready.json only when the manifest version equals the running version and the ticket's
        /// target is this very executable. Otherwise it returns silently, and Run times out and
        /// rolls back.
        /// </summary>
        internal static void MarkReady(string ticket, string userDirectory)
        {
            if (string.IsNullOrEmpty(ticket) || !ValidTicket(ticket, userDirectory)) return;
            Dictionary<string, object> request = Read(ticket);
            string folder = Path.GetDirectoryName(ticket);
            DesktopUpdateManifest manifest = DesktopUpdateManifest.Read(File.ReadAllBytes(Path.Combine(folder, "manifest.json")), DesktopUpdater.PublicKey);
            if (manifest.Version != DesktopUpdater.CurrentVersion || !string.Equals(Path.GetFullPath((string)request["target"]), Assembly.GetExecutingAssembly().Location, StringComparison.OrdinalIgnoreCase)) return;
            string file = Path.Combine(folder, "ready.json");
            // An existing ready.json is never overwritten; File.Move would also throw on an
            // existing destination.
            if (File.Exists(file)) return;
            // Writing to a temp file and then renaming means the polling loop in Run never reads a
            // half-written ready.json.
            string temp = file + ".tmp";
            File.WriteAllText(temp, new JavaScriptSerializer().Serialize(new { nonce = (string)request["nonce"], version = DesktopUpdater.CurrentVersion }));
            File.Move(temp, file);
        }
        /// <summary>
        /// Returns 0 only when the new build confirms it started; every other path returns 1. The
        /// checks are ordered so that nothing touches the target until the package, the target
        /// path, the old hash and the version have all passed.
        /// </summary>
        internal static int Run(string ticket, string userDirectory)
        {
            if (!ValidTicket(ticket, userDirectory)) return 1;
            string folder = Path.GetDirectoryName(ticket), target = null, backup = null, replacement = null;
            bool replaced = false;
            Process child = null;
            // One updater per Windows session: WaitOne(0) does not wait, so a second concurrent
            // Run exits with 1 straight away.
            using (Mutex gate = new Mutex(false, "Local\\BelleLinUpdater." + Process.GetCurrentProcess().SessionId))
            {
                if (!gate.WaitOne(0)) return 1;
                try
                {
                    Dictionary<string, object> request = Read(ticket);
                    DesktopUpdateManifest manifest = DesktopUpdateManifest.Read(File.ReadAllBytes(Path.Combine(folder, "manifest.json")), DesktopUpdater.PublicKey);
                    string package = Path.Combine(folder, "package.download");
                    manifest.VerifyFile(package);
                    // The package's embedded product version must equal the signed manifest
                    // version, not just its hash.
                    if (FileVersionInfo.GetVersionInfo(package).ProductVersion != manifest.Version) throw new InvalidDataException("更新版本不一致");
                    target = Path.GetFullPath((string)request["target"]);
                    // Rejects UNC paths, non-.exe files, missing files, reparse points and
                    // anything inside the Windows directory.
                    if (target.StartsWith("\\\\") || !target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(target) || (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0 || target.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新目标无效");
                    string oldHash = (string)request["old_sha256"];
                    // old_sha256 ties the ticket to the exact file it was created for.
                    if (DesktopUpdateManifest.Digest(target) != oldHash) throw new InvalidDataException("软件文件已改变，请重新检查更新");
                    string installed = FileVersionInfo.GetVersionInfo(target).ProductVersion;
                    // A target with no version resource counts as 0.0.0, so any manifest version
                    // that is newer than 0.0.0 can be installed over it.
                    if (string.IsNullOrEmpty(installed)) installed = "0.0.0";
                    if (!DesktopUpdateManifest.IsNewer(manifest.Version, installed)) throw new InvalidDataException("不能安装相同或更旧版本");
                    backup = target + ".previous";
                    try
                    {
                        // GetProcessById throws ArgumentException when the parent has already
                        // exited; that exception is swallowed so the install proceeds. Matching
                        // the start time in ticks and the module path guards against a reused
                        // process id.
                        using (Process parent = Process.GetProcessById(Convert.ToInt32(request["parent_id"])))
                        {
                            if (parent.StartTime.ToUniversalTime().Ticks != Convert.ToInt64(request["parent_start"]) || !string.Equals(parent.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("等待的程序不是原工作台");
                            if (!parent.WaitForExit(60000)) throw new IOException("原工作台尚未退出，请关闭窗口后重试");
                        }
                    }
                    catch (ArgumentException) { }
                    // The hash is checked again after the parent exits, in case another update
                    // changed the file meanwhile.
                    if (DesktopUpdateManifest.Digest(target) != oldHash) throw new InvalidDataException("软件文件已被其他更新改变");
                    // The copy is placed in the target's own directory with a random name, so
                    // File.Replace works within one volume; the copy is verified again after
                    // copying.
                    replacement = Path.Combine(Path.GetDirectoryName(target), ".Ixvaria-update-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.Copy(package, replacement, false);
                    manifest.VerifyFile(replacement);
                    // The old executable becomes target.previous and is the rollback source.
                    File.Replace(replacement, target, backup);
                    replaced = true;
                    child = Process.Start(new ProcessStartInfo(target, "--update-ticket \"" + ticket + "\"") { UseShellExecute = false });
                    Journal(folder, "starting", child.Id, "");
                    // Polls every 250 ms for up to 90 seconds, stopping early if the child exits.
                    // A read failure just retries on the next pass; nonce and version must both
                    // match.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(90);
                    while (DateTime.UtcNow < deadline && !child.HasExited)
                    {
                        string ready = Path.Combine(folder, "ready.json");
                        if (File.Exists(ready))
                        {
                            try
                            {
                                Dictionary<string, object> mark = Read(ready);
                                if ((string)mark["nonce"] == (string)request["nonce"] && (string)mark["version"] == manifest.Version) { Journal(folder, "installed", child.Id, ""); return 0; }
                            }
                            catch (IOException) { }
                            catch (ArgumentException) { }
                        }
                        Thread.Sleep(250);
                    }
                    // Reached on timeout or when the child exits without confirming; the catch
                    // below then rolls back.
                    throw new IOException("新版未正常启动，正在恢复上一版");
                }
                catch (Exception error)
                {
                    // Only after a replacement is a rollback needed. Any running child is closed,
                    // or killed after 5 s, and the backup is swapped back in, with the failed
                    // build kept as .failed-update.
                    if (replaced && target != null && File.Exists(backup))
                    {
                        if (child != null && !child.HasExited) { child.CloseMainWindow(); if (!child.WaitForExit(5000)) { child.Kill(); child.WaitForExit(); } }
                        try { File.Replace(backup, target, target + ".failed-update"); Journal(folder, "rolled_back", 0, "新版启动失败，已恢复上一版"); }
                        catch (Exception) { Journal(folder, "recovery_required", 0, "请使用 .previous 文件恢复工作台"); return 1; }
                    }
                    else Journal(folder, "failed", 0, error is InvalidDataException ? error.Message : "更新未完成，原文件保持不变，请关闭其他工作台窗口后重试");
                    // Restarts whichever build is now at the target with --skip-update-once.
                    if (target != null && File.Exists(target)) Process.Start(new ProcessStartInfo(target, "--skip-update-once") { UseShellExecute = false });
                    return 1;
                }
                finally { if (replacement != null && File.Exists(replacement)) File.Delete(replacement); gate.ReleaseMutex(); }
            }
        }
    }

    static class DesktopUpdateCache
    {
        /// <summary>
        /// True only for a direct child of root with a GUID "N" name that is not a reparse point.
        /// </summary>
        private static bool OwnedDirectory(string root, string folder)
        {
            Guid id;
            return string.Equals(Path.GetDirectoryName(Path.GetFullPath(folder)), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase) && Guid.TryParseExact(Path.GetFileName(folder), "N", out id) && (File.GetAttributes(folder) & FileAttributes.ReparsePoint) == 0;
        }
        /// <summary>
        /// Chooses the highest-versioned folder newer than current whose manifest and package
        /// verify. Folders that already have install.json are skipped. When expected is given,
        /// version, hash and size must all match it. Any exception just skips that candidate; with
        /// no match it returns false, with folder "" and manifest null.
        /// </summary>
        internal static bool Find(string root, string current, string publicKey, DesktopUpdateManifest expected, out string folder, out DesktopUpdateManifest manifest)
        {
            folder = "";
            manifest = null;
            if (!Directory.Exists(root)) return false;
            foreach (string candidate in Directory.GetDirectories(root))
            {
                try
                {
                    if (!OwnedDirectory(root, candidate) || File.Exists(Path.Combine(candidate, "install.json"))) continue;
                    string manifestFile = Path.Combine(candidate, "manifest.json");
                    string package = Path.Combine(candidate, "package.download");
                    // The manifest size is capped at 131072 bytes before the file is read.
                    if (!File.Exists(manifestFile) || !File.Exists(package) || new FileInfo(manifestFile).Length > 131072 || (File.GetAttributes(manifestFile) & FileAttributes.ReparsePoint) != 0 || (File.GetAttributes(package) & FileAttributes.ReparsePoint) != 0) continue;
                    DesktopUpdateManifest candidateManifest = DesktopUpdateManifest.Read(File.ReadAllBytes(manifestFile), publicKey);
                    if (!DesktopUpdateManifest.IsNewer(candidateManifest.Version, current)) continue;
                    if (expected != null && (candidateManifest.Version != expected.Version || candidateManifest.Sha256 != expected.Sha256 || candidateManifest.Size != expected.Size)) continue;
                    candidateManifest.VerifyFile(package);
                    if (FileVersionInfo.GetVersionInfo(package).ProductVersion != candidateManifest.Version) continue;
                    // A later candidate replaces the held one only when strictly newer, so on
                    // equal versions the first one enumerated wins.
                    if (manifest == null || DesktopUpdateManifest.IsNewer(candidateManifest.Version, manifest.Version)) { folder = candidate; manifest = candidateManifest; }
                }
                catch (Exception) { }
            }
            return manifest != null;
        }
        /// <summary>
        /// Sorts folders newest first by last write time and never touches the first three. For
        /// example, with five folders only indices 3 and 4 are considered.
        /// </summary>
        internal static void Trim(string root, string keep)
        {
            if (!Directory.Exists(root)) return;
            string[] folders = Directory.GetDirectories(root);
            Array.Sort(folders, delegate(string a, string b) { return Directory.GetLastWriteTimeUtc(b).CompareTo(Directory.GetLastWriteTimeUtc(a)); });
            HashSet<string> allowed = new HashSet<string>(new[] { "manifest.json", "package.download", "install.json", "update-host.exe", "result.json", "ready.json", "ready.json.tmp" }, StringComparer.OrdinalIgnoreCase);
            for (int index = 3; index < folders.Length; index++)
            {
                string folder = folders[index];
                try
                {
                    // Skips the folder passed as keep, as well as folders that contain subfolders.
                    if (!OwnedDirectory(root, folder) || string.Equals(folder, keep, StringComparison.OrdinalIgnoreCase) || Directory.GetDirectories(folder).Length > 0) continue;
                    string install = Path.Combine(folder, "install.json");
                    if (File.Exists(install))
                    {
                        string result = Path.Combine(folder, "result.json");
                        // A used ticket is deleted only after a final status; starting or
                        // recovery_required folders stay.
                        if (!File.Exists(result)) continue;
                        Dictionary<string, object> state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(result));
                        string status = Convert.ToString(state["status"]);
                        if (status != "installed" && status != "rolled_back" && status != "failed") continue;
                    }
                    string[] files = Directory.GetFiles(folder);
                    bool safe = true;
                    // Any unknown file or reparse point keeps the whole folder.
                    foreach (string file in files) if (!allowed.Contains(Path.GetFileName(file)) || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) safe = false;
                    if (!safe) continue;
                    foreach (string file in files) File.Delete(file);
                    // Non-recursive delete; a file created meanwhile makes it throw, and the
                    // folder is then left in place.
                    Directory.Delete(folder, false);
                }
                catch (Exception) { }
            }
        }
    }
}
