using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// The player's network name: saved in the launcher's profile folder and written into the LAN ID
/// config that the game-side patch reads at game start.
/// </summary>
internal sealed class PlayerName {
    private const string NameFile = "player-name.txt";
    private const string LanConfigFile = "lan_id.cfg";
    private static readonly Regex NamePattern = new Regex(@"^[A-Za-z0-9]{1,24}\z", RegexOptions.CultureInvariant);
    private readonly string directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DefiladeAssist");

    /// <summary>The saved name, or "" when none could be read.</summary>
    internal string Value { get; private set; }

    internal PlayerName() {
        try {
            string path = Path.Combine(directory, NameFile);
            Value = File.Exists(path) ? Normalize(File.ReadAllText(path, Encoding.UTF8)) : "";
        } catch (IOException) {
            Value = "";
        } catch (UnauthorizedAccessException) {
            Value = "";
        }
    }

    internal static string Normalize(string name) {
        return (name ?? "").Trim();
    }

    internal static bool IsValid(string name) {
        return name != null && NamePattern.IsMatch(name);
    }

    internal bool TrySet(string name, out string error) {
        name = Normalize(name);
        if (!IsValid(name)) {
            error = "玩家名字需为 1–24 位英文字母或数字。";
            return false;
        }
        if (!TryWrite(NameFile, name + "\n", "无法保存玩家名字：", out error)) {
            return false;
        }
        Value = name;
        return true;
    }

    /// <summary>
    /// Writes a Godot ConfigFile with the name under [lan]; only letters and digits pass IsValid, so
    /// the value needs no escaping.
    /// </summary>
    internal bool WriteLanConfig(out string error) {
        if (!IsValid(Value)) {
            error = "请先填写玩家名字（1–24 位英文字母或数字）。";
            return false;
        }
        return TryWrite(LanConfigFile, "[lan]\n\nplayer_name=\"" + Value + "\"\n", "无法写入联机 ID 配置：", out error);
    }

    /// <summary>
    /// Written to a temporary name first and then moved into place, as UTF-8 without a byte order
    /// mark.
    /// </summary>
    private bool TryWrite(string name, string content, string failure, out string error) {
        error = null;
        string destination = Path.Combine(directory, name);
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            Directory.CreateDirectory(directory);
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            if (File.Exists(destination)) {
                File.Replace(temporary, destination, null);
            } else {
                File.Move(temporary, destination);
            }
            return true;
        } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) {
            error = failure + ex.Message;
            return false;
        } finally {
            try {
                if (File.Exists(temporary)) {
                    File.Delete(temporary);
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) {
            }
        }
    }
}
