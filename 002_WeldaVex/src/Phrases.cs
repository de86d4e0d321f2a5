using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;

namespace WeldaVex;

// The lines the ravens say are plain text files, one phrase per line.
// A player can rewrite them at any moment: a file is read every time a
// phrase is picked, so no reload is needed.
//
// Files that already exist are never overwritten, so the player's edits
// are kept.
internal static class Phrases
{
    private static readonly Random Rng = new();

    private static string FileFor(string dir, bool munin, bool title)
    {
        return Path.Combine(dir, (munin ? "munin" : "hugin") + (title ? "_titles.txt" : "_texts.txt"));
    }

    // One phrase, uniform. If the file has nothing in it, the built-in
    // lines are used instead.
    internal static string Pick(string dir, bool munin, bool title)
    {
        var all = Read(FileFor(dir, munin, title));
        if (all.Count == 0) all = new List<string>(Defaults.Get(munin, title));
        // Fallback when both the file and the built-in lines are empty, so a phrase is always
        // returned.
        if (all.Count == 0) return munin ? "Кра." : "Кра!";
        return Grammar.Fix(all[Rng.Next(all.Count)]);
    }

    private static List<string> Read(string path)
    {
        var r = new List<string>();
        if (!File.Exists(path)) return r;
        // The file is read on every pick, so edits made during play take effect on the next
        // phrase.
        foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
        {
            var l = raw.Trim();
            // Blank lines and lines starting with # are skipped, which lets the header written
            // below stay in the file.
            if (l.Length == 0 || l.StartsWith("#")) continue;
            // A literal backslash-n in the file becomes a real line break in the phrase.
            r.Add(l.Replace("\\n", "\n"));
        }
        return r;
    }

    internal static void EnsureDefaults(string dir)
    {
        Directory.CreateDirectory(dir);
        Write(FileFor(dir, false, true), "Хугін: що він каже над головою, коли прилітає. Одна фраза на рядок.", Defaults.HuginTitles);
        Write(FileFor(dir, false, false), "Хугін: що він каже після розмови. Одна фраза на рядок, \\n — новий рядок.", Defaults.HuginTexts);
        Write(FileFor(dir, true, true), "Мунін: що він каже над головою, коли прилітає. Одна фраза на рядок.", Defaults.MuninTitles);
        Write(FileFor(dir, true, false), "Мунін: що він каже після розмови. Одна фраза на рядок, \\n — новий рядок.", Defaults.MuninTexts);
    }

    private static void Write(string path, string header, string[] lines)
    {
        // Existing files are left untouched so the player's edits survive; delete a file to get
        // the defaults back.
        if (File.Exists(path)) return;
        var all = new List<string> { "# " + header, "# Рядки з # на початку пропускаються. Файл можна правити під час гри." };
        all.AddRange(lines);
        // Written without a byte order mark; reading with UTF-8 accepts either form.
        File.WriteAllLines(path, all.ToArray(), new UTF8Encoding(false));
    }
}
