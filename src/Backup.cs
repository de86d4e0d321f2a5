/*
 * Backs up each owned raven's custom data into the player's profile, detects stale or duplicate
 * copies and turns them into feathers, and brings a lost raven back at the Sacrificial Stones for
 * a trophy price. Tick runs every two seconds: it first runs Crumble on the bag, on the shelf and
 * on any open container, then gives new ravens an id and writes a backup on a timer. Generations
 * are tracked in three places: on the item, in the profile under GenPrefix, and as world global
 * keys. Restore raises all three, so every older copy with the same id is counted stale on the
 * next scan.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Копії воронів у профілі гравця: ідентичність, покоління і повернення
    // втраченого ворона біля Жертовних каменів за трофеї.
    internal static class Backup
    {
        /// <summary>
        /// Item data keys; an item without IdKey is not tracked by any of the checks below.
        /// </summary>
        private const string IdKey  = "RavenWatch_id";
        private const string GenKey = "RavenWatch_gen";
        private const string CopyPrefix = "RavenWatch_copy_"; // наш клей у профілі
        private const string GenPrefix  = "RavenWatch_gen_";  // лічильник поколінь
        private const string BackPrefix = "RavenWatch_back_"; // коли повернувся

        // Як часто зберігати копію (хвилин).
        internal static float SaveMinutes = 30f;
        // Після повернення копії — відпочинок, дні.
        internal static int RestoreDays = 5;
        /// <summary>
        /// Negative means no backup is scheduled yet; the first Tick then sets the first save one
        /// minute ahead.
        /// </summary>
        private static float _nextSave = -1f;
        private static float _nextScan;

        // Хто зараз у відкритому контейнері (сундук/алтар/шафа).
        private static readonly System.Reflection.FieldInfo OpenContainer =
            AccessTools.Field(typeof(InventoryGui), "m_currentContainer");

        /// <summary>
        /// One backed-up raven as Ravens reports it. DaysLeft is the cooldown left after the last
        /// restore, and Price is the trust step charged to restore it.
        /// </summary>
        internal sealed class Lost
        {
            public string Id; public bool Munin; public int Level;
            public bool WithYou; public Trust.Step Price; public int DaysLeft;
        }

        private static string Get(ItemDrop.ItemData item, string key)
        {
            return item != null && item.m_customData != null
                && item.m_customData.TryGetValue(key, out var v) ? v : null;
        }

        internal static string Id(ItemDrop.ItemData item) { return Get(item, IdKey); }
        private static int Gen(ItemDrop.ItemData item)
        {
            // A missing or unparsable generation counts as 1, the value new ravens get in Tick.
            return int.TryParse(Get(item, GenKey), out var g) ? g : 1;
        }
        private static string Pack(ItemDrop.ItemData item)
        {
            // Both key and value are Base64 encoded, so the ',' and ':' separators can never
            // appear inside an entry; a null value is stored as empty.
            var parts = new List<string>();
            foreach (var kv in item.m_customData)
                parts.Add(B64(kv.Key) + ":" + B64(kv.Value ?? ""));
            return string.Join(",", parts.ToArray());
        }
        /// <summary>
        /// Reverses Pack. An entry with no ':' or with an empty key part is skipped, and invalid
        /// Base64 is caught and dropped, so a damaged copy loses only those entries.
        /// </summary>
        private static Dictionary<string, string> Unpack(string text)
        {
            var d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(text)) return d;
            foreach (var pair in text.Split(','))
            {
                int i = pair.IndexOf(':');
                if (i <= 0) continue;
                try { d[UnB64(pair.Substring(0, i))] = UnB64(pair.Substring(i + 1)); }
                catch { /* битий запис — пропустити */ }
            }
            return d;
        }
        private static string B64(string s) { return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)); }
        private static string UnB64(string s) { return System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(s)); }

        // ---- визнання: своє, і тільки своє ----
        private static int ProfileGen(Player p, string id)
        {
            // Returns 0 when there is no player, no entry, or the entry is not a number, so a
            // raven with no profile record is never stale by profile.
            return p != null && p.m_customData.TryGetValue(GenPrefix + id, out var g) && int.TryParse(g, out var v) ? v : 0;
        }
        private static string WorldKey(string id, int gen)
        {
            // Example: id "abc", generation 4 gives "rw_abc_g4".
            return ("rw_" + id + "_g" + gen).ToLowerInvariant();
        }
        private static int WorldGen(string id)
        {
            // Returns the highest generation found in any global key for this id. With keys
            // rw_abc_g2 and rw_abc_g4 the result is 4. Only the text before the first space is
            // parsed.
            if (ZoneSystem.instance == null) return 0;
            string pre = ("rw_" + id + "_g").ToLowerInvariant();
            int max = 0;
            foreach (string k in ZoneSystem.instance.GetGlobalKeys())
                if (k != null && k.StartsWith(pre) && int.TryParse(k.Substring(pre.Length).Split(' ')[0], out var g) && g > max)
                    max = g;
            return max;
        }
        /// <summary>
        /// Any item older than the world generation is stale. The profile generation is checked
        /// only for the player's own active ravens, because other players' profiles can't be seen
        /// here.
        /// </summary>
        private static bool Stale(ItemDrop.ItemData item, Player p)
        {
            string id = Id(item);
            if (string.IsNullOrEmpty(id)) return false;
            int cur = Gen(item);
            return cur < WorldGen(id) || (Mine(item, p) && cur < ProfileGen(p, id));
        }
        private static bool Mine(ItemDrop.ItemData item, Player p)
        {
            return Trust.Active(item) && Trust.IsOwner(item, p);
        }

        // ---- перевірка раз на дві секунди ----
        internal static void Tick(Player p)
        {
            // Throttles the whole scan, including id assignment and backups, to once every two
            // seconds of game time, and skips it while the player is dead.
            if (p == null || p.IsDead() || Time.time < _nextScan) return;
            _nextScan = Time.time + 2f;

            var inv = p.GetInventory();
            // Crumble runs before backups, so a stale copy is removed before Save could write it
            // over the profile copy.
            Crumble(p, inv, true);

            // Відкритий сундук/алтар/шафа теж перевіряємо.
            var box = OpenContainer != null && InventoryGui.instance != null
                ? OpenContainer.GetValue(InventoryGui.instance) as Container : null;
            if (box != null && box.GetInventory() != null) Crumble(p, box.GetInventory(), false);

            // Копію пишемо раз на SaveMinutes хвилин.
            if (_nextSave < 0f) _nextSave = Time.time + 60f;
            // SaveMinutes is clamped to at least one minute; with the default 30 the next backup
            // is scheduled 1800 seconds later.
            bool save = Time.time >= _nextSave;
            if (save) _nextSave = Time.time + Mathf.Max(1f, SaveMinutes) * 60f;
            var items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            // Shelved ravens count too, so a bird off the bag still gets an id and regular
            // backups.
            items.AddRange(RavenSeat.Shelved(p)); // і ті, що на полиці
            foreach (var item in items)
            {
                if (!RavenItem.IsRaven(item, out _) || !Mine(item, p)) continue;
                if (string.IsNullOrEmpty(Id(item)))
                {
                    // Takes the first 12 characters of a 32-digit hex GUID as the id; every new
                    // raven starts at generation 1.
                    item.m_customData[IdKey]  = System.Guid.NewGuid().ToString("N").Substring(0, 12);
                    item.m_customData[GenKey] = "1";
                    Save(p, item); // без цього нова пташка лежала б без копії до смерті
                }
                else if (save) Save(p, item);
            }
        }

        // Підмінений (дубль id або старше покоління, ніж у світі) лишає
        // лише пір'я — без ідентичності й пам'яті.
        private static void Crumble(Player p, Inventory inv, bool own)
        {
            // Created only when something must be removed, so a clean scan allocates no list and
            // shows no message.
            List<ItemDrop.ItemData> dead = null;
            // The first non-stale raven with a given id is kept; every later one with the same id
            // in this scan is removed as a duplicate.
            var seen = new HashSet<string>();
            // У своїй сумці перевіряємо й пташок на полиці.
            var all = new List<ItemDrop.ItemData>(inv.GetAllItems());
            // Shelf ravens are checked only during the player's own bag scan; an open container
            // never covers them.
            if (own) all.AddRange(RavenSeat.Shelved(p));
            foreach (var item in all)
            {
                if (!RavenItem.IsRaven(item, out _)) continue;
                string id = Id(item);
                bool stale = Stale(item, p);
                // Stale items are not added to seen, so a stale copy found first doesn't block a
                // valid raven with the same id. Items with no id are never treated as duplicates.
                bool dupe = !stale && id != null && !seen.Add(id);
                if (dupe || stale)
                {
                    if (dead == null) dead = new List<ItemDrop.ItemData>();
                    dead.Add(item);
                }
            }
            if (dead == null) return;
            foreach (var item in dead)
            {
                // Свою вдягнену пташку спершу знімаємо.
                if (own && item.m_equipped)
                { RavenSeat.Crumbling = true; try { p.UnequipItem(item, false); } finally { RavenSeat.Crumbling = false; } }
                // Пташку з полиці прибирає полиця.
                if (RavenSeat.OnShelf(item)) RavenSeat.Forget(item);
                else inv.RemoveItem(item);
                // Each removed raven is replaced by a stack of 3 Feathers in the same inventory.
                // If ObjectDB or the prefab is not available, the raven is removed and nothing is
                // added.
                var fp = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Feathers") : null;
                var fd = fp != null ? fp.GetComponent<ItemDrop>() : null;
                if (fd != null)
                {
                    var f = fd.m_itemData.Clone();
                    f.m_dropPrefab = fp; f.m_stack = 3;
                    inv.AddItem(f);
                }
            }
            // Shown once per scan however many ravens were removed.
            RavenMsg.Center(p, "Цей ворон був лише відлунням:\nсправжнього повернули біля каменів. Лишилось пір'я.", 1);
        }

        // ---- копія: повний знімок даних пташки ----
        internal static void Save(Player p, ItemDrop.ItemData item)
        {
            string id = Id(item);
            if (p == null || string.IsNullOrEmpty(id) || !Mine(item, p)) return;
            // The copy is stored as "m;" for Munin or "h;" for Hugin followed by the packed data;
            // Ravens and Restore drop the first two characters to read it back.
            p.m_customData[CopyPrefix + id] = ((RavenItem.IsRaven(item, out bool munin) && munin ? "m" : "h") + ";") + Pack(item);
            // The profile generation only rises; saving an older item never lowers it.
            if (ProfileGen(p, id) < Gen(item)) p.m_customData[GenPrefix + id] = Gen(item).ToString();
        }

        internal static List<Lost> Ravens(Player p)
        {
            var list = new List<Lost>();
            if (p == null) return list;
            var have = new HashSet<string>();
            foreach (var item in p.GetInventory().GetAllItems())
            { string i = Id(item); if (i != null) have.Add(i); }
            // Пташки на полиці теж з тобою.
            foreach (var item in RavenSeat.Shelved(p))
            { string i = Id(item); if (i != null) have.Add(i); }
            // Ids of ravens in the bag or on the shelf; a backup whose id is here is marked
            // WithYou.
            int today = Memory.Day();
            foreach (var kv in p.m_customData)
            {
                if (!kv.Key.StartsWith(CopyPrefix)) continue;
                var l = new Lost(); l.Id = kv.Key.Substring(CopyPrefix.Length);
                l.Munin = kv.Value.StartsWith("m");
                var d = Unpack(kv.Value.Substring(System.Math.Min(2, kv.Value.Length)));
                // A missing or unreadable trust level counts as 1.
                l.Level = d.TryGetValue("RavenWatch_trustLevel", out var lv) && int.TryParse(lv, out int n) ? n : 1;
                l.WithYou = have.Contains(l.Id);
                var ladder = Trust.Steps();
                // The level picks a step on the trust ladder, clamped to its ends. With 5 steps,
                // level 3 costs ladder[2] and level 9 costs ladder[4]. An empty ladder gives no
                // price, and Restore then refuses.
                l.Price = ladder.Count > 0 ? ladder[Mathf.Clamp(l.Level - 1, 0, ladder.Count - 1)] : null;
                // The cooldown counts from the recorded return day. Returned on day 10, today 12
                // and RestoreDays 5 gives 3 days left. A recorded day later than today gives 0.
                l.DaysLeft = p.m_customData.TryGetValue(BackPrefix + l.Id, out var b)
                    && int.TryParse(b, out int bd) && bd <= today ? Mathf.Max(0, bd + RestoreDays - today) : 0;
                list.Add(l);
            }
            // false sorts before true, so Hugin copies come before Munin.
            list.Sort((a, b) => a.Munin.CompareTo(b.Munin)); // Хугін перший
            return list;
        }

        /// <summary>
        /// Returns the text to show the player. Checks run in order: copy exists, not already with
        /// you, cooldown, at the stones, price in hand, free slot, prefab. Only the last steps
        /// change anything.
        /// </summary>
        internal static string Restore(Player p, string id)
        {
            var l = Ravens(p).Find(x => x.Id == id);
            if (l == null) return "Копії цього ворона нема.";
            string bird = Plugin.RavenName(l.Munin);
            if (l.WithYou) return bird + " і так з тобою.";
            if (l.DaysLeft > 0) return bird + " ще не відійшов від минулого повернення.\nСпробуй через " + l.DaysLeft + " дн.";
            if (!Trust.AtStones(p)) return "Повернути ворона можна лише біля Жертовних каменів.";
            if (l.Price == null || Trust.Have(p, l.Price.Prefab) < l.Price.Count)
                return "Потрібно: " + (l.Price != null ? l.Price.Name + " ×" + l.Price.Count + " (є " + Trust.Have(p, l.Price.Prefab) + ")" : "трофеї боса") + ".";
            if (!p.GetInventory().HaveEmptySlot()) return "У сумці нема місця для ворона.";
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(l.Munin ? "RavenWatch_Munin" : "RavenWatch_Hugin") : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string data;
            if (drop == null || !p.m_customData.TryGetValue(CopyPrefix + id, out data)) return "Не вдалося повернути ворона.";
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = prefab; it.m_stack = 1; it.m_equipped = false;
            it.m_customData = Unpack(data.Substring(System.Math.Min(2, data.Length)));
            // нове покоління: стара пташка з тим самим id стає підробкою.
            // Межа — найбільше з покоління копії, профілю і світу.
            int gen = Mathf.Max(Mathf.Max(Gen(it), ProfileGen(p, id)), WorldGen(id)) + 1;
            it.m_customData[IdKey]  = id; // та сама пташка, нова копія
            it.m_customData[GenKey] = gen.ToString();
            // Знак "вдягнено" не переноситься.
            it.m_customData.Remove("RavenWatch_worn");
            Trust.Returned(it);
            Memory.Forget(it);
            // The item is added before the price is taken, so a failed add costs nothing.
            if (!p.GetInventory().AddItem(it)) return "У сумці нема місця для ворона.";
            p.GetInventory().RemoveItem(Trust.FindName(p, l.Price.Prefab), l.Price.Count, -1, false);
            p.m_customData[GenPrefix + id] = gen.ToString();
            p.m_customData[BackPrefix + id] = Memory.Day().ToString(); // і відпочинок починається
            // межу світу зсувають за ним (раз дозволили вернутись — не знову)
            if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(WorldKey(id, gen));
            // Saving here writes the new generation into the backup, so a later restore starts
            // above it.
            Save(p, it);
            RitualFx.Play(p, l.Munin, l.Price.Prefab);
            Vector3 at = p.transform.position + Vector3.up * 1.2f;
            LastChance.Ring(at, new Color(1f, 0.9f, 0.6f, 1f), l.Munin
                ? new Color(0.7f, 0.1f, 0.1f, 1f) : new Color(0.3f, 0.5f, 0.9f, 1f));
            return bird + " повернувся.\nВін у сумці: посади його на плече.";
        }
    }
}
