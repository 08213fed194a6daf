/*
 * Checks the player-name rule and its persistence. Names are trimmed, then must be 1 to 24 ASCII
 * letters or digits. An accepted name is saved under the user's local application data, reloaded
 * by a new instance and written into the LAN config file.
 */
using System;
using System.IO;
using Xunit;

public class PlayerNameTests {
    /// <summary>
    /// This is the real per-user profile folder, not a temp folder, so the saved name outlives the
    /// test run.
    /// </summary>
    private static readonly string Profile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DefiladeAssist");

    [Fact]
    public void NameRuleAcceptsOneToTwentyFourAsciiLettersOrDigits() {
        Assert.Equal("", PlayerName.Normalize(null));
        Assert.Equal("Pilot7", PlayerName.Normalize("  Pilot7 \t"));
        Assert.True(PlayerName.IsValid("Pilot7"));
        Assert.True(PlayerName.IsValid(new string('a', 24)));
        // These fail in turn on being empty, being 25 long, a space, non-ASCII letters, an
        // underscore and a trailing newline, which IsValid does not trim away.
        foreach (string wrong in new[] { "", new string('a', 25), "Pilot 7", "飞行员", "Pilot_7", "Pilot7\n" }) {
            Assert.False(PlayerName.IsValid(wrong), wrong);
        }
    }

    [Fact]
    public void SavedNameSurvivesAndGoesIntoTheLanConfig() {
        PlayerName names = new PlayerName();
        string error;
        Assert.True(names.TrySet(" Pilot7 ", out error), error);
        Assert.False(names.TrySet("Pilot 8", out error));
        Assert.False(string.IsNullOrEmpty(error));
        Assert.Equal("Pilot7", names.Value);

        // A second instance reads the name the first one saved.
        PlayerName reloaded = new PlayerName();
        Assert.Equal("Pilot7", reloaded.Value);
        Assert.True(reloaded.WriteLanConfig(out error), error);
        byte[] config = File.ReadAllBytes(Path.Combine(Profile, "lan_id.cfg"));
        // The exact bytes are checked: LF line endings and no byte-order mark, which would decode
        // as an extra leading character.
        Assert.Equal("[lan]\n\nplayer_name=\"Pilot7\"\n", System.Text.Encoding.UTF8.GetString(config));
        // No temporary file may be left beside the config after writing.
        Assert.Empty(Directory.GetFiles(Profile, "*.tmp"));
    }
}
