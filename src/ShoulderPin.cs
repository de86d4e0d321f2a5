/*
 * Keeps one raven on a seat beside a bone of her owner each LateUpdate, and moves her off and back
 * onto that seat. Place first computes the seat from the owner's flat facing, the bone and the
 * Shoulder offsets. Then one of these takes the transform: a flight run by the RavenMotor
 * (AirStep), a landing, a timed settle, or the hidden-then-eased fly-in arc. Progress is kept in
 * shared fields: _airMode, _landOn, and _arriveStart and _settleStart, which are -1 when idle.
 * AnimDirector.Take and Release decide which act may hold the raven, and Yield drops every flight
 * state when another user takes her.
 */
using UnityEngine;

namespace WeldaVex;

// Puts one raven on the player's shoulder, pinned to a bone.
internal class ShoulderPin : MonoBehaviour, IRavenUser
{
	/// <summary>
	/// LateUpdate does nothing while this or Bone is null.
	/// </summary>
	internal Player Player;
	internal Transform Bone;
	/// <summary>
	/// Selects the mirrored seat, the opposite tilt, longer random delays and the second slot of
	/// ShoulderLife.KnownIdle.
	/// </summary>
	internal bool Munin;
	/// <summary>
	/// Optional: without it a landing falls back to a settle, the arc is never handed to the motor,
	/// and no animation is applied.
	/// </summary>
	internal ShoulderLife Life;
	/// <summary>Where she sits on the shoulder this frame, before the ground nudge.</summary>
	internal Vector3 SeatNow;
	/// <summary>
	/// Reset to the current time on enable and on every frame spent landing, flying or on the arc,
	/// so it marks when she last came to rest.
	/// </summary>
	internal float CalmSince;
	/// <summary>How long the fly-in is. Zero for none.</summary>
	internal static float FlyInSeconds = 1.6f;
	/// <summary>How far from the owner the fly-in starts.</summary>
	internal static float FlyInUp = 5f, FlyInBack = 4f, FlyInSide = 3f;
	/// <summary>
	/// ArriveWake is the time into the arc before the motor may take over; after ArriveWakeMax it
	/// takes over even if the animator is still in an "away" state.
	/// </summary>
	internal static float ArriveWake = 0.3f, ArriveWakeMax = 1f;
	internal static float FlyInSpeed = 7f;
	/// <summary>
	/// The flag is cleared lazily, only once there is no wait, no arc, no landing and no way back
	/// left, so it spans the whole fly-in up to the perch.
	/// </summary>
	internal bool Arriving
	{
		get
		{
			if (_arrival && !_arriveWaiting && _arriveStart < 0f && !_landOn && _airMode != AirRide)
			{
				_arrival = false;
			}
			return _arrival;
		}
	}
	private float _arriveStart = -1f, _settleStart = -1f; private float _arriveLen = 1.6f, _arriveArc = 0.6f; private bool _arrival; private Vector3 _from, _arcPrev; /// <summary>The raven's course in the air: 1 the way back to the perch, 2 hover, 3 out, 4 an order's flight. 0 on the perch.</summary>
	/// <summary>
	/// While the fly-in waits hidden, _arriveStart holds its future start time; -1 means no arc is
	/// running.
	/// </summary>
	private int _airMode;
	private const int AirRide = 1, AirHover = 2, AirOut = 3, AirOrder = 4;
	private const int OutAlong = 1, OutCircle = 2, OutScout = 6;
	/// <summary>
	/// Loop, barrel and spin are consecutive, so subtracting OrderLoop gives their index 0 to 2 in
	/// _tricks.
	/// </summary>
	private const int OrderFollow = 1, OrderRoost = 2, OrderScout = 3, OrderLoop = 4, OrderBarrel = 5, OrderSpin = 6;
	/// <summary>
	/// _landFresh asks Place to capture the landing's start offsets on its next frame.
	/// </summary>
	private bool _landOn; private bool _landFresh;
	/// <summary>Whether the raven is up and away: on the way back, hovering, out or flying an order, or still on her fly-in.</summary>
	internal bool InAir => _airMode != 0 || _arriveStart >= 0f;
	internal bool Landing => _landOn;

	/// <summary>
	/// Stops every flight, landing and arc at once when another act takes the raven.
	/// </summary>
	public void Yield()
	{
		if (_airMode != 0 && Life != null) Life.Hovering = false;
		// The arc's current animator state is handed to Life, so that state can be taken up again.
		if (_arriveStart >= 0f && !_arriveWaiting && Life != null)
		{
			Animator a = _arriveAnim != null ? _arriveAnim : GetComponentInChildren<Animator>();
			if (a != null && a.enabled && a.isInitialized)
				Life.PendingState = a.GetCurrentAnimatorStateInfo(0).fullPathHash;
		}
		_airMode = 0;
		_landOn = false;
		_arriveStart = -1f;
		_arrival = false;
		// A fly-in still waiting hidden shows her renderers again.
		if (_arriveWaiting)
		{
			_arriveWaiting = false;
			ArriveHide(false);
		}
	}

