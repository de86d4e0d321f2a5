/*
 * Builds an in-game sound browser from prefabs whose names start with sfx_, found in the ZNetScene
 * list and among loaded root objects with no scene, sorted by lower-case name. Body draws the
 * panel on each GUI pass and lays out only the rows in view. The list is filtered by search text,
 * a group guessed from the name, and a set of starred names saved to a text file. Each row can
 * play the sound forward through RavenFx, play one clip reversed through SoundBack, or toggle its
 * star. Reversals that are not ready yet are queued and started from Update, and spawned playback
 * objects are tracked in one list so StopAll and Closed can destroy them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Sound library. Every sound in the game is one prefab named sfx_...: an AudioSource plus, often,
    /// a ZSFX with several clips. They are gathered from the ZNetScene and from the loaded root objects
    /// that belong to no scene.
    /// </summary>
    internal class SoundPanel : MonoBehaviour
    {
        /// <summary>
        /// Fixed height of one list row. Body uses it both to place rows and to work out which rows
        /// are in view from the scroll offset, so changing it changes both together.
        /// </summary>
        private const float RowH = 26f;

        /// <summary>Where the chosen ones are kept: one name per line.</summary>
        private static string ChosenFile => Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "sounds_chosen.txt");

        /// <summary>Groups the player recognises. Assigned by looking at the prefab name.</summary>
        private static readonly string[] Groups = { "Усі", "Ворони", "Магія", "Боси", "Істоти", "Зброя", "Гравець", "Будова", "Довкілля", "Інше" };

        /// <summary>Hand-made note: where a vanilla sound is already used by the mod.</summary>
        private static readonly Dictionary<string, string> Used = new Dictionary<string, string>
        {
            { "sfx_raven_kaw", "обряд, удар ворона, Вірність" },
            { "sfx_raven_flap", "купол, злет, удар ворона" },
            { "sfx_offering", "обряд, купол" },
            { "sfx_levelup", "обряд, вишкіл" },
            { "sfx_bossstone_attach_done", "обряд" },
        };

        /// <summary>
        /// One library entry. Lower is the lower-case name used for sorting and search. Variants
        /// and Clips come from the ZSFX clip list when it has entries, otherwise from the
        /// AudioSource's single clip, and stay 0 and null if neither exists. Length is the longest
        /// clip in seconds.
        /// </summary>
        private sealed class Snd
        {
            public string Name;
            public string Lower;
            public string Group;
            public GameObject Prefab;
            public int Variants;
            public AudioClip[] Clips;
            public float Length;
        }

        /// <summary>
        /// Filter text; Shown trims and lower-cases it before matching.
        /// </summary>
        private string _search = "";
        /// <summary>
        /// Current group; it starts at the first entry of Groups, which Shown treats as no group
        /// filter.
        /// </summary>
        private string _group = "Усі";
        private Vector2 _scroll;
        /// <summary>
        /// Status line drawn under the list, overwritten by play, stop and save actions.
        /// </summary>
        private string _note = "";
        /// <summary>
        /// Duration factor passed to both forward and reversed playback; the slider keeps it
        /// between 0.5 and 3 in steps of 0.05.
        /// </summary>
        private float _stretch = 1f;

        /// <summary>
        /// Starred prefab names, loaded from ChosenFile in Awake and rewritten to it on every star
        /// toggle.
        /// </summary>
        private readonly HashSet<string> _chosen = new HashSet<string>();
        private bool _chosenOnly;
        private bool _skipQuiet;
        /// <summary>
        /// Objects spawned by playback; Update drops the ones already destroyed, and StopAll
        /// destroys the rest.
        /// </summary>
        private readonly List<GameObject> _playing = new List<GameObject>();
        /// <summary>
        /// Reverse requests whose clip SoundBack has not made yet; Update starts each one as soon
        /// as SoundBack.Made turns true, and StopAll drops them without playing.
        /// </summary>
        private readonly List<KeyValuePair<Snd, AudioClip>> _backWaiting = new List<KeyValuePair<Snd, AudioClip>>();

        /// <summary>
        /// Null until the first Body call runs Collect.
        /// </summary>
        private List<Snd> _all;
        /// <summary>
        /// Cached filtered list; _shownKey records the filter state it was built for, and setting
        /// the key to null forces a rebuild.
        /// </summary>
        private List<Snd> _shown;
        private string _shownKey;
        /// <summary>
        /// Created on the first Body call, since GUI.skin is meant to be read during GUI drawing.
        /// </summary>
        private GUIStyle _row, _used, _star;

        private void Awake()
        {
            ReadChosen();
        }

        /// <summary>
        /// Called when the panel closes; it stops everything still playing from it and forgets
        /// pending reversals.
        /// </summary>
        internal void Closed()
        {
            StopAll();
        }

        /// <summary>
        /// Rebuilds the whole library from scratch. The dictionary is keyed by exact prefab name,
        /// so a ZNetScene prefab wins over a same-named root object found later, and duplicates
        /// collapse to one entry.
        /// </summary>
        private void Collect()
        {
            Dictionary<string, Snd> found = new Dictionary<string, Snd>();
            if (ZNetScene.instance != null)
            {
                foreach (GameObject p in ZNetScene.instance.m_prefabs) Add(found, p);
            }

            // Prefabs outside the ZNetScene: loaded root objects that belong to no scene.
            GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
            for (int i = 0; i < all.Length; i++)
            {
                GameObject g = all[i];
                // Requiring no parent keeps only root objects, so child objects inside a prefab
                // are not added as separate sounds.
                if (g != null && g.transform.parent == null && !g.scene.IsValid()) Add(found, g);
            }

            _all = new List<Snd>(found.Values);
            // An ordinal sort on the lower-case name gives an alphabetical order that does not
            // depend on culture.
            _all.Sort((a, b) => string.CompareOrdinal(a.Lower, b.Lower));
            // Clearing the cache key makes the next Shown call refilter against the new list.
            _shownKey = null;
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Sound library: " + _all.Count + " sounds");
            }
        }

        /// <summary>
        /// Filters and converts one object. It rejects nulls, names already taken, names not
        /// starting with sfx_ in any letter case, and clones; the AudioSource search also looks at
        /// inactive children.
        /// </summary>
        private static void Add(Dictionary<string, Snd> found, GameObject g)
        {
            // The duplicate check uses the original name while the prefix test uses the lower-case
            // one, so SFX_a and sfx_a would become two entries.
            if (g == null || found.ContainsKey(g.name)) return;
            string n = g.name.ToLowerInvariant();
            if (!n.StartsWith("sfx_") || n.Contains("(clone)")) return;
            if (g.GetComponent<ZNetView>() != null) return;               // a thing that has to be synchronised, not a sound
            AudioSource src = g.GetComponentInChildren<AudioSource>(true);
            if (src == null) return;                                       // a sound is an AudioSource; without one it does not sound

            Snd s = new Snd();
            s.Name = g.name;
            s.Lower = n;
            s.Prefab = g;
            // Clips come from the ZSFX list when it has any entries; a list holding only null
            // entries still sets Variants but leaves Length at 0.
            ZSFX z = g.GetComponentInChildren<ZSFX>(true);
            if (z != null && z.m_audioClips != null && z.m_audioClips.Length > 0)
            {
                s.Variants = z.m_audioClips.Length;
                s.Clips = z.m_audioClips;
                // Length is the longest variant: clips of 0.4 s and 1.2 s give 1.2.
                foreach (AudioClip c in z.m_audioClips) if (c != null) s.Length = Mathf.Max(s.Length, c.length);
            }
            else if (src.clip != null)
            {
                s.Variants = 1;
                s.Length = src.clip.length;
                s.Clips = new AudioClip[] { src.clip };
            }
            s.Group = GroupOf(n);
            found[g.name] = s;
        }

        /// <summary>
        /// True if s contains any of the words as a plain substring, with no word boundaries, so
        /// hit also matches inside longer names.
        /// </summary>
        private static bool Any(string s, params string[] words)
        {
            foreach (string w in words) if (s.Contains(w)) return true;
            return false;
        }

        /// <summary>Guess a group from the name. The order matters: "raven" before anything else, then the big ones, then the weapons.</summary>
        private static string GroupOf(string n)
        {
            // The first match wins: sfx_troll_hit contains hit, so it goes to the weapons group
            // before the creatures check is reached.
            if (Any(n, "raven", "crow", "bird", "gull", "seagal", "odin")) return "Ворони";
            if (Any(n, "eikthyr", "gd_king", "elder", "bonemass", "dragon", "moder", "goblinking", "yagluth", "seekerqueen",
                       "queen", "fader", "boss")) return "Боси";
            if (Any(n, "staff", "magic", "spell", "eitr", "lightning", "frost", "fireball", "demister", "wisp", "guardian",
                       "gp_", "shield_", "summon", "rune", "portal", "teleport", "mead", "potion")) return "Магія";
            if (Any(n, "sword", "axe", "bow", "arrow", "club", "knife", "spear", "mace", "atgeir", "sledge", "crossbow",
                       "hit", "swing", "blocked", "parry", "weapon", "pickaxe", "throw", "bomb")) return "Зброя";
            if (Any(n, "greydwarf", "troll", "skeleton", "draugr", "wolf", "deer", "boar", "neck", "blob", "leech", "serpent",
                       "lox", "deathsquito", "fenring", "drake", "hatchling", "goblin", "fuling", "seeker", "gjall", "tick",
                       "dverger", "charred", "morgen", "asksvin", "volture", "bat", "ghost", "wraith", "abomination", "surtling",
                       "golem", "ulv", "cultist", "hare", "chicken", "hen", "fish", "bjorn", "bear", "unbjorn", "creature",
                       "monster", "growl", "alert", "death", "idle")) return "Істоти";
            if (Any(n, "player", "eat", "drink", "jump", "land", "footstep", "step", "swim", "dodge", "equip", "unequip",
                       "pickup", "dropped", "sleep", "rested", "hurt", "die", "emote", "level", "skill", "discover")) return "Гравець";
            if (Any(n, "build", "place", "wood", "stone", "door", "chest", "workbench", "forge", "smelter", "kiln",
                       "cauldron", "repair", "destroy", "remove", "piece", "craft", "cart", "ship", "boat", "sail", "lock")) return "Будова";
            if (Any(n, "wind", "rain", "water", "wave", "thunder", "tree", "bush", "rock", "fire", "torch", "lava", "ice",
                       "snow", "mist", "storm", "ambient", "ocean", "river", "mine", "ore", "dig", "geyser")) return "Довкілля";
            // Names that match no word fall into the last group.
            return "Інше";
        }

        /// <summary>
        /// Returns the filtered list and rebuilds it only when the key changes. The key covers
        /// search text, group, the chosen-only flag and the star count; the count, not the set
        /// itself, is enough because every toggle adds or removes one name.
        /// </summary>
        private List<Snd> Shown()
        {
            string key = _search + "|" + _group + "|" + _chosenOnly + "|" + _chosen.Count;
            if (_shown != null && key == _shownKey) return _shown;
            _shownKey = key;
            _shown = new List<Snd>();
            // Before Collect has run, the empty list is cached under the current key, so it stays
            // empty until the key changes or Collect clears it.
            if (_all == null) return _shown;
            string s = _search.Trim().ToLowerInvariant();
            foreach (Snd x in _all)
            {
                // An entry must pass the group, star and text filters together; an empty trimmed
                // search matches every entry.
                if (_group != "Усі" && x.Group != _group) continue;
                if (_chosenOnly && !_chosen.Contains(x.Name)) continue;
                if (s.Length > 0 && !x.Lower.Contains(s)) continue;
                _shown.Add(x);
            }
            return _shown;
        }

        /// <summary>
        /// Forward playback 1.6 units above the local player, stretched by _stretch; it does
        /// nothing when there is no local player or prefab. Afterwards SoundBack.Prepare is called
        /// for every clip, the same call PlayBack makes before queueing.
        /// </summary>
        private void Play(Snd s)
        {
            Player me = Player.m_localPlayer;
            if (me == null || s.Prefab == null) return;
            try
            {
                GameObject go = RavenFx.PlayStretched(s.Prefab, me.transform.position + Vector3.up * 1.6f, _stretch);
                if (go == null) { _note = "Не грає."; return; }
                _playing.Add(go);
                _note = "▶ " + s.Name + Len() + (s.Variants > 1 ? " (варіантів: " + s.Variants + ", щоразу інший)" : "");
                if (s.Clips != null) foreach (AudioClip c in s.Clips) SoundBack.Prepare(c);
            }
            catch (Exception ex) { _note = "Не грає: " + ex.Message; }
        }

        /// <summary>
        /// Suffix for status text: empty at the default factor, otherwise 1.25 gives ×1.25, 1.5
        /// gives ×1.5 and 2 gives ×2.0.
        /// </summary>
        private string Len()
        {
            return Mathf.Approximately(_stretch, 1f) ? "" : " ×" + _stretch.ToString("0.0#");
        }

        /// <summary>
        /// Destroys every tracked playback object that still exists and drops pending reversals.
        /// </summary>
        private void StopAll()
        {
            foreach (GameObject go in _playing) if (go != null) Destroy(go);
            _playing.Clear();
            _backWaiting.Clear();
        }

        /// <summary>
        /// Plays one random clip reversed. If SoundBack already has the reversed clip it plays at
        /// once; otherwise the clip is prepared and queued, and Update plays it once it is ready.
        /// </summary>
        private void PlayBack(Snd s)
        {
            if (s.Clips == null || s.Clips.Length == 0) { _note = "У цього звуку нема кліпу."; return; }
            // One variant per press, picked at random.
            AudioClip clip = null;
            // Up to eight random draws skip null entries in Clips; if all eight hit nulls, the
            // press only reports that there is no clip.
            for (int tried = 0; tried < 8 && clip == null; tried++)
                clip = s.Clips[UnityEngine.Random.Range(0, s.Clips.Length)];
            if (clip == null) { _note = "У цього звуку нема кліпу."; return; }

            // The variant number is 1-based and taken from the first matching index, so a
            // duplicated clip reports its first position.
            string which = s.Variants > 1 ? " (варіант " + (Array.IndexOf(s.Clips, clip) + 1) + " із " + s.Variants + ")" : "";
            if (SoundBack.Made(clip))
            {
                if (!Back(s, clip)) _note = "◀ " + s.Name + which + ": не вдалося записати.";
                else _note = "◀ " + s.Name + which + Len();
                return;
            }
            SoundBack.Prepare(clip);
            _backWaiting.Add(new KeyValuePair<Snd, AudioClip>(s, clip));
            _note = "◀ " + s.Name + which + ": записую (" + clip.length.ToString("0.0") + " с тиші — так довго, як звучить сам звук), тоді зіграю навпаки…";
        }

        /// <summary>Plays the reversed clip with the settings of the prefab's own AudioSource.</summary>
        private bool Back(Snd s, AudioClip clip)
        {
            // SoundBack.Get supplies the reversed clip; a null result or no local player returns
            // false so the caller can show the failure text.
            AudioClip back = SoundBack.Get(clip);
            Player me = Player.m_localPlayer;
            if (back == null || me == null) return false;
            // The prefab's own AudioSource, inactive children included, is passed as the settings
            // template; it is null if the prefab is gone.
            AudioSource setup = s.Prefab != null ? s.Prefab.GetComponentInChildren<AudioSource>(true) : null;
            // When _skipQuiet is set, the start offset comes from SoundBack.QuietStart of the
            // reversed clip; otherwise playback starts at 0.
            GameObject go = SoundBack.PlayClip(back, setup, me.transform.position + Vector3.up * 1.6f, null, _stretch,
                _skipQuiet ? SoundBack.QuietStart(back) : 0f, 0f);
            if (go != null) _playing.Add(go);
            return go != null;
        }

        /// <summary>
        /// Loads the star set, one trimmed name per line, skipping blank lines and lines that start
        /// with #. A missing file leaves the set empty, and a read error is logged with the set
        /// left empty.
        /// </summary>
        private void ReadChosen()
        {
            _chosen.Clear();
            try
            {
                if (!File.Exists(ChosenFile)) return;
                foreach (string line in File.ReadAllLines(ChosenFile, Encoding.UTF8))
                {
                    string t = line.Trim();
                    if (t.Length > 0 && !t.StartsWith("#")) _chosen.Add(t);
                }
            }
            catch (Exception ex) { if (Plugin.Instance != null) Plugin.Instance.Log("Chosen sounds could not be read: " + ex.Message); }
        }

        /// <summary>
        /// Writes the set sorted ordinally after a leading # header line, which ReadChosen skips,
        /// creating the folder first. The file is UTF-8 without a byte-order mark, and a failure is
        /// shown in the status line.
        /// </summary>
        private void SaveChosen()
        {
            try
            {
                List<string> all = new List<string>(_chosen);
                all.Sort(StringComparer.Ordinal);
                all.Insert(0, "# Обрані звуки з бібліотеки (raven sounds). Одна назва на рядок.");
                Directory.CreateDirectory(Path.GetDirectoryName(ChosenFile));
                File.WriteAllLines(ChosenFile, all.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception ex) { _note = "Не зберіг: " + ex.Message; }
        }

        /// <summary>
        /// Runs every frame: it prunes destroyed playback objects, then plays any queued reversal
        /// whose clip SoundBack now reports as made. Both loops run backwards so RemoveAt does not
        /// skip entries.
        /// </summary>
        private void Update()
        {
            for (int i = _playing.Count - 1; i >= 0; i--)
                if (_playing[i] == null) _playing.RemoveAt(i);

            for (int i = _backWaiting.Count - 1; i >= 0; i--)
            {
                KeyValuePair<Snd, AudioClip> w = _backWaiting[i];
                if (!SoundBack.Made(w.Value)) continue;
                _backWaiting.RemoveAt(i);
                _note = Back(w.Key, w.Value) ? "◀ " + w.Key.Name + ": навпаки (записано, далі грає одразу)." : "◀ " + w.Key.Name + ": не вдалося записати.";
            }
        }

        /// <summary>
        /// Draws the whole panel inside the caller's GUILayout area; height is used only to
        /// estimate how many rows are visible.
        /// </summary>
        internal void Body(float height)
        {
            if (_row == null)
            {
                _row = new GUIStyle(GUI.skin.label);
                _row.fontSize = 13;
                _row.wordWrap = false;
                _row.clipping = TextClipping.Clip;
                _used = new GUIStyle(_row);
                _used.normal.textColor = new Color(0.55f, 0.85f, 1f);
                _used.fontSize = 11;
                _star = new GUIStyle(GUI.skin.button);
                _star.fontSize = 14;
            }
            // The first draw triggers the scan, so the library reflects the prefabs loaded at that
            // moment until the refresh button rescans.
            if (_all == null) Collect();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Пошук:", GUILayout.Width(52));
            _search = GUILayout.TextField(_search ?? "");
            if (GUILayout.Button("×", GUILayout.Width(RowH))) _search = "";
            GUILayout.EndHorizontal();

            // Groups are laid out five per row in two rows: entries 0–4, then 5–9.
            for (int r = 0; r < 2; r++)
            {
                GUILayout.BeginHorizontal();
                for (int i = r * 5; i < Mathf.Min(Groups.Length, r * 5 + 5); i++)
                {
                    // A toggle drawn as a button; clicking the active one keeps it selected,
                    // because only a true result assigns.
                    if (GUILayout.Toggle(_group == Groups[i], Groups[i], "Button")) _group = Groups[i];
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.BeginHorizontal();
            _chosenOnly = GUILayout.Toggle(_chosenOnly, " лише обрані ★ (" + _chosen.Count + ")", "Button");
            if (GUILayout.Button("■ Тиша", GUILayout.Width(80)))
            {
                StopAll();
                _note = "Тиша.";
            }
            if (GUILayout.Button("Оновити список", GUILayout.Width(120))) Collect();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("Тривалість ×" + _stretch.ToString("0.00"), GUILayout.Width(120));
            // Rounding to twentieths snaps the slider to steps of 0.05: 1.237 × 20 = 24.74, which
            // rounds to 25 and gives 1.25.
            _stretch = Mathf.Round(GUILayout.HorizontalSlider(_stretch, 0.5f, 3f) * 20f) / 20f;
            if (GUILayout.Button("1×", GUILayout.Width(34))) _stretch = 1f;
            _skipQuiet = GUILayout.Toggle(_skipQuiet, " ◀ без тихого початку", GUILayout.Width(170));
            GUILayout.EndHorizontal();

            List<Snd> shown = Shown();
            GUILayout.Label("Звуків: " + shown.Count + (_all != null && shown.Count != _all.Count ? " із " + _all.Count : "")
                + (_playing.Count > 0 ? " · грає: " + _playing.Count : ""), new GUILayoutOption[0]);

            _scroll = GUILayout.BeginScrollView(_scroll, new GUILayoutOption[] { GUILayout.ExpandHeight(true) });
            // Visible height is estimated as height minus 280 for the controls above, with a
            // minimum of 100.
            float view = Mathf.Max(100f, height - 280f);
            // Only rows near the scroll position are drawn. With a scroll of 520 and 26-pixel
            // rows, first is 20 − 2 = 18, and last adds the rows that fit plus four spare, capped
            // at the list length.
            int first = Mathf.Max(0, Mathf.FloorToInt(_scroll.y / RowH) - 2);
            int last = Mathf.Min(shown.Count, first + Mathf.CeilToInt(view / RowH) + 4);
            // This spacer takes the place of the rows above first, so the scroll view keeps the
            // full list height.
            GUILayout.Space(first * RowH);
            for (int i = first; i < last; i++)
            {
                Snd s = shown[i];
                Rect r = GUILayoutUtility.GetRect(10f, RowH, new GUILayoutOption[] { GUILayout.ExpandWidth(true) });
                float x = r.x;
                float y = r.y + 2f;
                float h = RowH - 4f;

                if (GUI.Button(new Rect(x, y, 30f, h), "▶")) Play(s);
                x += 32f;
                if (GUI.Button(new Rect(x, y, 30f, h), "◀")) PlayBack(s);
                x += 34f;
                bool star = _chosen.Contains(s.Name);
                // GUI.color tints the star button gold when starred and grey otherwise; it is
                // reset to white right after so the following labels are not tinted.
                GUI.color = star ? new Color(1f, 0.83f, 0.30f) : new Color(0.6f, 0.6f, 0.6f);
                if (GUI.Button(new Rect(x, y, 30f, h), star ? "★" : "☆", _star))
                {
                    if (star) _chosen.Remove(s.Name); else _chosen.Add(s.Name);
                    // Each toggle saves the file at once and changes the star count, which also
                    // invalidates Shown's cache.
                    SaveChosen();
                }
                GUI.color = Color.white;
                x += 36f;

                // A sound of 1.23 s with three variants shows 1.2 с ×3; an entry with no clip
                // length shows only the variant count, if any.
                string rest = s.Length > 0f ? s.Length.ToString("0.0") + " с" : "";
                if (s.Variants > 1) rest += " ×" + s.Variants;
                GUI.Label(new Rect(x, r.y + 3f, 210f, h), s.Name, _row);
                x += 214f;
                GUI.Label(new Rect(x, r.y + 3f, 62f, h), rest, _row);
                x += 64f;
                string used;
                bool inUse = Used.TryGetValue(s.Name, out used);
                // Sounds listed in Used show where the mod uses them, in the smaller blue style,
                // in place of the group name.
                GUI.Label(new Rect(x, r.y + 3f, Mathf.Max(20f, r.xMax - x), h), inUse ? "у моді: " + used : s.Group, inUse ? _used : _row);
            }
            // Space for the rows after last, matching the leading spacer.
            GUILayout.Space(Mathf.Max(0, shown.Count - last) * RowH);
            GUILayout.EndScrollView();

            GUILayout.Label(_note, new GUILayoutOption[0]);
        }
    }
}
