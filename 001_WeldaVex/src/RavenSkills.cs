/*
 * Runs the raven companions' active abilities for the local player. Use checks that the right
 * raven is worn, present and awake, then picks one ability method by id. Each ability checks its
 * cooldown with Ready, pays with Power.Spend, starts its cooldown with Cooldown, and ends by
 * having the raven Speak: a local chat bubble plus a routed RPC that OnSay turns into a bubble and
 * chat line for nearby players. Cooldowns are Time.time deadlines in ReadyAt, filled lazily from
 * durations kept in the player's custom data. Scouting is a timed state machine that Update
 * advances: the raven flies out, then marks enemies and ore on the minimap and reports, and timers
 * remove the pins.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace WeldaVex
{
    internal static class RavenSkills
    {
        /// <summary>
        /// Shared RPC name: Register binds OnSay to it and Speak sends on it, so both sides must
        /// use this exact string.
        /// </summary>
        internal const string RpcSay = "RavenWatch_ShoulderSay";
        /// <summary>
        /// Distance from the position sent with a remote line beyond which OnSay drops it.
        /// </summary>
        private const float HearRange = 100f;
        /// <summary>
        /// Seconds a raven's speech bubble stays up, passed to SetNpcText.
        /// </summary>
        private const float SaySeconds = 10f;
        /// <summary>
        /// Enemy and ore scout pins both use this single pin type.
        /// </summary>
        private const Minimap.PinType ScoutPin = Minimap.PinType.Shout;

        /// <summary>
        /// Time.time at which the running scout ends; zero means no scout, which Scout, Update and
        /// EndScout rely on.
        /// </summary>
        private static float _scoutUntil;
        /// <summary>
        /// Time.time at which Hugin counts as returned and the one-off report is due.
        /// </summary>
        private static float _scoutBackAt;
        /// <summary>
        /// Player position when the scout began; ore is searched around this spot, not where the
        /// player stands on return.
        /// </summary>
        private static Vector3 _scoutFrom;
        /// <summary>
        /// Next Time.time at which enemy pins are rebuilt; MarkEnemies pushes it one second ahead.
        /// </summary>
        private static float _nextPins;
        /// <summary>
        /// Deadline for the throttled sync block in Update.
        /// </summary>
        private static float _nextSync;
        /// <summary>
        /// Time.time at which ore pins are removed; zero means none are waiting to expire.
        /// </summary>
        private static float _orePinsUntil;
        /// <summary>
        /// Ore text such as "name ×2, name ×1" built by MarkOre and appended by Report; null or
        /// empty adds nothing.
        /// </summary>
        private static string _oreSummary;

        /// <summary>
        /// Reflection handle for Character's private m_zanim field, used by Animate to fire
        /// animator triggers; Animate checks it for null before use.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ZAnim = AccessTools.Field(typeof(Character), "m_zanim");
        /// <summary>
        /// Per ability id, the Time.time when it is ready again. Left creates entries lazily;
        /// Cooldown and AsleepThought overwrite them.
        /// </summary>
        private static readonly Dictionary<string, float> ReadyAt = new Dictionary<string, float>();
        /// <summary>
        /// Enemy pins currently on the map, removed and rebuilt on every refresh.
        /// </summary>
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        /// <summary>
        /// Ore pins, kept apart from enemy pins so they can stay after the scout ends, until
        /// _orePinsUntil.
        /// </summary>
        private static readonly List<Minimap.PinData> OrePins = new List<Minimap.PinData>();
        /// <summary>
        /// Trophy sprite per creature m_name. Null results are cached too, so each name's drop
        /// table is scanned only once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> TrophyIcons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Reflection handle for Minimap.Explore(Vector3, float); Scout only invokes it when it was
        /// found.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Explore = AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
        /// <summary>
        /// Tunable times in seconds and radii. Each X/XTop pair goes to Trust.Lerp in
        /// CooldownSeconds. Radii are multiplied by Trust.Mul where they are used.
        /// </summary>
        internal static float FuryCooldown = 2700f, FuryCooldownTop = 1500f, // sec; Trust lerps them
            ThoughtCooldown = 5f, MuninThoughtCooldown = 5f,
            ScoutCooldown = 300f, ScoutSeconds = 30f, ScoutAwaySeconds = 12f, ScoutRevealRadius = 300f, ScoutOreRadius = 100f,
            ScoutOreMinutes = 5f, ScoutEnemyRadius = 100f, // how close a threat must be to be marked
            ScreamCooldown = 2400f, ScreamCooldownTop = 1500f, ScreamRadius = 6f,
            LightCooldown = 300f, WingsCooldown = 1200f, WingsCooldownTop = 600f,
            LeapCooldown = 1800f, LeapCooldownTop = 1440f, ShadowCooldown = 2400f, ShadowCooldownTop = 1200f,
            AsleepThoughtCooldown = 10f,
            HealCooldown = 1800f, HealCooldownTop = 600f;
        /// <summary>
        /// When false, Animate does nothing and FuryAbility plays Fury's effect directly instead of
        /// the gesture.
        /// </summary>
        internal static bool Animations = true;

        /// <summary>
        /// Deletes every custom-data entry whose key starts with CooldownKey, so kept cooldowns
        /// cannot refill ReadyAt later. Keys are gathered first because a dictionary can't be
        /// changed while it is enumerated.
        /// </summary>
        private static void ForgetKeptCooldowns()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) return;
            var drop = new List<string>();
            foreach (var k in p.m_customData.Keys)
                if (k.StartsWith(CooldownKey, StringComparison.Ordinal)) drop.Add(k);
            foreach (var k in drop) p.m_customData.Remove(k);
        }
        /// <summary>
        /// Clears in-memory ability state across the helper classes. Unlike ResetCooldowns, it
        /// leaves cooldowns kept in custom data alone, so the next Left call reloads them into
        /// ReadyAt.
        /// </summary>
        internal static void Reset()
        {
            ReadyAt.Clear(); RavenAura.Reset(); Fury.Reset(); EndScout(); ClearOre(); RavenLight.Reset(); WingsFx.Reset(); Fear.Reset(); LastChance.Reset(); Leap.Reset(); RavenFx.Forget(); Shadow.Reset(); Shadow.ResetLook(); RavenBook.Close();
            Perks.Forget(); Power.Reset(); Shoulder.Reset();
        }

        /// <summary>
        /// Entry point when an ability is triggered. The checks run in order: a usable, non-passive
        /// ability and a living player; the matching raven (a.Munin picks which) is worn; it is not
        /// away; if it is not yet active, the two thought abilities fall back to AsleepThought and
        /// every other ability refuses. Only then does it dispatch by id. An id with no case does
        /// nothing.
        /// </summary>
        internal static void Use(RavenAbility a)
        {
            var me = Player.m_localPlayer;
            var plugin = Plugin.Instance;
            if (a == null || a.Passive || me == null || plugin == null || me.IsDead()) return;
            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(me, out hugin, out munin);
            if ((a.Munin ? munin : hugin) == null) { RavenMsg.Center(me, Plugin.RavenName(a.Munin) + " зараз не на тобі", 1); return; }
            if (Trust.Away(a.Munin ? munin : hugin))
            { RavenMsg.Center(me, Trust.AwayText(a.Munin, a.Munin ? munin : hugin), 1); return; }
            // This must come before the general not-active refusal on the next line, or asleep
            // talk could never run.
            if (!Trust.Active(a.Munin ? munin : hugin) && (a.Id == "thought" || a.Id == "mthought")) { AsleepThought(me, a.Munin); return; }
            if (!Trust.Active(a.Munin ? munin : hugin)) { RavenMsg.Center(me, a.Munin ? "Мунін спить і клав на тебе.\nНеси " + Trust.WakeText() + " до каменів." : "Хугін спить і тебе не чує.\nПринеси " + Trust.WakeText() + " до каменів.", 1); return; }
            switch (a.Id)
            {
                case "thought": Thought(plugin, me, false); break;
                case "mthought": Thought(plugin, me, true); break;
                case "scout": Scout(me); break;
                case "light": LightAbility(me); break;
                case "leap": LeapAbility(me); break;
                case "shadow": ShadowAbility(me); break;
                case "scream": Scream(me); break;
                case "fury": FuryAbility(me); break;
                case "wings": WingsAbility(me); break;
                case "heal": HealAbility(me); break;
            }
        }

        // Per-key status, polled while the panel is open.
        internal static string Status(RavenAbility a)
        {
            // Returns text instead of acting, in the same order of checks as Use: away first, then
            // passive, then asleep, then cooldown or lack of power. A null worn item skips the
            // away and asleep branches.
            var worn = Trust.Worn(a.Munin);
            if (worn != null && Trust.Away(worn))
                return "<color=#FF5A5A><b>відлетів, повернеться за " + RavenAbilities.Span(Trust.AwayLeft(worn)) + "</b></color>";
            if (a.Passive) return RavenAbilities.Unlocked(a) ? "−" + Mathf.RoundToInt(a.Cost()) + " сили (є " + Power.Current(a.Munin) + ") · " + RavenAbilities.PassiveReady(a) : RavenAbilities.LockedText(a);
            var talk = a.Id == "thought" || a.Id == "mthought";
            if (worn != null && !Trust.Active(worn) && talk)
                return "без сили, ворон ще чужий · " + RavenAbilities.ReadyMark(Left(AsleepId(a.Munin)), "готовий");
            if (worn != null && !Trust.Active(worn)) return "<color=#FF5A5A><b>" + (a.Munin ? "Мунін спить і клав на тебе — спершу обряд" : "Хугін спить — дар відкриється після обряду") + "</b></color>";
            var left = Left(a.Id);
            var prefix = "−" + Mathf.RoundToInt(a.Cost()) + " сили (є " + Power.Current(a.Munin) + ") · ";
            // The power shortfall only shows once the cooldown has run out; while recharging, the
            // countdown is shown instead. Cost is rounded before comparing, so a cost of 2.4 needs
            // 2 power.
            if (left <= 0f && Power.Current(a.Munin) < Mathf.RoundToInt(a.Cost()))
                return prefix + "<color=#FF5A5A><b>" + (a.Munin ? "бракує сили — йди когось убий" : "бракує сили — дай Хугіну перепочити") + "</b></color>";
            return prefix + RavenAbilities.ReadyMark(left, "готовий");
        }
        /// <summary>
        /// Boolean twin of Status, true only when pressing now would fire. It is false for passive
        /// abilities and for a missing or away raven. An inactive raven allows only the thought
        /// abilities, once their asleep cooldown has run out.
        /// </summary>
        internal static bool UsableNow(RavenAbility a)
        {
            if (a == null || a.Passive) return false;
            var worn = Trust.Worn(a.Munin);
            if (worn == null || Trust.Away(worn)) return false;
            var talk = a.Id == "thought" || a.Id == "mthought";
            if (!Trust.Active(worn)) return talk && Left(AsleepId(a.Munin)) <= 0f;
            // Uses the same rounding of Cost as Status, so the two agree on whether power is
            // short.
            return Left(a.Id) <= 0f && !(Power.Current(a.Munin) < Mathf.RoundToInt(a.Cost()));
        }
        /// <summary>
        /// Full wipe: in-memory deadlines, cooldowns kept in custom data, and the cooldowns and
        /// timers held by the other helper classes.
        /// </summary>
        internal static void ResetCooldowns()
        {
            ReadyAt.Clear(); ForgetKeptCooldowns(); LastChance.ResetCooldown(); BloodFury.ResetCooldown();
            WeakPassive.ResetCooldown();
            Trust.ResetFeeding();
            Trust.ResetAway();
            RavenSeat.Reset(Player.m_localPlayer);
        }
        /// <summary>
        /// One line with each non-passive ability in RavenAbilities.All and its remaining time or a
        /// ready word, followed by the two passive helpers' own status text.
        /// </summary>
        internal static string CooldownReport()
        {
            var parts = new List<string>();
            foreach (var a in RavenAbilities.All)
                if (!a.Passive) { var s = Left(a.Id); parts.Add(a.Name + " " + (s <= 0f ? "готова" : RavenAbilities.Span(s))); }
            return "Перезарядки: " + string.Join(", ", parts.ToArray()) + ". Останній шанс: " + LastChance.Status() + ". Кривава лють: " + BloodFury.Status();
        }

        private const string CooldownKey = "RavenWatch_cd_";
        /// <summary>
        /// Seconds until id is ready; zero or below means ready. On the first query after ReadyAt
        /// is cleared, it fills the deadline from the time WorldTime.Left reports as stored in
        /// custom data, with negatives clamped to zero. Example: 120 s stored at Time.time 500
        /// gives a deadline of 620, and a query at 560 returns 60.
        /// </summary>
        private static float Left(string id)
        {
            float at;
            if (!ReadyAt.TryGetValue(id, out at))
            {
                var me = Player.m_localPlayer;
                var remaining = me != null ? WorldTime.Left(me.m_customData, CooldownKey + id) : 0f;
                at = Time.time + Mathf.Max(0f, remaining);
                ReadyAt[id] = at;
            }
            return at - Time.time;
        }
        // One ability's recharge. Kept in one place so every caller reads the same numbers.
        internal static float CooldownSeconds(string id)
        {
            // Both thought cooldowns are floored at 1 s before Trust.Sooner. Leap, shadow, scream,
            // fury, wings and heal pass their base and Top values to Trust.Lerp, with the raven
            // flag of their owner, then Trust.RoundTime. An unknown id gets 5 s.
            switch (id)
            {
                case "thought": return Trust.Sooner(false, Mathf.Max(1f, ThoughtCooldown));
                case "mthought": return Trust.Sooner(true, Mathf.Max(1f, MuninThoughtCooldown));
                case "scout": return Trust.Sooner(false, ScoutCooldown);
                case "light": return Trust.Sooner(false, LightCooldown);
                case "leap": return Trust.RoundTime(Trust.Lerp(false, LeapCooldown, LeapCooldownTop));
                case "shadow": return Trust.RoundTime(Trust.Lerp(false, ShadowCooldown, ShadowCooldownTop));
                case "scream": return Trust.RoundTime(Trust.Lerp(true, ScreamCooldown, ScreamCooldownTop));
                case "fury": return Trust.RoundTime(Trust.Lerp(true, FuryCooldown, FuryCooldownTop));
                case "wings": return Trust.RoundTime(Trust.Lerp(true, WingsCooldown, WingsCooldownTop));
                case "heal": return Trust.RoundTime(Trust.Lerp(true, HealCooldown, HealCooldownTop));
                default: return 5f;
            }
        }
        /// <summary>
        /// Starts a cooldown in two places: the deadline in ReadyAt for this session, and the
        /// duration in custom data through WorldTime.Set, so Left can rebuild it after ReadyAt is
        /// cleared. The 1 s floor keeps a zero or negative setting from making an ability instantly
        /// ready.
        /// </summary>
        private static void Cooldown(string id)
        {
            var seconds = Mathf.Max(1f, CooldownSeconds(id));
            ReadyAt[id] = Time.time + seconds;
            var me = Player.m_localPlayer;
            if (me != null)
                WorldTime.Set(me.m_customData, CooldownKey + id, seconds);
        }

        /// <summary>
        /// Binds the say handler and each helper's RPCs. ZRoutedRpc.instance is used here without a
        /// null check, so it must already exist when this is called.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RpcSay, OnSay);
            Fury.Register();
            LeapFx.Register();
            RitualFx.Register();
            ScreamFx.Register();
            LastChance.Register();
            BloodFury.Register();
            WingsFx.Register();
            Shadow.Register();
            ShoulderLife.Register();
            Fear.Register();
            RavenAura.Register();
        }

        /// <summary>
        /// Per-frame driver. Visual ticks and the scout and ore timers run even without a local
        /// player. Player-dependent ticks run only with one. The heavier sync and publish block
        /// below runs at most every 0.5 s, gated by _nextSync.
        /// </summary>
        internal static void Update(Plugin plugin)
        {
            RavenItem.TickIcons();
            Shoulder.Tick();

            RavenLight.Tick();
            WingsFx.Tick();
            RavenBook.Update();
            RavenKeys.Update();
            DropLook.Tick();

            Shadow.TickOthers();

            if (_scoutUntil > 0f) TickScout();
            // Ore pins expire on their own timer, separate from the scout, and can outlast it.
            if (_orePinsUntil > 0f && Time.time >= _orePinsUntil) ClearOre();

            var p = Player.m_localPlayer;
            if (p == null) return;

            Leap.Tick(p);
            Shadow.Tick(p);
            WeakPassive.Tick(p);

            ItemDrop.ItemData hugin, munin;
            RavenItem.Worn(p, out hugin, out munin);
            if (Time.time >= _nextSync)                                                 // ~1 / 0.5 s
            {
                _nextSync = Time.time + 0.5f;
                RavenItem.KeepSingle(p);
                Perks.Sync(p);
                Power.Tick(p);
                // Reports each raven as present only if it is worn and not away, and sends a shown
                // level of 0 for a raven that is not worn.
                Shoulder.Publish(p,
                    hugin != null && !Trust.Away(hugin), munin != null && !Trust.Away(munin),
                    hugin != null ? Trust.ShownLevel(false, hugin) : 0, munin != null ? Trust.ShownLevel(true, munin) : 0);
                RavenLight.Publish(p);
                WingsFx.Publish(p);
                Shadow.Publish(p);
                Fury.Publish(p);
                Outfits.Publish(p, hugin, munin);
                PovBelt.Tick(p);
                Trust.Tick(p);
            }
        }

        /// <summary>
        /// Cooldown gate used by every ability. It returns true when ready; otherwise it shows the
        /// given text with the remaining span and returns false. It never starts a cooldown itself.
        /// </summary>
        private static bool Ready(Player p, string id, string what)
        {
            var s = Left(id);
            if (s <= 0) return true;
            RavenMsg.Center(p, what + ": ще " + RavenAbilities.Span(s), 1);
            return false;
        }

        /// <summary>
        /// Plays a gesture. "gpower" and "eat" are fired as animator triggers through the reflected
        /// ZSyncAnimation, skipped mid-attack or while drawing a bow; any other name starts as an
        /// emote. Failures are logged and swallowed so a gesture problem never aborts the ability
        /// that asked for it.
        /// </summary>
        private static void Animate(Player p, string what)
        {
            if (!Animations || p == null || string.IsNullOrEmpty(what)) return;
            try
            {
                if (what == "gpower" || what == "eat")
                {
                    var z = ZAnim != null ? ZAnim.GetValue(p) as ZSyncAnimation : null;
                    if (z != null && !p.InAttack() && !p.IsDrawingBow()) z.SetTrigger(what);
                }
                else p.StartEmote(what, true);
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Raven ability gesture failed: " + e.Message); }
        }

        // A raven speaks: bubble on you + broadcast so everyone near hears it.
        internal static void SayFromShoulder(Player p, bool munin, string line) { Speak(p, munin, line); }

        /// <summary>
        /// Applies Grammar.Fix for this player, shows the bubble locally, triggers the shoulder
        /// raven's talk animation and wakes it for 4 s, then broadcasts to every peer (target 0).
        /// The package holds name, position, raven flag and line, in the order OnSay reads them
        /// back.
        /// </summary>
        private static void Speak(Player p, bool munin, string line)
        {
            line = Grammar.Fix(line, p);
            Say(p, munin, line);
            var anim = Shoulder.LocalAnimator(munin);
            if (anim != null) anim.SetTrigger("talk");
            var life = Shoulder.LocalLife(munin);
            if (life != null) life.Wake(4f);
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(p.GetPlayerName());
            pkg.Write(p.transform.position);
            pkg.Write(munin);
            pkg.Write(line);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcSay, pkg);
        }

        /// <summary>
        /// Shows a bubble 2.3 units above the speaker with the raven's name in its colour; it does
        /// nothing if chat isn't up.
        /// </summary>
        private static void Say(Player who, bool munin, string line)
        {
            if (Chat.instance == null) return;
            var colour = munin ? "#C8102E" : "#FFC94A";
            Chat.instance.SetNpcText(who.gameObject, Vector3.up * 2.3f, 40f, SaySeconds, "<color=" + colour + ">" + Plugin.RavenName(munin) + "</color>", line, false);
        }
        /// <summary>
        /// Receiving side of RpcSay. It drops its own broadcast by session id, and lines sent from
        /// farther than HearRange from this player. It puts a bubble over the loaded player whose
        /// name matches. Even when no such player is loaded, it still adds the line to the chat
        /// log, then sets Chat's private m_hideTimer to zero through Traverse.
        /// </summary>
        private static void OnSay(long sender, ZPackage pkg)
        {
            var name = pkg.ReadString();
            var pos = pkg.ReadVector3();
            var munin = pkg.ReadBool();
            var line = pkg.ReadString();
            var me = Player.m_localPlayer;
            if (me == null || sender == ZDOMan.GetSessionID() || Chat.instance == null) return;
            if (Vector3.Distance(me.transform.position, pos) > HearRange) return;
            foreach (var pl in Player.GetAllPlayers())
                if (pl != null && pl != me && pl.GetPlayerName() == name)
                { Say(pl, munin, line); break; }
            var col = munin ? "#C8102E" : "#FFC94A";
            Chat.instance.AddString("<color=" + col + ">" + Plugin.RavenName(munin) + " → " + name + "</color>", line, Talker.Type.Normal, false);
            Traverse.Create(Chat.instance).Field("m_hideTimer").SetValue(0f);
        }

        // "Thought": the raven composes a line about you and says it aloud.
        private static void Thought(Plugin plugin, Player p, bool munin)
        {
            // The line is composed before power is spent. If composing returns nothing, no power
            // is taken and no cooldown starts, so the ability stays ready.
            var id = munin ? "mthought" : "thought";
            if (!Ready(p, id, munin ? "Мунін ще думає" : "Хугін ще думає")) return;
            var line = plugin.ComposeThought(p, munin);
            if (string.IsNullOrEmpty(line) || !Power.Spend(p, munin, munin ? Power.MuninThoughtCost : Power.ThoughtCost)) return;
            Cooldown(id);
            Speak(p, munin, line);
        }

        /// <summary>
        /// A separate cooldown id, so talk while asleep never shares a deadline with the awake
        /// thought ability.
        /// </summary>
        private static string AsleepId(bool munin) { return munin ? "mthought_asleep" : "thought_asleep"; }
        /// <summary>
        /// Talk from a raven that isn't active yet. It costs no power, and its deadline goes only
        /// into ReadyAt, not custom data, so clearing ReadyAt makes it ready again. When composing
        /// yields nothing, a fixed line is used.
        /// </summary>
        private static void AsleepThought(Player p, bool munin)
        {
            var id = AsleepId(munin);
            if (!Ready(p, id, Plugin.RavenName(munin) + " тебе ігнорує")) return;
            ReadyAt[id] = Time.time + Mathf.Max(1f, AsleepThoughtCooldown);
            var tagged = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, munin, "asleep_talk") : null;
            Speak(p, munin, string.IsNullOrEmpty(tagged) ? (munin ? "Відвали." : "Відійди. Я тебе не знаю.") : tagged);
        }

        private static void Scout(Player p) // reveals the map around the player, then marks what Hugin saw
        {
            // Only one scout at a time. This is checked before the cooldown so a running scout
            // gets its own message.
            if (_scoutUntil > 0f) { RavenMsg.Center(p, "Хугін уже на розвідці", 1); return; }
            if (!Ready(p, "scout", "Хугін ще відпочиває після розвідки")) return;
            // Power is spent only if the minimap exists, because the check short-circuits first.
            if (Minimap.instance == null || !Power.Spend(p, false, Power.ScoutCost)) return;
            Cooldown("scout");
            _scoutBackAt = Time.time + Mathf.Max(2f, ScoutAwaySeconds);      // Hugin flies away first
            _scoutUntil = _scoutBackAt + Mathf.Max(5f, ScoutSeconds);         // then reports on the way back
            // With the default 12 s away and 30 s of reports, a scout started at Time.time 100
            // reports at 112 and ends at 142, with enemy pins refreshed each second between.
            _scoutFrom = p.transform.position;
            // Zero so the first refresh after the report isn't held back.
            _nextPins = 0f;
            // Power.Scouting is true only around the Explore call; finally clears it even if
            // Explore throws.
            Power.Scouting = true;
            // Reveals the map within ScoutRevealRadius, scaled by Trust.Mul for Hugin, around the
            // player's current position.
            try { if (Explore != null) Explore.Invoke(Minimap.instance, new object[] { p.transform.position, ScoutRevealRadius * Trust.Mul(false, 0.05f) }); }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Raven scouting could not clear the map: " + e.Message); }
            finally { Power.Scouting = false; }
            Animate(p, "point");
            var line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "scout") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Полетів дивитися. Дивись на мапу." : line);
            // Set after speaking; TickScout stays silent while this is true and before
            // _scoutBackAt.
            Shoulder.HuginAway = true;
            RavenMsg.Center(p, "Хугін полетів на розвідку. Дивись на мапу.", 1);
        }

        /// <summary>
        /// Runs each frame while a scout is on. Phase one waits for _scoutBackAt, then marks
        /// enemies, marks ore around _scoutFrom, and reports; Report clears HuginAway, so that
        /// branch runs once. Phase two re-marks enemies once a second until _scoutUntil, when
        /// EndScout removes them.
        /// </summary>
        private static void TickScout()
        {
            if (Time.time >= _scoutUntil) { EndScout(); return; }
            if (Shoulder.HuginAway)                                          // flying out: quiet until he is back
            {
                if (Time.time < _scoutBackAt) return;
                MarkEnemies();
                MarkOre(_scoutFrom);                                         // ore around where he set out
                Report();
                return;
            }
            if (Time.time < _nextPins) return;                               // enemies move: refresh every second
            MarkEnemies();
        }

        /// <summary>
        /// Rebuilds enemy pins from scratch. It adds one pin for each living, untamed, non-player
        /// enemy of the player within ScoutEnemyRadius, scaled by Trust.Mul, of the player's
        /// current position. _nextPins is set before the null checks, so a missing player or map
        /// still waits a full second.
        /// </summary>
        private static void MarkEnemies()
        {
            var p = Player.m_localPlayer;
            _nextPins = Time.time + 1f;
            ClearPins();
            if (p == null || Minimap.instance == null) return;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || !BaseAI.IsEnemy(p, c)) continue; // тільки вороги, і в зоні розвідки
                if (Vector3.Distance(p.transform.position, c.transform.position) > ScoutEnemyRadius * Trust.Mul(false, 0.05f)) continue;
                var label = Localization.instance != null ? Localization.instance.Localize(c.m_name) : c.m_name;
                // The boss prefix is what Report counts to detect bosses.
                if (c.IsBoss()) label = "‼ " + label;
                var pin = Minimap.instance.AddPin(c.transform.position, ScoutPin, label, false, false, 0L);
                Icon(pin, Trophy(c));                                        // shown as its trophy
                if (c.IsBoss()) pin.m_animate = true;                        // a boss waves on the map
                Pins.Add(pin);
            }
        }

        /// <summary>
        /// Clears HuginAway first, then counts the remaining enemy pins. Names starting with the
        /// boss mark count as bosses. It picks one of three lines (none, with a boss, plain count),
        /// appends the ore summary, speaks it and repeats it as a centre message.
        /// </summary>
        private static void Report() // Hugin landed again
        {
            Shoulder.HuginAway = false;
            var p = Player.m_localPlayer;
            if (p == null) return;
            var n = 0; var bosses = 0;
            foreach (var pin in Pins) if (pin != null) { n++; if (pin.m_name != null && pin.m_name.StartsWith("‼")) bosses++; }
            var line = n == 0 ? "Повернувся. Довкола тихо, можна дихати."
                : bosses > 0 ? "Повернувся. Ворогів поруч — " + n + ", і серед них бос! Глянь на мапу."
                : "Повернувся. Ворогів поруч — " + n + ". Вони на мапі.";
            if (!string.IsNullOrEmpty(_oreSummary)) line += " Руда поруч: " + _oreSummary + ".";
            Speak(p, false, line);
            RavenMsg.Center(p, (n == 0 ? "Хугін повернувся: довкола тихо." : "Хугін повернувся: ворогів поруч — " + n + ".") + (string.IsNullOrEmpty(_oreSummary) ? "" : "\nРуда поруч: " + _oreSummary + "."), 1);
        }

        /// <summary>
        /// Sets the icon on the pin data and, if the pin's UI element already exists, on its sprite
        /// too, so a pin that is already drawn matches.
        /// </summary>
        private static void Icon(Minimap.PinData pin, Sprite icon)
        {
            if (pin == null || icon == null) return;
            pin.m_icon = icon;
            if (pin.m_iconElement != null) pin.m_iconElement.sprite = icon;
        }

        // From the beast's own drops — the first trophy item — so modded creatures carry theirs.
        private static Sprite Trophy(Character c)
        {
            // The cache key is m_name, with null treated as an empty string.
            var prefab = c.m_name ?? "";
            Sprite cached;
            if (TrophyIcons.TryGetValue(prefab, out cached)) return cached;
            Sprite icon = null;
            var drop = c.GetComponent<CharacterDrop>();
            if (drop != null && drop.m_drops != null)
                foreach (var d in drop.m_drops)
                {
                    var item = d.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                    // The first drop whose prefab is a Trophy-type ItemDrop wins; other drops are
                    // skipped.
                    if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) continue;
                    icon = item.m_itemData.GetIcon();
                    break;
                }
            // A miss is cached as null so creatures without a trophy aren't rescanned.
            TrophyIcons[prefab] = icon;
            return icon;
        }

        // Ore loaded in the world right now near the scouting spot, a bounded sample.
        private static void MarkOre(Vector3 at)
        {
            // The old ore pins and summary are cleared first, so a new scout replaces them instead
            // of adding to them.
            ClearOre();
            _oreSummary = null;
            // A zero or negative ore radius turns ore marking off.
            if (Minimap.instance == null || ScoutOreRadius <= 0f) return;
            var found = new List<OreFind>();
            try
            {
                // Scans every loaded object of four kinds: MineRock5, MineRock, DropOnDestroyed
                // and Pickable. An exception stops the scan, but the finds collected so far are
                // still pinned below.
                foreach (var r5 in UnityEngine.Object.FindObjectsByType<MineRock5>(FindObjectsSortMode.None))
                    Consider(found, at, r5.transform.position, Ore(r5.m_dropItems));
                foreach (var rock in UnityEngine.Object.FindObjectsByType<MineRock>(FindObjectsSortMode.None))
                    Consider(found, at, rock.transform.position, Ore(rock.m_dropItems));
                foreach (var box in UnityEngine.Object.FindObjectsByType<DropOnDestroyed>(FindObjectsSortMode.None))
                    Consider(found, at, box.transform.position, Ore(box.m_dropWhenDestroyed));
                foreach (var pick in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                    if (pick.m_hideWhenPicked == null || pick.m_hideWhenPicked.activeInHierarchy)
                    {
                        var it = pick.m_itemPrefab != null ? pick.m_itemPrefab.GetComponent<ItemDrop>() : null;
                        Consider(found, at, pick.transform.position, IsOre(it) ? it : null);
                    }
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Raven scouting could not look for ore: " + e.Message); }
            // made counts pins per localized name; order keeps the first-seen order, so the
            // summary lists kinds as they were found.
            var made = new Dictionary<string, int>();
            var order = new List<string>();
            foreach (var f in found)
            {
                var loc = Localization.instance != null ? Localization.instance.Localize(f.Item.m_itemData.m_shared.m_name) : f.Item.m_itemData.m_shared.m_name;
                Minimap.PinData pin = Minimap.instance.AddPin(f.Pos, ScoutPin, loc, false, false, 0L);
                Icon(pin, f.Item.m_itemData.GetIcon());
                OrePins.Add(pin);
                if (!made.ContainsKey(loc)) { made[loc] = 0; order.Add(loc); }
                made[loc]++;
            }
            // Pins last ScoutOreMinutes, floored at 0.5 minutes; the default 5 gives 300 s. With
            // no pins, the timer stays at zero from ClearOre.
            if (OrePins.Count > 0) _orePinsUntil = Time.time + Mathf.Max(0.5f, ScoutOreMinutes) * 60f;
            var parts = new List<string>();
            // Example: two copper finds and one tin give "copper ×2, tin ×1" in lowercased
            // localized names.
            foreach (var name in order) parts.Add(name.ToLowerInvariant() + " ×" + made[name]);
            _oreSummary = string.Join(", ", parts.ToArray());
            if (Plugin.Instance != null) Plugin.Instance.Log("Raven scouting: " + found.Count + " ore deposits marked" + (found.Count > 0 ? " (" + _oreSummary + ")" : ""));
        }

        // The boss that opens each ore: the pin must not spoil what the player has not beaten.
        private static readonly KeyValuePair<string, string>[] OreBoss = new[]
        {
            new KeyValuePair<string, string>("CopperOre", "defeated_gdking"), new KeyValuePair<string, string>("TinOre", "defeated_gdking"),
            new KeyValuePair<string, string>("IronScrap", "defeated_bonemass"), new KeyValuePair<string, string>("IronOre", "defeated_bonemass"),
            new KeyValuePair<string, string>("SilverOre", "defeated_dragon"), new KeyValuePair<string, string>("BlackMetalScrap", "defeated_goblinking"),
            new KeyValuePair<string, string>("CopperScrap", "defeated_queen"), new KeyValuePair<string, string>("Flametal", "defeated_fader"),
        };
        /// <summary>
        /// Uses the first OreBoss entry whose key begins the prefab name and asks whether its boss
        /// is beaten. Ore with no matching entry counts as known.
        /// </summary>
        private static bool OreKnown(ItemDrop ore)
        {
            var name = ore.gameObject.name;
            foreach (var kv in OreBoss) if (name.StartsWith(kv.Key, StringComparison.Ordinal)) return BossBeaten(kv.Value);
            return true;
        }
        /// <summary>
        /// A boss counts as beaten if the world has the global key or the local player has it as a
        /// unique key.
        /// </summary>
        private static bool BossBeaten(string key)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true;
            var me = Player.m_localPlayer;
            return me != null && me.HaveUniqueKey(key);
        }

        private sealed class OreFind { public ItemDrop Item; public Vector3 Pos; }
        /// <summary>
        /// A find is kept only if: it is ore, there are fewer than 60 finds, its boss is beaten, it
        /// lies within the scaled ScoutOreRadius of the scout origin, and there is no find of the
        /// same item within 6 units. Pickables are scanned last, so they are the first dropped once
        /// 60 is reached. Example: two copper rocks 4 units apart give one pin.
        /// </summary>
        private static void Consider(List<OreFind> found, Vector3 at, Vector3 pos, ItemDrop ore)
        {
            if (ore == null || found.Count >= 60 || !OreKnown(ore)) return;
            if (Vector3.Distance(at, pos) > ScoutOreRadius * Trust.Mul(false, 0.05f)) return;
            foreach (var f in found) if (f.Item == ore && Vector3.Distance(f.Pos, pos) < 6f) return; // stack: one pin is enough
            found.Add(new OreFind { Item = ore, Pos = pos });
        }

        // A known ore among a destructible's drops, null for the gems, stones, and wood most of them carry.
        private static ItemDrop Ore(DropTable table)
        {
            // Returns the first drop that passes IsOre, so a table listing stone first and copper
            // second yields copper; a table with no ore yields null.
            if (table == null || table.m_drops == null) return null;
            foreach (var d in table.m_drops)
            {
                var it = d.m_item != null ? d.m_item.GetComponent<ItemDrop>() : null;
                if (IsOre(it)) return it;
            }
            return null;
        }

        // Ore is told by its prefab name: "Ore" or "Scrap" in it.
        private static bool IsOre(ItemDrop it)
        {
            // An ordinal, case-sensitive substring test on the prefab name, so lowercase "ore"
            // doesn't match.
            if (it == null) return false;
            var name = it.gameObject.name;
            return name.IndexOf("Ore", StringComparison.Ordinal) >= 0
                || name.IndexOf("Scrap", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Removes ore pins from the map and zeroes the timer so Update stops checking it.
        /// </summary>
        private static void ClearOre()
        {
            if (Minimap.instance != null) foreach (var pin in OrePins) if (pin != null) Minimap.instance.RemovePin(pin);
            OrePins.Clear(); _orePinsUntil = 0f;
        }

        /// <summary>
        /// Removes enemy pins, marks the scout over and Hugin as back. Ore pins stay until their
        /// own timer runs out.
        /// </summary>
        private static void EndScout()
        {
            ClearPins(); _scoutUntil = 0f; Shoulder.HuginAway = false;
        }
        private static void ClearPins()
        {
            if (Minimap.instance != null) foreach (var pin in Pins) if (pin != null) Minimap.instance.RemovePin(pin);
            Pins.Clear();
        }

        /// <summary>
        /// Refuses while the light is already on, then checks cooldown and power. Publish is called
        /// right after Start rather than waiting for the next throttled sync in Update.
        /// </summary>
        private static void LightAbility(Player p)
        {
            if (RavenLight.On(p)) { RavenMsg.Center(p, "Світляк Хугіна вже над тобою", 1); return; }
            if (!Ready(p, "light", "Хугін ще шукає світляка") || !Power.Spend(p, false, Power.LightCost)) return;
            Cooldown("light"); RavenLight.Start(p); RavenLight.Publish(p);
            Animate(p, "toast");
            var line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "light") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Тримай світло. Тепер хоч видно, куди ти вступаєш." : line);
        }

        /// <summary>
        /// Same order as the other abilities: if Power.Spend fails, no cooldown starts and nothing
        /// else happens.
        /// </summary>
        private static void LeapAbility(Player p)
        {
            if (Leap.On(p)) { RavenMsg.Center(p, "Злет Хугіна ще діє: стрибай", 1); return; }
            if (!Ready(p, "leap", "Хугін ще не готовий підкинути тебе")) return;
            if (!Power.Spend(p, false, Power.LeapCost)) return;
            Cooldown("leap"); Leap.Start(p);
            LeapFx.Feathers(p);
            Animate(p, "cheer");
            var line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "leap") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Стрибай, поки закляття тримає. І стеж за часом." : line);
        }

        private static void ShadowAbility(Player p)
        {
            if (Shadow.On(p)) { RavenMsg.Center(p, "Ти вже в тіні Хугіна", 1); return; }
            if (!Ready(p, "shadow", "Хугін ще не готовий сховати тебе")) return;
            if (!Power.Spend(p, false, Power.ShadowCost)) return;
            Cooldown("shadow"); Shadow.Start(p);
            var line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, false, "shadow") : null;
            Speak(p, false, string.IsNullOrEmpty(line) ? "Тепер тебе ніхто не бачить. Заходь зі спини." : line);
        }

        /// <summary>
        /// Refuses while the Fury status effect is on. The gesture plays only when animations are
        /// on and the player isn't attacking or drawing a bow; otherwise Fury's effect plays
        /// without the gesture.
        /// </summary>
        private static void FuryAbility(Player p)
        {
            if (p.GetSEMan().HaveStatusEffect(Fury.Hash)) { RavenMsg.Center(p, "Лють Муніна вже палає", 1); return; }
            if (!Ready(p, "fury", "Мунін ще не охолов") || !Power.Spend(p, true, Power.FuryCost)) return;
            Cooldown("fury");
            Fury.Start(p);
            Fury.Publish(p);
            if (Animations && !p.InAttack() && !p.IsDrawingBow()) { Fury.Gesture(); Animate(p, "gpower"); }
            else Fury.PlayFx(p);
            var line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "fury") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "РУБАЙ ЇХ, СУКА!" : line);
        }

        /// <summary>
        /// Refuses while the Wings status effect is active; the burst and publish follow Start so
        /// the effect shows straight away.
        /// </summary>
        private static void WingsAbility(Player p)
        {
            if (p.GetSEMan().HaveStatusEffect(Wings.Hash)) { RavenMsg.Center(p, "Крила Муніна вже несуть тебе", 1); return; }
            if (!Ready(p, "wings", "Мунін ще не відсапався") || !Power.Spend(p, true, Power.WingsCost)) return;
            Cooldown("wings");
            Wings.Start(p);
            WingsFx.Burst(p);
            WingsFx.Publish(p);
            Animate(p, "challenge");
            var line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "wings") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "НОГИ В РУКИ, СУКА!" : line);
        }

        /// <summary>
        /// Refuses while healing is already running, or when health is within 0.5 of max (99.6 of
        /// 100 counts as full). These checks come before the cooldown, so a refusal costs nothing.
        /// </summary>
        private static void HealAbility(Player p)
        {
            if (p.GetSEMan().HaveStatusEffect(RavenHeal.Hash)) { RavenMsg.Center(p, "Мунін уже тебе латає", 1); return; }
            if (p.GetHealth() >= p.GetMaxHealth() - 0.5f) { RavenMsg.Center(p, Grammar.Fix("Ти й так {цілий|ціла}, нема чого латати", p), 1); return; }
            if (!Ready(p, "heal", "Мунін ще не зібрався з силами")) return;
            if (!Power.Spend(p, true, Power.HealCost)) return;
            Cooldown("heal");
            RavenHeal.Start(p);
            ShoulderLife.Hug(p);
            Animate(p, "eat");
            var line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "heal") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "ЖРИ, НЕ ЗДИХАЙ МЕНІ ТУТ!" : line);
        }

        /// <summary>
        /// Spends power, reveals the player from Shadow, then staggers each enemy within
        /// ScreamRadius, scaled by Trust.Mul for Munin, in the direction from the player to it.
        /// Bosses are staggered but left out of the list passed to Fear.Frighten. n counts every
        /// staggered enemy, bosses included, and zero triggers the empty-scream message.
        /// </summary>
        private static void Scream(Player p)
        {
            if (!Ready(p, "scream", "Мунін ще хрипить після крику") || !Power.Spend(p, true, Power.ScreamCost)) return;
            Cooldown("scream");
            Animate(p, "roar");
            ScreamFx.Play(p);
            Shadow.Reveal(p, false);                 // a shout gives the player away
            var n = 0;
            var startled = new List<Character>();
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed() || !BaseAI.IsEnemy(p, c)) continue;
                var d = c.transform.position - p.transform.position;
                if (d.magnitude > ScreamRadius * Trust.Mul(true, 0.05f)) continue;
                c.Stagger(d.normalized);
                if (!c.IsBoss()) startled.Add(c);    // a boss only flinches
                n++;
            }
            Fear.Frighten(p.transform.position, startled);
            var line = Plugin.Instance != null ? Plugin.Instance.ComposeTagged(p, true, "scream") : null;
            Speak(p, true, string.IsNullOrEmpty(line) ? "ГЕТЬ, СУКИ!" : line);
            if (n == 0) p.Message(MessageHud.MessageType.TopLeft, "Мунін накричав на порожнечу");
        }

    }
}
