/*
 * Makes the local player unseen and unheard by creatures for a while, and can turn the first hit
 * after the shadow breaks into a stronger strike. Start adds the status effect, records the player
 * in InShadow, publishes a net flag and calls off creatures already targeting them. Tick runs for
 * the local player, keeping InShadow and the see-through look in step with the status effect and
 * announcing when it runs out. TickOthers reads other players' flags to hide their renderers and
 * lights on this peer. The Harmony patches below use HiddenFrom to block sight, hearing and
 * targeting, use Reveal when an attack goes off, and use Strikes to boost damage.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal static class Shadow
    {
        internal const string EffectName = "RavenWatch_Shadow";
        private const string Key = "RavenWatch_Shadow";
        /// <summary>
        /// Matched against the status effects in SEMan by On and Reveal to find or remove the
        /// shadow.
        /// </summary>
        internal static readonly int Hash = EffectName.GetStableHashCode();
        private const string RpcFx = "RavenWatch_ShadowFx";
        /// <summary>
        /// Seconds after an attack breaks the shadow in which the first hit still counts as the
        /// strike; CleaveWindow then lets hits within 0.3 s of that first hit count too.
        /// </summary>
        private const float StrikeWindow = 3f;
        private const float CleaveWindow = 0.3f;

        internal static float Seconds = 10f;
        internal static float SecondsTop = 20f;
        internal static float StrikeMultiplier = 3f;
        internal static bool Stun = true;
        internal static bool FoolsBosses = false;
        internal static float SelfOpacity = 0.6f;

        private static SE_Stats _template;
        private static bool _wasOn;
        private static bool _revealed;
        private static float _strikeUntil;
        /// <summary>
        /// A value of -1 means no hit has landed yet in the current strike window.
        /// </summary>
        private static float _firstHit = -1f;
        /// <summary>
        /// Throttles TickOthers to one pass every 0.25 s.
        /// </summary>
        private static float _nextLook;
        /// <summary>
        /// Holds every shadowed player, both local and remote; HiddenFrom, Flagged and Anyone read
        /// it.
        /// </summary>
        private static readonly HashSet<Character> InShadow = new HashSet<Character>();
        private static readonly Dictionary<Player, List<Behaviour>> HiddenLights = new Dictionary<Player, List<Behaviour>>();

        internal static float Duration()
        {
            // Adding 0.5 and flooring rounds to the nearest whole second, with halves rounding up:
            // 14.5 gives 15 and 14.4 gives 14.
            return Mathf.Floor(Trust.Lerp(false, Seconds, SecondsTop) + 0.5f);
        }

        internal static bool Anyone
        {
            // Lets ShadowSensePatch skip its reflection lookup when nobody is shadowed.
            get { return InShadow.Count > 0; }
        }

        internal static bool On(Player p)
        {
            return p != null && p.GetSEMan().HaveStatusEffect(Hash);
        }

        internal static void Register()
        {
            RavenFx.Register(RpcFx, Spawn);
        }

        internal static void Start(Player p)
        {
            SE_Stats se = RavenFx.Template(ref _template, EffectName);
            se.m_name = "Тінь Хугіна";
            // Built on each Start, so the tooltip shows the current StrikeMultiplier and Stun; the
            // "0.#" format shows 3 as "3" and 2.5 as "2.5".
            se.m_tooltip = "Тебе не бачать і не чують. Удар, постріл чи закляття знімуть тінь, а перший удар — з тіні: ×"
                + StrikeMultiplier.ToString("0.#")
                + " шкоди"
                + (Stun ? " і ворог приголомшений" : "");
            se.m_icon = AbilityIcons.ForEffect("shadow", false);
            // Never shorter than one second, even when Duration rounds to 0.
            se.m_ttl = Mathf.Max(1f, Duration());
            p.GetSEMan().AddStatusEffect(se, true, 0, 0f);
            // Setting _wasOn lets the next Tick see the on-to-off change. Clearing _revealed and
            // the strike fields stops an earlier reveal from carrying over.
            _wasOn = true;
            _revealed = false;
            _strikeUntil = 0f;
            _firstHit = -1f;
            // Must come after AddStatusEffect, because Publish reads On(p) to choose the flag
            // value.
            Publish(p);
            Mark(p, true);
            RavenFx.Broadcast(RpcFx, p, Spawn);
            // Runs after Mark, because Forget only lets go once HiddenFrom reports the player as
            // shadowed.
            Calm(p);
        }

        internal static void Reveal(Player p, bool strike)
        {
            if (!On(p))
            {
                return;
            }
            // Tells Tick the shadow ended by a reveal, so it shows neither the fade-out message
            // nor a second effect.
            _revealed = true;
            if (strike)
            {
                _strikeUntil = Time.time + StrikeWindow;
                _firstHit = -1f;
            }
            // The effect is removed before Publish, so the flag sent out reads false.
            p.GetSEMan().RemoveStatusEffect(Hash, true);
            Mark(p, false);
            Publish(p);
            RavenFx.Broadcast(RpcFx, p, Spawn);
        }

        internal static void Reset()
        {
            // Clears only the ability state; the hidden renderers, lights and ghost materials are
            // undone by ResetLook.
            InShadow.Clear();
            _wasOn = false;
            _revealed = false;
            _strikeUntil = 0f;
            _firstHit = -1f;
        }

        internal static void Tick(Player p)
        {
            // Mark follows the actual status effect on each call, so InShadow also catches the
            // effect ending by timeout.
            bool on = On(p);
            Mark(p, on);
            TickSelf(p, on);
            if (_wasOn && !on)
            {
                Publish(p);
                // Shown only when the effect ran out on its own and the player is alive; a reveal
                // or a death skips it.
                if (!_revealed && !p.IsDead())
                {
                    RavenFx.Broadcast(RpcFx, p, Spawn);
                    p.Message(MessageHud.MessageType.TopLeft, "Тінь Хугіна розвіялась");
                }
            }
            _wasOn = on;
        }

        internal static void Publish(Player p)
        {
            if (p != null)
            {
                // TickOthers on other peers reads this same Key back through NetFlag.Get to hide
                // this player.
                NetFlag.Set(p, Key, On(p));
            }
        }

        internal static bool Flagged(Character c)
        {
            return c != null && InShadow.Count > 0 && InShadow.Contains(c);
        }

        private static void Mark(Character c, bool on)
        {
            if (on)
            {
                InShadow.Add(c);
            }
            else
            {
                InShadow.Remove(c);
            }
        }

        /// <summary>Nobody perceives the shadowed player, except bosses unless the shadow
        /// is set to fool them too.</summary>
        internal static bool HiddenFrom(Character target, Transform me)
        {
            // A target that is not shadowed is always visible. With FoolsBosses set, or no looker
            // transform, it is hidden from everyone. Otherwise it is hidden from any looker that
            // is not a boss character, including a transform that carries no Character.
            if (InShadow.Count == 0 || !InShadow.Contains(target))
            {
                return false;
            }
            if (FoolsBosses || me == null)
            {
                return true;
            }
            Character who = me.GetComponent<Character>();
            return who == null || !who.IsBoss();
        }

        /// <summary>Makes every creature that already targets the player let go of it.</summary>
        private static void Calm(Player p)
        {
            // Only MonsterAI creatures are checked; Forget itself skips creatures aimed at someone
            // else.
            foreach (Character c in Character.GetAllCharacters())
            {
                MonsterAI ai = c != null ? c.GetBaseAI() as MonsterAI : null;
                if (ai != null)
                {
                    ShadowSensePatch.Forget(ai, p);
                }
            }
        }

        /// <summary>Whether a hit by the local player on this creature is the strike out of
        /// the shadow: it must land soon after the shadow was broken by an attack.</summary>
        internal static bool Strikes(Character target)
        {
            Player local = Player.m_localPlayer;
            // Only non-player creatures can take the strike, and never the local player.
            if (local == null || target == null || target == local || target.IsPlayer())
            {
                return false;
            }
            // Mirrors HiddenFrom: a boss the shadow does not fool cannot be struck from it.
            if (target.IsBoss() && !FoolsBosses)
            {
                return false;
            }
            if (Time.time >= _strikeUntil)
            {
                return false;
            }
            // Hits landing shortly after the first one belong to the same swing, so a
            // cleave strikes every creature it reaches; a later hit ends the strike.
            if (_firstHit < 0f)
            {
                // Example: a reveal at t=10 gives a window until 13. A hit at 11.0 sets _firstHit
                // and strikes, and a hit at 11.2 also strikes (0.2 ≤ 0.3). A hit at 11.5 is 0.5
                // past the first, so it closes the window and returns false, and later hits fail
                // the _strikeUntil test.
                _firstHit = Time.time;
            }
            else if (Time.time - _firstHit > CleaveWindow)
            {
                _strikeUntil = 0f;
                return false;
            }
            return true;
        }

        internal static void StrikeFx(Character target, HitData hit)
        {
            // Exceptions are swallowed so a failing effect never interrupts the Damage prefix that
            // calls this.
            try
            {
                // The victim's own backstab effect marks the strike.
                if (target.m_backstabHitEffects != null)
                {
                    target.m_backstabHitEffects.Create(hit.m_point, Quaternion.identity, target.transform);
                }
            }
            catch (System.Exception) { }
        }

        private static void Spawn(Player p)
        {
            try
            {
                // The same effect marks entering the shadow, breaking it and its running out, on
                // each peer that receives the broadcast.
                Raven hugin = Shoulder.Template(false);
                Vector3 at = p.transform.position + Vector3.up * 1.1f;
                if (hugin != null && hugin.m_despawnEffect != null)
                {
                    hugin.m_despawnEffect.Create(at, p.transform.rotation, null, 1.4f);
                }
                LastChance.Ring(at, new Color(0.08f, 0.08f, 0.10f, 1f), new Color(0.25f, 0.25f, 0.3f, 1f));
            }
            catch (System.Exception ex)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Shadow effect failed: " + ex.Message);
                }
            }
        }

        internal static void TickOthers()
        {
            // This throttle means remote players are hidden or shown within about a quarter second
            // of their flag changing.
            if (Time.time < _nextLook)
            {
                return;
            }
            _nextLook = Time.time + 0.25f;

            Player local = Player.m_localPlayer;
            // Destroyed characters compare equal to null in Unity and are dropped here so the set
            // does not keep them.
            InShadow.RemoveWhere(c => c == null);
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == local)
                {
                    continue;
                }
                // The local player is skipped above because Tick already marks it from its own
                // status effect.
                bool on = NetFlag.Get(other, Key);
                Mark(other, on);
                if (on)
                {
                    Hide(other);
                }
                else if (Hidden.ContainsKey(other))
                {
                    Show(other);
                }
            }
            // Destroyed players are collected first, because the dictionary cannot be changed
            // while its keys are being enumerated.
            List<Player> gone = null;
            foreach (Player k in Hidden.Keys)
            {
                if (k == null)
                {
                    if (gone == null)
                    {
                        gone = new List<Player>();
                    }
                    gone.Add(k);
                }
            }
            if (gone != null)
            {
                foreach (Player k in gone)
                {
                    Hidden.Remove(k);
                    HiddenLights.Remove(k);
                }
            }
        }

        // ---------- a player in shadow, seen from the outside ----------

        private static readonly Dictionary<Player, List<Renderer>> Hidden = new Dictionary<Player, List<Renderer>>();
        /// <summary>
        /// Faded maps each local renderer to its original shared materials; Ghosts caches one
        /// see-through copy per source material.
        /// </summary>
        private static readonly Dictionary<Renderer, Material[]> Faded = new Dictionary<Renderer, Material[]>();
        private static readonly Dictionary<Material, Material> Ghosts = new Dictionary<Material, Material>();
        private static Shader _ghostShader;
        private static bool _shaderLooked;
        /// <summary>
        /// Set when the Standard shader was chosen, so Ghost also switches its copies into fade
        /// blending.
        /// </summary>
        private static bool _standard;
        private static float _nextSelf;

        private static void Hide(Player o)
        {
            List<Renderer> rs;
            // Hide runs on every throttled pass while the flag is on. It disables and records only
            // renderers that are still enabled, so parts that appear later, such as new gear, are
            // caught on a later pass and nothing is recorded twice.
            if (!Hidden.TryGetValue(o, out rs))
            {
                rs = new List<Renderer>();
                Hidden[o] = rs;
                HiddenLights[o] = new List<Behaviour>();
            }
            foreach (Renderer r in o.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null && r.enabled)
                {
                    r.enabled = false;
                    rs.Add(r);
                }
            }
            List<Behaviour> lights = HiddenLights[o];
            foreach (Light l in o.GetComponentsInChildren<Light>(true))
            {
                if (l != null && l.enabled)
                {
                    l.enabled = false;
                    lights.Add(l);
                }
            }
        }

        private static void Show(Player o)
        {
            // Turns back on only the renderers and lights this code turned off, then drops the
            // player's entries.
            foreach (Renderer r in Hidden[o])
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            foreach (Behaviour l in HiddenLights[o])
            {
                if (l != null)
                {
                    l.enabled = true;
                }
            }
            Hidden.Remove(o);
            HiddenLights.Remove(o);
        }

        // ---------- the local player's own fade ----------

        private static void TickSelf(Player p, bool on)
        {
            // When the shadow is off, or opacity is effectively full (0.999 or more), the original
            // materials go back and no fade is applied.
            if (!on || SelfOpacity >= 0.999f)
            {
                if (Faded.Count > 0)
                {
                    Unfade();
                }
                return;
            }
            if (Time.time < _nextSelf)
            {
                return;
            }
            _nextSelf = Time.time + 0.25f;

            // Every active renderer except particles gets see-through copies of its
            // materials; the originals are kept to be put back.
            Shader sh = GhostShader();
            if (sh == null)
            {
                return;
            }
            // Only active renderers are taken. Those already in Faded are skipped so their stored
            // originals are never overwritten with ghosts.
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || r is ParticleSystemRenderer || Faded.ContainsKey(r))
                {
                    continue;
                }
                // Shared materials are swapped rather than per-renderer instances, and through the
                // Ghosts cache renderers that share a source also share its ghost.
                Material[] srcs = r.sharedMaterials;
                Material[] subs = new Material[srcs.Length];
                for (int i = 0; i < srcs.Length; i++)
                {
                    subs[i] = Ghost(srcs[i], sh);
                }
                // The originals are stored before the swap so Unfade can put them back.
                Faded[r] = srcs;
                r.sharedMaterials = subs;
            }
        }

        private static void Unfade()
        {
            foreach (KeyValuePair<Renderer, Material[]> kv in Faded)
            {
                if (kv.Key != null)
                {
                    // Renderers destroyed in the meantime are skipped; their entries are still
                    // cleared.
                    kv.Key.sharedMaterials = kv.Value;
                }
            }
            Faded.Clear();
        }

        private static Shader GhostShader()
        {
            if (_shaderLooked)
            {
                return _ghostShader;
            }
            // The search runs only once, and a failed search is cached as well, so a missing
            // shader is not looked for again.
            _shaderLooked = true;
            // Legacy transparent first, then Standard in its fade mode, then sprites.
            string[] names = { "Legacy Shaders/Transparent/Diffuse", "Standard", "Sprites/Default" };
            foreach (string n in names)
            {
                Shader sh = Shader.Find(n);
                if (sh == null || !sh.isSupported)
                {
                    continue;
                }
                _ghostShader = sh;
                _standard = n == "Standard";
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Log("Shadow: you look see-through with " + n);
                }
                return sh;
            }
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Log("Shadow: no transparent shader found, you look as usual");
            }
            return null;
        }

        private static Material Ghost(Material src, Shader sh)
        {
            if (src == null)
            {
                return null;
            }
            Material g;
            // A cached ghost that has been destroyed reads as null and is rebuilt.
            if (Ghosts.TryGetValue(src, out g) && g != null)
            {
                return g;
            }
            g = new Material(sh);
            g.name = src.name + " (shadow)";
            // Keeps the runtime material out of the hierarchy and out of saved assets; ResetLook
            // destroys it.
            g.hideFlags = HideFlags.HideAndDontSave;
            // Texture and colour are copied; only the alpha changes.
            if (src.HasProperty("_MainTex"))
            {
                g.mainTexture = src.mainTexture;
                g.mainTextureScale = src.mainTextureScale;
                g.mainTextureOffset = src.mainTextureOffset;
            }
            Color col = src.HasProperty("_Color") ? src.color : Color.white;
            // Example: SelfOpacity 0.6 makes the copy 60% opaque. Because ghosts are cached, a
            // later change to SelfOpacity only shows after ResetLook clears them.
            col.a = Mathf.Clamp01(SelfOpacity);
            g.color = col;
            if (_standard)
            {
                // Mode 2 is the Standard shader's Fade mode; the blend, depth-write and keyword
                // settings below are what that mode needs at runtime.
                g.SetFloat("_Mode", 2f);
                g.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                g.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                g.SetInt("_ZWrite", 0);
                g.DisableKeyword("_ALPHATEST_ON");
                g.EnableKeyword("_ALPHABLEND_ON");
                g.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            // Queue 3000 draws the copies with transparent geometry, after opaque objects.
            g.renderQueue = 3000;
            Ghosts[src] = g;
            return g;
        }

        internal static void ResetLook()
        {
            // Materials are restored before the ghosts are destroyed, so no renderer is left
            // pointing at a destroyed material.
            Unfade();
            foreach (Material m in Ghosts.Values)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
            Ghosts.Clear();
            // The keys are copied first because Show removes entries from Hidden.
            foreach (Player p in new List<Player>(Hidden.Keys))
            {
                if (p != null)
                {
                    Show(p);
                }
            }
            Hidden.Clear();
            HiddenLights.Clear();
        }
    }

    [HarmonyPatch(typeof(BaseAI), "CanSeeTarget",
        new System.Type[] { typeof(UnityEngine.Transform), typeof(UnityEngine.Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
    internal static class ShadowSeePatch
    {
        private static bool Prefix(Transform me, Character target, ref bool __result)
        {
            // Perf timing wraps only the HiddenFrom check. Returning false skips the game's check
            // and forces the result to false.
            long t = Perf.On ? Perf.Now : 0L;
            bool hidden = Shadow.HiddenFrom(target, me);
            if (Perf.On)
            {
                Perf.Add(t);
            }
            if (!hidden)
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new System.Type[] { typeof(UnityEngine.Transform), typeof(float), typeof(Character) })]
    internal static class ShadowHearPatch
    {
        private static bool Prefix(Transform me, Character target, ref bool __result)
        {
            // The same rule as for sight, applied to hearing.
            if (!Shadow.HiddenFrom(target, me))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    /// <summary>A creature whose target is a shadowed player neither hears nor sees it any
    /// more and lets it go.</summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class ShadowSensePatch
    {
        private static readonly FieldInfo Target = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
        private static readonly MethodInfo SetAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");

        private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            // When the target is hidden, both sense results are set to false and the creature is
            // made to let go.
            if (Target == null || !Shadow.Anyone)
            {
                return;
            }
            Character who = Target.GetValue(__instance) as Character;
            if (who == null || !Shadow.HiddenFrom(who, __instance.transform))
            {
                return;
            }
            canHearTarget = false;
            canSeeTarget = false;
            Forget(__instance, who);
        }

        /// <summary>Lets go of a target the shadow veils and drops the creature's alertness.
        /// Only the owner of the creature changes it.</summary>
        internal static void Forget(MonsterAI ai, Character who)
        {
            // Acts only when this creature is really targeting who and who is still hidden from
            // it, so a boss not fooled by the shadow keeps its target.
            if (Target == null || ai == null || Target.GetValue(ai) as Character != who)
            {
                return;
            }
            if (!Shadow.HiddenFrom(who, ai.transform))
            {
                return;
            }
            ZNetView net = ai.GetComponent<ZNetView>();
            if (net == null || !net.IsValid() || !net.IsOwner())
            {
                return;
            }
            // Clears the target and, through reflection, calls SetAlerted with false; the ZNetView
            // check above limits this to the peer that owns the creature.
            Target.SetValue(ai, null);
            if (SetAlerted != null)
            {
                SetAlerted.Invoke(ai, new object[] { false });
            }
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class ShadowAttackPatch
    {
        private static readonly FieldInfo Owner = AccessTools.Field(typeof(Attack), "m_character");

        private static void Prefix(Attack __instance)
        {
            Player local = Player.m_localPlayer;
            // Only attacks by the local player while shadowed break the shadow.
            if (local == null || Owner == null || Owner.GetValue(__instance) as Player != local || !Shadow.On(local))
            {
                return;
            }
            // An attack of no kind does not break the shadow.
            if (__instance.m_attackType == Attack.AttackType.None)
            {
                return;
            }
            // Passing true opens the strike window that Strikes checks.
            Shadow.Reveal(local, true);
        }
    }

    /// <summary>The strike out of the shadow deals multiplied damage, counts as a backstab
    /// on an unaware creature and, if set, staggers it.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    [HarmonyBefore("treextr.pathofvalheiman")]
    internal static class ShadowStrikePatch
    {
        private static readonly FieldInfo Alerted = AccessTools.Field(typeof(BaseAI), "m_alerted");

        private static void Prefix(Character __instance, HitData hit, out bool __state)
        {
            // __state tells Postfix whether this hit was the strike.
            __state = false;
            Player local = Player.m_localPlayer;
            if (hit == null || local == null || hit.m_attacker != local.GetZDOID() || !Shadow.Strikes(__instance))
            {
                return;
            }
            __state = true;
            // The multiplier is held to at least 1, so a setting below 1 never weakens the hit; at
            // 3 the damage is tripled.
            hit.ApplyModifier(Mathf.Max(1f, Shadow.StrikeMultiplier));
            // The hit counts as a backstab.
            hit.m_backstabBonus = 1f;
            BaseAI ai = __instance.GetBaseAI();
            if (ai != null && Alerted != null)
            {
                // The creature was not aware of the striker.
                Alerted.SetValue(ai, false);
            }
            Shadow.StrikeFx(__instance, hit);
        }

        private static void Postfix(Character __instance, HitData hit, bool __state)
        {
            // Only a creature that survives the strike is staggered, and only when Stun is set.
            if (!__state || __instance == null || __instance.IsDead() || !Shadow.Stun)
            {
                return;
            }
            __instance.Stagger(hit != null ? hit.m_dir : -__instance.transform.forward);
        }
    }
}
