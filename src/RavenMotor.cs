/*
 * Flies one raven: while she is airborne, a motor wraps a FlightBody, blends the aim across plan
 * changes, adds a template-mix bob and an obstacle and ground push, then hands the result to the
 * body each frame. Launch creates or renews the body, then Steer (or Drive) and Finish run each
 * frame. Airborne lapses once no Launch, Steer or Drive call has touched the motor for more than
 * three frames. A static Version counter links the motors to the text-file tuning: ToBuilt and
 * Load bump it, and each motor rebuilds its cached style when it sees a new value. Harmony hooks
 * at the end report a finished raid, a destroyed spawn area, a timed parry and a consumed mead to
 * Power and HuginChores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    internal sealed class RavenMotor
    {
        internal string Plan = "";
        private readonly Transform _t;
        private readonly ShoulderLife _life;
        private readonly bool _munin;
        private readonly Player _owner;
        internal FlightBody Body;
        /// <summary>
        /// Starts at -100 so Airborne is false before any call, even on the first frames:
        /// frameCount minus -100 is already more than 3.
        /// </summary>
        private int _lastFrame = -100;
        private UnityEngine.Vector3 _aimShown;
        private UnityEngine.Vector3 _blendFrom;
        /// <summary>
        /// Negative means no plan blend is running; otherwise the _clock time at which the last
        /// plan change began.
        /// </summary>
        private float _blendAt = -1f;
        private bool _aimSet;
        /// <summary>
        /// Lowest height the aim may take, refreshed by each probe in Avoid; float.MinValue means
        /// no lift is applied before the first probe.
        /// </summary>
        private float _aimFloor = float.MinValue;
        /// <summary>
        /// Advances only by the dt handed to Steer and Drive, so plan blends follow the caller's
        /// time step.
        /// </summary>
        private float _clock;
        private float _wavePh;
        // The push being carried, and what it is aiming at — the answer is cached, so a hundred
        // steers a second cast a few rays a few times a second, not sixty times each.
        private UnityEngine.Vector3 _push;
        private UnityEngine.Vector3 _pushWant;
        private float _probeAt;
        internal float Flare;
        private FlightStyle _style;
        private float _nextPick;
        private readonly FlightStyle _eff = new FlightStyle();
        /// <summary>
        /// Set to -2 at launch and landing, so the next Direct compares the current situation
        /// against this marker and not against the previous flight's.
        /// </summary>
        private int _sit = -2;
        private int _styleVer = -1;
        private int _styleLevel = -1;
        /// <summary>
        /// Zero means the layer mask has not been built yet; Mask fills it on first use.
        /// </summary>
        private static int _mask;
        /// <summary>
        /// Built-in tuning defaults; ToBuilt copies them back into the statics below.
        /// </summary>
        private const float BuiltBlend = 0.6f, BuiltSpread = 0.08f, BuiltNerves = 0.35f,
                            BuiltLook = 0.6f, BuiltPush = 4f, BuiltClear = 1.5f;
        /// <summary>
        /// Bumped by ToBuilt and Load; each motor compares it with its _styleVer to know when its
        /// cached style is out of date.
        /// </summary>
        internal static int Version;
        internal static float BlendSeconds = BuiltBlend;
        internal static float Spread = BuiltSpread;
        internal static float NervesWeight = BuiltNerves;
        internal static bool AvoidOn = true;
        internal static float LookAhead = BuiltLook;
        internal static float PushStrength = BuiltPush;
        internal static float GroundClear = BuiltClear;
        /// <summary>
        /// Within this distance of her own player, avoidance is switched off (compared squared: 3
        /// gives 9).
        /// </summary>
        internal static float OwnerQuiet = 3f;
        /// <summary>
        /// Birds of another player farther than this from the local player skip the avoidance ray
        /// casts.
        /// </summary>
        internal static float FarProbe = 60f;
        private RavenMotor(Transform t, ShoulderLife life, bool munin, Player owner)
        { _t = t; _life = life; _munin = munin; _owner = owner; }

        // One motor per bird — a model has exactly one ShoulderLife.
        internal static RavenMotor Of(GameObject model, bool munin, Player owner)
        {
            // Without a model there is no motor to return.
            if (model == null) return null;
            var l = model.GetComponent<ShoulderLife>();
            // A model without ShoulderLife gets a new motor on every call, since there is no
            // component to keep it on.
            if (l == null) return new RavenMotor(model.transform, null, munin, owner);
            // The motor is stored on the component so later calls return the same one; Munin and
            // the player come from the component, and the owner argument is only a fallback.
            if (l.Motor == null) l.Motor = new RavenMotor(model.transform, l, l.Munin,
                l.Player != null ? l.Player : owner);
            return l.Motor;
        }

        // Wings for a pass that was not already going; otherwise a new leg. Returns whether a
        // pass was actually starting (the caller's point of entering that mode).
        internal bool Launch(Vector3 vel, string plan, float accelMul)
        {
            // A stale body (no call for more than three frames) counts as not airborne, so it is
            // replaced by a new FlightBody starting from vel.
            bool entering = !Airborne;
            if (entering) { Body = new FlightBody(_t, _life, _munin, vel); _pushWant = _push = Vector3.zero;
                 Flare = 0f; _aimSet = false; _sit = -2; }
            else Body.NewLeg();
            // Style() returns the cached style unless Version or the bird's level changed.
            Body.Style = Style(); Body.AccelMul = accelMul; SetPlan(plan);
            _lastFrame = Time.frameCount;
            return entering;
        }
        internal void Grounded()
        { Body = null; Plan = ""; Flare = 0f;
          _aimSet = false; _blendAt = -1f; _pushWant = _push = Vector3.zero; _sit = -2; if (_life != null) _life.Mix.Clear(); }

        internal void SetPlan(string plan)
        {
            // An unchanged plan returns here, so repeating a plan every frame never restarts the
            // blend.
            if (plan == Plan) return;
            Plan = plan ?? "";
            // No aim has been shown since launch, so the first leg snaps to its aim with no blend.
            if (!_aimSet) return;
            _blendFrom = _aimShown; _blendAt = _clock;
        }

        // The flight's style — held rather than re-read every frame, and rebuilt when the tuning
        // version or the bird's level changes.
        private FlightStyle Style()
        {
            var lv = _life != null ? _life.Level : 1;
            if (_style != null && _styleVer == Version && _styleLevel == lv) return _style;
            var seed = _munin ? 7 : 3;
            // The 64-bit id is folded with XOR of its high and low halves, then times 31 plus the
            // base seed, wrapping on overflow. Example: id 5 gives 5, and 5*31+3 = 158 for Hugin.
            // If the call throws, the seed stays 7 or 3.
            try { if (_owner != null) { var id = _owner.GetPlayerID(); seed = unchecked((int)(id ^ (id >> 32))) * 31 + seed; } }
            catch {}
            _style = RavenFlight.Personal(_munin, seed, _life != null ? _life.Nerves : 1f);
            _styleVer = Version; _styleLevel = lv;
            return _style;
        }

        /// <summary>
        /// Example: last touched on frame 100, still airborne on frame 103, not on frame 104.
        /// </summary>
        internal bool Airborne { get { return Body != null && !(Time.frameCount - _lastFrame > 3); } }
        internal float Avoiding { get { return _push.magnitude; } }
        internal FlightStyle StyleNow { get { return Style(); } }
        internal Vector3 Aim { get { return _aimShown; } }

        // One stroke on the body. Returns the distance to the *true* aim — the blend settles
        // onto it, so arrivals measure the aim itself, never the blend's own settle tail.
        internal float Steer(Vector3 aim, float speed, bool arrive, float sharp, float dt, Vector3 carry, float avoid)
        {
            // The frame stamp is taken even with no body.
            _lastFrame = Time.frameCount; _clock += dt;
            if (Body == null) return 0f;
            // A debug swap may have replaced the table since this body was set up — the style is
            // only re-read per leg, so a slider dragged mid-leg would never be felt; re-read here.
            if (_styleVer != Version) Style();
            // Direct runs before Effective so this frame's template request is made before the mix
            // values are read.
            Direct();
            Body.Style = Effective();
            var shown = aim; float k;
            if (_blendAt >= 0f)
            {
                // k is the fraction of the blend time gone; the 0.05 floor avoids dividing by zero
                // when BlendSeconds is zero.
                k = (_clock - _blendAt) / Mathf.Max(0.05f, BlendSeconds);
                // Past the end the blend stops and the true aim is shown from now on. Otherwise
                // the smoothstep 3k²−2k³ eases both ends: with BlendSeconds 0.6, 0.15 s in gives k
                // 0.25 → 0.156, and 0.3 s in gives k 0.5 → 0.5.
                if (k >= 1f) _blendAt = -1f;
                else { k = k * k * (3f - 2f * k); shown = Vector3.Lerp(_blendFrom, aim, k); }
            }
            // The aim is recorded before the bob and avoidance offsets are added, and it is what a
            // later SetPlan blends from.
            _aimShown = shown; _aimSet = true;
            if (_owner != null) {
                var d = _t.position - _owner.transform.position;
                if (d.sqrMagnitude < OwnerQuiet * OwnerQuiet) avoid = 0f;
            }
            var local = Player.m_localPlayer;
            if (avoid > 0f && _owner != null && local != null && !ReferenceEquals(_owner, local)
                && (_t.position - local.transform.position).sqrMagnitude > FarProbe * FarProbe) avoid = 0f;
            // On the final approach the push is dropped at once; with weight zero, Avoid then
            // returns only that zero push and no lift.
            if (Body.Final) { avoid = 0f; _push = Vector3.zero; }
            else
            {
                var mix = _life != null ? _life.Mix : null;
                var wave = mix != null ? mix.Wave : 0f;
                if (wave > 0.01f)
                {
                    // The phase is counted in cycles; Munin's 0.27-cycle offset keeps the two
                    // birds from bobbing in step. wave is the bob's height in units.
                    _wavePh += dt * mix.WaveHz;
                    shown += Vector3.up * Mathf.Sin((_wavePh + (_munin ? 0.27f : 0f)) * Mathf.PI * 2f) * wave;
                }
            }
            // Avoidance is probed around the bobbed aim, so the floor lift also covers the bob's
            // low point.
            shown += Avoid(shown, avoid, dt);
            Body.Toward(shown, speed, arrive, sharp, dt, carry);
            // Measured against the true aim, not the blended, bobbed or pushed one.
            return Vector3.Distance(_t.position, aim);
        }

        /// <summary>
        /// Places the bird directly, for scripted movement, keeping the body alive.
        /// </summary>
        internal void Drive(Vector3 pos, Quaternion look, float dt)
        {
            _lastFrame = Time.frameCount; _clock += dt;
            if (Body == null) return;
            // Velocity comes from this frame's displacement, so steering that resumes later starts
            // at the speed she was moving; a zero dt keeps the old value.
            if (dt > 0f) Body.Vel = (pos - _t.position) / dt;
            _t.position = pos; _t.rotation = look * Quaternion.Euler(Shoulder.Rotation);
            // The shown aim jumps to where she was placed and any blend is cancelled, so a later
            // plan change blends from here.
            _aimShown = pos; _aimSet = true; _blendAt = -1f;
            Body.Synced();
            Body.Wings(dt, 0f);                   // wings blend down to 0
        }

        internal void Finish(float dt, float flareWant)
        {
            if (Body == null) return;
            // Flare moves at 3 per second: 0 to 1 takes a third of a second.
            Flare = Mathf.MoveTowards(Flare, flareWant, dt * 3f);
            Body.Face(dt, Flare);
            Body.Wings(dt, Flare);
        }

        internal bool Home(Vector3 seat, Player owner, float speed, float dt,
                           bool wave, float seed, bool hasPre, Vector3 pre)
        {
            // An arrival already under way keeps "приліт"; anything else becomes "додому", and
            // SetPlan only blends when that is a change.
            var plan = Plan == "приліт" ? "приліт" : "додому";
            SetPlan(plan);
            if (Body == null) return true;                         // caller had no body — settled
            var gap = Vector3.Distance(_t.position, seat);
            // The pre point is used until the final stage; coming within 0.35 of it marks the body
            // final, and from then on the seat aim plus FlyFix is used.
            var aim = hasPre && !Body.Final ? pre : Body.HomeAim(seat, owner);
            if (hasPre && !Body.Final && Vector3.Distance(_t.position, pre) < 0.35f) Body.MarkFinal();
            if (Body.Final) aim += RavenFlight.FlyFix(gap, owner);
            else if (wave) aim += Body.Wave(gap, seed);
            // Only the local player's birds report through RavenFlight.Note.
            if (owner != null && ReferenceEquals(owner, Player.m_localPlayer))
                RavenFlight.Note(_munin, gap, Body.Speed, Body.Final);
            var room = Vector3.Distance(_t.position, aim);
            // Flare rises as the room shrinks: with FlareDistance 2, a room of 0.5 wants 1 − 0.25
            // = 0.75; at FlareDistance or farther it wants 0.
            var flareWant = Body.Final ? Mathf.Clamp01(1f - room / Mathf.Max(0.5f, RavenFlight.FlareDistance)) : 0f;
            var vel = owner != null ? owner.GetVelocity() : Vector3.zero;
            if (owner != null)
            {
                var r = Vector3.Distance(_t.position, owner.transform.position);
                if (Body.Final || r < RavenFlight.TurnFrom)
                    Body.FaceHint(owner.transform.forward, 1f - Mathf.Min(room, r) / RavenFlight.TurnFrom);
            }
            // The owner's velocity is the carry, so she keeps pace with a moving player; within 4
            // units on the final approach the sharpness is 2.
            var got = Steer(aim, speed, true, Body.Final && room < 4f ? 2f : 0f, dt, vel, 1f);
            Finish(dt, flareWant);
            // Landing is judged on the distance to the true aim and on the owner's velocity.
            return Body.CanLand(got, vel);
        }

        // The flight template the mix should be heading for: a forced one (preview or debug
        // name) while seated in a situation, else a pick per situation, re-rolled now and then.
        private void Direct()
        {
            var mix = _life != null ? _life.Mix : null;
            if (mix == null) return;
            // A forced template only takes hold when SitOf reports a situation (0 or more); the
            // debug name applies only to the local player's birds.
            FlightTemplate force = Plan == "перегляд" ? FlightTemplates.PreviewForce : null;
            if (force == null && FlightTemplates.ForceName.Length > 0 && _owner != null && ReferenceEquals(_owner, Player.m_localPlayer))
                force = FlightTemplates.Find(FlightTemplates.ForceName);
            var sit = FlightTemplates.SitOf(this);
            if (force != null && sit >= 0) { mix.Request(force); _sit = sit; return; }
            // A change of situation always gets a fresh pick and a new timer of SwitchMin to
            // SwitchMax seconds.
            if (sit != _sit)
            {
                _sit = sit;
                mix.Request(FlightTemplates.Pick(sit, _munin, null));
                _nextPick = Time.time + UnityEngine.Random.Range(FlightTemplates.SwitchMin, FlightTemplates.SwitchMax);
                return;
            }
            if (sit < 0 || Time.time < _nextPick) return;
            _nextPick = Time.time + UnityEngine.Random.Range(FlightTemplates.SwitchMin, FlightTemplates.SwitchMax);
            // Each time the timer runs out it is reset, and with KeepChance 0.35 about 65% of
            // rerolls request a new pick, passed the currently wanted template.
            if (UnityEngine.Random.value < FlightTemplates.KeepChance) return;
            mix.Request(FlightTemplates.Pick(sit, _munin, mix.Wanted));
        }

        // The personal style scaled by the active template mix.
        private FlightStyle Effective()
        {
            // Returns the same reused _eff on each call, overwritten in place, so Body.Style and
            // this motor share one object.
            var s = _style ?? Style();
            var mix = _life != null ? _life.Mix : null;
            if (mix == null || !mix.Active) return s;
            var sp = mix.Speed;
            _eff.Cruise = s.Cruise * sp;
            _eff.Top = s.Top * sp;
            // Acceleration follows only half the speed change: a mix speed of 1.4 scales it by
            // 1.2.
            _eff.Accel = s.Accel * Mathf.Lerp(1f, sp, 0.5f);
            _eff.Turn = s.Turn * mix.Turn;
            _eff.Bank = s.Bank * mix.Bank;
            // Glide is kept within 0..1 after scaling.
            _eff.Glide = Mathf.Clamp01(s.Glide * mix.Glide);
            _eff.Beat = s.Beat * mix.Beat;
            return _eff;
        }

        // ---- her body's own avoidance ----

        private static int Mask { get {
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");
            return _mask;
        } }

        private Vector3 Avoid(Vector3 aim, float weight, float dt)
        {
            // With avoidance off or weight near zero, the push fades at 6 units per second and no
            // floor lift is added.
            if (!AvoidOn || weight <= 0.001f) { _push = Vector3.MoveTowards(_push, Vector3.zero, dt * 6f); return _push; }
            if (Time.time >= _probeAt)
            {
                // Probes run at most every 0.12 s; between probes only the smoothing below runs
                // toward the cached want.
                _probeAt = Time.time + 0.12f;
                _pushWant = Vector3.zero;
                var p = _t.position; var vel = Body.Vel; var sp = vel.magnitude;
                // Below 1 unit per second her velocity is too small to point along, so the
                // direction to the aim is used.
                var dir = sp > 1f ? vel / sp : (aim - p).normalized;    // nose-on: where she is actually going
                // Look-ahead scales with speed but stays within 1.5 to 8: at speed 5 with
                // LookAhead 0.6 it reaches 3.
                var range = Mathf.Clamp(sp * LookAhead, 1.5f, 8f);
                RaycastHit hit;
                // The length check rules out a zero direction when she already sits on the aim.
                if (dir.sqrMagnitude > 0.5f && Physics.SphereCast(p, 0.25f, dir, out hit, range, Mask, QueryTriggerInteraction.Ignore))
                {
                    // near is 1 for a hit at her position and 0 at the end of the range.
                    var near = 1f - hit.distance / range;
                    // Only the part of the surface normal across her path steers her, so a wall
                    // hit head-on gives almost nothing and falls back to straight up.
                    var away = Vector3.ProjectOnPlane(hit.normal, dir);
                    if (away.sqrMagnitude < 0.01f) away = Vector3.up;
                    // A fixed upward part is blended in before scaling. Example: PushStrength 4
                    // and a hit halfway along the range give a push of 2.
                    _pushWant += (away.normalized + Vector3.up * 0.6f).normalized * PushStrength * near;
                }
                var g = Floor(p);
                // Too close to the floor, she is pushed up 2 per unit of shortfall, capped at
                // PushStrength: 0.5 too low gives 1.
                if (p.y < g + GroundClear) _pushWant += Vector3.up * Mathf.Min(PushStrength, (g + GroundClear - p.y) * 2f);
                _aimFloor = Floor(aim) + GroundClear;
            }
            // The push eases toward the weighted want at a rate of dt*5 per frame, so a new probe
            // never jerks her.
            _push = Vector3.Lerp(_push, _pushWant * weight, Mathf.Clamp01(dt * 5f));
            // An aim below its floor is raised exactly to it at weight 1.
            var lift = aim.y < _aimFloor ? Vector3.up * (_aimFloor - aim.y) * weight : Vector3.zero;
            return _push + lift;
        }

        // The generated heightmap (never below the water level), where the zone system is
        // available, and whatever is built or carved beneath.
        private static float Floor(Vector3 p)
        {
            // float.MinValue is left when neither the zone system nor the ray finds ground.
            var groundH = float.MinValue;
            // Any exception from the zone system is swallowed and leaves the ray as the only
            // source.
            try { if (ZoneSystem.instance != null) groundH = Mathf.Max(ZoneSystem.instance.GetGroundHeight(p), ZoneSystem.instance.m_waterLevel); } catch {}
            RaycastHit hit;
            // The ray starts 0.5 above her and reaches GroundClear + 3 down, so it misses surfaces
            // more than GroundClear + 2.5 below her.
            if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out hit, GroundClear + 3f, Mask, QueryTriggerInteraction.Ignore))
                groundH = Mathf.Max(groundH, hit.point.y);
            return groundH;
        }

        // -------------------------------- the instrument ----------------------------------

        internal static string FilePath { get { return Path.Combine(Path.Combine(Paths.ConfigPath, "RavenWatch"), "flight.txt"); } }
        // The built-in flight, snapshotted before anyone dials it.
        private static readonly FlightStyle HuginBuilt = Copy(RavenFlight.Hugin);
        private static readonly FlightStyle MuninBuilt = Copy(RavenFlight.Munin);
        // A static constructor of its own takes that snapshot before Load runs: the start calls
        // Load first, and it writes into RavenFlight before touching a field of this class.
        static RavenMotor() { }
        private static FlightStyle Copy(FlightStyle s) { return new FlightStyle {
            Cruise = s.Cruise, Top = s.Top, Accel = s.Accel, Turn = s.Turn, Bank = s.Bank,
            Glide = s.Glide, Beat = s.Beat }; }
        /// <summary>
        /// Writes into the existing instance instead of replacing it, so every holder of
        /// RavenFlight.Hugin or Munin sees the new values.
        /// </summary>
        private static void Put(FlightStyle to, FlightStyle from)
        { to.Cruise = from.Cruise; to.Top = from.Top; to.Accel = from.Accel; to.Turn = from.Turn;
          to.Bank = from.Bank; to.Glide = from.Glide; to.Beat = from.Beat; }

        /// <summary>
        /// Restores every value Save writes, then bumps Version so each motor rebuilds its style on
        /// its next Steer.
        /// </summary>
        internal static void ToBuilt()
        {
            Put(RavenFlight.Hugin, HuginBuilt); Put(RavenFlight.Munin, MuninBuilt);
            BlendSeconds = BuiltBlend; Spread = BuiltSpread; NervesWeight = BuiltNerves;
            AvoidOn = true; LookAhead = BuiltLook; PushStrength = BuiltPush; GroundClear = BuiltClear;
            FlightBody.LaunchSeconds = 1.2f;
            FlightTemplates.On = true; FlightTemplates.SwitchMin = 3f; FlightTemplates.SwitchMax = 8f;
            FlightTemplates.KeepChance = 0.35f; FlightTemplates.NoneWeight = 1f;
            FlightTemplates.BlendSeconds = 0.8f;
            ShoulderPin.FlyInUp = 5f; ShoulderPin.FlyInBack = 4f;
            ShoulderPin.FlyInSide = 3f; ShoulderPin.FlyInSpeed = 7f;
            ShoulderPin.ArriveWake = 0.3f; ShoulderPin.FlyInSeconds = 1.6f;
            Version++;
        }

        internal static void Save()
        {
            // Invariant culture and at most three decimals: 0.6 is written as "0.6", and 1.23456
            // as "1.235", so a reload can differ from the live value in the fourth decimal.
            var inv = CultureInfo.InvariantCulture;
            var lines = new List<string> { "# RavenWatch: the ravens' flight (test window, tab «Політ»). Delete the file for the built-in values." };
            foreach (var munin in new[] { false, true })
            {
                var s = RavenFlight.For(munin);
                var pre = munin ? "munin." : "hugin.";
                lines.Add(pre + "cruise=" + s.Cruise.ToString("0.###", inv));
                lines.Add(pre + "top=" + s.Top.ToString("0.###", inv));
                lines.Add(pre + "accel=" + s.Accel.ToString("0.###", inv));
                lines.Add(pre + "turn=" + s.Turn.ToString("0.###", inv));
                lines.Add(pre + "bank=" + s.Bank.ToString("0.###", inv));
                lines.Add(pre + "glide=" + s.Glide.ToString("0.###", inv));
                lines.Add(pre + "beat=" + s.Beat.ToString("0.###", inv));
            }
            lines.Add("blend=" + BlendSeconds.ToString("0.###", inv));
            lines.Add("spread=" + Spread.ToString("0.###", inv));
            lines.Add("nerves=" + NervesWeight.ToString("0.###", inv));
            lines.Add("launch=" + FlightBody.LaunchSeconds.ToString("0.###", inv));
            lines.Add("avoid=" + (AvoidOn ? "1" : "0"));
            lines.Add("look=" + LookAhead.ToString("0.###", inv));
            lines.Add("push=" + PushStrength.ToString("0.###", inv));
            lines.Add("clear=" + GroundClear.ToString("0.###", inv));
            lines.Add("flyin.up=" + ShoulderPin.FlyInUp.ToString("0.###", inv));
            lines.Add("flyin.back=" + ShoulderPin.FlyInBack.ToString("0.###", inv));
            lines.Add("flyin.side=" + ShoulderPin.FlyInSide.ToString("0.###", inv));
            lines.Add("flyin.speed=" + ShoulderPin.FlyInSpeed.ToString("0.###", inv));
            lines.Add("tpl.on=" + (FlightTemplates.On ? "1" : "0"));
            lines.Add("tpl.min=" + FlightTemplates.SwitchMin.ToString("0.###", inv));
            lines.Add("tpl.max=" + FlightTemplates.SwitchMax.ToString("0.###", inv));
            lines.Add("tpl.keep=" + FlightTemplates.KeepChance.ToString("0.###", inv));
            lines.Add("tpl.none=" + FlightTemplates.NoneWeight.ToString("0.###", inv));
            lines.Add("tpl.blend=" + FlightTemplates.BlendSeconds.ToString("0.###", inv));
            lines.Add("flyin.wake=" + ShoulderPin.ArriveWake.ToString("0.###", inv));
            lines.Add("flyin.pace=" + ShoulderPin.FlyInSeconds.ToString("0.###", inv));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines.ToArray());
            // The log skips the header line, which is always the first one.
            if (Plugin.Instance != null) Plugin.Instance.Log("Raven flight tuning saved: " + string.Join(" ", lines.GetRange(1, lines.Count - 1).ToArray()));
        }

        internal static void Load()
        {
            try
            {
                // Without a file, nothing changes and Version is not bumped.
                if (!File.Exists(FilePath)) return;
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    var line = raw.Trim();
                    // Blank lines and lines starting with # are skipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    var eq = line.IndexOf('=');
                    // A line needs a non-empty key before its first '='; keys are matched in lower
                    // case.
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    float v;
                    // A value that does not parse as a float drops only that line.
                    if (!float.TryParse(line.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) continue;
                    var side = key.StartsWith("munin.") ? RavenFlight.Munin : key.StartsWith("hugin.") ? RavenFlight.Hugin : null;
                    // Both "munin." and "hugin." are 6 characters long, so one Substring strips
                    // either. Unknown keys fall through both switches and are ignored.
                    var name = side != null ? key.Substring(6) : key;
                    if (side != null) switch (name) {
                        case "cruise": side.Cruise = v; break; case "top": side.Top = v; break;
                        case "accel": side.Accel = v; break; case "turn": side.Turn = v; break;
                        case "bank": side.Bank = v; break; case "glide": side.Glide = v; break;
                        case "beat": side.Beat = v; break;
                    } else switch (name) {
                        case "blend": BlendSeconds = v; break; case "spread": Spread = v; break;
                        case "nerves": NervesWeight = v; break; case "launch": FlightBody.LaunchSeconds = v; break;
                        // Switches are stored as numbers: anything above 0.5 counts as on.
                        case "avoid": AvoidOn = v > 0.5f; break; case "look": LookAhead = v; break;
                        case "push": PushStrength = v; break; case "clear": GroundClear = v; break;
                        case "flyin.up": ShoulderPin.FlyInUp = v; break; case "flyin.back": ShoulderPin.FlyInBack = v; break;
                        case "flyin.side": ShoulderPin.FlyInSide = v; break; case "tpl.on": FlightTemplates.On = v > 0.5f; break;
                        case "tpl.min": FlightTemplates.SwitchMin = v; break; case "tpl.max": FlightTemplates.SwitchMax = v; break;
                        case "tpl.keep": FlightTemplates.KeepChance = v; break; case "tpl.none": FlightTemplates.NoneWeight = v; break;
                        case "tpl.blend": FlightTemplates.BlendSeconds = v; break; case "flyin.speed": ShoulderPin.FlyInSpeed = v; break;
                        case "flyin.wake": ShoulderPin.ArriveWake = v; break; case "flyin.pace": ShoulderPin.FlyInSeconds = v; break;
                    }
                }
                // Runs only after the whole file is read; if reading throws, the values already
                // applied stay but Version is not bumped.
                Version++;
                if (Plugin.Instance != null) Plugin.Instance.Log("Raven flight tuning loaded from flight.txt");
            }
            catch (Exception e) { if (Plugin.Instance != null) Plugin.Instance.Log("Raven flight tuning unreadable: " + e.Message); }
        }
    }

    // A raid the player stayed inside until it ended, alive and for at least a minute → one mark.
    internal static class MuninDeeds
    {
        /// <summary>
        /// Both members are looked up by reflection; if the field is missing, Tick does nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ActiveEvent = AccessTools.Field(typeof(RandEventSystem), "m_activeEvent");
        private static readonly System.Reflection.MethodInfo InsideArea = AccessTools.Method(typeof(RandEventSystem), "IsInsideRandomEventArea");
        /// <summary>
        /// The event being followed and the time the player was first seen inside it; null when no
        /// raid is being followed.
        /// </summary>
        private static object _raid;
        private static float _raidSince;
        internal static void Tick(Player p)
        {
            if (p == null || RandEventSystem.instance == null || ActiveEvent == null) return;
            var ev = ActiveEvent.GetValue(RandEventSystem.instance) as RandomEvent;
            // A dead player counts as outside, so dying drops the raid through the last branch.
            var inside = ev != null && !p.IsDead() && Inside(ev, p.transform.position);
            if (ev != null && inside)
            { if (!ReferenceEquals(_raid, ev)) { _raid = ev; _raidSince = Time.time; } return; }
            if (ev == null && _raid != null)
            {
                // The mark needs the event gone while followed, the player alive, and at least 60
                // s since entering.
                if (!p.IsDead() && Time.time - _raidSince >= 60f) Power.OnRaid();
                _raid = null;
                return;
            }
            // Leaving drops the raid, so coming back starts the minute again.
            if (ev != null && !inside) _raid = null;        // walked away with it still running
        }
        private static bool Inside(RandomEvent ev, Vector3 at)
        {
            try {
                if (InsideArea != null) { var ps = InsideArea.GetParameters();
                    // The game's own area test is used when it takes two parameters, called
                    // statically or on the instance as it is declared.
                    if (ps.Length == 2) return (bool)InsideArea.Invoke(InsideArea.IsStatic ? null : RandEventSystem.instance, new object[] { ev, at }); }
            } catch {}
            // Fallback after a missing method or any failure: within 96 units of the event's
            // position.
            return Vector3.Distance(at, ev.m_pos) < 96f;
        }
    }

    // ---- the spawn area's own work announced ----
    // A spawn area destroyed by the local player, or by no attacker close to him → the player's mark.
    [HarmonyPatch]
    internal static class NestDestroyedPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // Picks Destructible's own Destroy that takes a single HitData, leaving overloads and
            // inherited ones aside.
            foreach (var m in typeof(Destructible).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                if (m.Name == "Destroy" && m.DeclaringType == typeof(Destructible) && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(HitData))
                    return m;
            return null;
        }
        /// <summary>
        /// Without that method the patch is skipped and not applied.
        /// </summary>
        private static bool Prepare() { return TargetMethod() != null; }
        private static void Prefix(Destructible __instance, HitData hit)
        {
            var local = Player.m_localPlayer;
            // As a prefix it runs before the object goes, while the SpawnArea component can still
            // be read.
            if (local == null || __instance == null || __instance.GetComponent<SpawnArea>() == null) return;
            var atk = hit != null ? hit.GetAttacker() : null;
            // The mark goes to hits by the local player, or to destruction with no attacker within
            // 15 units of him.
            if (atk == local || (atk == null && Vector3.Distance(local.transform.position, __instance.transform.position) < 15f))
                Power.OnNest();
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class ParryPatch
    {
        private static readonly System.Reflection.FieldInfo BlockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        private static readonly System.Reflection.MethodInfo Blocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
        /// <summary>
        /// The blocker and block timer are read before BlockAttack runs, as the original method
        /// found them.
        /// </summary>
        private static void Prefix(Humanoid __instance, out bool __state)
        {
            __state = false;
            if (__instance != Player.m_localPlayer || BlockTimer == null || Blocker == null) return;
            var bl = Blocker.Invoke(__instance, null) as ItemDrop.ItemData;
            var t = (float)BlockTimer.GetValue(__instance);
            // A parry needs a blocker with a timed-block bonus above 1 and a raised block (timer
            // not -1) for under 0.25 s.
            __state = bl != null && bl.m_shared.m_timedBlockBonus > 1f && t != -1f && t < 0.25f;
        }
        private static void Postfix(Character attacker, bool __result, bool __state)
        {
            // Counted only when the block succeeded against a non-player attacker.
            if (__state && __result && attacker != null && !(attacker is Player)) HuginChores.OnParry();
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class MeadPatch
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only successful consumption by the local player counts.
            if (__result && __instance == Player.m_localPlayer && item != null && item.m_dropPrefab != null
                && item.m_dropPrefab.name.StartsWith("Mead"))
                HuginChores.OnMead();           // prefab NAME, not the translated item name
        }
    }
}
