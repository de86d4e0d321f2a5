using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

// The things Hugin and Munin wear. An outfit is one of the game's own items: a helmet (its
// `attach` child is what is worn) or a necklace, amulet or pendant. A piece opens with the
// raven's trust level or as a gift from Odin; the picks live in the raven item's custom data
// and are published on the player's ZDO as a "head|neck" code for each raven. Every raven
// model dresses itself from such a code: the piece is copied without colliders, bodies,
// network views and lights and hung on the raven's jaw (head) or spine (neck), placed by the
// numbers in `outfits.txt` or the release numbers below. All numbers are multiples of the
// raven's own head: size 1 is a raven's head, x sideways, y up, z towards the beak, turns in degrees.
namespace WeldaVex
{
    internal static class Outfits
    {
        // the slots: a head piece sits on the jaw, a neck piece on the spine
        internal const int Head = 0;
        internal const int Neck = 1;
        internal const string KeyH = "RavenWatch_OutfitH";  // on the player's ZDO: Hugin's worn code "head|neck"
        internal const string KeyM = "RavenWatch_OutfitM";  // on the player's ZDO: Munin's worn code "head|neck"
        internal const int WardrobeLevel = 3;               // the trust level the wardrobe opens at
        internal const int TopLevel = 7;                    // every released piece is open from here on
        private const string GiftsKey = "RavenWatch_OutfitGifts";
        private const string NewGiftKey = "RavenWatch_OutfitNew";
        private const string SeenKey = "RavenWatch_OutfitSeen"; // item data: prefabs whose "new" badge was seen
        private static readonly string[] DataKey = { "RavenWatch_OutfitHead", "RavenWatch_OutfitNeck" };
        // true: only the game's own items are outfits
        internal static bool VanillaOnly = true;
        // bumped when a fit changes - every dressed raven rebuilds on its next `Dress`;
        // starting at 1 lets a fresh raven state (Version 0) be dressed
        internal static int Version = 1;
        private const float HumanHead = 0.22f;

        // share of the raven's head length a piece of size 1 takes
        internal static float HeadShare = 0.4f;
        // head length per raven mesh (`HeadLength`)
        private static readonly Dictionary<string, float> Units = new Dictionary<string, float>();

