/*
 * Draws a raven on each player's shoulder on every client running the mod, driven by values each
 * player publishes into their networked object. Publish packs a presence bitmask and two 4-bit
 * levels into the local player's ZDO. Tick reads those values for all players every half second,
 * then creates, rebuilds or dismisses the models kept per player in Drawn, and re-fires landing
 * triggers for animators still in an away state. Each model is a copy of a Raven template's
 * visual, parented to a skeleton bone. ShoulderPin repositions it each LateUpdate, including the
 * arrival arc and hovering during chosen emotes, and ShoulderFlyOff takes over when a raven is
 * dismissed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace WeldaVex
{
    // Дорослий Хугін і Мунін сидять на плечах гравця всіх, у кого стоїть мод.
    // Кожен у себе малює ворону за свій плід — і свого, і чуже плем'я. Хто мод
    // не має, ворони в нього немає, і гра на ньому йде як раніше.
    //
    // Жодного об'єкта світу. Ворона сидить на кістці скелета гравця,
    // так що Хугін сидить на плечі навіть ідучи, а не відстає від нього; тіло
    // гравця не чіпається. Colliders забрано — з ним не стукається ні тіло, ні
    // ворожий постріл, ні пошук цілі.
    internal static class Shoulder
    {
        /// <summary>
        /// Bone names searched first on the player's skeleton; Bone falls back to the default
        /// shoulder names and then to spine bones if these are not found.
        /// </summary>
        internal static string HuginBone = "RightShoulder";
        internal static string MuninBone = "LeftShoulder";
        /// <summary>
        /// Base fraction of the template's world size; SizeFor multiplies it further by level.
        /// </summary>
        internal static float Scale = 0.3f;
        /// <summary>
        /// Size share at level 1; Make and Hover clamp it to 0.1–1 before use.
        /// </summary>
        internal static float SmallestShare = 0.56f;
        /// <summary>
        /// Offset from the bone in the player's level facing frame; ShoulderPin mirrors x for
        /// Munin, so a positive x means outward on either shoulder.
        /// </summary>
        internal static Vector3 Offset = new Vector3(0.14f, 0.05f, 0f);
        internal static Vector3 Rotation = new Vector3(0f, 180f, 0f);
        // Нахил УЗДОВЖ тіла ворони.
        internal static float HuginTilt;
        internal static float MuninTilt;
        // Емоції, під час яких ворона зависає над головою. Назва у нижньому регістрі.
        private static readonly HashSet<string> HoverEmotes = new HashSet<string>();
        /// <summary>
        /// Parses a comma-separated list, trimming and lower-casing each entry and dropping empty
        /// ones; null or empty input leaves no hover emotes.
        /// </summary>
        internal static void SetHoverEmotes(string list)
        {
            HoverEmotes.Clear();
            foreach (var raw in (list ?? "").Split(','))
            {
                var n = raw.Trim().ToLowerInvariant();
                if (n.Length > 0) HoverEmotes.Add(n);
            }
        }
        /// <summary>
        /// True when the player's networked emote name matches a configured emote
        /// case-insensitively; with no configured emotes it returns false without touching the ZDO.
        /// </summary>
        internal static bool Hovering(Player pl)
        {
            if (pl == null || HoverEmotes.Count == 0) return false;
            var z = NetFlag.Zdo(pl);
            if (z == null) return false;
            var name = z.GetString(ZDOVars.s_emote, "");
            return name.Length > 0 && HoverEmotes.Contains(name.ToLowerInvariant());
        }
        private sealed class Pair
        {
            public GameObject Hugin;
            public GameObject Munin;
            // Рівень, під який зібрано ворону на екрані.
            public int HuginLv = -1;
            public int MuninLv = -1;
        }
        /// <summary>
        /// One entry per player that has ever shown a raven; entries persist with null models after
        /// Redraw and are dropped only when the player object is destroyed or on Reset.
        /// </summary>
        private static readonly Dictionary<Player, Pair> Drawn = new Dictionary<Player, Pair>();
        /// <summary>
        /// Time before which Tick does nothing; zero forces the next Tick to run.
        /// </summary>
        private static float _next;
        private static bool _bonesLogged;

        /// <summary>
        /// While set, Publish clears the Hugin bit, so every client's Tick sends this player's
        /// Hugin away.
        /// </summary>
        internal static bool HuginAway;
        // Аниматори, що ще сідають.
        private static readonly List<Animator> Landing = new List<Animator>();
        /// <summary>
        /// Subset of Landing whose re-trigger should be the fly-in landing rather than the teleport
        /// one.
        /// </summary>
        private static readonly HashSet<Animator> FlyingIn = new HashSet<Animator>();
        private const string Key = "RavenWatch_Shoulder";
        private const string LevelKey = "RavenWatch_ShoulderLv";
        private const string HuginName = "RavenWatch_ShoulderHugin";
        private const string MuninName = "RavenWatch_ShoulderMunin";

        /// <summary>
        /// Maps level to a size factor that grows geometrically from SmallestShare at level 1 to 1
        /// at Trust.MaxLevel. Levels below 1 count as 1, and levels above the maximum stay at 1.
        /// </summary>
        internal static float SizeFor(int level)
        {
            // With the default share 0.56: level 1 gives t = 0 and a factor of 0.56; level
            // Trust.MaxLevel gives t = 1 and a factor of 1.
            var t = Mathf.Clamp01((Mathf.Max(1, level) - 1) / (float)Mathf.Max(1, Trust.MaxLevel - 1));
            return Mathf.Pow(Mathf.Clamp(SmallestShare, 0.1f, 1f), 1f - t);
        }

        /// <summary>
        /// Writes only when a value changed, so repeated calls with the same state leave the ZDO
        /// untouched.
        /// </summary>
        internal static void Publish(Player p, bool hugin, bool munin, int huginLevel, int muninLevel)
        {
            var z = NetFlag.Zdo(p, true);
            if (z == null) return;
            // Bit 1 is Hugin, bit 2 is Munin.
            int mask = (hugin && !HuginAway ? 1 : 0) | (munin ? 2 : 0);
            if (z.GetInt(Key, 0) != mask) z.Set(Key, mask);
            // Each level is clamped to 0–15 to fit four bits; for example Hugin 3 and Munin 7
            // store 3 | (7 << 4) = 115.
            int lv = Mathf.Clamp(huginLevel, 0, 15) | (Mathf.Clamp(muninLevel, 0, 15) << 4);
            if (z.GetInt(LevelKey, 0) != lv) z.Set(LevelKey, lv);
        }

        /// <summary>
        /// Destroys every model at once, without fly-off, and clears all tracking state;
        /// _bonesLogged is kept, so the missing-bone log stays one-time.
        /// </summary>
        internal static void Reset()
        {
            foreach (var pair in Drawn.Values) { Kill(pair.Hugin); Kill(pair.Munin); }
            Drawn.Clear();
            Landing.Clear();
            FlyingIn.Clear();
            HuginAway = false;
        }

        /// <summary>
        /// Destroys the models but keeps the pairs, and zeroing _next makes the next Tick rebuild
        /// them from the published state.
        /// </summary>
        internal static void Redraw()
        {
            foreach (var pair in Drawn.Values)
            {
                Kill(pair.Hugin);
                Kill(pair.Munin);
                pair.Hugin = null;
                pair.Munin = null;
            }
            _next = 0;
        }

        /// <summary>
        /// Uses the invariant culture so the numbers always print with a dot as the decimal
        /// separator.
        /// </summary>
        internal static string Describe()
        {
            var c = CultureInfo.InvariantCulture;
            return "розмір " + Scale.ToString("0.##", c) + ", зсув " + V(Offset) + ", поворот " + V(Rotation)
                + ", нахил Хугін " + HuginTilt.ToString("0.#", c) + "°, Мунін " + MuninTilt.ToString("0.#", c) + "°";
        }

        private static string V(Vector3 v)
        {
            var c = CultureInfo.InvariantCulture;
            return v.x.ToString("0.##", c) + " " + v.y.ToString("0.##", c) + " " + v.z.ToString("0.##", c);
        }

        internal static void Tick()
        {
            // Throttles the network reads and model updates to twice a second; ShoulderPin still
            // moves models every frame.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            // Destroyed players compare equal to null in Unity; they are collected first because
            // Drawn cannot be changed while it is being enumerated.
            List<Player> gone = null;
            foreach (var pl in Drawn.Keys)
                if (pl == null) (gone ?? (gone = new List<Player>())).Add(pl);
            if (gone != null) foreach (var pl in gone) Drawn.Remove(pl);

            foreach (var pl in Player.GetAllPlayers())
            {
                if (pl == null) continue;
                var z = NetFlag.Zdo(pl);
                int mask = z != null ? z.GetInt(Key, 0) : 0;
                int level = z != null ? z.GetInt(LevelKey, 0) : 0;

                Pair pair;
                if (!Drawn.TryGetValue(pl, out pair))
                {
                    // Players who never showed a raven get no entry until they publish a non-zero
                    // mask.
                    if (mask == 0) continue;
                    pair = new Pair();
                    Drawn[pl] = pair;
                }
                // Unpacks the two 4-bit levels that Publish stored.
                int cur = level & 0xF, curM = (level >> 4) & 0xF;
                // A level change rebuilds a model only while it is still wanted; an unwanted one
                // is left for Keep to send flying instead.
                if (pair.Hugin != null && pair.HuginLv != cur && (mask & 1) != 0) { Kill(pair.Hugin); pair.Hugin = null; }
                if (pair.Munin != null && pair.MuninLv != curM && (mask & 2) != 0) { Kill(pair.Munin); pair.Munin = null; }
                // Keep returns null for an unwanted raven, so the pair forgets the model and
                // ShoulderFlyOff becomes responsible for destroying it.
                pair.Hugin = Keep(pl, pair.Hugin, (mask & 1) != 0, false, cur);
                pair.Munin = Keep(pl, pair.Munin, (mask & 2) != 0, true, curM);
                pair.HuginLv = cur;
                pair.MuninLv = curM;
                if (z != null)
                {
                    Outfits.Dress(pair.Hugin, z.GetString("RavenWatch_OutfitH", ""));
                    Outfits.Dress(pair.Munin, z.GetString("RavenWatch_OutfitM", ""));
                }
            }

            // Walks backwards so RemoveAt does not skip entries.
            for (int i = Landing.Count - 1; i >= 0; i--)
            {
                var a = Landing[i];
                if (a == null) { Landing.RemoveAt(i); FlyingIn.Remove(a); continue; }
                // Поки аниматор ще в «away», знак посадки ставиться знову.
                if (a.isInitialized)
                {
                    var st = a.GetCurrentAnimatorStateInfo(0);
                    // The state tag is checked on both the current and the next state so that a
                    // transition still heading into away also counts.
                    if ((st.IsTag("away") || a.GetNextAnimatorStateInfo(0).IsTag("away")))
                    {
                        a.SetTrigger(FlyingIn.Contains(a) ? "flyin" : "teleportin");
                        continue;
                    }
                }
                Landing.RemoveAt(i);
                FlyingIn.Remove(a);
            }
        }

        /// <summary>
        /// Sends the raven off when it is unwanted, keeps an existing model, and otherwise builds a
        /// new one, which can return null if no template or bone is found.
        /// </summary>
        private static GameObject Keep(Player pl, GameObject current, bool want, bool munin, int level)
        {
            if (!want) { FlyOff(current, munin); return null; }
            if (current != null) return current;
            return Make(pl, munin, level);
        }

        private static void Kill(GameObject g) { if (g != null) UnityEngine.Object.Destroy(g); }

        // Не зник — полетів: вилітає з перегином угору-вперед-вбік, потім лопає.
        private static void FlyOff(GameObject g, bool munin)
        {
            // Stops a second fly-off from being attached when Tick reports the raven as unwanted
            // again.
            if (g == null || g.GetComponent<ShoulderFlyOff>() != null) return;

            var pin = g.GetComponent<ShoulderPin>();
            var life = g.GetComponent<ShoulderLife>();
            if (life != null) life.TakeOff();
            var anim = g.GetComponentInChildren<Animator>();
            // Removing the animator from Landing stops Tick from pulling the departing raven back
            // into its landing animation.
            if (anim != null) Landing.Remove(anim);

            var f = g.AddComponent<ShoulderFlyOff>();
            f.Pin = pin;
            f.Life = life;
            f.Anim = anim;
            // Убік і вперед — від напрямку гравця, а не від кістки.
            f.Side = pin != null && pin.Player != null
                ? pin.Player.transform.right * (munin ? -1f : 1f) : Vector3.zero;
            f.Fwd = pin != null && pin.Player != null
                ? Vector3.ProjectOnPlane(pin.Player.transform.forward, Vector3.up).normalized : Vector3.zero;
            f.Munin = munin;
        }

        /// <summary>
        /// Returns the local player's model for either raven, or null when none is drawn.
        /// </summary>
        internal static GameObject LocalModel(bool munin)
        {
            var pl = Player.m_localPlayer;
            Pair pair;
            if (pl == null || !Drawn.TryGetValue(pl, out pair)) return null;
            return munin ? pair.Munin : pair.Hugin;
        }

        internal static ShoulderLife LocalLife(bool munin)
        {
            var g = LocalModel(munin);
            return g != null ? g.GetComponent<ShoulderLife>() : null;
        }

        internal static ShoulderLife LifeOf(Player pl, bool munin)
        {
            Pair pair;
            if (pl == null || !Drawn.TryGetValue(pl, out pair)) return null;
            var g = munin ? pair.Munin : pair.Hugin;
            return g != null ? g.GetComponent<ShoulderLife>() : null;
        }

        internal static Animator LocalAnimator(bool munin)
        {
            var pl = Player.m_localPlayer;
            Pair pair;
            if (pl == null || !Drawn.TryGetValue(pl, out pair)) return null;
            var g = munin ? pair.Munin : pair.Hugin;
            return g != null ? g.GetComponentInChildren<Animator>() : null;
        }

        /// <summary>
        /// Returns null when no Raven template with a visual is loaded or when no usable bone
        /// exists.
        /// </summary>
        private static GameObject Make(Player pl, bool munin, int level)
        {
            var raven = Template(munin);
            if (raven == null || raven.m_visual == null) return null;
            var tr = Bone(pl, munin);
            if (tr == null) return null;

            // Passing false keeps the prefab's local transform, so the copy starts at the bone
            // before ShoulderPin positions it.
            var go = UnityEngine.Object.Instantiate(raven.m_visual, tr, false);
            go.name = munin ? MuninName : HuginName;
            go.SetActive(true);

            // Without colliders the raven cannot collide with the player, projectiles or target
            // searches.
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);

            Shared.RemoveExclamation(raven, go);

            // Target world size divided by the parent's world scale gives the local scale. For
            // example, a template scale of 1 with the default 0.3 × 0.56 and a bone at world scale
            // 2 gives a local scale of 0.084. The 0.0001 floor avoids division by zero.
            var size = raven.m_visual.transform.lossyScale * (Scale * SizeFor(level));
            var par = go.transform.parent.lossyScale;
            go.transform.localScale = new Vector3(
                size.x / Mathf.Max(0.0001f, Mathf.Abs(par.x)),
                size.y / Mathf.Max(0.0001f, Mathf.Abs(par.y)),
                size.z / Mathf.Max(0.0001f, Mathf.Abs(par.z)));

            // Arrive must come before the manual LateUpdate so that the first placement already
            // starts on the arrival arc.
            var pin = go.AddComponent<ShoulderPin>();
            pin.Player = pl;
            pin.Bone = tr;
            pin.Munin = munin;
            pin.Arrive();
            // Одразу на плече, ще до першого кадру.
            pin.LateUpdate();
            // pin lives on go, so this finds the animator inside the new model.
            Perch(pin.GetComponentInChildren<Animator>(), true);

            // Life is attached after the first placement, so that early LateUpdate ran with Life
            // null and skipped Apply.
            var life = go.AddComponent<ShoulderLife>();
            life.Init(pl, munin, level);
            pin.Life = life;

            return go;
        }

        // Без Rebind аниматор продовжує там, де застряг минулий раз.
        // flyIn — ворона прилітає, а не телепортується.
        internal static void Perch(Animator anim) { Perch(anim, false); }

        /// <summary>
        /// Resets the animator and queues a landing trigger, then registers it in Landing so Tick
        /// keeps re-firing the trigger while the state is tagged away.
        /// </summary>
        internal static void Perch(Animator anim, bool flyIn)
        {
            if (anim == null) return;
            anim.enabled = true;
            anim.applyRootMotion = false;
            anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            // Update(0) after Rebind applies the default pose immediately, before the trigger is
            // set.
            anim.Rebind();
            anim.Update(0f);
            anim.SetTrigger(flyIn ? "flyin" : "teleportin");
            Landing.Add(anim);
            if (flyIn) FlyingIn.Add(anim);
        }

        private static Raven _hugin;
        private static Raven _munin;
        /// <summary>
        /// Only a template of the requested kind is cached. A fallback of the other kind is
        /// returned uncached, so later calls keep scanning until the right one loads.
        /// </summary>
        internal static Raven Template(bool munin)
        {
            var cur = munin ? _munin : _hugin;
            if (cur != null && cur.m_visual != null) return cur;
            Raven fallback = null;
            foreach (var r in Resources.FindObjectsOfTypeAll<Raven>())
            {
                if (r == null || r.m_visual == null) continue;
                if (r.m_isMunin == munin)
                {
                    if (munin) _munin = r;
                    else _hugin = r;
                    return r;
                }
                if (fallback == null) fallback = r;
            }
            return fallback;
        }

        private static Transform Bone(Player pl, bool munin)
        {
            string preferred = munin ? MuninBone : HuginBone;
            // Order of preference: configured bone, default shoulder for that side, Spine2,
            // Spine1; empty configured names are skipped.
            foreach (var name in new[] { preferred, munin ? "LeftShoulder" : "RightShoulder", "Spine2", "Spine1" })
            {
                if (string.IsNullOrEmpty(name)) continue;
                var tr = Utils.FindChild(pl.transform, name, Utils.IterativeSearchType.DepthFirst);
                if (tr != null) return tr;
            }
            // The full list of bone names is logged only the first time any lookup fails.
            if (!_bonesLogged && Plugin.Instance != null)
            {
                _bonesLogged = true;
                var names = new StringBuilder("Raven shoulder: bone not found. Bones:");
                foreach (var t in pl.GetComponentsInChildren<Transform>(true)) names.Append(' ').Append(t.name);
                Plugin.Instance.Log(names.ToString());
            }
            return null;
        }
    }

    // Ворона не зникає миттю, а злітає: підскакує вгору-вперед-вбік і лопає на льоту.
    internal class ShoulderFlyOff : MonoBehaviour
    {
        /// <summary>
        /// These fields are set by Shoulder.FlyOff right after AddComponent; the zero vectors it
        /// passes leave the flight straight up.
        /// </summary>
        internal ShoulderPin Pin;
        internal ShoulderLife Life;
        internal Animator Anim;
        internal Vector3 Side;
        internal Vector3 Fwd;
        internal bool Munin;

        private bool _off;
        private float _t;
        private Vector3 _dir = Vector3.up;
        /// <summary>
        /// Seconds the raven stays pinned before it detaches, presumably so the take-off animation
        /// can start on the shoulder.
        /// </summary>
        internal static float Delay = 0.4f;
        // Вгору + вперед + убік; швидкість росте з часом.
        private const float FLIGHT = 1.5f;

        /// <summary>
        /// FLIGHT is used both as the starting speed and as the flight duration in seconds. Speed
        /// grows 6 units/s², so a full flight covers 1.5·1.5 + 3·1.5² = 9 units.
        /// </summary>
        void Update()
        {
            _t += Time.deltaTime;
            if (_t < Delay) return;

            if (!_off)
            {
                _off = true;
                // Removing the pin stops it from snapping the model back to the bone, and
                // unparenting with world position kept leaves it where it was.
                if (Pin != null) Destroy(Pin);
                transform.SetParent(null, true);
                // Forward dominates, with a climb and a small outward push; if Fwd and Side are
                // zero the direction is straight up.
                _dir = (Fwd * FLIGHT + Vector3.up * 0.9f + Side * 0.25f).normalized;
            }
            float fly = _t - Delay;
            float slow = FLIGHT + fly * 6f;
            transform.position += _dir * slow * Time.deltaTime;

            // After FLIGHT seconds of flight, the despawn effect plays at the current pose and the
            // model is destroyed.
            if (fly < FLIGHT) return;
            var raven = Shoulder.Template(Munin);
            if (raven != null && raven.m_despawnEffect != null)
                raven.m_despawnEffect.Create(transform.position, transform.rotation, null, 0.6f);
            Destroy(gameObject);
        }

        /// <summary>
        /// Once the pin is gone it no longer calls Life.Apply, so this keeps the raven's own update
        /// running during the flight.
        /// </summary>
        void LateUpdate()
        {
            if (_off && Life != null) Life.Apply();
        }
    }

    // Сидить на плечі гравця: стежить за кісткою в його моделі (анімація сама кладе
    // її туди, де грає), а не стоїть у світі.
    internal class ShoulderPin : MonoBehaviour
    {
        internal Player Player;
        internal Transform Bone;
        internal bool Munin;
        internal ShoulderLife Life;

        /// <summary>
        /// Start point of the arrival arc, set by Arrive.
        /// </summary>
        private Vector3 _from;
        internal static float FlyInSeconds = 1.1f;

        private float _hover;
        private float _hoverCheck;
        private bool _hoverWant;

        /// <summary>
        /// Does nothing for a null player or a non-positive FlyInSeconds, leaving _arriveStart at
        /// -1 so the raven appears in place.
        /// </summary>
        internal void Arrive()
        {
            if (Player == null || ShoulderPin.FlyInSeconds <= 0f) return;
            var fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
            var side = Vector3.Cross(Vector3.up, fwd) * (Munin ? -1f : 1f);
            // Starts 4 up, 3 behind and 2.5 to the side, to the right for Hugin and the left for
            // Munin; Cross(up, forward) gives the player's right.
            _from = Player.transform.position + Vector3.up * 4f - fwd * 3f + side * 2.5f;
            _arriveStart = Time.time;
        }

        /// <summary>
        /// Internal so that Make can place a new model once before Unity's first frame.
        /// </summary>
        internal void LateUpdate()
        {
            if (Player == null || Bone == null) return;
            long t0 = Perf.On ? Perf.Now : 0L;
            Place();
            if (Perf.On) Perf.Add(t0);
        }

        private void Place()
        {
            var player = Player.transform;
            var forward = Vector3.ProjectOnPlane(player.forward, Vector3.up);
            // When the player's forward is almost vertical there is no level facing, so the
            // previous pose is kept for that frame.
            if (forward.sqrMagnitude < 0.0001f) return;

            var face = Quaternion.LookRotation(forward.normalized, Vector3.up);
            // Нахил уздовж тіла; у Мунін (ліве плече) знак протилежний.
            float tilt = Munin ? Shoulder.MuninTilt : -Shoulder.HuginTilt;
            // Uses the player's level facing rather than the bone's rotation, so animation rolls
            // do not tip the raven; tilt turns it about its own length before the fixed rotation.
            transform.rotation = face * Quaternion.AngleAxis(tilt, Vector3.forward)
                * Quaternion.Euler(Shoulder.Rotation);
            Vector3 off = Munin ? new Vector3(-Shoulder.Offset.x, Shoulder.Offset.y, Shoulder.Offset.z) : Shoulder.Offset;
            transform.position = Bone.position + face * off;
            Hover(face);
            // Приліт: дуга згори-збоку до плеча, з поворотом у напрямку польоту.
            if (_arriveStart >= 0f)
            {
                // k runs from 0 to 1 over FlyInSeconds; reaching 1 ends the arrival for good.
                float k = (Time.time - _arriveStart) / FlyInSeconds;
                if (k >= 1f)
                    _arriveStart = -1f;
                else
                {
                    // Ease-out curve: k = 0.5 gives e = 0.75, so most of the distance is covered
                    // early. The extra lift sin(e·π)·0.6 peaks at 0.6 when e = 0.5.
                    float e = 1f - (1f - k) * (1f - k);
                    // The target is this frame's shoulder or hover spot, so the arc follows a
                    // moving player.
                    Vector3 target = transform.position;
                    Vector3 pos = Vector3.Lerp(_from, target, e) + Vector3.up * Mathf.Sin(e * Mathf.PI) * 0.6f;
                    var dir = Vector3.ProjectOnPlane(target - pos, Vector3.up);
                    // The raven faces its flight path only in the first 75% of the arrival and
                    // while more than 0.02 units away horizontally, then keeps the perched
                    // rotation.
                    if (dir.sqrMagnitude > 0.0004f && k < 0.75f)
                        transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up)
                            * Quaternion.Euler(Shoulder.Rotation);
                    transform.position = pos;
                    return;
                }
            }
            // Skipped during arrival because of the return above.
            if (Life != null) Life.Apply();
        }

        /// <summary>
        /// These values are read live each frame, so changes take effect on hovering models at
        /// once.
        /// </summary>
        internal static float HoverHeight = 0.35f;
        internal static float HoverSide = 0.6f;
        internal static float HoverSideTop = 0.85f;
        internal static float DriftUp = 0.12f;
        internal static float DriftSide = 0.06f;
        internal static float DriftHz = 0.35f;

        /// <summary>
        /// Blends the shoulder position already set this frame toward a spot above the head,
        /// weighted by _hover.
        /// </summary>
        private void Hover(Quaternion floor)
        {
            // Emote state is read from the ZDO at most four times a second.
            if (Time.time >= _hoverCheck)
            {
                _hoverCheck = Time.time + 0.25f;
                _hoverWant = Shoulder.Hovering(Player);
            }
            // Rises to full hover in 0.4 s but settles back over about 1.7 s.
            _hover = Mathf.MoveTowards(_hover, _hoverWant ? 1f : 0f,
                Time.deltaTime * (_hoverWant ? 2.5f : 0.6f));
            if (Life != null) Life.Hovering = _hover > 0.02f;
            if (_hover <= 0f) return;

            // Над головою гравця; більша ворона відходить далі вбік.
            float head = Player.transform.position.y + 1.55f * Player.transform.localScale.y;
            // Without Life the raven is treated as full size, giving the widest side offset.
            var model = Life != null ? Shoulder.SizeFor(Life.Level) : 1f;
            var side = Mathf.Lerp(HoverSide, HoverSideTop,
                Mathf.InverseLerp(Mathf.Clamp(Shoulder.SmallestShare, 0.1f, 1f), 1f, model));
            var right = floor * new Vector3(Munin ? -side : side, 0f, -0.05f);
            // A small 0.04 bob; Munin's phase offset keeps the two ravens from bobbing in step.
            float bob = Mathf.Sin(Time.time * ShoulderLife.HoverHz * Mathf.PI * 2f + (Munin ? 1.3f : 0f)) * 0.04f;
            float phase = Munin ? 2.1f : 0f;
            // Two sines at non-integer frequency ratios make the drift repeat slowly, and the
            // per-raven phase separates Hugin from Munin.
            float drift = Mathf.Sin(Time.time * DriftHz * Mathf.PI * 2f + phase) * DriftUp
                + Mathf.Sin(Time.time * DriftHz * 1.73f * Mathf.PI * 2f + phase * 1.7f) * DriftUp * 0.4f;
            Vector3 drSide = floor * new Vector3(
                Mathf.Sin(Time.time * DriftHz * 0.61f * Mathf.PI * 2f + phase) * DriftSide, 0f,
                Mathf.Sin(Time.time * DriftHz * 0.83f * Mathf.PI * 2f + phase * 0.5f) * DriftSide);
            var target = new Vector3(Player.transform.position.x, head + HoverHeight + bob + drift, Player.transform.position.z)
                + right + drSide;
            // Smoothstep of _hover, so the move toward and away from the head eases at both ends.
            float t = _hover * _hover * (3f - 2f * _hover);
            transform.position = Vector3.Lerp(transform.position, target, t);
        }
        /// <summary>
        /// -1 means no arrival in progress.
        /// </summary>
        private float _arriveStart = -1f;

    }
}
