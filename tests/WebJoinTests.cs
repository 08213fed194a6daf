/*
 * Checks the web-join bridge. Install patches solo_assist.gd once at a single anchor line, keeps
 * CRLF endings, drops in the bundled web_join.gd and registers a defilade-lan link handler.
 * RoomFromUri accepts only rooms 1 and 2, and Join writes the room and starts the registered game.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

public class WebJoinTests {
    /// <summary>
    /// The patch goes after this line, which must appear exactly once in the script.
    /// </summary>
    private const string Anchor = "\t_lan.call(\"setup\", self, _add_scroll_tab(_tabs, \"联机\"), _skirmish_maps)";
    /// <summary>
    /// Backups and the join file live in this real per-user folder, so counts are compared before
    /// and after instead of being assumed to be zero.
    /// </summary>
    private static readonly string Profile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DefiladeWebJoin");

    /// <summary>
    /// Places solo_assist.gd in the zh-CN folder beside an empty game executable and returns the
    /// executable's path.
    /// </summary>
    private static string Game(string script) {
        string game = TestFolder.Create();
        TestFolder.Write(game, "Defilade-zh-CN/solo_assist.gd", script);
        return TestFolder.Write(game, "Defilade.exe", "");
    }

    private static int Backups() {
        return Directory.Exists(Profile) ? Directory.GetFiles(Profile, "*.gd.bak").Length : 0;
    }

    [Fact]
    public void SetupAddsTheBridgeOnceKeepsCrlfAndRegistersTheLink() {
        string executable = Game("func _ready() -> void:\r\n" + Anchor + "\r\n\t_done()\r\n");
        string solo = Path.Combine(Path.GetDirectoryName(executable), "Defilade-zh-CN", "solo_assist.gd");
        int before = Backups();
        WebJoin.Install(executable);
        string installed = File.ReadAllText(solo);
        // The bridge call is inserted right after the anchor with the script's own CRLF ending.
        Assert.Contains(Anchor + "\r\n\t_setup_defilade_web_join(path.get_base_dir())\r\n\t_done()\r\n", installed);
        Assert.Contains("\r\nfunc _setup_defilade_web_join(directory: String) -> void:\r\n", installed);
        // Once every CRLF is removed no LF may remain, which proves no bare LF was written.
        Assert.DoesNotContain("\n", installed.Replace("\r\n", ""));
        // web_join.gd must match the embedded resource exactly.
        using (StreamReader bridge = new StreamReader(typeof(WebJoin).Assembly.GetManifestResourceStream("web_join.gd"))) {
            Assert.Equal(bridge.ReadToEnd(), File.ReadAllText(Path.Combine(Path.GetDirectoryName(solo), "web_join.gd")));
        }
        Assert.Equal(before + 1, Backups());

        // A second install changes nothing and makes no new backup.
        WebJoin.Install(executable);
        Assert.Equal(installed, File.ReadAllText(solo));
        Assert.Equal(before + 1, Backups());
        Assert.Equal(executable, Registry.GetValue(@"HKEY_CURRENT_USER\Software\DefiladeWebJoin", "Game", null));
        // The link handler runs the profile copy of the tool, with the quoted link passed as its
        // argument.
        Assert.Equal("\"" + Path.Combine(Profile, "DefiladeWebJoin.exe") + "\" \"%1\"",
            Registry.GetValue(@"HKEY_CURRENT_USER\Software\Classes\defilade-lan\shell\open\command", "", null));
    }

    [Fact]
    public void SetupRefusesAScriptWithoutExactlyOneAnchorBeforeWritingAnything() {
        // One script has no anchor and the other has two; both must be refused.
        foreach (string script in new[] { "func _ready() -> void:\n\tpass\n", Anchor + "\n" + Anchor + "\n" }) {
            string executable = Game(script);
            Assert.Throws<InvalidOperationException>(() => WebJoin.Install(executable));
            string directory = Path.Combine(Path.GetDirectoryName(executable), "Defilade-zh-CN");
            // The script is left as it was and no bridge file is written.
            Assert.Equal(script, File.ReadAllText(Path.Combine(directory, "solo_assist.gd")));
            Assert.False(File.Exists(Path.Combine(directory, "web_join.gd")));
        }
    }

    [Fact]
    public void OnlyTheTwoJoinLinksGiveARoom() {
        Assert.Equal(1, WebJoin.RoomFromUri("defilade-lan://join/1"));
        // The scheme and path are matched without regard to case.
        Assert.Equal(2, WebJoin.RoomFromUri("DEFILADE-LAN://JOIN/2"));
        // Room 3, a trailing slash, another scheme and empty input all give 0.
        foreach (string other in new[] { "defilade-lan://join/3", "defilade-lan://join/1/", "https://join/1", "" }) {
            Assert.Equal(0, WebJoin.RoomFromUri(other));
        }
    }

    [Fact]
    public void JoinWritesTheRoomAndStartsTheConfiguredGame() {
        string executable = Game(Anchor + "\n"), arguments = Path.Combine(Path.GetDirectoryName(executable), "arguments.txt");
        // A script stands in for the game and shows the arguments it got.
        File.WriteAllText(executable, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/arguments.txt\"\n");
        using (Process chmod = Process.Start("chmod", "+x \"" + executable + "\"")) chmod.WaitForExit();
        // With an empty Game value, Join throws and asks for the web join tool to be run first.
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\DefiladeWebJoin", "Game", "");
        Assert.Contains("请先运行网页加入工具", Assert.Throws<InvalidOperationException>(() => WebJoin.Join(1)).Message);

        Registry.SetValue(@"HKEY_CURRENT_USER\Software\DefiladeWebJoin", "Game", executable);
        WebJoin.Join(2);
        // The room number is written alone to join.txt in the profile folder.
        Assert.Equal("2", File.ReadAllText(Path.Combine(Profile, "join.txt")));
        // Polls up to 100 times at 50 ms, about five seconds, for the started script to write its
        // file.
        for (int wait = 0; wait < 100 && !File.Exists(arguments); wait++) Thread.Sleep(50);
        // The trailing newline comes from echo; the game receives the two arguments after the
        // separator.
        Assert.Equal("-- --defilade-assist\n", File.ReadAllText(arguments));
    }
}
