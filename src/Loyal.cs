using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Sometimes a worn raven does not go to the grave. Each worn raven gets its
    // own roll when the player dies; one that stays is marked on its item, and a
    // few seconds into the new life it flies back with a line of its own.
    internal static class Loyal
    {
        private const string StayedKey = "RavenWatch_stayed";

        // The player the pending comeback belongs to.
        private static long _stayedFor;

        // World modifiers under which the ability stands aside.
        internal static bool WorldKeeps()
        {
            var zs = ZoneSystem.instance;
            // Under this global key, gear is kept on death anyway, so the stay roll has nothing
            // to add.
            return zs != null && zs.GetGlobalKey(GlobalKeys.DeathKeepEquip);
        }

        private static readonly List<bool> Stayed = new List<bool>();
        private static bool _noticed;
        private static bool _hugin, _munin;
        private static SE_Stats _markH, _markM;

        internal static void Forget(Player p)
        {
            if (p == null) return;
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
                if (item.m_customData != null)
                    item.m_customData.Remove(StayedKey);
        }

        // The roll's result rides the item itself.
        internal static void Mark(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null)
                item.m_customData[StayedKey] = "1";
        }

        internal static bool TakeStayed(ItemDrop.ItemData item)
        {
            // Remove both reads and clears the mark, so a stay is taken only once.
            return item != null && item.m_customData != null && item.m_customData.Remove(StayedKey);
        }

        internal static bool Is(RavenAbility a) { return a != null && (a.Id == "hloyal" || a.Id == "mloyal"); }

        // The death roll for one worn raven.
        internal static bool Stays(Player p, ItemDrop.ItemData item)
        {
            bool munin;
            if (!Enabled || p == null || p != Player.m_localPlayer || !RavenItem.IsRaven(item, out munin)) return false;
            // A raven that is away, a stranger's or not trusted enough does not stay.
            if (Trust.Away(item) || Trust.Stranger(item, p) || Trust.SettledLevel(item) < UnlockLevel) return false;
            // Random.value lies in [0,1), so Chance 0.3 passes on about 30% of rolls, and Chance 0
            // never does.
            if (UnityEngine.Random.value >= Chance) return false;
            Mark(item);
            // Flags from a different player ID are dropped before adding, so one character's
            // comeback never plays for another.
            if (_stayedFor != p.GetPlayerID()) Stayed.Clear();  // stale flags from another player
            _stayedFor = p.GetPlayerID();
            // Each raven is listed at most once, even if it is rolled twice.
            if (!Stayed.Contains(munin)) Stayed.Add(munin);
            if (Plugin.Instance != null)
                Plugin.Instance.Log(Plugin.RavenName(munin) + " stays on the shoulder after the death");
            return true;
        }
        internal static float NoticeAfter = 4f;       // seconds into the new life before the comeback
        internal static float LineAfterLanding = 2.5f;

        internal static void Tick(Player p)
        {
            // Leaving the timer at -1 while dead means the wait starts counting only from the
            // first living tick.
            if (Stayed.Count == 0 || p == null || p.IsDead()) { _aliveSince = -1f; return; }
            if (p.GetPlayerID() != _stayedFor)  // another player
            {
                Stayed.Clear();
                _aliveSince = -1f;
                return;
            }
            if (_aliveSince < 0f)
            {
                _aliveSince = Time.time;
                _noticed = false;
                _satAt = -1f;
                return;
            }
            float age = Time.time - _aliveSince;
            if (!_noticed)
            {
                if (age < NoticeAfter) return;
                _noticed = true;
                ItemDrop.ItemData hItem, mItem;
                RavenItem.Worn(p, out hItem, out mItem);
                // A raven flies back only if it is still worn in the new life. If neither is, the
                // pending comeback is dropped.
                _hugin = Stayed.Contains(false) && hItem != null;
                _munin = Stayed.Contains(true) && mItem != null;
                if (!_hugin && !_munin) { Stayed.Clear(); return; }
                RavenFx.Play("sfx_raven_kaw",
                    p.transform.position + Vector3.up * 4f, Quaternion.identity);
                RavenMsg.Center(p, _hugin && _munin
                    ? "Вірність і Впертість!\nХугін і Мунін не пішли в могилу — летять до тебе."
                    : _hugin
                    ? "Вірність!\nХугін не пішов у могилу — летить до тебе."
                    : "Впертість!\nМунін не пішов у могилу — летить до тебе.", 1);
                if (_hugin) Mark(p, false);
                if (_munin) Mark(p, true);
                return;
            }
            // The line needs the raven actually settled on the shoulder.
            if ((_hugin && !Shoulder.Arrived(p, false)) || (_munin && !Shoulder.Arrived(p, true)))
            { _satAt = -1f; return; }
            if (_satAt < 0f) { _satAt = Time.time; return; }
            if (Time.time - _satAt < LineAfterLanding) return;
            // The list is cleared before speaking, so each comeback line plays once.
            Stayed.Clear();
            if (_hugin) Say(p, false);
            if (_munin) Say(p, true);
        }

        // Debug/test: plays the comeback now, as after a death.
        internal static string Test(Player p, bool hugin, bool munin)
        {
            if (p == null || p.IsDead()) return "Персонаж мертвий.";
            ItemDrop.ItemData hItem, mItem;
            RavenItem.Worn(p, out hItem, out mItem);
            hugin &= hItem != null;
            munin &= mItem != null;
            if (!hugin && !munin) return "Потрібного ворона нема на плечі.";
            Stayed.Clear();
            if (hugin) { Stayed.Add(false); Shoulder.Respawn(p, false); }
            if (munin) { Stayed.Add(true); Shoulder.Respawn(p, true); }
            _stayedFor = p.GetPlayerID();
            // The living clock is set back by NoticeAfter so the next Tick plays the comeback at
            // once.
            _aliveSince = Time.time - NoticeAfter;
            _noticed = false;
            _satAt = -1f;
            return hugin && munin ? "Обидва прилітають, як після смерті."
                : (hugin ? "Хугін" : "Мунін") + " прилітає, як після смерті.";
        }

        private static void Mark(Player p, bool munin)
        {
            SE_Stats visible = munin
                ? RavenFx.Template(ref _markM, "RavenWatch_LoyalM")
                : RavenFx.Template(ref _markH, "RavenWatch_LoyalH");
            visible.m_name = munin ? "Впертість Муніна" : "Вірність Хугіна";
            visible.m_tooltip = munin ? "Мунін вчепився в плече й не пішов у могилу."
                : "Хугін не покинув тебе й не пішов у могилу.";
            visible.m_icon = AbilityIcons.ForEffect(munin ? "mloyal" : "hloyal", munin);   // the ability's own icon
            visible.m_ttl = 30f;
            p.GetSEMan().AddStatusEffect(visible, true);
        }

        // A composed line in the ability's theme, or a fixed one when none comes.
        private static void Say(Player p, bool munin)
        {
            string line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "loyal") : null;
            RavenSkills.SayFromShoulder(p, munin, !string.IsNullOrEmpty(line) ? line
                : (munin ? "Думав, позбудешся мене? Не дочекаєшся."
                : "Я тут. Я нікуди не йшов."));
        }

        internal static string ReadyText()
        {
            if (!Enabled) return "<color=#9a9a9a>вимкнено в налаштуваннях</color>";
            if (WorldKeeps()) return "<color=#9a9a9a>у цьому світі спорядження й так лишається після смерті</color>";
            return "<color=#FFD54F><b>шанс " + RavenAbilities.R(Chance * 100f) + "%</b></color>";
        }

        private static float _aliveSince = -1f;
        private static float _satAt = -1f;

        internal static bool Enabled = true;
        internal static float Chance = 0.3f;
        internal static int UnlockLevel = 3;   // trust level the stay is offered at
    }
}