	/// <summary>
	/// Forwards -1 as clipAt.
	/// </summary>
	internal void LandFrom(Vector3 from, Quaternion rot) => LandFrom(from, rot, -1f);
	/// <summary>
	/// Takes the landing act, grounds the motor and refits the shoulder before starting. If Life is
	/// missing or BeginLand refuses, a 0.3 s settle runs instead. Otherwise only the start pose is
	/// stored here; Place turns it into offsets from the seat on its first landing frame. Any
	/// settle or arc is cancelled.
	/// </summary>
	internal void LandFrom(Vector3 from, Quaternion rot, float clipAt)
	{
		AnimDirector.Take(gameObject, RavenAct.Land, this, "landing");
		if (Life != null) Motor.Grounded();
		ShoulderFit.Again(Player);
		if (Life == null || !Life.BeginLand(clipAt))
		{
			SettleFrom(from, rot, 0.3f); // no landing to play: settle visibly instead
			return;
		}
		_landFrom = from;
		_landRot = rot;
		_landFresh = true;
		_landOn = true;
		_settleStart = -1f;
		_arriveStart = -1f;
	}
	private Vector3 _landFrom, _landOff;
	private Quaternion _landRot = Quaternion.identity, _landTurn = Quaternion.identity;
	internal static float LandTurnRate = 1.4f;
	/// <summary>
	/// Five measured offsets, at landing progress 0, 0.25, 0.5, 0.75 and 1.
	/// </summary>
	internal static readonly Vector3[] LandFixes = new Vector3[5];
	private Vector3 _settleFrom, _settleOff;
	private Quaternion _settleRot = Quaternion.identity;
	private float _settleLen;
	private bool _settleFresh;
	private Animator _quietAnim;
	private UnityEngine.AudioSource[] _quietAudio;
	private System.Collections.Generic.List<ParticleSystem> _quietSmoke;
	private float _quietSmokeUntil;
	private bool _arriveWaiting;
	private System.Collections.Generic.List<Renderer> _hidden;
	private static readonly System.Collections.Generic.List<Renderer> Pieces = new System.Collections.Generic.List<Renderer>();
	private Animator _arriveAnim;
	/// <summary>How often the hover, outing and order wishes are read again.</summary>
	private const float HoverEvery = 0.25f;
	private float _hoverCheck;
	private bool _hoverWant;
	private float _lift; private bool _liftSet;
	/// <summary>
	/// _bodyYawFrame detects gaps: if three or more frames have passed, the yaw snaps instead of
	/// easing.
	/// </summary>
	private float _bodyYaw; private bool _bodyYawSet; private int _bodyYawFrame;
	private RavenMotor _motor;
	private int _ordNow; private int _ordMode;
	private float _airSince; private Vector3 _airPos; private Quaternion _airTurn = Quaternion.identity;
	/// <summary>
	/// When homing began; after 25 s of homing a landing is forced.
	/// </summary>
	private float _homeSince = -1f;
	/// <summary>
	/// _hoverEnd is when the level-down after a hover began; after 1.5 s the body is marked final.
	/// </summary>
	private float _hoverEnd = -1f; int _outNow; int _outMode; float _outCheck;
	private float _outEnd = -1f;
	private float _lingerUntil = -1f;
	/// <summary>
	/// OutScout maps to the scout plan and OutAlong to follow; any other mode maps to circle.
	/// </summary>
	private FlightPlan OutPlan(int mode) => mode == OutScout ? _scout : mode == OutAlong ? _follow : _circle;
	private float _ring; internal float Ring => _ring;
	internal int OutMode => _outMode;
	/// <summary>
	/// The first call after a reset to -1 opens a window of 2.5–4 s if the owner moves faster than
	/// 2 m/s; otherwise it stores 0, which blocks trailing until the next reset. Within the window,
	/// trailing lasts while speed stays above 1 m/s.
	/// </summary>
	private bool Following(Vector3 carry)
	{
		float speed = carry.magnitude;
		if (_followUntil < 0f) _followUntil = speed > 2f ? Time.time + Random.Range(FollowMin, FollowMax) : 0f;
		return Time.time < _followUntil && speed > 1f;
	}