        // the release numbers: 'head' and 'neck' are for every piece without its own line
        private static readonly Dictionary<string, Fit> Builtin = new Dictionary<string, Fit>
        {
            { "head", new Fit(1.0f, 0.0f, 0.25f, 0.0f, 0f, 0f, 0f) },
            { "neck", new Fit(0.6f, 0f, 0f, 0f, 0f, 0f, 0f) },
            { "HelmetBerserkerUndead", new Fit(1.464f, 0f, 0.75f, -0.05f, -20f, 0f, 0f) },
            { "HelmetBronze", new Fit(1.21f, 0f, 0.4f, 0.1f, -30f, 0f, 0f) },
            { "HelmetIron", new Fit(1.21f, 0f, 0.4f, 0.1f, -30f, 0f, 0f) },
            { "HelmetCelebration", new Fit(1.464f, 0f, 0.25f, 0f, -10f, 0f, 0f) },
            { "HelmetCrownofValheim", new Fit(1.331f, 0f, 0.4f, 0.1f, -30f, 0f, 0f) },
            { "HelmetDNMage", new Fit(1.464f, 0f, 0.4f, 0.05f, -50f, 0f, 0f) },
            { "HelmetDrake", new Fit(1.464f, 0f, 0.3f, 0.1f, -30f, 0f, 0f) },
            { "HelmetDverger", new Fit(1.1f, 0f, 0.45f, 0.15f, 0f, 0f, 0f) },
            { "HelmetFishingHat", new Fit(1.21f, 0f, 0.35f, 0.05f, -30f, 0f, 0f) },
            { "HelmetHat4", new Fit(1.772f, 0f, 0.3f, 0.0f, -10f, 0f, 0f) },
            { "HelmetHat9", new Fit(1.772f, 0f, 0.3f, 0.0f, -10f, 0f, 0f) },
            { "HelmetHat7", new Fit(1.464f, 0f, 0.3f, 0.05f, -10f, 0f, 0f) },
            { "HelmetMidsummerCrown", new Fit(1.0f, 0f, 0.35f, 0.05f, -10f, 0f, 0f) },
            { "HelmetPointyHat", new Fit(1.0f, 0.0f, 0.35f, 0.0f, -40f, 0f, 0f) },
            { "HelmetRootCrown", new Fit(1.464f, 0f, 0.3f, 0.15f, -30f, 0f, 0f) },
            { "HelmetStrawHat", new Fit(1.21f, 0f, 0.45f, 0.1f, -10f, 0f, 0f) },
            { "HelmetSweatBand", new Fit(1.331f, 0f, 0.3f, 0.1f, -20f, 0f, 0f) },
            { "HelmetYule", new Fit(1.331f, 0f, 0.4f, 0.05f, -20f, 0f, 0f) },
            { "SilverNecklace", new Fit(0.878f, 0f, 0f, 0.3f, 60f, 0f, 0f) },
            { "HelmetHat3", new Fit(1.331f, 0f, 0.4f, 0.1f, 0f, 0f, 0f) },
            { "HelmetHat8", new Fit(1.331f, 0f, 0.35f, 0.1f, -10f, 0f, 0f) },
            { "HelmetHat10", new Fit(1.331f, 0f, 0.35f, 0.1f, 0f, 0f, 0f) },
            { "HelmetCarapace", new Fit(1.772f, 0f, 0.45f, -0.05f, -30f, 0f, 0f) }
        };
        // the trust level each piece opens at; the other released pieces come as Odin's gifts (`OdinGift`)
        private static readonly Dictionary<string, int> UnlockAt = new Dictionary<string, int>
        {
            { "HelmetHat4", 3 }, { "HelmetHat9", 3 }, { "HelmetHat10", 3 },
            { "HelmetHat7", 3 }, { "HelmetSweatBand", 3 },
            { "HelmetBronze", 4 }, { "HelmetIron", 4 }, { "SilverNecklace", 4 },
            { "HelmetDrake", 5 }, { "HelmetCarapace", 5 },
            { "HelmetCrownofValheim", 6 }
        };
        // the tuning aid, for admins only: every piece is listed and open
        internal static bool TuningWanted;
        /// <summary>
        /// The admin check runs on every read, so losing admin hides the full list at once.
        /// </summary>
        internal static bool Tuning { get { return TuningWanted && Plugin.IsLocalAdmin(); } }

        // the outfit catalogue, built from the item database the first time it is asked for
        private static List<Entry> _catalog;
        private static ObjectDB _catalogDb;

        // prefab name -> catalogue entry
        private static readonly Dictionary<string, Entry> ByPrefab = new Dictionary<string, Entry>();

        // the game's own items (`Snapshot`)
        private static readonly HashSet<string> Vanilla = new HashSet<string>();

