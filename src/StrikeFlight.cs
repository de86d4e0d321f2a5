/*
 * Drives a shoulder raven, or a temporary copy of one, through a planned series of pecks and then
 * flies it back to its owner's shoulder, and hooks the game to feed hits, deaths and raven chat
 * lines into that feature. Fly or TestHome sets up a StrikeFlight component on the model and
 * records it in a static per-owner registry; LateUpdate then calls Step every frame. Step moves
 * through three phases (dive at a target, climb above the same target for another dive, fly home),
 * and Impact and Next advance through the plan. Land runs the onHome callback once, unregisters
 * the flight, and either destroys the copy or hands the raven back to its shoulder pin. The
 * Harmony patches pass every damage hit and death to Strike, and restyle or reroute the NPC text
 * bubbles of this plugin's ravens.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Lives on the raven model for the length of one strike; _phase 0 dives at the current target,
    /// 1 climbs over the same target before another dive, 2 flies home.
    /// </summary>
    internal class StrikeFlight : MonoBehaviour
    {
        private Player _owner;
        private bool _munin;
        /// <summary>
        /// Ordered pecks indexed by _step; once _step reaches Count the plan is done and Current
        /// returns null.
        /// </summary>
        private List<Strike.Peck> _plan;
        /// <summary>
        /// The point flown to when the plan is empty; TestHome stores its start point here.
        /// </summary>
        private Vector3 _miss;
        /// <summary>
        /// Called with the peck index and _from, the position where that leg began.
        /// </summary>
        private Action<int, Vector3> _onImpact;
        /// <summary>
        /// Cleared before it is called in Land, so it runs at most once per flight.
        /// </summary>
        private Action _onHome;
        private ShoulderPin _pin;
        private ShoulderLife _life;
        /// <summary>
        /// True when the model was spawned by Stand_in; such a model is destroyed on landing
        /// instead of going back to a pin.
        /// </summary>
        private bool _clone;
        private Unhooked _hook;
        private int _step;
        private int _phase;
        private Vector3 _from;
        private float _t0;
        private float _born;
        private FlightBody _body;
        private ParticleSystem _trail;
        /// <summary>
        /// Smallest remaining distance seen during the current dive; Begin resets it so each leg
        /// starts fresh.
        /// </summary>
        private float _lastNear = float.MaxValue;
        /// <summary>
        /// Eased toward each frame's flare target at 3 units per second, so wing and facing changes
        /// stay smooth.
        /// </summary>
        private float _flare;
        /// <summary>
        /// Index 0 holds Hugin flights and index 1 Munin flights, one entry per owner; a newer
        /// flight for the same owner overwrites the entry.
        /// </summary>
        private static readonly Dictionary<Player, StrikeFlight>[] Flying =
            new Dictionary<Player, StrikeFlight>[] { new Dictionary<Player, StrikeFlight>(), new Dictionary<Player, StrikeFlight>() };
        /// <summary>
        /// The f != null test uses Unity's null check, so a destroyed component counts as not
        /// flying.
        /// </summary>
        internal static GameObject FlyerOf(Player p, bool munin)
        {
            StrikeFlight f;
            return p != null && Flying[munin ? 1 : 0].TryGetValue(p, out f) && f != null ? f.gameObject : null;
        }
        internal static bool Out(Player p, bool munin) { return p != null && Flying[munin ? 1 : 0].TryGetValue(p, out StrikeFlight f) && f != null; }
        internal static void Fly(Player owner, bool munin, List<Strike.Peck> plan, Vector3 miss, Action<int, Vector3> onImpact) { Fly(owner, munin, plan, miss, onImpact, null); }
        /// <summary>
        /// Prefers the shoulder model when AnimDirector lets the strike take it, otherwise spawns a
        /// copy. If neither is available, every impact is reported at once at the owner's eye point
        /// and onHome is called, so callers still get their callbacks.
        /// </summary>
        internal static void Fly(Player owner, bool munin, List<Strike.Peck> plan, Vector3 miss, Action<int, Vector3> onImpact, Action onHome)
        {
            if (owner == null) return;
            GameObject model = Shoulder.ModelOf(owner, munin);
            if (model != null && !AnimDirector.CanTake(model, RavenAct.Strike)) model = null;
            bool clone = false;
            if (model == null)
            {
                model = Stand_in(owner, munin);
                clone = true;
                if (model == null)
                {
                    if (onImpact != null)
                        for (int i = 0; i < plan.Count; i++) onImpact(i, owner.GetEyePoint());
                    if (onHome != null) onHome();
                    return;
                }
            }
            StrikeFlight old = model.GetComponent<StrikeFlight>();
            // Destroyed immediately so the old component's OnDestroy releases the animation, pin
            // and registry entry before the new flight takes the model.
            if (old != null) UnityEngine.Object.DestroyImmediate(old);
            StrikeFlight f = model.AddComponent<StrikeFlight>();
            f._owner = owner;
            f._munin = munin;
            f._plan = plan;
            f._miss = miss;
            f._onImpact = onImpact;
            f._onHome = onHome;
            f._clone = clone;
            f._pin = model.GetComponent<ShoulderPin>();
            f._life = model.GetComponent<ShoulderLife>();
            AnimDirector.Take(model, RavenAct.Strike, f, clone ? "strike, a stand-in" : "strike");
            if (f._pin != null) f._pin.enabled = false;
            // Only the shoulder model is unhooked; a copy is not attached to anything.
            if (!clone) f._hook = Unhooked.From(model.transform);
            if (f._life != null) f._life.Flap(0.5f);
            f._born = Time.time;
            f.Begin(0, 0);
            // Initial velocity is 3 toward the first target plus 2.5 upward, e.g. a target
            // straight ahead gives (0, 2.5, 3); within 0.1 m the owner's forward is used instead.
            Vector3 to = f.Target() - model.transform.position;
            Vector3 dir = to.sqrMagnitude > 0.01f ? to.normalized : owner.transform.forward;
            f._body = new FlightBody(model.transform, f._life, munin, dir * 3f + Vector3.up * 2.5f);
            f._body.AccelMul = 0.7f;
            Flying[munin ? 1 : 0][owner] = f;
            // The feather trail is made for the local player, or for owners Shadow has not
            // flagged.
            if (owner == Player.m_localPlayer || !Shadow.Flagged(owner))
                f._trail = Feathers.Trail(model.transform, munin);
            RavenFx.Play("sfx_raven_flap", model.transform.position, Quaternion.identity);
        }
        /// <summary>
        /// Starts a flight already in the homing phase from a given point, with an empty plan and
        /// no callbacks. It returns false if the raven is already flying or its animation cannot be
        /// taken, and never replaces a running flight.
        /// </summary>
        internal static bool TestHome(Player owner, bool munin, Vector3 from)
        {
            if (owner == null) return false;
            GameObject model = Shoulder.ModelOf(owner, munin);
            if (model == null || model.GetComponent<StrikeFlight>() != null || !AnimDirector.CanTake(model, RavenAct.Strike)) return false;
            StrikeFlight f = model.AddComponent<StrikeFlight>();
            f._owner = owner;
            f._munin = munin;
            f._plan = new List<Strike.Peck>();
            f._miss = from;
            f._pin = model.GetComponent<ShoulderPin>();
            f._life = model.GetComponent<ShoulderLife>();
            AnimDirector.Take(model, RavenAct.Strike, f, "test landing");
            if (f._pin != null) f._pin.enabled = false;
            f._hook = Unhooked.From(model.transform);
            f._born = Time.time;
            model.transform.position = from;
            Vector3 to = owner.GetEyePoint() - from;
            // Starts airborne at speed 4 toward the owner's eye point.
            f._body = new FlightBody(model.transform, f._life, munin, (to.sqrMagnitude > 0.01f ? to.normalized : Vector3.forward) * 4f);
            f._body.Airborne();
            f.Begin(0, 2);
            Flying[munin ? 1 : 0][owner] = f;
            return true;
        }
        /// <summary>
        /// Spawns a copy of the template visual beside the eye point, 0.3 to the right for Hugin
        /// and to the left for Munin. Its colliders are removed and it is scaled for the worn trust
        /// level, counted as at least 1.
        /// </summary>
        private static GameObject Stand_in(Player owner, bool munin)
        {
            Raven template = Shoulder.Template(munin);
            if (template == null || template.m_visual == null) return null;
            GameObject raven = UnityEngine.Object.Instantiate(template.m_visual, owner.GetEyePoint() + owner.transform.right * (munin ? -0.3f : 0.3f), owner.transform.rotation);
            raven.SetActive(true);
            foreach (Collider c in raven.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            Shared.RemoveExclamation(template, raven);
            raven.transform.localScale = template.m_visual.transform.lossyScale * Shoulder.Scale * Shoulder.SizeFor(Mathf.Max(1, Trust.LevelWorn(munin)));
            Shoulder.Perch(raven.GetComponentInChildren<Animator>());
            ShoulderLife life = raven.AddComponent<ShoulderLife>();
            life.Init(owner, munin, Mathf.Max(1, Trust.LevelWorn(munin)));
            return raven;
        }
        /// <summary>
        /// Resets the per-leg state: start point, closest approach and leg timer.
        /// </summary>
        private void Begin(int step, int phase)
        {
            _step = step;
            _phase = phase;
            _from = transform.position;
            _lastNear = float.MaxValue;
            _t0 = Time.time;
        }
        private Character Current() { return _step < _plan.Count ? _plan[_step].Target : null; }
        /// <summary>
        /// Lands 0.1 above the pin bone; without a bone it aims at the owner's eye point, or stays
        /// in place if the owner is gone.
        /// </summary>
        private Vector3 Home()
        {
            if (_pin != null && _pin.Bone != null) return _pin.Bone.position + Vector3.up * 0.1f;
            return _owner != null ? _owner.GetEyePoint() : transform.position;
        }
        private Vector3 Target()
        {
            if (_phase == 2) return Home();
            if (_plan.Count == 0) return _miss;
            Character c = Current();
            Vector3 aim = c != null ? c.GetCenterPoint() : transform.position;
            if (_phase == 1)
            {
                Vector3 flat = _body != null ? Vector3.ProjectOnPlane(_body.Vel, Vector3.up) : Vector3.zero;
                // The climb point is 1.4 above the target and 0.8 back along the horizontal
                // heading, so the raven pulls up and over before the next dive; below 0.1 m/s of
                // horizontal speed there is no backward offset.
                return aim + Vector3.up * 1.4f - (flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.zero) * 0.8f;
            }
            return aim;
        }
        private void Step()
        {
            float dt = Time.deltaTime;
            // Aborts straight to Land without reporting any remaining pecks if the owner is gone
            // or dead, or after 90 seconds in the air.
            if (_owner == null || _owner.IsDead() || Time.time - _born > 90f) { Land(); return; }
            // A target that is gone or dead is skipped rather than dived at.
            if (_phase == 0 && _plan.Count > 0 && (Current() == null || Current().IsDead())) { Next(); return; }
            Vector3 target = Target();
            float dist = Vector3.Distance(transform.position, target);
            float flare = 0f;
            Vector3 pv;
            if (_phase == 2)
            {
                // Distance to the raw home point, measured before HomeAim and the other offsets
                // change the target; it drives FlyFix, Note and Wave.
                float from = Vector3.Distance(transform.position, target);
                target = _body.HomeAim(target, _owner);
                if (_body.Final) target += RavenFlight.FlyFix(from, _owner);
                if (ReferenceEquals(_owner, Player.m_localPlayer)) RavenFlight.Note(_munin, from, _body.Speed, _body.Final);
                if (!_body.Final) target += _body.Wave(from, _born);
                dist = Vector3.Distance(transform.position, target);
                // Flare only on the last stretch, growing as the landing spot comes near.
                flare = _body.Final ? Mathf.Clamp01(1f - dist / Mathf.Max(0.5f, RavenFlight.FlareDistance)) : 0f;
                // Near the owner, or on the last stretch, turn toward the owner's facing.
                pv = _owner.GetVelocity();
                float away = Vector3.Distance(transform.position, _owner.transform.position);
                // Turn weight is 1 - min(dist, away) / TurnFrom, e.g. 1 m with TurnFrom 3 gives
                // about 0.67.
                if (_body.Final || away < RavenFlight.TurnFrom) _body.FaceHint(_owner.transform.forward, 1f - Mathf.Min(dist, away) / RavenFlight.TurnFrom);
                // Homing speed comes from HomeSpeed using the owner's velocity and the time spent
                // homing; the extra value 2 applies only on the final stretch within 4 m.
                float left = _body.Toward(target, _body.HomeSpeed(Strike.ReturnSpeed, pv, Time.time - _t0), true, _body.Final && dist < 4f ? 2f : 0f, dt, pv);
                // Touch down once the body says the spot is reached at a pace it can land at.
                if (_body.CanLand(left, pv))
                {
                    if (ShoulderLife.LogLandings && ReferenceEquals(_owner, Player.m_localPlayer) && Plugin.Instance != null)
                        Plugin.Instance.Log("Landing (strike): facing " + Mathf.RoundToInt(_body.YawOff(_owner.transform.forward)) + "° off the owner's way, " + Mathf.RoundToInt(Vector3.Distance(transform.position, target) * 100f) + " cm from the seat, speed " + _body.Speed.ToString("0.0"));
                    Land();
                    return;
                }
            }
            else
            {
                if (_phase == 1)
                {
                    // Climbs at speed 6 and dives again at the same step after getting within 0.5
                    // m, or after max(0.6, SeriesGap * 2.5) seconds, e.g. 1 s for a gap of 0.4.
                    float left = _body.Toward(target, 6f, true, 2f, dt);
                    if (left < 0.5f || Time.time - _t0 > Mathf.Max(0.6f, Strike.SeriesGap * 2.5f)) Begin(_step, 0);
                }
                else
                {
                    float s = Strike.Speed * 1.1f;
                    // Slows down within 4 m of a target: at 2 m the speed is halfway between 6 and
                    // the full dive speed.
                    if (_plan.Count > 0 && dist < 4f) s = Mathf.Lerp(6f, s, dist / 4f);
                    // Steers with 3 inside 6 m and 0.3 farther out, aiming at the target plus a
                    // wave offset.
                    float left = _body.Toward(target + _body.Wave(dist, _born), s, false, dist < 6f ? 3f : 0.3f, dt);
                    // Close in and moving away again: count it as arrived.
                    bool opening = left < 2f && left > _lastNear + 0.05f;
                    _lastNear = Mathf.Min(_lastNear, left);
                    if (_plan.Count == 0)
                    {
                        // With no plan, the flight reaches the miss point (within 1.5 m, passing
                        // it, or after 15 s) and then turns home.
                        if (left < 1.5f || opening || Time.time - _t0 > 15f) Begin(_plan.Count, 2);
                    }
                    else if (left < 0.8f || opening || Time.time - _t0 > 12f)
                    {
                        _body.Bounce(0.25f, 4f);
                        Impact();
                    }
                }
            }
            _flare = Mathf.MoveTowards(_flare, flare, dt * 3f);
            // The impact callback may destroy this component; Unity's null check stops further use
            // of the body.
            if (this == null) return;
            _body.Face(dt, _flare);
            _body.Wings(dt, _flare);
        }
        /// <summary>
        /// Plays the despawn effect and a caw at the target's centre, or at the raven when the
        /// target is gone. The callback's exceptions are logged so the flight still moves on to the
        /// next peck.
        /// </summary>
        private void Impact()
        {
            Character c = Current();
            Vector3 at = c != null ? c.GetCenterPoint() : transform.position;
            Raven template = Shoulder.Template(_munin);
            if (template != null && template.m_despawnEffect != null)
                template.m_despawnEffect.Create(at, Quaternion.identity, null, 0.35f, -1);
            RavenFx.Play("sfx_raven_kaw", at, Quaternion.identity);
            if (_life != null) _life.Flap(0.35f);
            if (_onImpact != null) try { _onImpact(_step, _from); } catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Strike blow failed: " + e.Message); }
            Next();
        }
        /// <summary>
        /// Chooses the next leg: home after the last peck, a climb and re-dive when the next peck
        /// has the same target, otherwise a fresh dive. Plan [A, A, B]: after A comes a climb,
        /// after the second A a dive at B, then home.
        /// </summary>
        private void Next()
        {
            int next = _step + 1;
            if (next >= _plan.Count) { _step = next; Begin(next, 2); return; }
            bool same = _plan[next].Target == Current();
            _step = next;
            Begin(next, same ? 1 : 0);
        }
        /// <summary>
        /// Clears the flight note and the registry entry, reports home, releases the animation and
        /// trail, then either destroys the copy or sets the raven back on its pin at its current
        /// position and rotation.
        /// </summary>
        private void Land()
        {
            if (ReferenceEquals(_owner, Player.m_localPlayer)) RavenFlight.Note(_munin, -1f, 0f, false);
            Flying[_munin ? 1 : 0].Remove(_owner);
            // Report before handing the raven back to its shoulder pin.
            if (_onHome != null)
            {
                Action onHome = _onHome;
                _onHome = null;
                try { onHome(); } catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Strike report failed: " + e.Message); }
            }
            AnimDirector.Release(gameObject, this);
            Feathers.EndTrail(_trail);
            _trail = null;
            if (_clone)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            if (_pin != null)
            {
                Vector3 at = transform.position;
                // Give back the unhooked transform before the pin takes the raven again.
                if (_hook != null) { _hook.Back(); _hook = null; }
                _pin.enabled = true;
                _pin.LandFrom(at, transform.rotation);
            }
            UnityEngine.Object.Destroy(this);
        }
        private void LateUpdate()
        {
            Step();
            if (this == null) return;
            // ShoulderLife is applied only while the pin is off or missing, i.e. while the raven
            // is flying.
            if (_life != null && (_pin == null || !_pin.enabled)) _life.Apply();
        }
        /// <summary>
        /// Also runs when the model is destroyed mid-flight or replaced in Fly. The registry entry
        /// is removed only if it is still this flight, so a newer flight stays registered.
        /// </summary>
        private void OnDestroy()
        {
            if (_owner != null)
            {
                StrikeFlight before;
                if (Flying[_munin ? 1 : 0].TryGetValue(_owner, out before) && before == this) Flying[_munin ? 1 : 0].Remove(_owner);
            }
            // After Land, _hook is already null, so the transform is not returned twice.
            if (_hook != null) { _hook.Back(); _hook = null; }
            if (_pin != null && !_clone) _pin.enabled = true;
            Feathers.EndTrail(_trail);
            _trail = null;
            AnimDirector.Release(gameObject, this);
        }
    }

    // Let the strike see every hit before a character applies its damage.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class StrikeCutPatch
    {
        /// <summary>
        /// Runs after other prefixes; exceptions are swallowed so the damage still applies.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Prefix(HitData hit) { try { Strike.Cut(hit); } catch { } }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class StrikeBossDeathPatch
    {
        /// <summary>
        /// Exceptions are swallowed so the character still dies normally.
        /// </summary>
        static void Prefix(Character __instance) { try { Strike.BossDied(__instance); } catch { } }
    }

    // Colours the ravens' NPC bubbles (yellow Hugin, blood-red Munin), or hands the line to the
    // plugin's own speech display when that is enabled.
    [HarmonyPatch(typeof(Chat), "SetNpcText")]
    internal static class Style
    {
        /// <summary>
        /// Private Chat method looked up by reflection; when it is not found, HasNpcText and
        /// Postfix fall back as shown.
        /// </summary>
        private static readonly System.Reflection.MethodInfo FindNpcText = AccessTools.Method(typeof(Chat), "FindNpcText");
        internal const string HuginTitle = "#FFC94A";
        // A lighter wash for Hugin's words.
        internal const string HuginText = "#FFE6BF";
        internal const string MuninTitle = "#C8102E";
        /// <summary>
        /// Multiplies colour channels, e.g. (1, 1, 1, 0.8) becomes (0.55, 0.55, 0.55, 0.9), with
        /// alpha capped at 1.
        /// </summary>
        private const float MuninShade = 0.55f;
        // Whether a talker currently has a bubble.
        internal static bool HasNpcText(GameObject talker)
        {
            if (RavenSpeech.Enabled) return RavenSpeech.Has(talker);
            // Without the native lookup or chat, assume the talker still has its text.
            return FindNpcText == null || Chat.instance == null || FindNpcText.Invoke(Chat.instance, new object[] { talker }) != null;
        }
        /// <summary>
        /// __state tells Postfix what happened: 0 for foreign talkers or the plugin's own display,
        /// 1 for Hugin, 2 for Munin. Returning true lets the native bubble be built from the edited
        /// topic and text.
        /// </summary>
        static bool Prefix(GameObject talker, Vector3 offset, float cullDistance, float ttl, ref string topic, ref string text, out int __state)
        {
            __state = 0;
            bool munin;
            if (!Ours(talker, out munin)) return true;
            if (RavenSpeech.Enabled)
            {
                Raven r = talker.GetComponent<Raven>();
                Raven.RavenText current = r != null ? Plugin.CurrentText.Invoke(r) : null;
                // Lines whose key Guide recognises get a fixed topic title.
                if (current != null && Guide.IsGuide(current.m_key)) topic = "Провідник";
                RavenSpeech.Show(talker, offset, cullDistance, ttl, munin, topic, text,
                    talker.GetComponent<Raven>() != null);
                // The line is shown by our own display; skip the native bubble.
                return false;
            }
            __state = munin ? 2 : 1;
            string title = munin ? MuninTitle : HuginTitle;
            // An empty topic stays unstyled, and empty text is passed on unchanged.
            if (!string.IsNullOrEmpty(topic)) topic = "<color=" + title + ">" + topic + "</color>";
            if (string.IsNullOrEmpty(text)) return true;
            // Orange tags inside the line take the raven's title colour; Hugin's whole line is
            // then wrapped in its lighter text colour.
            text = text.Replace("<color=orange>", "<color=" + title + ">");
            if (!munin) text = "<color=" + HuginText + ">" + text + "</color>";
            return true;
        }
        // Darken the images of Munin's native bubble once it has been created.
        static void Postfix(Chat __instance, GameObject talker, int __state)
        {
            // Only Munin bubbles are darkened, and only if the native lookup exists.
            if (__state != 2 || FindNpcText == null) return;
            try
            {
                Chat.NpcText npc = FindNpcText.Invoke(__instance, new object[] { talker }) as Chat.NpcText;
                if (npc == null || npc.m_gui == null) return;
                foreach (UnityEngine.UI.Image img in npc.m_gui.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                {
                    Color c = img.color;
                    img.color = new Color(c.r * MuninShade, c.g * MuninShade, c.b * MuninShade, Mathf.Min(1f, c.a + 0.1f));
                }
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Munin bubble style failed: " + e.Message); }
        }
        // A raven counts as ours when its current text carries our key prefix.
        private static bool Ours(GameObject talker, out bool munin)
        {
            munin = false;
            if (talker == null) return false;
            Raven raven = talker.GetComponent<Raven>();
            if (raven != null)
            {
                Raven.RavenText text = Plugin.CurrentText.Invoke(raven);
                // A raven whose current text is missing or has a null key is not treated as ours.
                if (text == null || text.m_key == null || !text.m_key.StartsWith("WeldaVex_")) return false;
                munin = raven.m_isMunin;
                return true;
            }
            // Not a raven itself: ask whether it is one of our copies.
            return Shared.IsCopy(talker, out munin);
        }
    }
}