	internal static float OutUp = 1f, OutBack = 2f, ScoutAhead = 24f, ScoutUp = 5f;
	internal static float FollowMin = 2.5f, FollowMax = 4f; internal static float FollowUp = 0.35f, FollowBack = 0.9f;
	private void OnEnable() => CalmSince = Time.time;
	/// <summary>
	/// Gives back animator events silenced for the fly-in and ends any hover, flight or landing.
	/// </summary>
	private void OnDisable()
	{
		if (_quietAnim != null) _quietAnim.fireEvents = true;
		_quietAnim = null;
		if (_airMode != 0 && Life != null) Life.Hovering = false;
		_airMode = 0; _landOn = false;
	}
	/// <summary>The landing offset along the landing's progress, blended between the measured points.</summary>
	internal static Vector3 LandFix(float u) { float t = Mathf.Clamp01(u) * 4f; int i = Mathf.Min((int)t, 4), j = Mathf.Min(i + 1, 4); return Vector3.Lerp(LandFixes[i], LandFixes[j], t - i); }

	/// <summary>
	/// The length is at least 0.05 s. Place adds time for the turn on its first frame. Any arc is
	/// cancelled.
	/// </summary>
	internal void SettleFrom(Vector3 from, Quaternion rot, float seconds)
	{
		_settleFrom = from;
		_settleRot = rot;
		_settleFresh = true;
		_settleStart = Time.time;
		_settleLen = Mathf.Max(0.05f, seconds);
		_arriveStart = -1f;
	}

	/// <summary>
	/// Does nothing without an owner or when FlyInSeconds is zero or less. The start point lies
	/// above, behind and to her side, each jittered by -1 to +1.5. With 1.6 s the flight lasts
	/// 1.36–1.92 s. The start is delayed 0.4–1.2 s for Munin and 0–0.4 s otherwise, and she stays
	/// hidden until then.
	/// </summary>
	internal void Arrive()
	{
		if (Player == null || FlyInSeconds <= 0f) return;
		_arrival = true;
		Vector3 fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
		Vector3 side = Vector3.Cross(Vector3.up, fwd) * (Munin ? -1f : 1f);
		_from = Player.transform.position + Vector3.up * (FlyInUp + Random.Range(-1f, 1.5f))
			- fwd * (FlyInBack + Random.Range(-1f, 1.5f)) + side * (FlyInSide + Random.Range(-1f, 1.5f));
		_arriveLen = FlyInSeconds * Random.Range(0.85f, 1.2f);
		_arriveArc = Random.Range(0.35f, 1f);
		_arriveStart = Time.time + (Munin ? Random.Range(0.4f, 1.2f) : Random.Range(0f, 0.4f));
		_arriveWaiting = true;
		ArriveHide(true);
		AnimDirector.Take(gameObject, RavenAct.Land, this, "fly-in");
	}

