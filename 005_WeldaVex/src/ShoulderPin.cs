/*
 * Places one raven on the player's shoulder each LateUpdate and decides whether the shoulder pose
 * stands or flight takes over. Place computes the seat from the player's bone, smoothed yaw and
 * lift, then lets AirStep fly the bird (hovering, outings or returning home), and otherwise runs,
 * in order, the landing, the settle blend and the fly-in arrival, before handing the pose to
 * ShoulderLife.Apply. Arrive, LandFrom and SettleFrom only set state, and the next Place applies
 * it. AnimDirector Take and Release calls bracket each phase, and Yield clears all flight, landing
 * and arrival state when called.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex;

/// <summary>
/// One raven shoulder. Every frame it places itself over the player's bone,
/// at that bird's own seat, and either flies free or hands the pose to
/// ShoulderLife. It runs in LateUpdate, so its placement comes after every
/// Update has been applied.
/// </summary>
internal class ShoulderPin : MonoBehaviour, IRavenUser
{
    /// <summary>
    /// Values of _airMode; 0 means the bird is on or heading to its seat with no free flight.
    /// </summary>
    private const int AirHover = 2;
    private const int AirOut = 3;
    /// <summary>
    /// Codes compared with Outing.Of's result; any other non-zero code makes the bird circle.
    /// </summary>
    private const int OutAlong = 1;
    private const int OutScouting = 6;

    /// <summary>
    /// Set by Arrive and cleared by Yield, or by the Arriving getter once no wait, arrival or
    /// landing remains.
    /// </summary>
    private bool _arrival;
    internal Player Player;
    internal Transform Bone;
    internal bool Munin;
    internal ShoulderLife Life;

    /// <summary>Where the fly-in starts.</summary>
    private UnityEngine.Vector3 _from;

    /// <summary>The seat as placed this frame, before any nudge or flight.</summary>
    internal UnityEngine.Vector3 SeatNow;

    /// <summary>The last time the bird was flying, arriving or landing.</summary>
    internal float CalmSince;

	/// <summary>
	/// Only checked for zero or below, which turns arrivals off; the actual flight length is drawn
	/// at random in Arrive.
	/// </summary>
	internal static float FlyInSeconds = 1.6f;
    internal static float FlyInUp = 5f;
    internal static float FlyInBack = 4f;
    internal static float FlyInSide = 3f;
    /// <summary>How far through the flight the arrival is handed to the landing.</summary>
    internal static float ArriveHandover = 0.6f;

    /// <summary>
    /// Start times of -1 mean that phase is not running.
    /// </summary>
    private float _arriveStart = -1f, _settleStart = -1f, _arriveLen = 1.6f, _arriveArc = 0.6f;
    /// <summary>
    /// True from Arrive until the delayed start time is reached, while the bird sits hidden at
    /// _from.
    /// </summary>
    private bool _arriveWaiting;
    /// <summary>
    /// Renderers this pin turned off, so only those are turned back on.
    /// </summary>
    private List<Renderer> _hidden;

    /// <summary>One list, reused for the renderer walk while waiting to arrive,
    /// rather than GetComponentsInChildren allocating a fresh array per raven per frame.</summary>
    private static readonly List<Renderer> Pieces = new();

    /// <summary>Whether the fly-in is still under way, through its landing.</summary>
    internal bool Arriving => _arrival && !_arriveWaiting && _arriveStart < 0f && !_landOn ? _arrival = false : _arrival;

    /// <summary>
    /// Drops flight, landing and arrival at once, so the next Place puts the bird straight on its
    /// seat; if the hidden wait was still on, its renderers are shown again.
    /// </summary>
    public void Yield()
    {
        _air = null;
        _airMode = 0;
        _landOn = false;
        _arriveStart = -1f;
        _arrival = false;
        if (_arriveWaiting) { _arriveWaiting = false; ArriveHide(false); }
    }
    /// <summary>
    /// The landing turn reaches the seat rotation when done × 1.4 reaches 1, that is at about 71%
    /// of the landing.
    /// </summary>
    internal static float LandTurnRate = 1.4f;
    private UnityEngine.Quaternion _landTurn;
    /// <summary>
    /// Smoothed body yaw; _bodyYawFrame records the frame it was last set, so a gap of several
    /// frames snaps instead of swinging.
    /// </summary>
    private float _bodyYaw;
    private bool _bodyYawSet;
    private int _bodyYawFrame;

    /// <summary>
    /// The settle's start point and rotation; the offset is worked out on the next Place, once the
    /// seat is known.
    /// </summary>
    private UnityEngine.Vector3 _settleFrom, _settleOff;
    private UnityEngine.Quaternion _settleRot;
    private float _settleLen;
    private bool _settleFresh;

    /// <summary>
    /// Next time the hover wish is re-read; it is polled four times a second, not every frame.
    /// </summary>
    private float _hoverCheck;
    private bool _hoverWant;
    /// <summary>
    /// Smoothed perch lift, eased towards ShoulderFit.Lift rather than jumping.
    /// </summary>
    private float _lift;
    private bool _liftSet;

    /// <summary>
    /// Flight state while _airMode is non-zero; _airPos and _airTurn carry the flight pose across
    /// frames, because Place rewrites the transform to the seat first.
    /// </summary>
    private FlightBody _air;
    private int _airMode;
    private float _airSince;
    private UnityEngine.Vector3 _airPos;
    private UnityEngine.Vector3 _spot;
    private UnityEngine.Vector3 _spotNow;
    private int _outNow;
    private int _outMode;
    private float _outCheck;
    /// <summary>
    /// Random clock offset per outing, so wander, circle and weave patterns differ each time.
    /// </summary>
    private float _ring;
    private float _spotNext;
    private UnityEngine.Quaternion _airRot;
    private bool _airSet;

    internal static float HoverHeight = 0.35f;
    internal static float HoverSide = 0.6f;
    internal static float HoverSideTop = 0.85f;
    internal static float DriftUp = 0.12f;
    internal static float DriftSide = 0.06f;
    internal static float DriftHz = 0.35f;
    internal static float FarAway = 60f;
    internal static float OutUp = 1f;
    internal static float OutBack = 2f;
    internal static float ScoutAhead = 24f;
    internal static float ScoutUp = 5f;
    internal static float FollowMin = 2.5f;
    internal static float FollowMax = 4f;
    internal static float FollowUp = 0.35f;
    internal static float FollowBack = 0.9f;

    /// <summary>
    /// Start the landing on the seat from a point in the air, with the plain
    /// landing clip.
    /// </summary>
    internal void LandFrom(UnityEngine.Vector3 from, UnityEngine.Quaternion rot) => LandFrom(from, rot, -1f);

    /// <summary>
    /// <paramref name="clipAt"/> is the time into Land to start at, or -1 for the
    /// plain landing. When the landing cannot start, the bird settles instead.
    /// </summary>
    internal void LandFrom(UnityEngine.Vector3 from, UnityEngine.Quaternion rot, float clipAt)
    {
        // Claims the bird for the Land act before anything else; the landing or settle then runs
        // under that claim.
        AnimDirector.Take(gameObject, RavenAct.Land, this, "landing");
        ShoulderFit.Again(Player);
        // With no ShoulderLife, or when it will not begin the landing, a 0.3 s settle is used
        // instead.
        if (Life == null || !Life.BeginLand(clipAt))
        {
            SettleFrom(from, rot, 0.3f);
            return;
        }
        // Offsets are captured on the next Place, in seat space, so the approach follows the
        // player if they turn; settle and arrival are cancelled so only the landing branch runs.
        _landFrom = from;
        _landRot = rot;
        _landFresh = true;
        _landOn = true;
        _settleStart = -1f;
        _arriveStart = -1f;
    }

    /// <summary>Whether the bird is flying free or still arriving.</summary>
    internal bool InAir => _airMode != 0 || _arriveStart >= 0f;

    /// <summary>Whether a landing on the seat is under way.</summary>
    internal bool Landing => _landOn;

    private bool _landOn, _landFresh;
    private UnityEngine.Vector3 _landFrom, _landOff;
    private UnityEngine.Quaternion _landRot;

    /// <summary>
    /// Starts the calm clock afresh whenever the component is enabled.
    /// </summary>
    private void OnEnable() { CalmSince = Time.time; }

    /// <summary>The offset along the landing, in the player's facing, blended
    /// between the five points of LandFixes.</summary>
    internal static UnityEngine.Vector3 LandFix(float u)
    {
        // Maps u in 0..1 onto the four gaps between five points; for example u = 0.3 gives at =
        // 1.2, so 20% of the way from LandFixes[1] to LandFixes[2].
        float at = Mathf.Clamp01(u) * 4f;
        // Capping j at 4 makes u = 1 return exactly the last point rather than reading past the
        // array.
        int i = Mathf.Min((int)at, 4), j = Mathf.Min(i + 1, 4);
        return Vector3.Lerp(LandFixes[i], LandFixes[j], at - i);
    }
    /// <summary>
    /// All five start as zero vectors, so until they are set LandFix adds no offset.
    /// </summary>
    internal static readonly UnityEngine.Vector3[] LandFixes = new UnityEngine.Vector3[5];

    /// <summary>Start the settle: a short blend from where the bird
    /// just flew to the seat, so landing back on the shoulder is not a snap.
    /// Seconds stretch with how far the turn is, or the bird flips.</summary>
    internal void SettleFrom(UnityEngine.Vector3 from, UnityEngine.Quaternion rot, float seconds)
    {
        _settleFrom = from;
        _settleRot = rot;
        _settleFresh = true;
        _settleStart = Time.time;
        // The 0.05 s floor keeps the blend fraction in Place from dividing by zero.
        _settleLen = Mathf.Max(0.05f, seconds);

        // A settle replaces any arrival still in progress.
        _arriveStart = -1f;
    }
    private UnityEngine.Quaternion _airTurn = UnityEngine.Quaternion.identity;
    private float _outEnd = -1f;
    private float _followUntil = -1f;
    private float _hoverEnd = -1f;
    private float _homeSince = -1f;
    private float _lingerUntil = -1f;

    /// <summary>Start the arrival: hidden at a point above, behind and to the
    /// bird's side of the player, then flown in to the seat after a short wait.</summary>
    internal void Arrive()
    {
        // Does nothing without a player or when FlyInSeconds is zero or below.
        if (Player == null || FlyInSeconds <= 0f) return;
        _arrival = true;
        Vector3 forward = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
        // Cross(up, forward) is the player's right; Munin uses the left.
        Vector3 side = Vector3.Cross(Vector3.up, forward) * (Munin ? -1f : 1f);
        // Each distance gets -1 to +1.5 of jitter; with FlyInUp 5 the start is 4 to 6.5 above the
        // player.
        _from = Player.transform.position + Vector3.up * (FlyInUp + UnityEngine.Random.Range(-1f, 1.5f))
              - forward * (FlyInBack + UnityEngine.Random.Range(-1f, 1.5f))
              + side * (FlyInSide + UnityEngine.Random.Range(-1f, 1.5f));
        _arriveLen = UnityEngine.Random.Range(1.35f, 1.9f);
        _arriveArc = UnityEngine.Random.Range(0.35f, 1f);
        // Munin waits 0.4 to 1.2 s and the other bird 0 to 0.4 s, so Munin usually arrives second.
        _arriveStart = Time.time + (Munin ? UnityEngine.Random.Range(0.4f, 1.2f) : UnityEngine.Random.Range(0f, 0.4f));
        _arriveWaiting = true;
        ArriveHide(true);
        AnimDirector.Take(gameObject, RavenAct.Land, this, "fly-in");
    }

    /// <summary>Turns the bird's visible renderers off for the wait, remembering
    /// which, or turns those back on.</summary>
    private void ArriveHide(bool hide)
    {
        // Only renderers that are currently on are turned off and recorded, so showing them later
        // leaves already-off parts off.
        if (hide)
        {
            _hidden = new List<Renderer>();
            foreach (Renderer piece in GetComponentsInChildren<Renderer>(true))
            {
                if (!piece.enabled) continue;
                piece.enabled = false;
                _hidden.Add(piece);
            }
            return;
        }
        if (_hidden == null) return;
        foreach (Renderer piece in _hidden)
        {
            // Skips renderers destroyed during the wait.
            if (piece != null) piece.enabled = true;
        }
        _hidden = null;
    }

    internal void LateUpdate()
    {
        // Nothing is placed until both the player and the bone are assigned.
        if (Player == null || Bone == null) return;
        long started = Perf.On ? Perf.Now : 0L;
        Place();
        if (Perf.On) Perf.Add(started);
    }

    private void Place()
    {
        // Refreshed every busy frame, so Time.time - CalmSince measures how long the bird has been
        // quiet.
        if (_landOn || _airMode != 0 || _arriveStart >= 0f) CalmSince = Time.time;

        Vector3 flat = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up);
        // When the player's forward is nearly vertical there is no usable heading; the frame is
        // skipped and the last pose remains.
        if (flat.sqrMagnitude < 0.0001f) return;
        Quaternion facing = Quaternion.LookRotation(flat.normalized, Vector3.up);

        float tilt = Munin ? Shoulder.MuninTilt : -Shoulder.HuginTilt;
        float yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
        // Yaw is eased only when it was set within the last 3 frames; after a gap it snaps to the
        // player's heading.
        if (_bodyYawSet && Time.frameCount - _bodyYawFrame < 3)
        {
            float follow = Munin ? Shoulder.TurnFollowMunin : Shoulder.TurnFollowHugin;
            _bodyYaw = Mathf.LerpAngle(_bodyYaw, yaw, Mathf.Clamp01(Time.deltaTime * follow));
        }
        else
        {
            _bodyYaw = yaw;
        }
        _bodyYawSet = true;
        _bodyYawFrame = Time.frameCount;
        transform.rotation = Quaternion.Euler(0f, _bodyYaw, 0f) * Quaternion.AngleAxis(tilt, Vector3.forward) * Quaternion.Euler(Shoulder.Rotation);

        // Munin mirrors the seat offset across the player's centre line.
        Vector3 offset = Munin ? new Vector3(-Shoulder.Offset.x, Shoulder.Offset.y, Shoulder.Offset.z) : Shoulder.Offset;
        // The seat uses the unsmoothed facing, while the body turns with the smoothed yaw.
        transform.position = Bone.position + facing * offset;

        bool flying = InAir;
        float lift = flying ? 0f : ShoulderFit.Lift(Player, Munin, transform.position);
        // Lift is zero in the air and moves at 1 unit/s while flying or landing, 0.6 otherwise;
        // the first frame takes the target directly.
        _lift = _liftSet ? Mathf.MoveTowards(_lift, lift, Time.deltaTime * (flying || _landOn ? 1f : 0.6f)) : lift;
        _liftSet = true;
        transform.position += Vector3.up * (_lift - Shoulder.PerchDrop);
        // Recorded before the ShoulderLife nudge, which applies only while sitting.
        SeatNow = transform.position;
        if (!flying && !_landOn && Life != null) transform.position += Life.PinNudge;

        // A true result means flight set the pose this frame; during the hidden arrival wait
        // flight is not attempted.
        if (Life != null && !_arriveWaiting && AirStep(facing))
        {
            Life.Apply();
            return;
        }

        if (_landOn && Life != null)
        {
            Quaternion seatTurn = transform.rotation;
            if (_landFresh)
            {
                // Start point and turn are stored relative to the seat, so they stay correct as
                // the seat moves.
                _landOff = Quaternion.Inverse(seatTurn) * (_landFrom - transform.position);
                _landTurn = Quaternion.Inverse(seatTurn) * _landRot;
                _landFresh = false;
            }
            bool going = Life.StepLand(out float done);
            // The offset from the start shrinks linearly with done, and LandFix adds the shaped
            // path in the player's facing.
            transform.position += seatTurn * (_landOff * (1f - done)) + facing * LandFix(Life.LandU);
            transform.rotation = Quaternion.Slerp(seatTurn * _landTurn, seatTurn, Mathf.Clamp01(done * LandTurnRate));
            // When ShoulderLife reports the landing over, the claim from LandFrom is released.
            if (!going)
            {
                _landOn = false;
                AnimDirector.Release(gameObject, this);
            }
            return;
        }

        // The settle does not return, so an arrival and Life.Apply can still follow it in the same
        // frame.
        if (_settleStart >= 0f)
        {
            if (_settleFresh)
            {
                _settleOff = _settleFrom - transform.position;
                _settleFresh = false;
                // Adds 0.35 s for a full 180° turn; 0.3 s with a 90° turn becomes 0.475 s.
                _settleLen += Quaternion.Angle(_settleRot, transform.rotation) / 180f * 0.35f;
            }
            float k = (Time.time - _settleStart) / _settleLen;
            if (k >= 1f)
            {
                _settleStart = -1f;
            }
            else
            {
                // Smoothstep, so the blend starts and ends slowly.
                float smooth = k * k * (3f - 2f * k);
                transform.position += _settleOff * (1f - smooth);
                transform.rotation = Quaternion.Slerp(_settleRot, transform.rotation, smooth);
            }
        }

        // During the wait the bird is held at the start point, and any renderer turned on in the
        // meantime is hidden and recorded too.
        if (_arriveStart >= 0f && _arriveWaiting)
        {
            if (Time.time < _arriveStart)
            {
                transform.position = _from;
                if (_hidden != null)
                {
                    // Fills the shared Pieces list; it is cleared afterwards so the next raven
                    // starts empty.
                    GetComponentsInChildren(true, Pieces);
                    foreach (Renderer piece in Pieces)
                    {
                        if (!piece.enabled) continue;
                        piece.enabled = false;
                        _hidden.Add(piece);
                    }
                    Pieces.Clear();
                }
                return;
            }
            // At the start time the bird is shown, the template's despawn effect plays at the
            // start point, and the flight clock restarts from now.
            _arriveWaiting = false;
            ArriveHide(false);
            Raven template = Shoulder.Template(Munin);
            if (template != null && template.m_despawnEffect != null)
                template.m_despawnEffect.Create(_from, Quaternion.identity, null, 0.7f, -1, default(ZDOID));
            Shoulder.Perch(GetComponentInChildren<Animator>(), true);
            _arriveStart = Time.time;
        }

        if (_arriveStart >= 0f)
        {
            float t = (Time.time - _arriveStart) / _arriveLen;
            if (t >= 1f)
            {
                _arriveStart = -1f;
                if (!_landOn) AnimDirector.Release(gameObject, this);
            }
            else
            {
                // Quadratic ease-out; t = 0.5 gives 0.75 of the way.
                float eased = 1f - (1f - t) * (1f - t);
                Vector3 seat = transform.position;
                Quaternion seatTurn = transform.rotation;
                // The arc adds height peaking halfway along the eased path.
                Vector3 at = Vector3.Lerp(_from, seat, eased) + Vector3.up * Mathf.Sin(eased * Mathf.PI) * _arriveArc;
                Vector3 heading = Vector3.ProjectOnPlane(seat - at, Vector3.up);
                // Turns only while more than 2 cm of horizontal distance remains, avoiding a
                // LookRotation of a near-zero vector.
                if (heading.sqrMagnitude > 0.0004f)
                    transform.rotation = Quaternion.LookRotation(heading.normalized, Vector3.up) * Quaternion.Euler(Shoulder.Rotation);
                transform.position = at;
                if (Life != null) Life.HoldPerchRoots();
                // At ArriveHandover (0.6 of the time, 0.84 of the eased path) the flight becomes a
                // landing, starting at the clip time ShoulderLife gives.
                if (Life != null && t >= ArriveHandover)
                {
                    _arriveStart = -1f;
                    LandFrom(at, transform.rotation, Life.LandClipTime());
                    // If no landing started, LandFrom began a settle from the handover point
                    // instead, and the pose returns to the seat for that settle to blend from.
                    if (!_landOn)
                    {
                        transform.position = seat;
                        transform.rotation = seatTurn;
                    }
                }
                return;
            }
        }

        if (Life != null) Life.Apply();
    }

    /// <summary>Trail the travelling player a little behind and to the bird's side.</summary>
    private void OutFollow(UnityEngine.Quaternion facing, UnityEngine.Vector3 carry, float dt)
    {
        // _ring shifts the clock so each outing wanders differently.
        float clock = Time.time + _ring;
        Vector3 wander = facing * new Vector3(Mathf.Sin(clock * 0.4f) * 0.8f, Mathf.Sin(clock * 0.55f) * 0.5f, Mathf.Sin(clock * 0.3f) * 0.6f);
        Vector3 side = facing * new Vector3(Munin ? -1.2f : 1.2f, 0f, 0f);
        Vector3 target = HoverPoint(facing) + side + facing * new Vector3(0f, OutUp, -OutBack) + wander;
        float behind = Vector3.Distance(transform.position, target);
        // At least 4, faster with the player's speed, and up to 80% more once over 3 m behind;
        // carry 10 m/s and 7 m behind gives 12.5 × 1.4 = 17.5.
        float speed = Mathf.Max(4f, carry.magnitude * 1.15f + 1.5f) * (1f + Mathf.Clamp01((behind - 3f) / 8f) * 0.8f);
        _air.Toward(target, speed, true, 0f, dt, carry);
        _air.Face(dt, 0f);
    }

    /// <summary>Circle over the player, wide or close by the outing.</summary>
    private void OutCircle(UnityEngine.Vector3 carry, float dt)
    {
        float clock = Time.time + _ring;
        bool wide = Outing.IsWide(_outMode);
        float height = wide ? (Munin ? 5.5f : 6.5f) : (Munin ? 3.6f : 4.2f);
        Vector3 centre = Player.transform.position + Vector3.up * height;
        float radius = wide
            ? Mathf.Lerp(4f, 8f, Mathf.PerlinNoise(clock * (Munin ? 0.12f : 0.07f), _ring))
            : Mathf.Lerp(2f, 4f, Mathf.PerlinNoise(clock * (Munin ? 0.18f : 0.1f), _ring));
        Vector3 out_ = transform.position - centre;
        // The bird's bearing around the centre; the target sits 40° (Munin) or 32° ahead of it, so
        // the bird keeps circling.
        float around = Mathf.Atan2(out_.x, out_.z) * Mathf.Rad2Deg;
        float way = Outing.Clockwise(_outMode) ? 1f : -1f;
        float lead = Munin ? 40f : 32f;
        float bob = Mathf.Sin(clock * (Munin ? 0.7f : 0.45f)) * (Munin ? 0.6f : 1f) + Mathf.Sin(clock * 1.9f) * 0.15f;
        Vector3 target = centre + Vector3.up * bob + Quaternion.AngleAxis(around + way * lead, Vector3.up) * (Vector3.forward * radius);
        // Circling runs at a fraction of the style's cruise speed.
        _air.Toward(target, _air.Style.Cruise * (Munin ? 0.8f : 0.65f), false, 0f, dt, carry);
        _air.Face(dt, 0f);
    }

    /// <summary>Fly well ahead of the player, weaving side to side.</summary>
    private void OutScout(UnityEngine.Quaternion facing, UnityEngine.Vector3 carry, float dt)
    {
        float clock = Time.time + _ring;
        // The target is ScoutAhead in front of the player in their facing, weaving ±3 sideways.
        Vector3 target = Player.transform.position + facing * new Vector3(Mathf.Sin(clock * 0.8f) * 3f, 0f, ScoutAhead) + Vector3.up * ScoutUp;
        _air.Toward(target, _air.Style.Top, true, 0f, dt, carry);
        _air.Face(dt, 0f);
    }

    /// <summary>Whether a hovering bird should keep after a moving player for a while.</summary>
    private bool Following(UnityEngine.Vector3 carry)
    {
        float speed = carry.magnitude;
        // Decided once per hover: a player above 2 m/s starts a 2.5 to 4 s follow window,
        // otherwise 0 means no follow; hovering resets it to -1.
        if (_followUntil < 0f)
            _followUntil = speed > 2f ? Time.time + UnityEngine.Random.Range(FollowMin, FollowMax) : 0f;
        // The follow also stops as soon as the player slows below 1 m/s.
        return Time.time < _followUntil && speed > 1f;
    }

    private void OnDisable()
    {
        // Clears ShoulderLife's hovering flag only when a flight was under way.
        if (_air != null && Life != null) Life.Hovering = false;
        _air = null;
        _airMode = 0;
        _landOn = false;
    }

    /// <summary>Flies the bird for this frame. False when it is on the seat (or
    /// has just started landing on it) and the seat placement stands.</summary>
    private bool AirStep(UnityEngine.Quaternion facing)
    {
        float dt = Time.deltaTime;
        Vector3 seat = transform.position;
        Quaternion seatTurn = transform.rotation;

        // Hover wish and outing kind are polled every 0.25 s, not each frame.
        if (Time.time >= _hoverCheck)
        {
            _hoverCheck = Time.time + 0.25f;
            _hoverWant = Shoulder.Hovering(Player);
        }
        Vector3 velocity = Player.GetVelocity();
        if (Time.time >= _outCheck)
        {
            _outCheck = Time.time + 0.25f;
            _outNow = Outing.Of(Player, Munin);
        }

        // From the seat, hovering has priority over an outing; if the act cannot be claimed, the
        // seat pose stands.
        if (_airMode == 0)
        {
            if (_hoverWant)
            {
                if (!AnimDirector.Take(gameObject, RavenAct.Hover, this, "dance")) return false;
                _airMode = AirHover;
                _airSince = Time.time;
                _airPos = seat;
                _airTurn = seatTurn;
                // The flight starts with an upward push plus the player's velocity, so it leaves
                // with the player's motion.
                _air = new FlightBody(transform, Life, Munin, Vector3.up * 1.5f + velocity);
            }
            else if (_outNow != 0 && !_landOn && AnimDirector.Take(gameObject, RavenAct.Outing, this,
                         _outNow == OutAlong ? "outing: along" : _outNow == OutScouting ? "outing: scouting" : "outing: circling"))
            {
                _airMode = AirOut;
                _airSince = Time.time;
                _airPos = seat;
                _airTurn = seatTurn;
                _outMode = _outNow;
                _outEnd = -1f;
                Vector3 side = facing * new Vector3(Munin ? -1f : 1f, 0f, 0f);
                _air = new FlightBody(transform, Life, Munin, Vector3.up * 2.5f + side * 1.2f + velocity);
                _ring = UnityEngine.Random.Range(0f, 10f);
            }
            else
            {
                return false;
            }
        }

        // Resumes last frame's flight pose, since Place overwrote the transform with the seat.
        transform.position = _airPos;
        transform.rotation = _airTurn;

        Vector3 fromPlayer = _airPos - Player.transform.position;
        // More than FarAway (60 m) from the player, the bird is moved 5 up and 6 behind them with
        // the player's velocity.
        if (fromPlayer.sqrMagnitude > FarAway * FarAway)
        {
            Vector3 ahead = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
            _airPos = Player.transform.position + Vector3.up * 5f - ahead * 6f;
            transform.position = _airPos;
            _air.Vel = velocity;
        }

        // When the hover wish ends the bird lingers a random time before heading home; Munin
        // lingers longer.
        if (_airMode == AirHover && _hoverWant)
            _lingerUntil = -1f;
        else if (_airMode == AirHover && _lingerUntil < 0f)
            _lingerUntil = Time.time + (Munin ? UnityEngine.Random.Range(0.3f, 1.4f) : UnityEngine.Random.Range(0f, 0.6f));

        bool hovering = _airMode == AirHover && (_hoverWant || Time.time < _lingerUntil);
        // Any state that is not a return resets the return clock used for the 25 s limit.
        if (hovering || (_airMode == AirOut && _outNow != 0) || (_airMode == AirHover && _followUntil > Time.time))
            _homeSince = -1f;

        if (hovering)
        {
            // A new drift spot every 3 to 6 s, approached at 0.35 m/s so the hover shifts slowly.
            if (Time.time >= _spotNext)
            {
                _spotNext = Time.time + UnityEngine.Random.Range(3f, 6f);
                float side = Munin ? -1f : 1f;
                _spot = new Vector3(UnityEngine.Random.Range(-0.15f, 0.35f) * side, UnityEngine.Random.Range(-0.1f, 0.35f), UnityEngine.Random.Range(-0.4f, 0.3f));
            }
            _spotNow = Vector3.MoveTowards(_spotNow, _spot, dt * 0.35f);
            _air.Toward(HoverPoint(facing) + facing * _spotNow, 3f, true, 0f, dt, velocity);
            _hoverEnd = -1f;
            _followUntil = -1f;
            _air.FaceHint(Player.transform.forward, 1f);
            _air.Face(dt, 0f);
            float drift = (_air.Vel - velocity).magnitude;
            // Idle motion has full weight at 0.5 m/s of drift and none at 2.5 m/s; 1.5 m/s gives
            // 0.5.
            AliveInAir(facing, 1f - Mathf.Clamp01((drift - 0.5f) / 2f));
            _air.Wings(dt, 0f);
        }
        else if (_airMode == AirOut && _outNow != 0)
        {
            if (_outMode == OutAlong) OutFollow(facing, velocity, dt);
            else if (_outMode == OutScouting) OutScout(facing, velocity, dt);
            else OutCircle(velocity, dt);
            _air.Wings(dt, 0f);
        }
        else if (_airMode == AirHover && Following(velocity))
        {
            Vector3 side = facing * new Vector3(Munin ? -0.35f : 0.35f, 0f, 0f);
            Vector3 target = HoverPoint(facing) + facing * new Vector3(0f, FollowUp, -FollowBack) + side;
            _air.Toward(target, Mathf.Max(6f, velocity.magnitude * 1.3f + 2f), true, 0f, dt, velocity);
            _air.Face(dt, 0f);
            _air.Wings(dt, 0f);
        }
        else
        {
            if (_homeSince < 0f) _homeSince = Time.time;

            Vector3 aim;
            // Ending a hover first aims 0.7 behind and 0.5 above the seat, and goes to the final
            // approach within 0.35 of that point or after 1.5 s.
            if (_airMode == AirHover && !_air.Final)
            {
                if (_hoverEnd < 0f) _hoverEnd = Time.time;
                Vector3 ahead = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
                aim = seat - ahead * 0.7f + Vector3.up * 0.5f;
                if (Vector3.Distance(transform.position, aim) < 0.35f || Time.time - _hoverEnd > 1.5f)
                    _air.MarkFinal();
            }
            else
            {
                aim = _air.HomeAim(seat, Player);
            }
            if (_air.Final) aim += RavenFlight.FlyFix(Vector3.Distance(transform.position, seat), Player);

            float left = Vector3.Distance(transform.position, aim);
            // Flare rises from 0 at FlareDistance to 1 at the aim, only on the final approach.
            float flare = _air.Final ? Mathf.Clamp01(1f - left / Mathf.Max(0.5f, RavenFlight.FlareDistance)) : 0f;
            if (_airMode == AirOut && _outEnd < 0f) _outEnd = Time.time;
            // Returning from an outing uses HomeSpeed with the time since the return began; ending
            // a hover uses 4.
            float speed = _airMode == AirOut ? _air.HomeSpeed(7f, velocity, Time.time - _outEnd) : 4f;
            float toPlayer = Vector3.Distance(transform.position, Player.transform.position);
            if (_air.Final || toPlayer < RavenFlight.TurnFrom)
                _air.FaceHint(Player.transform.forward, 1f - Mathf.Min(left, toPlayer) / RavenFlight.TurnFrom);
            float reach = _air.Toward(aim, speed, true, _air.Final && left < 4f ? 2f : 0f, dt, velocity);
            _air.Face(dt, flare);
            _air.Wings(dt, flare);

            // Lands when FlightBody allows it, or in any case after 25 s of trying.
            if (_air.CanLand(reach, velocity) || Time.time - _homeSince > 25f)
            {
                // Logs only for the local player, when landing logs are on.
                if (ShoulderLife.LogLandings && ReferenceEquals(Player, global::Player.m_localPlayer) && Plugin.Instance != null)
                {
                    int off = Mathf.RoundToInt(_air.YawOff(Player.transform.forward));
                    int cm = Mathf.RoundToInt(Vector3.Distance(transform.position, seat) * 100f);
                    Plugin.Instance.Log($"Landing (pin {_airMode}): facing {off}° off the owner's way, {cm} cm from the seat, speed {_air.Speed.ToString("0.0")}");
                }
                Vector3 from = transform.position;
                Quaternion turn = transform.rotation;
                _air = null;
                _airMode = 0;
                _homeSince = -1f;
                // The seat pose is restored and false returned, so Place runs the new landing from
                // the flight pose in this same frame.
                transform.position = seat;
                transform.rotation = seatTurn;
                LandFrom(from, turn);
                return false;
            }
        }

        // Stores the flight pose for the next frame.
        _airPos = transform.position;
        _airTurn = transform.rotation;
        return true;
    }

    /// <summary>The drifting point beside the player's head where the bird hovers.</summary>
    private UnityEngine.Vector3 HoverPoint(UnityEngine.Quaternion facing)
    {
        Transform body = Player.transform;
        // Head height is taken as 1.55 times the player's vertical scale above their feet.
        float head = body.position.y + 1.55f * body.localScale.y;
        float size = Life != null ? Shoulder.SizeFor(Life.Level) : 1f;
        // Side distance runs from HoverSide for the smallest bird size to HoverSideTop for full
        // size.
        float side = Mathf.Lerp(HoverSide, HoverSideTop, Mathf.InverseLerp(Mathf.Clamp(Shoulder.SmallestShare, 0.1f, 1f), 1f, size));
        Vector3 beside = facing * new Vector3(Munin ? -side : side, 0f, -0.05f);
        float phase = Munin ? 2.1f : 0f;
        // Two sines at unrelated rates, with a per-bird phase, keep the bob from looking regular
        // or synced between birds.
        float rise = Mathf.Sin(Time.time * DriftHz * Mathf.PI * 2f + phase) * DriftUp
                   + Mathf.Sin(Time.time * DriftHz * 1.73f * Mathf.PI * 2f + phase * 1.7f) * DriftUp * 0.4f;
        Vector3 sway = facing * new Vector3(
            Mathf.Sin(Time.time * DriftHz * 0.61f * Mathf.PI * 2f + phase) * DriftSide,
            0f,
            Mathf.Sin(Time.time * DriftHz * 0.83f * Mathf.PI * 2f + phase * 0.5f) * DriftSide);
        return new Vector3(body.position.x, head + HoverHeight + rise, body.position.z) + beside + sway;
    }

    /// <summary>Small looks, rolls and beats while hovering, weighted by <paramref name="k"/>.</summary>
    private void AliveInAir(UnityEngine.Quaternion facing, float k)
    {
        // At near-zero weight the smoothing resets, so the next hover starts from the wanted
        // rotation instead of a stale one.
        if (k <= 0.001f)
        {
            _airSet = false;
            return;
        }
        float now = Time.time;
        float phase = Munin ? 3.7f : 0f;
        float look = (Mathf.PerlinNoise(now * 0.18f, phase) - 0.5f) * 70f;
        float roll = Mathf.Sin(now * 0.9f + phase) * 5f + Mathf.Sin(now * 2.3f + phase * 1.3f) * 2f;
        // Pitch follows the wing-beat rate chosen by ShoulderLife's hover setting.
        float beatHz = ShoulderLife.HoverVanilla ? ShoulderLife.BeatHz : ShoulderLife.HoverHz;
        float pitch = Mathf.Sin(now * beatHz * Mathf.PI * 2f + phase) * 2.5f;
        Quaternion want = facing
            * Quaternion.AngleAxis(look, Vector3.up)
            * Quaternion.AngleAxis(roll, Vector3.forward)
            * Quaternion.AngleAxis(pitch, Vector3.right)
            * Quaternion.Euler(Shoulder.Rotation);
        // The wanted rotation is eased at rate 3 per second, then blended in by k.
        _airRot = _airSet ? Quaternion.Slerp(_airRot, want, Mathf.Clamp01(Time.deltaTime * 3f)) : want;
        _airSet = true;
        transform.rotation = Quaternion.Slerp(transform.rotation, _airRot, k);
    }
}
