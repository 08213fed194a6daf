/*
 * Checks how the client finds, validates and patches a game folder, using a client folder whose
 * payload lists one known pack. It covers Steam library lookup, Validate's messages for each
 * missing piece, installing the patch with a backup and a renamed original pack, restoring that
 * pack for the English edition, and refusing an unknown pack until consent is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

public class PortableInstallTests {
    /// <summary>
    /// The private PatchFiles list is read by reflection, so the fixture always lays out exactly
    /// the files the class copies.
    /// </summary>
    private static readonly string[] PatchFiles = (string[])typeof(PortableInstall)
        .GetField("PatchFiles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    /// <summary>
    /// The size and SHA-256 of these bytes go into builds.txt, so a game pack holding exactly these
    /// bytes counts as verified.
    /// </summary>
    private static readonly byte[] Pack = { 1, 2, 3, 4, 5, 6, 7, 8 };

    /// <summary>A client folder whose payload lists the pack as build 20260801, and a game folder beside it.</summary>
    private static PortableInstall Client(out string game, bool withGamePack = true) {
        string root = TestFolder.Create();
        string hash;
        // BitConverter gives uppercase hex pairs joined by dashes; removing the dashes leaves a
        // 64-character digest.
        using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Pack)).Replace("-", "");
        // Each builds.txt line is id|size|sha256.
        TestFolder.Write(root, "client/payload/builds.txt", "20260801|" + Pack.Length + "|" + hash + "\n");
        foreach (string file in PatchFiles) TestFolder.Write(root, "client/payload/common/" + file, "patched " + file);
        game = Path.Combine(root, "game");
        TestFolder.Write(game, "Defilade.exe", "");
        TestFolder.Write(game, "project.godot", "stock project");
        if (withGamePack) File.WriteAllBytes(Path.Combine(game, "Defilade.pck"), Pack);
        PortableInstall install = new PortableInstall(Path.Combine(root, "client"), false);
        // The Steam path only has to point at an existing steam.exe for these tests.
        install.SteamPath = TestFolder.Write(root, "Steam/steam.exe", "");
        install.GameDirectory = game;
        return install;
    }

    [Fact]
    public void FindsTheGameInASecondLibraryAndPassesOverAnInstallDirThatIsNotAFolderName() {
        string root = TestFolder.Create(), steam = Path.Combine(root, "Steam");
        TestFolder.Write(steam, "steam.exe", "");
        // Steam's own library names a folder outside steamapps/common, which must not be taken.
        TestFolder.Write(steam, "steamapps/appmanifest_5592220.acf", "\"AppState\"\n{\n\t\"installdir\"\t\t\"../Escape\"\n}\n");
        TestFolder.Write(steam, "steamapps/Escape/Defilade.exe", "");
        TestFolder.Write(steam, "steamapps/libraryfolders.vdf",
            "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + root + "\\\\Library\"\n\t}\n}\n");
        TestFolder.Write(root, "Library/steamapps/appmanifest_5592220.acf", "\"AppState\"\n{\n\t\"installdir\"\t\t\"Defilade Demo\"\n}\n");
        TestFolder.Write(root, "Library/steamapps/common/Defilade Demo/Defilade.exe", "");

        string found = PortableInstall.LocateGame(Path.Combine(steam, "steam.exe"));
        // Separators are normalised so the comparison holds whichever separator the lookup
        // returns.
        Assert.Equal(Path.Combine(root, "Library/steamapps/common/Defilade Demo"), found.Replace('\\', '/'));
        Assert.Null(PortableInstall.LocateGame(null));
    }

    [Fact]
    public void BrowseAcceptsOnlyAFolderWithTheGame() {
        string folder = TestFolder.Create();
        Assert.False(PortableInstall.IsGameDirectory(folder));
        TestFolder.Write(folder, "Defilade.exe", "");
        Assert.True(PortableInstall.IsGameDirectory(folder));
    }

    [Fact]
    public void ValidateNamesWhatStopsAStart() {
        string game;
        PortableInstall install = Client(out game, false);
        bool unverified;
        // The fixture was built without a game pack, so validation names the missing resource
        // pack.
        Assert.Contains("找不到游戏资源包", install.Validate(false, out unverified));
        File.WriteAllBytes(Path.Combine(game, "Defilade.pck"), Pack);
        Assert.Null(install.Validate(false, out unverified));
        // The pack bytes match the builds.txt entry, so the start is not flagged as unverified.
        Assert.False(unverified);

        File.Delete(Path.Combine(game, "../client/payload/common/Defilade-zh-CN/zh.json"));
        Assert.Equal("安装包缺少 zh.json，请完整解压。", install.Validate(false, out unverified));
        // With true, the missing patch file no longer stops a start.
        Assert.Null(install.Validate(true, out unverified));
        File.Delete(Path.Combine(game, "../client/payload/builds.txt"));
        // A fresh instance is built on the same client folder once builds.txt is gone.
        PortableInstall withoutList = new PortableInstall(Path.Combine(game, "../client"), false) { SteamPath = install.SteamPath, GameDirectory = game };
        Assert.Equal("安装包不完整，请完整解压。", withoutList.Validate(false, out unverified));

        // The parent folder has no game executable, so the game is not found.
        install.GameDirectory = Path.Combine(game, "..");
        Assert.Contains("找不到 Defilade Demo", install.Validate(true, out unverified));
        install.SteamPath = null;
        // Both paths are now wrong, and the Steam message is the one returned.
        Assert.Contains("找不到 Steam", install.Validate(true, out unverified));
    }

    [Fact]
    public void ChineseEditionInstallsThePatchWithBackupAndIsReusedThenEnglishRestoresThePack() {
        string game;
        PortableInstall install = Client(out game);
        PortableInstall.LaunchPlan plan = install.PrepareEdition(false);
        Assert.False(plan.Unverified);
        Assert.Equal("20260801", plan.Patch.Id);
        install.ApplyEdition(plan, false);

        // After the patch, every patch file in the game folder holds the payload copy.
        foreach (string file in PatchFiles) Assert.Equal("patched " + file, File.ReadAllText(Path.Combine(game, file)));
        Assert.False(File.Exists(Path.Combine(game, "Defilade.pck")));
        // The stock pack is kept under the .original name so the English edition can put it back.
        Assert.Equal(Pack, File.ReadAllBytes(Path.Combine(game, "Defilade.original.pck")));
        string backup = Directory.GetDirectories(Path.Combine(game, ".defilade-assist-backup")).Single();
        Assert.Equal("stock project", File.ReadAllText(Path.Combine(backup, "project.godot")));
        // Of the patch files, only project.godot existed in the game folder, so it is the only
        // file backed up.
        Assert.Single(Directory.GetFiles(backup, "*", SearchOption.AllDirectories));
        Assert.True(install.HasCurrentPatch());

        PortableInstall.LaunchPlan again = install.PrepareEdition(false);
        // A second prepare sees the patch already in place, and applying that plan is accepted.
        Assert.True(again.AlreadyInstalled);
        install.ApplyEdition(again, false);

        // Preparing with true restores the original pack and removes the patch marker.
        install.ApplyEdition(install.PrepareEdition(true), false);
        Assert.Equal(Pack, File.ReadAllBytes(Path.Combine(game, "Defilade.pck")));
        Assert.False(File.Exists(Path.Combine(game, "Defilade.original.pck")));
        Assert.False(install.HasCurrentPatch());
    }

    [Fact]
    public void AnUnknownPackGivesAnUnverifiedPlanThatWaitsForConsent() {
        string game;
        PortableInstall install = Client(out game);
        // Three bytes match no builds.txt entry, so the pack is unknown.
        File.WriteAllBytes(Path.Combine(game, "Defilade.pck"), new byte[] { 9, 9, 9 });
        PortableInstall.LaunchPlan plan = install.PrepareEdition(false);
        Assert.True(plan.Unverified);
        // Without consent, applying an unverified plan throws and leaves the pack untouched.
        Assert.Throws<InvalidOperationException>(() => install.ApplyEdition(plan, false));
        Assert.True(File.Exists(Path.Combine(game, "Defilade.pck")));
        install.ApplyEdition(plan, true);
        Assert.False(File.Exists(Path.Combine(game, "Defilade.pck")));
    }
}
