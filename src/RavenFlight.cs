using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The way a bird flies. Each bird keeps its own values.
    /// </summary>
    internal sealed class FlightStyle
    {
        public float Cruise, Top, Accel, Turn, Bank, Glide, Beat;
    }
    internal static class RavenFlight
    {
        internal static readonly FlightStyle Hugin = new FlightStyle
        {
            Cruise = 9f, Top = 13f, Accel = 13f, Turn = 160f, Bank = 40f,
            Glide = 0.7f, Beat = 0.57f
        };
        internal static readonly FlightStyle Munin = new FlightStyle
        {
            Cruise = 11f, Top = 15f, Accel = 19f, Turn = 240f, Bank = 60f,
            Glide = 0.2f, Beat = 1.15f
        };
        internal static FlightStyle For(bool munin)
        {
            return munin ? Munin : Hugin;
        }

        /// <summary>
        /// One bird's own way of flying: the raven's numbers, each moved by up to Spread either
        /// way by the seed, so the same seed always gives the same bird. Nerves (from 1.35 for a
        /// raven new to you down to 0.8 for a trusting one) make it quicker off the mark, sharper in
        /// the turns, faster in the beat and less given to gliding; NervesWeight says how much.
        /// </summary>
        internal static FlightStyle Personal(bool munin, int seed, float nerves)
        {
            FlightStyle b = For(munin);
            System.Random rng = new System.Random(seed);
            float spread = RavenMotor.Spread;
            // With a spread of 0.08 each factor lies between 0.92 and 1.08.
            System.Func<float> own = () => 1f + ((float)rng.NextDouble() * 2f - 1f) * spread;
            // A weight of 0 leaves the nerves out; 1 takes them whole.
            float n = Mathf.Lerp(1f, nerves, Mathf.Clamp01(RavenMotor.NervesWeight));
            return new FlightStyle
            {
                Cruise = b.Cruise * own(),
                Top = b.Top * own(),
                Accel = b.Accel * own() * n,
                Turn = b.Turn * own() * n,
                Bank = b.Bank * own(),
                Glide = Mathf.Clamp01(b.Glide * own() / n),
                Beat = b.Beat * own() * n
            };
        }

        // Offsets by distance: none from 6 m out, blended between the
        // table's entries, and back to none at the closest end.
        internal static readonly float[] FixAt = { 4f, 2f, 1f, 0.5f };
        internal static readonly Vector3[] FlyFixes = new Vector3[4];
        internal static Vector3 FlyFix(float d)
        {
            // Example: FixAt {4,2,1,0.5}; at d = 3 the offset is halfway between FlyFixes[1] and
            // FlyFixes[0], at d = 5 halfway from FlyFixes[0] to none.
            if (d >= 6f) return Vector3.zero;
            if (d >= FixAt[0]) return Vector3.Lerp(FlyFixes[0], Vector3.zero,
                (d - FixAt[0]) / (6f - FixAt[0]));
            // FixAt must fall strictly, or a segment divides by zero or blends the wrong way.
            for (int i = 0; i < FixAt.Length - 1; i++)
                if (d >= FixAt[i + 1])
                    return Vector3.Lerp(FlyFixes[i + 1], FlyFixes[i],
                        (d - FixAt[i + 1]) / (FixAt[i] - FixAt[i + 1]));
            // Below 0.5 m the offset shrinks linearly to none at d = 0.
            return Vector3.Lerp(Vector3.zero, FlyFixes[FixAt.Length - 1], d / FixAt[FixAt.Length - 1]);
        }
        internal static Vector3 FlyFix(float d, Player owner)
        {
            if (owner == null) return Vector3.zero;
            Vector3 fwd = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up);
            // A forward pointing straight up or down has no flat heading, so no offset is given.
            if (fwd.sqrMagnitude <= 0.0001f) return Vector3.zero;
            return Quaternion.LookRotation(fwd.normalized, Vector3.up)
                * FlyFix(d);
        }
        // What each bird is doing this moment.
        internal static readonly float[] NowDist = { -1f, -1f };
        internal static readonly float[] NowSpeed = new float[2];
        internal static readonly bool[] NowFinal = new bool[2];
        internal static void Note(bool munin, float dist, float speed, bool final)
        {
            // Slot 0 is Hugin and slot 1 is Munin in all three arrays; a distance of -1 means not
            // yet noted.
            int i = munin ? 1 : 0;
            NowDist[i] = dist;
            NowSpeed[i] = speed;
            NowFinal[i] = final;
        }
        internal static float FlareDistance = 3f;
        internal static float TurnFrom = 6f;

    }

    /// <summary>
    /// How a raven flies — one body for Hugin and Munin, with their
    /// own numbers from <see cref="FlightStyle"/>.
    /// </summary>
    internal sealed class FlightBody
    {
        internal static float LaunchSeconds = 1.2f;
        private readonly Transform _t;
        private readonly ShoulderLife _life;
        private FlightStyle _s;
        private readonly bool _munin;
        internal Vector3 Vel;
        private Vector3 _acc;
        private float _bank, _pitch, _yaw;
        private float _cycleUntil;
        private bool _gliding;
        internal static float TurnBelow = 0.8f, BrakeGain = 3f;
        internal static float HoverBeat = 1.15f;
        internal static float ApproachBack = 0.3f, ApproachUp = 0.7f, ApproachSide = 1.6f;
        internal static float ChaseFrom = 4f, ChaseFull = 10f, ChaseBoost = 0.7f;
        internal float Speed { get { return Vel.magnitude; } }
        private float _age;
        /// <summary>
        /// Seconds flown since the launch, counted by Toward. A body launched already in the air
        /// starts at LaunchSeconds.
        /// </summary>
        internal float Age { get { return _age; } }

        internal FlightBody(Transform t, ShoulderLife life, bool munin, Vector3 vel)
        {
            _t = t;
            _life = life;
            _s = RavenFlight.For(munin);
            Vel = vel;
            _munin = munin;
            // The heading the body starts with, without the seat's own turn.
            Quaternion body = t.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 fwd = body * Vector3.forward;
            _yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            _cycleUntil = Time.time + UnityEngine.Random.Range(0.6f, 1.2f);
        }

        internal Vector3 Wave(float near, float seed)
        {
            // Zero up to 4 m away, full at 10 m and beyond.
            float u = Mathf.Clamp01((near - 4f) / 6f);
            if (u <= 0f) return Vector3.zero;
            float rise = _munin ? 0.6f : 1f;
            float hz = _munin ? 0.6f : 0.4f;
            return Vector3.up
                * Mathf.Sin((Time.time + seed) * hz * Mathf.PI * 2f) * rise * u;
        }


        // Lands only on the final approach: close, still against the
        // owner and turned the seat's way — or after lingering near.
        internal static float LandReach = 0.45f;
        internal static float HoverStill = 1.8f, HoverTurned = 35f, HoverWait = 0.8f;
        internal static float LandAbove = 0.3f;
        private float _nearFor = 0f;
        internal bool CanLand(float left, Vector3 ownerVel)
        {
            // The lingering count resets as soon as the bird is 1.5 m away or more.
            _nearFor = left < 1.5f ? _nearFor + Time.deltaTime : 0f;
            float still = (Vel - ownerVel).magnitude;
            // With no seat heading given, facing does not hold up a landing.
            float turned = float.IsNaN(_seatYaw) ? 0f : Mathf.Abs(Mathf.DeltaAngle(_yaw, _seatYaw));
            // Nothing lands before MarkFinal or HomeAim sets _final, whatever the distance.
            return _final && ((left < LandReach && still < HoverStill && turned < HoverTurned)
                || _nearFor > HoverWait);
        }
        internal void Airborne() { _age = LaunchSeconds; }

        /// <summary>
        /// A new leg of a flight already going: the approach of the last leg is forgotten, so the
        /// bird lands only at the end of this one. Speed, heading and age carry on.
        /// </summary>
        internal void NewLeg()
        {
            _final = false;
            _nearFor = 0f;
            _hintYaw = _seatYaw = float.NaN;
            _hintWeight = 0f;
        }

        /// <summary>
        /// The transform was placed from outside (a driven path): the heading, bank and pitch are
        /// taken from where it now points, and the turning push is dropped, so free flight picks up
        /// from there without a jerk.
        /// </summary>
        internal void Synced()
        {
            Quaternion body = _t.rotation * Quaternion.Inverse(Quaternion.Euler(Shoulder.Rotation));
            Vector3 e = body.eulerAngles;
            _yaw = e.y;
            _pitch = -Mathf.DeltaAngle(0f, e.x);
            _bank = -Mathf.DeltaAngle(0f, e.z);
            _acc = Vector3.zero;
        }
        internal void MarkFinal() { _final = true; }
        internal static float LandBehind = 0.4f, LandOut = 0.2f;
        internal void Bounce(float back, float up) { Vel = -Vel * back + Vector3.up * up; }
        private bool _final;
        private float _hintYaw = float.NaN, _seatYaw = float.NaN;
        private float _hintWeight;
        internal float AccelMul = 1f;
        /// <summary>
        /// The numbers this body flies by. The motor sets them per leg and per frame: the bird's
        /// personal style scaled by its template mix.
        /// </summary>
        internal FlightStyle Style { get { return _s; } set { _s = value; } }
        internal bool Final { get { return _final; } }
        internal void FaceHint(Vector3 forward, float weight)
        {
            // The seat's direction and how strongly to turn to it.
            Vector3 e = new Vector3(forward.x, 0f, forward.z);
            if (e.sqrMagnitude < 0.0001f) return;
            _hintYaw = Mathf.Atan2(e.x, e.z) * Mathf.Rad2Deg;
            _hintWeight = Mathf.Clamp01(weight);
            // _hintYaw is cleared by every Face call, while _seatYaw is kept for the landing
            // check.
            _seatYaw = _hintYaw;
        }

        internal float Toward(Vector3 target, float speed, bool arrive, float sharp, float dt)
        {
            return Toward(target, speed, arrive, sharp, dt, Vector3.zero);
        }

        /// <summary>
        /// Toward a point, at speed — the carry is added to the aim's
        /// direction.
        /// </summary>
        internal float Toward(Vector3 target, float speed, bool arrive, float sharp, float dt, Vector3 carry)
        {
            // A zero or negative step changes nothing, which also keeps the divide by dt below
            // safe.
            if (dt <= 0f) return Vector3.Distance(_t.position, target);
            _age += dt;

            // The push ramps up after launch, eased so there is no
            // corner at the release.
            float ramp = Mathf.Clamp01(_age / Mathf.Max(0.1f, LaunchSeconds));
            // Smoothstep: at half the launch time ramp is 0.5, at full time 1, with zero slope at
            // both ends.
            ramp = ramp * ramp * (3f - 2f * ramp);
            speed *= Mathf.Lerp(0.3f, 1f, ramp);
            Vector3 to = target - _t.position;
            float dist = to.magnitude;
            float desired = speed;
            if (arrive) desired = Mathf.Min(speed,
                Mathf.Sqrt(2f * _s.Accel * (dist < 2f ? 0.4f : 0.7f) * Mathf.Max(0f, dist - 0.05f)) + 0.1f);
            if (arrive && dist < 3f) desired = Mathf.Min(desired, dist * BrakeGain + 0.05f);
            Vector3 want = (dist > 0.001f ? (to / dist) * desired : Vector3.zero) + carry;
            float accel = _s.Accel * (arrive && dist < 3f ? 1.8f : 1f)
                * (1f + sharp * 0.5f) * Mathf.Lerp(0.5f, 1f, ramp) * AccelMul;
            // Aims to close the speed gap in a quarter second, with the change held to accel per
            // second.
            Vector3 next = Vel
                + Vector3.ClampMagnitude((want - Vel) / 0.25f, accel) * dt;

            float nextSpeed = next.magnitude;
            // Below 2 m/s, or from near rest, the turn is not rate-limited so a slow bird can spin
            // freely.
            if (nextSpeed > 2f && Vel.sqrMagnitude > 1f)
            {
                // The turn rate is 2.5 times faster at 2 m/s, falling to the style's own rate at
                // top speed.
                float tr = _s.Turn * (1f + sharp)
                    * Mathf.Lerp(2.5f, 1f, Mathf.InverseLerp(2f, _s.Top, nextSpeed))
                    * Mathf.Lerp(1f, AccelMul, 0.5f);
                next = Vector3.RotateTowards(Vel, next, tr * Mathf.Deg2Rad * dt, accel * dt);
            }
            // Smoothed acceleration that feeds the bank in Face and the wing effort in Wings.
            _acc = Vector3.Lerp(_acc, (next - Vel) / dt, Mathf.Clamp01(dt * 8f));
            Vel = next;
            _t.position += Vel * dt;
            return Vector3.Distance(_t.position, target);
        }

        /// <summary>
        /// A fast owner has to carry the bird along: the speed is at
        /// least a bit over the owner's, and a chase over a wide gap
        /// adds a boost.
        /// </summary>
        internal float HomeSpeed(float baseSpeed, Vector3 ownerVel, float chasing)
        {
            // Example: an owner at 8 m/s makes the floor 8 × 1.25 + 3 = 13 m/s.
            float base_ = Mathf.Max(baseSpeed, ownerVel.magnitude * 1.25f + 3f);
            // The boost starts at a 4 m gap and is full at 10 m, which with defaults is 70% extra.
            return base_ * (1f + Mathf.Clamp01((chasing - ChaseFrom) / Mathf.Max(0.1f, ChaseFull - ChaseFrom)) * ChaseBoost);
        }
        internal Vector3 HomeAim(Vector3 shoulder, Player owner)
        {
            // Without an owner there is no forward to aim by, so it goes straight to the seat.
            if (owner == null) _final = true;
            if (_final) return OverSeat(shoulder, owner);

            Vector3 fwd = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, fwd) * (_munin ? -1f : 1f);
            Vector3 front = shoulder - fwd * ApproachBack + Vector3.up * ApproachUp + side * ApproachSide;
            Vector3 away = _t.position - shoulder;

            // Reached or overrun: the landing takes it from here.
            if (Vector3.Dot(away, fwd) < -0.5f) _final = true;
            if (Vector3.Distance(_t.position, front) < 1f) _final = true;
            return _final ? OverSeat(shoulder, owner) : front;
        }

        internal float YawOff(Vector3 forward)
        {
            return Mathf.Abs(Mathf.DeltaAngle(_yaw, Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg));
        }

        /// <summary>
        /// Where to land on the shoulder: over it, facing the way the
        /// owner faces.
        /// </summary>
        private Vector3 OverSeat(Vector3 seat, Player owner)
        {
            if (owner == null) return seat + Vector3.up * LandAbove;
            Vector3 fwd = Vector3.ProjectOnPlane(owner.transform.forward, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, fwd) * (_munin ? -1f : 1f);
            return seat + Vector3.up * LandAbove - fwd * LandBehind + side * LandOut;
        }

        internal void Face(float dt, float flare)
        {
            Vector3 hv = new Vector3(Vel.x, 0f, Vel.z);
            float spd = hv.magnitude;
            // Flying direction counts not at all below 0.5 m/s and fully from 3 m/s.
            float w = Mathf.Clamp01((spd - 0.5f) / 2.5f);
            float yawTarget = spd > 0.01f ? Mathf.Atan2(hv.x, hv.z) * Mathf.Rad2Deg : _yaw;
            float yaw = Mathf.LerpAngle(_yaw, yawTarget, w);
            float hintWt = 0f;
            float hintHere = 1f - Mathf.Clamp01((spd - TurnBelow) / 2.2f);
            if (!float.IsNaN(_hintYaw))
            {
                // When slow, the seat's heading wins however weak the hint was.
                hintWt = Mathf.Max(_hintWeight * hintHere, 1f - w);
                yaw = Mathf.LerpAngle(yaw, _hintYaw, hintWt);
            }
            _yaw = Mathf.LerpAngle(_yaw, yaw, Mathf.Clamp01(dt * (6f + 14f * hintWt)));
            // Hints last one frame; FaceHint must be called again each frame to hold them.
            _hintYaw = float.NaN;
            _hintWeight = 0f;
            Vector3 right = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
            float lateral = Vector3.Dot(_acc, right);
            // Smoothstep of the flare; at full flare the bank and pitch fall to level.
            float k = flare * flare * (3f - 2f * flare);
            // Bank is the lean a coordinated turn at this sideways push would take, made 30%
            // stronger and capped at the style's Bank.
            float bankTarget = Mathf.Clamp(Mathf.Atan2(lateral, 9.81f) * Mathf.Rad2Deg * 1.3f,
                -_s.Bank, _s.Bank) * (1f - k);
            _bank = Mathf.Lerp(_bank, bankTarget, Mathf.Clamp01(dt * (5f + k * 5f)));
            // Climb angle taken from at least 1.5 m/s of flat speed, so a near-still climb does
            // not point straight up, then held to -40..28 degrees.
            float pitchTarget = (Mathf.Clamp(Mathf.Atan2(Vel.y, Mathf.Max(spd, 1.5f)) * Mathf.Rad2Deg * 0.7f, -40f, 28f)
                + flare * 20f) * (1f - k);
            _pitch = Mathf.Lerp(_pitch, pitchTarget, Mathf.Clamp01(dt * (5f + k * 5f)));
            _t.rotation = Quaternion.Euler(-_pitch, _yaw, -_bank) * Quaternion.Euler(Shoulder.Rotation);
        }
        internal void Wings(float dt, float flare)
        {
            if (_life == null) return;
            float spd = Vel.magnitude;
            float gain = spd > 0.1f ? Vector3.Dot(_acc, Vel / spd) : 0f;
            float need = Mathf.Clamp01(Vel.y / 3f)
                + Mathf.Clamp01(gain / (_s.Accel * 0.5f)) + flare + (spd < 4f ? 0.6f : 0f);
            float target;
            // Flaring always beats at the hover rate and ends any glide.
            if (flare > 0.5f) { _gliding = false; target = _s.Beat * HoverBeat; }
            else if (need > 0.35f) { _gliding = false; _cycleUntil = Time.time + UnityEngine.Random.Range(0.8f, 1.5f);
                target = _s.Beat * (1f + Mathf.Clamp01(need) * 0.8f); }
            else if (Vel.y < -2.5f && spd > 7f) target = 0f;
            else
            {
                if (Time.time >= _cycleUntil)
                {
                    // A glide never follows a glide; the chance of starting one is Glide plus 0.2.
                    _gliding = !_gliding && UnityEngine.Random.value < _s.Glide + 0.2f;
                    _cycleUntil = Time.time + (_gliding
                        ? UnityEngine.Random.Range(0.6f, 1.4f) * (0.6f + _s.Glide)
                        : UnityEngine.Random.Range(0.9f, 1.8f) * (1.4f - _s.Glide));
                }
                target = _gliding ? 0f : _s.Beat;
            }
            // The rate moves at most 4 per second so wing beats never jump.
            _life.FlapRate = Mathf.MoveTowards(_life.FlapRate, target, dt * 4f);
            ShoulderLife sl = _life;
            sl.Flare = flare;
            sl.Flight.Effort = Mathf.Clamp01(need);
            sl.Flight.Climb = Mathf.Clamp(Vel.y / 3f, -1f, 1f);
            // Both wings ride the body's own bank, together with its cap.
            sl.Flight.Bank = _bank;
            sl.Flight.MaxBank = _s.Bank;
        }
    }
}
