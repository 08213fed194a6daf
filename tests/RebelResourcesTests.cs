/*
 * Checks the Defilade-REB resource manager on temp folders. An unsigned feed manifest must be
 * refused and nothing cached; Inspect and Verify must tell each install state apart; Uninstall
 * must restore the folder named in the install receipt; and the game build must be read from
 * builds.txt by pack size.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class RebelResourcesTests {
    private static readonly string[] Assets = { "rebels.zip", "rebmodels.zip", "techfix.zip" };

    /// <summary>
    /// Returns a manager whose game folder holds the executable, with separate temp folders for its
    /// other two paths and no feed.
    /// </summary>
    private static RebelResources InGame(out string game) {
        game = TestFolder.Create();
        TestFolder.Write(game, "Defilade.exe", "");
        return new RebelResources(TestFolder.Create(), TestFolder.Create(), null) { GameDirectory = game };
    }

    /// <summary>Lays out Defilade-REB as the launcher installs it, version 1.0.0.0.</summary>
    private static string Install(string game, string restore) {
        StringBuilder files = new StringBuilder();
        foreach (string asset in Assets) {
            string path = TestFolder.Write(game, "Defilade-REB/" + asset, "content of " + asset);
            string digest;
            using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
            // The comma goes before every entry but the first, which keeps the files array valid
            // JSON.
            files.Append(files.Length == 0 ? "" : ",").Append("{\"name\":\"" + asset + "\",\"size\":" + new FileInfo(path).Length + ",\"sha256\":\"" + digest + "\"}");
        }
        TestFolder.Write(game, "Defilade-REB/enabled.flag", "1\n");
        TestFolder.Write(game, "Defilade-REB/resource-version.txt", "1.0.0.0\n");
        TestFolder.Write(game, "Defilade-REB/installed.json",
            "{\"channel\":\"rebels\",\"version\":\"1.0.0.0\",\"restore\":\"" + restore + "\",\"files\":[" + files + "]}");
        return Path.Combine(game, "Defilade-REB");
    }

    [Fact]
    public void CheckRefusesAnUnsignedManifestFromTheFeedAndCachesNothing() {
        // Binding port 0 lets the system choose a free port, which is then released for the HTTP
        // listener to use.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string feed = "http://127.0.0.1:" + port + "/rebels/", cache = TestFolder.Create();
        using (HttpListener listener = new HttpListener()) {
            listener.Prefixes.Add(feed);
            listener.Start();
            // The background task answers exactly one request with a signed-manifest envelope.
            Task.Run(delegate {
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes("{\"manifest\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"channel\":\"rebels\",\"version\":\"9.0.0.0\"}"))
                    + "\",\"signature\":\"" + Convert.ToBase64String(new byte[384]) + "\"}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            RebelResources rebels = new RebelResources(TestFolder.Create(), cache, new Uri(feed));
            Assert.Throws<InvalidDataException>(() => rebels.Check(null));
        }
        // The refused manifest must not be written to the cache.
        Assert.False(File.Exists(Path.Combine(cache, "latest.json")));
    }

    [Fact]
    public void InspectTellsEachStateAndVerifyFindsAChangedFile() {
        string game;
        RebelResources rebels = InGame(out game);
        Assert.Equal(RebelResources.State.NotInstalled, rebels.Inspect().State);
        TestFolder.Write(game, "Defilade-REB/enabled.flag", "1\n");
        // An enabled flag without a receipt is a folder this tool did not install.
        Assert.Equal(RebelResources.State.Unmanaged, rebels.Inspect().State);

        string target = Install(game, "");
        RebelResources.Status status = rebels.Verify();
        Assert.Equal(RebelResources.State.Installed, status.State);
        Assert.True(status.Verified);
        Assert.Equal("1.0.0.0", status.Version);
        // The new content has the original length, so only hashing can catch the change; the write
        // time is moved ahead as well.
        File.WriteAllText(Path.Combine(target, "techfix.zip"), "CONTENT OF techfix.zip");
        File.SetLastWriteTimeUtc(Path.Combine(target, "techfix.zip"), DateTime.UtcNow.AddMinutes(1));
        // Verify names the first asset whose digest no longer matches.
        Assert.Equal("文件校验失败：techfix.zip", rebels.Verify().Detail);

        File.WriteAllText(Path.Combine(target, "techfix.zip"), "shorter");
        // A length change is reported by Inspect alone, without Verify.
        Assert.StartsWith("文件缺失或大小不符", rebels.Inspect().Detail);
        File.WriteAllText(Path.Combine(target, "resource-version.txt"), "1.0.0.1\n");
        // The version file is compared with the version in the receipt.
        Assert.Equal("版本文件与安装回执不一致", rebels.Inspect().Detail);
        File.Delete(Path.Combine(target, "enabled.flag"));
        // Removing enabled.flag from a managed install makes it Damaged.
        Assert.Equal(RebelResources.State.Damaged, rebels.Inspect().State);
    }

    [Fact]
    public void UninstallPutsBackTheEarlierFolderAndRefusesAFolderItDidNotInstall() {
        string game;
        RebelResources rebels = InGame(out game);
        TestFolder.Write(game, "Defilade-REB/enabled.flag", "1\n");
        // Without a receipt, Uninstall refuses and leaves the folder in place.
        Assert.Throws<InvalidOperationException>(() => rebels.Uninstall(delegate { }));
        Assert.True(Directory.Exists(Path.Combine(game, "Defilade-REB")));

        Directory.Delete(Path.Combine(game, "Defilade-REB"), true);
        TestFolder.Write(game, ".defilade-assist-backup/rebels-manual-1/mine.txt", "the user's own");
        // The receipt's restore path points at the user's earlier folder in the backup area.
        Install(game, ".defilade-assist-backup/rebels-manual-1");
        rebels.Uninstall(delegate { });
        Assert.Equal("the user's own", File.ReadAllText(Path.Combine(game, "Defilade-REB/mine.txt")));
        Assert.False(File.Exists(Path.Combine(game, "Defilade-REB/installed.json")));
        // Once restored, the backup copy is gone from the backup area.
        Assert.Empty(Directory.GetDirectories(Path.Combine(game, ".defilade-assist-backup")));
    }

    [Fact]
    public void GameBuildIsReadFromBuildsTxtAndUnknownWhenTwoShareTheSize() {
        string root = TestFolder.Create(), game = TestFolder.Create();
        // Both entries share one digest, so they can be told apart only by size.
        string hash = new string('a', 64);
        TestFolder.Write(root, "payload/builds.txt", "20260801|4|" + hash + "\n20260901|5|" + hash + "\n");
        TestFolder.Write(game, "Defilade.original.pck", "1234");
        RebelResources rebels = new RebelResources(root, TestFolder.Create(), null) { GameDirectory = game };
        // The four-byte .original.pck matches only the size-4 entry, even though its content does
        // not hash to the listed digest.
        Assert.Equal("20260801", rebels.DetectGameBuild());
        TestFolder.Write(root, "payload/builds.txt", "20260801|4|" + hash + "\n20261001|4|" + hash + "\n");
        // Two entries with the same size make the build unknown, so an empty string is returned.
        Assert.Equal("", rebels.DetectGameBuild());
    }
}
