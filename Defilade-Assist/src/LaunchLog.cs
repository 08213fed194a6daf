using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// One launch's records under the log root's "logs" folder: the launcher's report and the game log
/// that Steam passes to the game as --log-file.
/// </summary>
internal sealed class LaunchLog {
    private const string ReportPrefix = "launch-";
    /// <summary>Only the end of the game log is read; the markers are printed near it.</summary>
    private const int TailLimit = 64 * 1024;
    private static readonly TimeSpan QuietAfter = TimeSpan.FromSeconds(3);
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

    internal string ReportPath { get; private set; }
    internal string GamePath { get; private set; }

    /// <summary>Throws when the logs folder or the report cannot be created.</summary>
    internal LaunchLog(string root) {
        string directory = Path.Combine(root, "logs");
        Directory.CreateDirectory(directory);
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        ReportPath = Path.Combine(directory, ReportPrefix + stamp + ".log");
        GamePath = Path.Combine(directory, "game-" + stamp + ".log");
        File.WriteAllText(ReportPath, "Defilade Assist 启动报告 · 客户端 V" + SupportUpdate.BundledVersion + Environment.NewLine, Utf8);
    }

    /// <summary>The newest report under root, or null when there is none.</summary>
    internal static string FindLatest(string root) {
        try {
            DirectoryInfo directory = new DirectoryInfo(Path.Combine(root, "logs"));
            if (!directory.Exists) {
                return null;
            }
            FileInfo latest = directory.GetFiles(ReportPrefix + "*.log")
                .OrderByDescending(file => file.LastWriteTimeUtc).ThenByDescending(file => file.Name, StringComparer.Ordinal)
                .FirstOrDefault();
            return latest == null ? null : latest.FullName;
        } catch (IOException) {
            return null;
        } catch (UnauthorizedAccessException) {
            return null;
        }
    }

    /// <summary>
    /// Appends a time-stamped line. A failed write is dropped so that logging never stops a launch.
    /// </summary>
    internal void Write(string line) {
        try {
            File.AppendAllText(ReportPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                + "  " + line + Environment.NewLine, Utf8);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// The game keeps its log open, so it is read with sharing; "" while it does not exist.
    /// </summary>
    internal string ReadGameTail() {
        try {
            if (!File.Exists(GamePath)) {
                return "";
            }
            using (FileStream stream = new FileStream(GamePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                stream.Seek(Math.Max(0, stream.Length - TailLimit), SeekOrigin.Begin);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                    return reader.ReadToEnd();
                }
            }
        } catch (IOException) {
            return "";
        } catch (UnauthorizedAccessException) {
            return "";
        }
    }

    /// <summary>Holds once the game log has not been written for a few seconds, or does not exist.</summary>
    internal bool GameLogIsQuiet() {
        FileInfo game = new FileInfo(GamePath);
        return !game.Exists || DateTime.UtcNow - game.LastWriteTimeUtc >= QuietAfter;
    }

    internal void RecordGameTail() {
        string tail = ReadGameTail();
        Write(tail.Length == 0 ? "游戏日志不存在或为空：" + GamePath : "游戏日志末尾（" + GamePath + "）：" + Environment.NewLine + tail.TrimEnd());
    }
}
