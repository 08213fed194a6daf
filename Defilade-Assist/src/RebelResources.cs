/*
 * Manages an add-on folder inside the game directory. It fetches a signed release description from
 * a feed, checks its RSA signature and contents, downloads each listed asset into a per-version
 * cache, and installs them by staging a copy beside the game and swapping folders. The signed
 * bytes returned by Check are what later steps trust: DownloadAndInstall and InstallFromDirectory
 * verify them again rather than relying on a parsed object. Install state is recorded in an
 * in-folder receipt that Inspect, Verify, ReadInstalledVersion and Uninstall read back. A prior
 * folder without a receipt is moved into a backup folder so uninstalling can restore it.
 * Installing and uninstalling refuse to run while that directory's game executable is running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>Downloads, verifies, installs, checks, and removes Defilade-REB.</summary>
internal sealed class RebelResources {
    /// <summary>
    /// Inspect's verdict. NotInstalled is the default and is also left in place when the game
    /// folder is missing, or when the add-on folder exists without a receipt and without
    /// enabled.flag. Unmanaged means an enabled folder with no usable receipt. Damaged means a
    /// receipt exists but the folder disagrees with it.
    /// </summary>
    internal enum State { NotInstalled, Unmanaged, Installed, Damaged }

    /// <summary>
    /// Result of Inspect and Verify. Version is filled only once the version file has been read and
    /// agrees with the receipt. Verified is set only by Verify, after hashing or after reusing its
    /// cached outcome.
    /// </summary>
    internal sealed class Status {
        internal State State;
        internal string Version;
        internal string Detail;
        internal bool Verified;
        internal bool GameRunning;
    }

    /// <summary>
    /// Signed release description parsed from the envelope's inner JSON; property names match its
    /// keys, and Validate enforces every content rule before any caller sees it.
    /// </summary>
    public sealed class Manifest {
        public string channel { get; set; }
        public string version { get; set; }
        public string addon { get; set; }
        public int protocol { get; set; }
        public string[] gameBuilds { get; set; }
        public long totalSize { get; set; }
        public FileEntry[] files { get; set; }
        public string notes { get; set; }
    }

    /// <summary>
    /// One asset: a bare file name, its exact byte length, and its SHA-256 as 64 hex characters,
    /// compared without regard to case.
    /// </summary>
    public sealed class FileEntry {
        public string name { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    /// <summary>
    /// Outer JSON served by the feed. Both fields are Base64: manifest decodes to the UTF-8 JSON of
    /// a Manifest, and signature is an RSA signature over exactly those decoded bytes.
    /// </summary>
    public sealed class Envelope {
        public string manifest { get; set; }
        public string signature { get; set; }
    }

    /// <summary>
    /// Serialized as installed.json inside the installed folder. restore is a path relative to the
    /// game folder, beginning with the backup directory name, naming the folder to bring back on
    /// uninstall; empty means there is nothing to restore.
    /// </summary>
    public sealed class Receipt {
        public string channel { get; set; }
        public string version { get; set; }
        public int protocol { get; set; }
        public string gameBuild { get; set; }
        public string installedAt { get; set; }
        public string restore { get; set; }
        public FileEntry[] files { get; set; }
    }

    /// <summary>
    /// Hand-off from Check to DownloadAndInstall. Receipt here holds the raw envelope bytes, not an
    /// installed Receipt, and they are verified again before use.
    /// </summary>
    internal sealed class CheckResult {
        internal Manifest Manifest;
        internal byte[] Receipt;
    }

    internal const string AddonDirectory = "Defilade-REB";
    internal const string EnabledFlagName = "enabled.flag";
    internal const string VersionFileName = "resource-version.txt";
    internal const string ReceiptName = "installed.json";
    internal const string BackupDirectory = ".defilade-assist-backup";
    /// <summary>
    /// Validate accepts only manifests whose protocol equals this value.
    /// </summary>
    internal const int Protocol = 1;

    /// <summary>
    /// Caps: envelope and receipt JSON 64 KiB, each asset 64 MiB, all assets together 96 MiB.
    /// DownloadTo enforces a cap on the bytes actually received, not only on the declared length.
    /// </summary>
    private const long MetadataLimit = 64L * 1024;
    private const long ReceiptLimit = 64L * 1024;
    private const long FileLimit = 64L * 1024 * 1024;
    private const long TotalLimit = 96L * 1024 * 1024;
    /// <summary>
    /// Asset names and latest.json are resolved relative to this URI, so it must end with a slash;
    /// otherwise the last path segment would be replaced.
    /// </summary>
    private static readonly Uri DefaultFeed = new Uri("https://rebels-feed.example/downloads/rebels/");
    private static readonly Regex VersionPattern = new Regex(@"^\d{1,4}(?:\.\d{1,5}){3}$",
        RegexOptions.CultureInvariant);
    private static readonly Regex DigestPattern = new Regex("^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A name must start with a letter and may contain only letters, digits, dot, underscore and
    /// hyphen, with no separators. That keeps Path.Combine results directly inside the target
    /// folder.
    /// </summary>
    private static readonly Regex AssetPattern = new Regex("^[A-Za-z][A-Za-z0-9._-]{0,63}$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Game build identifiers are 5 to 12 digits.
    /// </summary>
    private static readonly Regex BuildPattern = new Regex(@"^\d{5,12}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Validate requires the manifest to list exactly these three names. Fingerprint and Inspect
    /// also rely on this set.
    /// </summary>
    private static readonly string[] RequiredAssets = { "rebels.zip", "rebmodels.zip", "techfix.zip" };

    private readonly string bundledRoot;
    private readonly string cache;
    private readonly Uri feed;
    /// <summary>
    /// Writable cache chosen on first use by ActiveCacheDirectory and reused for the object's
    /// lifetime.
    /// </summary>
    private string activeCache;
    /// <summary>
    /// Fingerprint last hashed by Verify, together with that hashing outcome;
    /// ResetVerificationCache clears both.
    /// </summary>
    private string examinedSignature;
    private bool examinedVerified;

    /// <summary>
    /// Set by the caller. Each use first checks it for Defilade.exe, and only RequiredGameDirectory
    /// makes it absolute.
    /// </summary>
    internal string GameDirectory { get; set; }

    internal RebelResources(string bundledRoot)
        : this(bundledRoot, DefaultCacheDirectory(), ResolveDefaultFeed()) {
    }

    /// <summary>Resolves the download feed, preferring an explicit override.</summary>
    private static Uri ResolveDefaultFeed() {
        // An override from the environment is accepted only when it is absolute, uses http or
        // https, and ends in '/'. Anything else, including a malformed value, falls back to the
        // default feed.
        try {
            string overridden = Environment.GetEnvironmentVariable("DEFILADE_ASSIST_REBELS_FEED");
            Uri candidate;
            if (!string.IsNullOrWhiteSpace(overridden) && overridden.EndsWith("/", StringComparison.Ordinal)
                && Uri.TryCreate(overridden, UriKind.Absolute, out candidate)
                && (candidate.Scheme == Uri.UriSchemeHttp || candidate.Scheme == Uri.UriSchemeHttps)) {
                return candidate;
            }
        } catch (ArgumentException) {
        } catch (UriFormatException) {
        }
        return DefaultFeed;
    }

    /// <summary>
    /// The cache path is made absolute up front. A null bundledRoot becomes empty, so
    /// DetectGameBuild then resolves payload relative to the current directory.
    /// </summary>
    internal RebelResources(string bundledRoot, string cache, Uri feed) {
        this.bundledRoot = bundledRoot ?? "";
        this.cache = Path.GetFullPath(cache);
        this.feed = feed ?? DefaultFeed;
    }

    internal static string DefaultCacheDirectory() {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "DefiladeAssist", "rebels");
    }

    /// <summary>
    /// Returns the first cache folder that can be created and written to, proven by writing and
    /// deleting a uniquely named probe file. The temp-folder fallback covers a blocked local
    /// application data path. If both fail, the primary path is still returned and remembered, so
    /// later writes raise their own errors.
    /// </summary>
    internal string ActiveCacheDirectory() {
        if (activeCache != null) {
            return activeCache;
        }

        string[] candidates = { cache, FallbackCacheDirectory() };
        foreach (string candidate in candidates) {
            try {
                Directory.CreateDirectory(candidate);
                string probe = Path.Combine(candidate, ".write-probe-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                activeCache = candidate;
                return candidate;
            } catch (IOException) {
                continue;
            } catch (UnauthorizedAccessException) {
                continue;
            }
        }

        activeCache = cache;
        return cache;
    }

    private static string FallbackCacheDirectory() {
        return Path.Combine(Path.GetTempPath(), "DefiladeAssist", "rebels");
    }

    /// <summary>
    /// Downloads the envelope from latest.json with a 64 KiB cap. It is verified and validated by
    /// ReadManifest before being cached, so a bad response throws and never replaces the cached
    /// copy.
    /// </summary>
    internal CheckResult Check(Action<string> status) {
        if (status != null) {
            status("正在检查叛军资源版本…");
        }

        byte[] receipt;
        using (MemoryStream buffer = new MemoryStream()) {
            DownloadTo(new Uri(feed, "latest.json"), buffer, MetadataLimit, null);
            receipt = buffer.ToArray();
        }

        Manifest release = ReadManifest(receipt);
        SaveCachedReceipt(receipt);
        return new CheckResult { Manifest = release, Receipt = receipt };
    }

    /// <summary>
    /// Turns raw envelope bytes into a validated Manifest in these steps: size check, envelope
    /// parse, Base64 decode, RSA PKCS#1 SHA-256 signature check against the embedded public key,
    /// then parse and Validate the signed inner JSON. Parse, Base64 and crypto failures are
    /// rewrapped as InvalidDataException, so callers handle one exception type for any bad input.
    /// </summary>
    internal static Manifest ReadManifest(byte[] receipt) {
        if (receipt == null || receipt.Length == 0 || receipt.Length > MetadataLimit) {
            throw new InvalidDataException("服务器返回了不完整的叛军资源发布信息。");
        }

        try {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // JSON length cap matches the byte cap, and the small recursion limit rejects deeply
            // nested input before it is bound.
            serializer.MaxJsonLength = (int)MetadataLimit;
            serializer.RecursionLimit = 8;
            Envelope envelope = serializer.Deserialize<Envelope>(Encoding.UTF8.GetString(receipt));
            if (envelope == null || envelope.manifest == null || envelope.signature == null) {
                throw new InvalidDataException("服务器返回了不完整的叛军资源签名。");
            }

            byte[] manifestBytes = Convert.FromBase64String(envelope.manifest);
            byte[] signature = Convert.FromBase64String(envelope.signature);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(
                new CspParameters(24))) {
                // The imported public key lives only in this object and is not kept in a key
                // container.
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters {
                    Modulus = Convert.FromBase64String(
                        "wsmwOJqaexUWmo0HCIVuu9MDbCeXvVAWTFE8Z6fRNoF4pTv+3wtshHcCwx0Qtbv6E+5VCd2Tvf/pNoDZLNjlXoaXvasAaoNcdzao1yVoPhKoMDDKHbyFP3li6TE7r9fxXO/z5GEIL3s1DDeOTOx26VQJgZwsnTas7ALL1kX/rHAbVM4GKihCJOGbgzsMPp6uqYLyYKse37VSoTI7KnQEJNA7I4vgMpbLcjXJVHp/U44IRZVT1dta3shNDhpGDO1Zzc3SBoXSDRWUiJnijUaMu9GCUf03MUEzwamrH10aBamvIVBYEnCfG8aEv1H/oLlSotRdXA6DnWMaLiIpArZbxYln3rCY5kf2zfMhq7Nblp5ysiNH6nMzsNxvhNCDS/ZKVj52371qXINrdNAoFv1jiW8W/g8QVdME/NWoGnorlMzuDvRz97BrY/XvdGc0PMUGB1dEm2xB8qM0AP0dpuFQ/rDxWMPXMCLg+OHc1FTEfT3GWhJkwPMI07/KEilrjDCd"),
                    Exponent = Convert.FromBase64String("AQAB")
                });
                // The signature covers the decoded manifest bytes exactly, and those bytes are
                // parsed only after it holds.
                if (!rsa.VerifyData(manifestBytes, CryptoConfig.MapNameToOID("SHA256"), signature)) {
                    throw new InvalidDataException("叛军资源签名校验失败。");
                }
            }

            Manifest release = serializer.Deserialize<Manifest>(Encoding.UTF8.GetString(manifestBytes));
            Validate(release);
            return release;
        } catch (Exception ex) when (ex is ArgumentException || ex is FormatException
            || ex is InvalidOperationException || ex is CryptographicException) {
            throw new InvalidDataException("服务器返回了无效的叛军资源签名。", ex);
        }
    }

    private static void Validate(Manifest release) {
        if (release == null) {
            throw new InvalidDataException("叛军资源清单为空。");
        }

        Version version;
        if (release.channel != "rebels" || release.addon != AddonDirectory
            || !VersionPattern.IsMatch(release.version ?? "")
            || !Version.TryParse(release.version, out version) || version.ToString() != release.version
            || release.protocol != Protocol) {
            throw new InvalidDataException("叛军资源清单的通道或版本信息无效。");
        }

        // Requires between 1 and 32 builds, each all digits and none repeated.
        if (release.gameBuilds == null || release.gameBuilds.Length == 0 || release.gameBuilds.Length > 32) {
            throw new InvalidDataException("叛军资源清单缺少目标游戏构建。");
        }
        HashSet<string> builds = new HashSet<string>(StringComparer.Ordinal);
        foreach (string build in release.gameBuilds) {
            if (build == null || !BuildPattern.IsMatch(build) || !builds.Add(build)) {
                throw new InvalidDataException("叛军资源清单包含无效的游戏构建。");
            }
        }

        // The count must equal the required set, so no extra files can be listed.
        if (release.files == null || release.files.Length != RequiredAssets.Length) {
            throw new InvalidDataException("叛军资源清单的文件数量无效。");
        }

        long total = 0;
        // The name set ignores case, so names differing only in case count as duplicates, and the
        // required-name check below also ignores case.
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (FileEntry entry in release.files) {
            if (entry == null || entry.name == null || !AssetPattern.IsMatch(entry.name)
                || !names.Add(entry.name) || entry.size <= 0 || entry.size > FileLimit
                || !DigestPattern.IsMatch(entry.sha256 ?? "")) {
                throw new InvalidDataException("叛军资源清单包含无效的文件。");
            }
            // Cannot overflow: at most three entries of at most 64 MiB each.
            total += entry.size;
        }

        foreach (string required in RequiredAssets) {
            if (!names.Contains(required)) {
                throw new InvalidDataException("叛军资源清单缺少 " + required + "。");
            }
        }

        // The declared totalSize must equal the sum; sizes 10, 20 and 30 require totalSize 60.
        if (total > TotalLimit || total != release.totalSize) {
            throw new InvalidDataException("叛军资源清单的总大小无效。");
        }
    }

    /// <summary>
    /// Exact, case-sensitive membership test against the three required names.
    /// </summary>
    internal static bool IsRequiredAsset(string name) {
        return Array.IndexOf(RequiredAssets, name) >= 0;
    }

    /// <summary>
    /// Verifies the signed bytes from Check again and requires the same version as the Manifest
    /// object, so a changed object cannot pass with older valid bytes. Files go into
    /// downloads/version under the cache, and a cached file with the right size and digest is
    /// reused. Otherwise the file is downloaded to a .part file, checked, and renamed, so the final
    /// name only ever holds a verified file. Other version folders are then pruned and installation
    /// proceeds from this folder.
    /// </summary>
    internal Manifest DownloadAndInstall(CheckResult check, Action<string> status) {
        if (check == null || check.Manifest == null || check.Receipt == null) {
            throw new InvalidOperationException("尚未取得叛军资源清单，请先检查更新。");
        }

        Manifest pinned = ReadManifest(check.Receipt);
        if (pinned.version != check.Manifest.version) {
            throw new InvalidDataException("叛军资源清单在下载前发生变化，请重试。");
        }

        string game = RequiredGameDirectory();
        // Checked before any download; InstallFromDirectory checks again before moving folders.
        EnsureGameClosed(game);

        string downloads = Path.Combine(ActiveCacheDirectory(), "downloads", pinned.version);
        try {
            Directory.CreateDirectory(downloads);
        } catch (UnauthorizedAccessException ex) {
            throw new InvalidOperationException(
                "无法写入叛军资源缓存目录（访问被拒绝）：" + downloads + "。请检查杀毒软件或 Windows「受控文件夹访问」权限，"
                + "或改用管理员身份运行启动器。本次失败不影响普通启动。", ex);
        } catch (IOException ex) {
            throw new InvalidOperationException(
                "无法创建叛军资源缓存目录：" + downloads + "。请检查磁盘空间与写入权限；本次失败不影响普通启动。", ex);
        }
        foreach (FileEntry entry in pinned.files) {
            string destination = Path.Combine(downloads, entry.name);
            if (File.Exists(destination) && new FileInfo(destination).Length == entry.size
                && CheckFileDigest(destination, entry.sha256)) {
                continue;
            }
            // A leftover file that failed the size or digest check is removed before downloading
            // again.
            if (File.Exists(destination)) {
                File.Delete(destination);
            }

            if (status != null) {
                status("正在下载叛军资源 " + entry.name + "…");
            }
            string partial = destination + ".part";
            try {
                // FileMode.Create truncates any .part left by an earlier attempt. The cap passed
                // is the expected size, so a server sending more bytes fails mid-stream.
                using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write)) {
                    DownloadTo(new Uri(feed, entry.name), output, entry.size,
                        delegate(long received, long total) {
                            if (status != null && total > 0) {
                                status("正在下载 " + entry.name + "（" + Megabytes(received) + " / "
                                    + Megabytes(total) + "）…");
                            }
                        });
                }
                // Size and SHA-256 are checked on the closed file before it can replace the
                // destination.
                if (new FileInfo(partial).Length != entry.size || !CheckFileDigest(partial, entry.sha256)) {
                    throw new InvalidDataException("叛军资源 " + entry.name + " 校验失败。");
                }
            } catch {
                if (File.Exists(partial)) {
                    try {
                        File.Delete(partial);
                    } catch (IOException) {
                    } catch (UnauthorizedAccessException) {
                    }
                }
                throw;
            }
            // File.Move does not overwrite, so any file now at the destination is removed first.
            if (File.Exists(destination)) {
                File.Delete(destination);
            }
            File.Move(partial, destination);
        }

        // Keep only the current version's cache.
        PruneDownloads(pinned.version);

        if (status != null) {
            status("正在校验并安装叛军资源 V" + pinned.version + "…");
        }
        // Passes the original signed bytes so the installer verifies them itself.
        return InstallFromDirectory(downloads, check.Receipt, status);
    }

    /// <summary>
    /// Installs from a folder of assets. It verifies the signed bytes and every source file, then
    /// copies the assets into a fresh stage folder and checks each copy again. Next it writes
    /// enabled.flag, the receipt and the version file, moves the current add-on folder aside, and
    /// moves the stage into place. The stage sits inside the game folder, on the same volume, which
    /// Directory.Move requires.
    /// </summary>
    internal Manifest InstallFromDirectory(string sourceDirectory, byte[] receipt, Action<string> status) {
        Manifest release = ReadManifest(receipt);
        string game = RequiredGameDirectory();
        EnsureGameClosed(game);

        string source = Path.GetFullPath(sourceDirectory);
        if (!Directory.Exists(source)) {
            throw new InvalidDataException("叛军资源缓存目录不存在。");
        }
        foreach (FileEntry entry in release.files) {
            string candidate = Path.Combine(source, entry.name);
            if (!File.Exists(candidate) || new FileInfo(candidate).Length != entry.size
                || !CheckFileDigest(candidate, entry.sha256)) {
                throw new InvalidDataException("叛军资源 " + entry.name + " 未通过大小或 SHA-256 校验。");
            }
        }

        // A local timestamp plus 8 random hex characters keeps backup names distinct, even for two
        // operations in the same second.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string target = Path.Combine(game, AddonDirectory);
        string backupRoot = Path.Combine(game, BackupDirectory);
        // owned means the current folder has a receipt file. An owned folder is moved to
        // rebels-old and deleted after success. A folder without a receipt is kept as
        // rebels-manual and recorded for restore.
        bool owned = File.Exists(Path.Combine(target, ReceiptName));
        Receipt previous = owned ? ReadReceipt(target) : null;
        // The previous receipt's restore path is carried forward only if SafeRestorePath accepts
        // it, so reinstalling over an owned install keeps pointing at the earlier manual backup.
        string safeRestore = previous != null ? SafeRestorePath(game, previous.restore) : "";
        string manualBackup = "";
        if (!owned && Directory.Exists(target)) {
            manualBackup = Path.Combine(backupRoot, "rebels-manual-" + stamp);
        }
        string oldTarget = owned && Directory.Exists(target)
            ? Path.Combine(backupRoot, "rebels-old-" + stamp)
            : "";
        string stage = Path.Combine(game, ".defilade-assist-rebels-stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);

        try {
            foreach (FileEntry entry in release.files) {
                string destination = Path.Combine(stage, entry.name);
                File.Copy(Path.Combine(source, entry.name), destination);
                if (new FileInfo(destination).Length != entry.size || !CheckFileDigest(destination, entry.sha256)) {
                    throw new IOException("叛军资源 " + entry.name + " 复制后校验失败。");
                }
            }

            // Inspect requires these three files in the installed folder.
            WriteText(Path.Combine(stage, EnabledFlagName), "1\n");
            // Restore precedence: a manual backup made by this install, else the previous
            // receipt's safely resolved restore path, else empty. gameBuild is empty when
            // detection fails or is ambiguous.
            Receipt installed = new Receipt {
                channel = "rebels",
                version = release.version,
                protocol = release.protocol,
                gameBuild = DetectGameBuild(game),
                installedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                restore = manualBackup.Length > 0 ? RelativeBackup(manualBackup) : safeRestore.Length > 0 ? previous.restore : "",
                files = release.files
            };
            JavaScriptSerializer receiptSerializer = new JavaScriptSerializer();
            receiptSerializer.MaxJsonLength = (int)ReceiptLimit;
            receiptSerializer.RecursionLimit = 8;
            WriteText(Path.Combine(stage, ReceiptName), receiptSerializer.Serialize(installed));
            WriteText(Path.Combine(stage, VersionFileName), release.version + "\n");

            // Re-check immediately before mutating the installation state.
            EnsureGameClosed(game);
            // The existing folder goes to rebels-old when owned and to rebels-manual otherwise.
            string previousMove = owned ? oldTarget : manualBackup;
            bool moved = false;
            if (Directory.Exists(target)) {
                Directory.CreateDirectory(backupRoot);
                Directory.Move(target, previousMove);
                moved = true;
            }

            // If moving the stage in fails, the previous folder is moved back when the target name
            // is still free, and the error is rethrown.
            try {
                Directory.Move(stage, target);
            } catch {
                if (moved && !Directory.Exists(target) && previousMove.Length > 0 && Directory.Exists(previousMove)) {
                    Directory.Move(previousMove, target);
                }
                throw;
            }
            // The old owned folder is deleted only after the new one is in place; if deletion
            // fails, it stays in the backup folder.
            if (owned && oldTarget.Length > 0) {
                TryDeleteDirectory(oldTarget);
            }
            // Clears Verify's cached outcome, which described the replaced files.
            ResetVerificationCache();
            return release;
        } finally {
            // The stage still exists only if a step before the swap failed; it is then deleted on
            // a best-effort basis.
            if (Directory.Exists(stage)) {
                TryDeleteDirectory(stage);
            }
        }
    }

    /// <summary>
    /// Status check without hashing. It requires Defilade.exe, then the add-on folder, and then
    /// classifies the folder by enabled.flag and the receipt. With a receipt, the version file must
    /// exist and agree with the receipt version when that is non-empty. Each receipt entry must
    /// name a required asset whose file exists with the recorded size.
    /// </summary>
    internal Status Inspect() {
        Status status = new Status();
        string game = GameDirectory;
        if (string.IsNullOrWhiteSpace(game) || !File.Exists(Path.Combine(game, "Defilade.exe"))) {
            status.Detail = "未找到游戏目录";
            return status;
        }
        // Running state is reported alongside every later outcome.
        status.GameRunning = GameIsRunning(game);

        string target = Path.Combine(game, AddonDirectory);
        if (!Directory.Exists(target)) {
            status.Detail = "未安装";
            return status;
        }

        bool enabled = File.Exists(Path.Combine(target, EnabledFlagName));
        Receipt receipt = ReadReceipt(target);
        if (receipt == null || receipt.files == null || receipt.files.Length == 0) {
            if (!enabled) {
                status.Detail = "目录存在但未启用";
                return status;
            }
            status.State = State.Unmanaged;
            status.Detail = "非启动器安装";
            return status;
        }
        if (!enabled) {
            return Damaged(status, "缺少 enabled.flag");
        }

        string version = ReadVersionFile(target);
        if (version.Length == 0) {
            return Damaged(status, "缺少 resource-version.txt");
        }
        // A missing or empty receipt version skips this comparison.
        if (receipt.version != null && receipt.version.Length > 0 && receipt.version != version) {
            return Damaged(status, "版本文件与安装回执不一致");
        }
        status.Version = version;

        foreach (FileEntry entry in receipt.files) {
            if (entry == null || entry.name == null || !IsRequiredAsset(entry.name)) {
                return Damaged(status, "安装回执包含无效文件");
            }
            string candidate = Path.Combine(target, entry.name);
            if (!File.Exists(candidate) || new FileInfo(candidate).Length != entry.size) {
                return Damaged(status, "文件缺失或大小不符：" + entry.name);
            }
        }

        status.State = State.Installed;
        return status;
    }

    /// <summary>
    /// Adds SHA-256 checking to an Installed result. If the Fingerprint (version, folder, and each
    /// required asset's size and write time) equals the last one hashed, that outcome is reused
    /// without reading the files. Otherwise hashing stops at the first mismatching file.
    /// </summary>
    internal Status Verify() {
        Status status = Inspect();
        if (status.State != State.Installed) {
            return status;
        }

        string game = GameDirectory;
        string target = Path.Combine(game, AddonDirectory);
        Receipt receipt = ReadReceipt(target);
        string signature = Fingerprint(target, status.Version);
        if (signature == examinedSignature) {
            status.Verified = examinedVerified;
            if (!examinedVerified) {
                return Damaged(status, "文件校验失败");
            }
            return status;
        }

        bool verified = true;
        string failedFile = null;
        foreach (FileEntry entry in receipt.files) {
            if (!CheckFileDigest(Path.Combine(target, entry.name), entry.sha256)) {
                verified = false;
                failedFile = entry.name;
                break;
            }
        }
        // Remembers the outcome for this fingerprint so the next call on unchanged files skips
        // hashing.
        examinedSignature = signature;
        examinedVerified = verified;
        if (!verified) {
            return Damaged(status, "文件校验失败：" + failedFile);
        }
        status.Verified = true;
        return status;
    }

    /// <summary>
    /// Makes the next Verify hash the files again.
    /// </summary>
    internal void ResetVerificationCache() {
        examinedSignature = null;
        examinedVerified = false;
    }

    /// <summary>
    /// Version for display: the version file when valid, otherwise the receipt's version. Returns
    /// null when there is no game folder, no add-on folder, or no usable receipt.
    /// </summary>
    internal string ReadInstalledVersion() {
        string game = GameDirectory;
        if (string.IsNullOrWhiteSpace(game)) {
            return null;
        }
        string target = Path.Combine(game, AddonDirectory);
        if (!Directory.Exists(target)) {
            return null;
        }
        string version = ReadVersionFile(target);
        if (version.Length > 0) {
            return version;
        }
        Receipt receipt = ReadReceipt(target);
        return receipt == null ? null : receipt.version;
    }

    internal string DetectGameBuild() {
        return DetectGameBuild(GameDirectory);
    }

    private string DetectGameBuild(string game) {
        try {
            if (string.IsNullOrWhiteSpace(game)) {
                return "";
            }

            string buildsPath = Path.Combine(bundledRoot, "payload", "builds.txt");
            if (!File.Exists(buildsPath)) {
                return "";
            }

            string packCandidate = Path.Combine(game, "Defilade.pck");
            if (!File.Exists(packCandidate)) {
                packCandidate = Path.Combine(game, "Defilade.original.pck");
            }
            if (!File.Exists(packCandidate)) {
                return "";
            }

            long currentLength = new FileInfo(packCandidate).Length;
            string detected = "";
            foreach (string catalogLine in File.ReadAllLines(buildsPath)) {
                string[] fields = catalogLine.Split('|');
                long expectedLength;
                // NumberStyles.None permits digits only, with no sign, spaces or group separators.
                if (fields.Length == 3 && BuildPattern.IsMatch(fields[0])
                    && long.TryParse(fields[1], NumberStyles.None,
                        CultureInfo.InvariantCulture, out expectedLength)
                    && expectedLength == currentLength) {
                    if (detected.Length > 0) {
                        return "";
                    }
                    detected = fields[0];
                }
            }

            return detected;
        } catch (IOException) {
            return "";
        } catch (UnauthorizedAccessException) {
            return "";
        }
    }

    /// <summary>
    /// Exact ordinal match against the manifest's build list; an empty build, meaning unknown,
    /// never counts as supported.
    /// </summary>
    internal static bool BuildIsSupported(Manifest manifest, string build) {
        if (manifest == null || manifest.gameBuilds == null || string.IsNullOrEmpty(build)) {
            return false;
        }
        foreach (string supported in manifest.gameBuilds) {
            if (supported == build) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes a folder that has a readable receipt. It is moved into the backup folder as
    /// rebels-removed, then the receipt's restore folder is moved back if it resolves safely and
    /// exists, then the removed copy is deleted. Moving rather than deleting first lets a failed
    /// restore put the add-on back.
    /// </summary>
    internal void Uninstall(Action<string> status) {
        string game = RequiredGameDirectory();
        EnsureGameClosed(game);
        string target = Path.Combine(game, AddonDirectory);
        if (!Directory.Exists(target)) {
            throw new InvalidOperationException("未检测到已安装的叛军资源。");
        }

        Receipt receipt = ReadReceipt(target);
        if (receipt == null) {
            throw new InvalidOperationException("该 Defilade-REB 目录不是启动器安装的，无法自动卸载。");
        }

        status("正在卸载叛军资源…");
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        string backupRoot = Path.Combine(game, BackupDirectory);
        string removed = Path.Combine(backupRoot, "rebels-removed-" + stamp);
        Directory.CreateDirectory(backupRoot);
        Directory.Move(target, removed);

        string restore = SafeRestorePath(game, receipt.restore);
        if (restore.Length > 0 && Directory.Exists(restore)) {
            try {
                Directory.Move(restore, target);
            } catch {
                // Puts the removed folder back only if the target name is still free, then
                // rethrows.
                if (!Directory.Exists(target) && Directory.Exists(removed)) {
                    Directory.Move(removed, target);
                }
                throw;
            }
        }
        TryDeleteDirectory(removed);
        ResetVerificationCache();
    }

    private static Status Damaged(Status status, string detail) {
        status.State = State.Damaged;
        status.Detail = detail;
        return status;
    }

    /// <summary>
    /// Returns the game folder as a full path, or throws when Defilade.exe is absent; install and
    /// uninstall go through here.
    /// </summary>
    private string RequiredGameDirectory() {
        string game = GameDirectory;
        if (string.IsNullOrWhiteSpace(game) || !File.Exists(Path.Combine(game, "Defilade.exe"))) {
            throw new InvalidOperationException("未找到 Defilade 游戏目录。");
        }
        return Path.GetFullPath(game);
    }

    internal static bool IsGameDirectory(string directory) {
        return !string.IsNullOrWhiteSpace(directory) && File.Exists(Path.Combine(directory, "Defilade.exe"));
    }

    internal bool GameIsRunning() {
        string game = GameDirectory;
        return !string.IsNullOrWhiteSpace(game) && GameIsRunning(game);
    }

    /// <summary>
    /// Matches processes named Defilade by their executable's full path. A process whose module
    /// path cannot be read with a Win32Exception counts as running, so the check leans toward
    /// refusing. One that raises InvalidOperationException is skipped.
    /// </summary>
    private static bool GameIsRunning(string game) {
        try {
            string exe = Path.GetFullPath(Path.Combine(game, "Defilade.exe"));
            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName("Defilade")) {
                using (process) {
                    try {
                        string path = process.MainModule.FileName;
                        if (string.Equals(path, exe, StringComparison.OrdinalIgnoreCase)) {
                            return true;
                        }
                    } catch (InvalidOperationException) {
                    } catch (System.ComponentModel.Win32Exception) {
                        return true;
                    }
                }
            }
        } catch (InvalidOperationException) {
        } catch (System.ComponentModel.Win32Exception) {
        }
        return false;
    }

    /// <summary>
    /// Throws InvalidOperationException while the game in this folder is running.
    /// </summary>
    private static void EnsureGameClosed(string game) {
        if (GameIsRunning(game)) {
            throw new InvalidOperationException("请先退出 Defilade Demo。");
        }
    }

    /// <summary>
    /// Deletes every version folder under downloads except keepVersion, comparing full paths
    /// without regard to case. I/O and access errors are ignored.
    /// </summary>
    private void PruneDownloads(string keepVersion) {
        try {
            string downloads = Path.Combine(ActiveCacheDirectory(), "downloads");
            if (!Directory.Exists(downloads)) {
                return;
            }
            string keep = Path.GetFullPath(Path.Combine(downloads, keepVersion));
            foreach (string directory in Directory.GetDirectories(downloads)) {
                if (!string.Equals(Path.GetFullPath(directory), keep, StringComparison.OrdinalIgnoreCase)) {
                    TryDeleteDirectory(directory);
                }
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Writes latest.json to a uniquely named temporary file and then replaces the old copy. I/O
    /// and access failures are ignored, so Check still returns its result.
    /// </summary>
    private void SaveCachedReceipt(byte[] receipt) {
        try {
            string directory = ActiveCacheDirectory();
            string destination = Path.Combine(directory, "latest.json");
            string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, receipt);
            if (File.Exists(destination)) {
                File.Delete(destination);
            }
            File.Move(temporary, destination);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the receipt is missing, over 64 KiB, unreadable or
    /// unparsable, on another channel, or lists no files. Callers treat null as a folder not
    /// installed by this class.
    /// </summary>
    private Receipt ReadReceipt(string directory) {
        try {
            string path = Path.Combine(directory, ReceiptName);
            if (!File.Exists(path) || new FileInfo(path).Length > ReceiptLimit) {
                return null;
            }
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = (int)ReceiptLimit;
            serializer.RecursionLimit = 8;
            Receipt receipt = serializer.Deserialize<Receipt>(File.ReadAllText(path, Encoding.UTF8));
            if (receipt == null || receipt.channel != "rebels" || receipt.files == null || receipt.files.Length == 0) {
                return null;
            }
            return receipt;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        } catch (ArgumentException) {
            return null;
        } catch (InvalidOperationException) {
            return null;
        }
    }

    /// <summary>
    /// Returns the trimmed version when the file is at most 256 bytes and matches the four-part
    /// pattern; otherwise it returns empty.
    /// </summary>
    private static string ReadVersionFile(string directory) {
        try {
            string path = Path.Combine(directory, VersionFileName);
            if (!File.Exists(path) || new FileInfo(path).Length > 256) {
                return "";
            }
            string version = File.ReadAllText(path, Encoding.UTF8).Trim();
            return version.Length > 0 && version.Length <= 64 && VersionPattern.IsMatch(version)
                ? version : "";
        } catch (IOException) {
            return "";
        } catch (UnauthorizedAccessException) {
            return "";
        }
    }

    /// <summary>
    /// The folder path is part of the value, so a different game folder never reuses another
    /// folder's outcome.
    /// </summary>
    private string Fingerprint(string target, string version) {
        // Identify the installed assets by size and write time so unchanged files are not hashed again.
        StringBuilder value = new StringBuilder(version).Append('|').Append(target);
        foreach (string asset in RequiredAssets) {
            FileInfo info = new FileInfo(Path.Combine(target, asset));
            value.Append('|').Append(asset).Append(':').Append(info.Length)
                .Append(':').Append(info.LastWriteTimeUtc.Ticks);
        }
        return value.ToString();
    }

    /// <summary>
    /// Accepts only a relative path inside the backup directory: after backslashes become slashes,
    /// it must start with the backup name and a slash and contain no '..'. The full-path prefix
    /// test against the backup root plus a separator then confirms containment. Returns the
    /// absolute path, or empty when rejected.
    /// </summary>
    private static string SafeRestorePath(string game, string restore) {
        if (string.IsNullOrEmpty(restore) || Path.IsPathRooted(restore)) {
            return "";
        }
        string normalized = restore.Replace('\\', '/');
        if (!normalized.StartsWith(BackupDirectory + "/", StringComparison.Ordinal)
            || normalized.IndexOf("..", StringComparison.Ordinal) >= 0) {
            return "";
        }
        try {
            string candidate = Path.GetFullPath(Path.Combine(game, normalized.Replace('/', '\\')));
            string backupRoot = Path.GetFullPath(Path.Combine(game, BackupDirectory))
                + Path.DirectorySeparatorChar;
            return candidate.StartsWith(backupRoot, StringComparison.OrdinalIgnoreCase) ? candidate : "";
        } catch (ArgumentException) {
            return "";
        } catch (NotSupportedException) {
            return "";
        }
    }

    /// <summary>
    /// Stored with a forward slash; SafeRestorePath converts it back when resolving.
    /// </summary>
    private static string RelativeBackup(string absolute) {
        string name = Path.GetFileName(absolute);
        return BackupDirectory + "/" + name;
    }

    /// <summary>
    /// UTF-8 without a byte-order mark.
    /// </summary>
    private static void WriteText(string path, string content) {
        File.WriteAllText(path, content, new UTF8Encoding(false));
    }

    private static void TryDeleteDirectory(string path) {
        try {
            Directory.Delete(path, true);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// For example, 1572864 bytes gives "1.5 MB".
    /// </summary>
    private static string Megabytes(long bytes) {
        return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    }

    private static bool CheckFileDigest(string path, string expected) {
        using (FileStream stream = File.OpenRead(path)) {
            return MatchesDigest(stream, expected);
        }
    }

    /// <summary>
    /// BitConverter produces upper-case hex, and the comparison ignores case, so lower-case
    /// manifest digests still match.
    /// </summary>
    private static bool MatchesDigest(Stream data, string expected) {
        using (SHA256 sha = SHA256.Create()) {
            string actual = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Streams a GET into output. Redirects are not followed, so a 3xx reply fails the 200 check.
    /// It also fails when the declared length exceeds limit or the bytes received do. Timeouts are
    /// 15 s for the response and 60 s per read, and the Reload cache policy bypasses local HTTP
    /// caches.
    /// </summary>
    private static void DownloadTo(Uri uri, Stream output, long limit, Action<long, long> progress) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        request.AllowAutoRedirect = false;
        request.UserAgent = "DefiladeAssist";
        request.Timeout = 15000;
        request.ReadWriteTimeout = 60000;
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
            System.Net.Cache.RequestCacheLevel.Reload);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK) {
                throw new InvalidDataException("资源服务器返回了无效的文件。");
            }
            // An unknown length (-1) passes here; the read loop still enforces the cap.
            if (response.ContentLength > limit) {
                throw new InvalidDataException("服务端文件大小超过限制。");
            }
            using (Stream input = response.GetResponseStream()) {
                byte[] buffer = new byte[32768];
                long total = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) != 0) {
                    total += read;
                    if (total > limit) {
                        throw new InvalidDataException("下载超过大小限制。");
                    }
                    output.Write(buffer, 0, read);
                    if (progress != null) {
                        progress(total, response.ContentLength);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Applies the same signature and file checks as InstallFromDirectory without touching the game
    /// folder; the source path is used as given.
    /// </summary>
    internal static Manifest VerifyDirectory(string sourceDirectory, byte[] receipt) {
        Manifest release = ReadManifest(receipt);
        foreach (FileEntry entry in release.files) {
            string candidate = Path.Combine(sourceDirectory, entry.name);
            if (!File.Exists(candidate) || new FileInfo(candidate).Length != entry.size
                || !CheckFileDigest(candidate, entry.sha256)) {
                throw new InvalidDataException("资源文件与签名清单不一致：" + entry.name);
            }
        }
        return release;
    }
}
