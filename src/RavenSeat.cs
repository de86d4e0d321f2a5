using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // The both-ravens rule. Hugin and Munin each hold one shoulder, and a second
    // raven of the same kind is refused while that shoulder is taken. Taking one off
    // is the part that says something: the raven then sulks and will not sit again
    // until the wait is over.
    internal static class RavenSeat
    {
        internal static bool Enabled = true;
        internal static float Minutes = 30f;

        // Worn ravens are remembered by item rather than found again by prefab name,
        // together with the player they sit on.
        private static readonly Dictionary<ItemDrop.ItemData, Player> Seated = new Dictionary<ItemDrop.ItemData, Player>();

        // Ravens kept on the shoulders rather than in the bag while the shoulder grid
        // holds them. They are remembered here and counted by hand.
        private static readonly HashSet<ItemDrop.ItemData> Shelf = new HashSet<ItemDrop.ItemData>();

        // The raven that was put on a shoulder in an older save, still equipped,
        // waiting to be seated again.
        private const string OldWornKey = "RavenWatch_worn";

        // The shoulder grid's own save name. The ravens on it are saved whole, inside
        // an Inventory of their own, and read back from it the same way.
        private const string ShelfKey = "RavenWatch_shoulderItems";

        // Seated when the player died: put back on the shoulder the next time the
        // raven turns up in its owner's bag.
        private const string ReseatKey = "RavenWatch_reseat";


        // The seating patches watch these items placed rather than removed, while a
        // player's items are put back on after loading.
        internal static bool Restoring;


        // While the world is being thrown away, taking the shoulder ravens off
        // is deleting them and not handing the player a rest.
        internal static bool Crumbling;


        /// <summary>
        /// One wait per shoulder, kept in the player's custom data under its own key.
        /// </summary>
        private static string Key(bool munin)
        {
            return munin ? "RavenWatch_seatMunin" : "RavenWatch_seatHugin";
        }

        internal static bool IsSeated(ItemDrop.ItemData item)
        {
            return item != null && item.m_equipped && Seated.ContainsKey(item);
        }

        // A raven kept on a shoulder rather than in the bag, so it is still his and
        // still here even when the bag does not hold it.
        internal static bool OnShelf(ItemDrop.ItemData item)
        {
            return item != null && Shelf.Contains(item);
        }

        // Every raven of this player that is kept on the shoulders.
        internal static List<ItemDrop.ItemData> Shelved(Player p)
        {
            List<ItemDrop.ItemData> held = new List<ItemDrop.ItemData>(2);
            foreach (ItemDrop.ItemData item in Shelf)
            {
                if (item != null && Owner(item) == p) { held.Add(item); }
            }
            return held;
        }

        // Whose raven it is, kept here rather than left to the player ID.
        private static Player Owner(ItemDrop.ItemData item)
        {
            Player p;
            return Seated.TryGetValue(item, out p) ? p : null;
        }


        // The raven sitting on each shoulder, whether he is in the bag or on the shelf.
        internal static void SeatedOf(Player p, out ItemDrop.ItemData hugin, out ItemDrop.ItemData munin)
        {
            hugin = null; munin = null;
            if (p == null) { return; }

            Inventory bag = p.GetInventory();
            foreach (KeyValuePair<ItemDrop.ItemData, Player> seat in Seated)
            {
                // Only this player's equipped ravens count, and only while still held on the shelf
                // or in the bag.
                if (seat.Value != p || !seat.Key.m_equipped) { continue; }

                bool isMunin;
                if (!RavenItem.IsRaven(seat.Key, out isMunin)) { continue; }

                if (!Shelf.Contains(seat.Key) && !bag.ContainsItem(seat.Key)) { continue; }

                if (isMunin) { munin = seat.Key; }
                else { hugin = seat.Key; }
            }
        }


        private static void ToShelf(Player p, ItemDrop.ItemData item)
        {
            if (Shelf.Contains(item)) { return; }

            Shelf.Add(item);
            p.GetInventory().RemoveItem(item);
        }


        private static bool FromShelf(Player p, ItemDrop.ItemData item)
        {
            if (!Shelf.Contains(item)) { return true; }

            if (!p.GetInventory().AddItem(item)) { return false; }

            Shelf.Remove(item);
            return true;
        }


        private static float _roomToldAt = -999f;

        private static void NoRoom(Player p, bool munin)
        {
            // Messages come at most once every 60 s.
            if (Time.time - _roomToldAt < 60f) { return; }

            _roomToldAt = Time.time;
            // 60 s between them so a stream of equip requests cannot turn the screen
            // into noise.
            RavenMsg.Center(p, "У сумці нема місця для " + Plugin.RavenName(munin) + "а.\nЗвільни клітинку.");
        }


        // The shelf, into the player's save. The ravens are written as an inventory
        // of their own and read back afterwards into an empty grid.
        internal static void Saving(Player p)
        {
            if (p == null) { return; }

            List<ItemDrop.ItemData> held = Shelved(p);
            // With nothing on the shelf the old entry is removed, so a stale grid is not read back
            // on the next load.
            if (held.Count == 0) { p.m_customData.Remove(ShelfKey); return; }

            try
            {
                // Four cells in one row, so at most four ravens are written; any beyond that are
                // left out of the save.
                Inventory grid = new Inventory(ShelfKey, null, 4, 1);
                for (int i = 0; i < held.Count && i < 4; i++) { grid.AddItem(held[i], new Vector2i(i, 0)); }

                ZPackage pkg = new ZPackage();
                grid.Save(pkg);
                p.m_customData[ShelfKey] = pkg.GetBase64();
            }
            catch (Exception ex) { if (Plugin.Instance != null) { Plugin.Instance.Log("Shoulder ravens were not saved: " + ex.Message); } }
        }


        private static void ReadShelf(Player p)
        {
            string encoded;
            if (!p.m_customData.TryGetValue(ShelfKey, out encoded)) { return; }

            // The key is removed before the grid is read, so a save that cannot be parsed is
            // dropped once instead of failing on every load.
            p.m_customData.Remove(ShelfKey);

            Inventory grid = new Inventory(ShelfKey, null, 4, 1);
            try { grid.Load(new ZPackage(encoded)); }
            catch (Exception ex)
            {
                if (Plugin.Instance != null) { Plugin.Instance.Log("Shoulder ravens could not be read: " + ex.Message); }
                return;
            }

            // Copied first because the loop moves items elsewhere while walking them.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(grid.GetAllItems()))
            {
                bool isMunin;
                if (!RavenItem.IsRaven(item, out isMunin)) { continue; }

                // Added to the shelf before Sit, so Sit finds it held and does not try to take it
                // from the bag.
                Shelf.Add(item);
                if (Sit(p, item, true)) { continue; }

                // There was nowhere for it to sit, so it goes off again and into the
                // bag, or onto the ground when the bag is full.
                Shelf.Remove(item);
                item.m_equipped = false;
                // Off the shoulder, into the bag, or dropped above the player when the bag is
                // full, so the item is never lost.
                if (!p.GetInventory().AddItem(item)) { ItemDrop.DropItem(item, 1, p.transform.position + Vector3.up, Quaternion.identity); }
            }
        }


        private static double Until(Player p, bool munin)
        {
            string value;
            double until;
            // A missing or unparsable entry reads as 0, which counts as no wait at all.
            return p != null && p.m_customData.TryGetValue(Key(munin), out value)
                && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out until)
                    ? until : 0;
        }


        internal static void Reset(Player p)
        {
            if (p == null) { return; }
            p.m_customData.Remove(Key(false));
            p.m_customData.Remove(Key(true));
        }


        internal static string Left(Player p, bool munin)
        {
            // The stored value is an absolute world time, so the wait left is that time minus now,
            // passed through WorldTime.Sane before it is shown.
            float left = WorldTime.Sane(Until(p, munin) - WorldTime.Now);
            return left > 0 ? RavenAbilities.Span(left) : "";
        }


        internal static bool MaySit(Player p, ItemDrop.ItemData item, bool munin)
        {
            // Other players and an already seated raven are never blocked here; only the local
            // player's own new seating is checked.
            if (p == null || p != Player.m_localPlayer || IsSeated(item)) { return true; }

            // The shoulder being taken is told first and the sulk after.
            ItemDrop.ItemData hugin, muninItem;
            RavenItem.Worn(p, out hugin, out muninItem);
            if ((munin ? muninItem : hugin) != null)
            {
                RavenMsg.Center(p, munin
                    ? "На лівому плечі вже сидить Мунін.\nДругого він заклює."
                    : "На правому плечі вже сидить Хугін.\nДвом там тісно.");
                return false;
            }

            // The occupied shoulder is refused even with the sulk switched off; Enabled only
            // governs the wait.
            if (!Enabled) { return true; }

            string left = Left(p, munin);
            if (left.Length == 0) { return true; }

            RavenMsg.Center(p, munin
                ? "Мунін ще ображений, дебіле.\nЧекай " + left + "."
                : "Хугін ще сумує.\nСяде через " + left + ".");
            return false;
        }


        // Puts a raven on, unless a raven of the same kind already sits on that
        // shoulder; then this one stays off.
        internal static bool Sit(Player p, ItemDrop.ItemData item, bool quiet)
        {
            bool munin;
            if (p == null || !RavenItem.IsRaven(item, out munin)) { return false; }

            if (IsSeated(item)) { return true; }

            // Quiet seatings skip both the occupied-shoulder message and the sulk check, so a
            // reload or a reseat after death is never refused by a wait.
            if (!quiet && !MaySit(p, item, munin)) { return false; }

            foreach (KeyValuePair<ItemDrop.ItemData, Player> seat in Seated)
            {
                if (seat.Value != p || seat.Key == item || !seat.Key.m_equipped) { continue; }

                bool other;
                if (!RavenItem.IsRaven(seat.Key, out other) || other != munin) { continue; }

                Inventory bag = p.GetInventory();
                // Another raven of the same kind blocks this one only while it is still held, on
                // the shelf or in the bag; a stale roster entry does not.
                if (Shelf.Contains(seat.Key) || bag.ContainsItem(seat.Key))
                {
                    item.m_equipped = false;
                    return false;
                }
            }

            item.m_equipped = true;
            Seated[item] = p;

            // Only an explicit seating by the local player moves the raven to the shelf; quiet
            // seatings during loading, reseating or restoring leave it in the bag for Tick to
            // move.
            if (!quiet && p == Player.m_localPlayer && TalmeVikShoulders.Holds && p.GetInventory().ContainsItem(item))
            {
                ToShelf(p, item);
            }

            RavenItem.ForgetWorn();
            return true;
        }


        internal static bool TakeOff(Player p, ItemDrop.ItemData item, bool offence)
        {
            if (item == null) { return false; }

            bool isMunin, worn = item.m_equipped;
            if (Shelf.Contains(item))
            {
                // Put back in the bag before the state below is touched: if it cannot
                // go there, it stays where it is and says so.
                item.m_equipped = false;
                // The equipped flag is cleared before the bag is tried and set back if the bag
                // refuses, so a raven that stays on the shelf is still worn.
                if (p == null || !FromShelf(p, item))
                {
                    item.m_equipped = true;
                    if (p != null && RavenItem.IsRaven(item, out isMunin)) { NoRoom(p, isMunin); }
                    return false;
                }
            }

            // Only a raven that was both on the roster and still equipped counts as taken off; a
            // stale entry is dropped without a sulk.
            bool was = Seated.Remove(item) && worn;
            item.m_equipped = false;
            RavenItem.ForgetWorn();

            if (was && offence) { TakenOff(p, item); }
            return true;
        }


        internal static void Forget(ItemDrop.ItemData item)
        {
            if (item == null) { return; }
            Seated.Remove(item);
            Shelf.Remove(item);
            item.m_equipped = false;
            RavenItem.ForgetWorn();
        }


        internal static void Toggle(Player p, ItemDrop.ItemData item)
        {
            if (p == null || p != Player.m_localPlayer) { return; }

            if (IsSeated(item)) { TakeOff(p, item, true); }
            else { Sit(p, item, false); }
        }


        // Whichever of Hugin and Munin sits there now; with no side given, Hugin.
        internal static ItemDrop.ItemData On(Player p, bool munin = false)
        {
            ItemDrop.ItemData hugin, muninItem;
            RavenItem.Worn(p, out hugin, out muninItem);
            return munin ? muninItem : hugin;
        }


        // Brings a raven out of the bag onto its shoulder.
        internal static bool SitFromBag(Player p, bool munin)
        {
            if (p == null) { return false; }

            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                bool m;
                if (!RavenItem.IsRaven(item, out m) || m != munin || IsSeated(item)) { continue; }

                return Sit(p, item, false);
            }

            RavenMsg.Center(p, munin ? "У сумці нема Муніна." : "У сумці нема Хугіна.");
            return false;
        }


        private static readonly List<ItemDrop.ItemData> Gone = new List<ItemDrop.ItemData>(4);
        /// <summary>
        /// Shared scratch lists, cleared at the start of each pass, so Tick does not allocate every
        /// frame; neither may be filled while the other pass runs.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Move = new List<ItemDrop.ItemData>(4);

        // Checks that the bag still tells the truth about who is sitting where.
        internal static void Tick(Player p)
        {
            if (p == null) { return; }
            Inventory bag = p.GetInventory();
            bool refresh = false;

            Gone.Clear();
            foreach (KeyValuePair<ItemDrop.ItemData, Player> seat in Seated)
            {
                // A raven on the shelf is still his: off the bag is not off the roster.
                if (seat.Value != p || (!Shelf.Contains(seat.Key) && !bag.ContainsItem(seat.Key))) { Gone.Add(seat.Key); }
            }

            if (Gone.Count > 0)
            {
                foreach (ItemDrop.ItemData item in Gone)
                {
                    Player was = Seated[item];
                    Seated.Remove(item);
                    Shelf.Remove(item);
                    refresh = true;

                    if (was != p) { continue; }

                    item.m_equipped = false;
                    // A dead player's ravens leave the bag through the grave, not by choice, so no
                    // sulk is started for them.
                    if (!p.IsDead()) { TakenOff(p, item); }
                }
            }

            bool isMunin;
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                // A raven off the roster is off the shoulder too.
                if (item.m_equipped && !Seated.ContainsKey(item) && RavenItem.IsRaven(item, out isMunin))
                {
                    item.m_equipped = false;
                }
            }

            // A dead player keeps the roster as it is; reseating and shelf moves wait until he is
            // alive again.
            if (p.IsDead())
            {
                if (refresh) { RavenItem.ForgetWorn(); }
                return;
            }

            // A raven that was seated when the player died goes back on its shoulder.
            Reseat(p, bag);

            // While the shoulder grid holds them, worn ravens go onto it; once it has
            // let them go, they come back into the bag.
            bool shelfBag = TalmeVikShoulders.Holds;

            // Ravens come back from the shelf only once the grid has let them go, not merely while
            // it does not hold them.
            bool releaseShelf = !shelfBag && TalmeVikShoulders.Released;

            Move.Clear();
            foreach (KeyValuePair<ItemDrop.ItemData, Player> seat in Seated)
            {
                if (seat.Value != p || !seat.Key.m_equipped) { continue; }

                if (shelfBag ? bag.ContainsItem(seat.Key)
                    : (releaseShelf && Shelf.Contains(seat.Key))) { Move.Add(seat.Key); }
            }

            foreach (ItemDrop.ItemData item in Move)
            {
                if (shelfBag) { ToShelf(p, item); continue; }

                // No room in the bag leaves it on the shelf, and says so once in a while.
                if (!FromShelf(p, item) && RavenItem.IsRaven(item, out isMunin)) { NoRoom(p, isMunin); }
            }

            // Any move changes what is worn, so the cached worn set is dropped.
            if (Move.Count > 0) { refresh = true; }
            if (refresh) { RavenItem.ForgetWorn(); }
        }


        internal static void Loaded(Player p)
        {
            if (p == null) { return; }

            // The shelf first, then the ravens an older save marked as worn.
            ReadShelf(p);

            bool isMunin;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (!RavenItem.IsRaven(item, out isMunin) || item.m_customData == null) { continue; }

                // The old marker is removed whatever happens, so it is handled once; a raven that
                // is already equipped is left as it is.
                if (item.m_customData.Remove(OldWornKey) && !item.m_equipped) { Sit(p, item, true); }
            }
        }


        private static void Reseat(Player p, Inventory bag)
        {
            string mark = null;
            List<ItemDrop.ItemData> back = null;

            string owner;
            foreach (ItemDrop.ItemData item in bag.GetAllItems())
            {
                if (item.m_customData == null || !item.m_customData.TryGetValue(ReseatKey, out owner)) { continue; }

                // The player ID is turned into a string only once, and only when some item carries
                // a mark.
                if (mark == null) { mark = p.GetPlayerID().ToString(); }
                // A mark left by another character on this raven is left in place for that
                // character.
                if (owner != mark) { continue; }

                if (back == null) { back = new List<ItemDrop.ItemData>(); }
                back.Add(item);
            }

            if (back == null) { return; }

            bool isMunin;
            foreach (ItemDrop.ItemData item in back)
            {
                // The mark is cleared even when the shoulder is already taken, so a refused raven
                // is not tried again on every tick.
                item.m_customData.Remove(ReseatKey);

                if (!IsSeated(item) && RavenItem.IsRaven(item, out isMunin) && On(p, isMunin) == null
                    && Sit(p, item, true) && Plugin.Instance != null)
                {
                    Plugin.Instance.Log(Plugin.RavenName(isMunin) + " is back on the shoulder from the grave");
                }
            }
        }


        // Taken off here without the sulk: dying is not the player's choice.
        internal static void Died(Player p)
        {
            if (p == null) { return; }

            Loyal.Forget(p);

            List<ItemDrop.ItemData> snapshot = new List<ItemDrop.ItemData>();
            foreach (KeyValuePair<ItemDrop.ItemData, Player> seat in Seated)
            {
                if (seat.Value == p) { snapshot.Add(seat.Key); }
            }

            foreach (ItemDrop.ItemData item in snapshot) { Loyal.TakeStayed(item); }

            // When the world keeps the inventory on death, the ravens stay seated and are only
            // marked.
            if (Loyal.WorldKeeps())
            {
                // The ravens stay seated and are there when the player comes back.
                foreach (ItemDrop.ItemData item in snapshot) { Loyal.Mark(item); }
                return;
            }

            foreach (ItemDrop.ItemData item in snapshot)
            {
                // A Loyal raven stays.
                if (Loyal.Stays(p, item)) { continue; }

                // Remembered before anything is taken off, for Reseat.
                if (item.m_customData != null) { item.m_customData[ReseatKey] = p.GetPlayerID().ToString(); }

                // Taken off without a sulk; false means it could not come off the shelf into a
                // full bag.
                bool back = TakeOff(p, item, false);

                // No room in the bag: off and dropped on the ground.
                if (!back)
                {
                    Shelf.Remove(item);
                    Seated.Remove(item);
                    item.m_equipped = false;
                    ItemDrop.DropItem(item, 1, p.transform.position + Vector3.up, Quaternion.identity);
                }
            }

            RavenItem.ForgetWorn();
        }


        internal static void TakenOff(Player p, ItemDrop.ItemData item)
        {
            // Only the local, living player gets a sulk, and never while the world is being torn
            // down.
            if (!Enabled || Crumbling || p == null || p != Player.m_localPlayer || p.IsDead()) { return; }

            bool munin;
            if (!RavenItem.IsRaven(item, out munin)) { return; }

            // Zero or a negative Minutes turns the sulk off without turning off the
            // one-per-shoulder rule.
            if (Minutes <= 0f) { return; }

            // A raven that is away is not held against the player.
            if (Trust.Away(item))
            {
                p.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(munin) + "а нема на плечі — образи не буде.");
                return;
            }

            // The wait is stored in seconds: Minutes 30 gives 1800 s from now.
            WorldTime.Set(p.m_customData, Key(munin), Minutes * 60f);
            Trust.OnTakenOff(item);

            string span = RavenAbilities.Span(Minutes * 60f);
            RavenMsg.Center(p, munin
                ? "Мунін образився на такого дебіла.\nНе сяде на плече ще " + span + "."
                : "Хугін сумно злетів з плеча.\nНе сяде ще " + span + ".");
        }
    }


    // A raven's equip toggle goes through the mod's own seating rule.
    [HarmonyPatch(typeof(Player), "ToggleEquipped")]
    internal static class RavenSeatTogglePatch
    {
        static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            bool munin;
            if (!RavenItem.IsRaven(item, out munin)) { return true; }

            RavenSeat.Toggle(__instance, item);
            // The toggle is handled entirely here; the original never runs for a raven.
            __result = true;
            return false;
        }
    }


    // Equipping a raven is decided here; anything that is not one of these two items
    // passes through to the original untouched.
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class RavenSeatEquipPatch
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            bool munin;
            if (!RavenItem.IsRaven(item, out munin)) { return true; }

            Player p = __instance as Player;
            // A raven on anything but a player is refused.
            if (p == null) { __result = false; return false; }

            // While loading, the ravens are put back on quietly.
            if (RavenSeat.Restoring) { __result = RavenSeat.Sit(p, item, true); return false; }

            // Someone else's player: leave the raven as it is.
            if (p != Player.m_localPlayer) { __result = item.m_equipped; return false; }

            __result = RavenSeat.Sit(p, item, false);
            return false;
        }
    }


    [HarmonyPatch(typeof(Humanoid), "UnequipItem")]
    internal static class RavenSeatUnequipPatch
    {
        static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            bool munin;
            if (!RavenItem.IsRaven(item, out munin)) { return true; }

            RavenSeat.TakeOff(__instance as Player, item, true);
            return false;
        }
    }


    // Valheim puts the saved items back on one by one while loading. The ravens are
    // seated quietly for just this pass, and the flag is cleared in a finalizer too.
    [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
    internal static class RavenSeatLoadPatch
    {
        static void Prefix() { RavenSeat.Restoring = true; }

        static void Postfix(Player __instance)
        {
            RavenSeat.Restoring = false;
            RavenSeat.Loaded(__instance);
        }


        /// <summary>
        /// Clears Restoring even when the loading pass throws, so later equips are not all treated
        /// as quiet.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            RavenSeat.Restoring = false;
            return __exception;
        }
    }


    // The shoulder ravens are written into the player's save before it is written.
    [HarmonyPatch(typeof(Player), "Save")]
    internal static class RavenSeatSavePatch
    {
        /// <summary>
        /// Runs before the save is written, so the shelf entry goes in the same save.
        /// </summary>
        static void Prefix(Player __instance) { RavenSeat.Saving(__instance); }
    }


    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class RavenSeatDeathPatch
    {
        /// <summary>
        /// Runs before the tombstone takes the inventory, so shoulder ravens are put back in the
        /// bag, or dropped, first.
        /// </summary>
        static void Prefix(Player __instance) { RavenSeat.Died(__instance); }
    }


    // When the local player has spawned, the effects and sounds are made ready.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class RavenSpawnPatch
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }

            RavenFx.Warm();
            Feathers.PrepareVanish();
            SoundBack.PrepareNamed("sfx_seeker_overlay");
            SoundBack.PrepareNamed("sfx_goblinbrute_taunt");
            SoundBack.PrepareNamed("sfx_crow_idle");
        }
    }
}