	/// <param name="vel">How she was already moving.</param><param name="same">Whether her own animator can be put on the idle state at once.</param><param name="inAir">She starts in the air rather than on a perch.</param>
	internal void ArriveFrom(Vector3 perch, Quaternion rot, Vector3 vel, bool same, bool inAir)
	{
		// Without an owner or Life, the plain hidden fly-in is used.
		if (Player == null || Life == null) { Arrive(); return; }
		_arrival = true;
		if (inAir)
		{
			// A speed above 0.5 m/s (squared 0.25) is kept. Otherwise she rises at 2 m/s and
			// counts as taken from still.
			bool carried = vel.sqrMagnitude > 0.25f;
			ArriveFlight(perch, rot, carried ? vel : Vector3.up * 2f, !carried);
			return;
		}
		// Prefers her own idle state and falls back to the other raven's.
		int idle = ShoulderLife.KnownIdle[Munin ? 1 : 0]; if (idle == 0) idle = ShoulderLife.KnownIdle[Munin ? 0 : 1];
		Animator a = same ? GetComponentInChildren<Animator>(true) : null;
		if (a != null && idle != 0)
		{
			// With events muted, the idle is played from its start and evaluated once, so the pose
			// is right before she is revealed.
			a.enabled = true; a.applyRootMotion = false; bool fe = a.fireEvents; a.fireEvents = false;
			a.Play(idle, 0, 0f); a.Update(0f); a.fireEvents = fe;
			Perches.Reveal(gameObject, false);
			// The perch's facing with the shoulder rotation taken out and flattened; she leaves
			// backward along it and upward.
			Vector3 home = Vector3.ProjectOnPlane(rot * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation)) * Vector3.forward, Vector3.up);
			Vector3 back = home.normalized; ArriveFlight(perch, rot, back * 1.2f + Vector3.up * 2.2f, true);
			return;
		}
		// Otherwise the first animator stays muted until QuietSmoke's window ends, and is rebound
		// and put on idle.
		var quiet = GetComponentInChildren<Animator>();
		if (quiet != null)
		{
			quiet.enabled = true; quiet.applyRootMotion = false; quiet.fireEvents = false;
			_quietAnim = quiet;
			quiet.Rebind(); quiet.Update(0f);
			int idle2 = ShoulderLife.KnownIdle[Munin ? 1 : 0]; if (idle2 == 0) idle2 = ShoulderLife.KnownIdle[Munin ? 0 : 1];
			if (idle2 != 0)
			{
				quiet.Play(idle2, 0, 0f); quiet.Update(0f);
				Perches.Reveal(gameObject, false);
			}
			else // no standing state: the trigger's arrival pose
			{
				quiet.SetTrigger("teleportin");
				// Six one-second steps carry the trigger's state forward to its pose at once.
				for (int f = 0; f < 6; f++) quiet.Update(1f);
			}
		}
		// Her own particles stay quiet for the start of the fly-in.
		_quietSmoke = new System.Collections.Generic.List<ParticleSystem>();
		foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>(true))
			if (!ps.name.StartsWith("RavenWatch")) _quietSmoke.Add(ps);
		_quietSmokeUntil = Time.time + 2.5f;
		// Audio too.
		_quietAudio = GetComponentsInChildren<AudioSource>(true);
		QuietSmoke();
		Vector3 dir = Vector3.ProjectOnPlane(rot * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation)) * Vector3.forward, Vector3.up).normalized;
		ArriveFlight(perch, rot, dir * 1.2f + Vector3.up * 2.2f, true);
	}

	/// <summary>
	/// Runs from Place while the list is set. It stops and clears live particles and stops playing
	/// audio each frame. Once the window has passed, it drops the list and restores animator
	/// events.
	/// </summary>
	private void QuietSmoke()
	{
		if (Time.time > _quietSmokeUntil) { _quietSmoke = null; if (_quietAnim != null) _quietAnim.fireEvents = true; _quietAnim = null; return; }
		foreach (ParticleSystem ps in _quietSmoke) if (ps != null && (ps.isPlaying || ps.particleCount > 0)) { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); ps.Clear(true); }
		if (_quietAudio != null) foreach (UnityEngine.AudioSource s in _quietAudio) if (s != null && s.isPlaying) s.Stop();
	}

	/// <summary>Hides her renderers, or shows again the ones hidden earlier.</summary>
	private void ArriveHide(bool hide)
	{
		// Only renderers that were enabled are recorded, so showing again restores just those.
		if (hide)
		{
			_hidden = new System.Collections.Generic.List<Renderer>();
			foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) if (r.enabled) { r.enabled = false; _hidden.Add(r); }
			return;
		}
		if (_hidden == null) return;
		foreach (Renderer r in _hidden) if (r != null) r.enabled = true;
		_hidden = null;
	}

	/// <summary>
	/// True while layer 0 is in, or moving into, a state tagged "away". Without a usable animator
	/// it is false, so the motor takes over at ArriveWake.
	/// </summary>
	private bool StillHidden()
	{
		if (_arriveAnim == null) _arriveAnim = GetComponentInChildren<Animator>();
		Animator a = _arriveAnim;
		if (a == null || !a.enabled || !a.isInitialized) return false;
		AnimatorStateInfo st = a.GetCurrentAnimatorStateInfo(0);
		if (st.IsTag("away")) return true;
		return a.IsInTransition(0) && a.GetNextAnimatorStateInfo(0).IsTag("away");
	}

	private void ArriveFlight(Vector3 pos, Quaternion rot, Vector3 vel) => ArriveFlight(pos, rot, vel, false);

	/// <summary>Hands the fly-in over to the motor: from here she flies the way back to the perch.</summary>
	/// <param name="vel">The speed she already has.</param>
	/// <param name="fromStill">Taken off a settled perch: the body is not marked airborne.</param>
	private void ArriveFlight(Vector3 pos, Quaternion rot, Vector3 vel, bool fromStill)
	{
		// Ends the arc and passes the animator's state to Life. Both callers reach this only with
		// Life set.
		_arriveStart = -1f;
		Animator arrive = _arriveAnim != null ? _arriveAnim : GetComponentInChildren<Animator>();
		if (arrive != null && arrive.enabled && arrive.isInitialized)
			Life.PendingState = arrive.GetCurrentAnimatorStateInfo(0).fullPathHash;
		AnimDirector.Take(gameObject, RavenAct.Arrive, this, "fly-in: the motor");
		base.transform.position = pos;
		base.transform.rotation = rot;
		// From here AirStep flies her: she starts on the way back from this pose.
		_airMode = AirRide; _airSince = Time.time; _airPos = pos; _airTurn = rot; _homeSince = -1f;
		// The body is marked airborne only if the launch succeeded and she was not taken from
		// still.
		if (Motor.Launch(vel, "приліт", 1f) && !fromStill) Motor.Body.Airborne();
	}
	/// <summary>Beyond this distance from the owner the raven is brought back near her.</summary>
	internal static float FarAway = 60f;

	internal void LateUpdate()
	{
		// The Perf calls time Place when profiling is on.
		if (Player == null || Bone == null) return;
		long t = Perf.On ? Perf.Now : 0;
		Place();
		if (Perf.On) Perf.Add(t);
	}

	/// <summary>
	/// Each frame starts from the seat, then lets the first active layer override it: flight,
	/// landing, settle, then arc; otherwise Life animates her on the perch.
	/// </summary>
	private void Place()
	{
		if (_quietSmoke != null) QuietSmoke();
		bool underway = _landOn || _airMode != 0 || _arriveStart >= 0f;
		if (underway) CalmSince = Time.time;
		Vector3 flatFwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up);
		// When the owner faces straight up or down the frame is skipped, leaving last frame's
		// pose.
		if (flatFwd.sqrMagnitude < 0.0001f) return;
		Quaternion rot = Quaternion.LookRotation(flatFwd.normalized, Vector3.up);
		float tilt = Munin ? Shoulder.MuninTilt : -Shoulder.HuginTilt;
		// Both ravens face the way their owner faces.
		float swing = Mathf.Atan2(flatFwd.x, flatFwd.z) * Mathf.Rad2Deg;
		// Eases toward the owner's yaw at a per-raven rate scaled by frame time, and snaps after a
		// gap of three or more frames.
		_bodyYaw = _bodyYawSet && Time.frameCount - _bodyYawFrame < 3
			? Mathf.LerpAngle(_bodyYaw, swing, Mathf.Clamp01(Time.deltaTime * (Munin ? Shoulder.TurnFollowMunin : Shoulder.TurnFollowHugin)))
			: swing;
		_bodyYawSet = true; _bodyYawFrame = Time.frameCount;
		base.transform.rotation = Quaternion.Euler(0f, _bodyYaw, 0f) * Quaternion.AngleAxis(tilt, Vector3.forward) * Quaternion.Euler(Shoulder.Rotation);
		// Munin sits on the mirrored side.
		Vector3 offAt = Munin ? new Vector3(-Shoulder.Offset.x, Shoulder.Offset.y, Shoulder.Offset.z) : Shoulder.Offset;
		base.transform.position = Bone.position + rot * offAt;
		bool airNow = _airMode != 0 || _arriveStart >= 0f;
		// Lift comes from ShoulderFit only on the perch; in the air it goes to 0. It moves 1 m/s
		// in the air or when landing, and 0.6 m/s otherwise; the first frame snaps.
		float fitLift = airNow ? 0f : ShoulderFit.Lift(Player, Munin, base.transform.position);
		_lift = _liftSet ? Mathf.MoveTowards(_lift, fitLift, Time.deltaTime * (airNow || _landOn ? 1f : 0.6f)) : fitLift;
		_liftSet = true;
		base.transform.position += Vector3.up * (_lift - Shoulder.PerchDrop);
		// Saved before Life's nudge, which is applied only while perched.
		SeatNow = base.transform.position;
		if (!airNow && !_landOn && Life != null) base.transform.position += Life.PinNudge;
		// True from AirStep means a flight owns the transform this frame.
		if (Life != null && AirStep(rot)) { Life.Apply(); return; } // on the way or hovering
		if (_landOn && Life != null)
		{
			// The landing is kept in the player's frame.
			Quaternion bodyDown = base.transform.rotation;
			if (_landFresh)
			{
				// The offsets are kept in the seat's frame, so the landing path moves with the
				// owner.
				_landOff = Quaternion.Inverse(bodyDown) * (_landFrom - base.transform.position);
				_landTurn = Quaternion.Inverse(bodyDown) * _landRot;
				_landFresh = false;
			}
			float weight;
			bool going = Life.StepLand(out weight);
			// Weight 0 keeps the start pose and 1 the seat. The measured LandFix offset is added
			// along the landing's progress.
			base.transform.position += bodyDown * (_landOff * (1f - weight)) + rot * LandFix(Life.LandU);
			base.transform.rotation = Quaternion.Slerp(bodyDown * _landTurn, bodyDown,
				Mathf.Clamp01(weight * LandTurnRate));
			if (!going) { _landOn = false; AnimDirector.Release(gameObject, this); }
			return;
		}
		// The settle: from where she was onto the perch, longer for a bigger turn.
		if (_settleStart >= 0f)
		{
			if (_settleFresh)
			{
				_settleOff = _settleFrom - base.transform.position;
				_settleFresh = false;
				// Adds 0.35 s per 180° of turn: a 0.3 s settle with a 90° turn lasts 0.475 s.
				_settleLen += Quaternion.Angle(_settleRot, base.transform.rotation) / 180f * 0.35f;
			}
			float p = (Time.time - _settleStart) / _settleLen;
			if (p >= 1f) { _settleStart = -1f; AnimDirector.Release(gameObject, this); } // the settle stands in for a landing: it ends the hold the same way
			else
			{
				// At p = 0.5, e = 0.5, so half the offset and half the turn remain.
				float e = p * p * (3f - 2f * p); // smoothstep
				base.transform.position += _settleOff * (1f - e);
				base.transform.rotation = Quaternion.Slerp(_settleRot, base.transform.rotation, e);
			}
		}
		if (_arriveStart >= 0f && _arriveWaiting)
		{
			if (Time.time < _arriveStart)
			{
				base.transform.position = _from; // hidden, waiting for the fly-in to start
				// Any renderer enabled during the wait is hidden again and recorded, so it is
				// restored at the start.
				if (_hidden != null) { GetComponentsInChildren<Renderer>(true, Pieces); foreach (Renderer r in Pieces) if (r.enabled) { r.enabled = false; _hidden.Add(r); } Pieces.Clear(); }
				return;
			}
			// At the start she is shown, the template's despawn effect plays at the start point,
			// her animator is perched, and the clock restarts from now.
			_arriveWaiting = false;
			ArriveHide(false);
			Raven tpl = Shoulder.Template(Munin);
			if (tpl != null && tpl.m_despawnEffect != null)
				tpl.m_despawnEffect.Create(_from, Quaternion.identity, null, 0.7f, -1, default);
			Shoulder.Perch(GetComponentInChildren<Animator>(), true);
			_arriveStart = Time.time; _arcPrev = _from;
		}
		if (_arriveStart >= 0f)
		{
			float phase = (Time.time - _arriveStart) / _arriveLen;
			if (phase >= 1f) { _arriveStart = -1f; if (!_landOn) AnimDirector.Release(gameObject, this); }
			else
			{
				// Phase 0.5 gives e = 0.75. The lift sin(eπ)·_arriveArc peaks at e = 0.5, about
				// 29% into the time.
				float e = 1f - (1f - phase) * (1f - phase); // ease-out: lift off fast, glide in slow
				Vector3 goal = base.transform.position;
				Vector3 pos = Vector3.Lerp(_from, goal, e) + Vector3.up * Mathf.Sin(e * Mathf.PI) * _arriveArc;
				Vector3 flow = goal - pos;
				flow = Vector3.ProjectOnPlane(flow, Vector3.up);
				// She turns toward the seat only when the flat distance is over 2 cm, so she does
				// not spin at the goal.
				if (flow.sqrMagnitude > 0.0004f) base.transform.rotation = Quaternion.LookRotation(flow.normalized, Vector3.up) * Quaternion.Euler(Shoulder.Rotation);
				base.transform.position = pos;
				if (Life != null) Life.HoldPerchRoots();
				// The speed between frames is passed on to the motor, so the hand-off keeps her
				// momentum.
				Vector3 carried = Time.deltaTime > 0f ? (pos - _arcPrev) / Time.deltaTime : Vector3.zero; _arcPrev = pos;
				// Once the arrival animation is done (or after the longest wait), the motor takes over.
				float elapsed = Time.time - _arriveStart;
				if (Life != null && elapsed >= ArriveWake && (!StillHidden() || elapsed >= ArriveWakeMax))
					ArriveFlight(pos, base.transform.rotation, carried);
				return;
			}
		}
		if (Life != null) Life.Apply();
	}

	// ===================== the air: the way back =====================

	private readonly ScoutPlan _orderScout = new ScoutPlan { Ahead = Orders.ScoutAhead, Up = Orders.ScoutUp };
	/// <summary>
	/// The trick plans in index order: loop, barrel, spin.
	/// </summary>
	private readonly TrickPlan[] _tricks = { new TrickPlan(OrderLoop), new TrickPlan(OrderBarrel), new TrickPlan(OrderSpin) };
	/// <summary>
	/// Any mode not otherwise matched is clamped into the trick range.
	/// </summary>
	private FlightPlan OrderPlan(int o) => o == OrderFollow ? _follow : o == OrderRoost ? _circle : o == OrderScout ? _orderScout : _tricks[Mathf.Clamp(o - OrderLoop, 0, 2)];

	/// <summary>
	/// Snapshots the order, resets the timers, restarts a trick and launches her up 2.5 and 1.2
	/// toward her side, plus the owner's velocity.
	/// </summary>
	private void BeginOrder(Vector3 carry, Quaternion facing)
	{
		_ordMode = _ordNow;
		_outEnd = -1f; _homeSince = -1f; _airSince = Time.time; _outMode = OutCircle;
		// A random phase of 0–10 passed to Home.
		_ring = Random.Range(0f, 10f); // its own sky
		if (Orders.IsTrick(_ordMode)) _tricks[_ordMode - OrderLoop].Begin();
		Vector3 across = facing * new Vector3(Munin ? -1f : 1f, 0f, 0f);
		Motor.Launch(Vector3.up * 2.5f + across * 1.2f + carry, OrderPlan(_ordMode).Name, 1f);
	}

	internal RavenMotor Motor => _motor ??= RavenMotor.Of(gameObject, Munin, Player);

	/// <summary>One frame in the air. False while she is on the perch.</summary>
	private bool AirStep(Quaternion facing)
	{
		float dt = Time.deltaTime;
		Vector3 before = base.transform.position;
		Quaternion beforeRot = base.transform.rotation;
		if (Time.time >= _hoverCheck) { _hoverCheck = Time.time + HoverEvery; _hoverWant = Shoulder.Hovering(Player); }
		Vector3 carry = Player.GetVelocity();
		if (Time.time >= _outCheck) { _outCheck = Time.time + HoverEvery; _outNow = Outing.Of(Player, Munin); _ordNow = Orders.Of(Player, Munin); }
		RavenMotor m = Motor;
		// An order given while she hovers or is out: that flight yields at once.
		if ((_airMode == AirHover || _airMode == AirOut) && _ordNow != 0
			&& AnimDirector.Take(gameObject, RavenAct.Command, this, "order: " + Orders.Names[_ordNow]))
		{
			if (_airMode == AirHover && Life != null) Life.Hovering = false;
			_airMode = AirOrder;
			BeginOrder(carry, facing);
		}
		// On the perch: an order first, then hover, then an outing; otherwise she stays.
		if (_airMode == 0)
		{
			bool underway = _arriveStart >= 0f;
			// If the order is refused, the hover and outing checks still run. A refused hover
			// keeps her perched.
			if (_ordNow != 0 && !_landOn && !underway
				&& AnimDirector.Take(gameObject, RavenAct.Command, this, "order: " + Orders.Names[_ordNow]))
			{
				_airMode = AirOrder; _airPos = before; _airTurn = beforeRot;
				BeginOrder(carry, facing);
			}
			else if (_hoverWant && !underway)
			{
				if (!AnimDirector.Take(gameObject, RavenAct.Hover, this, "dance")) return false;
				_airMode = AirHover; _airSince = Time.time; _airPos = before; _airTurn = beforeRot;
				m.Launch(Vector3.up * 1.5f + carry, _hover.Name, 1f);
			}
			else if (_outNow != 0 && !_landOn && !underway)
			{ if (AnimDirector.Take(gameObject, RavenAct.Outing, this, _outNow == OutAlong ? "outing: along" : _outNow == OutScout ? "outing: scouting" : "outing: circling"))
			{
				_airMode = AirOut; _airSince = Time.time; _airPos = before; _airTurn = beforeRot; _outMode = _outNow; _outEnd = -1f;
				_ring = Random.Range(0f, 10f); // its own sky
				Vector3 across = facing * new Vector3(Munin ? -1f : 1f, 0f, 0f);
				m.Launch(Vector3.up * 2.5f + across * 1.2f + carry, OutPlan(_outMode).Name, 1f);
			} else return false; }
			else return false;
		}
		// Back to where she was in the air, not where the perch put her this frame.
		base.transform.position = _airPos; base.transform.rotation = _airTurn;
		// A missing body is relaunched with the owner's velocity.
		if (m.Body == null) m.Launch(carry, "", 1f);
		if (Vector3.Distance(_airPos, Player.transform.position) > FarAway)
		{
			Vector3 fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
			// She is moved 5 up and 6 behind the owner, matching the owner's velocity.
			_airPos = Player.transform.position + Vector3.up * 5f - fwd * 6f;
			base.transform.position = _airPos;
			m.Body.Vel = carry;
		}
		// Turn to hover from the way back, or from an order or outing that has ended.
		if (_hoverWant && (_airMode == AirRide
			|| (_airMode == AirOrder && _ordNow == 0) || (_airMode == AirOut && _outNow == 0)))
		{ if (AnimDirector.Take(gameObject, RavenAct.Hover, this, "dance")) { _airMode = AirHover; _lingerUntil = -1f; _homeSince = -1f; _hoverEnd = -1f; _followUntil = -1f; if (m.Body != null) m.Body.NewLeg(); } }
		if (_airMode == AirHover && _hoverWant) _lingerUntil = -1f;
		else if (_airMode == AirHover && _lingerUntil < 0f) _lingerUntil = Time.time + (Munin ? Random.Range(0.3f, 1.4f) : Random.Range(0f, 0.6f));
		bool hovering = _airMode == AirHover && (_hoverWant || Time.time < _lingerUntil);
		// While any flight is active, the homing timer stays unset.
		if (hovering || (_airMode == AirOut && _outNow != 0) || (_airMode == AirOrder && _ordNow != 0) || (_airMode == AirHover && _followUntil > Time.time)) _homeSince = -1f;
		if (hovering) { _hoverEnd = -1f; _followUntil = -1f;
			m.SetPlan(_hover.Name); _hover.Step(m, this, facing, carry, dt);
		}
		else if (_airMode == AirOrder && _ordNow != 0)
		{
			// A new order in mid-flight swaps plans and restarts a trick.
			if (_ordNow != _ordMode) { _ordMode = _ordNow; _outEnd = -1f; if (Orders.IsTrick(_ordMode)) _tricks[_ordMode - OrderLoop].Begin(); }
			FlightPlan order = OrderPlan(_ordMode);
			m.SetPlan(order.Name); order.Step(m, this, facing, carry, dt);
		}
		else if (_airMode == AirOut && _outNow != 0)
		{ FlightPlan plan = OutPlan(_outMode);
			m.SetPlan(plan.Name); plan.Step(m, this, facing, carry, dt);
		}
		else if (_airMode == AirHover && Following(carry))
		{
			m.SetPlan(_trail.Name); _trail.Step(m, this, facing, carry, dt);
		}
		else
		{
			if (_homeSince < 0f) _homeSince = Time.time;
			// After a hover she aims 0.7 behind and 0.5 above the seat until the body is final, or
			// until 1.5 s have passed.
			bool levelDown = _airMode == AirHover && !m.Body.Final;
			Vector3 above = Vector3.zero;
			if (levelDown)
			{
				if (_hoverEnd < 0f) _hoverEnd = Time.time;
				Vector3 flat = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up).normalized;
				above = before - flat * 0.7f + Vector3.up * 0.5f; // over the shoulder she is about to come to
				if (Time.time - _hoverEnd > 1.5f) { m.Body.MarkFinal(); levelDown = false; }
			}
			if (_airMode == AirOut || _airMode == AirOrder) { if (_outEnd < 0f) _outEnd = Time.time; }
			// Outings and orders home from base speed 7 counted from _outEnd, the way back uses
			// FlyInSpeed counted from take-off, and a hover uses a fixed 4.
			float speed = _airMode == AirOut || _airMode == AirOrder ? m.Body.HomeSpeed(7f, carry, Time.time - _outEnd)
				: _airMode == AirRide ? m.Body.HomeSpeed(FlyInSpeed, carry, Time.time - _airSince) : 4f;
			// On arrival, or after 25 s of homing, the seat pose is restored before LandFrom, so
			// the landing starts from where she flew. Returning false lets Place run the landing
			// this same frame.
			if (m.Home(before, Player, speed, dt, false, _ring, levelDown, above) || Time.time - _homeSince > 25f)
			{
				if (ShoulderLife.LogLandings && object.ReferenceEquals(Player, Player.m_localPlayer) && Plugin.Instance != null)
					Plugin.Instance.Log($"Landing (pin {_airMode}): facing {Mathf.RoundToInt(m.Body.YawOff(Player.transform.forward))}° off the owner's way, {Mathf.RoundToInt(Vector3.Distance(base.transform.position, before) * 100f)} cm from the seat, speed {m.Body.Speed:0.0}");
				Vector3 was = base.transform.position; var wasRot = base.transform.rotation;
				_airMode = 0; _homeSince = -1f; base.transform.position = before; base.transform.rotation = beforeRot;
				LandFrom(was, wasRot);
				return false; // on the perch
			}
		}
		// Saved so the next frame resumes from here.
		_airPos = base.transform.position; _airTurn = base.transform.rotation;
		return true;
	}

	/// <summary>Where she hovers beside the player, drifting gently.</summary>
	internal Vector3 HoverPoint(Quaternion facing)
	{
		// A little above her own head.
		float headY = Player.transform.position.y + 1.55f * Player.transform.localScale.y;
		float big = Life != null ? Shoulder.SizeFor(Life.Level) : 1f;
		float side = Mathf.Lerp(HoverSide, HoverSideTop, Mathf.InverseLerp(Mathf.Clamp(Shoulder.SmallestShare, 0.1f, 1f), 1f, big));
		Vector3 offset = facing * new Vector3(Munin ? -side : side, 0f, -0.05f);
		float p = Munin ? 2.1f : 0f;
		float up = Mathf.Sin(Time.time * DriftHz * 2 * Mathf.PI + p) * DriftUp
				 + Mathf.Sin(Time.time * DriftHz * 1.73f * 2 * Mathf.PI + p * 1.7f) * DriftUp * 0.4f;
		Vector3 drift = facing * new Vector3(
			Mathf.Sin(Time.time * DriftHz * 0.61f * 2 * Mathf.PI + p) * DriftSide,
			0f,
			Mathf.Sin(Time.time * DriftHz * 0.83f * 2 * Mathf.PI + p * 0.5f) * DriftSide);
		return new Vector3(Player.transform.position.x, headY + HoverHeight + up, Player.transform.position.z) + offset + drift;
	}

	internal static float HoverHeight = 0.35f, HoverSide = 0.6f, HoverSideTop = 0.85f, DriftUp = 0.12f, DriftSide = 0.06f, DriftHz = 0.35f;
	private readonly HoverPlan _hover = new HoverPlan();
	private readonly FollowPlan _follow = new FollowPlan();
	private readonly CirclePlan _circle = new CirclePlan();
	private readonly ScoutPlan _scout = new ScoutPlan();
	private readonly TrailPlan _trail = new TrailPlan();
	private float _followUntil = -1f;
}
