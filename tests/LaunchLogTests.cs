/*
 * Checks the launch report and game-log helpers on real files in a fresh temp folder. Reports land
 * in a logs subfolder, FindLatest picks the newest by write time, and the game log's tail is read,
 * copied into the report and judged quiet by its age.
 */
using System;
using System.IO;
using Xunit;

public class LaunchLogTests {
    [Fact]
    public void ReportIsWrittenAndTheNewestIsFound() {
        string root = TestFolder.Create();
        Assert.Null(LaunchLog.FindLatest(root));
        LaunchLog first = new LaunchLog(root), second = new LaunchLog(root);
        first.Write("选择版本：英文原版");
        // This report is aged five minutes, so the write time decides which report FindLatest
        // returns, not the order of creation.
        File.SetLastWriteTimeUtc(first.ReportPath, DateTime.UtcNow.AddMinutes(-5));
        second.Write("已应用所选版本");

        Assert.Equal(Path.Combine(root, "logs"), Path.GetDirectoryName(second.ReportPath));
        Assert.Equal(second.ReportPath, LaunchLog.FindLatest(root));
        Assert.Contains("选择版本：英文原版", File.ReadAllText(first.ReportPath));
        Assert.NotEqual(first.GamePath, second.GamePath);
    }

    [Fact]
    public void GameLogTailIsReadWhileOpenRecordedAndQuietDetected() {
        LaunchLog log = new LaunchLog(TestFolder.Create());
        // With no game log yet, the tail is empty and the log counts as quiet.
        Assert.Equal("", log.ReadGameTail());
        Assert.True(log.GameLogIsQuiet());

        // ReadWrite sharing keeps the file held open for writing, so the reads below must succeed
        // while a writer still holds it.
        using (StreamWriter game = new StreamWriter(new FileStream(log.GamePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))) {
            game.Write(new string('x', 100000) + "\n[boot] tester menu up\n");
            game.Flush();
            string tail = log.ReadGameTail();
            Assert.EndsWith("[boot] tester menu up\n", tail);
            // Because of the 100000-character filler, only a bounded tail can pass this check.
            Assert.True(tail.Length < 100000);
            Assert.False(log.GameLogIsQuiet());
            log.RecordGameTail();
        }
        // Ten seconds without a write is enough for the log to count as quiet.
        File.SetLastWriteTimeUtc(log.GamePath, DateTime.UtcNow.AddSeconds(-10));
        Assert.True(log.GameLogIsQuiet());
        Assert.Contains("[boot] tester menu up", File.ReadAllText(log.ReportPath));
    }
}
