/*
 * Builds the two ravens' remarks from editable pattern books. Each book holds tagged templates
 * (`[tag] ...` lines) and named part lists (`@name` blocks). Compose picks a template for a tag,
 * fills each `{part}` slot with a random line from that list, screens the result and tidies its
 * spacing. EnsureFiles writes the built-in arrays to two text files on first run; on later runs it
 * only appends built-in lines the files lack. Read parses a file, or the built-in array when the
 * file is absent, into a Book cached by path and write time. Fresh and the shared Recent map cut
 * down repeats across calls, and ThreadWant and ThreadGot carry a thread choice into Expand and
 * back out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace WeldaVex
{
    /// <summary>
    /// Everything here is static. The Book cache, the recent-pick history, the random generator and
    /// the two thread fields are shared by both books and by every call, so a value left in
    /// ThreadWant or the history of a list carries over to the next Compose.
    /// </summary>
    internal static class Patterns
    {
        /// <summary>
        /// File names are joined to the directory passed to EnsureFiles, Compose and Has. The
        /// resulting full path is also the key under which Read caches the parsed Book, so two
        /// different directories give two separate cache entries.
        /// </summary>
        internal const string HuginFile = "hugin_patterns.txt";
        /// <summary>
        /// The second book is read when the munin flag is true. Write, Append and Read treat it
        /// exactly like the first; only the built-in lines and the label in the header comment
        /// differ.
        /// </summary>
        internal const string MuninFile = "munin_patterns.txt";
        // Номер ревізії вбудованих шаблонів. Мод уміє ДОДАТИ нові рядки у вже створений файл
        // (Append нижче): він пам'ятає, з якої ревізії шаблонів файл дописано, і дописує потрібне лише тоді,
        // коли вийшло нове оновлення. Але навіть ТУТ він не чіпає готового файла: дописує у кінець рядки,
        // яких у ньому ще нема, і ніколи не видаляє і не міняє написаного руками.
        private const int Revision = 18;

        /// <summary>
        /// Combined built-in lines for the first book: this class's own Hugin array, a blank entry,
        /// then the TalkPatterns and PerchPatterns lines. All builds it once per process and then
        /// reuses the same array, both as file content and as Read's fallback when no file exists.
        /// </summary>
        private static string[] _allH;
        /// <summary>
        /// Same as the field above, for the second book, built from Munin plus the Munin arrays of
        /// TalkPatterns and PerchPatterns.
        /// </summary>
        private static string[] _allM;

        /// <summary>
        /// Thread the caller wants before calling Compose. When it is set, Expand prefers part
        /// lines whose `^` marker lists this name among its `|`-separated names. It falls back to
        /// unmarked lines only if no marked line matches. Null means no preference, and then marked
        /// and unmarked lines compete equally.
        /// </summary>
        internal static string ThreadWant;
        /// <summary>
        /// Output of Compose: the first name from the `^` marker of the first threaded part line
        /// that Expand picked, or null if no picked line had a marker. Compose clears it at the
        /// start of each call, so the caller should read it right after the call returns.
        /// </summary>
        internal static string ThreadGot;

        /// <summary>
        /// Picks one line from fit while avoiding the most recent picks stored for owner. owner is
        /// only a key: callers pass the unfiltered list the candidates came from, so the history of
        /// one list is kept even when tone filtering gives a different fit each time. Example with
        /// fit {A,B,C}: cap is 2, so after picks A then C the next pick must be B. History [A,C,B]
        /// is then trimmed to [C,B], which leaves only A free next time, so three lines cycle
        /// without a repeat.
        /// </summary>
        private static string Fresh(System.Collections.Generic.List<string> owner, System.Collections.Generic.List<string> fit)
        {
            // The history is kept per list instance, because List does not override Equals and
            // dictionary keys compare by reference. When Read rebuilds a Book after the file
            // changes, its new lists start with empty history.
            System.Collections.Generic.List<string> used;
            if (!Recent.TryGetValue(owner, out used)) { used = new System.Collections.Generic.List<string>(); Recent[owner] = used; }
            var free = new System.Collections.Generic.List<string>();
            // Contains is a linear scan, which is cheap here because the history never holds more
            // than six entries.
            foreach (var p in fit) if (!used.Contains(p)) free.Add(p);
            // When every candidate was used recently, for example because tone filtering shrank
            // fit since the last call, the whole fit list becomes eligible again instead of
            // returning nothing. Callers never pass an empty fit: Compose returns earlier and
            // Expand checks the count first.
            if (free.Count == 0) free = fit;
            // Rng.Next(n) returns a value from 0 to n-1, so each free line has an equal chance.
            string chosen = free[Rng.Next(free.Count)];
            // The pick is recorded before the caller sees the expanded result. Attempts that
            // Compose later throws away (null, rejected by known, or too coarse) therefore still
            // push that line into recent history.
            used.Add(chosen);
            // The history length is one less than the number of candidates, and never more than 6.
            // With 1 candidate the cap is 0 and the history is emptied every time. With 2
            // candidates the same line cannot come twice in a row. With 10 candidates the last 6
            // picks are held back.
            int cap = UnityEngine.Mathf.Clamp(fit.Count - 1, 0, 6);
            while (used.Count > cap) used.RemoveAt(0);
            // Trimming to cap keeps used shorter than fit. As long as the next call offers the
            // same distinct lines, at least one of them is free.
            return chosen;
        }

        /// <summary>
        /// Takes the folder for the two pattern files. It creates each missing file from the
        /// built-in lines, or appends new built-in lines to a file that already exists. Compose
        /// works without this call too, because Read falls back to the built-in arrays when a file
        /// is absent.
        /// </summary>
        internal static void EnsureFiles(string dir)
        {
            // The label passed as who appears only in the first header comment of a newly created
            // file. Existing files go to Append, which ignores it.
            Write(System.IO.Path.Combine(dir, HuginFile), "Хугін", All(false));
            Write(System.IO.Path.Combine(dir, MuninFile), "Мунін", All(true));
        }

        /// <summary>
        /// Returns the cached combined array for one book, building it on first use. The same array
        /// instance is given to Write and Append as file content and to Read as the fallback, so
        /// the file text and the in-memory default always agree.
        /// </summary>
        private static string[] All(bool munin)
        {
            if (munin)
            {
                if (_allM == null)
                {
                    var l = new System.Collections.Generic.List<string>(Munin);
                    // The empty entry only becomes a blank line in a new file. Read and Append
                    // skip blank lines without closing the open list, so the TalkPatterns block
                    // must begin with its own @ or [ line; otherwise its lines join the last list
                    // of this array.
                    // The perch lines (PerchPatterns) follow in the same book; their block opens
                    // with its own [ line too.
                    l.Add(""); l.AddRange(TalkPatterns.Munin); l.AddRange(PerchPatterns.Munin); _allM = l.ToArray();
                }
                return _allM;
            }
            // The first book is assembled the same way as the second: its own Hugin lines, a blank
            // entry, then the Hugin lines from TalkPatterns and PerchPatterns. The rule in the
            // comment above, that each appended block must open with its own `@` or `[` line,
            // holds here as well.
            if (_allH == null)
            {
                var l = new System.Collections.Generic.List<string>(Hugin);
                l.Add(""); l.AddRange(TalkPatterns.Hugin); l.AddRange(PerchPatterns.Hugin); _allH = l.ToArray();
            }
            return _allH;
        }

        /// <summary>
        /// The mark starts with "# " so both Read and Append skip it as a comment; Append only
        /// looks for it before that skip. With Revision 18 it reads "# patterns rev 18 (...)".
        /// Append tests for the prefix "# patterns rev 18 " including the space, so a mark for rev
        /// 1 does not count as rev 18, and a mark for rev 180 would not either.
        /// </summary>
        private static string RevisionMark { get { return "# patterns rev " + Revision + " (не видаляй: так мод знає, що вже дописав)"; } }

        /// <summary>
        /// Brings an existing file up to the current revision without changing anything already in
        /// it. It first collects what the file has, then appends only the built-in template lines
        /// and part lines it lacks, each part line grouped under its `@` header, plus the revision
        /// mark. It runs on every EnsureFiles call but stops at the first line once the mark for
        /// this revision is present.
        /// </summary>
        private static void Append(string path, string[] lines)
        {
            // Keys for what the file already has. A `[tag]` line is stored as the whole trimmed
            // line. A part line is stored as its `@` header line, a newline and the text, so the
            // same text under two different lists counts separately. Example: "Ну-ну." under
            // "@хвіст" becomes the key "@хвіст\nНу-ну.".
            var have = new System.Collections.Generic.HashSet<string>();
            // header stays empty until the first `@` line, and a `[` line empties it again. Part
            // lines read while it is empty get keys that start with a bare newline. Built-in lines
            // are only compared while an owner is set, so such keys never match.
            string header = "";
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                // The test runs on the raw line before trimming, so the mark is found only if it
                // starts the line. It can sit anywhere in the file, including at the end where an
                // earlier Append put it. Marks for other revisions do not stop the scan.
                if (raw.StartsWith("# patterns rev " + Revision + " ")) return; // мітка вже написана
                // Both loops compare trimmed text, so indentation or trailing spaces that a player
                // added do not make a line look missing.
                string s = raw.Trim();
                // Blank and comment lines are skipped and leave header unchanged, matching how
                // Read keeps its open list across them.
                if (s.Length == 0 || s.StartsWith("#")) continue;
                // An `@` line becomes the owner for the part lines that follow. A `[` line clears
                // it and is itself recorded, mirroring how Read closes the open list at any
                // template line.
                if (s.StartsWith("@")) header = s;
                else if (s.StartsWith("[")) { header = ""; have.Add(s); }
                else have.Add(header + "\n" + s);
            }
            // Output lines always begin with a blank line and the mark. The mark is therefore
            // written even when nothing else is missing, and the next start returns at the check
            // above instead of scanning again.
            var extra = new System.Collections.Generic.List<string>();
            extra.Add(""); extra.Add(RevisionMark);
            // owner is the current `@` header in the built-in lines. opened records whether that
            // header has already been written into extra for this block, so the header is emitted
            // once, and only if at least one of its lines is missing.
            string owner = null; bool opened = false;
            foreach (string raw in lines)
            {
                // Built-in lines are trimmed the same way as file lines, so the keys built here
                // and in the first loop match.
                string s = raw.Trim();
                // Blank built-in entries are only separators and do not end the current owner.
                if (s.Length == 0) continue;
                // Each built-in `@` line resets opened. A list that appears in several built-in
                // blocks, such as @звертання, therefore gets a fresh header in each appended
                // block. Read merges repeated headers into one list, so the result means the same
                // as one long block.
                if (s.StartsWith("@")) { owner = s; opened = false; }
                else if (s.StartsWith("["))
                { owner = null; if (!have.Contains(s)) extra.Add(s); }
                else if (owner != null && !have.Contains(owner + "\n" + s))
                {
                    // The header is written just before the first missing line of the block, after
                    // a blank line. Missing lines always go under a new copy of their header, so
                    // lines already in the file never have to move.
                    if (!opened) { extra.Add(""); extra.Add(owner); opened = true; }
                    // Only lines whose header-plus-text key is absent are added, so lines a player
                    // deleted from the file come back, while edited lines come back next to the
                    // player's version.
                    extra.Add(s);
                }
            }
            // The joined text starts with a newline, so the appended block begins on its own line
            // even when the file lacks a trailing newline. It is written without a byte-order
            // mark, the same as Write.
            File.AppendAllText(path, "\n" + String.Join("\n", extra.ToArray()) + "\n", new UTF8Encoding(false));
        }

        /// <summary>
        /// Creates a new file: a header of `#` usage notes, the revision mark, then all built-in
        /// lines. If the file already exists it is handed to Append and never rewritten, so player
        /// edits survive every start.
        /// </summary>
        private static void Write(string path, string who, string[] lines)
        {
            // Append returns without writing when the current mark is already present, so an
            // up-to-date file is only read, never touched.
            if (File.Exists(path)) { Append(path, lines); return; }
            var all = new List<string>();
            // Every header line starts with `#`, so Read and Append skip them. They explain the
            // format to whoever edits the file: `[tag]` templates, `@` lists, the optional `?`
            // suffix, the placeholders and the `{masc|fem}` pairs.
            all.Add("# " + who + ": складені думки. Речення збирається з частин, тож щоразу виходить інше.");
            all.Add("# [тема] шаблон — частини в дужках у потрібному порядку: {звертання} {про_ворога} {порада?}");
            all.Add("#   знак ? у кінці назви — частина буває не завжди. Решта тексту шаблону йде як є.");
            all.Add("# @назва — список частин: по одній на рядок, ворон бере навмання.");
            all.Add("# Підстановки в частинах: {name} — ти; {friend} — інший гравець поруч;");
            all.Add("#   {seen} {seen_gen} {seen_ins} {seen_genpl} — найближчий ворог у відмінках (троль, троля, тролем, тролів); {seen_count} — скільки їх;");
            all.Add("#   {biome_here} {biome_here_in} — де ти зараз (Чорний ліс / у Чорному лісі).");
            all.Add("# Теми: see_enemy (вороги поруч), see_hurt (мало здоров'я), see_friend (поруч інший гравець), see_place (місцевість), see_night (ніч),");
            all.Add("#   а також події: kill, kill_many, death..., near_death, boss, level, fall, build, chop, mine, fish, swim, sail, encumbered, hungry, weather_..., flee, travel, biome, dungeon, idle.");
            all.Add("# Підстановки подій: {top} {top_gen} {top_ins} {top_genpl} — кого вбито найбільше; {count}; {killer...} — хто вбив; {attacker...} — хто ледь не вбив; {boss...}; {fish}; {km}; {biome} {biome_in} — новий біом.");
            all.Add("# Про монстрів пиши без родових закінчень («здоровило», а не «великий»); про гравця — обидві форми: {зняв|зняла}, мод вибере за персонажем.");
            all.Add("# Рядки з # на початку пропускаються. Файл можна правити під час гри. Видалиш — мод створить заново.");
            // The mark goes into the new file too, so the first Append for the same revision stops
            // at once instead of appending everything a second time.
            all.Add(RevisionMark);
            // All built-in lines follow the header unchanged, including blank and `#` entries,
            // which become blank and comment lines in the file.
            all.AddRange(lines);
            // UTF8Encoding(false) writes no byte-order mark. Reads use Encoding.UTF8, which
            // accepts files with or without one, so a file re-saved by an editor that adds a mark
            // still parses.
            File.WriteAllLines(path, all.ToArray(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Parsed form of one pattern source: template lists by tag and part lists by name, each in
        /// file order, with duplicates kept. A Book is built whole by Read and not changed
        /// afterwards.
        /// </summary>
        private sealed class Book
        {
            /// <summary>
            /// Maps the tag between the brackets to the template texts after the `]`, in file
            /// order. Several `[kill]` lines all land in one list, and Compose picks from that
            /// list.
            /// </summary>
            public readonly Dictionary<string, List<string>> Templates = new Dictionary<string, List<string>>();
            /// <summary>
            /// Maps an `@` name to the lines that follow it. The lines keep any leading `~` tone or
            /// `^` thread markers, which Expand and Nested strip. Repeated `@` blocks with the same
            /// name extend the same list.
            /// </summary>
            public readonly Dictionary<string, List<string>> Parts = new Dictionary<string, List<string>>();
            /// <summary>
            /// The last write time the Book was parsed from, or DateTime.MinValue when it came from
            /// the built-in fallback because no file existed.
            /// </summary>
            public DateTime Stamp;
        }

        /// <summary>
        /// Keyed by full file path. When the file's write time changes, the Book is replaced rather
        /// than edited, so the old lists (still keys in Recent) keep their contents.
        /// </summary>
        private static readonly Dictionary<string, Book> Cache = new Dictionary<string, Book>();

        /// <summary>
        /// Returns the Book for one path, parsing the file only when its write time differs from
        /// the cached one. When the file is missing it parses the fallback lines instead. Parsing
        /// reads line by line: `@` opens a part list, `[tag]` adds a template and closes the list,
        /// other lines join the open list.
        /// </summary>
        private static Book Read(string path, string[] fallback)
        {
            // MinValue stands for "no file". It is used both to choose the fallback below and to
            // compare against the cache, so a file created later gets a different stamp and forces
            // a reparse.
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            Book b;
            // Кеш по файлах із часом оновлення: файл можна міняти, поки триває гра.
            if (Cache.TryGetValue(path, out b) && b.Stamp == stamp) return b;
            b = new Book();
            b.Stamp = stamp;
            // The file is read as UTF-8. When it is missing, the fallback array is parsed with
            // exactly the same rules, so built-in and file content behave alike.
            string[] lines = stamp != DateTime.MinValue ? File.ReadAllLines(path, Encoding.UTF8) : fallback;
            // open is the part list that receives plain lines. It is null before the first `@`
            // line and after any `[` line, and lines that arrive while it is null are dropped.
            List<string> open = null;
            foreach (var raw in lines)
            {
                // Trimming lets indented lines and lines with trailing spaces parse the same as
                // clean ones.
                string s = raw.Trim();
                // Comment and blank lines are skipped without closing the open list, so a blank
                // line inside a block does not cut it short.
                if (s.Length == 0 || s.StartsWith("#")) continue;
                if (s.StartsWith("@"))
                {
                    // The name is trimmed after the `@`, so "@ name" and "@name" open the same
                    // list.
                    string key = s.Substring(1).Trim();
                    // TryGetValue finds an earlier list of this name and makes it the open list,
                    // so a repeated block appends to it instead of replacing it.
                    if (!b.Parts.TryGetValue(key, out open)) { open = new List<string>(); b.Parts[key] = open; }
                }
                else if (s.StartsWith("["))
                {
                    // end must be 2 or more for a template. "[]" and lines with no `]` are not
                    // stored, but they still close the open list below. Example: "[see_night]
                    // {ніч}" has its `]` at 10, giving key "see_night" and template "{ніч}".
                    int end = s.IndexOf(']');
                    if (end > 1)
                    {
                        string key = s.Substring(1, end - 1);
                        List<string> list;
                        // Templates with the same tag accumulate in file order; nothing removes
                        // duplicates.
                        if (!b.Templates.TryGetValue(key, out list)) { list = new List<string>(); b.Templates[key] = list; }
                        // The template keeps any leading `~` marker. Compose runs Tone.Take on it
                        // before use.
                        list.Add(s.Substring(end + 1).Trim());
                    }
                    // Any `[` line, valid or not, ends the current `@` block. That is why a run of
                    // part lines placed after templates needs its own `@` line again.
                    open = null;
                }
                else if (open != null) open.Add(s);
            }
            // The new Book replaces any older one for this path; the stamp stored with it decides
            // the next reparse.
            Cache[path] = b;
            return b;
        }

        /// <summary>
        /// Chooses the book's file name and fallback array from the munin flag. The file wins
        /// whenever it exists, even if it is nearly empty.
        /// </summary>
        private static Book For(string dir, bool munin)
        {
            return Read(Path.Combine(dir, munin ? MuninFile : HuginFile), All(munin));
        }

        // Рядок частини може починатися з ^нитка: її забираємо з рядка й повертаємо окремо.
        private static string TakeThread(ref string line)
        {
            // Needs at least "^" plus one character, otherwise the line has no thread. Example:
            // "^rain|storm It pours." has its first space at 11, so the thread is "rain|storm" and
            // the line becomes "It pours.". "^rain" with no space gives thread "rain" and an empty
            // line.
            if (line.Length < 2 || line[0] != '^') return null;
            int space = line.IndexOf(' ');
            string thread = space > 1 ? line.Substring(1, space - 1) : line.Substring(1);
            // TrimStart drops extra spaces between the marker and the text. When the marker is the
            // whole line, the text left behind is empty.
            line = space > 1 ? line.Substring(space + 1).TrimStart() : "";
            return thread.Length > 0 ? thread : null;
        }

        internal static float Share = 0.6f;

        /// <summary>
        /// One shared generator serves template and part picks in Fresh and the coin flips for
        /// optional slots.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Recent-pick history for Fresh, one entry per source list instance. It holds template
        /// pools as well as part lists.
        /// </summary>
        private static readonly Dictionary<List<string>, List<string>> Recent = new Dictionary<List<string>, List<string>>();

        /// <summary>
        /// Groups of lowercase roots that Overcursed finds as plain substrings; the roots of one
        /// group are counted together. Roots can match inside longer words, and the entry that ends
        /// with a space matches only where a space follows it.
        /// </summary>
        private static readonly string[][] SwearRoots = new string[][]
        {
            new[]{"курв"}, new[]{"бля"}, new[]{"сук"}, new[]{"хуй","хуя","хує","хуї"},
            new[]{"пізд","пизд"}, new[]{"йоб","йоп"}, new[]{"гівн"}, new[]{"срак","срав","сран"},
            new[]{"мудак","мудил","довбойоб"}, new[]{"трясц"}, new[]{"ядри"}, new[]{"хер","хрін"},
            new[]{"мать "}, new[]{"дуп"}
        };

        /// <summary>
        /// Decides whether an assembled line is too coarse. It returns true when any one group hits
        /// twice or more, or when the hits of all groups reach three together. Example: the same
        /// root twice returns true at once; roots from two groups give a total of 2 and return
        /// false; one root from each of three groups reaches 3 and returns true.
        /// </summary>
        internal static bool Overcursed(string line)
        {
            // Lowercasing first makes capitalised and all-caps words, which some shouting lines
            // use, match the lowercase roots.
            string low = line.ToLowerInvariant();
            // total sums the hits of groups that stayed below two, across all groups.
            int total = 0;
            foreach (var group in SwearRoots)
            {
                int hits = 0;
                // Each search restarts after the end of the previous hit, so overlapping matches
                // of one root count once. In a group with several roots, all of them add to the
                // same hits.
                foreach (var root in group) { int from = 0, hit; while ((hit = low.IndexOf(root, from, StringComparison.Ordinal)) >= 0) { hits++; from = hit + root.Length; } }
                // A group with two or more hits decides the result at once; the remaining groups
                // are not checked.
                if (hits >= 2) return true;
                total += hits;
            }
            // Three single hits from different groups are enough, even though no single group
            // reached two.
            return total >= 3;
        }

        // Лише один рівень вкладення: значення частини може саме містити інші частини,
        // але ті беруться тільки без власних дужок.
        // Повертає null — «цей варіант не вмістився, візьмемо ще один».
        private static string Nested(Book b, string part)
        {
            // A part with no brace is returned unchanged, skipping the builder.
            if (part.IndexOf('{') < 0) return part;
            var sb = new StringBuilder();
            // pos moves past each closed slot, so text between slots is copied exactly once.
            int pos = 0;
            while (pos < part.Length)
            {
                int at = part.IndexOf('{', pos);
                // The closing brace is searched from the opening one, so a stray `}` before the
                // next `{` is copied as ordinary text.
                int close = at >= 0 ? part.IndexOf('}', at) : -1;
                // No more slots, or an unclosed brace, copies the rest literally and ends the
                // loop.
                if (at < 0 || close < 0) { sb.Append(part.Substring(pos)); break; }
                sb.Append(part.Substring(pos, at - pos));
                pos = close + 1;
                // key is the text between the braces. A `?` at its end marks the slot optional,
                // and the list name is key without it.
                string key = part.Substring(at + 1, close - at - 1);
                bool optional = key.EndsWith("?");
                string name = optional ? key.Substring(0, key.Length - 1) : key;
                List<string> list;
                // Only names of part lists are expanded. Anything else, such as {name}, {seen_gen}
                // or {заблукав|заблукала}, is copied back with its braces, so it reaches the
                // finished line unchanged.
                if (b.Parts.TryGetValue(name, out list))
                {
                    // An optional slot is dropped before its list is even read. It is kept with
                    // chance 0.5, or 0.75 for the four list names that Swears accepts. NextDouble
                    // returns a value from 0 up to but not including 1, so for a swear list only
                    // values of 0.75 and above skip it, one time in four.
                    if (optional && Rng.NextDouble() >= (Swears(name) ? 0.75 : 0.5)) continue;
                    var ok = new List<string>();
                    foreach (var raw in list)
                    {
                        string line = raw;
                        // Lines that Tone.Take rejects are skipped. It takes the line by ref, so
                        // the text used from here on is whatever it leaves.
                        if (!Tone.Take(ref line)) continue;
                        // Lines that still contain a brace are left out. This is what limits
                        // nesting to one level: a nested list entry such as "{name}," is never
                        // used from inside another part.
                        if (line.IndexOf('{') < 0) ok.Add(line);
                    }
                    // The pick is keyed by the raw list, the same key Expand uses, so top-level
                    // and nested use of one list share recent history. When nothing fits, a
                    // required slot makes the whole part unusable (null) and an optional slot just
                    // disappears.
                    if (ok.Count > 0) sb.Append(Fresh(list, ok));
                    else if (!optional) return null;
                }
                else sb.Append(part.Substring(at, close - at + 1));
            }
            // Placeholders that are not part lists are still in the text, braces included.
            return sb.ToString();
        }

        private static bool Swears(string list)
        {
            // These four list names get the higher keep chance for optional slots in Nested and
            // Expand. Among the shown arrays only "матюк" is used as a slot.
            return list == "матюк" || list == "м_лайка" || list == "м_вигук" || list == "м_слівце";
        }

        /// <summary>
        /// Entry point. It returns one finished remark for tag from the chosen book, or null when
        /// the tag has no templates, none passes Tone.Take, or all eight attempts fail. known is
        /// the caller's test, applied to every candidate part line and to each assembled line. A
        /// line that passes known but is Overcursed is kept as a fallback and used only if no
        /// milder line turns up.
        /// </summary>
        internal static string Compose(string dir, bool munin, string tag, Dictionary<string, string> values, Func<string, bool> known)
        {
            // For may reparse the file, so edits made between calls are picked up here.
            Book b = For(dir, munin);
            // Cleared before any attempt, so a value left from the previous Compose never leaks
            // into this one.
            ThreadGot = null;
            List<string> pool;
            // An unknown tag and an empty list both give null, which lets callers treat "nothing
            // to say" in one way.
            if (!b.Templates.TryGetValue(tag, out pool) || pool.Count == 0) return null;
            var fit = new List<string>();
            // fit holds the templates as Tone.Take leaves them. The raw pool stays the history key
            // for Fresh, so recent picks are remembered even when the tone filter changes between
            // calls.
            foreach (var raw in pool) { string line = raw; if (Tone.Take(ref line)) fit.Add(line); }
            // If tone filtering removes every template, there is nothing to say for this tag right
            // now.
            if (fit.Count == 0) return null;
            // complete holds the first line that passed known but failed Overcursed, kept as a
            // last resort.
            string complete = null;
            // Eight attempts bound the work when required slots keep coming up empty or known
            // keeps rejecting lines. Each attempt may pick another template, since Fresh avoids
            // the latest ones.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // The same pool list is the key for every attempt, so a template just tried is
                // less likely to be picked again in the next attempt.
                string tpl = Fresh(pool, fit);
                string line = Expand(b, tpl, known);
                // An attempt fails when a required slot had no usable line (null) or when known
                // rejects the whole assembled line. The loop then moves on to another template.
                if (line == null || !known(line)) continue;
                // Tidy runs only on a line that is returned, never on rejected attempts.
                if (!Overcursed(line)) return Tidy(line);
                // Only the first coarse line is kept, so later attempts cannot replace it with
                // another coarse one.
                if (complete == null) complete = line;
            }
            // After eight attempts the coarse fallback is better than silence. Null means even
            // that never appeared.
            return complete != null ? Tidy(complete) : null;
        }

        /// <summary>
        /// Fills every `{slot}` of one template. For a slot that names a part list, each line must
        /// pass Tone.Take, lose its `^` marker, expand one more level through Nested and pass
        /// known. The survivors are split into threaded and loose lines, one is picked with Fresh,
        /// and its thread is recorded. Returns null when a required slot ends with no candidate.
        /// </summary>
        private static string Expand(Book b, string template, Func<string, bool> known)
        {
            var sb = new StringBuilder();
            int pos = 0;
            while (pos < template.Length)
            {
                int at = template.IndexOf('{', pos);
                // Text after the last slot is copied as is.
                if (at < 0) { sb.Append(template.Substring(pos)); break; }
                int close = template.IndexOf('}', at);
                // An opening brace with no closing one copies the rest of the template literally,
                // braces included.
                if (close < 0) { sb.Append(template.Substring(pos)); break; }
                sb.Append(template.Substring(pos, at - pos));
                // pos moves past the slot before the slot is resolved, so every `continue` below
                // resumes after it.
                pos = close + 1;
                string key = template.Substring(at + 1, close - at - 1);
                bool optional = key.EndsWith("?");
                string name = optional ? key.Substring(0, key.Length - 1) : key;
                List<string> list;
                if (b.Parts.TryGetValue(name, out list))
                {
                    // Same keep rule as in Nested: an optional slot survives half the time, or
                    // three times in four for a swear list. The list is not read when the slot is
                    // dropped.
                    if (optional && Rng.NextDouble() >= (Swears(name) ? 0.75 : 0.5)) continue;
                    // covered gathers the lines that match the thread rule, loose gathers the
                    // lines without a marker. They are merged or chosen between after the loop.
                    var covered = new List<string>();
                    var loose = new List<string>();
                    // Created only when a threaded line survives, so lists without markers never
                    // allocate it.
                    Dictionary<string, string> threadOf = null;
                    foreach (var raw in list)
                    {
                        string line = raw;
                        if (!Tone.Take(ref line)) continue;
                        // The marker is taken off after Tone.Take and before Nested, so a `^`
                        // marker is expected after any tone marker, and the thread name never
                        // reaches the text.
                        var thread = TakeThread(ref line);
                        line = Nested(b, line);
                        // known sees each part after nested expansion but still with unresolved
                        // placeholders such as {seen}.
                        if (line == null || !known(line)) continue;
                        if (thread == null) { loose.Add(line); continue; }
                        // A threaded line survives only if ThreadWant is null or appears among its
                        // `|`-separated names. Example: with ThreadWant "storm", a line marked
                        // "^rain|storm" is kept and one marked "^fog" is dropped.
                        if (ThreadWant != null && Array.IndexOf(thread.Split('|'), ThreadWant) < 0) continue;
                        covered.Add(line);
                        if (threadOf == null) threadOf = new Dictionary<string, string>();
                        // Keyed by the expanded text, so the thread can be looked up from the
                        // string Fresh returns. Two lines with equal text share one entry, and the
                        // later thread wins.
                        threadOf[line] = thread;
                    }
                    // Example with lines "^rain A", "^fog B" and "C". With ThreadWant null all
                    // three compete. With ThreadWant "rain" only A can be chosen. With ThreadWant
                    // "snow" no marked line matches, so the loose line C is used.
                    if (ThreadWant == null) covered.AddRange(loose);
                    else if (covered.Count == 0) covered = loose;
                    if (covered.Count > 0)
                    {
                        // History is keyed by the raw part list, not by the filtered candidates,
                        // the same as in Nested.
                        string line = Fresh(list, covered);
                        sb.Append(line);
                        // Only the first name of the marker is reported, and only from the first
                        // threaded pick while ThreadGot is still null. For example, "^rain|storm"
                        // reports "rain", and a later threaded slot in the same template does not
                        // overwrite it.
                        if (ThreadGot == null && threadOf != null) { string g; if (threadOf.TryGetValue(line, out g)) ThreadGot = g.Split('|')[0]; }
                    }
                    else if (!optional) return null;
                }
                else sb.Append(template.Substring(at, close - at + 1));
            }
            // The result may still hold double spaces left by dropped optional slots; Compose's
            // Tidy removes them.
            return sb.ToString();
        }

        // Підстановки давали подвійні пробіли й пробіли перед розділовими знаками.
        private static string Tidy(string s)
        {
            // Cleans spacing left by substitution. It trims the ends, collapses each run of spaces
            // to one, and drops spaces before `, . ! ? : ; …`. Example: "a  b ,c !" becomes "a
            // b,c!". Only the space character counts as a gap; tabs and other whitespace are
            // copied as they are.
            var sb = new StringBuilder();
            // gap records that one or more spaces were skipped. A single space is written back
            // only when the next character needs it.
            bool gap = false;
            // Trimming first means an empty optional slot at either end leaves no stray space.
            s = s.Trim();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == ' ') { gap = true; continue; }
                // No space is written at the very start (sb is empty), and none before the listed
                // punctuation, so "word ," becomes "word,". Spaces after punctuation are kept,
                // because the next character is usually a letter.
                if (gap && sb.Length > 0 && ",.!?:;…".IndexOf(c) < 0) sb.Append(' ');
                gap = false;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lets callers check whether a book defines a tag before composing. Any exception while
        /// loading, such as an I/O error, reads as false. It goes through For and Read, so it also
        /// loads and caches the book.
        /// </summary>
        internal static bool Has(string dir, bool munin, string tag)
        {
            try { return For(dir, munin).Templates.ContainsKey(tag); } catch { return false; }
        }

        internal static readonly string[] Hugin = {
            "[see_enemy] {звертання} {про_ворога} {порада?}", "[see_enemy] {про_ворога} {порада}",
            "[see_hurt] {звертання} {рани} {рани_порада?}", "[see_hurt] {рани} {рани_порада}",
            "[see_friend] {звертання} {про_друга}", "[see_friend] Гей, {friend}, {підколка}",
            "[see_place] {звертання?} {місце} {місце_кінець?}",
            "[see_night] {звертання?} {ніч} {ніч_кінець?}", "",

            "@звертання", "{name},", "Гей, {name},", "Слухай, {name},", "О,", "Глянь-но,",
            "Ой, {name},", "{name}, сонечко моє,", "Послухай старого Хугіна, {name}:",
            "Пс-с, {name},", "Кра! {name},", "{name}, слово мудрого ворона:", "",

            "@про_ворога", "бачу {seen_gen}, дивиться прямо на тебе.", "{seen} он там, зовсім поруч.",
            "{seen} — оце здоровило.", "{seen} знову лізе ближче.", "здається, тебе вже помітили.",
            "ворогів довкола — {seen_count}, найближчий — {seen}.", "{seen} нишпорить неподалік.",
            "та це ж {seen}!", "обережно, {seen}.", "згори видно {seen_gen}, і то недалеко.", "",

            "@порада", "Тікай, бо ноги поламає.", "Я б не ризикував.", "Тримай зброю напоготові.",
            "Не роби різких рухів.", "Може, обійдемо?", "Бий першим — так кажуть мудрі.",
            "А я посиджу тут, нагорі.", "Тільки без героїзму, гаразд?", "",

            "@рани", "ти ледве на ногах.", "кров на тобі, і чимало.", "здоров'я — на денці.",
            "ще трохи, і Валькірії прилетять по тебе.", "виглядаєш гірше, ніж драуґр зранку.", "",
            "@рани_порада", "З'їж щось, прошу.", "Відступи до вогню.", "Випий медовухи, поки не пізно.",
            "Я не хочу шукати собі нове плече.", "Може, перепочинемо?", "",

            "@про_друга", "{friend} поруч. Хоч хтось тебе прикриє.", "глянь, {friend} знову йде слідом.",
            "{friend} дивиться на тебе, як на смачну рибу.", "{friend} поруч — хоч не так страшно. Мені.",
            "{friend} тут. Тепер вас двоє, і проблем удвічі більше.", "",

            "@підколка", "наглянь, бо {name} знову щось замислює.", "{name} без тебе вже давно б {заблукав|заблукала}.",
            "не вір, коли {name} каже, що знає дорогу.", "глянь, як {name} тримає сокиру. Як ложку.",
            "{name} ховається за твоєю спиною. Я бачу.", "якщо {name} знову загубиться, шукай за запахом смаженої риби.",
            "{name} каже, що це був план. Плану не було.", "{name} кличе тролів «котиками». Подумай, з ким ти ходиш.",
            "тримай сокиру подалі: {name} вже на неї дивиться.", "",

            "@місце", "тут, {biome_here_in}, завжди щось не так.", "{biome_here_in} гарно, але я б не розслаблявся.",
            "{biome_here_in} навіть вітер якийсь підозрілий.", "знаєш, що водиться {biome_here_in}? Краще не знати.",
            "{biome_here_in} я ще не все роздивився.", "",
            "@місце_кінець", "Пильнуй.", "Не відставай.", "Тримайся стежки.", "Я позираю згори.", "",

            "@ніч", "ніч уже. Темрява любить необережних.", "стемніло. Нічні гості прокидаються.",
            "вночі навіть я бачу гірше.", "зорі гарні, але під ними повно зубів.", "",
            "@ніч_кінець", "Може, до вогню?", "Ліжко чекає.", "Тримайся світла.", "Я б посидів у хаті.", "",

            "[kill] {звертання} {про_вбивство} {вбивство_кінець?}", "[kill] {про_вбивство} {вбивство_кінець}",
            "[kill_many] {звертання} {про_бійню} {вбивство_кінець?}",
            "[death_creature] {звертання} {смерть_від_істоти} {смерть_кінець?}",
            "[death_creature] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_many] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_fall] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_drown] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_fire] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_poison] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_cold] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_tree] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[near_death] {звертання} {ледь_живе} {ледь_кінець?}",
            "[boss] {звертання} {про_боса} {бос_кінець?}",
            "[level] {звертання} {про_рівень}",
            "[fall] {звертання} {про_падіння}",
            "[build] {звертання} {про_будову} {будова_кінець?}",
            "[chop] {звертання} {про_рубку}", "[mine] {звертання} {про_копання}", "[fish] {звертання} {про_рибу}",
            "[swim] {звертання} {про_плавання}", "[sail] {звертання} {про_море}", "[encumbered] {звертання} {про_вантаж}",
            "[hungry] {звертання} {про_голод}",
            "[weather_rain] {звертання?} {про_дощ}", "[weather_storm] {звертання?} {про_грозу}",
            "[weather_fog] {звертання?} {про_туман}", "[weather_snow] {звертання?} {про_сніг}",
            "[flee] {звертання} {про_втечу}", "[travel] {звертання} {про_дорогу}",
            "[biome] {звертання} {про_новий_біом}", "[dungeon] {звертання} {про_підземелля}",
            "[idle] {звертання?} {про_нудьгу} {нудьга_кінець?}",
            "",

            "@про_вбивство", "ще {top} менше на цьому світі.", "{top} більше не заважатиме.",
            "акуратно ти з {top_ins}. Майже як справжній мисливець.", "{top_genpl} довкола помітно поменшало.",
            "от і нема {top_gen}. Шкода? Ні.", "чиста робота. {top} — і все, тихо.", "",
            "@вбивство_кінець", "Хто наступний?", "Одін схвалює.", "Тільки не загордися.", "Я все бачив з плеча.", "Рахуй далі.", "",

            "@про_бійню", "трупів довкола вже {count}. Ти вмієш влаштувати свято.", "{count} за кілька хвилин. Я ледве встигаю рахувати.",
            "{top_genpl} сьогодні явно поменшало.", "скільки ж крові... Добре, що моє пір'я темне.", "",

            "@смерть_від_істоти", "{killer} — ось хто відправив тебе до Валькірій.", "з {killer_ins} жарти погані, тепер знаєш.",
            "до {killer_gen} варто ставитися серйозніше.", "від {killer_gen} знову не втекти, так?", "",

            "@смерть_загальна", "ну, це було... повчально.", "Валькірії вже знають тебе на ім'я.", "надгробок чекає. Не забудь забрати речі.",
            "смерть — не кінець. Але й не прогулянка.", "я відвертався лише на мить!", "",
            "@смерть_кінець", "Вставай, нам ще далеко.", "Спробуємо знову?", "Я нікому не скажу.", "Обережніше наступного разу, прошу.", "",

            "@ледь_живе", "з {attacker_ins} було гаряче. Надто гаряче.", "це було близько. Дуже близько.",
            "моє серце досі калатає.", "Валькірії вже взували чоботи.", "ти на волосинку від смерті. Я теж злякався.", "",
            "@ледь_кінець", "Перепочинь.", "З'їж щось.", "Не роби так більше, прошу.", "",

            "@про_боса", "{boss} лежить! Ми зробили це!", "від {boss_gen} лишився лише трофей.", "{boss} — усе, кінець. Про це складуть пісні.",
            "Одін дивиться на тебе з гордістю. І я теж.", "",
            "@бос_кінець", "Скальди будуть у захваті.", "Не забудь трофей.", "Тепер — до каменю жертв.", "",

            "@про_рівень", "ще сходинка вгору. Помітно, до речі.", "стаєш сильнішим. Я пишаюся.", "новий рівень — нові пригоди.", "",
            "@про_падіння", "гарний політ. Приземлення — не дуже.", "земля завжди перемагає.", "крил у тебе нема, нагадую.", "",
            "@про_будову", "гарно виходить. Криво, але гарно.", "стіни ростуть. Скоро й дах буде.", "будуєш, як справжній ярл.", "",
            "@будова_кінець", "Тільки двері не забудь.", "Я собі гніздо на даху зроблю.", "",
            "@про_рубку", "ліс рідшає.", "ще одне дерево — менше тіні.", "сокира вже тупиться, здається.", "",
            "@про_копання", "каміння й руда — ти справжній гном.", "гуп-гуп-гуп. Мені аж голова болить.", "",
            "@про_рибу", "риба сьогодні клює. А ти?", "{fish} риб — {годувальник|годувальниця} хоч куди.", "",
            "@про_плавання", "вода холодна, і моє пір'я теж мокре.", "пливеш, як сокира. Але пливеш.", "",
            "@про_море", "море гарне. Доки не з'явиться змій.", "вітер у вітрила. І в моє пір'я.", "",
            "@про_вантаж", "ти несеш, як віл.", "ще трохи — і загрузнеш у землю.", "може, щось викинути?", "",
            "@про_голод", "пузо бурчить. Я чую.", "голодним у бій — погана ідея.", "",
            "@про_дощ", "дощ, і я мокрий.", "під дощем навіть драуґри сумні.", "",
            "@про_грозу", "гроза. Тримайся подалі від високих дерев.", "небо гнівається. Сподіваюся, не на нас.", "",
            "@про_туман", "туман. Я бачу не далі дзьоба.", "у тумані хтось є. Завжди хтось є.", "",
            "@про_сніг", "сніг. Вдягнися тепліше.", "холод пробирає навіть крізь пір'я.", "",
            "@про_втечу", "тактичний відступ, я розумію.", "бігти — теж уміння.", "",
            "@про_дорогу", "пройдено {km}. Ноги не болять?", "далеко забралися. Дорогу додому пам'ятаєш?", "",
            "@про_новий_біом", "{biome}! Ще не бачені місця.", "о, {biome}. Тут треба бути пильнішим.", "",
            "@про_підземелля", "тут темно й тісно. Не люблю.", "під землею мої крила марні.", "",
            "@про_нудьгу", "тихо.", "нічого не відбувається.", "спокій. Підозрілий спокій.", "",
            "@нудьга_кінець", "Може, пошукаємо пригод?", "Я задрімаю, гаразд?", "Насолоджуйся, поки можна.", "",

            "# --- тон за довірою: ~1 рівні 0–3, ~2 рівні 4–5, ~3 рівні 6–7 (без позначки — для всіх)",
            "@звертання",
            "~1 {name}, бовдуре,", "~1 Ей ти, нещастя ходяче,", "~1 {name}, ну ти й телепень,", "~1 Слухай, {name}, і не перебивай,",
            "~2 {name}, друже,", "~2 Ну що, {name},",
            "~3 {name}, {мій вірний супутнику|моя вірна супутнице},", "~3 Друже мій, {name},", "",

            "# --- дари",
            "[scout] {звертання?} {розвідка} {розвідка_кінець?}", "[light] {звертання?} {світло} {світло_кінець?}",
            "[leap] {звертання?} {злет} {злет_кінець?}", "[shadow] {звертання?} {тінь} {тінь_кінець?}",
            "[lightstep] {звертання?} {крок}", "[lastchance] {рятунок} {рятунок_кінець?}",

            "@розвідка", "полечу подивлюся, хто там ховається.", "гляну згори, що довкола.", "зараз розвідаю, а ти не відходь.",
            "~1 полечу, бо ти ж {сам|сама} нічого не бачиш.", "~1 лечу дивитися, поки ти тут топчешся.",
            "~23 лечу на розвідку, тримай мапу напоготові.", "~3 для тебе — хоч на край світу. Лечу.",
            "@розвідка_кінець", "Дивись на мапу.", "Я швидко.", "Не вплутайся без мене в бійку.", "~1 І не здумай нікуди подітися.", "~3 Повернуся з новинами.",

            "@світло", "тримай світляка.", "ось тобі світло.", "мій маленький друг посвітить тобі.",
            "~1 на, бо ще лоба розіб'єш у темряві.", "~1 світло тобі, бо дивитися боляче, як ти спотикаєшся.", "~3 хай моє світло веде тебе.",
            "@світло_кінець", "Бережи його.", "Тепер хоч видно, куди ступаєш.", "~1 Не загуби, роззяво.", "~3 Темрява нам не ворог.",

            "@злет", "стрибай, поки закляття тримає.", "позичу тобі трохи свого неба.", "ноги легкі, як пір'я.",
            "~1 стрибай уже, бо так і повзатимеш, як равлик.", "~1 крил у тебе нема, мізків теж, тож хоч стрибай.", "~3 летімо разом — ну, майже.",
            "@злет_кінець", "Стеж за часом.", "Земля нікуди не дінеться.", "~1 Тільки не гепнися, як мішок.", "~3 Небо твоє.",

            "@тінь", "накрив тебе крилом — тебе не видно.", "ти тепер тінь.", "ніхто тебе не бачить.",
            "~1 сховав тебе, бо дивитися на тебе — те ще видовище.", "~1 зникни. Хоч так від тебе буде користь.", "~3 тінь Одіна з тобою.",
            "@тінь_кінець", "Заходь зі спини.", "Перший удар — найсолодший.", "Тільки не чхни.", "~1 І не змарнуй її на кущі.", "~3 Бий напевно.",

            "@крок", "дихай рівно, я підкажу ритм — ноги втомлюватимуться менше.", "біжи моїм кроком, і сил вистачить надовго.",
            "не трать подих дарма: я поведу, а ти відпочивай на ходу.", "~1 не дихай, як загнаний кабан. Ось так, рівніше.",
            "~3 тримай мій ритм, і втома тебе не наздожене.",

            "@рятунок", "Не сьогодні!", "Я тебе не віддам!", "Валькірії почекають!", "~1 Знову рятувати твою дупу!", "~3 Поки я з тобою — не помреш!",
            "@рятунок_кінець", "Тікай!", "Біжи, поки я тримаю!", "~1 Наступного разу думай головою!", "~3 Тримайся, друже!", "",

            "# --- довіра",
            "[fed] {звертання?} {їжа} {їжа_кінець?}", "[levelup] {рівень} {рівень_кінець?}",
            "[stranger_peck] {чужий} {клюв?}",
            "[hungry_ask] {звертання?} {голод} {голод_прохання?}",
            "[asleep_talk] {сплячий} {сплячий_натяк?}",

            "@їжа", "смачно, дякую.", "оце я розумію — обід.", "~1 нарешті {згадав|згадала}, що я теж їм.", "~2 о, моє улюблене.", "~3 ти завжди знаєш, чим мене потішити.",
            "@їжа_кінець", "Можна й добавки.", "~1 Наступного разу не змушуй чекати.", "~3 {Найкращий годувальник|Найкраща годувальниця} в Мідґарді.",
            "@рівень", "Я довіряю тобі більше, {name}.", "Ми стаємо ближчими, {name}.",
            "~1 Гаразд, {name}, ти не {такий безнадійний|така безнадійна}, як я думав.", "~3 Ми пройшли довгий шлях, {name}.",
            "@рівень_кінець", "Полечу, розповім Одіну.", "~1 Не зазнавайся.", "~3 Одін про тебе почує.",

            "@чужий", "ти не мій господар, {name}.", "чужі плечі мені тісні, {name}.", "я сумую за тим, хто мене розбудив.",
            "@клюв", "Ось тобі дзьобом.", "Це тобі нагадування.", "І ще отримаєш.",
            "@голод", "я тут подумав... а подумав я про їжу.", "на голодний шлунок і думки не думаються.", "я не скаржуся, я просто дуже голосно голодний.",
            "~1 ти {поїв|поїла}, а про мене {забув|забула}, жаднюго.", "~3 я б щось перекусив, друже.",
            "@голод_прохання", "Нагодуй мене.", "Де мій обід?", "~1 Ворушись.", "~3 Пригостиш, друже?",
            "@сплячий", "відійди. Я тебе не знаю.", "хто ти {такий|така}, щоб мене кликати?", "мовчи, я думаю, і не про тебе.",
            "@сплячий_натяк", "Принеси знак, що {здолав|здолала} Ейктюра.", "Жертовні камені. Тоді поговоримо.", "",

            "# --- більше різних речень: нові шаблони й частини (rev 6)",
            "[biome] {про_новий_біом} {хвіст?}", "[dungeon] {про_підземелля} {хвіст?}", "[fish] {про_рибу} {хвіст?}",
            "[flee] {про_втечу} {хвіст?}", "[hungry] {про_голод} {хвіст?}", "[mine] {про_копання} {хвіст?}",
            "[sail] {про_море} {хвіст?}", "[swim] {про_плавання} {хвіст?}", "[travel] {про_дорогу} {хвіст?}",
            "[weather_fog] {про_туман} {хвіст?}", "[weather_rain] {про_дощ} {хвіст?}", "[weather_snow] {про_сніг} {хвіст?}",
            "[weather_storm] {про_грозу} {хвіст?}", "[chop] {про_рубку} {хвіст?}", "[encumbered] {про_вантаж} {хвіст?}",
            "[fall] {про_падіння} {хвіст?}", "[level] {про_рівень} {хвіст?}", "[build] {про_будову} {хвіст?}",
            "[kill] {про_вбивство} {хвіст?}", "[kill_many] {про_бійню} {хвіст?}", "[near_death] {ледь_живе} {хвіст?}",
            "[boss] {про_боса} {хвіст?}", "[death] {смерть_загальна} {хвіст?}", "[death_many] {смерть_загальна} {хвіст?}",
            "[death_fall] {смерть_загальна} {хвіст?}", "[death_drown] {смерть_загальна} {хвіст?}",
            "[death_fire] {смерть_загальна} {хвіст?}", "[death_poison] {смерть_загальна} {хвіст?}",
            "[death_cold] {смерть_загальна} {хвіст?}", "[death_tree] {смерть_загальна} {хвіст?}",
            "[death_creature] {смерть_від_істоти} {хвіст?}", "[idle] {про_нудьгу} {хвіст?}",
            "@звертання", "~2 Гей, {name}, слухай-но,", "~2 {name}, ну ти даєш,", "~23 Ну що ж, {name},",
            "@хвіст", "Я все бачу.", "Одін би посміхнувся.", "Запишу в літопис.", "Ну-ну.", "Цікаво, що далі.", "Не розслабляйся.",
            "~1 Хоча чого я від тебе чекав.", "~1 Я б зробив краще. Навіть без рук.", "~1 Ти мене ще здивуй хоч раз.",
            "~1 Ох, і важко ж мені з тобою.", "~1 Мама-ворона мене попереджала про таких.",
            "~2 Непогано, до речі.", "~2 Звикаю до тебе, знаєш.", "~23 Тримайся, ми разом.",
            "~3 Я з тобою, хоч би що.", "~3 Ми впораємося.", "~3 Пишаюся тобою, хоч і не кажу щодня.", "~3 Добре мандрувати з тобою.",
            "@про_новий_біом", "нові землі — {biome}. Записую на мапу пам'яті.", "~1 {biome}... і ти, звісно, без плану.",
            "~1 о, {biome}. Цікаво, скільки ти тут протримаєшся.", "~3 {biome} разом із тобою — не страшно.",
            "тут, {biome_in}, усе інакше. Дивись під ноги.", "{biome}! Навіть повітря інше.",
            "@про_підземелля", "кам'яні стіни й тиша. Мені тут не до вподоби.", "~1 полізли в нору. Чудово. Геніально.",
            "тримай смолоскип ближче.", "~3 я з тобою навіть тут, у темряві.", "звідси неба не видно. Поспішімо.", "чуєш? Щось шкребе в темряві.",
            "@про_рибу", "{fish} риб — уже ціла вечеря.", "~1 риба розумніша за тебе — і все одно попалася. Дивно.",
            "терпіння рибалки — рідкісна чеснота.", "~3 добрий улов, друже.", "рибу — мені першому, домовились?",
            "~1 стоїш з вудкою, як пень. Риба сміється.",
            "@про_втечу", "інколи треба відступити, щоб повернутися.", "~1 так швидко ти ще не {бігав|бігала}. Шкода, що назад.",
            "~1 п'яти мелькають. Героїзм так і пре.", "~3 вчасно відступити — теж мудрість.", "{живий|жива} — значить, правильно {біг|бігла}.",
            "{втік|втекла}. Ну то й добре.",
            "@про_голод", "голодний воїн — сумний воїн.", "~1 ти коли востаннє {їв|їла}? Видно ж.", "з'їж щось, бо сили тануть.",
            "~3 перекуси, друже, а тоді в бій.", "навіть ворони обідають вчасно.",
            "@про_копання", "руда блищить — і ти теж, від поту.", "~1 б'єш кайлом, як дятел без мізків.", "~3 добра жила, друже.",
            "земля дає метал тим, хто терплячий.", "ще трохи — і докопаєшся до Хель.",
            "@про_море", "хвилі — найкраща колиска.", "~1 тримай стерно, а не мрій.", "~3 люблю море з тобою.",
            "сонце на воді — хоч картини малюй.", "дивись на горизонт, а не на мене.",
            "@про_плавання", "вода холодна, тримайся берега.", "~1 бовтаєшся, як мокра курка.", "~3 тримайся, я наглядаю згори.",
            "плавання — теж бій. З водою.", "не втопися, мені шкода пір'я сушити.",
            "@про_дорогу", "дорога довга, а ми ще йдемо.", "~1 ходиш колами, я ж бачу згори.", "~3 добре мандрувати разом.",
            "{km} за плечима. Непогано.", "кожен крок — нова історія.",
            "@про_туман", "сірість довкола. Тримайся стежки.", "~1 у тумані ти ще {безпорадніший|безпорадніша}.",
            "~3 тримайся ближче, я поруч.", "туман ховає і друзів, і ворогів.",
            "@про_дощ", "дощ змиває сліди. І настрій.", "~1 мокнеш, а сховатися не здогадаєшся.",
            "~3 перечекаймо під деревом, друже.", "краплі по шолому — своя музика.",
            "@про_сніг", "сніг рипить під ногами.", "~1 замерзнеш — {сам винен|сама винна}.", "~3 зігріймося біля вогню.", "холод не любить ледачих.",
            "@про_грозу", "грім котиться небом.", "~1 стоїш під грозою, як громовідвід.", "~3 перечекаймо бурю разом.", "Тор сьогодні не в гуморі.",
            "@про_рубку", "дерево впало — гарний удар.", "~1 рубаєш, як ложкою.", "~3 добре дерево піде на дім.", "ліс не нескінченний, пам'ятай.",
            "@про_вантаж", "повзеш, як равлик з хатою.", "~1 жадібність тебе погубить.", "~3 давай я понесу... ні, жартую.",
            "викинь щось, бо далеко не зайдеш.",
            "@про_падіння", "гравітація перемогла.", "~1 літати не вмієш, а пробуєш.", "~3 {цілий|ціла}? Ну й добре.", "гуп! Аж я підскочив.",
            "@про_рівень", "майстерність росте.", "~1 нарешті хоч чогось {навчився|навчилася}.", "~3 ти стаєш справжньою легендою.",
            "навичка ще на крок вища.",
            "@про_будову", "~1 криво, як твоя доля.", "~3 справжній дім буде, друже.", "ще трохи — і можна кликати гостей.",
            "@смерть_загальна", "~1 знову {помер|померла}. Традиція?", "~3 вставай, друже. Я тебе дочекаюся.",
            "Валькірії вже знають тебе в обличчя.",
            "@рівень", "Ще ступінь довіри, {name}.", "~1 Добре, {name}. Я тебе визнаю. Поки що.",
            "~2 Ти мене приємно дивуєш, {name}.", "~3 Я радий, що ти {мій|моя}, {name}.",
            "@рівень_кінець", "Не підведи.", "~2 Так тримати.",
            "@сплячий", "я сплю. Тобі здається.", "не муляй мені.",
            "@сплячий_натяк", "Без обряду я тобі ніхто.", "Два трофеї Ейктюра, Жертовні камені. Запам'ятай.",
            "@чужий", "я не твій, і ти це знаєш.", "де мій господар?",
            "@клюв", "Отримуй.", "Знай своє місце.",
            "@рятунок", "Не тепер!", "~2 Тримаю тебе!", "@рятунок_кінець", "Живи!", "Біжи вже!",
            "@їжа_кінець", "Дякую.", "~2 Ти {добрий|добра}, хоч і ховаєш це.",
            "@світло_кінець", "~2 Не губися в темряві.", "@злет_кінець", "~2 Тримай рівновагу.",
            "@розвідка_кінець", "~2 Чекай мене тут.", "@тінь_кінець", "~2 Тихо, як миша.", "",

            "# --- хвости й до дарів (rev 6)",
            "[levelup] {рівень} {хвіст?}", "[lastchance] {рятунок} {хвіст?}", "[stranger_peck] {чужий} {хвіст?}",
            "[fed] {їжа} {хвіст?}", "[scout] {розвідка} {хвіст?}", "[light] {світло} {хвіст?}",
            "[leap] {злет} {хвіст?}", "[shadow] {тінь} {хвіст?}",
            "@рятунок", "Ще рано тобі до Вальгалли!", "~1 Без мене ти б уже {згнив|згнила}!", "~3 Я поруч, чуєш?!", "Тримайся за життя!",
            "@чужий", "чужа рука — чужий ворон.", "~1 ти мене {вкрав|вкрала}, так?",

            "# --- Удар в очі (rev 7)",
            "[hstrike] {звертання?} {дзьоб} {хвіст?}", "[hstrike] {дзьоб} {дзьоб_кінець?}",
            "[hstrike_crit] {звертання?} {дзьоб_крит} {хвіст?}", "[hstrike_crit] {дзьоб_крит} {дзьоб_кінець?}",
            "[hstrike_combo] {звертання?} {дзьоб_серія} {хвіст?}", "[hstrike_combo] {дзьоб_серія} {дзьоб_кінець?}",
            "[hstrike_miss] {звертання?} {дзьоб_промах} {хвіст?}", "[hstrike_miss] {дзьоб_промах}",
            "[hstrike_level] {звертання?} {вишкіл} {хвіст?}",
            "[out_follow] {звертання?} {розім_слідом}", "[out_follow] {розім_слідом}",
            "[out_circle] {звертання?} {розім_коло}", "[out_circle] {розім_коло}",
            "[out_both] {розім_разом}",
            "[out_scout_clear] {звертання?} {розвідка_чисто}", "[out_scout_clear] {розвідка_чисто}",
            "[out_scout_enemy] {звертання?} {розвідка_ворог}", "[out_scout_enemy] {розвідка_ворог}",
            "[out_sail] {звертання?} {розім_корабель}", "[out_sail] {розім_корабель}",
            "[strike_boss] {звертання?} {свідок} {хвіст?}",

            "@дзьоб", "дзьобнув. Точно в ціль.", "тюк — і готово.", "влучив, куди цілився.", "ось тобі, {target}.",
            "{target} тепер знає, хто тут думає.", "{target} навіть не помітив, звідки прилетіло.", "дзьоб на місці.",
            "один удар — одна думка.", "є влучання.",
            "~1 зробив твою роботу. Знову.", "~1 бачиш, як треба? Вчися.", "~1 я б'ю, а ти дивишся. Зручно {влаштувався|влаштувалась}.",
            "~1 знову я. А ти чим {зайнятий|зайнята}?", "~1 це було не для тебе. Мені просто нудно.",
            "~2 дзьоб на місці, а {target} — вже ні.", "~2 клюнув. Твоя черга.", "~2 є. Далі {сам|сама} вирішуй.", "~2 чисто зроблено.",
            "~3 прикрив тебе, як завжди.", "~3 для тебе — хоч сто разів.", "~3 разом ми їх подужаємо.", "~3 я поруч, не хвилюйся.",
            "~3 це тобі допомога від друга.",

            "@дзьоб_крит", "прямо в слабке місце!", "в око. Чисто.", "оце влучання — {target} аж присів.", "туди, де болить найбільше.",
            "знайшов щілину в обладунку.", "~1 навіть сліпий ворон іноді влучає в око. Але я не сліпий.", "~1 бачив? Ні? Ну звісно.",
            "~2 ідеально. Бачив?", "~2 точно під ребро.", "~3 це для тебе, друже.", "~3 запам'ятай цей удар — ми його заслужили.",

            "@дзьоб_серія", "раз, і ще раз!", "двічі не вистачило — дзьобнув утретє.", "{target}, ще тримаєшся? Ну то ще!",
            "тук-тук-тук. Хто там?", "один раз — випадковість, двічі — вже звичка.",
            "~1 доводиться все робити двічі. Як завжди з тобою.", "~2 серія. Він і не зрозумів.", "~3 не спиню, поки ти в небезпеці.",

            "@дзьоб_промах", "там нікого. Цілься краще.", "повітря не клюнеш.", "порожньо. Подивись, куди дивишся.",
            "~1 полетів дарма. Дякую за прогулянку.", "~1 ти куди мене {кинув|кинула}? У порожнечу?", "~1 добре хоч крила розім'яв.",
            "~2 порожньо. Покажи ціль.", "~2 нікого. Наступного разу — ближче.",
            "~3 нікого не видно — повертаюсь до тебе.", "~3 пролетів, оглянув — тихо. Ти в безпеці.",

            "@розім_слідом", "крила затерпли. Полечу трохи за тобою.", "розімнуся. Не біжи надто швидко.",
            "полечу позаду — так краще видно дорогу.",
            "~1 не зважай, я просто розминаю крила. І дивлюся, щоб ти ні в що не вліз{|ла}.",
            "~1 політаю за тобою. Хтось же має бачити, куди ти пхаєшся.",
            "~2 трохи повітря — і я знову на плечі.", "~2 полечу слідом. Ти йди, я наздожену.",
            "~3 полечу поруч. З тобою й у небі спокійно.",

            "@розім_коло", "зроблю коло-друге. Подивлюся згори.", "згори все видніше. Покружляю.", "крила просять неба. Я ненадовго.",
            "~1 покружляю, поки ти тут топчешся.", "~1 зверху ти ще кумедніш{ий|а}. Не ображайся.",
            "~2 огляну околиці й повернуся.", "~3 покружляю над тобою — нехай усі бачать, що ти не сам{|а}.",

            "@розвідка_чисто", "злітав уперед — дорога чиста.", "попереду тихо. Можеш іти.", "оглянув шлях. Нікого.",
            "~1 нікого там нема. Можеш далі топати, як топав.", "~2 я подивився — чисто. Іди спокійно.", "~3 дорога чиста. Я пильную, ти йди.",

            "@розвідка_ворог", "попереду {target}. Обійди або готуйся.", "там, куди йдеш, — {target}. Май на увазі.",
            "бачив попереду: {target}. Не лізь наосліп.",
            "~1 попереду {target}. Не кажи потім, що я не попереджав.", "~2 обережно: попереду {target}.",
            "~3 попереду {target}. Я поруч, але будь пильн{ий|а}.",

            "@розім_корабель", "покружляю над щоглою. Звідси море видно до краю.", "вітер добрий — полетаю над кораблем.",
            "згори видно, куди нас несе. Покружляю.",
            "~1 політаю над кораблем, поки ти кермуєш абияк.", "~2 над водою крила самі несуть. Я ненадовго.",
            "~3 покружляю над нами. Море спокійне, і ти зі мною.",

            "@розім_разом", "Мунін, полетіли розімнемося. Ти — в інший бік.", "Мунін, коло навколо — і хто перший на плечі.",
            "Злітаємо удвох. Мунін, тільки не врізайся в мене.",

            "@дзьоб_кінець", "Наступний.", "Хто ще?", "Я повернувся.", "~1 Не звикай.", "~3 Тримайся біля мене.",

            "@вишкіл", "мій дзьоб гострішає.", "вчуся бити точніше.", "ще трохи — і жоден не втече.",
            "~1 ще трохи — і битимусь замість тебе повністю.", "~2 практика робить своє.", "~3 з тобою я стаю кращим.",

            "@свідок", "я бачив, як він упав. Мій дзьоб це запам'ятав.", "тепер я знаю, як б'ють богів.",
            "ще одна легенда — і я в ній був.",
            "~1 непогано. Для тебе.", "~2 запишу в літопис. І в дзьоб.", "~3 ми зробили це разом.",

            "# --- сильніший після боса (rev 8)",
            "[strike_stronger] {звертання?} {сильніший} {хвіст?}", "[strike_stronger] {сильніший}",

            "@сильніший", "я бачив, як він упав, — і мій дзьоб став сильнішим.", "відчуваю: тепер я б'ю сильніше.",
            "ця перемога й моя теж — мій удар тепер важчий.", "запам'ятав цей бій. Наступний мій удар буде сильнішим.",
            "боги падають — а я росту. Дзьоб гострішає.",
            "~1 гаразд, визнаю: тепер я б'ю сильніше. Завдяки собі, звісно.",
            "~1 ти {вижив|вижила}, а я став сильнішим. Чесний обмін.",
            "~1 не задирай носа. Але так, мій дзьоб тепер сильніший.",
            "~2 мій дзьоб загартувався. Відчуєш у наступному бою.", "~2 став сильнішим. Тепер і далі летітиму сміливіше.",
            "~3 ми стали сильнішими — обоє.", "~3 дякую, що {взяв|взяла} мене в цей бій. Тепер я б'ю сильніше.",
            "~3 з тобою я росту. Наступного разу вдарю ще сильніше.",

            "# --- голос Хугіна і теми, що були лише цілими рядками (rev 9)",
            "@звертання", "~1 {name}, о світоче розуму,", "~1 Ну що ж, {name}, геніє,", "~1 Слухай уважно, {name}, повторювати не стану,",
            "~12 {name}, якби Одін тебе зараз бачив,", "~2 {name}, мій вічний клопоте,", "~2 Отже, {name},",
            "~3 {name}, {мій улюблений|моя улюблена} недотепо,", "~3 {name}, скарбе мій,",
            "@хвіст", "Запишу. Нащадкам — як застереження.", "Одін посміхнувся. Здається, з тебе.",
            "Мудрість — не твоє. Зате старанність — так.",
            "~1 Не вдавай, що це був план.", "~1 Боги дивляться. І, здається, ставлять ставки.", "~1 Я міг би пояснити, але навіщо?",
            "~2 Могло бути й гірше. Теоретично.", "~2 Я нічого не кажу. Але думаю голосно.",
            "~3 І все одно ти мені подобаєшся.", "~3 Не зазнавайся — я ще не все сказав.",
            "[cook] {звертання?} {готування} {хвіст?}", "[craft] {звертання?} {ремесло} {хвіст?}",
            "[escaped] {звертання?} {втеча} {хвіст?}", "[friendly] {звертання?} {свої} {хвіст?}",
            "[here] {звертання?} {тут} {хвіст?}", "[loot] {звертання?} {скрині} {хвіст?}",
            "[night] {звертання?} {ніч} {хвіст?}", "[pet] {звертання?} {звір} {хвіст?}",
            "[pick] {звертання?} {ягоди} {хвіст?}", "[portal] {звертання?} {портал} {хвіст?}",
            "[sleep] {звертання?} {сон} {хвіст?}",
            "[dome] {звертання?} {купол} {хвіст?}", "[dome_back] {звертання?} {купол_назад}", "[dome_end] {купол_кінець} {хвіст?}",

            "@готування", "пахне їжею. Нарешті щось корисне.", "куховариш? Тільки табір не спали.", "якщо це суп, то дуже сміливий суп.",
            "кухар із тебе такий, що й вовки б відмовились.", "~1 сподіваюся, це їстівне. Хоча тобі й так зійде.",
            "~2 пахне смачно. Поділишся — запишу в добрі справи.", "~3 пахне домом. Мені подобається.",
            "@ремесло", "майструєш. Одін любить тих, хто вміє руками.", "ще одна річ, яку ти зламаєш у першому ж бою.",
            "стукіт, сопіння, лайка — справжнє ремесло.", "~1 криво, але працюватиме. Як і ти.",
            "~2 непогано. Майже без зайвих пальців.", "~3 майстре, я пишаюся. Тихенько.",
            "@втеча", "{prey} утік. Обід помахав хвостиком.", "здобич пішла на волю. Цілься точніше.",
            "втекло. Мабуть, почуло, як ти думаєш.", "~1 мисливець року. Нагороду тобі дадуть хіба кабани.",
            "~2 буває. Хоча в тебе — частіше, ніж буває.", "~3 нічого, наздоженемо наступного.",
            "@свої", "свої ж! Дивись, кого б'єш.", "бити друзів — погана тактика навіть для вікінга.",
            "~1 ти й друзів від ворогів не відрізняєш?", "~2 рука здригнулася? Буває. Тільки не з друзями.", "~3 обережніше, вони ж за тебе.",
            "@тут", "{biome_here_in} спокійно. Поки що.", "{biome_here_in} я стежу за кущами, а ти стеж за стежкою.",
            "{biome_here_in} кожен камінь щось пам'ятає. Я теж.", "~1 {biome_here_in} навіть каміння розумніше за декого.",
            "~2 {biome_here_in} гарно. Не розслабляйся.", "~3 {biome_here_in} з тобою навіть тут затишно.",
            "@скрині", "знову нишпориш по скринях?", "кишені повні, голова — як завжди.", "усе блискуче — твоє, усе корисне — забудеш.",
            "~1 обкрадаєш мертвих? Розумно: їм уже не треба.", "~2 знайшлося щось, крім павуків?", "~3 щось цікаве? Покажеш мені?",
            "@ніч", "ніч надворі. Розумні вже біля вогню.", "темно. Саме тоді вилазять ті, хто хоче тебе з'їсти.",
            "зорі ясні, а ти й не глянеш угору.", "~1 ніч. Ідеальний час для твоєї улюбленої дурниці.",
            "~2 ніч. Тримайся світла.", "~3 ніч. Посидь біля вогню, я постережу.",
            "@звір", "хто тут хороший? Не я, звісно.", "гладиш звірину. Мене — не смій.", "~1 звір тебе слухається. Хоч хтось.",
            "~2 приручене серце — найвірніше. Після мого.", "~3 він тебе любить. Я теж... трохи.",
            "@ягоди", "повні жмені ягід. Поділишся?", "ягоди — їжа для дроздів. Але тобі личить.",
            "збираєш ягоди посеред дикого лісу. Сміливо.", "~1 збираєш ягоди, як бабця на базарі.", "~3 ягідку мені? Одну. Ну дві.",
            "@портал", "знову крізь портал? Голова не паморочиться?", "портали — для тих, хто не любить ходити. Тобто для тебе.",
            "між світами тісно. Не застрягни.", "~1 колись тебе там розкладе на шматки. Я запишу.", "~3 обережно, не загубися між світами.",
            "@сон", "доброго ранку, соню.", "{виспався|виспалася}? Світ без тебе не завалився. Дивно.",
            "поки ти {спав|спала}, я думав. Хтось мусить.", "~1 ти {спав|спала}, як колода, а {хропів|хропіла}, як троль.",
            "~2 новий день — нові способи загинути. Ходімо.", "~3 ранок. Я радий, що ти поруч.",
            "@купол", "стань під крило. Хай чекають.", "під моїм крилом тихо. А ті хай нюхають край.",
            "дихай. Вони кружлятимуть, але сюди не ввійдуть.", "тут не б'ються. Ні ти, ні вони.",
            "~1 гаразд, стань під крило. Тільки не звикай.", "~1 тримаю. Але недовго і без подяк.",
            "~1 ховайся вже. Дивитися, як тебе ганяють, соромно навіть мені.",
            "~2 бач, як ходять колом? Чекають. Хай чекають.", "~3 іди сюди, під крило. Я тебе прикрию.",
            "~3 відпочинь. Поки я тут, тебе ніхто не зачепить.",
            "@купол_назад", "склав крила. Що далі?", "купол знято. Будь напоготові.", "~1 нарешті. Крила затерпли.",
            "~1 повернувся. Не дякуй, однаково не вмієш.", "~2 склав крила. Тепер знову разом.", "~3 я знову з тобою. Ходімо.",
            "~3 повернувся. Добре, що ти {цілий|ціла}.",
            "@купол_кінець", "Купол спадає. Вони йдуть.", "Все, крила втомились. Тримайся.", "~1 Крила не залізні. Далі {сам|сама}.",
            "~1 Купол спав. Біжи або бийся — мені байдуже.", "~3 Пробач, довше не втримав. Але я поруч.",
            "~3 Купол спав. Нічого, разом відіб'ємось.",

            "# --- з плеча (rev 10)",
            "[sh_here] {звертання?} {пл_тут} {хвіст?}", "[sh_idle] {звертання?} {пл_спокій} {хвіст?}",
            "[sh_kill] {звертання?} {пл_вбивство} {хвіст?}", "[sh_kill_many] {звертання?} {пл_різанина} {хвіст?}",
            "[sh_near_death] {звертання?} {пл_ледь} {хвіст?}", "[sh_boss] {звертання?} {пл_бос} {хвіст?}",
            "[sh_build] {звертання?} {пл_будова} {хвіст?}", "[sh_sail] {звертання?} {пл_море} {хвіст?}",
            "[sh_swim] {звертання?} {пл_плавання} {хвіст?}", "[sh_fall] {звертання?} {пл_падіння} {хвіст?}",
            "[sh_weather_rain] {звертання?} {пл_дощ} {хвіст?}",

            "@пл_тут", "з плеча {biome_here_in} видно все. Тобі — ні.", "сиджу на тобі {biome_here_in} і роздивляюсь. Хтось мусить.",
            "{biome_here_in} я дивлюся вперед, а ти дивися під ноги.",
            "~1 {biome_here_in} я бачу засідку раніше, ніж ти її відчуєш. Мовчатиму, поки не стане цікаво.",
            "~2 {biome_here_in} з плеча видно, куди не варто йти. Саме туди ти й ідеш.",
            "~3 {biome_here_in} з твого плеча світ гарніший. Не питай чому.",
            "@пл_спокій", "сиджу на тобі, як пам'ятник власному терпінню.", "тихо. Я вже обдумав три саги, а ти досі стоїш.",
            "плече тепле, думки холодні. Ідеальне поєднання.",
            "~1 ти стоїш так довго, що я записав тебе в літопис як пейзаж.",
            "~1 я не для того злітав з Одінового плеча, щоб сидіти на нерухомому.",
            "~2 нудно. Може, вб'єш щось? Для літопису.", "~3 добре нам тут. Розкажеш комусь — заперечуватиму.",
            "@пл_вбивство", "я бачив з плеча. Чисто.", "одним менше. Я навіть не похитнувся.",
            "ти так {замахнувся|замахнулася}, що я ледь не злетів.",
            "~1 удар незграбний, але ворог, на щастя, ще незграбніший.", "~2 непогано. Запишу «вправно», хоч і з натяжкою.",
            "~3 гарно. Я тримався — і пишався.",
            "@пл_різанина", "я збився з рахунку. Добре, що сиджу високо.", "пір'я в бризках, а сторінок у літописі все менше.",
            "стільки трупів, що Мунін заздритиме.", "~1 різанина без жодного плану. Зате результативна.",
            "~3 ти {страшний|страшна} в бою. Добре, що ти на моєму боці.",
            "@пл_ледь", "тебе хитнуло так, що я вчепився кігтями.", "ще трохи, і я сидів би на надгробку замість плеча.",
            "~1 я вже почав писати некролог. Короткий.", "~1 впадеш — перелечу до когось розумнішого.",
            "~2 обережніше. Я до тебе звик, як не дивно.", "~3 не лякай мене так. Прошу.",
            "@пл_бос", "я бачив усе з першого ряду.", "ми це зробили. Тобто ти, а я дивився.", "це піде в літопис великими рунами.",
            "~1 неймовірно. Я, чесно, ставив на нього.", "~2 гарна робота. Одін почує про це від мене першим.",
            "~3 я пишаюся тобою. Скажу це один раз, запам'ятай.",
            "@пл_будова", "звідси видно: кут кривий.", "з плеча вся будова як на долоні. І всі її помилки теж.",
            "~1 стіна стоїть. Поки що. Як і ти.", "~2 криво, але по-домашньому.", "~3 гарний дім буде. Залиш мені жердинку під дахом.",
            "@пл_море", "вітер у пір'я. Гарно.", "хвилі, сіль і твоє кермування. Два з трьох — чудові.",
            "~1 якби стерновий знав, куди пливе, було б зовсім добре.", "~2 море широке, а ти тримаєш курс. Майже.",
            "~3 люблю море з твого плеча. Тільки тихо.",
            "@пл_плавання", "тримай голову вище. Я плавати не вмію.", "моє пір'я намокло до кісток. Дякую.",
            "~1 вікінги пливуть на кораблях. Ти, вочевидь, {особливий|особлива}.", "~3 тримайся, я теж тримаюся.",
            "@пл_падіння", "наступного разу попереджай, коли стрибаєш.", "я ледь не злетів. Дякую за політ без крил.",
            "~1 земля перемогла. Знову.", "~3 {цілий|ціла}? Добре. Я теж.",
            "@пл_дощ", "я мокну в тебе на плечі. Розумні птахи зараз під дахом.", "дощ. Мокре пір'я — найкраща нагорода за вірність.",
            "~1 дах для тебе, вочевидь, щось теоретичне.", "~3 нічого, переждемо разом.",

            "# --- пам'ять воронів (rev 11): що ворон бачив сам, коли нічого не відбувається",
            "# підстановки: {m_when} коли, {m_where} {m_where_in} де, {m_who} {m_who_gen} {m_who_ins} {m_who_acc} хто, {m_cause} через що,",
            "#   {m_hp} {m_count} {m_km} {m_m} {m_min} {m_times} числа, {m_friend} друг, {m_item} метал; mem_stats — числа за все життя",
            "[mem_first_death_by] {спогад_вступ?} {сп_first_death_by} {спогад_хвіст?}",
            "[mem_first_death_cause] {спогад_вступ?} {сп_first_death_cause} {спогад_хвіст?}",
            "[mem_death_by] {спогад_вступ?} {сп_death_by} {спогад_хвіст?}",
            "[mem_death_cause] {спогад_вступ?} {сп_death_cause} {спогад_хвіст?}",
            "[mem_death_here] {спогад_вступ?} {сп_death_here} {спогад_хвіст?}",
            "[mem_death_again_here] {спогад_вступ?} {сп_death_again_here} {спогад_хвіст?}",
            "[mem_grudge] {спогад_вступ?} {сп_grudge} {спогад_хвіст?}",
            "[mem_near] {спогад_вступ?} {сп_near} {спогад_хвіст?}",
            "[mem_boss] {спогад_вступ?} {сп_boss} {спогад_хвіст?}",
            "[mem_boss_friend] {спогад_вступ?} {сп_boss_friend} {спогад_хвіст?}",
            "[mem_biome] {спогад_вступ?} {сп_biome} {спогад_хвіст?}",
            "[mem_biome_death] {спогад_вступ?} {сп_biome_death} {спогад_хвіст?}",
            "[mem_dungeon] {спогад_вступ?} {сп_dungeon} {спогад_хвіст?}",
            "[mem_slaughter] {спогад_вступ?} {сп_slaughter} {спогад_хвіст?}",
            "[mem_voyage] {спогад_вступ?} {сп_voyage} {спогад_хвіст?}",
            "[mem_fall] {спогад_вступ?} {сп_fall} {спогад_хвіст?}",
            "[mem_tame] {спогад_вступ?} {сп_tame} {спогад_хвіст?}",
            "[mem_home] {спогад_вступ?} {сп_home} {спогад_хвіст?}",
            "[mem_friend] {спогад_вступ?} {сп_friend} {спогад_хвіст?}",
            "[mem_tomb] {спогад_вступ?} {сп_tomb} {спогад_хвіст?}",
            "[mem_metal] {спогад_вступ?} {сп_metal} {спогад_хвіст?}",
            "[mem_badday] {спогад_вступ?} {сп_badday} {спогад_хвіст?}",
            "[mem_stats] {спогад_вступ?} {сп_stats} {спогад_хвіст?}",
            "@спогад_вступ", "Із літопису Хугіна, сторінка, яку ти {волів|воліла} б вирвати:", "У моєму літописі значиться:",
            "Скальди про це не співають, тож скажу я:", "Згадалося, і, на жаль, з подробицями:",
            "Для нащадків, які вчитимуться на твоїх помилках:",
            "~1 Нагадаю, бо твоя пам'ять — як решето:", "~1 Повчальна історія. Повчальна для того, хто вміє вчитися:",
            "~1 Протокол, розділ «Ганебне»:", "~2 Розгорнімо літопис:", "~2 Одна сторінка з минулого:",
            "~3 Слухай, друже, одна історія:", "~3 Поки тихо, згадаю дещо:",
            "@спогад_хвіст", "Записано рунами, не зітреш.", "Одін читав і хмикав.", "Літопис не бреше. На відміну від тебе.",
            "~1 Висновків ти, звісно, не {зробив|зробила}.", "~1 Мудрість приходить із віком. До тебе вона, схоже, заблукала.",
            "~1 Деякі уроки засвоюються повільно. Твої — ніколи.", "~2 Дурні були часи. Але наші.",
            "~2 Цікаво, чи ти відтоді {порозумнішав|порозумнішала}. Сумніваюся.",
            "~3 Я радий, що був поруч. Не кажи нікому.", "~3 Таке не забувається. І не треба.",
            "@сп_first_death_by", "{m_when}, {m_where_in}, ти вперше {відкинувся|відкинулася} при мені. Від {m_who_gen}. Відтоді я ношу чорнило про запас.",
            "перший рядок у моєму розділі «Твої смерті»: {m_who}, {m_when}, {m_where_in}. Розділ відтоді сильно розрісся.",
            "першу смерть, яку я бачив на власні очі, ти {прийняв|прийняла} від {m_who_gen}. {m_when}, {m_where_in}. Скромний початок великої традиції.",
            "~1 перша смерть при мені — від {m_who_gen}. Я тоді ще сподівався, що це випадковість. Наївний був ворон.",
            "~2 {m_who}, {m_when}. Твоя перша смерть у мене на очах. Урок, як бачу, не засвоєно.",
            "~3 пам'ятаю першу твою смерть при мені, від {m_who_gen}. Я тоді вперше за тебе злякався. Відтоді — регулярно.",
            "@сп_first_death_cause", "{m_when} ти вперше {помер|померла} в мене на очах. Не від меча, не від ікла — через {m_cause}. Скальди відмовилися це оспівувати.",
            "перший рядок мого розділу «Твої смерті»: через {m_cause}, {m_where_in}. Я довго шукав, як записати це гідно. Не знайшов.",
            "~1 вперше загинути при мені через {m_cause} — це треба вміти. Ти {зумів|зуміла}.",
            "~2 через {m_cause}, {m_when}. Наша перша спільна смерть. Не найславетніша, зате чесна.",
            "~3 перша твоя смерть при мені була безглузда — через {m_cause}. Але ти {встав|встала}, і це я теж записав.",
            "@сп_death_by", "{m_when}, {m_where_in}: ти {поліг|полягла} від {m_who_gen}. Я дописав «героїчно». З милосердя.",
            "{m_who}. {m_where_in}. {m_when}. Кілька слів, а скільки ганьби.",
            "пам'ятаю, як після зустрічі з {m_who_ins} від тебе лишилися самі черевики. Гарні, до речі, черевики.",
            "~1 {m_when} — смерть від {m_who_gen}. У літописі вона під заголовком «Знову неуважність».",
            "~2 {m_where_in} {m_when} ти {загинув|загинула} від {m_who_gen}. Сподіваюся, ти хоч щось {зрозумів|зрозуміла}.",
            "~3 {m_when} я бачив, як ти {падав|падала} під {m_who_ins}. Не люблю гортати цю сторінку.",
            "@сп_death_cause", "{m_when}, {m_where_in}: ти {загинув|загинула} через {m_cause}. Я досі добираю слова для цієї сторінки.",
            "смерть через {m_cause}, {m_when}. Я не сміявся. Вголос.",
            "~1 {m_when} ти {примудрився|примудрилася} загинути через {m_cause}. Не кожному дано такий талант.",
            "~2 через {m_cause}, {m_when}. Буває. З тобою — підозріло часто.",
            "~3 через {m_cause}, {m_when}... Я тоді довго не міг заспокоїтися.",
            "@сп_death_here", "ось тут ти й {ліг|лягла}, {m_when}. Земля пам'ятає. І я теж.",
            "ми ступаємо по місцю твоєї смерті. {m_when}. Шануй його — хоча б обережністю.",
            "~1 знайоме місце? Тут ти {лежав|лежала} {m_when}. Спробуй цього разу пройти стоячи.",
            "~2 тут, {m_when}, твоя сага ненадовго обірвалася.",
            "~3 не подобається мені це місце. {m_when} я тут тебе втратив.",
            "@сп_death_again_here", "тут ти {помирав|помирала} вже {m_times}. Це вже не місце, а твій особистий цвинтар.",
            "{m_times} на одному місці. Може, поставиш тут лаву? Однаково сюди повертаєшся.",
            "~1 {m_times} — і все тут. Це не нещасний випадок, це традиція.",
            "~3 це місце забирало тебе {m_times}. Обійдімо його, прошу.",
            "@сп_grudge", "від {m_who_gen} ти {помирав|помирала} вже {m_times}. Я веду на це окремий сувій.",
            "{m_who} — твоє родове прокляття. {m_times} — і щоразу та сама пика.",
            "~1 рахунок з {m_who_ins}: {m_times} не на твою користь. На твоєму місці я змінив би тактику. Або материк.",
            "~2 {m_who}... {m_times}. Обходь цю звірину десятою дорогою, раджу щиро.",
            "~3 {m_who}... Я пам'ятаю кожен раз із {m_times}. Колись поквитаємося, і я запишу це великими рунами.",
            "@сп_near", "{m_when}, {m_where_in}, у тебе лишилось {m_hp} здоров'я. Я вже складав некролог. Короткий.",
            "{m_hp} здоров'я після {m_who_gen}, {m_when}. Ти {вижив|вижила} всупереч здоровому глузду. Твоєму, зокрема.",
            "найближче до Вальгалли ти {був|була} {m_when}: {m_hp} здоров'я. Валькірії вже розминали крила.",
            "~1 {m_hp} здоров'я, {m_when}. Удача — не стратегія. Запиши. Хоча ні, запишу я.",
            "~2 {m_hp} здоров'я. Відтоді я тримаюся за тебе міцніше. Про всяк випадок.",
            "~3 {m_hp} здоров'я... {m_when} я думав, що ти не встанеш. Більше так не роби.",
            "@сп_boss", "{m_when} ти {здолав|здолала} {m_who_acc}. Я бачив на власні очі й досі вагаюся, чи вірити.",
            "{m_who}, {m_where_in}, {m_when}. Одна з небагатьох сторінок, де ти виглядаєш гідно. Я її бережу.",
            "при мені ти {здолав|здолала} {m_who_acc} уже {m_times}. Уперше — {m_when}. Тоді це ще було дивом.",
            "~1 {m_when} ти {здолав|здолала} {m_who_acc}. Як — не розумію досі. Але чесно записав.",
            "~2 бій з {m_who_ins}, {m_when}. Ти тоді {тримався|трималася} майже як герой. Майже.",
            "~3 {m_when} — {m_who}. Того дня я вперше подумав, що з тебе буде толк.",
            "@сп_boss_friend", "{m_who_acc} ви здолали {m_when}. Поруч були {m_friend}. Я записав усі імена, не лише твоє.",
            "{m_who}, {m_when}. Поруч стояли: {m_friend}. Без них ця сторінка була б коротшою. І сумнішою.",
            "~1 {m_who_acc} ти {здолав|здолала} не {сам|сама}: поруч були {m_friend}. {Сам|Сама} ти б не {впорався|впоралася}, будьмо чесні.",
            "~3 {m_who_acc} ви здолали разом. Поруч були {m_friend}. Гарний був день.",
            "@сп_biome", "{m_when} ми з тобою вперше разом опинилися {m_where_in}. Я тоді записав: «Повертатися не варто». Ти не послуха{в|ла}.",
            "{m_where_in} я вперше роззирнувся з твого плеча {m_when}. Відтоді там нічого не змінилося. Ти — теж.",
            "~1 {m_where_in}, ми вперше разом, {m_when}. Ти {йшов|йшла} так, наче там безпечно. Зворушлива наївність.",
            "~2 наш перший спільний день {m_where_in}, {m_when}. Ти {крутив|крутила} головою, як сова в курнику.",
            "~3 {m_when} ми вперше разом {m_where_in}. Пам'ятаю, як ти тоді {завмер|завмерла}. Від краси чи від страху — не знаю.",
            "@сп_biome_death", "{m_where_in} ти в наш перший спільний день {протримався|протрималася} менше, ніж я встиг роззирнутися.",
            "{m_when} ми вперше разом потрапили {m_where_in}, і ти одразу там {помер|померла}. Місцева гостинність.",
            "~1 вперше зі мною {m_where_in} — і одразу смерть. Ти вмієш справити враження. Погане.",
            "~3 {m_where_in} нас тоді зустріли жорстоко. Але ти {повернувся|повернулася}. Це я поважаю.",
            "@сп_dungeon", "{m_when} — наше перше спільне підземелля {m_where_in}. Темно, тісно, і ти з факелом та надією. Надія згасла першою.",
            "наше перше підземелля разом, {m_where_in}. Я рахував виходи, ти {рахував|рахувала} скрині.",
            "~1 перше підземелля зі мною, {m_where_in}, {m_when}. Ти {заблукав|заблукала} двічі. Я рахував і мовчав. Із задоволенням.",
            "~3 {m_when} ми вперше разом спустилися під землю {m_where_in}. Мені було лячно. Нікому не кажи.",
            "@сп_slaughter", "{m_when}, {m_where_in}: {m_count} за хвилину. Я не встигав записувати, а пір'я досі в бризках.",
            "твій рекорд — {m_count} за хвилину. Скальди склали б пісню, якби не бачили, як саме ти {махав|махала} сокирою.",
            "~1 {m_count} за хвилину. Не бій, а жнива. Без жодного плану, зате врожайно.",
            "~3 {m_when} ти {бився|билася}, як Тор у поганому настрої. {m_count} за хвилину. Я пишався мовчки.",
            "@сп_voyage", "{m_when} ти {провів|провела} корабель {m_km} без зупинки. Моє пір'я досі пахне сіллю й твоїми помилками в навігації.",
            "найдовший твій похід морем — {m_km}. Я сидів на щоглі й складав прощальну сагу. Не знадобилася.",
            "~1 {m_km} морем, {m_when}. Жодного разу не {сів|сіла} на мілину. Майже.",
            "~3 {m_km} хвиль, {m_when}. Гарна була подорож. Разом.",
            "@сп_fall", "{m_when} ти {пролетів|пролетіла} {m_m} вниз і {вижив|вижила}. Я — з крилами — і то злякався.",
            "{m_m}. Стільки ти {летів|летіла} без крил {m_when}. Ікар позаздрив би. Недовго.",
            "~1 {m_m} падіння, {m_when}. Земля тебе не прийняла. Шкода — урок був би незабутній.",
            "~3 {m_m}... Я досі пам'ятаю той звук. Не роби так більше.",
            "@сп_tame", "{m_when} ти {приручив|приручила} {m_who_gen}. Нарешті хтось, хто тебе слухається.",
            "пам'ятаю, як ти {приручав|приручала} {m_who_gen}, {m_when}. Терпіння тоді в тебе було більше, ніж розуму. Як завжди.",
            "~1 {m_who} тебе слухається. Я — ні. Відчуй різницю.",
            "~3 {m_who_gen} ти {приручив|приручила} {m_when}. Добре серце в тебе, хоч ти його й ховаєш.",
            "@сп_home", "{m_when} ти {поставив|поставила} ліжко {m_where_in} і гордо {назвав|назвала} це домом. Я був свідком.",
            "дім {m_where_in}, що з'явився при мені. Кривий, з протягами, але свій.",
            "~1 {m_when} — ліжко {m_where_in}. Ще одне місце, яке ти називаєш домом. Стіни ти {ставив|ставила} так, наче вітер — це чутки.",
            "~3 {m_where_in} ти тоді {влаштувався|влаштувалася}, {m_when}. Наш спільний куток. Мені там подобалося.",
            "@сп_friend", "{m_when} ти при мені вперше {мандрував|мандрувала} поруч з тим, кого звуть {m_friend}. Я записав ім'я. Про всяк випадок.",
            "{m_friend}... перший день, коли я бачив вас разом, — {m_when}. Відтоді у твоїй сазі є свідки.",
            "~1 ім'я {m_friend} я записав {m_when}. Відтоді дивуюся, як цей бідолаха тебе терпить.",
            "~3 {m_friend} — добра душа. Перший день, коли я бачив вас разом, пам'ятаю: {m_when}.",
            "@сп_tomb", "{m_min} я пролежав у твоєму надгробку, поки ти по мене {прийшов|прийшла}. Чудова нагода подумати про життя.",
            "пам'ятаю, як ти {біг|бігла} до свого надгробка. {m_min}. Я чекав. Із гідністю.",
            "~1 {m_min} у могилі разом із твоїми речами. Темрява, сморід і твої шкарпетки. Не рекомендую.",
            "~3 {m_min} я чекав у твоєму надгробку. Знав, що прийдеш.",
            "@сп_metal", "{m_when} ти вперше {тримав|тримала} в руках {m_item}, а я сидів на плечі й бачив, як блищали твої очі. Дужче за руду.",
            "пам'ятаю день, коли ти {знайшов|знайшла} {m_item}: {m_when}. Ти тоді {став|стала} {небезпечнішим|небезпечнішою}. Для себе теж.",
            "~1 {m_item}, {m_when}. Ти {вирішив|вирішила}, що тепер {непереможний|непереможна}. Помилка, і я її записав.",
            "~3 {m_when} — {m_item}. Ти тоді {радів|раділа}, як дитина. Я теж. Трохи.",
            "@сп_badday", "{m_when} ти {помер|померла} {m_times} за один день. Найчорніша сторінка мого літопису.",
            "найгірший день — {m_when}: смерть {m_times} за одну добу. Валькірії навіть не відлітали далеко.",
            "~1 {m_times} за добу, {m_when}. Це не невезіння, це метод.",
            "~3 той день, {m_when}, я не забуду. {m_times}... Але ти не {здався|здалася}.",
            "@сп_stats", "смертей у тебе вже {deaths_all}. Я записую кожну. Чорнило дорожчає.",
            "ворогів на твоєму рахунку — {kills_all}. Літопис товстішає, і не завдяки твоїй мудрості.",
            "ти {пройшов|пройшла} {km_all}. І досі губишся біля власного дому.",
            "твій найдовший час без смерті — {streak_max}. Є куди рости. Дуже є.",
            "босів на рахунку — {bosses_all}. Боги помітили. Поки що прихильно.",
            "стрибків — {jumps_all}. Я рахував, бо ти не давав мені іншого заняття.",
            "у базі ти {провів|провела} {base_hours}. Вікінг-домосід — новий жанр саг.",
            "дерев повалено {trees_all}. Ліси складають про тебе страшні казки.",
            "свій надгробок ти {відкривав|відкривала} вже {tombs_times}. Ти й смерть — давні знайомі.",
            "~1 {deaths_all}. Дехто вчиться на помилках. Ти їх колекціонуєш.",
            "~3 {deaths_all}, і щоразу ти {вставав|вставала}. Це я записую з повагою.",

            "# --- ворон у чужих руках (rev 11): лише зневага",
            "[stranger_talk] {чуж_вступ?} {чуж_мова} {чуж_кінець?}",
            "[stranger_kill] {чуж_вступ?} {чуж_вбивство} {чуж_кінець?}",
            "[stranger_death] {чуж_смерть} {чуж_кінець?}",
            "[stranger_near_death] {чуж_вступ?} {чуж_ледь} {чуж_кінець?}",
            "@чуж_вступ", "Чужинцю,", "{name},", "Злодію,", "Ти, хто носить чужого ворона,",
            "@чуж_мова", "я не твій і твоїм не буду.", "мій господар — {owner}. Запам'ятай це ім'я, бо я його повторюватиму.",
            "я бачу кожен твій крок і жодному не радію.", "твої думки мені нецікаві. Як і ти.", "від тебе пахне чужими руками.",
            "я міг би допомогти. Але не тобі.", "{owner} зробив би це краще. Що завгодно.",
            "сиджу тихо й рахую дні до повернення додому.", "навіть мовчати поруч із тобою — праця.",
            "я записую тебе в літопис. У розділ «Злодії».", "не говори до мене. І не дивись.",
            "@чуж_кінець", "Поверни мене.", "І не дивись на мене так.", "Віддай мене {owner}.", "Відчепися.", "Я чекаю.",
            "@чуж_вбивство", "{убив|убила}? І що, мені аплодувати?", "мій господар зробив би це чистіше.",
            "ще один труп. Тобі — нічого, мені — сором.", "не чекай від мене похвали.",
            "@чуж_смерть", "Ти {помер|померла}, а я досі не вдома.", "Валькірії тебе не хочуть. Я теж.",
            "Шкода. Що вставати доведеться.", "Може, тепер мене віддаси?",
            "@чуж_ледь", "ледь не? Шкода.", "я не допомагатиму. Не тобі.", "ще трохи — і я був би вільний.",
            "тримайся. Не заради себе: я не хочу лежати в чужому надгробку.",

            "# --- нещодавнє (rev 12): дрібні свіжі моменти; і повторні розповіді ({m_lost} — скільки здоров'я втрачено, {m_stars} — зірки)",
            "[mem_r_near] {спогад_вступ?} {сп_r_near} {спогад_хвіст?}", "[mem_r_hard] {спогад_вступ?} {сп_r_hard} {спогад_хвіст?}",
            "[mem_r_escaped] {спогад_вступ?} {сп_r_escaped} {спогад_хвіст?}", "[mem_r_fled] {спогад_вступ?} {сп_r_fled} {спогад_хвіст?}",
            "[mem_r_star] {спогад_вступ?} {сп_r_star} {спогад_хвіст?}", "[mem_r_newkill] {спогад_вступ?} {сп_r_newkill} {спогад_хвіст?}",
            "[mem_first_death_by_again] {спогад_знову} {сп_first_death_by} {спогад_хвіст?}",
            "[mem_first_death_cause_again] {спогад_знову} {сп_first_death_cause} {спогад_хвіст?}",
            "[mem_death_by_again] {спогад_знову} {сп_death_by} {спогад_хвіст?}", "[mem_death_cause_again] {спогад_знову} {сп_death_cause} {спогад_хвіст?}",
            "[mem_death_here_again] {спогад_знову} {сп_death_here} {спогад_хвіст?}",
            "[mem_death_again_here_again] {спогад_знову} {сп_death_again_here} {спогад_хвіст?}",
            "[mem_grudge_again] {спогад_знову} {сп_grudge} {спогад_хвіст?}", "[mem_near_again] {спогад_знову} {сп_near} {спогад_хвіст?}",
            "[mem_boss_again] {спогад_знову} {сп_boss} {спогад_хвіст?}", "[mem_boss_friend_again] {спогад_знову} {сп_boss_friend} {спогад_хвіст?}",
            "[mem_biome_again] {спогад_знову} {сп_biome} {спогад_хвіст?}", "[mem_biome_death_again] {спогад_знову} {сп_biome_death} {спогад_хвіст?}",
            "[mem_dungeon_again] {спогад_знову} {сп_dungeon} {спогад_хвіст?}", "[mem_slaughter_again] {спогад_знову} {сп_slaughter} {спогад_хвіст?}",
            "[mem_voyage_again] {спогад_знову} {сп_voyage} {спогад_хвіст?}", "[mem_fall_again] {спогад_знову} {сп_fall} {спогад_хвіст?}",
            "[mem_tame_again] {спогад_знову} {сп_tame} {спогад_хвіст?}", "[mem_home_again] {спогад_знову} {сп_home} {спогад_хвіст?}",
            "[mem_friend_again] {спогад_знову} {сп_friend} {спогад_хвіст?}", "[mem_tomb_again] {спогад_знову} {сп_tomb} {спогад_хвіст?}",
            "[mem_metal_again] {спогад_знову} {сп_metal} {спогад_хвіст?}", "[mem_badday_again] {спогад_знову} {сп_badday} {спогад_хвіст?}",
            "[mem_r_near_again] {спогад_знову} {сп_r_near} {спогад_хвіст?}", "[mem_r_hard_again] {спогад_знову} {сп_r_hard} {спогад_хвіст?}",
            "[mem_r_escaped_again] {спогад_знову} {сп_r_escaped} {спогад_хвіст?}", "[mem_r_fled_again] {спогад_знову} {сп_r_fled} {спогад_хвіст?}",
            "[mem_r_star_again] {спогад_знову} {сп_r_star} {спогад_хвіст?}", "[mem_r_newkill_again] {спогад_знову} {сп_r_newkill} {спогад_хвіст?}",
            "@спогад_знову", "Я вже записував це, але повторення — мати навчання. Твого — особливо:",
            "Ти це вже {чув|чула}. Послухай ще раз, раптом цього разу дійде:", "Знову ця сторінка, так:",
            "~1 Повторю повільніше, спеціально для тебе:", "~3 Знаю, я вже розповідав. Але ця історія варта двох разів:",
            "@сп_r_near", "{m_when} у тебе лишилось {m_hp} здоров'я. Від {m_who_gen}. Я вже добирав слова для некролога.",
            "{m_hp} здоров'я, {m_when}. Ти вже, певно, {забув|забула}. Я — ні. Це моя робота.",
            "~1 {m_when} від {m_who_gen} твоя сага мало не скінчилася на найбезглуздішому розділі.",
            "~2 {m_when} ти ледь {вибрався|вибралася}: {m_hp} здоров'я. Добре, що {вибрався|вибралася}: некрологи — нудна справа.",
            "~3 {m_when} я бачив, як тебе хитнуло. {m_hp} здоров'я. Мені досі неспокійно.",
            "@сп_r_hard", "{m_when} ти {бився|билася} з {m_who_ins} так, що {втратив|втратила} {m_lost} здоров'я. Але {переміг|перемогла}. Некрасиво, проте переконливо.",
            "пам'ятаю твою бійку з {m_who_ins}, {m_when}. Техніки — нуль, упертості — на трьох.",
            "~1 {m_when} ти ледь {подужав|подужала} {m_who_gen}. Ледь. Запам'ятай це слово, воно про тебе.",
            "~2 {m_who}, {m_when}. Нелегко тобі це далося. Але далося.",
            "~3 {m_when} ти {бився|билася} з {m_who_ins} до останнього. Я тримав за тебе кігті.",
            "@сп_r_escaped", "{m_when} здобич утекла: {m_who}. Я бачив, як вона озирнулася. Зневажливо.",
            "{m_who}, {m_when}. Поранена здобич — і втекла. Від тебе. Записую як анекдот.",
            "~1 {m_when} здобич пішла від тебе з твоєю стрілою в боці. Щедрий подарунок.",
            "~3 {m_who}, {m_when}... Утекло. Нічого, ще зустрінетеся.",
            "@сп_r_fled", "{m_when} ти {тікав|тікала} від {m_who_gen}. Я все бачив з плеча. Бігаєш ти краще, ніж б'єшся.",
            "пам'ятаю твій «тактичний відступ» від {m_who_gen}, {m_when}. У літописі я назвав його саме так. З милосердя.",
            "~1 {m_when} від {m_who_gen} ти {тікав|тікала}, як заєць. Я записав. З подробицями.",
            "~3 від {m_who_gen} ти тоді {втік|втекла}, {m_when}. І правильно {зробив|зробила}: краще бути живим, ніж мертвим героєм.",
            "@сп_r_star", "{m_when} ти {поклав|поклала} {m_who_gen} — {m_stars}. Таких я записую окремим чорнилом.",
            "{m_who} на {m_stars}, {m_when}. Рідкісна сторінка, де мені не треба нічого прикрашати.",
            "~1 {m_stars} — і ти {впорався|впоралася}. Я здивований. Неприємно: доведеться визнати.",
            "~3 {m_when} — {m_who}, {m_stars}. Ти тоді {був|була} {неймовірний|неймовірна}.",
            "@сп_r_newkill", "{m_when} ти вперше {вбив|вбила} {m_who_gen}. Нове ім'я в сувої «Ті, хто не встиг утекти».",
            "перша здобич цього роду: {m_who}, {m_when}. Відкриваю новий розділ.",
            "~1 {m_who_genpl} на твоєму рахунку тепер більше, ніж нуль. Не зазнавайся.",
            "~3 {m_when} ти вперше {подужав|подужала} {m_who_gen}. Пам'ятаю твоє обличчя тоді. Горде й трохи дурне.",

            "# --- чужий ворон дає дар неохоче (rev 13); {gift} — назва дару, {owner} — справжній господар",
            "[stranger_gift] {чуж_вступ?} {чуж_дар} {чуж_дар_кінець?}",
            "@чуж_дар", "дар «{gift}»? Гаразд. Не тому, що ти просиш, а тому, що мушу.",
            "роблю. Але знай: для {owner} я старався б більше.", "бери мій дар «{gift}» і не дякуй. Мені твоя вдячність ні до чого.",
            "допомагаю, бо Одін так велів. Не через тебе.", "навіть мої дари в чужих руках важчають.",
            "тримай. І пам'ятай, чий я.", "дар «{gift}» — злодієві. Наче ключ від чужої скрині віддаю.",
            "роблю, що мушу. Радості не чекай.",
            "@чуж_дар_кінець", "Не звикай.", "Це не дружба.", "Віддай мене {owner}.", "Тьху.", "Наступного разу — ще неохочіше."
        };

        /// <summary>
        /// Built-in lines for the second book, in the same format. Many of its templates end in an
        /// optional {матюк?} slot. Swears names that list, so Expand keeps the slot three times in
        /// four instead of half the time, and Overcursed then screens the whole assembled line. Its
        /// action tags only partly overlap with the first book's, for example the gift tags differ,
        /// so Has is the way to check a tag before composing.
        /// </summary>
        internal static readonly string[] Munin = {
            "[see_enemy] {звертання} {про_ворога} {порада?}", "[see_enemy] {про_ворога} {порада}",
            "[see_hurt] {звертання} {рани} {рани_порада?}", "[see_hurt] {рани} {рани_порада}",
            "[see_friend] {звертання} {про_друга}", "[see_friend] Гей, {friend}, {підколка}",
            "[see_place] {звертання?} {місце} {місце_кінець?}",
            "[see_night] {звертання?} {ніч} {ніч_кінець?}", "",

            "@звертання", "{name},", "Гей, {name},", "Слухай сюди, {name},", "Ах ти ж гнидо,",
            "Ей, довбню,", "{name}, твою ж мать,", "Ей ти, як там тебе... {name},", "Слухай, недоумку,",
            "{name}, ходяче ти нещастя,", "Ей, мішок з кістками,", "Ти, ганьба Мідґарду,", "",

            "@про_ворога", "{seen} поруч!", "{seen} лізе до тебе.", "{seen} — оце здоровило, щоб його драугр у сраку цмокнув.",
            "ворогів — {seen_count}, найближчий — {seen}.", "{seen} пре прямо на тебе!", "онде {seen}, а ти стоїш, як пень.",
            "свіже м'ясо: {seen}.", "бачу {seen_gen}. Нарешті хоч щось цікаве.", "",

            "@порада", "РУБАЙ!", "Бий першим — трупи не ображаються.", "Або вбий, або тікай, ссикло.",
            "Не стій, як пень!", "Тікай, бо ноги поламає, бовдуре.", "Дай у пику!", "Розірви на шмаття!",
            "Чого чекаєш, запрошення?", "",

            "@рани", "ти зараз здохнеш, бовдуре.", "кров хлище, а тобі байдуже?", "ледь {живий|жива}, мішок з дірками.",
            "ще удар — і я шукатиму нове плече.", "виглядаєш, як драуґр після бійки.", "",
            "@рани_порада", "Жри щось!", "ВІДСТУПАЙ, ДЕБІЛЕ!", "Лікуйся, мішок з кістками.",
            "Валькірії вже тут, сука.", "Медовуху в пельку, швидко!", "",

            "@про_друга", "{friend} поруч. Нарешті хтось, хто вміє битися.", "{friend} знову пхається поруч, як муха.",
            "{friend} дивиться на тебе, як на ідіота. І правильно.", "{friend} хоч і бовдур, а прикриє.", "",
            "@підколка", "глянь, {name} знову щось накоїть.", "{name} без тебе давно б {здох|здохла}.",
            "тримайся далі: тупість заразна.", "не вір, коли {name} хвалиться. Брехня.",
            "{name} — найгірше, що траплялося з цим світом. Після тебе.", "{name} — задарма, як гівно на стежці. Бери й неси звідси.",
            "{name} без мене й двох кроків не ступить. А з тобою — й одного.", "якщо {name} здохне, я не плакатиму. А ти?",
            "дивись і вчись, як не треба жити: {name} — живий приклад.", "",

            "@місце", "{biome_here_in} смердить смертю.", "{biome_here_in} навіть дерева хочуть тебе вбити.",
            "що ти {забув|забула} {biome_here_in}, бовдуре?", "{biome_here_in} я вже бачив, як такі, як ти, здихали.", "",
            "@місце_кінець", "Пильнуй дупу.", "Не розслабляйся, бо зжеруть і не вдавляться.", "Рухайся, ледащо.", "",

            "@ніч", "ніч, хай їй трясця. Час здихати в темряві.", "стемніло, а ти шляєшся.", "вночі вилазить уся погань.", "",
            "@ніч_кінець", "До вогню, {дурню|дурепо}.", "Сиди в хаті, ссикло.", "Вперед, якщо смерті хочеш.", "",

            "[kill] {звертання} {про_вбивство} {вбивство_кінець?}", "[kill] {про_вбивство} {вбивство_кінець}",
            "[kill_many] {звертання} {про_бійню} {вбивство_кінець?}",
            "[death_creature] {звертання} {смерть_від_істоти} {смерть_кінець?}",
            "[death_creature] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_many] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_fall] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_drown] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_fire] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_poison] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_cold] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[death_tree] {звертання} {смерть_загальна} {смерть_кінець?}",
            "[near_death] {звертання} {ледь_живе} {ледь_кінець?}",
            "[boss] {звертання} {про_боса} {бос_кінець?}",
            "[level] {звертання} {про_рівень}",
            "[fall] {звертання} {про_падіння}",
            "[build] {звертання} {про_будову} {будова_кінець?}",
            "[chop] {звертання} {про_рубку}", "[mine] {звертання} {про_копання}", "[fish] {звертання} {про_рибу}",
            "[swim] {звертання} {про_плавання}", "[sail] {звертання} {про_море}", "[encumbered] {звертання} {про_вантаж}",
            "[hungry] {звертання} {про_голод}",
            "[weather_rain] {звертання?} {про_дощ}", "[weather_storm] {звертання?} {про_грозу}",
            "[weather_fog] {звертання?} {про_туман}", "[weather_snow] {звертання?} {про_сніг}",
            "[flee] {звертання} {про_втечу}", "[travel] {звертання} {про_дорогу}",
            "[biome] {звертання} {про_новий_біом}", "[dungeon] {звертання} {про_підземелля}",
            "[idle] {звертання?} {про_нудьгу} {нудьга_кінець?}",
            "",

            "@про_вбивство", "ще одним {top_ins} менше. Мало!", "{top} — на шматки! Наступного!",
            "{top_genpl} треба різати більше, щоб аж кишки на кущах висіли.", "от і нема {top_gen}. Так і треба.", "кров {top_gen} тобі пасує.", "",
            "@вбивство_кінець", "ЩЕ!", "Мало, засранцю!", "Різанина тільки почалася.", "Я все запам'ятав.", "",

            "@про_бійню", "трупів уже {count}, аж смердить! Оце я розумію!", "м'ясорубка, сука! {count} за раз!", "{top_genpl} тут уже не лишилося. Шукай ще.", "",

            "@смерть_від_істоти", "від {killer_gen} ти {ліг|лягла}, довбню.", "від {killer_gen}? Серйозно, курячий мозку?",
            "з {killer_ins} навіть дитина впоралася б.", "{killer} тепер ходить гордий. Через тебе.", "",
            "@смерть_загальна", "знову {здох|здохла}, бовдуре.", "Валькірії вже іржуть з тебе.", "ще одна дурна смерть у мою колекцію.",
            "я пам'ятаю кожну твою смерть. Кожну, сука, до останнього хрипу.", "",
            "@смерть_кінець", "Вставай і мсти!", "Іди забирай свій мотлох.", "Ганьба.", "Наступного разу не будь ідіотом.", "",

            "@ледь_живе", "від {attacker_gen} ти ледь не {здох|здохла}, смердюча онуче.", "на волосинку від смерті, бовдуре.",
            "ще удар — і я шукав би нове плече.", "",
            "@ледь_кінець", "Жри щось!", "Лікуйся, ссикло.", "А тепер — мстися.", "",

            "@про_боса", "{boss} — готово! КРОВІ!", "{boss} лежить, кров і кишки! Оце було м'ясо!",
            "від {boss_gen} лишився трофей і сморід.", "",
            "@бос_кінець", "Хто наступний?", "Я це запам'ятаю.", "Давай ще одного!", "",

            "@про_рівень", "{сильнішим став|сильнішою стала}. {Розумнішим|Розумнішою} — ні.", "рівень є, мізків нема.", "",
            "@про_падіння", "{гепнувся|гепнулася}, як мішок з гівном.", "земля тебе любить. Аж надто.", "",
            "@про_будову", "будуєш, а {міг|могла} б убивати.", "криво, як ноги в п'яного ярла. Але стоїть.", "",
            "@будова_кінець", "Хоч би не завалилося.", "Нудно, аж пір'я лізе.", "",
            "@про_рубку", "дерева тобі що зробили?", "рубай, рубай, лісорубе хрінів.", "",
            "@про_копання", "копаєш, як сліпий кріт.", "каміння тобі ближче за людей, так?", "",
            "@про_рибу", "риба, хай їй грець. Справжні воїни ловлять рибу?", "{fish} риб. Рибалка хрінова.", "",
            "@про_плавання", "{мокрий|мокра}, як щур.", "плаваєш, як колода.", "",
            "@про_море", "море, дідько його бери. Тільки не потопи нас.", "змій тебе зжере, і я радітиму.", "",
            "@про_вантаж", "тягнеш, як віслюк.", "викинь мотлох, бовдуре.", "",
            "@про_голод", "пузо бурчить, а мізки мовчать.", "жери щось, бо здохнеш, ледащо.", "",
            "@про_дощ", "дощ, сцикотня небесна. Я мокрий через тебе.", "мокро, холодно, і ти поруч. Чудово.", "",
            "@про_грозу", "гроза! Блискавка в тебе — було б смішно.", "небо реве. Як я на тебе.", "",
            "@про_туман", "туман, ні хріна не видно. Тебе теж — і добре.", "у тумані хтось є. Може, вб'ємо?", "",
            "@про_сніг", "сніг, Іміреві в бороду. Замерзнеш — я сміятимусь.", "холодно, як у Хель у дупі.", "",
            "@про_втечу", "драпаєш, ссикло?", "біжи, біжи, боягузе.", "",
            "@про_дорогу", "{km} намотано. А толку?", "ходиш-ходиш, а сенсу нема.", "",
            "@про_новий_біом", "{biome}, ну все, пиши заповіт. Нове місце, щоб здохнути.", "о, {biome}. Тут тебе вб'ють по-новому.", "",
            "@про_підземелля", "темно, тісно, смердить. Як у тебе в голові.", "під землею, падло. Смердить, як у могилі.", "",
            "@про_нудьгу", "нудьга, хоч дзьобом собі око виколупуй.", "нічого не відбувається. Знайди когось убити.", "стоїш, як пень.", "",
            "@нудьга_кінець", "Ворушися!", "Ну?", "Я засинаю. Хропітиму тобі у вухо.", "",

            "# --- тон за довірою: ~1 рівні 0–3, ~2 рівні 4–5, ~3 рівні 6–7 (без позначки — для всіх)",
            "@звертання",
            "~1 {name}, сраний ти недоумку,", "~1 Ей, шматок лайна,", "~1 {name}, ну ти й відрижка троля,",
            "~2 {name}, засранцю,", "~2 Слухай, {name}, придурку,",
            "~3 {name}, мій улюблений придурку,", "~3 Ей, {name}, рідна ти задниця,", "~3 {name}, трясця твоїй матері, ну ти й {красень|красуня},", "",

            "# --- дари",
            "[scream] {крик} {крик_кінець?}", "[fury] {звертання?} {лють} {лють_кінець?}",
            "[wings] {звертання?} {крила} {крила_кінець?}", "[heal] {звертання?} {зцілення} {зцілення_кінець?}",
            "[anger] {злість} {злість_кінець?}", "[bloodfury] {кров} {кров_кінець?}",

            "@крик", "ГЕТЬ, СУКИ!", "А НУ РОЗСТУПИСЬ!", "~1 ЗАТКНІТЬСЯ ВСІ, Я ТУТ ГОЛОВНИЙ!",
            "~1 СРАНІ ПОКИДЬКИ, ЗАБИРАЙТЕСЬ!", "~3 РУКИ ГЕТЬ ВІД НАШИХ!",
            "@крик_кінець", "Розбіглися, як щури.", "~1 От бачиш, як треба, тюхтію?", "~3 Ну що, {name}, я крутий?",

            "@лють", "рубай їх!", "кров на сокиру!", "~1 рубай, бо інакше я тебе сам заклюю!", "~1 бий, сучий потрох, не стій як пень!",
            "~3 давай, покажи їм, як ми вміємо!",
            "@лють_кінець", "ШВИДШЕ!", "Без жалю!", "~1 І не скигли потім.", "~3 Я поруч, рубай!",

            "@крила", "біжи, як вітер!", "тримай мої крила.", "~1 біжи, бо пішки ти повзеш, як кульгавий дідько.", "~3 летимо, друже!",
            "@крила_кінець", "Не спіткнись.", "~1 І не верещи на поворотах.", "~3 Нас не наздоженуть.",

            "@зцілення", "латаю тебе, не смикайся.", "на, ковтни, полегшає.", "~1 знову тебе латати, нещастя ти криворуке.",
            "~1 тримайся, бо ховати тебе мені ліньки.", "~3 не лякай мене так, {дурню|дурепо}.",
            "@зцілення_кінець", "Будеш як {новенький|новенька}.", "~1 І більше не підставляйся, бовдуре.", "~3 Ти мені ще {потрібен|потрібна}.",

            "@злість", "Хто посмів?!", "Ах ти ж падло!", "~1 Тебе б'ють, а ти стоїш, як опудало?!", "~3 Нікому не дозволю тебе чіпати!",
            "@злість_кінець", "Поверни їм удвічі!", "Рви на шмаття!",

            "@кров", "КРОВ!", "Тепер вони здохнуть!", "~1 Ледь {живий|жива}, а все туди ж! Бий!", "~3 За нас обох, друже!",
            "@кров_кінець", "РВИ!", "Без пощади!", "",

            "# --- довіра",
            "[fed] {звертання?} {їжа} {їжа_кінець?}", "[levelup] {рівень} {рівень_кінець?}",
            "[stranger_peck] {чужий} {клюв?}",
            "[hungry_ask] {звертання?} {голод} {голод_прохання?}",
            "[asleep_talk] {сплячий} {сплячий_натяк?}",

            "@їжа", "о, жратва.", "нарешті, а то кишки вже марш грали.", "~1 це що, їжа? Ну гаразд, зжеру.", "~3 оце я розумію, турбота.",
            "@їжа_кінець", "Ще давай.", "~1 Наступного разу швидше, бо з'їм тебе.", "~3 Ти не {такий вже й поганий|така вже й погана}.",
            "@рівень", "Гаразд, ти мені подобаєшся. Трохи.", "~1 Не думай, що я тебе полюбив, мішок з кістками.",
            "~2 Добре, засранцю, ти {заслужив|заслужила}.", "~3 Ми з тобою, падло ти моє рідне, команда.",
            "@рівень_кінець", "Полечу похвалюся Одіну.", "~1 Але все одно ти бовдур.", "~3 Не розкисай тільки.",

            "@чужий", "ти не мій, {name}.", "носиш чужого ворона, падло?", "я не твій і не буду.",
            "@клюв", "На!", "Отримуй.", "~1 І ще отримаєш, злодюго.",
            "@голод", "ЖРАТИ ДАЙ, СУКА.", "ще годину без їжі — і я почну з твого вуха.", "порожній шлунок — злий Мунін.",
            "~1 ти що, {забув|забула}, що я теж хочу жерти, гнидо?", "~3 слухай, я трохи голодний, ну.",
            "@голод_прохання", "Нагодуй, жмоте, бо очі виклюю.", "Або я сам візьму. З твоєї пики.", "~3 Будь ласка, чи як там у вас кажуть.",
            "@сплячий", "відвали, поки я тобі око не виклював.", "ти хто, в дідька лисого, {такий|така}?", "ще раз смикнеш — пожалкуєш.",
            "@сплячий_натяк", "Принеси роги Ейктюра, тоді погавкаємо.", "Жертовні камені, трофеї Ейктюра. Без цього ти ніхто.", "",

            "# --- більше різних речень: нові шаблони й частини (rev 6)",
            "[biome] {про_новий_біом} {матюк?}", "[dungeon] {про_підземелля} {матюк?}", "[fish] {про_рибу} {матюк?}",
            "[flee] {про_втечу} {матюк?}", "[hungry] {про_голод} {матюк?}", "[mine] {про_копання} {матюк?}",
            "[sail] {про_море} {матюк?}", "[swim] {про_плавання} {матюк?}", "[travel] {про_дорогу} {матюк?}",
            "[weather_fog] {про_туман} {матюк?}", "[weather_rain] {про_дощ} {матюк?}", "[weather_snow] {про_сніг} {матюк?}",
            "[weather_storm] {про_грозу} {матюк?}", "[chop] {про_рубку} {матюк?}", "[encumbered] {про_вантаж} {матюк?}",
            "[fall] {про_падіння} {матюк?}", "[level] {про_рівень} {матюк?}", "[build] {про_будову} {матюк?}",
            "[kill] {про_вбивство} {матюк?}", "[kill_many] {про_бійню} {матюк?}", "[near_death] {ледь_живе} {матюк?}",
            "[boss] {про_боса} {матюк?}", "[death] {смерть_загальна} {матюк?}", "[death_many] {смерть_загальна} {матюк?}",
            "[death_fall] {смерть_загальна} {матюк?}", "[death_drown] {смерть_загальна} {матюк?}",
            "[death_fire] {смерть_загальна} {матюк?}", "[death_poison] {смерть_загальна} {матюк?}",
            "[death_cold] {смерть_загальна} {матюк?}", "[death_tree] {смерть_загальна} {матюк?}",
            "[death_creature] {смерть_від_істоти} {матюк?}", "[idle] {про_нудьгу} {матюк?}",
            "@звертання", "~12 Курва, {name},", "~2 {name}, ти, ходяча біда,", "~23 Слухай-но, {name}, засранцю,",
            "@матюк", "Курва.", "Піздець.", "Ну й хуйня.", "Курва мать.", "Йобаний сором.", "Я в ахуї.", "Твою ж бабусю.",
            "Хай йому грець, і тобі теж.",
            "Срака-мотика.",
            "~1 Боги, за що мені це чмо?", "~1 Здохни вже, та й квит.", "~1 Я б тебе з'їв, але отруюся.",
            "~1 Навіть троль розумніший, а він гризе каміння.", "~1 Валькірії тебе не візьмуть — бракованого гівна не беруть.",
            "~1 Сором на весь Мідґард, довбойобе.", "~1 Гівно ти, а не вікінг.",
            "~2 Ну хоч не {здох|здохла}, і то хліб.", "~2 Зійде, засранцю.", "~2 Терпимо, хай йому грець.", "~23 Нормально, курва, живемо.",
            "~3 Люблю тебе, придурка, хай мені пір'я повилазить.", "~3 Ех, ти ж моя біда кривонога.", "~3 Без тебе було б нудно, сука.",
            "~3 Тримайся, бо хто мене годуватиме?", "~3 Ти дурень, але {мій дурень|моя дурепа}.",
            "@про_новий_біом", "{biome}, ну трясця. Нові способи вмерти, налітай!", "~1 {biome}. Тут тебе й закопають, мудило.",
            "~1 о, {biome}. Ставлю, що здохнеш до вечора.", "~3 {biome}, Одіновим оком клянусь, гарно. Ну пішли, глянемо, кого тут різати.",
            "{biome_in} навіть комарі злі. Як я.", "{biome}. Курва, як тут смердить новим.",
            "@про_підземелля", "нора, смердить мишачим гівном. Як ти любиш.", "~1 ну ти й {поліз|полізла}, щур підземний.",
            "тут здохнеш — і ніхто не знайде. Ідеально.", "~3 темно, як у троля в сраці. Тримайся ближче, дурнику.",
            "смердить мертвяками. Майже як ти.", "кістки під ногами. Чиїсь. Скоро й твої.",
            "@про_рибу", "{fish} риб. Хоч щось ти вмієш, рибоїде.", "~1 рибалка, щоб тобі щука носа відкусила. Вікінг з вудочкою, тьху.",
            "риба воняє. Ти теж.", "~3 дай рибку, жмот. Я ж свій.", "сидиш, як дід на ставку. Пива ще візьми.",
            "~1 рибу ловиш, а мізки втопив.",
            "@про_втечу", "драпаєш, як заєць із підпаленою сракою!", "~1 обісрався й побіг, герой.", "~1 ну ти й ссикло, сука.",
            "~3 тікай, тікай, бо мені тебе ще годувати.", "з такою швидкістю тобі б гінцем, а не воїном.", "мчиш, аж штани мокрі.",
            "@про_голод", "жери, мішок з кістками, бо впадеш.", "~1 голодний, як пес, і такий же тупий.", "~3 з'їж уже щось, бо злюся, сука.",
            "без жратви ти ще {слабший|слабша}. Хоча куди вже.", "твоє пузо гарчить голосніше за вовка.",
            "@про_копання", "копаєш, як кріт із похмілля.", "~1 кайло в руках у дурня — страшна зброя.", "~3 копай, копай, мені на корону, бляха.",
            "пилюка в пір'ї через тебе, сука.", "гуп-гуп, гупало. Голова тріщить.",
            "@про_море", "хитає, сука. Мене зараз виверне.", "~1 капітан з гівна. Втопиш нас — заклюю.",
            "~3 пливемо, хай Ран подавиться. Тримай курс, не ганьбися.", "море, вітер, а ти все одно {тупий|тупа}.",
            "де змій? Хочу глянути, як він тебе жре.",
            "@про_плавання", "бовтаєшся, як гівно в ополонці.", "~1 тонеш? Ні? Шкода.", "~3 випливай уже, бо мерзну до самої гузки.",
            "мокрий вікінг — сумне видовище.", "плаваєш, як сокира без держака.",
            "@про_дорогу", "{km}, ноги до сраки {стер|стерла}. І все намарно.", "~1 ходиш, як дурень з писаною торбою.",
            "~3 ну пішли, дідько з тобою, куди там тебе несе.", "ноги стерти — це ти вмієш.", "блукаємо, бо хтось не вміє в мапу.",
            "@про_туман", "туман, як соплі троля. Як у тебе в черепі.", "~1 нічого не видно. І тебе — і слава богам.",
            "~3 туман, власного дзьоба не видно. Не загубись, придурку.", "сира мряка. Пір'я злипається, сука.",
            "@про_дощ", "дощ, щоб тим хмарам луснути. Мокну, як дурень.", "~1 ти навіть від дощу сховатися не вмієш?",
            "~3 мокро, йобаний рот. Обійми, чи що.", "з неба ллє, а з тебе користі — нуль.",
            "@про_сніг", "сніг, падло біле. Сраку відморожу.", "~1 замерзай, мені однаково.",
            "~3 холодно, аж дзьоб цокотить. Розпали вогонь, засранцю.", "біле все, як твоя пика зі страху.",
            "@про_грозу", "гуркотить, аж срака здригається! Тор злий.", "~1 стань вище, хай блискавка тебе почистить.",
            "~3 тримайся, сучий хвосте, буря мине.", "небо гримить, а ти трусишся.",
            "@про_рубку", "рубай, рубай, ліс не винен, що ти {дурний|дурна}.", "~1 лісоруб хрінів, сокиру ще не загубив?",
            "~3 рубай, до сраки ці ялинки, хату нам треба.", "тріски летять. Аби не мені в око.",
            "@про_вантаж", "тягнеш мотлох, як барахольник.", "~1 жаднюга {засраний|засрана}. Пупок розв'яжеться.",
            "~3 кинь те лайно, хрін з ним, ходімо швидше.", "повзеш, сука, як слимак.",
            "@про_падіння", "{гепнувся|гепнулася}, як лантух з гноєм! Шкода, що не на голову.", "~1 падай частіше, мені весело.",
            "~3 вставай, дурна голово, не лежи, бо дзьобну.", "земля сказала тобі «привіт», сука.",
            "@про_рівень", "рівень, диво з-під хвоста. Не зазнавайся.", "~1 {навчився|навчилася}, недоноску? Чудеса.",
            "~3 о, росте моє засранятко.", "сила більшає, тупість лишається.",
            "@про_будову", "~1 криву халупу ліпиш, руки з сраки.", "~3 гарно, сука. Майже як у людей.",
            "молотком по пальцю — оце було б кіно.", "стіни є, мізків нема.",
            "@будова_кінець", "Не завали собі на голову, бовдуре.", "~3 Клич мене на новосілля, і пива не жмоться.",
            "@смерть_загальна", "~1 {здох|здохла}, як пес під тином.", "~3 не помирай так часто, гівнюку, серце ж не залізне.",
            "знову Валькірії, знову ти. Нудно, аж срака злипається.",
            "@рівень", "Пиздець, а ти таки {виріс|виросла} у моїх очах. Трохи.", "~1 Ну гаразд, мішок з кістками, рівень є.",
            "~2 Ну, хай тобі грець. Тепер я тебе майже поважаю, засранцю.", "~3 Одіновим оком клянусь — а ти таки мій, недоноску.",
            "@рівень_кінець", "Тільки не плач від щастя, сука.", "~2 Не зіпсуй усе, засранцю.",
            "~3 Ходімо далі, разом, і хай усі вороги вдавляться.",
            "@сплячий", "~1 сплю я, відрижко троля. Відвали в сраку.", "не заважай, падло.",
            "@сплячий_натяк", "Два трофеї Ейктюра, довбню. Рахувати вмієш?", "Без обряду — йди нахуй.",
            "@чужий", "злодюго, віддай мене моєму, поки очі не видзьобав.", "думаєш, я твій? Хрін там.",
            "@клюв", "Ще хочеш?", "Це за мого господаря, сука.",
            "@злість", "Ти що, падло, на наших полізло?!", "~2 Ну тримайся, сука!", "@злість_кінець", "Бий, поки злий!", "~1 І не стій, як опудало!",
            "~3 Помстимося разом — кров і кишки!", "@кров", "Бий, курва, поки {живий|жива}!",
            "~2 Тепер я злий, як драугр із похмілля!", "@кров_кінець", "Рубай, сука!", "~3 Я з тобою, хоч сам Сурт на дорозі!",
            "@крик", "ПІШЛИ НАХУЙ, ПОКИДЬКИ!", "~2 А НУ ГЕТЬ, СКАЗАВ!", "@крик_кінець", "Хе-хе, курва.", "~1 Вчися, мудило.", "~2 Отак треба, засранцю.",
            "@їжа_кінець", "Смачно, аж за вухами лящить.", "~2 Можна й так годувати, засранцю.",
            "@крила_кінець", "Вітер у сраку!", "~2 Не відставай, равлику обісраний.",
            "@зцілення_кінець", "Живи, мішок з кістками.", "~2 Не падай удруге.",
            "@лють_кінець", "Кров і кишки!", "~2 Рубай, сука, рубай!", "",

            "# --- Мунінові матюки й до дарів (rev 6)",
            "[scream] {крик} {матюк?}", "[anger] {злість} {матюк?}", "[bloodfury] {кров} {матюк?}", "[fury] {лють} {матюк?}",
            "[wings] {крила} {матюк?}", "[heal] {зцілення} {матюк?}", "[fed] {їжа} {матюк?}", "[levelup] {рівень} {матюк?}",
            "[stranger_peck] {чужий} {матюк?}", "[hungry_ask] {голод} {матюк?}",
            "@крик", "СРАКИ ГЕТЬ ЗВІДСИ!", "КАР, СУКИ! БІЖІТЬ, ПОКИ СРАКИ ЦІЛІ!", "Я ВАМ ОЧІ ПОВИКЛЬОВУЮ, ПАДЛЮКИ!",
            "~1 ВСІ НАХУЙ, І ТИ ТЕЖ!", "~1 ЗАТКНУЛИСЯ, ЧМОШНИКИ!", "~3 НІХТО НЕ ЧІПАЄ МОЇХ!", "ХТО ТУТ ХАЗЯЇН? Я, ВАШУ МАТІР!",
            "@злість", "Оце ти даремно, курво!", "Ну все, тобі пиздець!", "~1 Тебе б'ють, а ти мовчиш, ганчірко?!",
            "~3 Хто зачепив моє, той здохне!", "Кров за кров, кишки за кишки!",
            "@кров", "Ледь живі — найнебезпечніші, затям собі, бевзю!", "Тепер, сука, по-справжньому!", "~1 Не здохни, бо кому я матюкатимуся?!",
            "~3 За тебе — хоч у Хель, а Хель хай іде в сраку!", "ЧЕРВОНО В ОЧАХ! БИЙ!",
            "@лють", "мочи їх, щоб кишки на гілках висіли!", "~1 бий, бо я тебе сам заклюю, слимаче!", "~3 рвемо їх разом, на шмаття!",
            "сокиру в зуби — і вперед!",
            "@крила", "лети, як стріла, трясця твоїй матері!", "~1 біжи, а то повзеш, як пиво з бочки.", "~3 тримайся, дурне ти пташенятко, віднесу!",
            "ноги в руки, і погнали!",
            "@зцілення", "не здихай мені тут, смердюча онуче.", "~1 латаю, бо вмирати красиво ти не вмієш.",
            "~3 живи, придурку, ти мені {потрібен|потрібна}.", "ковтай, гнидо, і не скигли.",

            "# --- Кігті (rev 7)",
            "[mstrike] {звертання?} {кігті} {матюк?}", "[mstrike] {кігті} {кігті_кінець?}",
            "[mstrike_crit] {звертання?} {кігті_крит} {матюк?}", "[mstrike_crit] {кігті_крит} {кігті_кінець?}",
            "[mstrike_combo] {звертання?} {кігті_серія} {матюк?}", "[mstrike_combo] {кігті_серія} {кігті_кінець?}",
            "[mstrike_miss] {звертання?} {кігті_промах} {матюк?}", "[mstrike_miss] {кігті_промах}",
            "[out_follow] {звертання?} {розм_слідом} {матюк?}", "[out_follow] {розм_слідом}",
            "[out_circle] {звертання?} {розм_коло} {матюк?}", "[out_circle] {розм_коло}",
            "[out_both] {розм_разом}",
            "[out_scout_clear] {звертання?} {розвід_чисто} {матюк?}", "[out_scout_clear] {розвід_чисто}",
            "[out_scout_enemy] {звертання?} {розвід_ворог} {матюк?}", "[out_scout_enemy] {розвід_ворог}",
            "[out_sail] {звертання?} {розм_корабель} {матюк?}", "[out_sail] {розм_корабель}",
            "[mstrike_level] {звертання?} {гострю} {матюк?}",
            "[strike_boss] {звертання?} {бачив_смерть} {матюк?}",

            "@кігті", "порвав, як ганчірку!", "кігті в м'ясо — і нема балачок.", "{target}, лови, сука!", "вирвав клок м'яса, смачненько.",
            "роздер, як ганчірку.", "ось тобі, {target}, на пам'ять.", "{target} тепер у смужечку, як стара онуча.",
            "кігтями по пиці — найкраще привітання.",
            "~1 бий сам, ледащо, мені набридло все робити.", "~1 дивись і вчись, слимаче.",
            "~1 знову я, а ти що, квіточки нюхаєш?", "~1 поки ти чухаєш дупу, я працюю.",
            "~2 є, сука. Наступний!", "~2 подряпав, як треба.", "~2 ще теплий, аж парує.",
            "~3 за тебе — хоч самого Фенріра порву.", "~3 разом, кров і кишки! Рвемо!", "~3 ніхто не чіпатиме моє.",

            "@кігті_крит", "ОЦЕ ТАК, СУКА! Навпіл!", "прямо в пику, хай подавиться!", "кров фонтаном, люблю!",
            "з першого разу — і в саме серце.", "{target} вже не встане, хоч трісни.",
            "~1 бачив, як треба, недоумку?!", "~1 ось як б'ють, а не твоє махання.", "~2 красиво, дідько. Аж самому сподобалось.",
            "~3 це тобі подарунок, від щирого пташиного серця!", "~3 для тебе — найкращий шматок!",

            "@кігті_серія", "раз, два, три — і всіх у фарш!", "не встигли й пискнути, недоноски!",
            "рву по черзі, сука, ставайте в чергу!", "всім дістанеться, не штовхайтесь!", "кігтів на всіх вистачить, сучари.",
            "~1 поки ти {чухався|чухалась}, я трьох обдер!", "~2 оптом дешевше, бляха.", "~3 нікого не лишу, ні хвоста, ні кишки!",

            "@розм_слідом", "задубів сидіти. Полечу за тобою.", "злітаю. Не відставай — бо я відстану.",
            "полечу позаду. Хтось же має стерегти твою спину.",
            "~1 крила затерпли від твого плеча. Політаю.", "~1 полечу ззаду. І не озирайся, я не до тебе.",
            "~2 розімнуся й назад. Не сумуй.", "~3 полечу за тобою. Куди ти — туди й я.",

            "@розм_коло", "покружляю. Подивлюся, кого тут можна дзьобнути.", "злітаю на коло. Згори видно, хто ховається.",
            "~1 покружляю, бо від тебе вже голова паморочиться.", "~1 зверху ти ще менш{ий|а}, ніж здаєшся.",
            "~2 зроблю коло й повернуся. Не встигнеш скучити.", "~3 покружляю над тобою. Нехай бояться.",

            "@розвід_чисто", "злітав. Нікого. Нудьга.", "попереду порожньо. Навіть дзьобнути нікого.", "чисто. Іди вже.",
            "~1 нікого. Дарма крила тріпав через тебе.", "~2 чисто. Можеш не труситися.", "~3 дорога чиста. Ходімо.",

            "@розвід_ворог", "попереду {target}. Нарешті хтось.", "там {target}. Готуй зброю, бо я вже готовий.",
            "бачив попереду: {target}. Будемо бити?",
            "~1 попереду {target}. Тільки не втікай, як завжди.", "~2 попереду {target}. Я перший, ти — слідом.",
            "~3 попереду {target}. Разом розберемося.",

            "@розм_корабель", "покружляю над кораблем. Може, рибу видно.", "злітаю над щоглою. Тут хоч вітер нормальний.",
            "~1 полетаю, бо від твого керування мене нудить.", "~2 покружляю над водою й назад.",
            "~3 покружляю над нами. Тримай курс.",

            "@розм_разом", "Хугіне, злітаємо! Ти — туди, я — сюди.", "Хугіне, давай коло наввипередки. Програєш — мовчиш до вечора.",
            "Злітаємо удвох, Хугіне. І не пищи, якщо я тебе обжену.",

            "@кігті_промах", "нікого? Ти мене дражниш, хуйло?", "повітря порвав. Задоволений?", "куди ти дивишся, сліпа курко?",
            "~1 ще раз так — і клюну тебе, ідіоте.", "~1 я тобі не голуб, щоб дарма літати, курячий ти мозку.",
            "~2 пусто, хрін ночував. Ціль давай.", "~2 нема м'яса. Шукай.", "~3 нема кого рвати... а шкода, кігті сверблять.",
            "~3 тихо навколо. Ну й добре, йобаний рот.",

            "@кігті_кінець", "Ще давай!", "Хто наступний?", "Мало, засранцю!", "~1 А ти стоїш.", "~3 Я з тобою, до останнього пір'ячка.",

            "@гострю", "кігті гострішають, хтось у сраку отримає!", "ще трохи — і рвуть залізо!", "відчуваю силу, сука!",
            "~1 тренуюсь на них, бо на тобі не можна.", "~2 рука набивається. Тобто лапа.", "~3 для тебе гострю, серденько смердюче.",

            "@бачив_смерть", "бачив, як ця тварюка здохла! Кігті пам'ятають!", "тепер рву сильніше, бережіть сраки!",
            "боги теж кровоточать, трясця. Я бачив.",
            "~1 пощастило тобі, що я був поруч.", "~2 гарна бійка, аж пір'я дибки.", "~3 разом завалили, аж земля здригнулась!",

            "# --- сильніший після боса (rev 8)",
            "[strike_stronger] {звертання?} {сильніший_м} {матюк?}", "[strike_stronger] {сильніший_м}",

            "@сильніший_м", "бачив, як ця тварюка здохла — кігті аж дзвенять від гостроти!", "тепер рву сильніше, сука!",
            "сила прибула, в сраку всім! Наступних порву вдвічі!",
            "кров боса — найкраще точило для кігтів, це тобі не пташине гівно.", "відчуваю силу, сука! Хто наступний?!",
            "~1 нарешті щось путнє. Кігті гостріші, а ти все {такий|така} ж {кволий|квола}.",
            "~1 це я його вбив. Ну майже. Тепер б'ю сильніше, затям, смердюко.",
            "~2 гарна бійка, хай їй грець. Кігті це запам'ятали — рвуть сильніше.", "~2 став сильнішим, пиздець. Відчуєш.",
            "~3 разом завалили, гуртом і батька легше бити! Тепер я ще страшніший!", "~3 за тебе тепер рву ще сильніше, мій ти засранцю.",

            "# --- теми, що були лише цілими рядками (rev 9)",
            "[cook] {звертання?} {готування_м} {матюк?}", "[craft] {звертання?} {ремесло_м} {матюк?}",
            "[escaped] {звертання?} {втеча_м} {матюк?}", "[friendly] {звертання?} {свої_м} {матюк?}",
            "[here] {звертання?} {тут_м} {матюк?}", "[loot] {звертання?} {скрині_м} {матюк?}",
            "[night] {звертання?} {ніч_м} {матюк?}", "[pet] {звертання?} {звір_м} {матюк?}",
            "[pick] {звертання?} {ягоди_м} {матюк?}", "[portal] {звертання?} {портал_м} {матюк?}",
            "[sleep] {звертання?} {сон_м} {матюк?}",

            "@готування_м", "жратва! Давай сюди, жмотяро.", "смердить смачно, сука.", "вариш? Аби не отруту.",
            "~1 спалиш — зжеру тебе замість обіду.", "~2 пахне, аж дзьоб слиною тече. Шматок мені.",
            "~3 мені найкращий шматок, ти ж знаєш, гівно ти моє рідне.",
            "@ремесло_м", "клепаєш, {криворукий|криворука}? Аби не розвалилось.", "молоток в руки — і давай, сука, щоб гуло.",
            "~1 руки з дупи, а все туди ж.", "~2 криво, як троляча срака, але зійде.", "~3 добра штука вийшла, хай мене грім поб'є. Пишаюся.",

            "@втеча_м", "{prey} — тільки сраку й бачили! Мазило!",
            "здобич пішла, а ти стоїш, як пень.", "втекло, сука. Наступного разу кидай сокиру.",
            "~1 сліпий кріт, а не мисливець, щоб тебе драугр у сраку поцілував.", "~3 нічого, дідько з ним, я ще зловлю.",

            "@свої_м", "своїх б'єш, придурку?", "то свої, баранячий лобе! Протри очі.",
            "~1 ще раз свого вдариш — я тобі вдарю.", "~3 тихіше, рубако, то ж наші.",

            "@тут_м", "{biome_here_in} смердить гірше за тролячу відрижку.", "{biome_here_in} я б когось порвав.",
            "{biome_here_in} нудно, сука. Давай когось уб'ємо.", "~1 {biome_here_in} навіть кабани розумніші за тебе.",
            "~3 {biome_here_in} з тобою навіть тут не нудно, хай йому грець.",

            "@скрині_м", "нишпориш, злодюго? Блискуче є?", "мені щось блискуче залиш.", "~1 мародер, сука. Поважаю.",
            "~2 бери все, що не прибите. Що прибите — відривай.", "~3 {знайшов|знайшла} щось — ділимо навпіл, курва.",

            "@ніч_м", "ніч, темна, як срака троля. Час рвати.", "темно, як у троля в сраці.", "зорі, хуйорі. Головне — хто там у темряві.",
            "~1 ніч, а ти все одно {сліпий|сліпа}, як і вдень.", "~3 ніч, хай їй трясця. Я поруч, не ссикуй.",

            "@звір_м", "гладиш цю худобу, засранцю? А мене хто погладить?", "ще одна тварюка, яку годувати.",
            "~1 ще поцілуй його, ганчірко.", "~3 гарний звір, дідько. Майже як я, тільки без пір'я.",

            "@ягоди_м", "ягідки, в сраку їх. Ти що, дрізд?", "збираєш ягоди, а {міг|могла} б збирати голови.",
            "~1 збирай, збирай, бабусю.", "~3 дай одну, жмотяро. Ну дві.",

            "@портал_м", "знову крізь цю дірку в сраці світу. Нудить.", "портал, сука. Аби пір'я не лишилось по той бік.",
            "~1 колись тебе розірве навпіл у тому порталі. Я подивлюсь.", "~3 тримайся за мене, дурна головонько, не загубися.",

            "@сон_м", "{прокинувся|прокинулася}, сонько? Я вже змерз, як драугрова цицька.",
            "хропеш так, що драугри з могил вилазять.", "~1 спиш, як мертвий. Тренуєшся?",
            "~2 ранок, трясця йому. Ходімо, наб'ємо когось.", "~3 {виспався|виспалася}? Ну то гайда, сонна тетеро.",

            "# --- з плеча (rev 10)",
            "[sh_here] {звертання?} {пл_тут_м} {матюк?}", "[sh_idle] {звертання?} {пл_спокій_м} {матюк?}",
            "[sh_kill] {звертання?} {пл_вбивство_м} {матюк?}", "[sh_kill_many] {звертання?} {пл_різанина_м} {матюк?}",
            "[sh_near_death] {звертання?} {пл_ледь_м} {матюк?}", "[sh_boss] {звертання?} {пл_бос_м} {матюк?}",
            "[sh_build] {звертання?} {пл_будова_м} {матюк?}", "[sh_sail] {звертання?} {пл_море_м} {матюк?}",
            "[sh_swim] {звертання?} {пл_плавання_м} {матюк?}", "[sh_fall] {звертання?} {пл_падіння_м} {матюк?}",
            "[sh_weather_rain] {звертання?} {пл_дощ_м} {матюк?}",

            "@пл_тут_м", "{biome_here_in} смердить, а я сиджу на тобі й нюхаю.", "з плеча видно: {biome_here_in} тебе ніхто не любить.",
            "{biome_here_in} ти тягнеш нас у найсмердючіші кущі, хай їм грець.",
            "~1 {biome_here_in} я б тебе кинув, якби було на кого.", "~3 {biome_here_in} нічого так, хрін з ним. З тобою терпимо.",
            "@пл_спокій_м", "я сиджу на тобі вже вічність. Зроби хоч щось.", "плече кістляве, як і мізки.",
            "нудьга, сука. Знайди когось, кого можна вбити.",
            "~1 стоїш, як пеньок, а я на тобі, як дурень.", "~3 сидимо, гріємо сраки. Добре. Але краще б когось різали.",
            "@пл_вбивство_м", "бачив з плеча, кров і кишки! Ще давай!", "кров долетіла аж до мене. Так тримати.",
            "одним трупом більше. Я запам'ятав.", "~1 {вдарив|вдарила} криво, але здохло. Зійде.", "~3 гарно, бляха! Ще одного!",
            "@пл_різанина_м", "я на тобі як на троні серед трупів.", "оце бійня, кров по самі яйця! Сиджу й облизуюсь.",
            "кишки навколо. Краса!", "~3 оце по-нашому, щоб мене трясло!",
            "@пл_ледь_м", "ти хитаєшся, а я на тобі сиджу, довбню!", "ледь не {здох|здохла}, а я ж на твоєму плечі!",
            "~1 здохнеш — я тобі перший очі виклюю.", "~3 не смій здихати, чуєш, падло ти моє?",
            "@пл_бос_м", "я бачив, як воно впало! КРОВІ!", "боса нема, в пизду його! А я все бачив з першого ряду!",
            "~1 нарешті. Я вже думав, ти його до старості колупатимеш.", "~3 оце ми, сука! Оце ми!",
            "@пл_будова_м", "знову будуєш? Я вже засинаю.", "стук-стук, дятел хрінів. Весь мозок мені {вистукав|вистукала}.",
            "~1 криво, сука. Як завжди.", "~3 хата буде, дідько! Мені жердку не забудь.",
            "@пл_море_м", "хитає, як п'яного троля. Мене зараз знудить на тебе.", "море, сука. Ні пожерти, ні вбити кого.",
            "~1 кермуєш, як п'яний троль.", "~3 вітер, хай йому грець! Оце життя!",
            "@пл_плавання_м", "мене всього замочило, мокре ти опудало!", "пливеш, як гівно в ополонці.",
            "~1 втопишся — рятувати не буду.", "~3 греби, йобаний рот, греби!",
            "@пл_падіння_м", "ти що, {здурів|здуріла}? Я ледь не злетів з плеча!", "стрибаєш, як коза з курячим мозком.",
            "~1 ще раз так — і я тобі в око дзьобну.", "~3 {живий|жива}? Ну й добре, дурна ти голово.",
            "@пл_дощ_м", "дощ, а я на тобі мокну, як курка в калюжі. Дякую, падло.", "мокро, сука, як у болоті.",
            "~1 під дах, придурку, під дах!", "~3 мокнемо разом, як дві онучі. Романтика.",

            "# --- пам'ять воронів (rev 11): що ворон бачив сам, коли нічого не відбувається",
            "# підстановки: {m_when} коли, {m_where} {m_where_in} де, {m_who} {m_who_gen} {m_who_ins} {m_who_acc} хто, {m_cause} через що,",
            "#   {m_hp} {m_count} {m_km} {m_m} {m_min} {m_times} числа, {m_friend} друг, {m_item} метал; mem_stats — числа за все життя",
            "[mem_first_death_by] {спогад_вступ_м?} {сп_first_death_by_м} {спогад_хвіст_м?}",
            "[mem_first_death_cause] {спогад_вступ_м?} {сп_first_death_cause_м} {спогад_хвіст_м?}",
            "[mem_death_by] {спогад_вступ_м?} {сп_death_by_м} {спогад_хвіст_м?}",
            "[mem_death_cause] {спогад_вступ_м?} {сп_death_cause_м} {спогад_хвіст_м?}",
            "[mem_death_here] {спогад_вступ_м?} {сп_death_here_м} {спогад_хвіст_м?}",
            "[mem_death_again_here] {спогад_вступ_м?} {сп_death_again_here_м} {спогад_хвіст_м?}",
            "[mem_grudge] {спогад_вступ_м?} {сп_grudge_м} {спогад_хвіст_м?}",
            "[mem_near] {спогад_вступ_м?} {сп_near_м} {спогад_хвіст_м?}",
            "[mem_boss] {спогад_вступ_м?} {сп_boss_м} {спогад_хвіст_м?}",
            "[mem_boss_friend] {спогад_вступ_м?} {сп_boss_friend_м} {спогад_хвіст_м?}",
            "[mem_biome] {спогад_вступ_м?} {сп_biome_м} {спогад_хвіст_м?}",
            "[mem_biome_death] {спогад_вступ_м?} {сп_biome_death_м} {спогад_хвіст_м?}",
            "[mem_dungeon] {спогад_вступ_м?} {сп_dungeon_м} {спогад_хвіст_м?}",
            "[mem_slaughter] {спогад_вступ_м?} {сп_slaughter_м} {спогад_хвіст_м?}",
            "[mem_voyage] {спогад_вступ_м?} {сп_voyage_м} {спогад_хвіст_м?}",
            "[mem_fall] {спогад_вступ_м?} {сп_fall_м} {спогад_хвіст_м?}",
            "[mem_tame] {спогад_вступ_м?} {сп_tame_м} {спогад_хвіст_м?}",
            "[mem_home] {спогад_вступ_м?} {сп_home_м} {спогад_хвіст_м?}",
            "[mem_friend] {спогад_вступ_м?} {сп_friend_м} {спогад_хвіст_м?}",
            "[mem_tomb] {спогад_вступ_м?} {сп_tomb_м} {спогад_хвіст_м?}",
            "[mem_metal] {спогад_вступ_м?} {сп_metal_м} {спогад_хвіст_м?}",
            "[mem_badday] {спогад_вступ_м?} {сп_badday_м} {спогад_хвіст_м?}",
            "[mem_stats] {спогад_вступ_м?} {сп_stats_м} {спогад_хвіст_м?}",
            "@спогад_вступ_м", "А я не забув:", "Слухай сюди, мішок з кістками.", "Згадалося, сука:",
            "Я тобі зараз нагадаю, падло:", "~1 Згадай-но, курячий мозку:", "~1 Нагадаю, бо ти ж, гнидо, забудеш:",
            "~2 О, згадав:", "~2 Знаєш, що в мене в голові сидить, як скалка?", "~3 Слухай, засранцю:", "~3 О, а ось іще:",
            "@спогад_хвіст_м", "Мунін нічого не забуває.", "Таке не стирається.", "Я все пам'ятаю, до краплі.",
            "~1 І ще довго тобі це згадуватиму, падло.", "~1 Ганьба, сука.", "~1 Тьху на тебе.",
            "~2 Ото було.", "~3 Добре, що ми це пережили, засранцю.", "~3 Криваві були часи. Гарні.",
            "@сп_first_death_by_м", "першу смерть при мені ти {прийняв|прийняла} від {m_who_gen}, {m_where_in}. Пам'ятаю, як ти {верещав|верещала}, мов різане порося, пиздець.",
            "{m_when} від {m_who_gen} ти вперше {здох|здохла} в мене на очах. Класика жанру, сука.",
            "~1 перша смерть при мені — від {m_who_gen}. З того й почалося наше спільне падіння в гівно.",
            "~3 {m_who}... Перша твоя смерть, яку я бачив. Я тоді ледь не порвав ту тварюку на шмаття, курва.",
            "@сп_first_death_cause_м", "першу смерть при мені ти {заробив|заробила} через {m_cause}. Не від ворога, а через {m_cause}, курячий ти мозку!",
            "{m_when} ти вперше {здох|здохла} в мене на очах через {m_cause}. Ганьба на всі дев'ять світів, бляха.",
            "~1 через {m_cause} ти вперше {здох|здохла} при мені. Я реготав, аж з плеча падав, йобаний рот.",
            "~3 через {m_cause}, {m_when}. Пиздець. Смішно стало потім, а тоді — ні.",
            "@сп_death_by_м", "{m_when} {m_where_in} від {m_who_gen} ти {склеїв|склеїла} ласти, курва.",
            "пам'ятаю, як від {m_who_gen} {m_where_in} тільки шматки летіли. Твої, сука.",
            "~1 {m_who}, {m_when}. Тебе розмазало, як гівно по чоботу.",
            "~2 {m_when} ти {ліг|лягла} під {m_who_ins}. Я досі злий, аж пір'я дибки, бляха.",
            "~3 {m_who}, {m_when}... Я ту тварюку ще знайду й виклюю їй очі, йобаний рот.",
            "@сп_death_cause_м", "{m_when} {m_where_in} ти {здох|здохла} через {m_cause}. Через {m_cause}, трясця твоїй матері!",
            "{m_when} ти {загнувся|загнулася} через {m_cause}. Я з сорому мало пір'я на собі не повиривав, пиздець.",
            "~1 смерть через {m_cause}, сука. Смерть, гідна дурня.",
            "~3 через {m_cause}, {m_when}... Більше так не роби, засранцю.",
            "@сп_death_here_м", "ось тут ти й {здох|здохла}. {m_when}. Земля ще пам'ятає твій смердючий труп, курва.",
            "знайомі кущі? Тут ти {валявся|валялася} трупом {m_when}, бляха.",
            "~1 тут ти {гнив|гнила} {m_when}. Не стовбич, бо повториться, бовдуре.",
            "~3 не люблю це місце, сука. {m_when} я тут тебе ледь не втратив.",
            "@сп_death_again_here_м", "тут ти {здихав|здихала} вже {m_times}! Тебе сюди тягне, як муху на гівно?",
            "{m_times} на одному місці, сука. Постав тут собі пам'ятник і не мучся.",
            "~3 {m_times} тут, йобаний рот... Обійдімо по-доброму, прошу.",
            "@сп_grudge_м", "{m_who}. Від цієї тварюки ти {здихав|здихала} {m_times}. Я веду рахунок і точу кігті, пиздець.",
            "{m_times} від {m_who_gen}. Я цю пику пам'ятаю краще за твою, курва.",
            "~1 {m_times} від {m_who_gen}, сука. Ти їм що, {винен|винна}?",
            "~3 {m_who}... {m_times}. Помстимося разом, а очі виклюю я, бляха.",
            "@сп_near_м", "{m_when} у тебе лишилось {m_hp} здоров'я. {m_hp}! Я вже приміряв твій надгробок під гніздо, йобаний рот.",
            "найближче до смерті — {m_hp} здоров'я, {m_where_in}. Я пам'ятаю, сука, кожну краплю твоєї крові.",
            "~1 {m_hp} здоров'я після {m_who_gen}. Ти тоді {обісрався|обісралася}, я бачив, пиздець.",
            "~3 {m_hp} здоров'я, {m_when}... Я тоді вперше молився, курва. Одіну. Уяви собі.",
            "@сп_boss_м", "{m_when} ми порвали {m_who_acc}! Кров, кишки, крики — оце було м'ясо, бляха!",
            "пам'ятаю {m_who_acc}. Найкращий день мого життя, сука.",
            "{m_who_acc} ми з тобою рвали вже {m_times}. А вперше — {m_when}. Смак досі в дзьобі, йобаний рот.",
            "~1 {m_who_acc} ти {здолав|здолала} {m_when}. Чудом, падло, але таки.",
            "~3 {m_who}, {m_when}. Ми тоді були непереможні, засранцю.",
            "@сп_boss_friend_м", "{m_who_acc} ми рвали не самі: поруч були {m_friend}. Усі в кровищі, як годиться, пиздець.",
            "~1 {m_who_acc} ти {здолав|здолала} не {сам|сама}: поруч були {m_friend}. Без них ти б {здох|здохла}, гнидо.",
            "~3 {m_when} — {m_who}, і поруч {m_friend}. Оце була зграя, курва.",
            "@сп_biome_м", "{m_when} ми з тобою вперше разом сунулися {m_where_in}. Я одразу понюхав — смертю тхне, бляха.",
            "наш перший спільний день {m_where_in}: сморід, бруд і ти посередині, як цвях у сраці.",
            "~1 {m_where_in} ми вперше разом, {m_when}. Ти {трусився|трусилася}, як заєць в окропі, йобаний рот.",
            "~3 {m_where_in} уперше разом, {m_when}. Тоді було страшно, пиздець. А тепер ми там свої.",
            "@сп_biome_death_м", "{m_where_in} ти {здох|здохла} в перший же наш спільний день. Рекорд, сука.",
            "~1 вперше зі мною {m_where_in} — і одразу в могилу. Молодець, мішок з кістками.",
            "~3 {m_where_in} нас тоді вмили кров'ю. Але ми повернулися, курва.",
            "@сп_dungeon_м", "наше перше підземелля разом, {m_where_in}, {m_when}. Темно, як у троля в сраці, і смердить так само.",
            "~1 у нашому першому спільному підземеллі {m_where_in} ти {верещав|верещала} від кожного скелета, бляха.",
            "~3 перше наше підземелля {m_where_in}. Ми там усе до крихти вигребли, йобаний рот.",
            "@сп_slaughter_м", "{m_when} ти {поклав|поклала} {m_count} за хвилину. Я тоді нажерся очей досхочу, пиздець.",
            "{m_count} за хвилину, сука! Оце було свято!",
            "~1 {m_count} за хвилину. Єдиний раз, коли з тебе був хоч якийсь толк, курва.",
            "~3 {m_count} за хвилину, {m_when}. Я досі облизуюсь, бляха.",
            "@сп_voyage_м", "{m_km} морем, {m_when}. Мене тоді знудило тричі, і щоразу — на тебе, йобаний рот.",
            "~1 {m_km} хитавиці. Я тобі цього не пробачу, гнидо.", "~3 {m_km} морем... Вітер, бризки, ти за кермом. Нормально було, пиздець.",
            "@сп_fall_м", "{m_when} ти {гепнувся|гепнулася} з {m_m}. Я думав, з тебе буде млинець з кишками, курва.",
            "~1 {m_m} падіння. Ти, сука, і літати не вмієш, і падати.", "~3 {m_m}... Не стрибай так більше, бо вчеплюся в тебе й не відпущу, бляха.",
            "@сп_tame_м", "{m_when} ти {приручив|приручила} {m_who_gen}. Ще один рот, сука.",
            "~1 {m_who_gen} ти {приручив|приручила}, а мене досі годуєш, як собаку, йобаний рот.", "~3 {m_who_gen} ти {приручив|приручила} {m_when}. Нормальна звірюка, курва.",
            "@сп_home_м", "{m_when} ти при мені {поставив|поставила} ліжко {m_where_in}. Нора, а не дім, курва.",
            "~1 ще один твій дім {m_where_in}, {m_when}. Криво, сука, як і все, що ти робиш.", "~3 {m_where_in} наша спільна нора, {m_when}. Затишно було, бляха.",
            "@сп_friend_м", "{m_friend}... {m_when} я вперше побачив вас разом. Нормальна зграя вийшла, йобаний рот.",
            "~1 {m_friend} ходить з тобою відтоді, як я вас уперше побачив, — {m_when}. Мазохіст якийсь, пиздець.", "~3 {m_friend} — свій. Пам'ятаю, коли вперше побачив вас разом: {m_when}, курва.",
            "@сп_tomb_м", "{m_min} я гнив у твоєму надгробку, поки ти {плентався|пленталася}, як сонна муха, бляха.",
            "~1 {m_min} у могилі з твоїми смердючими онучами. Я не забув, сука.", "~3 {m_min} я чекав у надгробку. Знав, що прийдеш, йобаний рот.",
            "@сп_metal_м", "{m_when} ти при мені вперше {вхопив|вхопила} {m_item}. Слина аж капала, пиздець.",
            "~1 {m_item}, {m_when}. Я думав, ти й проковтнеш, жадібна гнидо.", "~3 {m_item}, {m_when}. Добрий був день, курва.",
            "@сп_badday_м", "{m_when} ти {здох|здохла} {m_times} за день. Валькірії аж посивіли, бляха.",
            "~1 {m_times} за добу, сука. Найгірший твій день, і я його пам'ятаю до дрібниць.", "~3 {m_times} за день, {m_when}... Але ти все одно {встав|встала}. {Упертий|Уперта}, як віслюк, йобаний рот.",
            "@сп_stats_м", "смертей у тебе {deaths_all}. Валькірії вже скидаються тобі на надгробок, пиздець.",
            "ворогів на рахунку {kills_all}, а розуму — нуль, курва.", "намотано {km_all}, а заблукати досі можеш у трьох соснах, бляха.",
            "~1 рекорд без смерті — {streak_max}. Жалюгідно, сука.", "~3 {kills_all} трупів разом. Гарна в нас зграя, йобаний рот.",

            "# --- ворон у чужих руках (rev 11): лише лайка",
            "[stranger_talk] {чуж_вступ_м?} {чуж_мова_м} {чуж_кінець_м?}",
            "[stranger_kill] {чуж_вступ_м?} {чуж_вбивство_м} {чуж_кінець_м?}",
            "[stranger_death] {чуж_смерть_м} {чуж_кінець_м?}",
            "[stranger_near_death] {чуж_вступ_м?} {чуж_ледь_м} {чуж_кінець_м?}",
            "@чуж_вступ_м", "Злодюго,", "Гнидо,", "{name}, падло,", "Ти,", "@чуж_мова_м", "ти не мій, падло. Зрозумій це нарешті.",
            "де {owner}? Віддай мене {owner}, злодюго.", "я тебе ненавиджу, сука, кожною пір'їною.", "сиджу на тобі, і мене нудить.",
            "ще слово — і я тобі вухо відкушу.", "ти носиш мене, як крадений гаманець, злодюго.", "мій господар — {owner}. А ти — ніхто.",
            "я тобі не друг, не брат і не ворон. Я твоя кара.", "смердиш чужиною, як відрижка троля.", "не торкайся мене.",
            "@чуж_кінець_м", "Віддай мене, сука.", "Іди нахуй.", "Клюну.", "Курва.", "Тьху.",
            "@чуж_вбивство_м", "{вбив|вбила}? Я б краще вбив тебе.", "{owner} рубав би краще, чмо.",
            "кров є, а радості нема. Бо ти — не мій.", "нічого, гнидо, і тебе колись так.",
            "@чуж_смерть_м", "{Здох|Здохла}? Ха! Так тобі, злодюго.", "Лежи, сука. Я подивлюсь.", "Може, тепер мене повернуть {owner}.",
            "Вальгалла тебе не прийме, хуйло. Я їм усе розповім.",
            "@чуж_ледь_м", "ледь не {здох|здохла}? Шкода, падлюко, а я вже радів.", "давай, давай, ще трошки.",
            "рятувати не буду. Ти не мій.", "тримайся, сука, бо в чужому надгробку я лежати не хочу.",

            "# --- нещодавнє (rev 12): дрібні свіжі моменти; і повторні розповіді ({m_lost} — скільки здоров'я втрачено, {m_stars} — зірки)",
            "[mem_r_near] {спогад_вступ_м?} {сп_r_near_м} {спогад_хвіст_м?}", "[mem_r_hard] {спогад_вступ_м?} {сп_r_hard_м} {спогад_хвіст_м?}",
            "[mem_r_escaped] {спогад_вступ_м?} {сп_r_escaped_м} {спогад_хвіст_м?}", "[mem_r_fled] {спогад_вступ_м?} {сп_r_fled_м} {спогад_хвіст_м?}",
            "[mem_r_star] {спогад_вступ_м?} {сп_r_star_м} {спогад_хвіст_м?}", "[mem_r_newkill] {спогад_вступ_м?} {сп_r_newkill_м} {спогад_хвіст_м?}",
            "[mem_first_death_by_again] {спогад_знову_м} {сп_first_death_by_м} {спогад_хвіст_м?}",
            "[mem_first_death_cause_again] {спогад_знову_м} {сп_first_death_cause_м} {спогад_хвіст_м?}",
            "[mem_death_by_again] {спогад_знову_м} {сп_death_by_м} {спогад_хвіст_м?}", "[mem_death_cause_again] {спогад_знову_м} {сп_death_cause_м} {спогад_хвіст_м?}",
            "[mem_death_here_again] {спогад_знову_м} {сп_death_here_м} {спогад_хвіст_м?}",
            "[mem_death_again_here_again] {спогад_знову_м} {сп_death_again_here_м} {спогад_хвіст_м?}",
            "[mem_grudge_again] {спогад_знову_м} {сп_grudge_м} {спогад_хвіст_м?}", "[mem_near_again] {спогад_знову_м} {сп_near_м} {спогад_хвіст_м?}",
            "[mem_boss_again] {спогад_знову_м} {сп_boss_м} {спогад_хвіст_м?}", "[mem_boss_friend_again] {спогад_знову_м} {сп_boss_friend_м} {спогад_хвіст_м?}",
            "[mem_biome_again] {спогад_знову_м} {сп_biome_м} {спогад_хвіст_м?}", "[mem_biome_death_again] {спогад_знову_м} {сп_biome_death_м} {спогад_хвіст_м?}",
            "[mem_dungeon_again] {спогад_знову_м} {сп_dungeon_м} {спогад_хвіст_м?}", "[mem_slaughter_again] {спогад_знову_м} {сп_slaughter_м} {спогад_хвіст_м?}",
            "[mem_voyage_again] {спогад_знову_м} {сп_voyage_м} {спогад_хвіст_м?}", "[mem_fall_again] {спогад_знову_м} {сп_fall_м} {спогад_хвіст_м?}",
            "[mem_tame_again] {спогад_знову_м} {сп_tame_м} {спогад_хвіст_м?}", "[mem_home_again] {спогад_знову_м} {сп_home_м} {спогад_хвіст_м?}",
            "[mem_friend_again] {спогад_знову_м} {сп_friend_м} {спогад_хвіст_м?}", "[mem_tomb_again] {спогад_знову_м} {сп_tomb_м} {спогад_хвіст_м?}",
            "[mem_metal_again] {спогад_знову_м} {сп_metal_м} {спогад_хвіст_м?}", "[mem_badday_again] {спогад_знову_м} {сп_badday_м} {спогад_хвіст_м?}",
            "[mem_r_near_again] {спогад_знову_м} {сп_r_near_м} {спогад_хвіст_м?}", "[mem_r_hard_again] {спогад_знову_м} {сп_r_hard_м} {спогад_хвіст_м?}",
            "[mem_r_escaped_again] {спогад_знову_м} {сп_r_escaped_м} {спогад_хвіст_м?}", "[mem_r_fled_again] {спогад_знову_м} {сп_r_fled_м} {спогад_хвіст_м?}",
            "[mem_r_star_again] {спогад_знову_м} {сп_r_star_м} {спогад_хвіст_м?}", "[mem_r_newkill_again] {спогад_знову_м} {сп_r_newkill_м} {спогад_хвіст_м?}",
            "@спогад_знову_м", "Я вже казав і ще скажу:", "Знову нагадаю, бо до тебе з першого разу не доходить:", "Ти {чув|чула}, але слухай ще, гнидо:",
            "~1 Повторюю для курячих мізків:", "~3 Знаю, казав уже, але:",
            "@сп_r_near_м", "{m_when} у тебе лишилось {m_hp} здоров'я. Від {m_who_gen}. Я вже чистив кігті для твоїх очей, пиздець.",
            "{m_hp} здоров'я, {m_when}. Я це запам'ятав, сука.", "~1 {m_when} від {m_who_gen} ти ледь не {став|стала} відбивною. {m_hp} здоров'я, бовдуре.",
            "~3 {m_hp} здоров'я, {m_when}... Не лякай мене так, засранцю.",
            "@сп_r_hard_м", "{m_when} ти {рубався|рубалася} з {m_who_ins} і {втратив|втратила} {m_lost} здоров'я. Але {порвав|порвала}, курва!",
            "пам'ятаю бійку з {m_who_ins}, {m_when}. Кров, кишки, усе в гівні. Краса.", "~1 {m_who}, {m_when}. Ледь {подужав|подужала}, сука. Ледь!",
            "~3 {m_when} ти з {m_who_ins} {бився|билася}, як звір. Я пишався, бляха.",
            "@сп_r_escaped_м", "{m_when} від тебе втекла здобич! {m_who}! Мазило криворуке, йобаний рот!",
            "{m_who}, {m_when}, пішло з твоєю стрілою в сраці. Я досі злий.", "~1 {m_when} здобич утекла, а ти {стояв|стояла}, як пень. Сором, пиздець.",
            "~3 {m_who}, {m_when}... Утекло. Нічого, я запам'ятав, курва.",
            "@сп_r_fled_м", "{m_when} ти {драпав|драпала} від {m_who_gen}, аж п'ятки світилися, бляха.",
            "{m_who}, {m_when}. Ти {втік|втекла}, а я сидів і реготав, йобаний рот.", "~1 {m_when} від {m_who_gen} ти {тікав|тікала}, як заєць. Ссикло.",
            "~3 від {m_who_gen} ти тоді {втік|втекла}, {m_when}. І добре, курва, хоч {живий|жива}.",
            "@сп_r_star_м", "{m_when} ти {завалив|завалила} {m_who_gen} на {m_stars}! Оце м'ясо, курва!",
            "~1 {m_who}, {m_stars}. Не думав, що ти таке потягнеш, сука.", "~3 {m_stars}, {m_when}. Оце ми, бляха!",
            "@сп_r_newkill_м", "{m_when} ти вперше {вбив|вбила} {m_who_gen}. Новий смак крові, йобаний рот.",
            "~1 {m_who_genpl} на рахунку вперше, {m_when}. Довго ти, сука, {збирався|збиралася}.", "~3 {m_when} — перша кров {m_who_gen}. Смачно було, пиздець.",

            "# --- чужий ворон дає дар неохоче (rev 13); {gift} — назва дару, {owner} — справжній господар",
            "[stranger_gift] {чуж_вступ_м?} {чуж_дар_м} {чуж_дар_кінець_м?}",
            "@чуж_дар_м", "на тобі дар «{gift}». Подавися.", "роблю, бо мушу, а не бо ти мені подобаєшся, сука.",
            "для {owner} я б рвав утричі сильніше. А тобі й так зійде.", "бери, падло. Але кігті я ще почищу об твоє вухо.",
            "дар «{gift}», хай йому біс. Як крадене пиво: п'єш, а смаку нема.", "ось, на. Тільки відчепися.",
            "допомагаю чужинцю. Огидно, як драугра в сраку цілувати.",
            "@чуж_дар_кінець_м", "Тьху.", "Віддай мене, сука.", "Іди нахуй.", "Клюну потім.", "Не дякуй, курва."
        };
    }
}
