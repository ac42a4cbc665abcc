/*
 * Switches a game client directory to the RU or EU language profile by copying files from that
 * profile's subfolder into the directory as one all-or-nothing step. Apply checks the profile,
 * builds a map from destination name to source file, stages new copies and backups in a temporary
 * folder, then swaps each file in. On failure it restores from those backups in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Updater.App {

internal static class ClientLanguage {
    internal static void Apply(string directory, string language) {
        if (language != "RU" && language != "EU") throw new ArgumentException("Unknown language");
        // Refuses to run while any process named L2 is still alive, so no running client holds the
        // files being replaced.
        foreach (Process process in Process.GetProcessesByName("L2")) using (process) if (!process.HasExited) throw new IOException("Закройте все окна Lineage II перед выбором языка / Close Lineage II before selecting a language.");
        var profileDir = Path.Combine(directory, language); CheckRegular(profileDir, true);
        // Files with "_classic" in the name are skipped, and keys are compared case-insensitively.
        var sources = Directory.GetFiles(profileDir, "*.dat").Where(p => Path.GetFileName(p).IndexOf("_classic", StringComparison.OrdinalIgnoreCase) < 0).ToDictionary(p => Path.GetFileName(p), p => p, StringComparer.OrdinalIgnoreCase);
        if (!sources.ContainsKey("L2GameDataName.dat")) throw new IOException("Incomplete language profile: L2GameDataName.dat");
        var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> source in sources) {
            string name = source.Key;
            if (name.EndsWith("-ru.dat", StringComparison.OrdinalIgnoreCase) || name.EndsWith("-eu.dat", StringComparison.OrdinalIgnoreCase)) {
                // Strips the 7-character "-ru.dat" or "-eu.dat" suffix. For example,
                // "SysString-ru.dat" gives prefix "SysString", and both the -ru and -eu targets
                // then receive the selected language's table.
                string prefix = name.Substring(0, name.Length - 7);
                if (!sources.TryGetValue(prefix + (language == "RU" ? "-ru.dat" : "-eu.dat"), out string selected)) throw new IOException("Missing selected language table: " + prefix);
                targets[prefix + "-ru.dat"] = selected;
                targets[prefix + "-eu.dat"] = selected;
            }
            else targets[name] = source.Value;
        }
        targets["L2.ini"] = Path.Combine(profileDir, language == "RU" ? "l2.ru.ini" : "l2.eu.ini");
        foreach (string ini in new[] { "BlessingCustom.ini", "CharacterStyle.ini", "OneDayRewardCustom.ini" }) targets[ini] = Path.Combine(profileDir, ini);
        // Every source must be a regular file, not a directory or reparse point, before anything
        // is written.
        foreach (string source in targets.Values) CheckRegular(source, false);
        var transaction = Path.Combine(directory, ".updater-language-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(transaction);
        var changed = new List<string>(); var replaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase); bool restoreFailed = false;
        try {
            foreach (KeyValuePair<string, string> target in targets) File.Copy(target.Value, Path.Combine(transaction, target.Key + ".new"));
            // The empty value only adds the key so the backup and swap loops cover
            // AstralLanguage.ini; its content is written here directly.
            targets["AstralLanguage.ini"] = ""; File.WriteAllText(Path.Combine(transaction, "AstralLanguage.ini.new"), "[LanguageSwitcher]\r\nCurrentLanguage=" + language + "\r\nPendingLanguage=\r\nRestartRequested=0\r\n", System.Text.Encoding.ASCII);
            // All existing destinations are backed up as .old before any of them is overwritten.
            foreach (string target in targets.Keys) { string dest = Path.Combine(directory, target); if (File.Exists(dest)) { CheckRegular(dest, false); File.Copy(dest, Path.Combine(transaction, target + ".old")); replaced.Add(target); } }
            foreach (string target in targets.Keys) { string dest = Path.Combine(directory, target), source = Path.Combine(transaction, target + ".new"); if (replaced.Contains(target)) File.Replace(source, dest, null); else File.Move(source, dest); changed.Add(target); }
        }
        catch {
            // Undoes swapped files newest first: replaced ones are restored from .old, and newly
            // created ones are deleted.
            foreach (string target in changed.AsEnumerable().Reverse()) {
                try {
                    string dest = Path.Combine(directory, target);
                    if (replaced.Contains(target)) File.Copy(Path.Combine(transaction, target + ".old"), dest, true);
                    else File.Delete(dest);
                }
                catch { restoreFailed = true; }
            }
            // If any restore fails, the staging folder is kept, because finally skips its
            // deletion, so the backups survive.
            if (restoreFailed) throw new IOException("Profile restore failed. Backups: " + transaction);
            throw;
        }
        finally { if (!restoreFailed) try { Directory.Delete(transaction, true); } catch { } }
    }
    /// <summary>
    /// Throws when the path is a reparse point or when its directory flag differs from the expected
    /// kind.
    /// </summary>
    private static void CheckRegular(string path, bool directory) { FileAttributes attrs=File.GetAttributes(path); if ((attrs&FileAttributes.ReparsePoint)!=0 || ((attrs&FileAttributes.Directory)!=0)!=directory) throw new IOException("Invalid profile path: " + path); }
}
}