        // where every piece's numbers are kept, in the mod's config folder
        private static string FitFile
        {
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "outfits.txt"); }
        }

        // the numbers read from `outfits.txt`
        private static Dictionary<string, Fit> _fits;

        internal static bool Listed(Entry e)
        {
            // released pieces only; the tuning aid keeps the full list
            return e != null && (Tuning || Builtin.ContainsKey(e.Prefab));
        }

        // is the piece open for this raven: by trust level, at the top level all of them, else as a gift
        internal static bool IsOpen(ItemDrop.ItemData item, Entry e)
        {
            if (e == null) return false;
            if (Tuning) return true;              // the tuning aid: every piece
            if (!Builtin.ContainsKey(e.Prefab)) return false;
            var lv = Trust.SettledLevel(item);
            if (lv >= TopLevel) return true;
            int at;
            // A level piece opens at its own level. Pieces not in UnlockAt open only as gifts
            // before the top level.
            if (UnlockAt.TryGetValue(e.Prefab, out at)) return lv >= at;
            // the random gift Odin handed over (`OdinGift`)
            return Gifts(item).Contains(e.Prefab);
        }

        private static List<string> Gifts(ItemDrop.ItemData item)
        {
            var list = new List<string>();
            string s;
            if (item != null && item.m_customData != null && item.m_customData.TryGetValue(GiftsKey, out s))
                foreach (var p in s.Split(','))
                    if (p.Trim().Length > 0) list.Add(p.Trim());
            return list;
        }

        // a random released piece not opened by level and not yet given: it is recorded as a
        // gift, marked as the new one for the book and put on at once
        internal static void OdinGift(bool munin, ItemDrop.ItemData item)
        {
            if (item == null) return;
            var lv = Trust.Level(item);
            // Gifts only come between the wardrobe level (3) and below the top level (7). From 7
            // on, every released piece is open anyway.
            if (lv < WardrobeLevel || lv >= TopLevel) return;
            // Candidates are released pieces opened by no level and not given before. Find must
            // know them, so the item exists in this database.
            var candidates = Builtin.Keys.Where(k => k != "head" && k != "neck"
                && !UnlockAt.ContainsKey(k) && !Gifts(item).Contains(k) && Find(k) != null).ToList();
            if (candidates.Count == 0) return;
            string pick = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            var held = Gifts(item); held.Add(pick);
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[GiftsKey] = string.Join(",", held.ToArray());
            item.m_customData[NewGiftKey] = pick;           // the book's "new" badge, next read
            // The gift replaces whatever was worn in its slot.
            item.m_customData[DataKey[Find(pick).Slot]] = pick;
            if (Plugin.Instance != null) Plugin.Instance.Log(Plugin.RavenName(munin) + " got " + pick + " from Odin (level " + lv + ")");
        }

        internal static int UnlockLevel(Entry e) { int at; return e != null && UnlockAt.TryGetValue(e.Prefab, out at) ? at : 0; }

        // the pieces whose "new" badge has been seen
        private static List<string> Seen(ItemDrop.ItemData item)
        {
            var list = new List<string>();
            string s;
            if (item != null && item.m_customData != null && item.m_customData.TryGetValue(SeenKey, out s))
                foreach (var p in s.Split(','))
                    if (p.Trim().Length > 0) list.Add(p.Trim());
            return list;
        }

        // an open piece not yet seen - tuning marks none
        internal static bool IsNew(ItemDrop.ItemData item, Entry e)
        {
            // Tuning opens everything, so no badge is shown during it.
            return item != null && !Tuning && IsOpen(item, e) && !Seen(item).Contains(e.Prefab);
        }

        // any new piece, from the wardrobe level on
        internal static bool AnyNew(ItemDrop.ItemData item)
        {
            if (item == null || Tuning || Trust.SettledLevel(item) < WardrobeLevel) return false;
            var seen = Seen(item);
            // Counts only listed pieces, like the book.
            return Catalog().Any(e => Listed(e) && IsOpen(item, e) && !seen.Contains(e.Prefab));
        }

        // the first time: the pieces already open get no badge
        internal static void SeenStart(ItemDrop.ItemData item)
        {
            if (item == null || Tuning) return;
            // Only the first call starts the list; later ones leave it as it is.
            if (item.m_customData != null && item.m_customData.ContainsKey(SeenKey)) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[SeenKey] = "";
            // Below the wardrobe level nothing is marked, so pieces that open later still get
            // their badge.
            if (Trust.SettledLevel(item) >= WardrobeLevel) MarkSeen(item);
        }

        // every listed open piece counts as seen
        internal static void MarkSeen(ItemDrop.ItemData item)
        {
            if (item == null || Tuning) return;
            var seen = Seen(item);
            bool grew = false;
            foreach (var e in Catalog())
                if (Listed(e) && IsOpen(item, e) && !seen.Contains(e.Prefab)) { seen.Add(e.Prefab); grew = true; }
            // Unchanged lists are not written back to the item.
            if (!grew) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[SeenKey] = string.Join(",", seen.ToArray());
        }

        // the gift's name for the line that hands the outfit over, once (`NewGiftKey`)
        internal static string TakeNewGift(ItemDrop.ItemData item)
        {
            string p;
            if (item == null || item.m_customData == null || !item.m_customData.TryGetValue(NewGiftKey, out p)) return null;
            // Removed on read, so the gift is named only once.
            item.m_customData.Remove(NewGiftKey);
            var e = Find(p);
            return e == null ? null : e.Name;
        }

        // the game's own items: the object database's item names, remembered once
        internal static void Snapshot(ObjectDB db)
        {
            // Only the first database seen is remembered; later calls do nothing once any name is
            // stored.
            if (Vanilla.Count > 0 || db == null || db.m_items == null) return;
            foreach (var g in db.m_items) if (g != null) Vanilla.Add(g.name);
        }

        // the outfit catalogue, built from the item database (prefab -> Entry) and built anew
        // when the database changes
        internal static List<Entry> Catalog()
        {
            var db = ObjectDB.instance;
            // Rebuilt only when the database instance changes. While no database exists, the last
            // catalogue is kept.
            if (_catalog != null && (db == null || db == _catalogDb)) return _catalog;
            _catalog = new List<Entry>(); ByPrefab.Clear(); _catalogDb = db;
            if (db == null) return _catalog;
            // Collected only for the log line.
            var left = new List<string>();                    // worn over the skin: shown nowhere
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                if (prefab == null) continue;
                // Until Snapshot has run, Vanilla is empty and nothing is filtered out.
                if (VanillaOnly && Vanilla.Count > 0 && !Vanilla.Contains(prefab.name)) continue;
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                var shared = drop.m_itemData.m_shared;
                Entry e = null;
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet)
                {
                    Transform attach = null, skin = null;
                    for (int i = 0; i < prefab.transform.childCount; i++)
                    {
                        // the helmet's `attach` child is the worn part
                        var ch = prefab.transform.GetChild(i);
                        if (ch.name == "attach") attach = ch;
                        else if (ch.name == "attach_skin") skin = ch;
                    }
                    if (attach == null)
                    {
                        // A helmet with neither child is skipped without being logged.
                        if (skin != null) left.Add(prefab.name);   // worn over the skin: nothing to copy
                        continue;
                    }
                    e = new Entry { Slot = Head, Source = attach.gameObject };
                }
                else
                {
                    // any necklace, amulet or pendant
                    var nm = prefab.name.ToLowerInvariant();
                    // The match ignores case, so "SilverNecklace" is found as a neck piece.
                    if (nm.Contains("necklace") || nm.Contains("amulet") || nm.Contains("pendant"))
                        e = new Entry { Slot = Neck, Source = prefab };
                }
                if (e == null) continue;
                e.Prefab = prefab.name;
                e.Name = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name;
                e.Icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                _catalog.Add(e);
                ByPrefab[e.Prefab] = e;
            }
            // a prefab named `<prefix>_<other piece>` is a copy of that piece and is left out
            var copies = new List<string>();
            // Runs after every item is listed, so a copy is recognised whichever order the
            // database holds the two prefabs in.
            _catalog.RemoveAll(e =>
            {
                var sep = e.Prefab.IndexOf('_');
                // Example: "X_HelmetIron" is dropped when "HelmetIron" is in the catalogue. A name
                // starting or ending with '_' is kept. It is also dropped from ByPrefab, so Find
                // no longer returns it.
                if (sep <= 0 || sep >= e.Prefab.Length - 1 || !ByPrefab.ContainsKey(e.Prefab.Substring(sep + 1))) return false;
                copies.Add(e.Prefab); ByPrefab.Remove(e.Prefab); return true;
            });
            // head before neck, then by name
            _catalog.Sort((a, b) => a.Slot != b.Slot ? a.Slot.CompareTo(b.Slot) : string.Compare(a.Name, b.Name, StringComparison.Ordinal));
            if (Plugin.Instance != null)
            {
                var line = new StringBuilder("Raven outfits (" + (VanillaOnly ? "game's own items only" : "all items") + ", " + Vanilla.Count + " game items known):");
                // The log lists the pieces in catalogue order, marking neck ones.
                foreach (var e in _catalog) line.Append(' ').Append(e.Prefab).Append(e.Slot == Neck ? "(neck)" : "");
                if (copies.Count > 0) line.Append(". Left out, copies of other pieces: ").Append(string.Join(" ", copies.ToArray()));
                if (left.Count > 0) line.Append(". Left out, worn over the skin: ").Append(string.Join(" ", left.ToArray()));
                Plugin.Instance.Log(line.ToString());
            }
            return _catalog;
        }

        internal static Entry Find(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            Catalog();
            Entry e;
            return ByPrefab.TryGetValue(prefab, out e) ? e : null;
        }

        // the prefab stored for a slot, or ""
        internal static string Worn(ItemDrop.ItemData item, int slot)
        {
            string p;
            return item != null && item.m_customData != null && item.m_customData.TryGetValue(DataKey[slot], out p) ? p : "";
        }

        // a pick from the book: only an open piece; an empty prefab takes the piece off
        internal static void Choose(bool munin, int slot, string prefab)
        {
            var item = Trust.Worn(munin);
            if (item == null) return;
            // A closed or unknown piece is ignored without a message.
            if (!string.IsNullOrEmpty(prefab) && !IsOpen(item, Find(prefab))) return;   // not open
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(prefab)) item.m_customData.Remove(DataKey[slot]);
            else item.m_customData[DataKey[slot]] = prefab;
            // the pick is published for the other players and the local raven dresses at once
            var pl = Player.m_localPlayer;
            if (pl == null) return;
            ItemDrop.ItemData h, m;
            RavenItem.Worn(pl, out h, out m);
            Publish(pl, h, m);
            // The local model is dressed directly instead of waiting for the ZDO.
            Dress(Shoulder.LocalModel(munin), Code(item));
        }

        // "head|neck" of the open pieces worn; "" without an item
        internal static string Code(ItemDrop.ItemData item)
        {
            return item == null ? "" : WornOpen(item, Head) + "|" + WornOpen(item, Neck);
        }

        internal static string WornOpen(ItemDrop.ItemData item, int slot)
        {
            var p = Worn(item, slot);
            // A stored piece that is no longer open, or not in the catalogue, is left out of the
            // code.
            return p.Length > 0 && IsOpen(item, Find(p)) ? p : "";
        }

        internal static void Publish(Player p, ItemDrop.ItemData hugin, ItemDrop.ItemData munin)
        {
            var zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            var h = Code(hugin); var m = Code(munin);
            // Set only when changed, so an unchanged code does not touch the ZDO.
            if (zdo.GetString(KeyH, "") != h) zdo.Set(KeyH, h);
            if (zdo.GetString(KeyM, "") != m) zdo.Set(KeyM, m);
        }

        private class State : MonoBehaviour { public int Version; public string Code = ""; }

        // marks the worn copies, so `Undress` finds them
        internal class Piece : MonoBehaviour { }

        internal static void Dress(GameObject raven, string code)
        {
            if (raven == null) return;
            if (code == null) code = "";
            var state = raven.GetComponent<State>();
            if (state == null)
            {
                // a bare raven with nothing to wear needs no bookkeeping at all
                if (code.Length == 0 || code == "|") return;
                state = raven.AddComponent<State>();
            }
            // Same code at the same Version: the worn copies are already right, so nothing is
            // rebuilt.
            if (state.Code == code && state.Version == Version) return;
            state.Code = code;
            state.Version = Version;
            Undress(raven);
            var slots = code.Split('|');
            for (int slot = Head; slot <= Neck; slot++)
            {
                // Example: "HelmetIron|" splits to {"HelmetIron", ""}. Find("") gives null, so the
                // neck stays bare.
                var e = slots.Length > slot ? Find(slots[slot]) : null;
                if (e != null) PutOn(raven, e);
            }
        }

        internal static void Undress(GameObject raven)
        {
            foreach (var piece in raven.GetComponentsInChildren<Piece>(true))
                if (piece != null) UnityEngine.Object.DestroyImmediate(piece.gameObject);
        }

        internal static void Forget(GameObject raven)
        {
            if (raven == null) return;
            Undress(raven);
            var state = raven.GetComponent<State>();
            // Dropping the State means the next Dress rebuilds whatever the code is.
            if (state != null) UnityEngine.Object.DestroyImmediate(state);
        }

        private static void PutOn(GameObject raven, Entry e)
        {
            try
            {
                // a head piece hangs on the jaw and is placed from the neck, a neck piece on the spine
                var holder = FindBone(raven, e.Slot == Head ? "Neck" : "Spine1");
                Transform bone = e.Slot == Head ? FindBone(raven, "Jaw") : holder;
                // Without a jaw, the head piece hangs on the neck itself, and the offset from the
                // anchor is then zero.
                if (bone == null) bone = holder;
                if (bone == null) return;
                var go = e.Slot == Head ? CopyAttach(e.Source) : CopyMeshes(e.Source);
                if (go == null) return;
                go.name = "RavenWatch_Outfit_" + e.Prefab;
                go.AddComponent<Piece>();
                // Local values are kept as given; Place then sets position, rotation and scale
                // outright.
                go.transform.SetParent(bone, false);
                Place(raven, bone, holder, go.transform, FitFor(e));
                // Every copied child takes the raven's layer, so the piece is drawn like the
                // raven.
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = raven.layer;
            }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven outfit " + e.Prefab + " failed: " + ex.Message);
            }
        }

        // a copy of the helmet's attach without colliders, bodies, network views and lights
        private static GameObject CopyAttach(GameObject source)
        {
            var go = UnityEngine.Object.Instantiate(source);
            go.SetActive(true);
            foreach (var v in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(v);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(rb);
            foreach (var v in go.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.Destroy(v);
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (b != null && b.GetType().Name == "LightLod" || b != null && b.GetType().Name == "LightFlicker") UnityEngine.Object.DestroyImmediate(b);
            // Lights are switched off, not removed.
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
            return go;
        }

        // a copy of the item's meshes, kept where the item put them relative to its root;
        // the renderers share the source's meshes and materials
        private static GameObject CopyMeshes(GameObject source)
        {
            var go = new GameObject("Meshes");
            int made = 0;
            // only the full level of detail is copied
            var hidden = new HashSet<Renderer>();
            foreach (var lod in source.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = lod.GetLODs();
                // LOD 0 is the full detail; the renderers of every lower level are skipped.
                for (int i = 1; i < lods.Length; i++)
                    if (lods[i].renderers != null) foreach (var r in lods[i].renderers)
                        if (r != null) hidden.Add(r);
            }
            foreach (var mr in source.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (hidden.Contains(mr)) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var sub = new GameObject(mr.name);
                sub.transform.SetParent(go.transform, false);
                // Position, rotation and scale are taken relative to the item's root, so the copy
                // keeps the item's own layout whatever its world placement.
                sub.transform.localPosition = source.transform.InverseTransformPoint(mr.transform.position);
                sub.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * mr.transform.rotation;
                sub.transform.localScale = Divide(mr.transform.lossyScale, source.transform.lossyScale);
                sub.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                sub.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                made++;
            }
            // An item with no usable mesh yields no object, and PutOn then puts nothing on.
            if (made == 0)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            return go;
        }

        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            // Each axis of b is floored at 1e-4, so a zero-scaled root never divides by zero.
            return new Vector3(a.x / Mathf.Max(1e-4f, b.x), a.y / Mathf.Max(1e-4f, b.y), a.z / Mathf.Max(1e-4f, b.z));
        }

        private static Transform FindBone(GameObject raven, string name)
        {
            foreach (var t in raven.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        // puts the piece on the bone by the fit: in the raven's rest pose, turned to face the
        // beak, offset from the anchor bone and sized in the raven's head lengths
        private static void Place(GameObject raven, Transform bone, Transform anchor, Transform piece, Fit f)
        {
            var root = raven.transform;
            float head = HeadLength(raven, root);
            var rest = RestInRoot(raven, bone);
            // A head piece hangs on the jaw but is measured from the neck. Adding neck-minus-jaw
            // makes the fit numbers count from the neck even though the jaw is the parent.
            var offset = anchor != null && anchor != bone ? RestPosInRoot(raven, anchor) - RestPosInRoot(raven, bone) : Vector3.zero;
            // Fit turns are applied first, then the same 180° yaw as the position, so rotations
            // and offsets share one frame.
            var turn = Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(f.RX, f.RY, f.RZ);
            // The bone's scale relative to the root. Local position and scale are divided by it,
            // so a scaled bone does not stretch the piece. Both divisors are floored at 1e-4 so a
            // zero scale never divides by zero.
            float unit = Mathf.Max(1e-4f, bone.lossyScale.x / Mathf.Max(1e-4f, root.lossyScale.x));
            // The 180° yaw flips x and z, so +z points towards the beak. Example: fit y 0.25 with
            // a head length of 0.3 puts the piece 0.075 above the anchor.
            var pos = offset + Quaternion.Euler(0f, 180f, 0f) * new Vector3(f.X, f.Y, f.Z) * head;
            // Undoing the bone's rest rotation turns the root-space offset into the bone's local
            // space. Using the rest pose means a piece placed mid-animation still lands the same.
            piece.localPosition = Quaternion.Inverse(rest) * pos / unit;
            piece.localRotation = Quaternion.Inverse(rest) * turn;
            // Size example: a head length of 0.3 with S 1 gives 1 * 0.3 * 0.4 / 0.22 ≈ 0.545, then
            // divided by the bone's scale. HumanHead scales the game's helmet size down to the
            // raven's head.
            piece.localScale = Vector3.one * (f.S * head * HeadShare / HumanHead) / unit;
        }

        // the distance from the neck to the jaw's end in the raven's root, remembered per mesh
        private static float HeadLength(GameObject raven, Transform root)
        {
            var skin = raven.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // The length is cached per skinned mesh name and falls back to the raven's name
            // without a mesh.
            string key = skin != null && skin.sharedMesh != null ? skin.sharedMesh.name : raven.name;
            float len;
            if (Units.TryGetValue(key, out len)) return len;
            var neck = FindBone(raven, "Neck");
            var tip = FindBone(raven, "Jaw1_end");
            // The 0.3 fallback is not cached, so a raven whose bones appear later is measured
            // again.
            if (neck == null || tip == null) return 0.3f;
            len = Vector3.Distance(root.InverseTransformPoint(neck.position), root.InverseTransformPoint(tip.position));
            if (len < 0.001f) return 0.3f;
            Units[key] = len;
            if (Plugin.Instance != null) Plugin.Instance.Log("Raven head length for outfits (" + key + "): " + len.ToString("0.###", CultureInfo.InvariantCulture));
            return len;
        }

        // the bone's rest rotation in the raven's root (from the bind pose), else its current one
        private static Quaternion RestInRoot(GameObject raven, Transform bone)
        {
            try
            {
                foreach (var r in raven.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r.sharedMesh == null || r.bones == null) continue;
                    int i = Array.IndexOf(r.bones, bone);
                    if (i < 0) continue;
                    var poses = r.sharedMesh.bindposes;
                    if (poses == null || i >= poses.Length) continue;
                    // The inverse bind pose is the bone's transform in the renderer's space at
                    // bind time; its rotation is the rest rotation.
                    var rest = poses[i].inverse.rotation;
                    return Quaternion.Inverse(raven.transform.rotation) * r.transform.rotation * rest;
                }
            }
            catch (Exception) { }
            // Without a bind pose for this bone, the current pose is used, so the result depends
            // on the animation frame.
            return Quaternion.Inverse(raven.transform.rotation) * bone.rotation;
        }

        // the bone's rest position in the raven's root (from the bind pose), else its current one
        private static Vector3 RestPosInRoot(GameObject raven, Transform bone)
        {
            try
            {
                foreach (var r in raven.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r.sharedMesh == null || r.bones == null) continue;
                    int i = Array.IndexOf(r.bones, bone);
                    if (i < 0) continue;
                    var poses = r.sharedMesh.bindposes;
                    if (poses == null || i >= poses.Length) continue;
                    var p = poses[i].inverse.MultiplyPoint3x4(Vector3.zero);
                    // The point goes from the renderer's local space to world space, then into the
                    // raven's local space.
                    return (raven.transform.worldToLocalMatrix * r.transform.localToWorldMatrix).MultiplyPoint3x4(p);
                }
            }
            catch (Exception) { }
            // Same fallback as the rotation: the bone's current position in the raven's root.
            return raven.transform.InverseTransformPoint(bone.position);
        }

        internal sealed class Entry
        {
            public string Prefab;
            public string Name;
            public int Slot;
            public Sprite Icon;
            public GameObject Source;
        }

        internal sealed class Fit
        {
            public float S = 1f, X, Y, Z, RX, RY, RZ;
            public bool Ok;         // approved with Готово
            public Fit() { }
            public Fit(float s, float x, float y, float z, float rx, float ry, float rz) { S = s; X = x; Y = y; Z = z; RX = rx; RY = ry; RZ = rz; }
            public Fit Copy() { return (Fit)MemberwiseClone(); }
        }

        private static Dictionary<string, Fit> Fits()
        {
            if (_fits != null) return _fits;
            _fits = new Dictionary<string, Fit>();
            try
            {
                if (File.Exists(FitFile))
                    foreach (var raw in File.ReadAllLines(FitFile))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        // Spaces and tabs both separate the numbers; runs of them count as one.
                        var p = line.Substring(eq + 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        var v = new float[7];
                        int i = 0;
                        for (; i < p.Length && i < 7; i++)
                            if (!float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) break;
                        // All seven numbers must parse or the line is ignored. An eighth token
                        // "ok", in any case, marks it approved. The key is the text before '='
                        // trimmed.
                        if (i >= 7) _fits[line.Substring(0, eq).Trim()] = new Fit(v[0], v[1], v[2], v[3], v[4], v[5], v[6]) { Ok = p.Length > 7 && p[7].ToLowerInvariant() == "ok" };
                    }
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Could not read outfits.txt: " + e.Message);
            }
            return _fits;
        }

        // one piece's numbers - its own line in the file, else its release numbers, else the
        // slot's general line, else the slot's release numbers
        internal static Fit FitFor(Entry e)
        {
            Fit f;
            // The file wins over the release numbers, so a tuned line overrides a released piece.
            if (Fits().TryGetValue(e.Prefab, out f)) return f;
            if (Builtin.TryGetValue(e.Prefab, out f)) return f;
            var slot = e.Slot == Neck ? "neck" : "head";
            if (Fits().TryGetValue(slot, out f)) return f;
            return Builtin[slot];
        }

        // a piece with release numbers
        internal static bool Released(Entry e) { return Builtin.ContainsKey(e.Prefab); }

        // approved with Готово, or released without a line of its own
        internal static bool Ready(Entry e)
        {
            Fit f;
            // A piece with its own line is ready only when marked ok. Otherwise the release
            // numbers count as ready.
            return Fits().TryGetValue(e.Prefab, out f) ? f.Ok : Released(e);
        }

        // Готово in the book: the numbers in use become the piece's own, approved
        internal static void Approve(Entry e)
        {
            if (e == null) return;
            // FitFor can return the shared Builtin entry. Copying it keeps the release numbers
            // unchanged.
            var f = FitFor(e).Copy();
            f.Ok = true;
            // Approve leaves the numbers as they were, so no Version bump is needed.
            Fits()[e.Prefab] = f;
            Save();
        }

        internal static string Status(Entry e)
        {
            Fit f;
            if (Fits().TryGetValue(e.Prefab, out f)) return f.Ok ? "готова, чекає в мод" : "підганяється, ще не «Готово»";
            return Released(e) ? "готова, вже в моді" : "спільна для всіх " + (e.Slot == Head ? "шапок" : "намист");
        }

        // a nudge made by hand: the piece's own line from now on, and needs 'Готово' again
        internal static void Nudge(Entry e, Action<Fit> change)
        {
            if (e == null) return;
            var f = FitFor(e).Copy();
            change(f);
            f.Ok = false;
            Fits()[e.Prefab] = f;
            Save();
            // Bumped after saving, so the rebuilt ravens read the new numbers.
            Version++;        // the dressed ravens refit
        }

        internal static void ResetFit(Entry e)
        {
            // Nothing is saved or refit when the piece had no own line.
            if (e == null || !Fits().Remove(e.Prefab)) return;
            Save();
            Version++;
        }

        private static void Save()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# How the ravens' outfits sit: name = size x y z rx ry rz");
                sb.AppendLine("# size 1 = a raven's head; x right, y up, z towards the beak, in the raven's head lengths; turns in degrees.");
                sb.AppendLine("# 'head' and 'neck' are for every piece without its own line. Tuned in the book (tab Вбрання); 'ok' at the end = approved with Готово.");
                foreach (var kv in Fits())
                {
                    var f = kv.Value;
                    sb.AppendLine(kv.Key + " = " + F(f.S) + " " + F(f.X) + " " + F(f.Y) + " " + F(f.Z) + " " + F(f.RX) + " " + F(f.RY) + " " + F(f.RZ) + (f.Ok ? " ok" : ""));
                }
                // Creates the mod's folder on first save; writing replaces the whole file.
                Directory.CreateDirectory(Path.GetDirectoryName(FitFile));
                File.WriteAllText(FitFile, sb.ToString());
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null) Plugin.Instance.Log("Could not write outfits.txt: " + e.Message);
            }
        }

        internal static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        internal static string Describe(Fit f) { return "розмір " + F(f.S) + " · вбік " + F(f.X) + " · вгору " + F(f.Y) + " · вперед " + F(f.Z) + " · нахил " + F(f.RX) + "° · поворот " + F(f.RY) + "° · крен " + F(f.RZ) + "°"; }
    }
}
