using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>Life of the bird perched on your shoulder: what it looks at, how it turns, whether it sleeps.</summary>
    internal class ShoulderLife : MonoBehaviour
    {
        internal Player Player;
        internal bool Munin;
        internal int Level;

        /// <summary>How far away an enemy can be for the bird to look at it.</summary>
        internal static float LookRange = 20f;
        /// <summary>How far away a boss is when the bird goes looking for it.</summary>
        internal static float BossRange = 40f;
        /// <summary>How close a player has to be before the bird will look at them.</summary>
        internal static float PlayerRange = 6f;
        /// <summary>How far past straight ahead the bird can twist its neck sideways.</summary>
        private const float MaxYaw = 75f;
        /// <summary>How far up or down the bird can look, on its own.</summary>
        private const float MaxPitch = 35f;
        /// <summary>How fast the head turns, in degrees a second.</summary>
        private const float TurnSpeed = 220f;

        private Transform _head;
        private Transform _spine;
        private Quaternion _spineBase;
        private Quaternion _spineWritten;
        private bool _spineWrote;
        private Animator _anim;
        private Quaternion _look = Quaternion.identity;
        private Quaternion _base;
        private Quaternion _written;
        private bool _wrote;
        private Character _foe;
        private Transform _thing;
        private ZDOID _bossSeen = ZDOID.None;
        private float _nextSearch;
        private float _nextGlance;
        private float _glanceUntil;
        private float _awakeUntil;
        private float _nextCaw;
        private float _glanceYaw;
        private float _glancePitch;
        private int _eyes;

        /// <summary>How far the head tips down when it sleeps, in degrees.</summary>
        internal static float SleepyDegrees = MaxPitch;
        /// <summary>How much forward the sleeping bird's spine leans.</summary>
        internal static float HunchDegrees = 15f;

        private static bool _bonesLogged;

        /// <summary>Debug: drive the local player's bird's wings straight from the test values.</summary>
        internal static bool TestWings;
        internal static float TestOut;
        internal static float TestUp;
        internal static float TestElbow;

        /// <summary>Flapping after a hit: out and up, beating.</summary>
        internal static float FlapOut = 55f;
        internal static float FlapUp = MaxPitch;
        internal static float FlapBeat = 40f;
        internal static float FlapHz = 3f;
        /// <summary>How fast it beats while hovering.</summary>
        internal static float HoverHz = 2.1f;

        /// <summary>Gliding: wings held out far, nearly still.</summary>
        internal static float GlideOut = 70f;
        internal static float GlideUp = 10f;
        internal static float GlideElbow = 45f;

        private Wing _left;
        private Wing _right;
        private float _flapUntil;
        private float _out;
        private float _up;
        private float _elbow;

        /// <summary>Extra turn for the wing nearer the head, for poses that wrap one wing in.</summary>
        private float _inOut;
        private float _inUp;
        private float _inElbow;

        /// <summary>How hard it beats its wings to get airborne: how high it lifts them.</summary>
        internal static float TakeOffUp = 20f;
        /// <summary>How hard it beats its wings to get airborne: how far it waves them up and down.</summary>
        internal static float TakeOffBeat = 75f;
        internal static float TakeOffHz = 2.4f;
        private bool _takingOff;

        private const string RpcHeal = "RavenWatch_PoseHeal";

        /// <summary>
        /// A wing pose held for a moment: the angles for both wings, plus extra ones for the wing nearer the head.
        /// </summary>
        internal sealed class GiftPose
        {
            public float Out;
            public float Up;
            public float Elbow;
            public float InOut;
            public float InUp;
            public float InElbow;
            /// <summary>Added to the lift, swung seven times a second.</summary>
            public float Shake;

            public GiftPose(float o, float u, float e, float io, float iu, float ie, float shake)
            { Out = o; Up = u; Elbow = e; InOut = io; InUp = iu; InElbow = ie; Shake = shake; }
        }

        /// <summary>How far the wings spread while the player runs.</summary>
        internal static float RunOut = 50f;
        /// <summary>How far the wings are held down while the player runs.</summary>
        internal static float RunUp = -20f;
        internal static float RunElbow = 10f;
        /// <summary>How fast the player has to move over the ground before the wings come out.</summary>
        internal static float RunSpeed = 5f;
        /// <summary>How much its running gait beats the wings: how far up they swing, and the smaller tick back out.</summary>
        internal static float RunBeat = 7f;
        internal static float RunBeatHz = 1.8f;

        internal static readonly Dictionary<string, GiftPose> Poses = new Dictionary<string, GiftPose>
        {
            // Fury: out and up, shaking.
            { "fury", new GiftPose(65f, 30f, 50f, 0f, 0f, 0f, 4f) },
            // Out and up into a cry of its own.
            { "scream", new GiftPose(85f, 50f, 70f, 0f, 0f, 0f, 2f) },
            // Only the wing nearer the head folds forward around the player: a hug through the wings.
            { "heal", new GiftPose(0f, 0f, 0f, 70f, 15f, 70f, 0f) },
        };

        internal static float ScreamSeconds = 1.3f;
        internal static float HealSeconds = 2.5f;
        private string _moment;
        private float _momentUntil;
        private Vector3 _lastPos;
        private float _speed;
        internal bool Hovering;

        /// <summary>
        /// Asleep on the shoulder: idle, and with the speed turned down, which is the only way a looping
        /// idle reads as quiet.
        /// </summary>
        private bool Asleep { get { return Level <= 0 && Time.time >= _awakeUntil; } }

        internal static void Register()
        {
            RavenFx.Register(RpcHeal, delegate (Player p)
            { Moment(p, true, "heal", HealSeconds); });
        }

        /// <summary>Tells every client to play the heal pose on the player's bird.</summary>
        internal static void Hug(Player p)
        {
            RavenFx.Broadcast(RpcHeal, p, delegate (Player x)
            { Moment(x, true, "heal", HealSeconds); });
        }

        /// <summary>
        /// The bird on a player's shoulder holds a named pose for a moment, unless it is asleep.
        /// </summary>
        /// <param name="munin">which of the two birds</param>
        internal static void Moment(Player p, bool munin, string pose, float seconds)
        {
            ShoulderLife life = Shoulder.LifeOf(p, munin);
            // A sleeping bird ignores poses, and an unknown pose name is dropped here, so Wings
            // can always expect a known key while a pose is held.
            if (life == null || life.Asleep || !Poses.ContainsKey(pose)) return;
            life._moment = pose;
            life._momentUntil = Time.time + seconds;
        }

        /// <summary>Beats its wings at least this long, unless it is asleep.</summary>
        internal void Flap(float seconds)
        {
            if (Asleep) return;
            _flapUntil = Mathf.Max(_flapUntil, Time.time + seconds);
        }

        /// <summary>
        /// Starts beating its wings to get airborne, further out and faster than the ordinary flap,
        /// and keeps it awake for a minute.
        /// </summary>
        internal void TakeOff()
        {
            _takingOff = true;
            _awakeUntil = Time.time + 60f;
        }

        internal void Init(Player p, bool munin, int level)
        {
            Player = p;
            Munin = munin;
            Level = level;
            _anim = GetComponentInChildren<Animator>();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                // The first Neck or head bone found becomes the head; without one Apply turns no
                // bones at all, not even the wings.
                if (_head == null && (t.name == "Neck" || t.name.ToLowerInvariant() == "head")) _head = t;
                if (_spine == null && t.name == "Spine1") _spine = t;
            }
            _nextGlance = Time.time + Random.Range(3f, 7f);
            _left = FindWing(".l");
            _right = FindWing(".r");
            LogBones();
            RavenAura.Attach(gameObject, munin, level);
        }

        internal void Wake(float seconds)
        {
            _awakeUntil = Mathf.Max(_awakeUntil, Time.time + seconds);
        }

        internal void Apply()
        {
            if (Player == null) return;
            if (_eyes != EyeGlow.Version) { _eyes = EyeGlow.Version; EyeGlow.Apply(gameObject, Level); }
            if (_anim != null) _anim.speed = Asleep ? 0.5f : 1f;
            Player local = Player.m_localPlayer;
            // Birds on other players more than 50 m away (2500 is 50 squared) skip all bone work;
            // the animator speed above is still set for them.
            if (!ReferenceEquals(Player, local) && local != null
                && (Player.transform.position - local.transform.position).sqrMagnitude > 2500f)
                return;
            if (_head == null) return;

            Vector3 fwd = Vector3.ProjectOnPlane(Player.transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.0001f) return;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Quaternion want;
            if (Asleep)
            {
                want = Quaternion.AngleAxis(SleepyDegrees, right);
            }
            else
            {
                if (Time.time >= _nextSearch)
                {
                    _nextSearch = Time.time + 0.4f;
                    Search();
                }
                want = Turn(fwd, right);
            }
            _look = Quaternion.RotateTowards(_look, want, TurnSpeed * Time.deltaTime);

            Quaternion held = _head.localRotation;
            // Restores the animator's pose before turning: if the bone still holds exactly what
            // was written last frame, the animator did not overwrite it, so the turn is applied on
            // the saved base instead of stacking frame after frame.
            if (_wrote && Quaternion.Angle(held, _written) < 0.01f) held = _base;
            _base = held;
            _head.localRotation = held;
            // The look is a world-space turn laid on top of the animated rotation, so the head
            // keeps the animation's own motion underneath.
            _head.rotation = _look * _head.rotation;
            _written = _head.localRotation;
            _wrote = true;

            if (_spine != null)
            {
                // the sleeping bird hunches forward
                Quaternion s = _spine.localRotation;
                // Same restore as for the head, so the hunch is added once, never compounded.
                if (_spineWrote && Quaternion.Angle(s, _spineWritten) < 0.01f) s = _spineBase;
                _spineBase = s;
                _spine.localRotation = s;
                if (Asleep)
                    _spine.rotation = Quaternion.AngleAxis(HunchDegrees, right) * _spine.rotation;
                _spineWritten = _spine.localRotation;
                _spineWrote = true;
            }

            Wings(fwd, right);
        }

        // The three bones of each wing, from the shoulder out. Which of the two sides a bone is on is
        // read off its name.
        private sealed class Wing
        {
            public BoneTurn A, B, C;
        }

        // One bone turned on top of the animation: the animated rotation is restored before each turn.
        private sealed class BoneTurn
        {
            public Transform T;
            private Quaternion _base;
            private Quaternion _written;
            private bool _wrote;

            public BoneTurn(Transform t)
            {
                T = t;
            }

            public void Begin()
            {
                if (T == null) return;
                Quaternion held = T.localRotation;
                // An unchanged bone means the animator skipped it this frame; going back to the
                // saved base keeps Turn from piling up.
                if (_wrote && Quaternion.Angle(held, _written) < 0.01f) held = _base;
                _base = held;
                T.localRotation = held;
            }

            public void Turn(Quaternion world)
            {
                if (T != null) T.rotation = world * T.rotation;
            }

            public void End()
            {
                if (T == null) return;
                _written = T.localRotation;
                _wrote = true;
            }
        }

        private Wing FindWing(string side)
        {
            Wing w = new Wing();
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (!n.EndsWith(side)) continue;
                if (n == "wing1" + side) w.A = new BoneTurn(t);
                else if (n == "wing2" + side) w.B = new BoneTurn(t);
                else if (n == "wing3" + side) w.C = new BoneTurn(t);
            }
            // A wing without its shoulder bone counts as missing; PoseWing relies on A being set.
            return w.A == null ? null : w;
        }

        private void Wings(Vector3 fwd, Vector3 right)
        {
            if (_left == null && _right == null) return;

            // how fast the player moves over the ground
            Vector3 at = Player.transform.position;
            // A zero last position marks the first frame, when there is no previous point to
            // measure from; zero delta time would divide by zero.
            if (Time.deltaTime > 0f && _lastPos != Vector3.zero)
            {
                Vector3 d = Vector3.ProjectOnPlane(at - _lastPos, Vector3.up);
                // The ground speed is capped at 30 m/s so a teleport cannot spike it, then
                // smoothed at about six per second.
                _speed = Mathf.Lerp(_speed, Mathf.Min(d.magnitude / Time.deltaTime, 30f),
                    Mathf.Clamp01(Time.deltaTime * 6f));
            }
            _lastPos = at;

            // The wanted pose: angles for both wings, and extra ones for the wing nearer the head.
            float want = 0f, wantUp = 0f, wantE = 0f;
            float gOut = 0f, gUp = 0f, gElbow = 0f;
            bool local = ReferenceEquals(Player, Player.m_localPlayer);
            GiftPose gift = null;
            // An expired pose is cleared here rather than on a timer, so it ends on the first
            // frame past its end time.
            if (_moment != null && Time.time >= _momentUntil) _moment = null;
            if (_moment != null) Poses.TryGetValue(_moment, out gift);
            // The branches run in priority order: test values, glide, hover, take-off, pose, run,
            // fury, flap. Only the first match sets the wanted angles; with none, all of them stay
            // zero and the wings ease back to rest.
            if (TestWings && local)
            {
                want = TestOut; wantUp = TestUp; wantE = TestElbow;
            }
            else if (!Asleep && local && Leap.Gliding(Player))
            {
                want = GlideOut; wantUp = GlideUp + Mathf.Sin(Time.time * 2.5f) * 4f; wantE = GlideElbow;
            }
            else if (Hovering)
            {
                want = FlapOut; wantUp = FlapUp + Mathf.Sin(Time.time * HoverHz * Mathf.PI * 2f) * FlapBeat;
                wantE = FlapOut * 0.6f;
            }
            else if (_takingOff)
            {
                // the open wings pulled fast, over and over: out, up, back in again, for as long as it is up
                float beat = Mathf.Sin(Time.time * TakeOffHz * Mathf.PI * 2f);
                // The beat swings the lift by plus or minus TakeOffBeat around TakeOffUp, from -55
                // to 95 degrees, while the elbow moves against it.
                want = FlapOut + 10f; wantUp = TakeOffUp + beat * TakeOffBeat;
                wantE = FlapOut * 0.7f - beat * 10f;
            }
            else if (gift != null && !Asleep)
            {
                Gift(gift, out want, out wantUp, out wantE, out gOut, out gUp, out gElbow);
            }
            else if (Munin && !Asleep && _speed > RunSpeed && WingsFx.On(Player))
            {
                // the player is running: spread the wings and beat them with the gait
                float beat = Mathf.Sin(Time.time * RunBeatHz * Mathf.PI * 2f);
                want = RunOut + beat * RunBeat * 0.3f;
                wantUp = RunUp + beat * RunBeat;
                wantE = RunElbow + Mathf.Max(0f, beat) * RunBeat * 0.4f;
            }
            else if (Munin && !Asleep && Fury.Shown(Player) && Poses.TryGetValue("fury", out gift))
            {
                Gift(gift, out want, out wantUp, out wantE, out gOut, out gUp, out gElbow);
            }
            else if (Time.time < _flapUntil)
            {
                want = FlapOut;
                wantUp = FlapUp + Mathf.Sin(Time.time * FlapHz * Mathf.PI * 2f) * FlapBeat;
                wantE = FlapOut * 0.6f;
            }
            // This is the easing factor: at 60 fps it is about 0.23 a frame, or 0.67 while taking
            // off, and it is clamped to 1 so long frames cannot overshoot.
            float k = Mathf.Clamp01(Time.deltaTime * (_takingOff ? 40f : 14f));
            _out = Mathf.Lerp(_out, want, k);
            _up = Mathf.Lerp(_up, wantUp, k);
            _elbow = Mathf.Lerp(_elbow, wantE, k);
            _inOut = Mathf.Lerp(_inOut, gOut, k);
            _inUp = Mathf.Lerp(_inUp, gUp, k);
            _inElbow = Mathf.Lerp(_inElbow, gElbow, k);
            bool both = true;
            // The extra angles for the inner wing only matter while they are still easing away
            // from zero; until then the left wing counts as inner.
            bool land = Mathf.Abs(_inOut) + Mathf.Abs(_inUp) + Mathf.Abs(_inElbow) > 0.01f;
            if (land && _left != null && _right != null && _left.A.T != null && _right.A.T != null)
            {
                Vector3 head = Player.GetHeadPoint();
                Vector3 a = _left.A.T.position - head;
                // The inner wing is whichever shoulder bone lies nearer the player's head point,
                // so the hug folds toward the player on whichever shoulder the bird sits.
                both = a.sqrMagnitude <= (_right.A.T.position - head).sqrMagnitude;
            }
            PoseWing(_left, 1f, fwd, both);
            // The right wing's side of -1 mirrors every angle, so the same values spread both
            // wings outward.
            PoseWing(_right, -1f, fwd, !both);
        }

        private static void Gift(GiftPose g, out float o, out float u, out float e, out float io, out float iu, out float ie)
        {
            // The shake swings up to plus or minus Shake degrees, seven times a second, on the
            // lift alone.
            float shake = g.Shake > 0f ? Mathf.Sin(Time.time * 7f * Mathf.PI * 2f) * g.Shake : 0f;
            o = g.Out; u = g.Up + shake; e = g.Elbow;
            io = g.InOut; iu = g.InUp; ie = g.InElbow;
        }

        private void PoseWing(Wing w, float side, Vector3 fwd, bool inner)
        {
            if (w == null) return;
            float a = _out + (inner ? _inOut : 0f);
            float b = _up + (inner ? _inUp : 0f);
            float e = _elbow + (inner ? _inElbow : 0f);
            // near rest: leave the animation's pose alone
            bool fold = Mathf.Abs(a) < 0.2f && Mathf.Abs(b) < 0.2f && Mathf.Abs(e) < 0.2f;
            w.A.Begin();
            if (w.B != null) w.B.Begin();
            if (w.C != null) w.C.Begin();
            if (!fold)
            {
                // The lift turns about the player's forward axis and the spread about world up,
                // both mirrored by side.
                w.A.Turn(Quaternion.AngleAxis(-side * b, fwd) * Quaternion.AngleAxis(side * a, Vector3.up));
                if (w.B != null) w.B.Turn(Quaternion.AngleAxis(side * e, Vector3.up));
                // The outer bone bends 60% as far as the elbow.
                if (w.C != null) w.C.Turn(Quaternion.AngleAxis(side * e * 0.6f, Vector3.up));
            }
            w.A.End();
            if (w.B != null) w.B.End();
            if (w.C != null) w.C.End();
        }

        private Quaternion Turn(Vector3 fwd, Vector3 right)
        {
            Vector3 eyes = Vector3.zero;
            bool found = false;
            if (_foe != null && !_foe.IsDead()) { eyes = _foe.GetEyePoint(); found = true; }
            else if (_thing != null) { eyes = _thing.position + Vector3.up * 0.3f; found = true; }
            float yaw;
            float pitch;
            if (found)
            {
                Vector3 dir = eyes - _head.position;
                // A target about 10 cm or less from the head gives no usable direction, so the
                // head faces straight ahead.
                if (dir.sqrMagnitude < 0.01f) return Quaternion.identity;
                Vector3 flat = Vector3.ProjectOnPlane(dir, Vector3.up);
                // A target straight above or below has no flat direction, so the yaw stays 0.
                yaw = flat.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(fwd, flat, Vector3.up) : 0f;
                // Upward targets give a negative pitch, which tips the head up about the right
                // axis; a positive pitch tips it down, as in sleep.
                pitch = -Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            }
            else
            {
                if (Time.time >= _nextGlance)
                {
                    _glanceYaw = Random.Range(-MaxYaw, MaxYaw);
                    _glancePitch = Random.Range(-15f, 30f);
                    _glanceUntil = Time.time + Random.Range(1.0f, 2.2f);
                    // The next glance is timed from the end of this one, so the pauses between
                    // glances last 3 to 8 seconds.
                    _nextGlance = _glanceUntil + Random.Range(3f, 8f);
                }
                if (Time.time >= _glanceUntil) return Quaternion.identity;
                yaw = _glanceYaw;
                pitch = _glancePitch;
            }
            yaw = Mathf.Clamp(yaw, -MaxYaw, MaxYaw);
            pitch = Mathf.Clamp(pitch, -MaxPitch, MaxPitch);
            return Quaternion.AngleAxis(yaw, Vector3.up) * Quaternion.AngleAxis(pitch, right);
        }

        private void Search()
        {
            _foe = null;
            _thing = null;
            Vector3 p = Player.transform.position;
            Character boss = null;
            Character near = null;
            // Enemies are matched against a shrinking best distance, so the nearest within
            // LookRange wins; bosses are checked against their own, wider range.
            float best = LookRange;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == Player || c.IsDead()) continue;
                float d = Vector3.Distance(c.transform.position, p);
                if (c.IsBoss())
                {
                    // the first boss in range wins
                    if (d <= BossRange && boss == null) boss = c;
                }
                else if (d < best && !c.IsPlayer() && BaseAI.IsEnemy(Player, c))
                {
                    near = c;
                    best = d;
                }
            }
            // Priority is boss, then nearest enemy, then the local player's hover object within 8
            // m, then the nearest other player within PlayerRange.
            if (boss != null) { _foe = boss; SawBoss(boss); return; }
            if (near != null) { _foe = near; return; }
            if (ReferenceEquals(Player, Player.m_localPlayer))
            {
                GameObject hover = Player.GetHoverObject();
                if (hover != null && Vector3.Distance(hover.transform.position, p) < 8f)
                { _thing = hover.transform; return; }
            }
            Player nearPlayer = null;
            float pd = PlayerRange;
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl == null || pl == Player) continue;
                float d = Vector3.Distance(pl.transform.position, p);
                if (d < pd) { pd = d; nearPlayer = pl; }
            }
            if (nearPlayer != null) _foe = nearPlayer;
        }

        private void SawBoss(Character boss)
        {
            // The caw plays only once per boss and only for the local player's bird, so this
            // search running every 0.4 s does not repeat it.
            if (!ReferenceEquals(Player, Player.m_localPlayer) || boss.GetZDOID() == _bossSeen) return;
            _bossSeen = boss.GetZDOID();
            Caw(Munin ? 0.8f : 1.15f, 0.9f);
        }

        /// <summary>Took a hit: beat the wings back up and, every few seconds, let the world hear it.</summary>
        internal void Hurt()
        {
            if (Level <= 0) return;
            Flap(1f);
            if (Time.time < _nextCaw) return;
            _nextCaw = Time.time + 4f;
            Caw(Munin ? 0.85f : 1.35f, Munin ? 0.55f : 0.4f);
        }

        private void Caw(float pitch, float volume)
        {
            if (_anim != null) _anim.SetTrigger("talk");
            if (Player != null) ScreamFx.Caw(Player, pitch, volume);
        }

        private void LogBones()
        {
            // Bone names are logged once per session, for the first bird set up while the plugin
            // instance exists.
            if (_bonesLogged || Plugin.Instance == null) return;
            _bonesLogged = true;
            System.Text.StringBuilder sb = new System.Text.StringBuilder("Shoulder raven bones (head: " + (_head != null ? _head.name : "not found") + "):");
            foreach (Transform t in GetComponentsInChildren<Transform>(true)) sb.Append(' ').Append(t.name);
            Plugin.Instance.Log(sb.ToString());
        }

    }
}
