/*
 * Installs and reverts a file-based patch for a Steam game. It finds Steam and the game folder,
 * reads a manifest of supported builds from a payload folder, and matches the game's resource pack
 * to one of those builds by size and SHA-256. PrepareEdition returns a LaunchPlan recording the
 * pack's path, size and write time, which ApplyEdition must then receive; both require the game to
 * be closed and the pack unchanged before any file is touched. Installing copies payload files in
 * through staged temp files with backups and then renames the stock pack aside, while reverting to
 * English moves it back. CheckInstalledFiles caches its last hash comparison in two fields, keyed
 * by a signature of file sizes and write times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal sealed class PortableInstall {
    internal const string SteamAppId = "5592220";
    /// <summary>
    /// The stock pack present means unpatched; after installing, the pack carries BackupPackName
    /// and the stock name is absent, which is the state InstalledProfile looks for.
    /// </summary>
    private const string StockName = "Defilade.pck", BackupPackName = "Defilade.original.pck", GameExe = "Defilade.exe";
    /// <summary>
    /// Matches one double-quoted token whose contents may contain backslash escapes; group 1 holds
    /// the raw contents, which DecodeVdf then unescapes.
    /// </summary>
    private static readonly Regex VdfString = new Regex("\"((?:\\\\.|[^\"\\\\])*)\"");

    /// <summary>
    /// Each path is relative both to the game folder and to a payload build folder; install,
    /// verification and payload checks all walk this list in order.
    /// </summary>
    private static readonly string[] PatchFiles = {
        "project.binary", "project.godot",
        ".godot/extension_list.cfg", ".godot/global_script_class_cache.cfg", ".godot/uid_cache.bin",
        "addons/sentry/sentry.gdextension", "addons/godotsteam/godotsteam.gdextension",
        "Defilade-zh-CN/bootstrap.gd", "Defilade-zh-CN/localize.gd", "Defilade-zh-CN/zh_util.gd",
        "Defilade-zh-CN/zh.json", "Defilade-zh-CN/zh_extra.json", "Defilade-zh-CN/zh_combat.json",
        "Defilade-zh-CN/zh_updates.json", "Defilade-zh-CN/solo_assist.gd", "Defilade-zh-CN/lan_assist.gd",
        "Defilade-zh-CN/lan_cheats.gd", "Defilade-zh-CN/lan_battle.gd", "Defilade-zh-CN/resources.zip",
        "Defilade-zh-CN/hud_zh.zip", "Defilade-zh-CN/skirmish_catalog.json"
    };

    /// <summary>
    /// Root of the payload folder: builds.txt, one folder per build Id, and a common folder used as
    /// fallback.
    /// </summary>
    private readonly string payload;
    private readonly List<Profile> profiles = new List<Profile>();
    /// <summary>
    /// Holds the message of any failure while reading builds.txt, so the constructor never throws
    /// for a bad manifest.
    /// </summary>
    private readonly string profileError;
    /// <summary>
    /// Signature of the last full hash comparison and its result, reused by CheckInstalledFiles
    /// when nothing visible has changed.
    /// </summary>
    private string examinedPatch;
    private bool examinedPatchMatches;
    internal string GameDirectory { get; set; }
    internal string SteamPath { get; set; }
    internal PortableInstall(string directory, bool findSteam) {
        payload = Path.Combine(directory, "payload");
        // A failure part way through can leave profiles partly filled, which is why other methods
        // test profileError before trusting the list.
        try {
            foreach (string line in File.ReadAllLines(Path.Combine(payload, "builds.txt"))) {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] parts = line.Split('|');
                // Each line is Id|Size|Hash, where Id is digits and Hash is 64 hex characters; an
                // unparsable Size throws from long.Parse and is caught below.
                if (parts.Length != 3 || !Regex.IsMatch(parts[0], @"^\d+$") || !Regex.IsMatch(parts[2], "^[0-9A-Fa-f]{64}$"))
                    throw new InvalidDataException("版本清单格式无效。");
                profiles.Add(new Profile { Id = parts[0], Size = long.Parse(parts[1], CultureInfo.InvariantCulture), Hash = parts[2] });
            }
            if (profiles.Count == 0) throw new InvalidDataException("版本清单为空。");
            // Sorts by numeric Id, highest first, so "10" ranks above "9"; profiles[0] is then the
            // fallback when the pack matches no entry.
            profiles.Sort(delegate(Profile left, Profile right) { return long.Parse(right.Id, CultureInfo.InvariantCulture).CompareTo(long.Parse(left.Id, CultureInfo.InvariantCulture)); });
        } catch (Exception ex) { profileError = ex.Message; }
        // With findSteam false, both properties stay null until a caller sets them.
        if (findSteam) { SteamPath = FindSteam(); GameDirectory = LocateGame(SteamPath); }
    }
    internal static bool IsGameDirectory(string directory) { return !string.IsNullOrWhiteSpace(directory) && File.Exists(Path.Combine(directory, GameExe)); }
    internal bool GameIsRunning() { using (Process process = FindGameProcess(true)) { return process != null; } }
    /// <summary>
    /// Returns the first process whose main module is this folder's exe, and the caller must
    /// dispose it; every other process is disposed here. A process that has exited is skipped, and
    /// one denied access counts only when includeInaccessible is set.
    /// </summary>
    internal Process FindGameProcess(bool includeInaccessible = false) {
        if (!IsGameDirectory(GameDirectory)) return null;
        string expected = Path.GetFullPath(Path.Combine(GameDirectory, GameExe));
        Process match = null;
        foreach (Process process in Process.GetProcessesByName("Defilade")) {
            try {
                try { if (match == null && string.Equals(process.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase)) match = process; }
                catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { if (match == null && includeInaccessible) match = process; }
            } finally { if (process != match) process.Dispose(); }
        }
        return match;
    }
    /// <summary>
    /// English needs only the installation checks. For the patch, the profile is chosen by pack
    /// size alone; with no size match, unverifiedSize is set and the highest-Id profile's payload
    /// is checked instead.
    /// </summary>
    internal string Validate(bool english, out bool unverifiedSize) {
        unverifiedSize = false;
        string error = CheckInstallation(english);
        if (error != null || english) return error;
        Profile profile;
        // If the pack vanishes after CheckInstallation, CurrentPack returns null and FileInfo
        // throws ArgumentNullException; a pack being replaced surfaces as IOException.
        try { profile = ProfileForSize(new FileInfo(CurrentPack()).Length); }
        catch (IOException) { return "游戏资源包正在更新。请等待 Steam 更新完成。"; }
        catch (ArgumentNullException) { return "游戏资源包正在移动。请稍后重试。"; }
        unverifiedSize = profile == null;
        return CheckPayload(profile ?? profiles[0]);
    }
    private string CheckInstallation(bool english) {
        if (!File.Exists(SteamPath)) return "找不到 Steam。请先安装并打开 Steam 客户端。";
        if (!IsGameDirectory(GameDirectory)) return "找不到 Defilade Demo。请点「浏览」选择包含 Defilade.exe 的文件夹。";
        if (CurrentPack() == null) return "找不到游戏资源包。请在 Steam 中验证游戏文件完整性。";
        // A broken manifest matters only for the patch, since English needs no payload files.
        if (!english && profileError != null) return "安装包不完整，请完整解压。";
        return null;
    }
    private string CheckPayload(Profile profile) {
        foreach (string patchFile in PatchFiles)
            if (!File.Exists(PayloadFile(profile, patchFile))) return "安装包缺少 " + Path.GetFileName(patchFile) + "，请完整解压。";
        return null;
    }
    /// <summary>
    /// Unlike Validate, checks the payload of every listed build, not only the one matching the
    /// pack.
    /// </summary>
    internal string CheckCompletePayload() {
        if (profileError != null || profiles.Count == 0) return profileError ?? "缺少支持文件清单。";
        foreach (Profile profile in profiles) { string error = CheckPayload(profile); if (error != null) return error; }
        return null;
    }
    internal LaunchPlan PrepareEdition(bool english) {
        string error = CheckInstallation(english); if (error != null) throw new InvalidOperationException(error);
        EnsureClosed(); string pack = CurrentPack();
        if (pack == null) throw new IOException("游戏资源包正在移动。请稍后重试。");
        FileInfo packInfo = new FileInfo(pack);
        LaunchPlan plan = new LaunchPlan { English = english, PackPath = pack, PackSize = packInfo.Length, PackWriteTimeUtc = packInfo.LastWriteTimeUtc };
        if (!english) {
            Profile installed = InstalledProfile();
            // A full hash recheck of already installed files lets this path skip hashing the large
            // pack.
            if (installed != null && CheckInstalledFiles(installed, true)) {
                plan.Patch = installed; plan.AlreadyInstalled = true;
                EnsurePackUnchanged(plan); return plan;
            }
            // A build counts as verified only when both size and hash match; the hash is uppercase
            // but compared case-insensitively.
            plan.PackHash = Hash(pack);
            plan.Patch = profiles.Find(delegate(Profile profile) { return profile.Size == plan.PackSize && string.Equals(profile.Hash, plan.PackHash, StringComparison.OrdinalIgnoreCase); });
            // The unverified fallback is the highest-Id build, and ApplyEdition refuses it unless
            // the caller passes acceptedUnverified.
            plan.Unverified = plan.Patch == null; if (plan.Unverified) plan.Patch = profiles[0];
            error = CheckPayload(plan.Patch); if (error != null) throw new InvalidOperationException(error);
        }
        // Hashing can take a while, so path, size and write time are checked again so the plan
        // still describes the pack on disk.
        EnsurePackUnchanged(plan);
        return plan;
    }
    internal void ApplyEdition(LaunchPlan plan, bool acceptedUnverified) {
        if (plan.Unverified && !acceptedUnverified) throw new InvalidOperationException("当前游戏资源尚未验证，请先确认兼容启动提示。");
        EnsureClosed(); EnsurePackUnchanged(plan);
        string stock = Path.Combine(GameDirectory, StockName), relocated = Path.Combine(GameDirectory, BackupPackName);
        // Reverting only moves the renamed pack back to the stock name; patch files in the game
        // folder stay as they are.
        if (plan.English) { if (!File.Exists(stock)) File.Move(relocated, stock); return; }
        if (plan.AlreadyInstalled) {
            // In the patched state the stock pack must stay absent; if it reappeared or a file no
            // longer hashes equal, the plan is stale.
            if (File.Exists(stock) || !CheckInstalledFiles(plan.Patch, true)) throw new IOException("已安装的补丁文件发生变化，请重新点击启动。");
            return;
        }
        InstallFiles(plan, stock, relocated);
    }
    /// <summary>
    /// Uses the cached comparison, and treats I/O or access errors as not patched.
    /// </summary>
    internal bool HasCurrentPatch() {
        try { Profile profile = InstalledProfile(); return profile != null && CheckInstalledFiles(profile, false); }
        catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Identifies the installed build by the renamed pack's size alone; if two builds share that
    /// size the answer is ambiguous and null is returned.
    /// </summary>
    private Profile InstalledProfile() {
        if (profileError != null || !IsGameDirectory(GameDirectory) || File.Exists(Path.Combine(GameDirectory, StockName))) return null;
        FileInfo backup = new FileInfo(Path.Combine(GameDirectory, BackupPackName));
        if (!backup.Exists) return null;
        Profile match = null;
        foreach (Profile profile in profiles)
            if (profile.Size == backup.Length) { if (match != null) return null; match = profile; }
        return match;
    }
    /// <summary>
    /// A cheap pass first rejects missing files or unequal lengths and builds a signature from the
    /// folder, build Id, each length and both write times. The cache is used only when recheck is
    /// false and the signature is identical; otherwise every pair is hashed and the result is
    /// stored.
    /// </summary>
    private bool CheckInstalledFiles(Profile profile, bool recheck) {
        StringBuilder signature = new StringBuilder(GameDirectory).Append('|').Append(profile.Id);
        foreach (string relative in PatchFiles) {
            FileInfo source = new FileInfo(PayloadFile(profile, relative)), target = new FileInfo(Path.Combine(GameDirectory, relative));
            if (!source.Exists || !target.Exists || source.Length != target.Length) return false;
            signature.Append('|').Append(source.Length).Append(':').Append(source.LastWriteTimeUtc.Ticks).Append(':').Append(target.LastWriteTimeUtc.Ticks);
        }
        string visibleSignature = signature.ToString();
        if (!recheck && visibleSignature == examinedPatch) return examinedPatchMatches;
        bool matches = true;
        foreach (string relative in PatchFiles)
            if (Hash(PayloadFile(profile, relative)) != Hash(Path.Combine(GameDirectory, relative))) { matches = false; break; }
        examinedPatch = visibleSignature;
        examinedPatchMatches = matches;
        return matches;
    }
    private void EnsurePackUnchanged(LaunchPlan plan) {
        string current = CurrentPack();
        // Path, existence, size and write time must all match the plan; any difference throws
        // IOException so the user starts over.
        if (!string.Equals(current, plan.PackPath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Steam 游戏资源已变化，请重新点击启动。");
        FileInfo info = new FileInfo(current);
        if (!info.Exists || info.Length != plan.PackSize || info.LastWriteTimeUtc != plan.PackWriteTimeUtc)
            throw new IOException("Steam 游戏资源已变化，请重新点击启动。");
    }
    /// <summary>
    /// Prefers the stock name, then the renamed pack, and returns null when neither exists.
    /// </summary>
    private string CurrentPack() {
        string stock = Path.Combine(GameDirectory, StockName);
        if (File.Exists(stock)) return stock;
        string relocated = Path.Combine(GameDirectory, BackupPackName);
        return File.Exists(relocated) ? relocated : null;
    }
    /// <summary>
    /// Returns the first match in sorted order, that is the highest Id with that size.
    /// </summary>
    private Profile ProfileForSize(long size) { return profiles.Find(delegate(Profile profile) { return profile.Size == size; }); }
    /// <summary>
    /// A build-specific file overrides the common one; the common path is returned even when it
    /// does not exist.
    /// </summary>
    private string PayloadFile(Profile profile, string relative) {
        string versioned = Path.Combine(payload, profile.Id, relative);
        return File.Exists(versioned) ? versioned : Path.Combine(payload, "common", relative);
    }
    /// <summary>
    /// Produces 64 uppercase hex characters with the dashes of BitConverter removed.
    /// </summary>
    private static string Hash(string file) { using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); }
    private void EnsureClosed() { if (GameIsRunning()) throw new InvalidOperationException("请先退出 Defilade Demo。"); }
    /// <summary>
    /// Stages every changed file first, checks again that the game is closed and the pack
    /// unchanged, then swaps files in; on any failure, applied changes are undone in reverse order
    /// and the exception is rethrown.
    /// </summary>
    private void InstallFiles(LaunchPlan plan, string stock, string relocated) {
        List<Change> changes = new List<Change>();
        // Random id tagging the temp files and the backup folder name, so runs do not collide.
        string owner = Guid.NewGuid().ToString("N");
        // Folder name is local time to the second, a dash and the first eight characters of owner.
        string backupDirectory = Path.Combine(GameDirectory, RebelResources.BackupDirectory, DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + owner.Substring(0, 8));
        string packBackup = null;
        try {
            foreach (string relative in PatchFiles) {
                string source = PayloadFile(plan.Patch, relative), target = Path.Combine(GameDirectory, relative);
                bool exists = File.Exists(target);
                // Identical files are skipped; comparing lengths first avoids hashing when sizes
                // differ.
                if (exists && new FileInfo(source).Length == new FileInfo(target).Length && Hash(source) == Hash(target)) continue;
                // Backup stays null for files that did not exist, so rollback deletes them instead
                // of restoring.
                Change change = new Change { Target = target, Staged = target + "." + owner + ".tmp", Backup = exists ? Path.Combine(backupDirectory, relative) : null };
                changes.Add(change);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, change.Staged);
                if (change.Backup != null) Directory.CreateDirectory(Path.GetDirectoryName(change.Backup));
            }
            // Staging may take time, so the game and pack are checked once more right before live
            // files change.
            EnsureClosed(); EnsurePackUnchanged(plan);
            // File.Replace puts the staged copy in place and moves the old target to its backup
            // path; Applied marks what rollback must undo.
            foreach (Change change in changes) { if (change.Backup == null) File.Move(change.Staged, change.Target); else File.Replace(change.Staged, change.Target, change.Backup); change.Applied = true; }
            if (File.Exists(stock)) {
                // File.Move fails when the destination exists, so an older renamed pack is first
                // moved into the backup folder.
                if (File.Exists(relocated)) { Directory.CreateDirectory(backupDirectory); string movedPack = Path.Combine(backupDirectory, BackupPackName); File.Move(relocated, movedPack); packBackup = movedPack; }
                File.Move(stock, relocated);
            }
        } catch {
            // The pack is restored only if its slot is still empty, then applied changes are
            // undone newest first; the finally block removes leftover staged files.
            if (packBackup != null && !File.Exists(relocated)) File.Move(packBackup, relocated);
            for (int i = changes.Count - 1; i >= 0; i--) { Change change = changes[i]; if (change.Applied) { if (change.Backup == null) File.Delete(change.Target); else File.Replace(change.Backup, change.Target, null); } }
            throw;
        } finally { foreach (Change change in changes) if (File.Exists(change.Staged)) File.Delete(change.Staged); }
    }
    /// <summary>
    /// Tries a running Steam process, then the registry's SteamExe and SteamPath values, then Steam
    /// under both Program Files folders, and returns null when none exist.
    /// </summary>
    private static string FindSteam() {
        foreach (Process process in Process.GetProcessesByName("steam")) using (process) {
            try { string path = process.MainModule.FileName; if (File.Exists(path)) return path; }
            catch (InvalidOperationException) {} catch (System.ComponentModel.Win32Exception) {}
        }
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")) {
            if (key != null) {
                string executable = key.GetValue("SteamExe") as string;
                if (File.Exists(executable)) return Path.GetFullPath(executable);
                string installed = key.GetValue("SteamPath") as string;
                if (!string.IsNullOrEmpty(installed) && File.Exists(Path.Combine(installed, "steam.exe"))) return Path.Combine(installed, "steam.exe");
            }
        }
        foreach (string root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) }) {
            string candidate = Path.Combine(root, "Steam", "steam.exe");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
    /// <summary>
    /// Starts with Steam's own folder and adds roots from libraryfolders.vdf, then reads installdir
    /// from this app's manifest in each library until a folder holding the exe is found.
    /// </summary>
    internal static string LocateGame(string steamPath) {
        if (string.IsNullOrWhiteSpace(steamPath)) return null;
        string steam = Path.GetDirectoryName(steamPath);
        HashSet<string> libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { steam };
        string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf)) foreach (string line in File.ReadLines(vdf)) {
            MatchCollection matches = VdfString.Matches(line);
            if (matches.Count >= 2) {
                string key = matches[0].Groups[1].Value, value = DecodeVdf(matches[1].Groups[1].Value);
                // Accepts lines whose first token is "path" or all digits and whose second token
                // is a rooted path.
                if ((key == "path" || Regex.IsMatch(key, @"^\d+$")) && Path.IsPathRooted(value)) libraries.Add(value);
            }
        }
        foreach (string library in libraries) {
            string steamApps = Path.Combine(library, "steamapps"), manifest = Path.Combine(steamApps, "appmanifest_" + SteamAppId + ".acf");
            if (!File.Exists(manifest)) continue;
            foreach (string line in File.ReadLines(manifest)) {
                MatchCollection matches = VdfString.Matches(line); if (matches.Count < 2 || matches[0].Groups[1].Value != "installdir") continue;
                string installDirectory = DecodeVdf(matches[1].Groups[1].Value);
                // installdir must be a single folder name, rejecting separators, "." and "..", so
                // the candidate stays inside steamapps/common.
                if (installDirectory != Path.GetFileName(installDirectory) || installDirectory == "." || installDirectory == "..") continue;
                string candidate = Path.Combine(steamApps, "common", installDirectory);
                if (IsGameDirectory(candidate)) return candidate;
            }
        }
        return null;
    }
    /// <summary>
    /// Undoes only the \\ and \" escapes; the raw text C:\\Games becomes C:\Games.
    /// </summary>
    private static string DecodeVdf(string value) { return value.Replace("\\\\", "\\").Replace("\\\"", "\""); }
    /// <summary>
    /// One line of builds.txt: build Id, expected pack size and SHA-256 hex.
    /// </summary>
    internal sealed class Profile { internal string Id; internal long Size; internal string Hash; }
    /// <summary>
    /// Snapshot taken by PrepareEdition; PackHash is set only when the pack was hashed, and Patch
    /// is null for English.
    /// </summary>
    internal sealed class LaunchPlan {
        internal bool English; internal string PackPath; internal long PackSize; internal DateTime PackWriteTimeUtc; internal string PackHash;
        internal Profile Patch; internal bool Unverified; internal bool AlreadyInstalled;
    }
    /// <summary>
    /// One file swap: Staged is the temp copy, Backup is null for new files, and Applied marks it
    /// for rollback.
    /// </summary>
    private sealed class Change { internal string Target, Staged, Backup; internal bool Applied; }
}
