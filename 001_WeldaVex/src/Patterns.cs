/*
 * Builds random raven remarks from two editable pattern files, one per raven, and uses the
 * built-in Hugin and Munin arrays both as the first contents of those files and as the fallback
 * when a file is missing. EnsureFiles creates each file, or appends the built-in lines it lacks
 * once per Revision. Read parses a file into a Book of tag templates and named part lists, cached
 * by path and last write time. Compose takes a Book through For, picks a template, lets Expand
 * fill each {part} and passes the result to Tidy. Fresh serves both steps, keeping a short
 * per-list history in the static Recent map so that recent picks are passed over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Composed messages: raven patterns cut into first/middle/last parts and glued into a
    // sentence, so nearly every line is new.
    //
    // Format, per file (Hugin, Munin):
    //   # comment
    //   [tag] {hello} {about_enemy} {advice?}     <- a composed message template
    //   @hello                                    <- list of parts; one per line
    //   name,
    //   Hey, {name},
    //   {name}, there it is again.
    // Inside parts: {name} {friend} {seen} {seen_gen} {seen_ins} {seen_genpl} {seen_count}
    //   {biome_here} {biome_here_in}
    // Part names may end with ? : the part is present only part of the time.
    // One tag may have several templates — then which one is chosen at random too.
    // Lines starting with '#' are skipped.
    internal static class Patterns
    {
        /// <summary>
        /// These names are joined to the directory given to EnsureFiles, Has and Compose. The munin
        /// flag selects both the file and its built-in array in For, so HuginFile always pairs with
        /// Hugin and MuninFile with Munin. The file names are also the keys of Cache, through the
        /// full path.
        /// </summary>
        internal const string HuginFile = "hugin_patterns.txt";
        internal const string MuninFile = "munin_patterns.txt";

        // Bumped whenever the default pattern set changes. Fresh installs get the whole
        // current file; installs of an older edition get only the lines that are missing —
        // so players' own additions to the file survive an upgrade untouched.
        private const int Revision = 6;

        // Picks a part: usually one not used recently — varied, but not independent.
        private static string Fresh(List<string> owner, List<string> fit)
        {
            // The history for this owner is created empty on first use. Owner is a List<string>
            // key compared by reference, so each tag's template list and each part list keeps its
            // own history. When Read builds a new Book after a file change, its lists are new
            // objects, so their histories start empty.
            List<string> sent;
            if (!Recent.TryGetValue(owner, out sent)) { sent = new List<string>(); Recent[owner] = sent; }
            List<string> rest = new List<string>();
            // Lines are matched against the history by string value, on the text after Tone.Take.
            // A line still counts as recent even if it came from a call where a different tone
            // filter built fit.
            foreach (string p in fit) if (!sent.Contains(p)) rest.Add(p);
            // If every fitting line was picked recently, the whole fit is used, so a pick is still
            // made. Fit must not be empty, or rest[Rng.Next(0)] indexes an empty list and throws.
            // Compose and Expand both check fit.Count before they call here.
            if (rest.Count == 0) rest = fit;
            // Picks uniformly among the lines not used recently. Fresh alone chooses templates and
            // parts, so every random choice of wording goes through this line.
            string got = rest[Rng.Next(rest.Count)];
            // The pick is recorded before the history is trimmed to keep entries. Worked example
            // with four fitting lines: keep = Clamp(3, 0, 6) = 3, so the history holds the last
            // three picks and the next call has exactly one line in rest. With a single line, keep
            // is 0 and the history is cleared each time. With ten or more lines, keep is 6.
            sent.Add(got);
            // how long before a part may return: one less than the number of parts,
            // at most six picks.
            int keep = Mathf.Clamp(fit.Count - 1, 0, 6);
            while (sent.Count > keep) sent.RemoveAt(0);
            // Returns the line as it came out of fit, already passed through Tone.Take by the
            // caller. It still contains its own {placeholders}, because Fresh does no
            // substitution.
            return got;
        }

        // Creates both files the first time, or appends new parts/templates to existing ones
        // (marked by an edition line, so the work is done once per edition).
        internal static void EnsureFiles(string dir)
        {
            // Each call handles its own file on its own, so one raven's file can be new while the
            // other is being appended to. Write has no try/catch, so IO errors from File calls
            // reach the caller of EnsureFiles. The second argument appears only in the header of a
            // newly created file.
            Write(Path.Combine(dir, HuginFile), "Хугін", Hugin);
            Write(Path.Combine(dir, MuninFile), "Мунін", Munin);
        }

        /// <summary>
        /// The mark is written both into new files and at the head of every appended block. Append
        /// recognises it by the raw prefix "# patterns rev " + Revision + " ". The mark must
        /// therefore start its line with no indentation, and a space must follow the number.
        /// Example: with Revision 6 the prefix is "# patterns rev 6 ", which does not match a line
        /// beginning "# patterns rev 60", so a higher revision is never taken for this one.
        /// </summary>
        private static string RevisionMark { get { return "# patterns rev " + Revision + " (не видаляй: так мод знає, що вже дописав)"; } }

        // An update must not overwrite what the player wrote: templates and parts that the
        // file lacks are added at the end.
        private static void Append(string path, string[] lines)
        {
            // Keys of what the file already holds. A template is keyed by its whole trimmed line,
            // including the [tag]. A part is keyed by its "@list" header line, a newline and the
            // part text. The same sentence under two different lists therefore counts separately,
            // and a player's edited copy of a line counts as a different line.
            HashSet<string> have = new HashSet<string>();
            // The "@..." header currently open while scanning the file. It is empty before the
            // first header and after any template line, so lines found there get keys that start
            // with a bare newline and can never match a built-in part.
            string list = "";
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                // Tested on the untrimmed line, and the method stops as soon as the mark of the
                // current Revision appears anywhere in the file. Marks of older revisions are
                // ordinary # lines, skipped below, so a file last updated at an earlier revision
                // is still scanned and appended to.
                if (raw.StartsWith("# patterns rev " + Revision + " ")) return;   // already appended
                string s = raw.Trim();
                // Blank lines and # lines in the player's file add nothing to have. A line
                // commented out by the player therefore does not count as present.
                if (s.Length == 0 || s.StartsWith("#")) continue;
                // The whole trimmed header, such as "@звертання", becomes the prefix, not the name
                // after the @. The built-in side below builds its keys from the same whole header
                // line, so the two sides compare equal.
                if (s.StartsWith("@")) list = s;
                else if (s.StartsWith("[")) { list = ""; have.Add(s); }
                else have.Add(list + "\n" + s);
            }
            // The list of lines to append. Even when nothing turns out to be missing it still
            // holds a blank line and the mark, and writing that mark is what makes the next call
            // for this Revision return early at the top.
            List<string> add = new List<string>();
            add.Add("");
            add.Add(RevisionMark);
            // The built-in header currently in effect, or null outside any list. It is reset at
            // every template line, so a built-in part line is considered only after its own "@"
            // header. Any missing part after a template therefore has that header written again.
            string name = null;
            // Makes sure a list's header goes into the appended block only once per section, just
            // before that section's first missing line. Sections where nothing is missing add no
            // header at all.
            bool anyPicked = false;
            foreach (string raw in lines)
            {
                string s = raw.Trim();
                if (s.Length == 0) continue;
                // A new header starts a new section even if the same list appeared earlier, for
                // example @звертання, which occurs three times in Hugin. It may then be written
                // more than once, which Read handles by merging same-named sections into one list.
                if (s.StartsWith("@")) { name = s; anyPicked = false; }
                else if (s.StartsWith("[")) { name = null; if (!have.Contains(s)) add.Add(s); }
                else if (name != null && !have.Contains(name + "\n" + s))
                {
                    // Worked example: the file's @порада holds the eight built-in lines and the
                    // built-in array later gains a ninth. The block then gets a blank line,
                    // "@порада" and the ninth line. Read appends it to the existing порада list
                    // because it reuses lists by name.
                    if (!anyPicked) { add.Add(""); add.Add(name); anyPicked = true; }
                    // Added in the order of the built-in array, so parts keep their sections and
                    // templates keep their relative order in the appended block.
                    add.Add(s);
                }
            }
            // The leading newline puts the block on its own line even if the file did not end with
            // one. The encoding is UTF-8 without a byte order mark, matching what Write produces
            // for a new file.
            File.AppendAllText(path, "\n" + string.Join("\n", add.ToArray()) + "\n", new UTF8Encoding(false));
        }

        /// <summary>
        /// A file that already exists is never rewritten, only appended to, so players' edits,
        /// deletions and extra lines stay in place. Only a missing file gets the full header and
        /// every built-in line.
        /// </summary>
        private static void Write(string path, string who, string[] lines)
        {
            // Returns right after Append. The header below is written only when the file did not
            // exist at all, so the help text is never added to an older file.
            if (File.Exists(path)) { Append(path, lines); return; }
            List<string> all = new List<string>();
            // Help text in Ukrainian for people editing the file, describing templates, part
            // lists, placeholders and tags. Every header line starts with #, so both Read and
            // Append skip it.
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
            // The mark follows the header at once, so Append, run against this new file by a later
            // EnsureFiles call, finds the current Revision and writes nothing.
            all.Add(RevisionMark);
            // The built-in lines are copied as they are, including their blank and # entries, so
            // the file matches what Read would parse from the array used as fallback.
            all.AddRange(lines);
            // Written without a byte order mark. Reading back with Encoding.UTF8 also accepts a
            // file saved with one, since File.ReadAllLines detects byte order marks.
            File.WriteAllLines(path, all.ToArray(), new UTF8Encoding(false));
        }

        // Reads a pattern file; reread only when the file changes. Without a file the
        // built-in lines are used.
        private static Book Read(string path, string[] fallback)
        {
            // DateTime.MinValue serves two purposes here: it is the stamp of a missing file, and
            // it is the signal further down to parse the built-in fallback array.
            DateTime stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            Book book;
            // A cached Book is reused only while the file's last write time is unchanged. Saving
            // the file during play forces a full reparse on the next call. Deleting it gives
            // MinValue, so the fallback Book is built and cached under the same path, and
            // recreating the file changes the stamp again.
            if (Cache.TryGetValue(path, out book) && book.Stamp == stamp) return book;
            book = new Book();
            book.Stamp = stamp;
            // The fallback array is parsed by exactly the same rules as a file, which is why the
            // built-in data keeps the file format, blank and # entries included.
            string[] lines = stamp != DateTime.MinValue ? File.ReadAllLines(path, Encoding.UTF8) : fallback;
            // The part list now being filled. It is null before the first "@" header and after
            // each template line, so text lines found there belong to no list and are dropped.
            List<string> list = null;
            foreach (string raw in lines)
            {
                // Lines are trimmed first, so indentation before "@", "[" or "#" is allowed here.
                // Append's revision check, in contrast, works on untrimmed lines.
                string s = raw.Trim();
                if (s.Length == 0 || s.StartsWith("#")) continue;
                if (s.StartsWith("@"))
                {
                    // The name after @ is trimmed, so "@ звертання" and "@звертання" name the same
                    // list. If the name already exists, its list is reused and the new section's
                    // lines go at the end. This is how Hugin's three @звертання sections become
                    // one list.
                    string name = s.Substring(1).Trim();
                    if (!book.Parts.TryGetValue(name, out list)) { list = new List<string>(); book.Parts[name] = list; }
                }
                else if (s.StartsWith("["))
                {
                    // end > 1 requires at least one character between the brackets. A line such as
                    // "[]..." or one with no closing bracket defines no template, but it still
                    // closes the current part list at the reset below.
                    int end = s.IndexOf(']');
                    if (end > 1)
                    {
                        // The tag is the raw text between the brackets, with no trimming, so "[
                        // kill]" and "[kill]" are different tags. Compose and Has look tags up
                        // with exact string comparison.
                        string tag = s.Substring(1, end - 1);
                        List<string> templates;
                        if (!book.Templates.TryGetValue(tag, out templates)) { templates = new List<string>(); book.Templates[tag] = templates; }
                        // The text after "]" is trimmed and added to the tag's list in file order.
                        // Several lines with one tag, as with see_enemy or the rev 6 additions,
                        // all become candidates for the same tag.
                        templates.Add(s.Substring(end + 1).Trim());
                    }
                    // A template line ends the open part list, so part lines must always follow
                    // their own "@" header.
                    list = null;
                }
                else if (list != null) list.Add(s);
            }
            // Replaces any earlier Book for this path. Fresh's history entries in Recent were
            // keyed on the old Book's lists, so selection history effectively resets after every
            // reparse.
            Cache[path] = book;
            return book;
        }

        /// <summary>
        /// Chooses the file and its matching built-in fallback together, so a missing Munin file
        /// falls back to Munin's lines and never to Hugin's.
        /// </summary>
        private static Book For(string dir, bool munin)
        {
            return Read(Path.Combine(dir, munin ? MuninFile : HuginFile), munin ? Munin : Hugin);
        }

        internal static bool Has(string dir, bool munin, string tag)
        {
            // Any exception while reading the file gives false instead of propagating. True means
            // only that the tag has templates. If Tone.Take rejects all of them, or no expansion
            // passes known, Compose can still return null for a tag that Has reports.
            try { return For(dir, munin).Templates.ContainsKey(tag); }
            catch { return false; }
        }

        // Glues a message for the tag; a few tries, since a part may be rejected by known.
        internal static string Compose(string dir, bool munin, string tag, Dictionary<string, string> values, Func<string, bool> known)
        {
            // Unlike Has, nothing here catches exceptions, so an IO error while reparsing reaches
            // the caller of Compose.
            Book book = For(dir, munin);
            List<string> templates;
            // Returns null when the tag has no templates. Read never stores an empty list, but the
            // count check also covers that case.
            if (!book.Templates.TryGetValue(tag, out templates) || templates.Count == 0) return null;
            List<string> fit = new List<string>();
            // Each template goes through Tone.Take as a copy passed by ref. Rejected templates are
            // dropped, and the text Tone.Take leaves behind, which it may have changed, is what
            // later goes to Expand. Templates are filtered on every call, so the outcome can
            // differ between calls for the same tag.
            foreach (string t in templates)
            {
                string s = t;
                if (Tone.Take(ref s)) fit.Add(s);
            }
            // Returns null when the tone filter leaves no template. Without this check Fresh would
            // be called with an empty fit.
            if (fit.Count == 0) return null;
            // Up to six attempts. An attempt fails when Expand finds no usable line for a required
            // part, or when known rejects the finished sentence. After six failures Compose
            // returns null.
            for (int tries = 0; tries < 6; tries++)
            {
                // The owner passed to Fresh is the tag's full template list, not the filtered fit,
                // so history is kept per tag whatever tone applied. A template that failed is
                // still recorded, which steers the next attempt towards a different template when
                // there is one.
                string template = Fresh(templates, fit);
                // Expand returns null only when a required part has no line that passes both
                // Tone.Take and known.
                string text = Expand(book, template, known);
                // known is applied again to the whole sentence, after each part line has already
                // passed it on its own. The text returned still holds unresolved placeholders such
                // as {name}, with only its spacing tidied.
                if (text != null && known(text)) return Tidy(text);
            }
            return null;
        }

        // Replaces each {part} with one of its lines; unknown names stay for later substitution.
        private static string Expand(Book book, string template, Func<string, bool> known)
        {
            // Walks the template from left to right. Text outside braces is copied, and each {...}
            // is either replaced by a part line, dropped when optional, or kept as it is.
            StringBuilder sb = new StringBuilder();
            int pos = 0;
            while (pos < template.Length)
            {
                // Worked example with the template "Гей, {friend}, {підколка}": friend is not a
                // part list, so "{friend}" is copied unchanged, while підколка is a list and one
                // of its lines is inserted. The result looks like "Гей, {friend}, наглянь, бо
                // {name} знову щось замислює.", with both placeholders left for the caller.
                int open = template.IndexOf('{', pos);
                if (open < 0) { sb.Append(template.Substring(pos)); break; }
                int close = template.IndexOf('}', open);
                // An opening brace with no closing brace after it ends the walk, and everything
                // from pos on is copied as it is.
                if (close < 0) { sb.Append(template.Substring(pos)); break; }
                // The literal text between the previous placeholder and this one, spaces included.
                // Those spaces are why Tidy is needed when a part is left out.
                sb.Append(template.Substring(pos, open - pos));
                string name = template.Substring(open + 1, close - open - 1);
                // A trailing ? marks the part optional, and the list is looked up by the name
                // without it. Example: "{порада?}" looks up порада. "{порада}" in another template
                // uses the same list and the same Fresh history.
                bool optional = name.EndsWith("?");
                string key = optional ? name.Substring(0, name.Length - 1) : name;
                List<string> parts;
                // Names with no part list are copied back with their braces, as are alternatives
                // such as "{заблукав|заблукала}". Inserted part lines are not expanded again, so a
                // list name appearing inside a part line also stays in braces.
                if (book.Parts.TryGetValue(key, out parts))
                {
                    // A required part is always attempted. An optional one only when Rng.Next(2)
                    // returns 1, about half the time. When it is skipped, nothing is appended,
                    // leaving the spaces around it.
                    if (!optional || Rng.Next(2) != 0)
                    {
                        // Each candidate line must pass Tone.Take and the caller's known. The
                        // filtering repeats at every expansion, so a line's eligibility can change
                        // between calls.
                        List<string> fit = new List<string>();
                        foreach (string p in parts)
                        {
                            string s = p;
                            if (Tone.Take(ref s) && known(s)) fit.Add(s);
                        }
                        // Fresh is keyed by the Book's list for this part, so history is shared by
                        // every template and tag that uses the part. When no line qualifies, a
                        // required part makes the whole expansion return null, which lets Compose
                        // retry, while an optional part is simply left out.
                        if (fit.Count > 0) sb.Append(Fresh(parts, fit));
                        else if (!optional) return null;
                    }
                }
                else sb.Append(template.Substring(open, close - open + 1));
                // Moves past the closing brace, and the next search starts after it. A '{' inside
                // literal text that is never closed is handled by the unmatched case above.
                pos = close + 1;
            }
            // The result may have leading, trailing or doubled spaces, or a space before
            // punctuation, where optional parts were skipped. Compose passes it through Tidy
            // before returning it.
            return sb.ToString();
        }

        // Collapses spaces and drops those before punctuation (left by skipped parts).
        private static string Tidy(string s)
        {
            // Worked example: Expand gives "  {seen} поруч!  " when both optional parts of
            // "{звертання?} {про_ворога} {порада?}" are skipped. Trim and the loop turn it into
            // "{seen} поруч!", and "a  , b" becomes "a, b".
            StringBuilder sb = new StringBuilder();
            // Records that one or more spaces have been seen since the last character written. Any
            // run of spaces therefore becomes at most one.
            bool space = false;
            // Trimming first means no leading or trailing space can reach the output. Only the
            // character ' ' is collapsed below, so tabs and other whitespace inside the text stay
            // as they are.
            string t = s.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == ' ') { space = true; continue; }
                // A pending space is written only when something is already in the builder and the
                // next character is not one of , . ! ? : ; or …. Otherwise it is dropped, so a
                // space left before a comma or full stop disappears.
                if (space && sb.Length > 0 && ",.!?:;…".IndexOf(c) < 0) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            return sb.ToString();
        }

        internal static float Share = 0.6f;

        /// <summary>
        /// The parsed form of one pattern file, or of a built-in array when the file is missing.
        /// Read fills it once and Cache keeps it until the file's write time changes.
        /// </summary>
        private sealed class Book
        {
            /// <summary>
            /// The UTC last write time of the file at parse time, or DateTime.MinValue for the
            /// built-in fallback. Read compares it for equality to decide whether the cached Book
            /// is still valid.
            /// </summary>
            public DateTime Stamp;
            /// <summary>
            /// Tag, the raw text between brackets, mapped to template texts in file order. Compose
            /// filters these through Tone.Take and uses the list object itself as the key of its
            /// selection history.
            /// </summary>
            public readonly Dictionary<string, List<string>> Templates = new Dictionary<string, List<string>>();
            /// <summary>
            /// Part list name, without the @, mapped to its lines. Sections with the same name are
            /// merged, and Expand looks names up here by the text inside braces with any trailing ?
            /// removed.
            /// </summary>
            public readonly Dictionary<string, List<string>> Parts = new Dictionary<string, List<string>>();
        }
        /// <summary>
        /// One Book per full file path, as built by Path.Combine in For. Both ravens' files share
        /// this static map.
        /// </summary>
        private static readonly Dictionary<string, Book> Cache = new Dictionary<string, Book>();
        /// <summary>
        /// Named with System.Random in full because both System and UnityEngine are imported and
        /// each defines a Random type. A single instance is shared by Fresh and by the
        /// optional-part choice in Expand.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Maps a template list or part list, by reference, to its most recent picks, oldest first.
        /// Fresh trims each history to fewer entries than the list has lines, and to at most six.
        /// </summary>
        private static readonly Dictionary<List<string>, List<string>> Recent = new Dictionary<List<string>, List<string>>();

        /// <summary>
        /// Built-in patterns for Hugin, in the same format Read parses. The array is written in
        /// full to a new file and used as the fallback when the file is missing. Changes here reach
        /// existing files only through Append, which runs once per Revision, so new lines need
        /// Revision raised, and changed or removed lines stay in files already written. Lines
        /// carrying a leading ~ marker are filtered by Tone.Take like every other line.
        /// </summary>
        internal static readonly string[] Hugin = new string[] {
            "[see_enemy] {звертання} {про_ворога} {порада?}",
            "[see_enemy] {про_ворога} {порада}",
            "[see_hurt] {звертання} {рани} {рани_порада?}",
            "[see_hurt] {рани} {рани_порада}",
            "[see_friend] {звертання} {про_друга}",
            "[see_friend] Гей, {friend}, {підколка}",
            "[see_place] {звертання?} {місце} {місце_кінець?}",
            "[see_night] {звертання?} {ніч} {ніч_кінець?}",
            "",
            "@звертання",
            "{name},",
            "Гей, {name},",
            "Слухай, {name},",
            "О,",
            "Глянь-но,",
            "Ой, {name},",
            "{name}, сонечко моє,",
            "Послухай старого Хугіна, {name}:",
            "Пс-с, {name},",
            "Кра! {name},",
            "{name}, слово мудрого ворона:",
            "",
            "@про_ворога",
            "бачу {seen_gen}, дивиться прямо на тебе.",
            "{seen} он там, зовсім поруч.",
            "{seen} — оце здоровило.",
            "{seen} знову лізе ближче.",
            "здається, тебе вже помітили.",
            "ворогів довкола — {seen_count}, найближчий — {seen}.",
            "{seen} нишпорить неподалік.",
            "та це ж {seen}!",
            "обережно, {seen}.",
            "згори видно {seen_gen}, і то недалеко.",
            "",
            "@порада",
            "Тікай, бо ноги поламає.",
            "Я б не ризикував.",
            "Тримай зброю напоготові.",
            "Не роби різких рухів.",
            "Може, обійдемо?",
            "Бий першим — так кажуть мудрі.",
            "А я посиджу тут, нагорі.",
            "Тільки без героїзму, гаразд?",
            "",
            "@рани",
            "ти ледве на ногах.",
            "кров на тобі, і чимало.",
            "здоров'я — на денці.",
            "ще трохи, і Валькірії прилетять по тебе.",
            "виглядаєш гірше, ніж драуґр зранку.",
            "",
            "@рани_порада",
            "З'їж щось, прошу.",
            "Відступи до вогню.",
            "Випий медовухи, поки не пізно.",
            "Я не хочу шукати собі нове плече.",
            "Може, перепочинемо?",
            "",
            "@про_друга",
            "{friend} поруч. Хоч хтось тебе прикриє.",
            "глянь, {friend} знову йде слідом.",
            "{friend} дивиться на тебе, як на смачну рибу.",
            "{friend} поруч — хоч не так страшно. Мені.",
            "{friend} тут. Тепер вас двоє, і проблем удвічі більше.",
            "",
            "@підколка",
            "наглянь, бо {name} знову щось замислює.",
            "{name} без тебе вже давно б {заблукав|заблукала}.",
            "не вір, коли {name} каже, що знає дорогу.",
            "глянь, як {name} тримає сокиру. Як ложку.",
            "{name} ховається за твоєю спиною. Я бачу.",
            "якщо {name} знову загубиться, шукай за запахом смаженої риби.",
            "{name} каже, що це був план. Плану не було.",
            "{name} кличе тролів «котиками». Подумай, з ким ти ходиш.",
            "тримай сокиру подалі: {name} вже на неї дивиться.",
            "",
            "@місце",
            "тут, {biome_here_in}, завжди щось не так.",
            "{biome_here_in} гарно, але я б не розслаблявся.",
            "{biome_here_in} навіть вітер якийсь підозрілий.",
            "знаєш, що водиться {biome_here_in}? Краще не знати.",
            "{biome_here_in} я ще не все роздивився.",
            "",
            "@місце_кінець",
            "Пильнуй.",
            "Не відставай.",
            "Тримайся стежки.",
            "Я позираю згори.",
            "",
            "@ніч",
            "ніч уже. Темрява любить необережних.",
            "стемніло. Нічні гості прокидаються.",
            "вночі навіть я бачу гірше.",
            "зорі гарні, але під ними повно зубів.",
            "",
            "@ніч_кінець",
            "Може, до вогню?",
            "Ліжко чекає.",
            "Тримайся світла.",
            "Я б посидів у хаті.",
            "",
            "[kill] {звертання} {про_вбивство} {вбивство_кінець?}",
            "[kill] {про_вбивство} {вбивство_кінець}",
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
            "[chop] {звертання} {про_рубку}",
            "[mine] {звертання} {про_копання}",
            "[fish] {звертання} {про_рибу}",
            "[swim] {звертання} {про_плавання}",
            "[sail] {звертання} {про_море}",
            "[encumbered] {звертання} {про_вантаж}",
            "[hungry] {звертання} {про_голод}",
            "[weather_rain] {звертання?} {про_дощ}",
            "[weather_storm] {звертання?} {про_грозу}",
            "[weather_fog] {звертання?} {про_туман}",
            "[weather_snow] {звертання?} {про_сніг}",
            "[flee] {звертання} {про_втечу}",
            "[travel] {звертання} {про_дорогу}",
            "[biome] {звертання} {про_новий_біом}",
            "[dungeon] {звертання} {про_підземелля}",
            "[idle] {звертання?} {про_нудьгу} {нудьга_кінець?}",
            "",
            "@про_вбивство",
            "ще {top} менше на цьому світі.",
            "{top} більше не заважатиме.",
            "акуратно ти з {top_ins}. Майже як справжній мисливець.",
            "{top_genpl} довкола помітно поменшало.",
            "от і нема {top_gen}. Шкода? Ні.",
            "чиста робота. {top} — і все, тихо.",
            "",
            "@вбивство_кінець",
            "Хто наступний?",
            "Одін схвалює.",
            "Тільки не загордися.",
            "Я все бачив з плеча.",
            "Рахуй далі.",
            "",
            "@про_бійню",
            "трупів довкола вже {count}. Ти вмієш влаштувати свято.",
            "{count} за кілька хвилин. Я ледве встигаю рахувати.",
            "{top_genpl} сьогодні явно поменшало.",
            "скільки ж крові... Добре, що моє пір'я темне.",
            "",
            "@смерть_від_істоти",
            "{killer} — ось хто відправив тебе до Валькірій.",
            "з {killer_ins} жарти погані, тепер знаєш.",
            "до {killer_gen} варто ставитися серйозніше.",
            "від {killer_gen} знову не втекти, так?",
            "",
            "@смерть_загальна",
            "ну, це було... повчально.",
            "Валькірії вже знають тебе на ім'я.",
            "надгробок чекає. Не забудь забрати речі.",
            "смерть — не кінець. Але й не прогулянка.",
            "я відвертався лише на мить!",
            "",
            "@смерть_кінець",
            "Вставай, нам ще далеко.",
            "Спробуємо знову?",
            "Я нікому не скажу.",
            "Обережніше наступного разу, прошу.",
            "",
            "@ледь_живе",
            "з {attacker_ins} було гаряче. Надто гаряче.",
            "це було близько. Дуже близько.",
            "моє серце досі калатає.",
            "Валькірії вже взували чоботи.",
            "ти на волосинку від смерті. Я теж злякався.",
            "",
            "@ледь_кінець",
            "Перепочинь.",
            "З'їж щось.",
            "Не роби так більше, прошу.",
            "",
            "@про_боса",
            "{boss} лежить! Ми зробили це!",
            "від {boss_gen} лишився лише трофей.",
            "{boss} — усе, кінець. Про це складуть пісні.",
            "Одін дивиться на тебе з гордістю. І я теж.",
            "",
            "@бос_кінець",
            "Скальди будуть у захваті.",
            "Не забудь трофей.",
            "Тепер — до каменю жертв.",
            "",
            "@про_рівень",
            "ще сходинка вгору. Помітно, до речі.",
            "стаєш сильнішим. Я пишаюся.",
            "новий рівень — нові пригоди.",
            "",
            "@про_падіння",
            "гарний політ. Приземлення — не дуже.",
            "земля завжди перемагає.",
            "крил у тебе нема, нагадую.",
            "",
            "@про_будову",
            "гарно виходить. Криво, але гарно.",
            "стіни ростуть. Скоро й дах буде.",
            "будуєш, як справжній ярл.",
            "",
            "@будова_кінець",
            "Тільки двері не забудь.",
            "Я собі гніздо на даху зроблю.",
            "",
            "@про_рубку",
            "ліс рідшає.",
            "ще одне дерево — менше тіні.",
            "сокира вже тупиться, здається.",
            "",
            "@про_копання",
            "каміння й руда — ти справжній гном.",
            "гуп-гуп-гуп. Мені аж голова болить.",
            "",
            "@про_рибу",
            "риба сьогодні клює. А ти?",
            "{fish} риб — ти годувальник.",
            "",
            "@про_плавання",
            "вода холодна, і моє пір'я теж мокре.",
            "пливеш, як сокира. Але пливеш.",
            "",
            "@про_море",
            "море гарне. Доки не з'явиться змій.",
            "вітер у вітрила. І в моє пір'я.",
            "",
            "@про_вантаж",
            "ти несеш, як віл.",
            "ще трохи — і загрузнеш у землю.",
            "може, щось викинути?",
            "",
            "@про_голод",
            "пузо бурчить. Я чую.",
            "голодним у бій — погана ідея.",
            "",
            "@про_дощ",
            "дощ, і я мокрий.",
            "під дощем навіть драуґри сумні.",
            "",
            "@про_грозу",
            "гроза. Тримайся подалі від високих дерев.",
            "небо гнівається. Сподіваюся, не на нас.",
            "",
            "@про_туман",
            "туман. Я бачу не далі дзьоба.",
            "у тумані хтось є. Завжди хтось є.",
            "",
            "@про_сніг",
            "сніг. Вдягнися тепліше.",
            "холод пробирає навіть крізь пір'я.",
            "",
            "@про_втечу",
            "тактичний відступ, я розумію.",
            "бігти — теж уміння.",
            "",
            "@про_дорогу",
            "пройдено {km}. Ноги не болять?",
            "далеко забралися. Дорогу додому пам'ятаєш?",
            "",
            "@про_новий_біом",
            "{biome}! Ще не бачені місця.",
            "о, {biome}. Тут треба бути пильнішим.",
            "",
            "@про_підземелля",
            "тут темно й тісно. Не люблю.",
            "під землею мої крила марні.",
            "",
            "@про_нудьгу",
            "тихо.",
            "нічого не відбувається.",
            "спокій. Підозрілий спокій.",
            "",
            "@нудьга_кінець",
            "Може, пошукаємо пригод?",
            "Я задрімаю, гаразд?",
            "Насолоджуйся, поки можна.",
            "",
            "# --- тон за довірою: ~1 рівні 0–3, ~2 рівні 4–5, ~3 рівні 6–7 (без позначки — для всіх)",
            "@звертання",
            "~1 {name}, бовдуре,",
            "~1 Ей ти, нещастя ходяче,",
            "~1 {name}, ну ти й телепень,",
            "~1 Слухай, {name}, і не перебивай,",
            "~2 {name}, друже,",
            "~2 Ну що, {name},",
            "~3 {name}, мій вірний супутнику,",
            "~3 Друже мій, {name},",
            "",
            "# --- дари",
            "[scout] {звертання?} {розвідка} {розвідка_кінець?}",
            "[light] {звертання?} {світло} {світло_кінець?}",
            "[leap] {звертання?} {злет} {злет_кінець?}",
            "[shadow] {звертання?} {тінь} {тінь_кінець?}",
            "[lightstep] {звертання?} {крок}",
            "[lastchance] {рятунок} {рятунок_кінець?}",
            "@розвідка",
            "полечу подивлюся, хто там ховається.",
            "гляну згори, що довкола.",
            "зараз розвідаю, а ти не відходь.",
            "~1 полечу, бо ти ж {сам|сама} нічого не бачиш.",
            "~1 лечу дивитися, поки ти тут топчешся.",
            "~23 лечу на розвідку, тримай мапу напоготові.",
            "~3 для тебе — хоч на край світу. Лечу.",
            "@розвідка_кінець",
            "Дивись на мапу.",
            "Я швидко.",
            "Не вплутайся без мене в бійку.",
            "~1 І не здумай нікуди подітися.",
            "~3 Повернуся з новинами.",
            "@світло",
            "тримай світляка.",
            "ось тобі світло.",
            "мій маленький друг посвітить тобі.",
            "~1 на, бо ще лоба розіб'єш у темряві.",
            "~1 світло тобі, бо дивитися боляче, як ти спотикаєшся.",
            "~3 хай моє світло веде тебе.",
            "@світло_кінець",
            "Бережи його.",
            "Тепер хоч видно, куди ступаєш.",
            "~1 Не загуби, роззяво.",
            "~3 Темрява нам не ворог.",
            "@злет",
            "стрибай, поки закляття тримає.",
            "позичу тобі трохи свого неба.",
            "ноги легкі, як пір'я.",
            "~1 стрибай уже, бо так і повзатимеш, як равлик.",
            "~1 крил у тебе нема, мізків теж, тож хоч стрибай.",
            "~3 летімо разом — ну, майже.",
            "@злет_кінець",
            "Стеж за часом.",
            "Земля нікуди не дінеться.",
            "~1 Тільки не гепнися, як мішок.",
            "~3 Небо твоє.",
            "@тінь",
            "накрив тебе крилом — тебе не видно.",
            "ти тепер тінь.",
            "ніхто тебе не бачить.",
            "~1 сховав тебе, бо дивитися на тебе — те ще видовище.",
            "~1 зникни. Хоч так від тебе буде користь.",
            "~3 тінь Одіна з тобою.",
            "@тінь_кінець",
            "Заходь зі спини.",
            "Перший удар — найсолодший.",
            "Тільки не чхни.",
            "~1 І не змарнуй її на кущі.",
            "~3 Бий напевно.",
            "@крок",
            "дихай рівно, я підкажу ритм — ноги втомлюватимуться менше.",
            "біжи моїм кроком, і сил вистачить надовго.",
            "не трать подих дарма: я поведу, а ти відпочивай на ходу.",
            "~1 не дихай, як загнаний кабан. Ось так, рівніше.",
            "~3 тримай мій ритм, і втома тебе не наздожене.",
            "@рятунок",
            "Не сьогодні!",
            "Я тебе не віддам!",
            "Валькірії почекають!",
            "~1 Знову рятувати твою дупу!",
            "~3 Поки я з тобою — не помреш!",
            "@рятунок_кінець",
            "Тікай!",
            "Біжи, поки я тримаю!",
            "~1 Наступного разу думай головою!",
            "~3 Тримайся, друже!",
            "",
            "# --- довіра",
            "[fed] {звертання?} {їжа} {їжа_кінець?}",
            "[levelup] {рівень} {рівень_кінець?}",
            "[stranger_peck] {чужий} {клюв?}",
            "[hungry_ask] {звертання?} {голод} {голод_прохання?}",
            "[asleep_talk] {сплячий} {сплячий_натяк?}",
            "@їжа",
            "смачно, дякую.",
            "оце я розумію — обід.",
            "~1 нарешті {згадав|згадала}, що я теж їм.",
            "~2 о, моє улюблене.",
            "~3 ти завжди знаєш, чим мене потішити.",
            "@їжа_кінець",
            "Можна й добавки.",
            "~1 Наступного разу не змушуй чекати.",
            "~3 {Найкращий годувальник|Найкраща годувальниця} в Мідґарді.",
            "@рівень",
            "Я довіряю тобі більше, {name}.",
            "Ми стаємо ближчими, {name}.",
            "~1 Гаразд, {name}, ти не {такий безнадійний|така безнадійна}, як я думав.",
            "~3 Ми пройшли довгий шлях, {name}.",
            "@рівень_кінець",
            "Полечу розповім Одіну.",
            "~1 Не зазнавайся.",
            "~3 Одін про тебе почує.",
            "@чужий",
            "ти не мій господар, {name}.",
            "чужі плечі мені тісні, {name}.",
            "я сумую за тим, хто мене розбудив.",
            "@клюв",
            "Тримай дзьобом.",
            "Це тобі нагадування.",
            "І ще отримаєш.",
            "@голод",
            "я тут подумав... а подумав я про їжу.",
            "мудрість не живе на порожній шлунок.",
            "я не скаржуся, я просто дуже голосно голодний.",
            "~1 ти {поїв|поїла}, а про мене {забув|забула}, жаднюго.",
            "~3 я б щось перекусив, друже.",
            "@голод_прохання",
            "Нагодуй мене.",
            "Де мій обід?",
            "~1 Ворушись.",
            "~3 Будь ласка.",
            "@сплячий",
            "відійди. Я тебе не знаю.",
            "хто ти {такий|така}, щоб мене кликати?",
            "мовчи, я думаю, і не про тебе.",
            "@сплячий_натяк",
            "Принеси знак, що {здолав|здолала} Ейктюра.",
            "Жертовні камені. Тоді поговоримо.",
            "",
            "# --- більше різних речень: нові шаблони й частини (rev 6)",
            "[biome] {про_новий_біом} {хвіст?}",
            "[dungeon] {про_підземелля} {хвіст?}",
            "[fish] {про_рибу} {хвіст?}",
            "[flee] {про_втечу} {хвіст?}",
            "[hungry] {про_голод} {хвіст?}",
            "[mine] {про_копання} {хвіст?}",
            "[sail] {про_море} {хвіст?}",
            "[swim] {про_плавання} {хвіст?}",
            "[travel] {про_дорогу} {хвіст?}",
            "[weather_fog] {про_туман} {хвіст?}",
            "[weather_rain] {про_дощ} {хвіст?}",
            "[weather_snow] {про_сніг} {хвіст?}",
            "[weather_storm] {про_грозу} {хвіст?}",
            "[chop] {про_рубку} {хвіст?}",
            "[encumbered] {про_вантаж} {хвіст?}",
            "[fall] {про_падіння} {хвіст?}",
            "[level] {про_рівень} {хвіст?}",
            "[build] {про_будову} {хвіст?}",
            "[kill] {про_вбивство} {хвіст?}",
            "[kill_many] {про_бійню} {хвіст?}",
            "[near_death] {ледь_живе} {хвіст?}",
            "[boss] {про_боса} {хвіст?}",
            "[death] {смерть_загальна} {хвіст?}",
            "[death_many] {смерть_загальна} {хвіст?}",
            "[death_fall] {смерть_загальна} {хвіст?}",
            "[death_drown] {смерть_загальна} {хвіст?}",
            "[death_fire] {смерть_загальна} {хвіст?}",
            "[death_poison] {смерть_загальна} {хвіст?}",
            "[death_cold] {смерть_загальна} {хвіст?}",
            "[death_tree] {смерть_загальна} {хвіст?}",
            "[death_creature] {смерть_від_істоти} {хвіст?}",
            "[idle] {про_нудьгу} {хвіст?}",
            "@звертання",
            "~2 Гей, {name}, слухай-но,",
            "~2 {name}, ну ти даєш,",
            "~23 Ну що ж, {name},",
            "@хвіст",
            "Я все бачу.",
            "Одін би посміхнувся.",
            "Запишу в літопис.",
            "Ну-ну.",
            "Цікаво, що далі.",
            "Не розслабляйся.",
            "~1 Хоча чого я від тебе чекав.",
            "~1 Я б зробив краще. Навіть без рук.",
            "~1 Ти мене ще здивуй хоч раз.",
            "~1 Ох, і важко ж мені з тобою.",
            "~1 Мама-ворона мене попереджала про таких.",
            "~2 Непогано, до речі.",
            "~2 Звикаю до тебе, знаєш.",
            "~23 Тримайся, ми разом.",
            "~3 Я з тобою, хоч би що.",
            "~3 Ми впораємося.",
            "~3 Пишаюся тобою, хоч і не кажу щодня.",
            "~3 Добре мандрувати з тобою.",
            "@про_новий_біом",
            "нові землі — {biome}. Записую на мапу пам'яті.",
            "~1 {biome}... і ти, звісно, без плану.",
            "~1 о, {biome}. Цікаво, скільки ти тут протримаєшся.",
            "~3 {biome} разом із тобою — не страшно.",
            "тут, {biome_in}, усе інакше. Дивись під ноги.",
            "{biome}! Навіть повітря інше.",
            "@про_підземелля",
            "кам'яні стіни й тиша. Мені тут не до вподоби.",
            "~1 полізли в нору. Чудово. Геніально.",
            "тримай смолоскип ближче.",
            "~3 я з тобою навіть тут, у темряві.",
            "звідси неба не видно. Поспішімо.",
            "чуєш? Щось шкребе в темряві.",
            "@про_рибу",
            "{fish} риб — уже ціла вечеря.",
            "~1 риба розумніша за тебе — і все одно попалася. Дивно.",
            "терпіння рибалки — рідкісна чеснота.",
            "~3 добрий улов, друже.",
            "рибу — мені першому, домовились?",
            "~1 стоїш з вудкою, як пень. Риба сміється.",
            "@про_втечу",
            "інколи треба відступити, щоб повернутися.",
            "~1 так швидко ти ще не {бігав|бігала}. Шкода, що назад.",
            "~1 п'яти мелькають. Героїзм так і пре.",
            "~3 вчасно відступити — теж мудрість.",
            "живий — значить, правильно біг.",
            "{втік|втекла}. Ну то й добре.",
            "@про_голод",
            "голодний воїн — сумний воїн.",
            "~1 ти коли востаннє {їв|їла}? Видно ж.",
            "з'їж щось, бо сили тануть.",
            "~3 перекуси, друже, а тоді в бій.",
            "навіть ворони обідають вчасно.",
            "@про_копання",
            "руда блищить — і ти теж, від поту.",
            "~1 б'єш кайлом, як дятел без мізків.",
            "~3 добра жила, друже.",
            "земля дає метал тим, хто терплячий.",
            "ще трохи — і докопаєшся до Хель.",
            "@про_море",
            "хвилі — найкраща колиска.",
            "~1 тримай стерно, а не мрій.",
            "~3 люблю море з тобою.",
            "сонце на воді — хоч картини малюй.",
            "дивись на горизонт, а не на мене.",
            "@про_плавання",
            "вода холодна, тримайся берега.",
            "~1 бовтаєшся, як мокра курка.",
            "~3 тримайся, я наглядаю згори.",
            "плавання — теж бій. З водою.",
            "не втопися, мені шкода пір'я сушити.",
            "@про_дорогу",
            "дорога довга, а ми ще йдемо.",
            "~1 ходиш колами, я ж бачу згори.",
            "~3 добре мандрувати разом.",
            "{km} за плечима. Непогано.",
            "кожен крок — нова історія.",
            "@про_туман",
            "сірість довкола. Тримайся стежки.",
            "~1 у тумані ти ще {безпорадніший|безпорадніша}.",
            "~3 тримайся ближче, я поруч.",
            "туман ховає і друзів, і ворогів.",
            "@про_дощ",
            "дощ змиває сліди. І настрій.",
            "~1 мокнеш, а сховатися не здогадаєшся.",
            "~3 перечекаймо під деревом, друже.",
            "краплі по шолому — своя музика.",
            "@про_сніг",
            "сніг рипить під ногами.",
            "~1 замерзнеш — сам винен.",
            "~3 зігріймося біля вогню.",
            "холод не любить ледачих.",
            "@про_грозу",
            "грім котиться небом.",
            "~1 стоїш під грозою, як громовідвід.",
            "~3 перечекаймо бурю разом.",
            "Тор сьогодні не в гуморі.",
            "@про_рубку",
            "дерево впало — гарний удар.",
            "~1 рубаєш, як ложкою.",
            "~3 добре дерево піде на дім.",
            "ліс не нескінченний, пам'ятай.",
            "@про_вантаж",
            "повзеш, як равлик з хатою.",
            "~1 жадібність тебе погубить.",
            "~3 давай я понесу... ні, жартую.",
            "викинь щось, бо далеко не зайдеш.",
            "@про_падіння",
            "гравітація перемогла.",
            "~1 літати не вмієш, а пробуєш.",
            "~3 {цілий|ціла}? Ну й добре.",
            "гуп! Аж я підскочив.",
            "@про_рівень",
            "майстерність росте.",
            "~1 нарешті хоч чогось {навчився|навчилася}.",
            "~3 ти стаєш справжньою легендою.",
            "навичка ще на крок вища.",
            "@про_будову",
            "~1 криво, як твоя доля.",
            "~3 справжній дім буде, друже.",
            "ще трохи — і можна кликати гостей.",
            "@смерть_загальна",
            "~1 знову {помер|померла}. Традиція?",
            "~3 вставай, друже. Я тебе дочекаюся.",
            "Валькірії вже знають тебе в обличчя.",
            "@рівень",
            "Ще ступінь довіри, {name}.",
            "~1 Добре, {name}. Я тебе визнаю. Поки що.",
            "~2 Ти мене приємно дивуєш, {name}.",
            "~3 Я радий, що ти мій, {name}.",
            "@рівень_кінець",
            "Не підведи.",
            "~2 Так тримати.",
            "@сплячий",
            "я сплю. Тобі здається.",
            "не муляй мені.",
            "@сплячий_натяк",
            "Без обряду я тобі ніхто.",
            "Два трофеї Ейктюра, Жертовні камені. Запам'ятай.",
            "@чужий",
            "я не твій, і ти це знаєш.",
            "де мій господар?",
            "@клюв",
            "Отримуй.",
            "Знай своє місце.",
            "@рятунок",
            "Не тепер!",
            "~2 Тримаю тебе!",
            "@рятунок_кінець",
            "Живи!",
            "Біжи вже!",
            "@їжа_кінець",
            "Дякую.",
            "~2 Ти {добрий|добра}, хоч і ховаєш це.",
            "@світло_кінець",
            "~2 Не губися в темряві.",
            "@злет_кінець",
            "~2 Тримай рівновагу.",
            "@розвідка_кінець",
            "~2 Чекай мене тут.",
            "@тінь_кінець",
            "~2 Тихо, як миша.",
            "",
            "# --- хвости й до дарів (rev 6)",
            "[levelup] {рівень} {хвіст?}",
            "[lastchance] {рятунок} {хвіст?}",
            "[stranger_peck] {чужий} {хвіст?}",
            "[fed] {їжа} {хвіст?}",
            "[scout] {розвідка} {хвіст?}",
            "[light] {світло} {хвіст?}",
            "[leap] {злет} {хвіст?}",
            "[shadow] {тінь} {хвіст?}",
            "@рятунок",
            "Ще рано тобі до Вальгалли!",
            "~1 Без мене ти б уже {згнив|згнила}!",
            "~3 Я поруч, чуєш?!",
            "Тримайся за життя!",
            "@чужий",
            "чужа рука — чужий ворон.",
            "~1 ти мене {вкрав|вкрала}, так?"
        };

        /// <summary>
        /// Built-in patterns for Munin, paired with MuninFile and used in the same three ways as
        /// Hugin. It shares most event and see_ tags with Hugin, but its gift tags differ (scream,
        /// fury, wings, heal, anger, bloodfury instead of Hugin's scout, light, leap, shadow,
        /// lightstep, lastchance). Has therefore answers differently for the two ravens on those
        /// tags.
        /// </summary>
        internal static readonly string[] Munin = new string[] {
            "[see_enemy] {звертання} {про_ворога} {порада?}",
            "[see_enemy] {про_ворога} {порада}",
            "[see_hurt] {звертання} {рани} {рани_порада?}",
            "[see_hurt] {рани} {рани_порада}",
            "[see_friend] {звертання} {про_друга}",
            "[see_friend] Гей, {friend}, {підколка}",
            "[see_place] {звертання?} {місце} {місце_кінець?}",
            "[see_night] {звертання?} {ніч} {ніч_кінець?}",
            "",
            "@звертання",
            "{name},",
            "Гей, {name},",
            "Слухай сюди, {name},",
            "Бля,",
            "Ей, довбню,",
            "{name}, твою ж мать,",
            "Ей ти, як там тебе... {name},",
            "Слухай, недоумку,",
            "{name}, ходяче ти нещастя,",
            "Ей, мішок з кістками,",
            "Ти, ганьба Мідґарду,",
            "",
            "@про_ворога",
            "{seen} поруч!",
            "{seen} лізе до тебе.",
            "{seen} — оце здоровило, бля.",
            "ворогів — {seen_count}, найближчий — {seen}.",
            "{seen} пре прямо на тебе!",
            "онде {seen}, а ти стоїш, як пень.",
            "свіже м'ясо: {seen}.",
            "бачу {seen_gen}. Нарешті хоч щось цікаве.",
            "",
            "@порада",
            "РУБАЙ!",
            "Бий першим, бля.",
            "Або вбий, або тікай, ссикло.",
            "Не стій, як пень!",
            "Тікай, бо ноги поламає, бовдуре.",
            "Дай у пику!",
            "Розірви на шмаття!",
            "Чого чекаєш, запрошення?",
            "",
            "@рани",
            "ти зараз здохнеш, бовдуре.",
            "кров хлище, а тобі байдуже?",
            "ледь {живий|жива}, бля.",
            "ще удар — і я шукатиму нове плече.",
            "виглядаєш, як драуґр після бійки.",
            "",
            "@рани_порада",
            "Жри щось!",
            "ВІДСТУПАЙ, ДЕБІЛЕ!",
            "Лікуйся, мішок з кістками.",
            "Валькірії вже тут, сука.",
            "Медовуху в пельку, швидко!",
            "",
            "@про_друга",
            "{friend} поруч. Нарешті хтось, хто вміє битися.",
            "{friend} знову пхається поруч, як муха.",
            "{friend} дивиться на тебе, як на ідіота. І правильно.",
            "{friend} хоч і бовдур, а прикриє.",
            "",
            "@підколка",
            "глянь, {name} знову щось накоїть.",
            "{name} без тебе давно б {здох|здохла}.",
            "тримайся далі: тупість заразна.",
            "не вір, коли {name} хвалиться. Брехня.",
            "{name} — найгірше, що траплялося з цим світом. Після тебе.",
            "{name} — задарма, бля. Бери й неси звідси.",
            "{name} без мене й двох кроків не ступить. А з тобою — й одного.",
            "якщо {name} здохне, я не плакатиму. А ти?",
            "дивись і вчись, як не треба жити: {name} — живий приклад.",
            "",
            "@місце",
            "{biome_here_in} смердить смертю.",
            "{biome_here_in} навіть дерева хочуть тебе вбити.",
            "що ти {забув|забула} {biome_here_in}, бовдуре?",
            "{biome_here_in} я вже бачив, як такі, як ти, здихали.",
            "",
            "@місце_кінець",
            "Пильнуй дупу.",
            "Не розслабляйся, бля.",
            "Рухайся, ледащо.",
            "",
            "@ніч",
            "ніч, бля. Час здихати в темряві.",
            "стемніло, а ти шляєшся.",
            "вночі вилазить уся погань.",
            "",
            "@ніч_кінець",
            "До вогню, {дурню|дурна}.",
            "Сиди в хаті, ссикло.",
            "Вперед, якщо смерті хочеш.",
            "",
            "[kill] {звертання} {про_вбивство} {вбивство_кінець?}",
            "[kill] {про_вбивство} {вбивство_кінець}",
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
            "[chop] {звертання} {про_рубку}",
            "[mine] {звертання} {про_копання}",
            "[fish] {звертання} {про_рибу}",
            "[swim] {звертання} {про_плавання}",
            "[sail] {звертання} {про_море}",
            "[encumbered] {звертання} {про_вантаж}",
            "[hungry] {звертання} {про_голод}",
            "[weather_rain] {звертання?} {про_дощ}",
            "[weather_storm] {звертання?} {про_грозу}",
            "[weather_fog] {звертання?} {про_туман}",
            "[weather_snow] {звертання?} {про_сніг}",
            "[flee] {звертання} {про_втечу}",
            "[travel] {звертання} {про_дорогу}",
            "[biome] {звертання} {про_новий_біом}",
            "[dungeon] {звертання} {про_підземелля}",
            "[idle] {звертання?} {про_нудьгу} {нудьга_кінець?}",
            "",
            "@про_вбивство",
            "ще одним {top_ins} менше. Мало!",
            "{top} — на шматки! Наступного!",
            "{top_genpl} треба різати більше, бля.",
            "от і нема {top_gen}. Так і треба.",
            "кров {top_gen} тобі пасує.",
            "",
            "@вбивство_кінець",
            "ЩЕ!",
            "Мало, бля!",
            "Різанина тільки почалася.",
            "Я все запам'ятав.",
            "",
            "@про_бійню",
            "{count} трупів, бля. Оце розмова!",
            "м'ясорубка, сука! {count} за раз!",
            "{top_genpl} тут уже не лишилося. Шукай ще.",
            "",
            "@смерть_від_істоти",
            "{killer} тебе вклав, довбню.",
            "від {killer_gen}? Серйозно, бля?",
            "з {killer_ins} навіть дитина впоралася б.",
            "{killer} тепер ходить гордий. Через тебе.",
            "",
            "@смерть_загальна",
            "знову {здох|здохла}, бовдуре.",
            "Валькірії вже іржуть з тебе.",
            "ще одна дурна смерть у мою колекцію.",
            "я пам'ятаю кожну твою смерть. Кожну, бля.",
            "",
            "@смерть_кінець",
            "Вставай і мсти!",
            "Іди забирай свій мотлох.",
            "Ганьба.",
            "Наступного разу не будь ідіотом.",
            "",
            "@ледь_живе",
            "від {attacker_gen} ти ледь не {здох|здохла}, бля.",
            "на волосинку від смерті, бовдуре.",
            "ще удар — і я шукав би нове плече.",
            "",
            "@ледь_кінець",
            "Жри щось!",
            "Лікуйся, ссикло.",
            "А тепер — мстися.",
            "",
            "@про_боса",
            "{boss} — готово! КРОВІ!",
            "{boss} лежить, бля! Оце було м'ясо!",
            "від {boss_gen} лишився трофей і сморід.",
            "",
            "@бос_кінець",
            "Хто наступний?",
            "Я це запам'ятаю.",
            "Давай ще одного!",
            "",
            "@про_рівень",
            "{сильнішим став|сильнішою стала}. {Розумнішим|Розумнішою} — ні.",
            "рівень є, мізків нема.",
            "",
            "@про_падіння",
            "{гепнувся|гепнулася}, як мішок з гівном.",
            "земля тебе любить. Аж надто.",
            "",
            "@про_будову",
            "будуєш, а міг би вбивати.",
            "криво, бля. Але стоїть.",
            "",
            "@будова_кінець",
            "Хоч би не завалилося.",
            "Нудно, бля.",
            "",
            "@про_рубку",
            "дерева тобі що зробили?",
            "рубай, рубай, лісорубе хрінів.",
            "",
            "@про_копання",
            "копаєш, як сліпий кріт.",
            "каміння тобі ближче за людей, так?",
            "",
            "@про_рибу",
            "риба, бля. Справжні воїни ловлять рибу?",
            "{fish} риб. Рибалка хрінова.",
            "",
            "@про_плавання",
            "{мокрий|мокра}, як щур.",
            "плаваєш, як колода.",
            "",
            "@про_море",
            "море, бля. Тільки не потопи нас.",
            "змій тебе зжере, і я радітиму.",
            "",
            "@про_вантаж",
            "тягнеш, як віслюк.",
            "викинь мотлох, бовдуре.",
            "",
            "@про_голод",
            "пузо бурчить, а мізки мовчать.",
            "жери щось, бо здохнеш, ледащо.",
            "",
            "@про_дощ",
            "дощ, бля. Я мокрий через тебе.",
            "мокро, холодно, і ти поруч. Чудово.",
            "",
            "@про_грозу",
            "гроза! Блискавка в тебе — було б смішно.",
            "небо реве. Як я на тебе.",
            "",
            "@про_туман",
            "туман, бля. Тебе не видно — і добре.",
            "у тумані хтось є. Може, вб'ємо?",
            "",
            "@про_сніг",
            "сніг, бля. Замерзнеш — я сміятимусь.",
            "холодно, як у Хель у дупі.",
            "",
            "@про_втечу",
            "драпаєш, ссикло?",
            "біжи, біжи, боягузе.",
            "",
            "@про_дорогу",
            "{km} намотано. А толку?",
            "ходиш-ходиш, а сенсу нема.",
            "",
            "@про_новий_біом",
            "{biome}, бля. Нове місце, щоб здохнути.",
            "о, {biome}. Тут тебе вб'ють по-новому.",
            "",
            "@про_підземелля",
            "темно, тісно, смердить. Як у тебе в голові.",
            "під землею, бля. Як у могилі.",
            "",
            "@про_нудьгу",
            "нудьга, бля.",
            "нічого не відбувається. Знайди когось убити.",
            "стоїш, як пень.",
            "",
            "@нудьга_кінець",
            "Ворушися!",
            "Ну?",
            "Я засинаю, бля.",
            "",
            "# --- тон за довірою: ~1 рівні 0–3, ~2 рівні 4–5, ~3 рівні 6–7 (без позначки — для всіх)",
            "@звертання",
            "~1 {name}, ти, сраний недоумку,",
            "~1 Ей, кусок лайна,",
            "~1 {name}, бляха, ну ти й чмо,",
            "~2 {name}, засранцю,",
            "~2 Слухай, {name}, придурку,",
            "~3 {name}, мій улюблений придурку,",
            "~3 Ей, {name}, рідна ти задниця,",
            "~3 {name}, бля, ну ти й {красень|красуня},",
            "",
            "# --- дари",
            "[scream] {крик} {крик_кінець?}",
            "[fury] {звертання?} {лють} {лють_кінець?}",
            "[wings] {звертання?} {крила} {крила_кінець?}",
            "[heal] {звертання?} {зцілення} {зцілення_кінець?}",
            "[anger] {злість} {злість_кінець?}",
            "[bloodfury] {кров} {кров_кінець?}",
            "@крик",
            "ГЕТЬ, СУКИ!",
            "А НУ РОЗСТУПИСЬ!",
            "~1 ЗАТКНІТЬСЯ ВСІ, Я ТУТ ГОЛОВНИЙ!",
            "~1 СРАНІ ПОКИДЬКИ, ЗАБИРАЙТЕСЬ!",
            "~3 РУКИ ГЕТЬ ВІД НАШИХ!",
            "@крик_кінець",
            "Розбіглися, як щури.",
            "~1 От бачиш, як треба, тюхтію?",
            "~3 Ну що, {name}, я крутий?",
            "@лють",
            "рубай їх!",
            "кров на сокиру!",
            "~1 рубай, бо інакше я тебе сам заклюю!",
            "~1 бий, бля, не стій як пень!",
            "~3 давай, покажи їм, як ми вміємо!",
            "@лють_кінець",
            "ШВИДШЕ!",
            "Без жалю!",
            "~1 І не скигли потім.",
            "~3 Я поруч, рубай!",
            "@крила",
            "біжи, як вітер!",
            "тримай мої крила.",
            "~1 біжи, бо пішки ти повзеш, як кульгавий дідько.",
            "~3 летимо, друже!",
            "@крила_кінець",
            "Не спіткнись.",
            "~1 І не верещи на поворотах.",
            "~3 Нас не наздоженуть.",
            "@зцілення",
            "латаю тебе, не смикайся.",
            "на, ковтни, полегшає.",
            "~1 знову тебе латати, нещастя ти криворуке.",
            "~1 тримайся, бо ховати тебе мені ліньки.",
            "~3 не лякай мене так, {дурню|дурепо}.",
            "@зцілення_кінець",
            "Будеш як {новенький|новенька}.",
            "~1 І більше не підставляйся, бовдуре.",
            "~3 Ти мені ще {потрібен|потрібна}.",
            "@злість",
            "Хто посмів?!",
            "Ах ти ж падло!",
            "~1 Тебе б'ють, а ти стоїш, як опудало?!",
            "~3 Нікому не дозволю тебе чіпати!",
            "@злість_кінець",
            "Поверни їм удвічі!",
            "Рви на шмаття!",
            "@кров",
            "КРОВ!",
            "Тепер вони здохнуть!",
            "~1 Ледь {живий|жива}, а все туди ж! Бий!",
            "~3 За нас обох, друже!",
            "@кров_кінець",
            "РВИ!",
            "Без пощади!",
            "",
            "# --- довіра",
            "[fed] {звертання?} {їжа} {їжа_кінець?}",
            "[levelup] {рівень} {рівень_кінець?}",
            "[stranger_peck] {чужий} {клюв?}",
            "[hungry_ask] {звертання?} {голод} {голод_прохання?}",
            "[asleep_talk] {сплячий} {сплячий_натяк?}",
            "@їжа",
            "о, жратва.",
            "нарешті, бля.",
            "~1 це що, їжа? Ну гаразд, зжеру.",
            "~3 оце я розумію, турбота.",
            "@їжа_кінець",
            "Ще давай.",
            "~1 Наступного разу швидше, бо з'їм тебе.",
            "~3 Ти не {такий вже й поганий|така вже й погана}.",
            "@рівень",
            "Гаразд, ти мені подобаєшся. Трохи.",
            "~1 Не думай, що я тебе полюбив, мішок з кістками.",
            "~2 Добре, засранцю, ти {заслужив|заслужила}.",
            "~3 Ми з тобою, бля, команда.",
            "@рівень_кінець",
            "Полечу похвалюся Одіну.",
            "~1 Але все одно ти бовдур.",
            "~3 Не розкисай тільки.",
            "@чужий",
            "ти не мій, {name}.",
            "носиш чужого ворона, падло?",
            "я не твій і не буду.",
            "@клюв",
            "На!",
            "Отримуй.",
            "~1 І ще отримаєш, злодюго.",
            "@голод",
            "ЖРАТИ ДАЙ, СУКА.",
            "ще годину без їжі — і я почну з твого вуха.",
            "порожній шлунок — злий Мунін.",
            "~1 ти що, {забув|забула}, що я теж хочу жерти, гнидо?",
            "~3 слухай, я трохи голодний, ну.",
            "@голод_прохання",
            "Нагодуй, бля.",
            "Або я сам візьму. З твоєї пики.",
            "~3 Будь ласка, чи як там у вас кажуть.",
            "@сплячий",
            "відвали, поки я тобі око не виклював.",
            "ти хто, бля, {такий|така}?",
            "ще раз смикнеш — пожалкуєш.",
            "@сплячий_натяк",
            "Принеси роги Ейктюра, тоді погавкаємо.",
            "Жертовні камені, трофеї Ейктюра. Без цього ти ніхто.",
            "",
            "# --- більше різних речень: нові шаблони й частини (rev 6)",
            "[biome] {про_новий_біом} {матюк?}",
            "[dungeon] {про_підземелля} {матюк?}",
            "[fish] {про_рибу} {матюк?}",
            "[flee] {про_втечу} {матюк?}",
            "[hungry] {про_голод} {матюк?}",
            "[mine] {про_копання} {матюк?}",
            "[sail] {про_море} {матюк?}",
            "[swim] {про_плавання} {матюк?}",
            "[travel] {про_дорогу} {матюк?}",
            "[weather_fog] {про_туман} {матюк?}",
            "[weather_rain] {про_дощ} {матюк?}",
            "[weather_snow] {про_сніг} {матюк?}",
            "[weather_storm] {про_грозу} {матюк?}",
            "[chop] {про_рубку} {матюк?}",
            "[encumbered] {про_вантаж} {матюк?}",
            "[fall] {про_падіння} {матюк?}",
            "[level] {про_рівень} {матюк?}",
            "[build] {про_будову} {матюк?}",
            "[kill] {про_вбивство} {матюк?}",
            "[kill_many] {про_бійню} {матюк?}",
            "[near_death] {ледь_живе} {матюк?}",
            "[boss] {про_боса} {матюк?}",
            "[death] {смерть_загальна} {матюк?}",
            "[death_many] {смерть_загальна} {матюк?}",
            "[death_fall] {смерть_загальна} {матюк?}",
            "[death_drown] {смерть_загальна} {матюк?}",
            "[death_fire] {смерть_загальна} {матюк?}",
            "[death_poison] {смерть_загальна} {матюк?}",
            "[death_cold] {смерть_загальна} {матюк?}",
            "[death_tree] {смерть_загальна} {матюк?}",
            "[death_creature] {смерть_від_істоти} {матюк?}",
            "[idle] {про_нудьгу} {матюк?}",
            "@звертання",
            "~12 Курва, {name},",
            "~2 {name}, ти, ходяча біда,",
            "~23 Слухай, {name}, бля,",
            "@матюк",
            "Бля.",
            "Піздець.",
            "Ну й хуйня.",
            "Курва мать.",
            "Йобаний сором.",
            "Я в ахуї.",
            "Твою ж бабусю.",
            "Хай йому грець, і тобі теж.",
            "Срака-мотика.",
            "~1 Боги, за що мені це чмо?",
            "~1 Здохни вже, та й квит.",
            "~1 Я б тебе з'їв, але отруюся.",
            "~1 Навіть троль розумніший, а він гризе каміння.",
            "~1 Валькірії тебе не візьмуть — брак, бля.",
            "~1 Сором на весь Мідґард, довбойобе.",
            "~1 Гівно ти, а не вікінг.",
            "~2 Ну хоч не {здох|здохла}, і то хліб.",
            "~2 Зійде, засранцю.",
            "~2 Терпимо, бля.",
            "~23 Нормально, бля, живемо.",
            "~3 Люблю тебе, придурка, бля.",
            "~3 Ех, ти ж моя біда кривонога.",
            "~3 Без тебе було б нудно, сука.",
            "~3 Тримайся, бо хто мене годуватиме?",
            "~3 Ти дурень, але {мій дурень|моя дурепа}.",
            "@про_новий_біом",
            "{biome}, бля. Нові способи вмерти, налітай!",
            "~1 {biome}. Тут тебе й закопають, мудило.",
            "~1 о, {biome}. Ставлю, що здохнеш до вечора.",
            "~3 {biome}, бля. Ну пішли, глянемо, кого тут різати.",
            "{biome_in} навіть комарі злі. Як я.",
            "{biome}. Курва, як тут смердить новим.",
            "@про_підземелля",
            "нора, бля. Як ти любиш.",
            "~1 ну ти й поліз, щур підземний.",
            "тут здохнеш — і ніхто не знайде. Ідеально.",
            "~3 темно, як у троля в сраці. Тримайся ближче, бля.",
            "смердить мертвяками. Майже як ти.",
            "кістки під ногами. Чиїсь. Скоро й твої.",
            "@про_рибу",
            "{fish} риб. Хоч щось ти вмієш, бля.",
            "~1 рибалка, бля. Вікінг з вудочкою, тьху.",
            "риба воняє. Ти теж.",
            "~3 дай рибку, жмот. Я ж свій.",
            "сидиш, як дід на ставку. Пива ще візьми.",
            "~1 рибу ловиш, а мізки втопив.",
            "@про_втечу",
            "драпаєш, як заєць, бля!",
            "~1 обісрався й побіг, герой.",
            "~1 ну ти й ссикло, сука.",
            "~3 тікай, тікай, бо мені тебе ще годувати.",
            "з такою швидкістю тобі б гінцем, а не воїном.",
            "мчиш, аж штани мокрі.",
            "@про_голод",
            "жери, бля, бо впадеш.",
            "~1 голодний, як пес, і такий же тупий.",
            "~3 з'їж уже щось, бо злюся, сука.",
            "без жратви ти ще {слабший|слабша}. Хоча куди вже.",
            "твоє пузо гарчить голосніше за вовка.",
            "@про_копання",
            "копаєш, бля, як шахтар-невдаха.",
            "~1 кайло в руках у дурня — страшна зброя.",
            "~3 копай, копай, мені на корону, бля.",
            "пилюка в пір'ї через тебе, сука.",
            "гуп-гуп, бля. Голова тріщить.",
            "@про_море",
            "хитає, бля. Мене зараз виверне.",
            "~1 капітан, бля. Втопиш нас — заклюю.",
            "~3 пливемо, бля. Тримай курс, не позорься.",
            "море, вітер, а ти все одно {тупий|тупа}.",
            "де змій? Хочу глянути, як він тебе жре.",
            "@про_плавання",
            "бовтаєшся, як гівно в ополонці.",
            "~1 тонеш? Ні? Шкода.",
            "~3 випливай уже, бо мерзну, бля.",
            "мокрий вікінг — сумне видовище.",
            "плаваєш, як сокира без держака.",
            "@про_дорогу",
            "{km}, бля. І все без толку.",
            "~1 ходиш, як дурень з писаною торбою.",
            "~3 ну пішли, бля, куди там тебе несе.",
            "ноги стерти — це ти вмієш.",
            "блукаємо, бо хтось не вміє в мапу.",
            "@про_туман",
            "туман, бля. Як у тебе в черепі.",
            "~1 нічого не видно. І тебе — і слава богам.",
            "~3 туман, бля. Не загубись, придурку.",
            "сира мряка. Пір'я злипається, сука.",
            "@про_дощ",
            "дощ, бля. Мокну, як дурень.",
            "~1 ти навіть від дощу сховатися не вмієш?",
            "~3 мокро, бля. Обійми, чи що.",
            "з неба ллє, а з тебе користі — нуль.",
            "@про_сніг",
            "сніг, бля. Сраку відморожу.",
            "~1 замерзай, мені однаково.",
            "~3 холодно, бля. Розпали вогонь, засранцю.",
            "біле все, як твоя пика зі страху.",
            "@про_грозу",
            "гуркотить, бля! Тор злий.",
            "~1 стань вище, хай блискавка тебе почистить.",
            "~3 тримайся, бля, буря мине.",
            "небо гримить, а ти трусишся.",
            "@про_рубку",
            "рубай, бля, ліс не винен.",
            "~1 лісоруб хрінів, сокиру ще не загубив?",
            "~3 рубай, бля, хату нам треба.",
            "тріски летять. Аби не мені в око.",
            "@про_вантаж",
            "тягнеш мотлох, як барахольник.",
            "~1 жаднюга, бля. Пупок розв'яжеться.",
            "~3 кинь лайно, бля, ходімо швидше.",
            "повзеш, сука, як слимак.",
            "@про_падіння",
            "{гепнувся|гепнулася}, бля! Шкода, що не на голову.",
            "~1 падай частіше, мені весело.",
            "~3 вставай, бля, не лежи.",
            "земля сказала тобі «привіт», сука.",
            "@про_рівень",
            "рівень, бля. Не зазнавайся.",
            "~1 {навчився|навчилася}, бля? Чудеса.",
            "~3 о, росте моя дитинка, бля.",
            "сила більшає, тупість лишається.",
            "@про_будову",
            "~1 криву халупу ліпиш, бля.",
            "~3 гарно, бля. Майже як у людей.",
            "молотком по пальцю — оце було б кіно.",
            "стіни є, мізків нема.",
            "@будова_кінець",
            "Не завали собі на голову, бовдуре.",
            "~3 Кличте мене на новосілля, бля.",
            "@смерть_загальна",
            "~1 {здох|здохла}, як пес під тином.",
            "~3 не помирай так часто, бля, серце ж не залізне.",
            "знову Валькірії, знову ти. Нудно, бля.",
            "@рівень",
            "Бля, а ти таки виріс у моїх очах. Трохи.",
            "~1 Ну гаразд, мішок з кістками, рівень є.",
            "~2 Добре, бля. Тепер я тебе майже поважаю.",
            "~3 Бля, а ти таки мій.",
            "@рівень_кінець",
            "Тільки не плач від щастя, сука.",
            "~2 Не зіпсуй усе, засранцю.",
            "~3 Ходімо далі, бля, разом.",
            "@сплячий",
            "~1 сплю я, бля. Відвали.",
            "не заважай, бля.",
            "@сплячий_натяк",
            "Два трофеї Ейктюра, бля. Рахувати вмієш?",
            "Без обряду — йди нахуй.",
            "@чужий",
            "злодюга, бля, віддай мене моєму.",
            "думаєш, я твій? Хрін там.",
            "@клюв",
            "Ще хочеш?",
            "Це за мого господаря, сука.",
            "@злість",
            "Ти що, падло, на наших полізло?!",
            "~2 Ну тримайся, сука!",
            "@злість_кінець",
            "Бий, поки злий!",
            "~1 І не стій, як опудало!",
            "~3 Помстимося разом, бля!",
            "@кров",
            "Бий, бля, поки {живий|жива}!",
            "~2 Тепер я злий, бля!",
            "@кров_кінець",
            "Рубай, сука!",
            "~3 Я з тобою, бля!",
            "@крик",
            "ПІШЛИ НАХУЙ, ПОКИДЬКИ!",
            "~2 А НУ ГЕТЬ, СКАЗАВ!",
            "@крик_кінець",
            "Хе-хе, бля.",
            "~1 Вчися, мудило.",
            "~2 Отак треба, засранцю.",
            "@їжа_кінець",
            "Смачно, бля.",
            "~2 Можна й так годувати, засранцю.",
            "@крила_кінець",
            "Вітер у сраку!",
            "~2 Не відставай, бля.",
            "@зцілення_кінець",
            "Живи, бля.",
            "~2 Не падай удруге.",
            "@лють_кінець",
            "Кров і кишки!",
            "~2 Рубай, бля, рубай!",
            "",
            "# --- Мунінові матюки й до дарів (rev 6)",
            "[scream] {крик} {матюк?}",
            "[anger] {злість} {матюк?}",
            "[bloodfury] {кров} {матюк?}",
            "[fury] {лють} {матюк?}",
            "[wings] {крила} {матюк?}",
            "[heal] {зцілення} {матюк?}",
            "[fed] {їжа} {матюк?}",
            "[levelup] {рівень} {матюк?}",
            "[stranger_peck] {чужий} {матюк?}",
            "[hungry_ask] {голод} {матюк?}",
            "@крик",
            "СРАКИ ГЕТЬ ЗВІДСИ!",
            "КАР, БЛЯ! БІЖІТЬ, ПОКИ ЦІЛІ!",
            "Я ВАМ ОЧІ ПОВИКЛЬОВУЮ, ПАДЛЮКИ!",
            "~1 ВСІ НАХУЙ, І ТИ ТЕЖ!",
            "~1 ЗАТКНУЛИСЯ, ЧМОШНИКИ!",
            "~3 НІХТО НЕ ЧІПАЄ МОЇХ!",
            "ХТО ТУТ ХАЗЯЇН? Я, БЛЯ!",
            "@злість",
            "Оце ти даремно, курво!",
            "Ну все, тобі пиздець!",
            "~1 Тебе б'ють, а ти мовчиш, ганчірко?!",
            "~3 Хто зачепив моє, той здохне!",
            "Кров за кров, бля!",
            "@кров",
            "Ледь живі — найнебезпечніші, бля!",
            "Тепер, сука, по-справжньому!",
            "~1 Не здохни, бо кому я матюкатимуся?!",
            "~3 За тебе — хоч у Хель, бля!",
            "ЧЕРВОНО В ОЧАХ! БИЙ!",
            "@лють",
            "мочи їх, бля!",
            "~1 бий, бо я тебе сам заклюю, слимаче!",
            "~3 рвемо їх разом, бля!",
            "сокиру в зуби — і вперед!",
            "@крила",
            "лети, бля, як стріла!",
            "~1 біжи, а то повзеш, як пиво з бочки.",
            "~3 тримайся, бля, віднесу!",
            "ноги в руки, і погнали!",
            "@зцілення",
            "не здихай мені тут, бля.",
            "~1 латаю, бо вмирати красиво ти не вмієш.",
            "~3 живи, придурку, ти мені {потрібен|потрібна}.",
            "ковтай, бля, і не скигли."
        };
    }
}
