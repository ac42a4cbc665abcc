/*
 * Xunit tests that build a throwaway client folder with RU and EU profile subfolders, then call
 * ClientLanguage.Apply directly or through Program.Main. Success is judged by file contents naming
 * their source profile; failure cases snapshot the client folder first and require it unchanged
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Updater.App;
using Xunit;

namespace Updater.Tests {

public class ClientLanguageTests : IDisposable {
    /// <summary>
    /// Each test class instance gets its own GUID-named root, which Dispose deletes recursively
    /// along with every client folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { Directory.Delete(root, true); }

    // Both profiles in full, each file holding "<language> <name>", and a client folder holding EU files.
    string Client() {
        string dir = Path.Combine(root, Guid.NewGuid().ToString("N"));
        foreach (string language in new[] { "RU", "EU" }) {
            Directory.CreateDirectory(Path.Combine(dir, language));
            foreach (string name in new[] { "L2GameDataName.dat", "SysString-ru.dat", "SysString-eu.dat", "Skill_classic.dat", "l2.ru.ini", "l2.eu.ini", "BlessingCustom.ini", "CharacterStyle.ini", "OneDayRewardCustom.ini" }) File.WriteAllText(Path.Combine(dir, language, name), language + " " + name);
        }
        foreach (string name in new[] { "L2GameDataName.dat", "SysString-eu.dat", "L2.ini" }) File.WriteAllText(Path.Combine(dir, name), "EU " + name);
        return dir;
    }

    /// <summary>
    /// Only top-level entries are listed, sorted, with each file's text appended, so moved, added,
    /// removed or rewritten top-level files show up but changes inside the RU and EU subfolders do
    /// not.
    /// </summary>
    static string Snapshot(string dir) { return string.Join("\n", Directory.GetFileSystemEntries(dir).OrderBy(p => p).Select(p => p + (File.Exists(p) ? "=" + File.ReadAllText(p) : ""))); }

    [Fact]
    public void SwitchesToRuAndBackToEu() {
        string dir = Client();
        foreach (string language in new[] { "RU", "EU" }) {
            string l = language.ToLowerInvariant();
            Assert.Equal(0, Program.Main(new[] { dir, language }));
            foreach (string name in new[] { "SysString-ru.dat", "SysString-eu.dat", "L2.ini", "L2GameDataName.dat", "BlessingCustom.ini", "CharacterStyle.ini", "OneDayRewardCustom.ini" })
                Assert.Equal(language + " " + (name.StartsWith("SysString") ? "SysString-" + l + ".dat" : name == "L2.ini" ? "l2." + l + ".ini" : name), File.ReadAllText(Path.Combine(dir, name)));
            Assert.False(File.Exists(Path.Combine(dir, "Skill_classic.dat")));
            Assert.Contains("CurrentLanguage=" + language + "\r\n", File.ReadAllText(Path.Combine(dir, "AstralLanguage.ini")));
            // A successful run must leave no .updater-language-* directory behind.
            Assert.Empty(Directory.GetDirectories(dir, ".updater-language-*"));
        }
    }

    [Fact]
    public void RefusesBeforeChangingAnything() {
        // Each case pairs a code, the expected exception type and a setup: lowercase code, a file
        // missing from either profile, or RU replaced by a symbolic link to a sibling folder.
        foreach (var (language, error, change) in new (string, Type, Action<string>)[] {
            ("ru", typeof(ArgumentException), dir => { }),
            ("RU", typeof(IOException), dir => File.Delete(Path.Combine(dir, "RU", "L2GameDataName.dat"))),
            ("EU", typeof(IOException), dir => File.Delete(Path.Combine(dir, "EU", "SysString-eu.dat"))),
            ("RU", typeof(IOException), dir => File.Delete(Path.Combine(dir, "RU", "CharacterStyle.ini"))),
            ("RU", typeof(IOException), dir => { Directory.Move(Path.Combine(dir, "RU"), Path.Combine(dir, "real")); Directory.CreateSymbolicLink(Path.Combine(dir, "RU"), "real"); }) }) {
            string dir = Client(); change(dir); string before = Snapshot(dir);
            Assert.IsAssignableFrom(error, Record.Exception(() => ClientLanguage.Apply(dir, language)));
            Assert.Equal(before, Snapshot(dir));
        }
    }

    [Fact]
    public void RollsBackWhenAFileCannotBeMovedIn() {
        // A directory at the AstralLanguage.ini path makes writing that file fail, and the
        // snapshot check requires the client folder to end as it started.
        string dir = Client(); Directory.CreateDirectory(Path.Combine(dir, "AstralLanguage.ini")); string before = Snapshot(dir);
        Assert.ThrowsAny<IOException>(() => ClientLanguage.Apply(dir, "RU"));
        Assert.Equal(before, Snapshot(dir));
    }

    [Fact]
    public void RefusesWhileTheClientRuns() {
        // A copy of /bin/sleep named L2 runs from the client folder for 60 seconds, so the test
        // needs a host with /bin/sleep.
        string dir = Client(), l2 = Path.Combine(dir, "L2"); File.Copy("/bin/sleep", l2); string before = Snapshot(dir);
        using (Process client = Process.Start(l2, "60")) {
            // The finally kills and waits for the process even when the assertion fails, so it
            // does not outlive the test.
            try { Assert.ThrowsAny<IOException>(() => ClientLanguage.Apply(dir, "RU")); }
            finally { client.Kill(); client.WaitForExit(); }
        }
        Assert.Equal(before, Snapshot(dir));
    }
}
}
