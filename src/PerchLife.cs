using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // One perch's life: what the bird shows between conversations. Watches
    // its station — the owner nearby, a stranger nearby, a monster close by —
    // and plays small acts: preening, shaking, stretching, shifting its
    // weight, looking at someone. Renders only on nearby clients; networking
    // none.
    //
    // Everything is owned here and applied to the prop's own bone parts after
    // their bound pose, so nothing fights into drift.
    internal class PerchLife : MonoBehaviour
    {
        internal bool Munin;
        internal long Owner;
        internal PerchView View;
        internal int Seat; // which station this tree sets
        internal PerchPose Pose;
        // Ranges in metres.
        internal static float Near = 30f;
        internal static float OwnerNear = 8f; // greeting range
        internal static float StrangerNear = 6f;
        internal static float FoeNear = 15f;
        // Central gap between idle acts, scaled by relationship.
        internal static float RestHugin = 14f, RestMunin = 6f;
        // Minimum quiet per act type, so one never repeats back to back.
        internal static float PreenRest = 30f, ShakeRest = 40f, StretchRest = 45f,
                              StepRest = 20f, NudgeRest = 60f;
        internal static float HeadEaseHugin = 0.28f, HeadEaseMunin = 0.05f;
        internal static float AlertWing = 25f, StretchWing = 55f;
        internal static float SleepHead = 35f, SleepHunch = 15f;
        internal static float WakeMin = 15f, WakeMax = 30f;
        internal static float StandAfterLandMin = 1.5f, StandAfterLandMax = 3.5f;
        internal static float StandRest = 90f, StandMin = 8f, StandMax = 25f;
        internal static float SitSeconds = 0.8f;
        internal static float FaceCheckAfter = 1.2f, FaceEvery = 30f, FaceNear = 12f;

        // Nerves fall as the level rises: a young bird fidgets more and
        // turns its head faster.
        private float Nerves => Mathf.Lerp(1.35f, 0.8f, Mathf.Clamp01((Level - 1) / 6f));
        internal int Level = 1;

        internal bool Active => _active;
        internal bool Asleep => _asleep;
        // The bird's mood, as words.
        internal string State()
        {
            if (!_active) return "";
            if (_foe != null) return "насторожі";
            if (_asleep) return "дрімає";
            if (Pose != null && Pose.Busy) return "чистить пір'я";
            if (Pose != null && Pose.Sit < 0.5f) return "стоїть";
            return "сидить";
        }

        // Face the other way. Each turn picks its own direction; the life
        // layer turns the bird's body around in the same pass.
        internal void TurnTo(Transform face)
        {
            // The true flag keeps the world pose while the bird is reparented. The mirrored
            // offsets below keep the same visible spot on the flipped parent.
            transform.SetParent(face, true);
            _stepX = -_stepX;     // a shift over the other shoulder, still
            _stepWant = -_stepWant;
            _glance.x = -_glance.x;
            _glance.z = -_glance.z;
            _turnSign = Random.value < 0.5f ? 1f : -1f;
            _preview = false;
            _turnAt = Time.time; // the life layer turns the bird's body too
            // The pose starts at the full 180° so the first TurnStep frame does not jump from 0.
            if (Pose != null) Pose.Yaw = _turnSign * 180f;
        }

        // Plays the turn in place without reparenting the bird.
        internal void StartPreview(bool left)
        {
            _turnSign = left ? -1f : 1f;
            _preview = true;
            _turnAt = Time.time;
        }

        // The nearest perched bird within 30 m plays the turn preview.
        internal static string Preview(bool left)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return "";
            PerchLife best = null;
            // Only birds nearer than 30 m count, and the nearest one wins.
            float bestD = 30f;
            foreach (PerchLife p in Object.FindObjectsByType<PerchLife>(FindObjectsSortMode.None))
            {
                float d = Vector3.Distance(p.transform.position, me.transform.position);
                if (d < bestD) { bestD = d; best = p; }
            }
            if (best == null) return "Нема ворона на жердині ближче 30 м.";
            best.StartPreview(left);
            return $"Розворот: {(best.Munin ? "Мунін" : "Хугін")}, {Mathf.RoundToInt(bestD)} м.";
        }

        // The bird crouches down towards the rail.
        internal void Crouch() { _crouchWant = 1f; }

        internal bool CanTurn
        {
            get
            {
                // A turn is refused while asleep, facing a foe, already turning or crouching.
                return !_asleep && _foe == null && _turnAt < 0f && _crouchWant <= 0f;
            }
        }

        private void TurnStep(float dt)
        {
            if (Pose == null) return;
            // Stand back up once the flip is done, unless someone asked again.
            float c = Mathf.MoveTowards(Pose.Crouch, _crouchWant, dt / 0.25f);
            // Clip contributions are zeroed every frame so that wings and head go back to rest
            // when no turn is running.
            _turnWings = 0f;
            _turnHead = 0f;
            if (_turnAt < 0f) { Pose.Crouch = c; Pose.LeanAdd = 0f; return; }
            // A staged preview with a hold set stays on that frame; otherwise
            // the turn runs through the drawn curve.
            bool hold = _preview && Stage && PerchTurn.Hold >= 0f;
            // Progress is 0..1 over PerchTurn.Seconds, with a 0.05 s floor against division by
            // zero. Only a preview is sped up by PerchTurn.Speed.
            float t = hold ? PerchTurn.Hold : Mathf.Clamp01((Time.time - _turnAt) * (_preview ? PerchTurn.Speed : 1f) / Mathf.Max(0.05f, PerchTurn.Seconds));
            PerchTurn.Key k = PerchTurn.Sample(t);
            Pose.Yaw = _turnSign * k.Yaw;
            Pose.Lift = k.Lift / 100f;            // rises only while it crouches
            // Max keeps a requested crouch from being lifted by the clip's lower crouch key.
            Pose.Crouch = Mathf.Max(c, k.Crouch / 100f);
            Pose.LeanAdd = k.Lean;
            _turnWings = k.Wings;
            // The head key is negated against the yaw sign.
            _turnHead = _turnSign * -k.Head;      // the clip reads opposite the yaw
            // Clearing _turnAt here ends the turn. CanTurn, Calm and Turning all read it, so a new
            // turn cannot start before this point.
            if (t >= 1f && !hold) // a held frame never comes undone
            {
                _turnAt = -1f;
                _preview = false;
                Pose.Yaw = 0f;
                Pose.Lift = 0f;
                Pose.LeanAdd = 0f;
            }
        }

        // Once, shortly after landing: if the keeper stands behind the bird,
        // ask for it to turn around and face him.
        private void FaceCheck()
        {
            if (_faceCheckAt < 0f || Time.time < _faceCheckAt) return;
            // The check is used up even when a condition below returns early, so it runs only once
            // per landing.
            _faceCheckAt = -1f;
            Player me = Player.m_localPlayer;
            if (me == null || me.GetPlayerID() != Owner || View == null ||
                _foe != null || _asleep || _turnAt >= 0f || _crouchWant > 0f) return;
            if (Vector3.Distance(me.transform.position, transform.position) > FaceNear) return;
            Transform st = transform.parent; // the station transform itself
            if (st == null) return;
            // Only a keeper the bird has its back to.
            Vector3 toMe = me.transform.position - st.position;
            Vector3 fwd = st.forward;
            toMe.y = 0f;
            fwd.y = 0f;
            // A keeper standing on the station has no direction to test.
            if (toMe.sqrMagnitude < 0.01f) return;
            // A dot of -0.2 or less means the keeper is more than about 101.5° off the station's
            // forward direction, that is, behind it. The y parts are flattened first so height
            // does not count.
            if (Vector3.Dot(toMe.normalized, fwd.normalized) > -0.2f) return;
            Perches.Occupant o = View.At(Seat);
            // The bird turns only if there is no wall on the side it would face after flipping.
            if (o == null || Perches.WallAhead(View, Seat, !o.Flip)) return;
            Perches.RequestTurn(View, Seat);
        }

        // Called the moment this bird belongs on a station; the line waits
        // until it is down on the rail, so the bird has landed before it
        // opens its mouth.
        internal void JustLanded()
        {
            // The 2–3.5 s delay lets the landing finish first.
            _landSayAt = Time.time + Random.Range(2f, 3.5f);
            _ownerWasNear = true; // the keeper standing by is not a meeting
            _faceCheckAt = Time.time + FaceCheckAfter; // the keeper is probably here for the bird
            // The sit is zeroed so the bird arrives standing.
            if (Pose != null) Pose.Sit = 0f; // no mid-air crouch
            _sitWant = 0f;
            _standUntil = Time.time + Random.Range(StandAfterLandMin, StandAfterLandMax);
        }

        // Down at the station the bird sits on the rail, stands up for a
        // spell now and then, stands while a foe is near and always sits
        // while asleep. The pose slows down as it falls asleep.
        private void SitStep(float dt)
        {
            // The pose rate moves at 0.7 per second, so falling asleep slows the bird over about
            // 1.4 s.
            if (Pose != null) Pose.Rate = Mathf.MoveTowards(Pose.Rate, _asleep ? 0f : 1f, dt * 0.7f);
            float want = _sitWant;
            if (_standUntil >= 0f && Time.time >= _standUntil)
            {
                _standUntil = -1f;
                // When the stand time runs out, the bird sits again, and that stays the wanted
                // state.
                _sitWant = want = 1f;
            }
            if (_foe != null) want = 0f;
            if (_asleep) want = 1f;
            // A full sit or stand takes SitSeconds, 0.8 s.
            if (Pose != null) Pose.Sit = Mathf.MoveTowards(Pose.Sit, want, dt / Mathf.Max(0.05f, SitSeconds));
        }

        // Finding the bones by name is broad on purpose — it reads through
        // differing rigs. A bone that is not found stays null and its
        // effects are skipped.
        private bool _found;
        private Bone _neck, _jaw, _spine, _wingL, _wingR;
        private Bone[] _all;
        private void Find()
        {
            _found = true;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                // The continue keeps one transform from filling two bones. "head" is matched in
                // any letter case, "Neck" only exactly.
                if (_neck == null && (n == "Neck" || n.ToLowerInvariant() == "head")) { _neck = Make(t); continue; }
                if (_jaw == null && n == "Jaw") _jaw = Make(t);
                else if (_spine == null && n == "Spine1") _spine = Make(t);
                else if (_wingL == null && n.ToLowerInvariant() == "wing1.l") _wingL = Make(t);
                else if (_wingR == null && n.ToLowerInvariant() == "wing1.r") _wingR = Make(t);
            }
        }
        private static Bone Make(Transform t) { return new Bone { T = t, Rest = t.localRotation }; }

        internal void ResetBones()
        {
            if (!_found) Find();
            // The array is built once, after Find, so bones found later would not be reset.
            if (_all == null) _all = new Bone[] { _neck, _jaw, _spine, _wingL, _wingR };
            foreach (Bone b in _all)
                if (b != null) b.T.localRotation = b.Rest;
        }

        internal bool Turning => _turnAt >= 0f;

        internal bool Calm => !_asleep && _foe == null && _turnAt < 0f && _crouchWant <= 0f;

        // The bird is talking: the beak moves for a while and the next scan
        // comes right away.
        internal void Speak(float seconds)
        {
            // The beak runs for 1–8 s whatever length is asked.
            _speakUntil = Time.time + Mathf.Clamp(seconds, 1f, 8f);
            _nextScan = 0f;
        }

        // Turn the head to whoever is talking, unless asleep.
        internal void Listen(Transform speaker, float seconds)
        {
            if (speaker == null || _asleep) return;
            _look = speaker;
            // A foe, a stranger or the idle choice in the next scan can take over this look after
            // its time.
            _lookUntil = Time.time + Mathf.Clamp(seconds, 1f, 8f);
        }

        // The line after landing, chosen by how comfortable the spot is.
        private void LandSay()
        {
            if (_landSayAt < 0f || Time.time < _landSayAt || View == null) return;
            _landSayAt = -1f;
            View.Env(out bool sheltered, out int comfort);
            float mul = Perches.Mul(sheltered, comfort);
            View.Say(Seat, mul < 1f ? "perch_cold" : comfort >= 6 ? "perch_cozy" : "perch_land", null, 0.75f);
        }

        // ---- Mood ---------------------------------------------------
        private float _lastAny = -999f;
        private readonly float[] _last = { -999f, -999f, -999f, -999f, -999f, -999f };
        private static readonly List<int> _can = new List<int>(6);
        private enum Act { None, Shake, Stretch, Step, Nudge }
        private Act _act = Act.None;
        private float _actAt, _actLen;
        private bool _stretchLeft;
        private Transform _look;
        private Vector3 _glance;
        private float _nextGlance;
        private float _lookUntil;
        private Character _foe;
        private Player _stranger;
        // The owner coming back across the threshold is a greeting, once —
        // not a yell every time the head turns.
        private bool _ownerWasNear;
        private float _yaw, _pitch;
        private float _yawMid, _pitchMid;
        private float _jawUntil;
        private float _jawLen = 0.3f;
        private float _speakUntil = -1f;
        private float _nextFoeCaw;
        private float _puff;
        private float _lookUp; // what the look aims at, so the head keeps watching
        private Transform _lookWas;
        private float _stepX, _stepWant;
        private float _sitWant = 1f, _standUntil = -1f; // where the body should end up
        private float _turnAt = -1f, _turnSign = 1f;    // turning around on the rail
        private float _faceCheckAt = -1f;               // watch it after landing
        private float _wakeUntil, _nextScan;
        private float _turnWings, _turnHead;
        private float _crouchWant;
        private bool _preview;
        private bool _active, _asleep;
        private Player _strangerWas;

        // Held on show: always active, looking straight ahead, nothing else
        // runs.
        internal bool Stage;
        private float _landSayAt = -1f; // the line to say once it is down

        private void Update()
        {
            // On stage the method returns before the scan, so foe, sleep, stranger and idle acts
            // all stay as they were.
            if (Stage) { _active = true; _glance = new Vector3(0, 0.2f, 3f); return; }
            LandSay();
            // A turn the pose never finished is dropped once its time is up.
            if (_turnAt >= 0f && !_preview && Time.time - _turnAt > PerchTurn.Seconds + 0.5f && Pose != null) { _turnAt = -1f; Pose.Yaw = 0f; Pose.Lift = 0f; Pose.LeanAdd = 0f; }
            // Scans are throttled to every 0.5 s. Speak sets _nextScan to 0 to force the next one
            // at once.
            if (Time.time < _nextScan) return;
            _nextScan = Time.time + 0.5f;

            // The bird is active only while some player is within Near, 30 m. Comparing squared
            // lengths avoids a square root.
            _active = false;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                if ((p.transform.position - transform.position).sqrMagnitude < Near * Near) { _active = true; break; }
            }
            // Leaving range drops any running act so it does not resume halfway.
            if (!_active) { _act = Act.None; return; }

            Scan();
            Decide();
        }

        private void Scan()
        {
            Vector3 me = transform.position;
            Character prev = _foe;
            _foe = null;
            float foeD = FoeNear;
            int count = Character.GetAllCharacters().Count;
            for (int i = 0; i < count; i++)
            {
                Character c = Character.GetAllCharacters()[i];
                if (c == null) continue;
                float d = (c.transform.position - me).sqrMagnitude;
                // Comparisons are squared, and foeD shrinks with every hit, so the nearest
                // untamed, living monster wins.
                if (d >= foeD * foeD || c.IsPlayer() || !(c.GetBaseAI() is MonsterAI) || c.IsDead() || c.IsTamed()) continue;
                foeD = Mathf.Sqrt(d);
                _foe = c;
            }
            Player owner = PerchView.PlayerOf(Owner);
            bool ownerNear = owner != null && Vector3.Distance(owner.transform.position, me) < OwnerNear;
            // The greeting fires only when the owner crosses into OwnerNear, and not while a foe
            // is present. It also keeps the bird awake for 15–30 s.
            if (ownerNear && !_ownerWasNear && _foe == null) { Greet(owner); _wakeUntil = Time.time + Random.Range(WakeMin, WakeMax); }
            // The warning line is said only on the scan where a foe first appears.
            if (_foe != null && prev == null && View != null) View.Say(Seat, "perch_foe", null, 0.6f);
            _ownerWasNear = ownerNear;
            _stranger = null;
            float sD = StrangerNear;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == owner || p.GetPlayerID() == Owner) continue;
                float d = Vector3.Distance(p.transform.position, me);
                if (d < sD) { sD = d; _stranger = p; }
            }
            // A stranger is announced only when the nearest stranger changes, and also keeps the
            // bird awake.
            if (_stranger != null && _stranger != _strangerWas) { _wakeUntil = Mathf.Max(_wakeUntil, Time.time + Random.Range(WakeMin, WakeMax)); if (View != null) View.Say(Seat, "perch_stranger", new System.Collections.Generic.Dictionary<string, string>{{"stranger", _stranger.GetPlayerName()}}, 0.5f); }
            _strangerWas = _stranger;
            bool night = EnvMan.instance != null && EnvMan.IsNight();
            // Each scan with a foe pushes waking at least 15 s ahead.
            if (_foe != null) _wakeUntil = Time.time + WakeMin; // stay awake
            bool wasAsleep = _asleep;
            // The bird sleeps only at night, with no foe, and after every wake timer has run out.
            _asleep = night && _foe == null && Time.time >= _wakeUntil;
            // woken up: stay awake for a while
            if (wasAsleep && !_asleep) _wakeUntil = Mathf.Max(_wakeUntil, Time.time + Random.Range(WakeMin, WakeMax));
            // The puff moves by 0.5 per scan, so it fills or empties in two scans, about one
            // second. Only Munin puffs up at a stranger.
            _puff = Mathf.MoveTowards(_puff, Munin && _stranger != null ? 1f : 0f, 0.5f);

            if (_asleep) { _look = null; _lookUntil = 0f; }
            else if (_foe != null) { _look = _foe.transform; }
            // keep a watch until it has had its time — one glance per scan
            // was too brief to read as anything
            else if (Time.time < _lookUntil && _look != null)
            {
            }
            else if (_stranger != null && Random.value < 0.6f) { _look = _stranger.transform; _lookUntil = Time.time + Random.Range(2f, 5f); }
            else if (ownerNear && Random.value < 0.35f) { _look = owner.transform; _lookUntil = Time.time + Random.Range(2f, 4f); }
            else
            {
                // passing only, not attention — the neighbour gets a glance
                // now and then
                Transform nb = View != null ? View.Neighbour(Seat) : null;
                if (nb != null && Random.value < 0.15f)
                {
                    _look = nb;
                    _lookUntil = Time.time + Random.Range(1.5f, 3f);
                }
                else if (Time.time >= _lookUntil)
                {
                    _look = null;
                }
            }

            if (_look == null && !_asleep && Time.time >= _nextGlance)
            {
                // Munin glances every 1.2–3.6 s and Hugin every 2.4–7.2 s.
                _nextGlance = Time.time + Random.Range(2f, 6f) * (Munin ? 0.6f : 1.2f);
                // This point is local to the station and scaled by 3. It is always in front (z of
                // 0.6–3) and mostly a little below.
                _glance = new Vector3(Random.Range(-1f, 1f), Random.Range(-0.3f, 0.25f), Random.Range(0.2f, 1f)) * 3f;
            }

            if (_foe != null && Munin && Time.time >= _nextFoeCaw)
            {
                _nextFoeCaw = Time.time + Random.Range(4f, 8f);
                Caw(0.8f, 0.55f);
            }
        }

        private void Greet(Player owner)
        {
            _look = owner.transform;
            _lookUntil = Time.time + Random.Range(2.5f, 4f);
            Caw(Munin ? 0.85f : 1.15f, 0.5f);
            if (View != null) View.Say(Seat, _asleep ? "perch_wake" : "perch_greet", null, 0.6f);
        }

        private void Caw(float pitch, float volume)
        {
            _jawUntil = Time.time + _jawLen;
            Vector3 from = _neck != null ? _neck.T.position : transform.position + Vector3.up * 0.2f;
            ScreamFx.CawAt(transform, from, pitch, volume, true);
        }

        private bool May(int kind, float sameRest)
        {
            // The same-act rest is scaled by relationship and nerves. For Hugin at level 1, a
            // shake needs 40 × 1.3 / 1.35, about 38.5 s. For Munin it needs 40 × 0.6 / 1.35, about
            // 17.8 s.
            float rest = (Munin ? 0.6f : 1.3f) / Nerves;
            return Time.time - _last[kind] >= sameRest * rest;
        }

        // Pick one idle act the bird has rested long enough for.
        private void Decide()
        {
            // An act expires once its length has passed, before anything new can be chosen.
            if (_act != Act.None && Time.time - _actAt >= _actLen) _act = Act.None;
            if (_act != Act.None || (Pose != null && Pose.Busy) || _foe != null || _asleep) return;
            // This is the gap after any act. Hugin at level 1 waits 14 / 1.35, about 10.4 s. Munin
            // waits about 4.4 s.
            float rest = (Munin ? RestMunin : RestHugin) / Nerves;
            if (Time.time - _lastAny < rest) return;
            // Idleness is spread out: half of all the checks are skipped.
            if (Random.value > 0.5f) return;
            Transform neighbour = View != null ? View.Neighbour(Seat) : null;
            List<int> c = _can;
            c.Clear();
            // Preening is offered only when the pose has extra clips to play.
            if (Pose != null && Pose.Extras.Count > 0 && May(0, PreenRest)) c.Add(0);
            if (May(1, ShakeRest)) c.Add(1);
            if (May(2, StretchRest)) c.Add(2);
            if (May(3, StepRest)) c.Add(3);
            if (neighbour != null && May(4, NudgeRest)) c.Add(4);
            // Standing up is the rarest of all, and only from a settled sit.
            if (_sitWant >= 1f && _standUntil < 0f && May(5, StandRest)) c.Add(5);
            if (c.Count == 0) return;
            int pick = c[Random.Range(0, c.Count)];
            // Indices 0–5 match the slots in _last, so the array needs six entries.
            _last[pick] = Time.time;
            _lastAny = Time.time;
            _actAt = Time.time;
            switch (pick)
            {
                // The pose clip carries the preen itself, and Pose.Busy blocks other acts while it
                // plays, so no Act is kept.
                case 0: Pose.Play(Pose.Extras[Random.Range(0, Pose.Extras.Count)]); _act = Act.None; break;
                case 1: _act = Act.Shake; _actLen = 0.45f; break;
                case 2: _act = Act.Stretch; _actLen = 1.6f; _stretchLeft = Random.value < 0.5f; break;
                // The shift drifts by at most 3 cm each time and stays within ±5 cm of the perch
                // centre.
                case 3: _act = Act.Step; _actLen = 0.6f; _stepWant = Mathf.Clamp(_stepX + Random.Range(-0.03f, 0.03f), -0.05f, 0.05f); break;
                case 5:
                    // Stand for a while, then sit back down.
                    _act = Act.None;
                    _sitWant = 0f;
                    _standUntil = Time.time + Random.Range(StandMin, StandMax);
                    break;
                case 4:
                    _act = Act.Nudge; _actLen = 0.8f; _look = neighbour; _lookUntil = Time.time + 1.5f;
                    _jawUntil = Time.time + 0.5f; break;
            }
        }

        private float Env(float len)
        {
            // This is a 0→1→0 arc over the act. A 0.6 s step peaks at 0.3 s.
            float p = Mathf.Clamp01((Time.time - _actAt) / Mathf.Max(0.05f, len));
            return Mathf.Sin(p * Mathf.PI);
        }

        internal void Apply(Vector3 side)
        {
            if (!_found) Find();
            Transform station = transform.parent;
            Vector3 up = Vector3.up;
            // Level forward, across the side axis.
            Vector3 fwd = Vector3.Cross(side, up).normalized;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            float dt = Time.deltaTime;
            SitStep(dt);
            TurnStep(dt);
            FaceCheck();
            if (_act == Act.Step) _stepX = Mathf.MoveTowards(_stepX, _stepWant, dt * 0.12f);
            Vector3 onSelf = (station != null ? station.right : side) * _stepX;
            if (_act == Act.Step) onSelf += up * Env(_actLen) * 0.015f; // a small hop with the step
            if (_act == Act.Nudge && _look != null)
            {
                Vector3 dir = Vector3.ProjectOnPlane(_look.position - transform.position, up);
                if (dir.sqrMagnitude > 0.0001f) onSelf += dir.normalized * Env(_actLen) * 0.04f;
            }
            transform.position += onSelf;

            // Body offsets above still apply when inactive. Only bone work stops.
            if (!_active) return; // far away: nothing moves, nothing is read

            // --- Spine: breathing, puff, sleep hunch, alert arch, shake --
            if (_spine != null)
            {
                float f = _asleep ? 0.18f : 0.32f;
                float amp = _asleep ? 2f : 1.2f;
                float bend = (Munin ? 8f : -4f) + (_asleep ? SleepHunch : 0f)
                           + (_foe != null ? 6f : 0f) + _puff * 4f;
                bend += Mathf.Sin(Time.time * f * Mathf.PI * 2f) * amp;
                // Rotations are applied in world space on top of the current pose, so they rely on
                // the bound pose being restored each frame.
                _spine.T.rotation = Quaternion.AngleAxis(bend, side) * _spine.T.rotation;
                if (_act == Act.Shake)
                    _spine.T.rotation = Quaternion.AngleAxis(
                        Mathf.Sin((Time.time - _actAt) * 5f * Mathf.PI * 2f) * 7f * Env(_actLen), fwd) * _spine.T.rotation;
                // Full puff swells the spine by 6%. The else branch puts the scale back once the
                // puff is gone.
                if (_puff > 0.01f) _spine.T.localScale = Vector3.one * (1f + _puff * 0.06f);
                else if (_spine.T.localScale != Vector3.one) _spine.T.localScale = Vector3.one;
            }

            // --- wings ---------------------------------------------------
            float w = _foe != null ? AlertWing : 0f;
            float st = _act == Act.Stretch ? StretchWing * Env(_actLen) : 0f;
            // The turn clip lifts the wings as well.
            w += _turnWings;
            Wing(_wingL, w + (_stretchLeft ? st : 0f), up, fwd, 1f);
            Wing(_wingR, w + (!_stretchLeft ? st : 0f), up, fwd, -1f);

            // --- head ----------------------------------------------------
            float wantYaw = 0f, wantPitch = 0f;
            Vector3 target;
            bool hasLook = _look != null;
            if (hasLook)
            {
                if (_look != _lookWas)
                {
                    _lookWas = _look;
                    // Looking at a person is eye level; at anything else it
                    // is just above its origin.
                    _lookUp = _look.GetComponent<Character>() != null ? 1.4f : 0.1f;
                }
                target = _look.position + Vector3.up * _lookUp;
            }
            else target = station != null ? station.TransformPoint(_glance) : transform.position + fwd;
            if (_asleep && !hasLook)
            {
                wantYaw = 0f;
                wantPitch = SleepHead; // head tucked down while asleep
            }
            else if (_neck != null)
            {
                Vector3 toWorld = target - _neck.T.position;
                Vector3 flat = Vector3.ProjectOnPlane(toWorld, up);
                if (flat.sqrMagnitude > 0.0001f)
                {
                    // Yaw is limited to ±110° and pitch to -40..50°. A target above the neck gives
                    // negative pitch.
                    wantYaw = Mathf.Clamp(Vector3.SignedAngle(fwd, flat, up), -110f, 110f);
                    wantPitch = Mathf.Clamp(-Mathf.Atan2(toWorld.y, flat.magnitude) * Mathf.Rad2Deg, -40f, 50f);
                }
            }
            float ease = (Munin ? HeadEaseMunin : HeadEaseHugin) / Nerves;
            // This is a frame-rate independent ease. With Hugin's 0.28 at level 1, ease is about
            // 0.21 s, so a 60 fps frame gives k of about 0.076. Feeding the result through the mid
            // values below chains two such eases, so the head starts moving softly instead of
            // snapping.
            float k = 1f - Mathf.Exp(-dt / Mathf.Max(0.01f, ease));
            _yawMid = Mathf.Lerp(_yawMid, wantYaw, k);
            _pitchMid = Mathf.Lerp(_pitchMid, wantPitch, k);
            _yaw = Mathf.Lerp(_yaw, _yawMid, k);
            _pitch = Mathf.Lerp(_pitch, _pitchMid, k);
            if (_neck != null)
            {
                // The turn clip adds its own head yaw; pitch follows the
                // turned side axis.
                float yawTotal = _yaw + _turnHead;
                Vector3 yaxis = Quaternion.AngleAxis(yawTotal, up) * side;
                _neck.T.rotation = Quaternion.AngleAxis(_pitch, yaxis) * Quaternion.AngleAxis(yawTotal, up) * _neck.T.rotation;
            }

            // --- beak: chatters while speaking ---------------------------
            if (_jaw != null && Time.time < _speakUntil && Time.time >= _jawUntil && Random.value < dt * 7f)
                _jawUntil = Time.time + _jawLen * Random.Range(0.5f, 1f);
            if (_jaw != null && Time.time < _jawUntil)
            {
                // one open-shut arc over the time left on the beak
                float gone = (_jawUntil - Time.time) / _jawLen;
                float phase = Mathf.Clamp01(1f - gone);
                _jaw.T.rotation = Quaternion.AngleAxis(
                    Mathf.Sin(phase * Mathf.PI) * ShoulderLife.ClackOpen, side) * _jaw.T.rotation;
            }
        }

        private static void Wing(Bone w, float deg, Vector3 up, Vector3 fwd, float sign)
        {
            // Angles under 0.1° are skipped to save work when the wings are at rest.
            if (w == null || deg < 0.1f) return;
            // up, and a little forward: a bird at rest has its shoulders up
            // behind the head, not hanging straight down.
            w.T.rotation = Quaternion.AngleAxis(deg * 0.35f * sign, fwd) *
                           Quaternion.AngleAxis(deg * sign, up) * w.T.rotation;
        }

        private void OnDestroy()
        {
            // Scale is the one change not undone by the bound pose, so it is put back here.
            if (_spine != null && _spine.T != null) _spine.T.localScale = Vector3.one;
        }

        private sealed class Bone
        {
            public Transform T;
            public Quaternion Rest;
        }
    }
}
