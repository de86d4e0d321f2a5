using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The Guide: a crimson raven that comes to explain the raven items in stages — 1 after
    /// buying (the raven still asleep), 2 after waking, 3 when the outfits open. A stage is queued
    /// by the code that sees it happen, delivered as a visit under its own key
    /// (WeldaVex_guide) and done for this character once the player talks to the raven (E).
    /// A stage not talked to comes again after RetrySeconds.
    /// </summary>
    internal static class Guide
    {
        internal static bool Enabled = true;
        internal static float RetrySeconds = 720f;

        // Visit puts this in place of the raven name, so the key is KeyPrefix + Who.
        const string Who = "guide";
        // Kept in the player's m_customData, so both lists belong to the character: the stages
        // talked to, and the stages queued and not talked to yet ("1,3").
        const string DoneKey = "WeldaVex.guideDone";
        const string WaitKey = "WeldaVex.guideWait";
        // Stages still waiting from an earlier session come this long after the character is
        // first seen, so the world has settled.
        const float LoadDelay = 30f;
        // After a talk the next stage waits at least this long, so the raven has said its text
        // and flown off before it lands again.
        const float NextGap = 30f;

        // Stage -> Time.time it is due.
        static readonly Dictionary<int, float> Due = new Dictionary<int, float>();
        // The character the schedule belongs to, by ID: a respawn makes a new Player object for
        // the same character.
        static long? _playerId;
        // The stage whose text was sent last and not talked to yet; 0 when none is out.
        static int _out;
        static float _sentAt;

        internal static bool IsGuide(string key)
        {
            return key == Plugin.KeyPrefix + Who;
        }

        /// <summary>
        /// Schedules a stage for this character in delaySeconds. A stage already talked to is
        /// ignored; one already queued keeps the earlier time.
        /// </summary>
        internal static void Queue(Player p, int step, float delaySeconds)
        {
            if (!Enabled || p == null) return;
            Follow(p);
            if (Has(p, DoneKey, step)) return;
            Put(p, WaitKey, step, true);
            // The stage is already on its way; it counts once it is talked to.
            if (step == _out) return;
            float at = Time.time + delaySeconds, was;
            if (!Due.TryGetValue(step, out was) || at < was) Due[step] = at;
        }

        /// <summary>
        /// Called every plugin tick, also with visits off or the player muted. Sends the lowest
        /// stage that is due when no raven is pending, and returns true when it did.
        /// </summary>
        internal static bool Tick(Plugin plugin, Player p)
        {
            if (!Enabled || plugin == null || p == null || p.IsDead()) return false;
            Follow(p);
            // Any pending raven, the Guide's own among them, is left to land and be talked to
            // first.
            if (Plugin.Waiting) return false;
            if (_out != 0)
            {
                // The text is gone without a talk: it left after the unanswered minutes, or
                // another raven's text took its place. The stage comes again after RetrySeconds.
                Due[_out] = _sentAt + RetrySeconds;
                _out = 0;
            }
            int step = 0;
            foreach (KeyValuePair<int, float> kv in Due)
                if (kv.Value <= Time.time && (step == 0 || kv.Key < step)) step = kv.Key;
            if (step == 0) return false;
            Due.Remove(step);
            _out = step;
            _sentAt = Time.time;
            plugin.Visit(false, Title(step), Text(step), Who);
            return true;
        }

        /// <summary>
        /// The player pressed E on the Guide: the stage he carried is done for this character.
        /// </summary>
        internal static void Talked()
        {
            Player p = Player.m_localPlayer;
            if (_out == 0 || p == null) return;
            Put(p, DoneKey, _out, true);
            Put(p, WaitKey, _out, false);
            _out = 0;
            foreach (int step in new List<int>(Due.Keys))
                Due[step] = Mathf.Max(Due[step], Time.time + NextGap);
        }

        /// <summary>
        /// Another character starts from its saved list: every stage queued and not talked to is
        /// due again shortly.
        /// </summary>
        static void Follow(Player p)
        {
            if (p.GetPlayerID() == _playerId) return;
            _playerId = p.GetPlayerID();
            _out = 0;
            Due.Clear();
            foreach (int step in Read(p, WaitKey))
                if (!Has(p, DoneKey, step)) Due[step] = Time.time + LoadDelay;
        }

        static List<int> Read(Player p, string key)
        {
            List<int> steps = new List<int>();
            string raw;
            if (!p.m_customData.TryGetValue(key, out raw) || string.IsNullOrEmpty(raw)) return steps;
            foreach (string part in raw.Split(','))
            {
                int step;
                if (int.TryParse(part.Trim(), out step) && !steps.Contains(step)) steps.Add(step);
            }
            return steps;
        }

        static bool Has(Player p, string key, int step)
        {
            return Read(p, key).Contains(step);
        }

        static void Put(Player p, string key, int step, bool on)
        {
            List<int> steps = Read(p, key);
            if (steps.Contains(step) == on) return;
            if (on) steps.Add(step); else steps.Remove(step);
            steps.Sort();
            if (steps.Count == 0) p.m_customData.Remove(key);
            else p.m_customData[key] = string.Join(",", steps.ConvertAll(s => s.ToString()).ToArray());
        }

        // The topic: what the raven says while it waits to be talked to.
        static string Title(int step)
        {
            switch (step)
            {
                case 1: return "Твій ворон ще спить. Підійди — скажу, як його розбудити.";
                case 2: return "Твій ворон прокинувся. Підійди — скажу, як здобути його довіру.";
                default: return "Твій ворон дозволить себе вбрати. Підійди — покажу як.";
            }
        }

        // What the raven tells when talked to. Built from the current settings, so the numbers
        // are those of this world.
        static string Text(int step)
        {
            switch (step)
            {
                case 1:
                    return "Я — Провідник, посланець Одіна. Ворон, якого ти {купив|купила} в Хальдора, ще спить і тебе не чує. "
                        + "Правий клік у сумці — і він сяде тобі на плече: Хугін на праве, Мунін на ліве, пояс лишається вільним. "
                        + "Щоб розбудити його, принеси " + Trust.WakeText() + " до Жертовних каменів (туди, де лишаєш трофеї переможених босів), "
                        + "повісь трофей на камінь цього боса й проведи ритуал пробудження: книга воронів (G → Ворони), вкладка «Довіра». "
                        + "Кожен ворон має один випадковий бонус і один мінус; не подобається, що випало, — Камінь долі ворона в Хальдора перекине їх наново.";
                case 2:
                    return "Ворон прокинувся й повернувся від Одіна — тепер здобудь його довіру. Годуй його раз на день тим, що він любить: "
                        + "книга воронів, вкладка «Довіра», або кільце ворона. Довіра росте й від спільного життя: Хугін вчиться з миру, "
                        + "Мунін — з бою, і обидва — коли питаєш їхню думку. Тане вона, коли ти гинеш, знімаєш ворона з плеча чи забуваєш його годувати: "
                        + "голодний ворон з другого дня слабше б'є й дзьобає тебе. На перших рівнях він ще дичиться й часом відлітає на кілька хвилин. "
                        + "Коли шкала повна, неси трофеї наступного боса до Жертовних каменів — ритуал підніме рівень: більше сили, сильніші дари. "
                        + "Дари — у круговому меню (G → Ворони), кожен бере силу ворона. З рівня " + RavenAbilities.WeakUnlock + " він дає малий дар, з рівня "
                        + RavenAbilities.StrongUnlock + " — великий. З рівня " + Outfits.WardrobeLevel + " ворона можна вбрати.";
                default:
                    return "Ворон довіряє тобі вже настільки, що дозволить себе вбрати. У книзі воронів відкрилася вкладка «Вбрання»: "
                        + "шапки й намиста — шапка сідає ворону на голову, намисто на шию. Що вища довіра, то більше речей відкривається, "
                        + "а з рівня " + Outfits.TopLevel + " — усі; деякі Одін передає в дарунок, коли ворон вертається з ритуалу. "
                        + "Вбраного ворона бачать і інші гравці.";
            }
        }
    }
}
