using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Draws the ravens on the players' shoulders — Hugin on the right,
    /// Munin on the left.
    /// </summary>
    internal static class Shoulder
    {
        internal static string HuginBone = "RightShoulder";
        internal static string MuninBone = "LeftShoulder";
        internal static float Scale = 0.3f;
        internal static float SmallestShare = 0.56f;
        internal static float ArriveDelay = 10f;
        internal static float TurnFollowHugin = 4f;
        internal static float TurnFollowMunin = 7f;
        internal static float PerchDrop = 0.02f;
        internal static Vector3 Offset = new Vector3(0.14f, 0.05f, 0f);
        internal static Vector3 Rotation = new Vector3(0f, 180f, 0f);
        internal static float HuginTilt = 0f;
        internal static float MuninTilt = 0f;
        internal static float SizeFor(int level)
        {
            // Level 1 maps to u = 0 and level MaxLevel to u = 1; the Max(1, …) keeps the divisor
            // non-zero when MaxLevel is 1 or less. Levels below 1 are treated as 1 and levels
            // above MaxLevel clamp to u = 1.
            float span = Mathf.Max(1, Trust.MaxLevel - 1);
            float u = Mathf.Clamp01((Mathf.Max(1, level) - 1f) / span);
            // Share raised to 1 - u, so size runs from SmallestShare at level 1 up to 1 at the top
            // level. With SmallestShare 0.56 and MaxLevel 5, level 3 gives u = 0.5 and 0.56^0.5 ≈
            // 0.75. The clamp keeps a configured share inside 0.1 to 1.
            return Mathf.Pow(Mathf.Clamp(SmallestShare, 0.1f, 1f), 1f - u);
        }

        // Which emotes count as hovering. Empty = none.
        private static readonly HashSet<string> HoverEmotes = new HashSet<string>();

        internal static void SetHoverEmotes(string list)
        {
            HoverEmotes.Clear();
            foreach (var word in (list ?? "").Split(','))
            {
                string e = word.Trim().ToLowerInvariant();
                if (e.Length > 0) HoverEmotes.Add(e);
            }
        }

        internal static bool Hovering(Player pl)
        {
            if (pl == null || HoverEmotes.Count == 0) return false;
            var zdo = NetFlag.Zdo(pl, false);
            if (zdo == null) return false;
            string em = zdo.GetString(ZDOVars.s_emote, "");
            return em.Length > 0 && HoverEmotes.Contains(em.ToLowerInvariant());
        }
        internal static bool HuginAway = false;
        private static float _next;

        private sealed class Pair
        {
            public GameObject Hugin;
            public GameObject Munin;
            public int HuginLv = -1;
            public int MuninLv = -1;
        }
        private static readonly Dictionary<Player, Pair> Drawn = new Dictionary<Player, Pair>();

        /// <summary>Take both down, e.g. when the drawing is switched off.</summary>
        internal static void Reset()
        {
            foreach (var pr in Drawn.Values) { Kill(pr.Hugin); Kill(pr.Munin); }
            Drawn.Clear();
            Landing.Clear();
            FlyingIn.Clear();
            HuginAway = false;
        }

        /// <summary>
        /// Take them off and redraw next tick — so a change of size,
        /// position or angle shows on the birds already sitting there
        /// instead of only on ones that arrive later.
        /// </summary>
        internal static void Redraw()
        {
            foreach (var pr in Drawn.Values)
            {
                Kill(pr.Hugin);
                Kill(pr.Munin);
                pr.Hugin = null;
                pr.Munin = null;
            }
            _next = 0f;
        }

        internal static string Describe()
        {
            var ci = CultureInfo.InvariantCulture;
            return "розмір " + Scale.ToString("0.##", ci) +
                ", зсув " + V(Offset) + ", поворот " + V(Rotation) +
                ", нахил Хугін " + HuginTilt.ToString("0.#", ci) + "°, Мунін " + MuninTilt.ToString("0.#", ci) + "°";
        }
        private static string V(Vector3 v)
        {
            var ci = CultureInfo.InvariantCulture;
            return v.x.ToString("0.##", ci) + " " + v.y.ToString("0.##", ci) + " " + v.z.ToString("0.##", ci);
        }

        /// <summary>The host writes whether each raven is on the shoulder.</summary>
        internal static void Publish(Player p, bool hugin, bool munin, int huginLevel, int muninLevel)
        {
            var zdo = NetFlag.Zdo(p, true);
            if (zdo == null) return;
            // A Hugin marked away is published as absent, so every client takes it down the same
            // way as a missing bird.
            int flags = ((hugin && !HuginAway) ? 1 : 0) | (munin ? 2 : 0);
            // Written only on change, so an unchanged state does not set the value again each
            // tick.
            if (zdo.GetInt(Key, 0) != flags) zdo.Set(Key, flags);
            // Each level is packed into four bits, so anything above 15 is stored as 15. Hugin 3
            // and Munin 7 give 3 | (7 << 4) = 115.
            int lv = Mathf.Clamp(huginLevel, 0, 15) | (Mathf.Clamp(muninLevel, 0, 15) << 4);
            if (zdo.GetInt(LevelKey, 0) != lv) zdo.Set(LevelKey, lv);
        }

        // The integers the host posts: bit 0 Hugin, bit 1 Munin, with each
        // bird's level in the four bits above (stronger bird, bigger bird).
        private const string Key = "RavenWatch_Shoulder";
        private const string LevelKey = "RavenWatch_ShoulderLv";
        private const string HuginName = "RavenWatch_ShoulderHugin";
        private const string MuninName = "RavenWatch_ShoulderMunin";

        internal static bool Arrived(Player p, bool munin)
        {
            if (p == null) return false;

            // Hold the birds back until the player has actually left
            // wherever they spawned.
            if (p == _me && !_ready) return false;

            // No drawn bird, or one already flying off, counts as arrived so callers are not held
            // waiting on it.
            var go = ModelOf(p, munin);
            if (go == null) return true;
            var pin = go.GetComponent<ShoulderPin>();
            return pin == null || !pin.Arriving;
        }

        // The local player, and whether the world has them in a real place.
        private static Player _me;
        private static float _meSince;
        private static bool _ready;

        internal static void Tick()
        {
            // Runs at most twice a second. Setting _next to 0 forces the next call to run at once.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            // Senses, outings, orders and the animation schedule are ticked here too.
            Senses.Tick();
            Outing.Tick();
            Orders.Tick();
            AnimDirector.Schedule();

            // Until the player has left the place they were spawned in, the
            // shoulders stay empty.
            var me = Player.m_localPlayer;
            // A new or changed local player restarts the wait for arrival.
            if (me != _me) { _me = me; _meSince = Time.time; _ready = false; }
            if (me != null && !_ready)
            {
                // A teleport, or an area that has not come in yet, holds the
                // clock back the same way spawning does.
                if (me.IsTeleporting() ||
                    (ZNetScene.instance != null &&
                     !ZNetScene.instance.IsAreaReady(me.transform.position)))
                    _meSince = Time.time;
                else if (Time.time - _meSince >= ArriveDelay) _ready = true;
            }
            if (me == null || !_ready) return;

            // A player who left is forgotten, and with them the birds drawn
            // for them.
            List<Player> gone = null;
            // A destroyed player compares equal to null in Unity. Its keys are gathered first and
            // removed afterwards, because the dictionary cannot change while it is being
            // enumerated.
            foreach (var key in Drawn.Keys)
                if (key == null) { (gone ??= new List<Player>()).Add(key); }
            if (gone != null) foreach (var key in gone) Drawn.Remove(key);

            foreach (var pl in Player.GetAllPlayers())
            {
                if (pl == null) continue;
                var zdo = NetFlag.Zdo(pl, false);
                int flags = zdo != null ? zdo.GetInt(Key, 0) : 0;
                int lv = zdo != null ? zdo.GetInt(LevelKey, 0) : 0;

                if (!Drawn.TryGetValue(pl, out var pair))
                {
                    // An entry is created only once a player has a bird to show. After that it
                    // stays, so birds that leave can still fly off.
                    if (flags == 0) continue;
                    Drawn[pl] = pair = new Pair();
                }
                int huginLv = lv & 0xF;
                int muninLv = (lv >> 4) & 0xF;
                // A bird whose level changed is taken down and drawn again
                // at its new size.
                if (pair.Hugin != null && pair.HuginLv != huginLv && (flags & 1) != 0)
                {
                    Kill(pair.Hugin); pair.Hugin = null;
                }
                if (pair.Munin != null && pair.MuninLv != muninLv && (flags & 2) != 0)
                {
                    Kill(pair.Munin); pair.Munin = null;
                }
                // Keep returns null for an unwanted bird once its fly-off has started, so the Pair
                // stops tracking the departing object.
                pair.Hugin = Keep(pl, pair.Hugin, (flags & 1) != 0, false, huginLv);
                pair.Munin = Keep(pl, pair.Munin, (flags & 2) != 0, true, muninLv);
                pair.HuginLv = huginLv;
                pair.MuninLv = muninLv;

                // Outfits.
                if (zdo != null)
                {
                    // Dress gets called with a null model as well when a bird is not drawn.
                    var t0 = Slow.Start();
                    Outfits.Dress(pair.Hugin, zdo.GetString("RavenWatch_OutfitH", ""));
                    Outfits.Dress(pair.Munin, zdo.GetString("RavenWatch_OutfitM", ""));
                    Slow.End(t0, "raven outfits");
                }
            }

            // A bird still in an "away" state is triggered again until it
            // has come in; the rest are done landing.
            for (int i = Landing.Count - 1; i >= 0; i--)
            {
                var anim = Landing[i];
                // A destroyed animator is dropped from both collections, so neither keeps a dead
                // entry.
                if (anim == null) { Landing.RemoveAt(i); FlyingIn.Remove(anim); continue; }
                if (anim.isInitialized)
                {
                    AnimatorStateInfo now = anim.GetCurrentAnimatorStateInfo(0);
                    if (now.IsTag("away") || anim.GetNextAnimatorStateInfo(0).IsTag("away"))
                    {
                        // A bird still caught in an "away" state is re-triggered with the same
                        // kind of entry it started with.
                        anim.SetTrigger(FlyingIn.Contains(anim) ? "flyin" : "teleportin");
                        continue;
                    }
                }
                Landing.RemoveAt(i); FlyingIn.Remove(anim);
            }
        }

        internal static GameObject LocalModel(bool munin)
        {
            var me = Player.m_localPlayer;
            if (me == null || !Drawn.TryGetValue(me, out var pair)) return null;
            return munin ? pair.Munin : pair.Hugin;
        }

        internal static ShoulderLife LocalLife(bool munin)
        {
            var go = LocalModel(munin);
            return go != null ? go.GetComponent<ShoulderLife>() : null;
        }
        internal static ShoulderLife LifeOf(Player pl, bool munin)
        {
            if (pl == null || !Drawn.TryGetValue(pl, out var pair)) return null;
            var go = munin ? pair.Munin : pair.Hugin;
            return go != null ? go.GetComponent<ShoulderLife>() : null;
        }

        internal static Animator LocalAnimator(bool munin)
        {
            var me = Player.m_localPlayer;
            if (me == null || !Drawn.TryGetValue(me, out var pair)) return null;
            var go = munin ? pair.Munin : pair.Hugin;
            return go != null ? go.GetComponentInChildren<Animator>() : null;
        }

        // Birds still coming in.
        private static readonly List<Animator> Landing = new List<Animator>();

        // The ones among them that fly in rather than teleport in.
        private static readonly HashSet<Animator> FlyingIn = new HashSet<Animator>();

        private static GameObject Keep(Player pl, GameObject current, bool want,
            bool munin, int level)
        {
            // An unwanted bird is flown off rather than destroyed outright; with nothing drawn
            // this does nothing.
            if (!want) { FlyOff(current, munin); return null; }
            if (current != null) return current;
            var t0 = Slow.Start();
            // Make can return null when no template or bone is found. In that case the next tick
            // tries again.
            var made = Make(pl, munin, level);
            Slow.End(t0, (munin ? "Munin" : "Hugin") + " drawn on the shoulder");
            return made;
        }

        private static void Kill(GameObject g) { if (g != null) UnityEngine.Object.Destroy(g); }

        /// <summary>
        /// Take one of the two shoulder birds down so the next tick draws it
        /// afresh. Returns false if it is already gone.
        /// </summary>
        internal static bool Respawn(Player pl, bool munin)
        {
            if (pl == null || !Drawn.TryGetValue(pl, out var pair)) return false;
            var go = munin ? pair.Munin : pair.Hugin;
            if (go == null) return false;
            Kill(go);
            if (munin) pair.Munin = null; else pair.Hugin = null;
            // Redraw at the next tick instead of waiting out the half-second interval.
            _next = 0f;
            return true;
        }

        private static void FlyOff(GameObject g, bool munin)
        {
            if (g == null) return;
            // A bird already flying off is left alone, so a second ShoulderFlyOff is never added.
            if (g.GetComponent<ShoulderFlyOff>() != null) return;

            var pin = g.GetComponent<ShoulderPin>();
            var life = g.GetComponent<ShoulderLife>();
            if (life != null) life.TakeOff();

            // No longer waiting to land.
            var anim = g.GetComponentInChildren<Animator>();
            // Taken out of Landing so Tick stops re-triggering the arrival on a bird that is
            // leaving.
            if (anim != null) Landing.Remove(anim);

            var flight = g.AddComponent<ShoulderFlyOff>();
            flight.Pin = pin;
            flight.Life = life;
            flight.Anim = anim;
            // The side is the player's right for Hugin and left for Munin. Without a player both
            // vectors stay zero, and the flight goes straight up.
            flight.Side = pin != null && pin.Player != null
                ? pin.Player.transform.right * (munin ? -1f : 1f)
                : Vector3.zero;
            flight.Fwd = pin != null && pin.Player != null
                ? Vector3.ProjectOnPlane(pin.Player.transform.forward, Vector3.up).normalized
                : Vector3.zero;
            flight.Munin = munin;
            AnimDirector.Take(g, RavenAct.FlyOff, flight, "leaves the shoulder");
        }

        /// <summary>
        /// True once the bird on the shoulder has been calm for the given
        /// number of seconds: attached, not in the air or landing, and not
        /// busy with any act.
        /// </summary>
        internal static bool Settled(Player pl, bool munin, float seconds)
        {
            var go = ModelOf(pl, munin);
            if (go == null || !go.activeInHierarchy) return false;
            var pin = go.GetComponent<ShoulderPin>();
            if (pin == null || !pin.enabled || pin.InAir || pin.Landing) return false;
            if (AnimDirector.Of(go) != RavenAct.None) return false;
            // CalmSince is read from the pin, so the timing follows the pin's own idea of when the
            // bird calmed.
            return (Time.time - pin.CalmSince) >= seconds;
        }

        /// <summary>
        /// True when the bird is in a state its own job works in: sitting
        /// the shoulder (None), just on its way down (Land), or hovering
        /// (Hover).
        /// </summary>
        internal static bool Present(Player pl, bool munin)
        {
            var go = ModelOf(pl, munin);
            if (go == null || !go.activeInHierarchy) return false;
            var pin = go.GetComponent<ShoulderPin>();
            if (pin == null || !pin.enabled) return false;
            RavenAct a = AnimDirector.Of(go);
            return a == RavenAct.None || a == RavenAct.Land || a == RavenAct.Hover;
        }

        // The bird drawn for this player; null while it is flying off.
        internal static GameObject ModelOf(Player pl, bool munin)
        {
            if (pl == null || !Drawn.TryGetValue(pl, out var pair)) return null;
            var go = munin ? pair.Munin : pair.Hugin;
            return go != null && go.GetComponent<ShoulderFlyOff>() == null ? go : null;
        }

        // Where the speech sounds from while the bird is off the shoulder:
        // the bird flying off, or the one flying a strike. Null while it
        // sits pinned on the shoulder.
        internal static Transform SpeakerOf(Player pl, bool munin)
        {
            Pair pair = null;
            GameObject go = null;
            if (pl != null && Drawn.TryGetValue(pl, out pair))
                go = munin ? pair.Munin : pair.Hugin;
            if (go != null && go.activeInHierarchy)
            {
                var pin = go.GetComponent<ShoulderPin>();
                // A pinned bird that is not flying off returns null. A bird whose pin is gone or
                // disabled speaks from its own transform.
                return pin != null && pin.enabled
                    && go.GetComponent<ShoulderFlyOff>() == null ? null : go.transform;
            }
            // Flying a strike.
            var s = StrikeFlight.FlyerOf(pl, munin);
            return s != null && s.activeInHierarchy ? s.transform : null;
        }

        /// <summary>
        /// Build a bird out of the pool's own prefab, on the shoulder bone.
        /// The prefab is used rather than a clone of the live one, because a
        /// clone of a bird that is busy keeps all of that with it — it would
        /// arrive already fluttering.
        /// </summary>
        private static GameObject Make(Player pl, bool munin, int level)
        {
            var pool = Template(munin);
            if (pool == null || pool.m_visual == null) return null;
            var bone = Bone(pl, munin);
            if (bone == null) return null;

            // Parented to the bone with local values kept, so the placement and scale below are
            // relative to the bone.
            var go = UnityEngine.Object.Instantiate(pool.m_visual, bone, false);
            go.name = munin ? MuninName : HuginName;
            go.SetActive(true);
            // Colliders are removed so the shoulder bird does not collide with the player or the
            // world.
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(col);
            Shared.RemoveExclamation(pool, go);

            // The pool model and its bone can have different world scale, so
            // work the local scale out rather than guessing at one number.
            // Level 1 is drawn at Scale times SmallestShare and level MaxLevel
            // at Scale. Drawn once at arrival.
            Vector3 want = pool.m_visual.transform.lossyScale * (Scale * SizeFor(level));
            // Dividing by the bone's world scale makes the bird's world size come out as wanted.
            // The floor of 0.0001 keeps a zero-scaled bone from causing a division by zero.
            Vector3 held = go.transform.parent.lossyScale;
            go.transform.localScale = new Vector3(
                want.x / Mathf.Max(0.0001f, Mathf.Abs(held.x)),
                want.y / Mathf.Max(0.0001f, Mathf.Abs(held.y)),
                want.z / Mathf.Max(0.0001f, Mathf.Abs(held.z)));

            var pin = go.AddComponent<ShoulderPin>();
            pin.Player = pl;
            pin.Bone = bone;
            pin.Munin = munin;
            // Arrive is set up before the first LateUpdate, so the bird is posed on the shoulder
            // in the same frame it is made.
            pin.Arrive();
            pin.LateUpdate();
            Perch(go.GetComponentInChildren<Animator>(), true);

            var life = go.AddComponent<ShoulderLife>();
            life.Init(pl, munin, level);
            pin.Life = life;
            return go;
        }

        /// <summary>
        /// Put a bird's model in place with the quick teleport-in.
        /// </summary>
        internal static void Perch(Animator anim) { Perch(anim, false); }
        /// <summary>
        /// Put a bird's model in place. <paramref name="flyIn"/> is for a bird
        /// turning up somewhere — wing in rather than appear.
        /// Every other caller wants the quick version.
        /// </summary>
        internal static void Perch(Animator anim, bool flyIn)
        {
            if (anim == null) return;
            // Rebind and Update(0) set the pose immediately, so the trigger starts from rest and
            // not from whatever state the prefab held.
            anim.enabled = true;
            // Applying root motion makes the bone fight the script over its
            // own position.
            anim.applyRootMotion = false;
            // Only the transform updates are culled while it is off screen.
            anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            // Put it at the rest pose this same frame, then play the fly-in
            // or the teleport-in.
            anim.Rebind();
            anim.Update(0f);
            anim.SetTrigger(flyIn ? "flyin" : "teleportin");
            Landing.Add(anim);
            if (flyIn) FlyingIn.Add(anim);
        }

        // The ravens whose visuals are borrowed.
        private static Raven _hugin;
        private static Raven _munin;

        internal static Raven Template(bool munin)
        {
            var wanted = munin ? _munin : _hugin;
            if (wanted != null && wanted.m_visual != null) return wanted;

            // Look among the loaded ravens; the other one will do if the
            // wanted one is not there.
            Raven fallback = null;
            // FindObjectsOfTypeAll also returns inactive and asset objects. Only a match of the
            // wanted kind is cached; a fallback is returned but not cached, so a later call can
            // still find the right one.
            foreach (var r in Resources.FindObjectsOfTypeAll<Raven>())
            {
                if (r == null || r.m_visual == null) continue;
                if (r.m_isMunin == munin)
                {
                    if (munin) _munin = r; else _hugin = r;
                    return r;
                }
                if (fallback == null) fallback = r;
            }
            return fallback;
        }

        private static bool _bonesLogged;

        // A missing bone is logged once, with the bones the character has.
        private static Transform Bone(Player pl, bool munin)
        {
            // The configured bone is tried first, then the default shoulder, then the spine bones.
            // An empty configured name is skipped.
            foreach (var name in new[] { munin ? MuninBone : HuginBone,
                munin ? "LeftShoulder" : "RightShoulder", "Spine2", "Spine1" })
            {
                if (string.IsNullOrEmpty(name)) continue;
                var t = Utils.FindChild(pl.transform, name);
                if (t != null) return t;
            }
            // Logged only once per session, so a character without the bone does not flood the log
            // each tick.
            if (!_bonesLogged && Plugin.Instance != null)
            {
                _bonesLogged = true;
                var sb = new StringBuilder("Raven shoulder: bone not found. Bones:");
                foreach (var t in pl.GetComponentsInChildren<Transform>(true)) sb.Append(' ').Append(t.name);
                Plugin.Instance.Log(sb.ToString());
            }
            return null;
        }
    }

    /// <summary>Flies up and away when the level drops, then clears.</summary>
    internal class ShoulderFlyOff : MonoBehaviour
    {
        private const float Flight = 1.5f;
        internal static float Delay = 0.4f;

        internal ShoulderPin Pin;
        internal ShoulderLife Life;
        internal Animator Anim;
        internal Vector3 Side;
        internal Vector3 Fwd;
        internal bool Munin;
        private bool _off;
        private float _t;
        private Vector3 _dir = Vector3.up;
        private Vector3 _goal;
        private FlightBody _body;
        private ParticleSystem _trail;

        private void Update()
        {
            _t += Time.deltaTime;
            // The bird waits Delay seconds before detaching, which gives the take-off in the life
            // time to show.
            if (_t < Delay) return;
            if (!_off)
            {
                _off = true;
                // The pin is removed before unparenting so it does not pull the bird back onto the
                // bone.
                if (Pin != null) Destroy(Pin);
                // Unparented with the world pose kept, so the bird leaves from where it sits.
                transform.SetParent(null, true);
                // Up, off to its own side, and a touch forward, so it reads
                // as the bird leaving rather than flying into your face.
                _dir = (Fwd * Flight + Vector3.up * 0.9f + Side * 0.25f).normalized;
                // Through the same body as every other flight.
                _body = new FlightBody(transform, Life, Munin,
                    _dir * 2f + Vector3.up * Flight);
                if (Life != null)
                {
                    Life.VanillaFly = true;
                    Life.Still = true;
                }
                // The goal sits 40 units along the flight direction and 8 units higher, and is
                // fixed once at take-off.
                _goal = transform.position + _dir * 40f + Vector3.up * 8f;
                _trail = Feathers.Trail(transform, Munin);
            }
            float age = _t - Delay;
            _body.Toward(_goal, _body.Style.Top, false, 0f, Time.deltaTime);
            _body.Face(Time.deltaTime, 0f);
            _body.Wings(Time.deltaTime, 0f);
            // Removed Flight seconds after leaving, which is Delay plus 1.5 seconds after the
            // fly-off was added.
            if (age >= Flight)
            {
                var pool = Shoulder.Template(Munin);
                if (pool != null && pool.m_despawnEffect != null)
                    pool.m_despawnEffect.Create(transform.position, transform.rotation, null, 0.6f, -1, default(ZDOID));
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// The trail is ended here so that it is also stopped when the object is destroyed some
        /// other way.
        /// </summary>
        private void OnDestroy() { Feathers.EndTrail(_trail); _trail = null; }

        private void LateUpdate()
        {
            // Once off the shoulder, the life keeps posing the bird.
            if (_off && Life != null) Life.Apply();
        }
    }

    /// <summary>
    /// Unparents a transform for a while, then puts it back under its old
    /// parent, keeping its world pose and its old local scale.
    /// </summary>
    internal sealed class Unhooked
    {
        private readonly Transform _t;
        private readonly Transform _parent;
        private readonly Vector3 _scale;

        private Unhooked(Transform t)
        {
            _t = t;
            _parent = t.parent;
            _scale = t.localScale;
        }

        internal static Unhooked From(Transform t)
        {
            // A transform with no parent has nothing to restore, so null is returned and callers
            // have to check for it.
            if (t == null || t.parent == null) return null;
            var held = new Unhooked(t);
            t.SetParent(null, true);
            return held;
        }

        internal void Back()
        {
            if (_t == null || _parent == null) return;
            var pos = _t.position;
            var rot = _t.rotation;
            // The local scale is restored after reparenting and the world pose is written back
            // last, so the bird ends up where it was, at its old local size.
            _t.SetParent(_parent, false);
            _t.localScale = _scale;
            _t.position = pos;
            _t.rotation = rot;
        }
    }
}
