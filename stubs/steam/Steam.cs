// Stand-in for Steam on machines that lack it: a plain program, not the Steam client.
// Without arguments it records itself under HKCU\Software\Valve\Steam, as Steam's installer does.
// With "-applaunch <appid> <args...>" it looks the app's installdir up in its own
// steamapps/appmanifest_<appid>.acf, starts Defilade.exe there with the arguments that follow the
// app id, and exits.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class Steam {
    private static int Main(string[] args) {
        string executable = Path.GetFullPath(Assembly.GetExecutingAssembly().Location), root = Path.GetDirectoryName(executable);
        if (args.Length == 0) {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) {
                key.SetValue("SteamExe", executable);
                key.SetValue("SteamPath", root);
            }
            Console.WriteLine("steam.exe: recorded " + executable);
            return 0;
        }
        if (args.Length < 2 || args[0] != "-applaunch" || !Regex.IsMatch(args[1], @"^\d+$")) {
            Console.Error.WriteLine("usage: steam.exe [-applaunch <appid> <args...>]");
            return 2;
        }
        string steamApps = Path.Combine(root, "steamapps"), manifest = Path.Combine(steamApps, "appmanifest_" + args[1] + ".acf");
        Match installDirectory = File.Exists(manifest) ? Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]+)\"") : Match.Empty;
        if (!installDirectory.Success) {
            Console.Error.WriteLine("steam.exe: app " + args[1] + " is not installed");
            return 1;
        }
        string game = Path.Combine(steamApps, "common", installDirectory.Groups[1].Value);
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(game, "Defilade.exe"), string.Join(" ", args.Skip(2).Select(Quote)));
        start.WorkingDirectory = game;
        start.UseShellExecute = false;
        using (Process.Start(start)) {
        }
        Console.WriteLine("steam.exe: started app " + args[1] + " from " + game);
        return 0;
    }

    private static string Quote(string argument) {
        return argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";
    }
}
