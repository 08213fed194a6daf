/*
 * Checks the self-update path. Cached releases without a valid signature are passed over in favour
 * of the bundled one, ReadManifest refuses a forged signature or non-JSON input, and
 * InstallArchive refuses a package that differs from its manifest in size, digest or content,
 * leaving no staging folder behind.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class SupportUpdateTests {
    /// <summary>
    /// Builds the envelope the reader expects: JSON holding the base64 of the manifest text and a
    /// signature string.
    /// </summary>
    private static byte[] Envelope(string manifest, string signature) {
        return Encoding.UTF8.GetBytes("{\"manifest\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest)) + "\",\"signature\":\"" + signature + "\"}");
    }

    [Fact]
    public void StartKeepsTheBundledReleaseWhenNoCachedReleaseVerifies() {
        string bundled = TestFolder.Create(), cache = TestFolder.Create();
        // The cached release has a launcher but a signature the test expects to fail.
        TestFolder.Write(cache, "9.0.0.0/signed-release.json", Encoding.UTF8.GetString(Envelope("{\"version\":\"9.0.0.0\"}", Convert.ToBase64String(new byte[384]))));
        TestFolder.Write(cache, "9.0.0.0/Defilade-Assist.exe", "");
        // A staging folder with a launcher must not be taken as a release either.
        TestFolder.Write(cache, "stage-0123/Defilade-Assist.exe", "");
        SupportUpdate.Active active = new SupportUpdate(bundled, cache).Current();
        Assert.Equal(bundled, active.Root);
        Assert.Equal(SupportUpdate.BundledVersion, active.Version);
    }

    [Fact]
    public void ManifestIsRefusedWhenItsSignatureDoesNotMatchOrItIsNotJson() {
        byte[] forged = Envelope("{\"version\":\"9.0.0.0\",\"asset\":\"Defilade-Client-9.0.0.0.zip\"}", Convert.ToBase64String(new byte[384]));
        // The refusal message mentions the signature.
        Assert.Contains("签名", Assert.Throws<InvalidDataException>(() => SupportUpdate.ReadManifest(forged)).Message);
        Assert.Throws<InvalidDataException>(() => SupportUpdate.ReadManifest(Encoding.UTF8.GetBytes("<html>not json</html>")));
    }

    [Fact]
    public void ArchiveIsRefusedUnlessItMatchesItsManifestAndNoStageIsLeft() {
        string cache = TestFolder.Create();
        SupportUpdate updater = new SupportUpdate(TestFolder.Create(), cache);
        MemoryStream package = new MemoryStream();
        // leaveOpen is true so the package stream still works after the archive is disposed, which
        // is when the zip is completed.
        using (ZipArchive archive = new ZipArchive(package, ZipArchiveMode.Create, true))
        using (StreamWriter entry = new StreamWriter(archive.CreateEntry("payload/readme.txt").Open())) entry.Write("no launcher");
        string digest;
        // The digest covers the whole zip, as the manifest's sha256 field does.
        using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(package.ToArray())).Replace("-", "");
        SupportUpdate.Manifest release = new SupportUpdate.Manifest {
            version = "9.0.0.0", asset = "Defilade-Client-9.0.0.0.zip", size = package.Length + 1, sha256 = digest, launcherSha256 = digest
        };
        // A size one byte too large is refused first.
        Assert.Throws<InvalidDataException>(() => updater.InstallArchive(package, new byte[0], release));
        release.size = package.Length;
        release.sha256 = new string('0', 64);
        // With the size right, a wrong digest is refused.
        Assert.Throws<InvalidDataException>(() => updater.InstallArchive(package, new byte[0], release));
        // Size and digest match, but the archive holds no launcher: it fails after staging.
        release.sha256 = digest;
        Assert.Throws<InvalidDataException>(() => updater.InstallArchive(package, new byte[0], release));
        // Every failed attempt must leave the cache folder empty.
        Assert.Empty(Directory.GetDirectories(cache));
    }
}
