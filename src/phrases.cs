/*
 * Chooses a random phrase for one of the two ravens from a titles or texts file in the given
 * directory. It falls back to the built-in defaults and then to a fixed string, and passes the
 * choice through Grammar.Fix. The file is read again on every Pick, so edits take effect without a
 * restart. Lines are trimmed, blank lines and lines starting with '#' are skipped, and a literal
 * backslash-n becomes a line break. EnsureDefaults creates the directory and writes each of the
 * four files, with a comment header and default lines, only if that file does not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WeldaVex
{
internal static class Phrases
{
    private static readonly Random Rng = new Random();

    private static string FileFor(string dir, bool munin, bool title)
    {
        // For example, munin with title gives "munin_titles.txt", and hugin without title gives
        // "hugin_texts.txt".
        return Path.Combine(dir, (munin ? "munin" : "hugin") +
            (title ? "_titles.txt" : "_texts.txt"));
    }

    internal static string Pick(string dir, bool munin, bool title)
    {
        List<string> all = Read(FileFor(dir, munin, title));
        // A missing file, or one with only blank or '#' lines, falls back to the defaults.
        if (all.Count == 0)
        {
            all.AddRange(Defaults.Get(munin, title));
        }

        if (all.Count == 0)
        {
            return munin ? "Кра." : "Кра!";
        }

        return Grammar.Fix(all[Rng.Next(all.Count)]);
    }

    private static List<string> Read(string path)
    {
        List<string> result = new List<string>();
        if (!File.Exists(path))
        {
            return result;
        }

        foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            // The two-character sequence backslash-n in the file becomes a real newline in the
            // phrase.
            result.Add(line.Replace("\\n", "\n"));
        }

        return result;
    }

    /// <summary>Створює файли фраз, якщо їх ще нема.</summary>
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
        if (File.Exists(path))
        {
            return;
        }

        List<string> output = new List<string>();
        output.Add("# " + header);
        output.Add("# Рядки з # на початку пропускаються. Файл можна правити під час гри.");
        output.AddRange(lines);
        // Written as UTF-8 without a byte order mark, so the first header line starts directly
        // with '#'.
        File.WriteAllLines(path, output.ToArray(), new UTF8Encoding(false));
    }
}
}
