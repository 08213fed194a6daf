/*
 * Gives each test its own uniquely named folder under the temp path and writes files into it.
 */
using System;
using System.IO;

/// <summary>A fresh folder under the temporary path for one test's data.</summary>
internal static class TestFolder {
    internal static string Create() {
        // The GUID in N format has no dashes, so each call gets a new folder name; nothing here
        // deletes it.
        string path = Path.Combine(Path.GetTempPath(), "defilade-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static string Write(string root, string relative, string content) {
        string path = Path.Combine(root, relative);
        // Parent folders are created first, so relative paths with subfolders work; the full path
        // is returned.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }
}
