/*
 * Keeps configurable keyboard shortcuts for raven abilities, the Book of ravens and the raven
 * ring, polls them each frame and reports where a key is already in use. Bind must run first: it
 * fills Entries, which Get, Update and the clash search all read, and until then every lookup
 * yields an empty shortcut and Update does nothing past the ring tick. Update turns presses into a
 * book toggle, a ring opening or ability uses, and only when the player is free to act. Clashes
 * compares a binding's main key against the other entries, the hotbar, the game's own buttons and
 * other plugins' settings, caching each result for a few seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class RavenKeys
    {
        internal const string BookId = "book";
        internal const string RingId = "ring";

        /// <summary>
        /// Config entries keyed by ability id, BookId or RingId; Set and ClearAll write through
        /// them, so changes land in the config file.
        /// </summary>
        static readonly Dictionary<string, ConfigEntry<KeyboardShortcut>> Entries = new Dictionary<string, ConfigEntry<KeyboardShortcut>>();

        static readonly UnityEngine.KeyCode[] Modifiers =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.AltGr
        };

        /// <summary>
        /// Both are looked up by name through reflection and may be null; FindClashes checks for
        /// that before using them.
        /// </summary>
        static readonly FieldInfo ButtonsField = AccessTools.Field(typeof(ZInput), "m_buttons");
        static readonly MethodInfo KeyPath = AccessTools.Method(typeof(ZInput), "KeyCodeToPath");

        /// <summary>
        /// Appended to every key's config description.
        /// </summary>
        const string KeyHelp = " Empty = only from the radial menu (G). Easiest to set in game: G → Ravens → Book of ravens → Keys. Never takes a key away from the game or other mods: a key used elsewhere too does both.";

        internal static void Bind(ConfigFile cfg)
        {
            foreach (var a in RavenAbilities.All)
            {
                if (a.Passive || RavenAbilities.Stub(a)) continue;
                // Setting names are "Hugin " or "Munin " plus the id, with "mthought" shown as
                // "thought". A Munin ability with that id becomes "Munin thought". Passive and
                // stub abilities get no entry, so Get returns an empty shortcut for them.
                Entries[a.Id] = cfg.Bind("6. Keys",
                    (a.Munin ? "Munin " : "Hugin ") + (a.Id == "mthought" ? "thought" : a.Id),
                    KeyboardShortcut.Empty,
                    "Key for " + a.Name + "." + KeyHelp);
            }
            Entries[BookId] = cfg.Bind("6. Keys", "Book of ravens", KeyboardShortcut.Empty,
                "Key that opens the Book of ravens directly." + KeyHelp);
            Entries[RingId] = cfg.Bind("6. Keys", "Raven ring", KeyboardShortcut.Empty,
                "Key for the raven ring (feed, thought, on and off the shoulder): hold it, point at a piece, let go; a short tap leaves it open for a click. Also in G → Ravens." + KeyHelp);
        }

        internal static KeyboardShortcut Get(string id)
        {
            ConfigEntry<KeyboardShortcut> e;
            // An unknown or unbound id gives KeyboardShortcut.Empty, whose main key is None, so
            // Pressed is false for it.
            return Entries.TryGetValue(id, out e) ? e.Value : KeyboardShortcut.Empty;
        }

        internal static void Set(string id, KeyboardShortcut k)
        {
            ConfigEntry<KeyboardShortcut> e;
            // Unknown ids are ignored, but the cache is still cleared so the next clash check is
            // recomputed.
            if (Entries.TryGetValue(id, out e)) e.Value = k;
            ClashCache.Clear();
        }

        internal static void ClearAll()
        {
            foreach (var e in Entries.Values) e.Value = KeyboardShortcut.Empty;
            ClashCache.Clear();
        }

        internal static string Name(string id)
        {
            if (id == BookId) return "Книга воронів";
            if (id == RingId) return "Кільце ворона";
            // Falls back to the raw id when no ability matches.
            foreach (var a in RavenAbilities.All) if (a.Id == id) return a.Name;
            return id;
        }

        /// <summary>
        /// Reused on every Update so that polling doesn't allocate a new list each frame.
        /// </summary>
        static readonly List<RavenAbility> Hit = new List<RavenAbility>();

        internal static void Update()
        {
            // The ring's own. Before the bind-capture guard on purpose: the key
            // presses mean the ring, not a shortcut being typed in the book.
            RavenRing.Tick();
            if (Entries.Count == 0 || RavenBook.Capturing || RavenBook.JustBound) return;
            // Free is false while the book is open, so the IsOpen test is what lets the same key
            // close it again.
            if (Pressed(Get(BookId)) && (RavenBook.IsOpen || Free()))
            {
                RavenBook.Toggle();
                return;
            }
            // The ring's own key is a gesture, not a radial item.
            if (Pressed(Get(RingId)) && Free()) { RavenRing.OpenByKey(Get(RingId).MainKey); return; }
            var hit = Hit; hit.Clear();
            int best = -1;
            foreach (var a in RavenAbilities.All)
            {
                if (a.Passive) continue;
                var k = Get(a.Id);
                if (!Pressed(k)) continue;
                // Більше модифікаторів перемагає (Ctrl+1 вибиває лише 1); рівні змикаються.
                int m = Count(k);
                // Pressed only checks that the listed modifiers are held, so holding Ctrl and
                // pressing 1 matches both Ctrl+1 and 1. Ctrl+1 counts 1 against 0, clears the list
                // and wins whatever order the abilities come in. Abilities with equal counts all
                // fire.
                if (m > best) { best = m; hit.Clear(); }
                if (m == best) hit.Add(a);
            }
            // Matches are gathered first and Free is checked once, and only when something
            // matched.
            if (hit.Count == 0 || !Free()) return;
            foreach (var a in hit) RavenSkills.Use(a);
        }

        /// <summary>
        /// None is never pressed, and a key ZInput rejects with an exception reads as not pressed
        /// rather than stopping the frame.
        /// </summary>
        internal static bool Down(KeyCode k) { if (k == KeyCode.None) return false; try { return ZInput.GetKeyDown(k, false); } catch { return false; } }
        internal static bool Held(KeyCode k) { if (k == KeyCode.None) return false; try { return ZInput.GetKey(k, false); } catch { return false; } }
        /// <summary>
        /// True when ZInput accepts the key without throwing, whether or not it is held.
        /// </summary>
        internal static bool Known(KeyCode k) { try { ZInput.GetKey(k, false); return true; } catch { return false; } }

        static bool Pressed(KeyboardShortcut k)
        {
            if (!Down(k.MainKey)) return false;
            foreach (var m in k.Modifiers) if (!Held(m)) return false;
            return true;
        }

        static int Count(KeyboardShortcut k)
        {
            // Modifiers is only enumerated here, so it is counted by hand.
            int n = 0; foreach (var _ in k.Modifiers) n++; return n;
        }

        static bool Free()
        {
            var p = Player.m_localPlayer;
            // No local player, a dead one or the open book blocks every shortcut. The checks below
            // add chat, console, menus, inventory, map, store, text viewer, radial menu and
            // free-fly camera.
            if (p == null || p.IsDead() || RavenBook.IsOpen) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()
                || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) return false;
            if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return false;
            if (Hud.InRadial() || GameCamera.InFreeFly()) return false;
            return true;
        }

        internal static string Label(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.None) return "—";
            var parts = new List<string>();
            foreach (var m in k.Modifiers) parts.Add(KeyName(m));
            parts.Add(KeyName(k.MainKey));
            // Modifiers come first and the main key last, for example "Ctrl+1". An unset shortcut
            // shows a dash.
            return string.Join("+", parts.ToArray());
        }

        internal static string KeyName(KeyCode k)
        {
            if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return ((int)k - (int)KeyCode.Alpha0).ToString();
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return "Num " + ((int)k - (int)KeyCode.Keypad0);
            // Numbered from one, counting from Mouse0: Mouse2 gives 3 and Mouse6 gives 7. Alpha7
            // above gives "7" and Keypad3 gives "Num 3".
            if (k >= KeyCode.Mouse2 && k <= KeyCode.Mouse6) return "Миша " + ((int)k - (int)KeyCode.Mouse0 + 1);

            switch (k)
            {
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: case KeyCode.AltGr: return "Alt";
                case KeyCode.Space: return "Пробіл";
                case KeyCode.Return: return "Enter";
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                case KeyCode.LeftBracket: return "[";
                case KeyCode.RightBracket: return "]";
                case KeyCode.Semicolon: return ";";
                case KeyCode.Quote: return "'";
                case KeyCode.Backslash: return "\\";
                case KeyCode.Comma: return ",";
                case KeyCode.Period: return ".";
                case KeyCode.Slash: return "/";
                case KeyCode.BackQuote: return "`";
            }
            return k.ToString();
        }

        internal static bool IsModifier(KeyCode k)
        {
            // Command and Windows keys count as modifiers too, though they are not in the
            // Modifiers array.
            return Array.IndexOf(Modifiers, k) >= 0
                || k == KeyCode.LeftCommand || k == KeyCode.RightCommand
                || k == KeyCode.LeftWindows || k == KeyCode.RightWindows;
        }

        /// <summary>
        /// Each held family of Shift, Ctrl or Alt is reported as its left key, whichever side is
        /// down. The family containing except is skipped, so a modifier captured as the main key
        /// isn't also listed as its own modifier. With except RightControl and LeftShift and
        /// LeftControl held, the result is { LeftShift }.
        /// </summary>
        internal static KeyCode[] HeldModifiers(KeyCode except)
        {
            var list = new List<KeyCode>();
            foreach (KeyCode left in new[] { KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.LeftAlt })
            {
                KeyCode right = left == KeyCode.LeftControl ? KeyCode.RightControl
                    : left == KeyCode.LeftShift ? KeyCode.RightShift : KeyCode.RightAlt;
                if (left == except || right == except) continue;
                if (Held(left) || Held(right)) list.Add(left);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Keyed by id plus the shortcut's text, so rebinding a key never reuses an old entry. The
        /// value pairs the unscaled time of the search with its result.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<float, List<string>>> ClashCache
            = new Dictionary<string, KeyValuePair<float, List<string>>>();
        const float ClashSeconds = 10f;

        internal static List<string> Clashes(string id)
        {
            // A cached result is used only if it is under ClashSeconds old and not stamped later
            // than the current time. A copy is returned so callers can't change the cached list.
            string cacheKey = id + "|" + Get(id);
            KeyValuePair<float, List<string>> hit;
            if (ClashCache.TryGetValue(cacheKey, out hit)
                && Time.unscaledTime - hit.Key < ClashSeconds && Time.unscaledTime >= hit.Key)
                return new List<string>(hit.Value);
            var fresh = FindClashes(id);
            ClashCache[cacheKey] = new KeyValuePair<float, List<string>>(Time.unscaledTime, fresh);
            return new List<string>(fresh);
        }

        static List<string> FindClashes(string id)
        {
            var clashes = new List<string>();
            // Only main keys are compared, so Ctrl+1 is reported against a plain 1 binding
            // elsewhere.
            var mine = Get(id); if (mine.MainKey == KeyCode.None) return clashes;
            KeyCode k = mine.MainKey;

            // 1. Other keys in this book.
            foreach (var e in Entries)
            {
                if (e.Key == id) continue;
                var shortcut = e.Value.Value;
                if (shortcut.MainKey == k) clashes.Add("ця ж книга: " + Name(e.Key));
            }
            // 2. The game's hotbar keys 1-8.
            if (k >= KeyCode.Alpha1 && k <= KeyCode.Alpha8)
                clashes.Add("гра: панель швидкого доступу " + ((int)k - (int)KeyCode.Alpha0));
            // 3. valheim's own keys, matched by input path; gamepad buttons are skipped.
            try
            {
                // The key is turned into the game's input path, and each button's action path is
                // compared with it, ignoring case. Button names starting with "Joy" are left out.
                string path = KeyPath != null ? KeyPath.Invoke(null, new object[] { k, false }) as string : null;
                var buttons = ButtonsField != null && ZInput.instance != null
                    ? ButtonsField.GetValue(ZInput.instance) as System.Collections.IDictionary : null;
                if (!string.IsNullOrEmpty(path) && buttons != null)
                    foreach (System.Collections.DictionaryEntry b in buttons)
                    {
                        string name = b.Key as string;
                        if (name == null || name.StartsWith("Joy", StringComparison.OrdinalIgnoreCase) || b.Value == null) continue;
                        var getPath = AccessTools.Method(b.Value.GetType(), "GetActionPath", null, null);
                        string actionPath = getPath != null ? getPath.Invoke(b.Value, new object[] { true }) as string : null;
                        if (string.Equals(actionPath, path, StringComparison.OrdinalIgnoreCase))
                            clashes.Add("гра: " + GameName(name));
                    }
            }
            catch (Exception e)
            {
                // A failure only drops this source; clashes found so far are kept and the search
                // continues.
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven keys: game keys unreadable: " + e.Message);
            }
            // 4. keys of other mods', if they keep theirs in the same place (BepInEx configs).
            try
            {
                foreach (var pi in BepInEx.Bootstrap.Chainloader.PluginInfos.Values)
                {
                    // This plugin's own config is skipped, since its keys were already compared
                    // above.
                    if (pi == null || pi.Instance == null || pi.Instance is Plugin) continue;
                    foreach (var ce in pi.Instance.Config)
                    {
                        object v = ce.Value != null ? ce.Value.BoxedValue : null;
                        // Settings holding either a KeyboardShortcut or a bare KeyCode are
                        // compared; all other setting types are ignored.
                        KeyCode kk = v is KeyboardShortcut ks ? ks.MainKey
                            : v is KeyCode ? (KeyCode)v : KeyCode.None;
                        if (kk != KeyCode.None && kk == k) clashes.Add(pi.Metadata.Name + ": " + ce.Key.Key);
                    }
                }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven keys: other mods' keys unreadable: " + e.Message);
            }
            return clashes;
        }

        // Назва кнопки так, як написала б сама гра.
        static string GameName(string button)
        {
            if (Localization.instance != null)
            {
                string s = Localization.instance.Localize("$settings_" + button.ToLowerInvariant());
                // A result that is empty or starts with '[' or '$' is treated as untranslated, and
                // the raw button name is returned.
                if (!string.IsNullOrEmpty(s) && s[0] != '[' && s[0] != '$') return s;
            }
            return button;
        }
    }
}
