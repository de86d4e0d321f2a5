/*
 * Handles flight orders for the two ravens, where munin false means Hugin (index 0) and true means
 * Munin (index 1). Give checks Why, spends power, and stores the order in the player's ZDO under
 * KeyH or KeyM. It also records a deadline in Until and, for scouting and tricks, a cooldown in
 * ReadyAt. Tick runs for the local player and ends orders when the deadline passes or the player's
 * situation cancels them. A scout that ends on time calls Report, which pins enemies ahead on the
 * minimap until ScoutMarkSeconds pass. Return and Interrupted clear an order early.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace WeldaVex;

// Órdenes de vuelo para los cuervos: cada una cuesta fuerza y algunas tienen espera.
internal static class Orders
{
    /// <summary>
    /// These order ids index Seconds, Names, Plans and Said, which each have exactly Count entries.
    /// </summary>
    internal const int None = 0, Follow = 1, Circle = 2, Scout = 3, Roll = 4, Loop = 5, Dive = 6, Count = 7;
    /// <summary>
    /// Power that Give spends per order; Why refuses when the raven has less.
    /// </summary>
    internal static float Cost = 1f;
    /// <summary>
    /// How long Follow and Circle last before Tick sends the raven back.
    /// </summary>
    internal static float LastSeconds = 300f;
    /// <summary>
    /// A scout lasts this long, then Report describes what lies ahead.
    /// </summary>
    internal static float ScoutSeconds = 6f;
    internal static float ScoutAhead = 35f;           // metros por delante
    internal static float ScoutUp = 6f;
    /// <summary>
    /// Radius in metres that Report searches, compared as squared distance.
    /// </summary>
    internal static float ScoutRange = 45f;
    internal static float ScoutMarkSeconds = 15f;
    /// <summary>
    /// Cooldown after a scout, in seconds; TrickWait is the same for Roll, Loop and Dive.
    /// </summary>
    internal static float ScoutWait = 180f;
    internal static float TrickWait = 20f;

    /// <summary>
    /// Only the trick entries matter here; Give uses LastSeconds or ScoutSeconds for the other
    /// orders.
    /// </summary>
    private static readonly float[] Seconds = { 0f, 0f, 0f, 0f, 3.5f, 4f, 5f };   // duración de cada truco
    internal static readonly string[] Names = { "", "Лети поруч", "Кружляй наді мною", "Розвідка", "Бочка", "Петля", "Пікірування" };
    internal static readonly string[] Plans = { "", "слідом", "коло", "розвідка", "бочка", "петля", "пікірування" };
    private static readonly string[] Said = { "", "лечу поруч", "кружляю над тобою", "гляну, що там попереду", "дивись!", "дивись!", "дивись!" };

    /// <summary>
    /// Deadline in Time.time for each raven's current order; 0 means none.
    /// </summary>
    private static readonly float[] Until = new float[2];
    /// <summary>
    /// Ready times keyed by Slot. Entries are never removed, and LeftOf clamps past times to 0.
    /// </summary>
    private static readonly Dictionary<int, float> ReadyAt = new Dictionary<int, float>();
    internal const string KeyH = "RavenWatch_OrdH", KeyM = "RavenWatch_OrdM";   // en el ZDO del jugador

    /// <summary>
    /// Satiety zones 0 and 1 count as hungry.
    /// </summary>
    private static bool Hungry(ItemDrop.ItemData item)
    {
        return Satiety.Zone(Satiety.Value(item)) <= 1;
    }

    internal static bool IsTrick(int o) { return o == Roll || o == Loop || o == Dive; }

    internal static bool FlightGift(string id)
    {
        return id == "scout" || id == "dome" || id == "hstrike" || id == "mstrike";
    }

    internal static bool Busy(Player p, bool munin)
    {
        return p != null && Of(p, munin) != None;
    }

    // Lo que está haciendo, dicho al jugador.
    internal static string BusyText(Player p, bool munin)
    {
        int o = p != null ? Of(p, munin) : None;
        return o == None ? "" : "виконує «" + Names[o] + "»";
    }

    /// <summary>
    /// Reads without creating the ZDO, so a player who has none reports None.
    /// </summary>
    internal static int Of(Player p, bool munin)
    {
        var zdo = NetFlag.Zdo(p, false);
        return zdo == null ? None : zdo.GetInt(munin ? KeyM : KeyH, None);
    }

    /// <summary>
    /// Creates the ZDO if needed, and writes only when the stored value actually changes.
    /// </summary>
    private static void Set(Player p, bool munin, int order)
    {
        var zdo = NetFlag.Zdo(p, true);
        string key = munin ? KeyM : KeyH;
        if (zdo != null && zdo.GetInt(key, None) != order) zdo.Set(key, order);
    }

    /// <summary>
    /// Keeps the two ravens' cooldowns apart: Hugin Scout is 3, Munin Scout is 103.
    /// </summary>
    private static int Slot(bool munin, int order) { return (munin ? 100 : 0) + order; }

    internal static float WaitOf(int order)
    {
        if (order == Scout) return ScoutWait;
        return IsTrick(order) ? TrickWait : 0f;
    }

    /// <summary>
    /// Seconds of cooldown left. For example, ready at 200 with Time.time at 150 gives 50; any time
    /// after 200 gives 0.
    /// </summary>
    internal static float LeftOf(bool munin, int order)
    {
        float t;
        if (!ReadyAt.TryGetValue(Slot(munin, order), out t)) return 0f;
        return Mathf.Max(0f, t - Time.time);
    }

    // La razón por la que no obedece, o null si puede.
    internal static string Why(Player p, bool munin, int order)
    {
        // Checks run in order and the first failure wins. Presence, seat, trust and hunger come
        // first, then the current order and the model's state, and cooldown and power come last.
        if (p == null || p.IsDead()) return "ти не тут";
        ItemDrop.ItemData slot = RavenSeat.On(p, munin);
        if (slot == null) return "не на плечі";
        if (!Trust.Active(slot)) return "ще спить";
        if (Trust.Stranger(slot, p)) return "не твій";
        if (Perches.On(slot) && Trust.AwayLeft(slot) <= 0f) return "на жердині";
        if (Trust.Away(slot) || (!munin && Shoulder.HuginAway)) return "відлетів";
        if (Hungry(slot))
        {
            if (!Trust.Starving(slot)) return "голодний — не полетить";
            return "голодує — не полетить";
        }
        int now = Of(p, munin);
        // Asking again for the order already running gives its own reply instead of naming the
        // order.
        if (now != None) return now != order ? "виконує «" + Names[now] + "»" : "уже виконує";
        GameObject model = Shoulder.ModelOf(p, munin);
        if (model == null) return "не видно";
        ShoulderPin pin = model.GetComponent<ShoulderPin>();
        if (pin == null || !pin.enabled) return "зайнятий";
        if (pin.Arriving) return "ще прилітає";                        // todavía no está «en el hombro»
        RavenAct act = AnimDirector.Of(model);
        // Any RavenAct value ordered after FlyOff blocks the order. The label names a strike or a
        // dome, and otherwise says the raven is flying off.
        if (act > RavenAct.FlyOff) return "зайнятий (" + (act == RavenAct.Strike ? "удар" : act == RavenAct.Dome ? "купол" : "відлітає") + ")";
        if (Outing.Indoors()) return "під дахом не полетить";
        float left = LeftOf(munin, order);
        // Rounds up, so 0.2 s left shows as 1 s.
        if (left > 0f) return "ще " + Mathf.CeilToInt(left) + " с";
        if (Power.Get(slot) < Cost) return "мало сили";
        return null;
    }

    internal static bool Give(Player p, bool munin, int order)
    {
        string why = Why(p, munin, order);
        if (why != null)
        {
            // Refusals are shown top-left. A hungry raven also pecks through Trust.OrderPeck.
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(munin) + ": " + Names[order].ToLowerInvariant() + " — " + why);
            var slot = p != null ? RavenSeat.On(p, munin) : null;
            if (slot != null && Hungry(slot)) Trust.OrderPeck(p, munin, slot);
            return false;
        }
        // If spending fails, nothing is set and no message is shown here.
        if (!Power.Spend(p, munin, Cost)) return false;
        Set(p, munin, order);
        Outing.LastAt = Time.time;
        // For example, Follow runs until now+300, Scout until now+6, and Roll until now+3.5.
        Until[munin ? 1 : 0] = Time.time + (order == Follow || order == Circle ? LastSeconds : order == Scout ? ScoutSeconds : Seconds[order]);
        float wait = WaitOf(order);
        // Only Scout and the tricks get a cooldown. A Roll makes the next Roll wait 20 s, while
        // Loop keeps its own separate slot.
        if (wait > 0f) ReadyAt[Slot(munin, order)] = Time.time + wait;
        p.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(munin) + ": " + Said[order]);
        return true;
    }

    internal static void Return(Player p, bool munin)
    {
        if (p == null) return;
        int was = Of(p, munin);
        // Does nothing when no order is running, so calling it twice is harmless.
        if (was == None) return;
        Set(p, munin, None);
        Until[munin ? 1 : 0] = 0f;
        Ended(p, munin, was, "— повертаюсь на плече");
    }

    internal static void ReturnBoth(Player p)
    {
        Return(p, false);
        Return(p, true);
    }

    // Corta una orden cuando el pájaro empieza otra acción.
    internal static void Interrupted(GameObject model, RavenAct by)
    {
        ShoulderPin pin = model != null ? model.GetComponent<ShoulderPin>() : null;
        // Only the local player's own ravens are affected, since only that player's ZDO values are
        // written here.
        if (pin == null || !ReferenceEquals(pin.Player, Player.m_localPlayer)) return;
        int was = Of(pin.Player, pin.Munin);
        Set(pin.Player, pin.Munin, None);
        Until[pin.Munin ? 1 : 0] = 0f;
        if (was == None || IsTrick(was)) return;                       // los trucos no anuncian su final
        Ended(pin.Player, pin.Munin, was, "перервано — " + (by == RavenAct.Strike ? "лечу в атаку" : by == RavenAct.FlyOff ? "відлітаю" : by == RavenAct.Dome ? "кружляю над куполом" : by.ToString()));
    }

    private static void Ended(Player p, bool munin, int o, string how)
    {
        // Guards the Names lookup against None and out-of-range ids read from the ZDO.
        if (p == null || o <= None || o >= Orders.Count) return;
        p.Message(MessageHud.MessageType.TopLeft, Plugin.RavenName(munin) + ": «" + Names[o] + "» " + how);
    }

    internal static void Tick()
    {
        // Map pins expire here even when there is no local player.
        if (Time.time >= _pinsUntil && Pins.Count > 0) ClearPins();
        Player me = Player.m_localPlayer;
        if (me == null) return;
        string gone = null;
        // Reasons are checked in this priority order; any one of them cancels both ravens' orders
        // at once.
        if (me.IsDead()) gone = "ти загинув";
        else if (Outing.Indoors()) gone = "ти зайшов під дах";
        else if (Senses.Jumped) gone = "ти раптом далеко";
        else if (Senses.Swimming) gone = "ти плаваєш";
        else if (Senses.Sleeping) gone = "ти спиш";
        for (int i = 0; i < 2; i++)
        {
            bool munin = i == 1;
            int o = Of(me, munin);
            // Without a cancel reason, an order lasts until its deadline in Until.
            if (o == None || (gone == null && Time.time < Until[i])) continue;
            Set(me, munin, None);
            if (gone != null)
            {
                if (AnimDirector.LogOn && Plugin.Instance != null) Plugin.Instance.Log("Raven anim: " + (munin ? "Munin" : "Hugin") + " order called off: " + gone);
                // A dead player is not told about the cancellation, and a cancelled scout gives no
                // report.
                if (!me.IsDead()) Ended(me, munin, o, "скасовано — " + gone);
            }
            else if (o == Scout) Report(me, munin);                     // lo que vio, no el plan
            else if (o == Follow || o == Circle) Ended(me, munin, o, "— повертаюсь на плече");
        }
    }

    // Enemigos cercanos por delante del jugador, marcados un rato en el mapa.
    private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
    /// <summary>
    /// Time.time after which Tick removes the scout pins.
    /// </summary>
    private static float _pinsUntil;

    private static void Report(Player p, bool munin)
    {
        ClearPins();
        Vector3 home = p.transform.position;
        // Forward direction flattened onto the ground, so looking up or down does not narrow the
        // search.
        Vector3 ahead = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
        int n = 0;
        string first = null;
        bool boss = false;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || !BaseAI.IsEnemy(p, c)) continue;
            Vector3 off = c.transform.position - home;
            if (off.sqrMagnitude > ScoutRange * ScoutRange) continue;
            // A dot product of at least 0.3 keeps only enemies within about 72° of the flattened
            // facing.
            if (Vector3.Dot(off.normalized, ahead) < 0.3f) continue;   // detrás del jugador, no cuenta
            string name = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
            if (c.IsBoss()) { name = "‼ " + name; boss = true; }
            // The first enemy found names the report unless a boss turns up; the last boss seen
            // leads instead.
            if (first == null || c.IsBoss()) first = name;             // un jefe encabeza la frase
            n++;
            if (Minimap.instance != null)
            {
                Minimap.PinData pin = Minimap.instance.AddPin(c.transform.position, Minimap.PinType.Shout, name, false, false, 0L, default(Splatform.PlatformUserID));
                RavenSkills.Icon(pin, RavenSkills.Trophy(c));
                if (c.IsBoss()) pin.m_animate = true;
                Pins.Add(pin);
            }
        }
        _pinsUntil = Time.time + ScoutMarkSeconds;

        string who = Plugin.RavenName(munin) + ": ";
        // With three enemies the message gives the leading name plus "and 2 more", and a warning
        // is added if any boss was seen.
        p.Message(MessageHud.MessageType.TopLeft, n == 0
            ? who + "попереду чисто."
            : who + "попереду " + (n == 1 ? first : first + " і ще " + (n - 1)) + (boss ? ". Обережно!" : "") + " (на карті " + Mathf.RoundToInt(ScoutMarkSeconds) + " с)");
    }

    /// <summary>
    /// Empties the list even without a minimap, so stale references are not kept.
    /// </summary>
    private static void ClearPins()
    {
        if (Minimap.instance != null) foreach (Minimap.PinData pin in Pins) { if (pin != null) Minimap.instance.RemovePin(pin); }
        Pins.Clear();
    }
}
