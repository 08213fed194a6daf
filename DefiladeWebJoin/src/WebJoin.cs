/*
 * Registers a per-user URL scheme handler that starts or focuses a locally installed Godot game
 * and passes it a room number. Run with no arguments, it finds the game through the Steam registry
 * path or library file and asks the user to confirm the executable. It then writes a bridge script
 * next to the patched client script, injects a hook call and a loader function into that script,
 * copies itself into the local profile folder and registers the protocol. Run with one URI
 * argument, it maps the URI to a room, writes the room to join.txt under a named mutex, and then
 * either brings a matching running game forward or launches it. Join reads the "Game" registry
 * value that Install writes, so setup must have run first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class WebJoin {
    private const string ApplicationName = "Defilade 网页加入 · nightowl";
    private const string Configuration = @"Software\DefiladeWebJoin";
    private const string Protocol = @"Software\Classes\defilade-lan";
    /// <summary>
    /// Hook goes on the line right after the single anchor line, and Bridge is appended at the end
    /// of the script; the injected function loads web_join.gd at runtime and returns quietly if the
    /// file is missing or fails to compile.
    /// </summary>
    private const string Hook = "\t_setup_defilade_web_join(path.get_base_dir())";
    private const string Bridge = "\n\n" +
        "func _setup_defilade_web_join(directory: String) -> void:\n" +
        "\tvar bridge_path := directory.path_join(\"web_join.gd\")\n" +
        "\tif not FileAccess.file_exists(bridge_path):\n" +
        "\t\treturn\n" +
        "\tvar bridge := GDScript.new()\n" +
        "\tbridge.source_code = FileAccess.get_file_as_string(bridge_path)\n" +
        "\tif bridge.reload() != OK or not bridge.can_instantiate():\n" +
        "\t\treturn\n" +
        "\tvar receiver := bridge.new() as Node\n" +
        "\tadd_child(receiver)\n" +
        "\treceiver.call(\"setup\", _lan)\n";
    /// <summary>
    /// UTF-8 without a byte order mark, used both to read the embedded resource and to write every
    /// file.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
    private static readonly string Profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DefiladeWebJoin");

    [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);

    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        try {
            if (args.Length == 0) {
                Setup();
                return;
            }
            // Two or more arguments are ignored without any message.
            if (args.Length != 1) return;
            int room = RoomFromUri(args[0]);
            if (room != 0) Join(room);
        } catch (Exception exception) {
            MessageBox.Show(exception.Message, ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Only an exact, case-insensitive match for room 1 or 2 counts; a trailing slash or query
    /// string gives 0, which Main treats as nothing to do.
    /// </summary>
    internal static int RoomFromUri(string value) {
        if (string.Equals(value, "defilade-lan://join/1", StringComparison.OrdinalIgnoreCase)) return 1;
        if (string.Equals(value, "defilade-lan://join/2", StringComparison.OrdinalIgnoreCase)) return 2;
        return 0;
    }

    private static string ClientScript(string executable) {
        return Path.Combine(Path.GetDirectoryName(executable), "Defilade-zh-CN", "solo_assist.gd");
    }

    private static void Setup() {
        string steam = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null);
        string configured = (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + Configuration, "Game", null);
        // A previously stored path wins over the Steam search; either one only sets the dialog's
        // starting folder.
        string initial = !string.IsNullOrEmpty(configured) ? configured : FindGame(steam);
        using (OpenFileDialog dialog = new OpenFileDialog()) {
            dialog.Title = "选择已安装联机补丁的 Defilade.exe";
            dialog.Filter = "Defilade.exe|Defilade.exe";
            dialog.CheckFileExists = true;
            dialog.RestoreDirectory = true;
            dialog.FileName = "Defilade.exe";
            if (!string.IsNullOrEmpty(initial)) dialog.InitialDirectory = Path.GetDirectoryName(initial);
            if (dialog.ShowDialog() != DialogResult.OK) return;
            Install(dialog.FileName);
        }
        MessageBox.Show("网页加入工具已就绪。先退出已打开的游戏，再回网页点击「加入对局」。", ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static string FindGame(string steam) {
        if (string.IsNullOrEmpty(steam)) return null;
        string game = @"steamapps\common\Defilade Demo\Defilade.exe";
        string primary = Path.GetFullPath(Path.Combine(steam, game));
        if (File.Exists(primary)) return primary;
        string library = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(library)) return null;
        // Paths in libraryfolders.vdf have doubled backslashes, so a captured "D:\\\\Lib" becomes
        // "D:\Lib" before the game path is appended.
        foreach (Match match in Regex.Matches(File.ReadAllText(library), "\"path\"\\s+\"([^\"]+)\"")) {
            string root = match.Groups[1].Value.Replace(@"\\", @"\");
            string candidate = Path.Combine(root, game);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    internal static void Install(string executable) {
        executable = Path.GetFullPath(executable);
        string solo = ClientScript(executable);
        if (!File.Exists(solo)) throw new InvalidOperationException("请先用客户端包里的 Defilade-Assist.exe 安装联机补丁。");

        string original = File.ReadAllText(solo);
        string updated = AddBridge(original);
        string directory = Path.GetDirectoryName(solo);
        string bridge = Path.Combine(directory, "web_join.gd");
        // The bridge file is rewritten on every install, even when the client script already
        // contains the loader.
        using (StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("web_join.gd"), Utf8)) AtomicWrite(bridge, reader.ReadToEnd());

        // A backup is made only when the script actually changes, and the GUID in its name keeps
        // earlier backups from being overwritten.
        if (!string.Equals(updated, original, StringComparison.Ordinal)) {
            Directory.CreateDirectory(Profile);
            string backup = Path.Combine(Profile, "solo-assist-" + Guid.NewGuid().ToString("N") + ".gd.bak");
            File.Copy(solo, backup);
            AtomicWrite(solo, updated);
        }

        Directory.CreateDirectory(Profile);
        string tool = Path.Combine(Profile, "DefiladeWebJoin.exe");
        string current = Assembly.GetExecutingAssembly().Location;
        // The protocol command points at this copy in the profile folder; the copy is skipped when
        // the tool already runs from there.
        if (!string.Equals(current, tool, StringComparison.OrdinalIgnoreCase)) File.Copy(current, tool, true);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Configuration)) key.SetValue("Game", executable);
        using (RegistryKey root = Registry.CurrentUser.CreateSubKey(Protocol)) {
            root.SetValue("", "URL:Defilade Web Join");
            root.SetValue("URL Protocol", "");
            using (RegistryKey command = root.CreateSubKey(@"shell\open\command")) {
                // "%1" receives the whole URI, which arrives as the single argument that Main
                // hands to RoomFromUri.
                command.SetValue("", "\"" + tool + "\" \"%1\"");
            }
        }
    }

    private static string AddBridge(string content) {
        // If the loader function is already present, the content comes back unchanged, so Install
        // skips both the backup and the write.
        if (content.Contains("func _setup_defilade_web_join(")) return content;
        Regex anchor = new Regex("(?m)^\\t_lan\\.call\\(\"setup\", self, _add_scroll_tab\\(_tabs, \"[^\"]+\"\\), _skirmish_maps\\)\\r?$");
        MatchCollection matches = anchor.Matches(content);
        // Zero matches and several matches are both refused, so the hook is never placed at a
        // guessed spot.
        if (matches.Count != 1) throw new InvalidOperationException("当前联机补丁的入口不同，请先安装客户端包中配套的补丁。");
        string newline = content.Contains("\r\n") ? "\r\n" : "\n";
        Match match = matches[0];
        // With CRLF files, the match ends in "\r" because $ matches only before "\n"; subtracting
        // 1 puts the hook before that "\r", giving "...maps)\r\n\t_setup...\r\n" rather than
        // splitting the line ending.
        int insertion = match.Index + match.Length - (match.Value.EndsWith("\r", StringComparison.Ordinal) ? 1 : 0);
        string result = content.Insert(insertion, newline + Hook);
        // Trailing newlines are trimmed so that Bridge's two leading newlines leave exactly one
        // blank line, and Bridge is converted to the file's newline style.
        return result.TrimEnd('\r', '\n') + Bridge.Replace("\r\n", "\n").Replace("\n", newline);
    }

    private static void AtomicWrite(string destination, string text) {
        // The temporary file sits beside the destination, so File.Replace or File.Move stays on
        // the same volume.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temporary, text, Utf8);
            if (File.Exists(destination)) File.Replace(temporary, destination, null);
            else File.Move(temporary, destination);
        } finally {
            // This only finds a file when writing or replacing failed, and it removes the
            // leftover.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal static void Join(int room) {
        string game = (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + Configuration, "Game", null);
        if (string.IsNullOrEmpty(game) || !File.Exists(game) || !File.Exists(ClientScript(game))) {
            throw new InvalidOperationException("请先运行网页加入工具，选择安装了联机补丁的游戏目录。");
        }
        Directory.CreateDirectory(Profile);
        using (Mutex mutex = new Mutex(false, @"Local\DefiladeWebJoin")) {
            // If another instance holds the mutex for more than 3 seconds, this request is
            // dropped.
            if (!mutex.WaitOne(3000)) return;
            try {
                // The room is written before any process check, so it is in place whether the game
                // is focused or started.
                AtomicWrite(Path.Combine(Profile, "join.txt"), room.ToString());
                foreach (Process process in Process.GetProcessesByName("Defilade")) {
                    using (process) {
                        string path;
                        // Processes that deny access or have already exited are skipped.
                        try { path = process.MainModule.FileName; }
                        catch (System.ComponentModel.Win32Exception) { continue; }
                        catch (InvalidOperationException) { continue; }
                        // Install stored the game as a full path, so both sides are compared in
                        // full form.
                        if (!string.Equals(Path.GetFullPath(path), game, StringComparison.OrdinalIgnoreCase)) continue;
                        if (process.MainWindowHandle != IntPtr.Zero) {
                            // Command 9 is the Win32 restore command, which brings a minimized
                            // window back before it is focused.
                            ShowWindowAsync(process.MainWindowHandle, 9);
                            SetForegroundWindow(process.MainWindowHandle);
                        }
                        // The first matching process ends the search without a launch, even when
                        // it has no main window.
                        return;
                    }
                }
                // Godot passes the arguments after "--" to the game's scripts rather than to the
                // engine.
                ProcessStartInfo start = new ProcessStartInfo(game, "-- --defilade-assist");
                start.WorkingDirectory = Path.GetDirectoryName(game);
                start.UseShellExecute = false;
                Process.Start(start);
            } finally {
                mutex.ReleaseMutex();
            }
        }
    }
}
