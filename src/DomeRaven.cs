/*
 * Gives a dome a raven that circles above its rim. Make borrows the owner's shoulder model when
 * AnimDirector allows it: it unpins the model, unhooks it and starts at phase 0. Otherwise StandIn
 * places a copy of the Hugin template under the dome at phase 1. Each LateUpdate, Step steers the
 * FlightBody toward a point 35 degrees ahead on the circle in phases 0 and 1. In phase 2, entered
 * through Release, it flies the borrowed bird back to its seat and lands it in GiveBack. OnDestroy
 * restores the hook, the pin and the AnimDirector claim if the component goes early.
 */
using UnityEngine;

namespace WeldaVex
{
    // The dome's own bird: the owner's Hugin if it can be taken from the
    // shoulder, else a stand-in. Either way it circles just above the rim.
    // The borrowed one flies home and lands when the dome closes.
    // Phases: 0 to the rim, 1 around it, 2 back to the owner.
    internal class DomeRaven : MonoBehaviour, IRavenUser
    {
        /// <summary>
        /// The flag makes OnDestroy skip AnimDirector.Release. The hook and pin are still restored
        /// there.
        /// </summary>
        public void Yield() { _yielded = true; DestroyImmediate(this); }
        bool _yielded;
        Dome.State _s;
        ShoulderLife _life;
        ShoulderPin _pin;
        bool _borrowed;
        Unhooked _hook;
        /// <summary>
        /// Degrees around the dome, measured from +Z toward +X, as Atan2(x, z) gives them.
        /// </summary>
        float _angle;
        int _phase;
        /// <summary>
        /// Start time of the current phase; it sets the return speed and the 40 s landing timeout.
        /// </summary>
        float _t0;
        FlightBody _body;
        /// <summary>
        /// Smoothed flare, moving toward its target at up to 3 per second.
        /// </summary>
        float _flare;

        internal static GameObject Make(Transform parent, Dome.State s)
        {
            Player owner = OwnerPlayer(s);
            GameObject home = owner != null ? Shoulder.ModelOf(owner, false) : null;
            if (home != null && AnimDirector.CanTake(home, RavenAct.Dome))
            {
                DomeRaven prev = home.GetComponent<DomeRaven>();
                // DestroyImmediate runs the old component's OnDestroy at once, restoring its pin
                // and hook and releasing its claim before the new claim is taken.
                if (prev != null) DestroyImmediate(prev);
                DomeRaven dr = home.AddComponent<DomeRaven>();
                dr._s = s;
                dr._borrowed = true;
                dr._pin = home.GetComponent<ShoulderPin>();
                dr._life = home.GetComponent<ShoulderLife>();
                AnimDirector.Take(home, RavenAct.Dome, dr, "dome");
                // The pin is off while flying, so LateUpdate poses the bird through ShoulderLife
                // instead.
                if (dr._pin != null) dr._pin.enabled = false;
                // Off the bone for the duration, hooked back on exit.
                dr._hook = Unhooked.From(home.transform);
                if (dr._life != null) dr._life.Flap(1.6f);
                // Flies up and outward, away from the dome's centre.
                Vector3 away = home.transform.position - s.Pos;
                // Same angle convention as Circle, so the flight starts on the side of the dome
                // where the bird already is.
                dr._angle = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
                dr.Go(0);
                // The outward part is flattened before normalising, so the vector is 3.5 up plus
                // exactly 1.5 horizontally away from the centre.
                dr._body = new FlightBody(home.transform, dr._life, false,
                    Vector3.up * 3.5f + new Vector3(away.x, 0f, away.z).normalized * 1.5f);
                RavenFx.Play("sfx_raven_flap", home.transform.position, Quaternion.identity);
                // Returns the owner's own model; Close sees that it is not parented under the
                // dome.
                return home;
            }
            return StandIn(parent, s, owner);
        }

        static GameObject StandIn(Transform parent, Dome.State s, Player owner)
        {
            Raven template = Shoulder.Template(false);
            // Without a template there is no bird; Close and Release both accept null.
            if (template == null || template.m_visual == null)
            {
                if (Plugin.Instance != null)
                    Plugin.Instance.Log("Dome: no Hugin model to circle it");
                return null;
            }
            GameObject model = Object.Instantiate(template.m_visual);
            model.name = "RavenWatch_DomeHugin";
            model.SetActive(true);
            foreach (Collider c in model.GetComponentsInChildren<Collider>(true))
                Destroy(c);
            Shared.RemoveExclamation(template, model);
            // The scale is set while the model is unparented, so it is the world scale, and
            // SetParent with true keeps it so under the dome. The level is floored at 1.
            model.transform.localScale = template.m_visual.transform.lossyScale
                * Shoulder.SizeFor(Mathf.Max(1, s.Level)) * Shoulder.Scale;
            model.transform.SetParent(parent, true);
            Shoulder.Perch(model.GetComponentInChildren<Animator>());
            DomeRaven dr = model.AddComponent<DomeRaven>();
            dr._s = s;
            dr._angle = Random.Range(0f, 360f);
            dr._life = model.AddComponent<ShoulderLife>();
            dr._life.Init(owner != null ? owner : Player.m_localPlayer, false, Mathf.Max(1, s.Level));
            AnimDirector.Take(model, RavenAct.Dome, dr, "dome, a stand-in");
            // Starts directly on the circle, skipping the approach phase.
            dr._phase = 1;
            dr.Place(true);
            dr._body = new FlightBody(model.transform, dr._life, false,
                Quaternion.AngleAxis(dr._angle, Vector3.up) * Vector3.right * 7f);
            return model;
        }

        // The owner, if they are among the loaded players.
        static Player OwnerPlayer(Dome.State s)
        {
            // The local player is matched by session id; others are found by their ZDOID user id.
            // The result is null if the owner is not loaded.
            if (s.Owner == ZDOMan.GetSessionID()) return Player.m_localPlayer;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetZDOID().UserID == s.Owner) return p;
            return null;
        }

        void Go(int phase) { _phase = phase; _t0 = Time.time; }

        // The dome closed: the borrowed raven flies home, anything else goes.
        internal static void Release(GameObject g)
        {
            if (g == null) return;
            DomeRaven dr = g.GetComponent<DomeRaven>();
            if (dr == null)
            {
                // An object without this component is destroyed after 0.1 s unless it carries a
                // ShoulderPin, which is left alone.
                if (g.GetComponent<ShoulderPin>() == null)
                    Object.Destroy(g, 0.1f);
                return;
            }
            // Copies are simply destroyed; a borrowed bird switches to the return phase with a
            // short flap.
            if (!dr._borrowed) { Object.Destroy(g, 0.1f); return; }
            dr.Go(2);
            if (dr._life != null) dr._life.Flap(1f);
        }

        Vector3 Home()
        {
            // Aims 0.1 above the pin bone; otherwise at the owner's eye point; otherwise at its
            // own position.
            if (_pin != null && _pin.Bone != null)
                return _pin.Bone.position + Vector3.up * 0.1f;
            Player p = OwnerPlayer(_s);
            return p != null ? p.GetEyePoint() : transform.position;
        }

        void Step()
        {
            if (_borrowed)
            {
                // If the owner or pin is gone, or the owner is dead, the borrowed bird is handed
                // back at once instead of flying home.
                if (_pin == null || _pin.Player == null || _pin.Player.IsDead()) { GiveBack(); return; }
            }
            if (_body != null) { StepNew(); return; }
        }

        void StepNew()
        {
            float dt = Time.deltaTime;
            float flare = 0f;
            if (_phase == 2)
            {
                Vector3 home = Home();
                Vector3 aim = _body.HomeAim(home, _pin != null ? _pin.Player : null);
                if (_body.Final && _pin != null)
                    aim += RavenFlight.FlyFix(Vector3.Distance(transform.position, home), _pin.Player);
                float d = Vector3.Distance(transform.position, aim);
                // Flare rises as the final approach closes in; with a FlareDistance of 2 and d =
                // 0.5 it is 0.75.
                flare = _body.Final ? Mathf.Clamp01(1f - d / Mathf.Max(0.5f, RavenFlight.FlareDistance)) : 0f;
                Vector3 owv = _pin != null && _pin.Player != null ? _pin.Player.GetVelocity() : Vector3.zero;
                if (_pin != null && _pin.Player != null)
                {
                    float dist = Vector3.Distance(transform.position, _pin.Player.transform.position);
                    if (_body.Final || dist < RavenFlight.TurnFrom)
                        _body.FaceHint(_pin.Player.transform.forward, 1f - Mathf.Min(d, dist) / RavenFlight.TurnFrom);
                }
                float left = _body.Toward(aim, _body.HomeSpeed(10f, owv, Time.time - _t0),
                    true, _body.Final && d < 4f ? 2f : 0f, dt, owv);
                // A bird that still cannot land 40 s into the return is handed back anyway.
                if (_body.CanLand(left, owv) || Time.time - _t0 > 40f)
                {
                    // The landing is logged only for the local player's bird, and only when
                    // LogLandings is on.
                    if (_pin != null && _pin.Player != null && ShoulderLife.LogLandings
                        && ReferenceEquals(_pin.Player, Player.m_localPlayer) && Plugin.Instance != null)
                        Plugin.Instance.Log("Landing (dome): facing "
                            + Mathf.RoundToInt(_body.YawOff(_pin.Player.transform.forward)) + "° off the owner's way, "
                            + Mathf.RoundToInt(Vector3.Distance(transform.position, aim) * 100f) + " cm from the seat, speed "
                            + _body.Speed.ToString("0.0"));
                    GiveBack(); return;
                }
            }
            else
            {
                Vector3 away = transform.position - _s.Pos;
                float a = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
                // The angle comes from the actual position each frame, so aiming 35 degrees ahead
                // keeps the bird orbiting instead of chasing a fixed point.
                _angle = a;
                float r = _s.Radius + 2f;
                _body.Toward(Circle(a + 35f), _body.Style.Cruise * 0.75f, false, 0f, dt);
                // The approach ends when the horizontal distance is within 1.5 of radius + 2, the
                // circle's own radius.
                if (_phase == 0 && Mathf.Abs(new Vector2(away.x, away.z).magnitude - r) < 1.5f) _phase = 1;
            }
            // At 3 per second, going from 0 to 0.75 takes 0.25 s.
            _flare = Mathf.MoveTowards(_flare, flare, dt * 3f);
            _body.Face(dt, _flare);
            _body.Wings(dt, _flare);
        }

        void GiveBack()
        {
            // The claim is released first. A borrowed bird keeps its game object and only loses
            // this component, while a copy is destroyed whole.
            AnimDirector.Release(gameObject, this);
            if (_borrowed && _pin != null)
            {
                Vector3 at = transform.position;
                if (_hook != null) { _hook.Back(); _hook = null; }
                _pin.enabled = true;
                // The pin takes over from the current position and rotation, so the landing
                // continues from where the flight ended.
                _pin.LandFrom(at, transform.rotation);
            }
            if (_borrowed) Destroy(this);
            else Destroy(gameObject);
        }

        Vector3 Circle(float angle)
        {
            float r = _s.Radius + 2f;
            float rad = angle * Mathf.Deg2Rad;
            // Height 4.6 ± 1.1, rising and falling twice per lap, plus a ±0.15 bob; at 45 degrees,
            // sin(90°) makes it 5.7 plus the bob.
            float y = 4.6f + Mathf.Sin(rad * 2f) * 1.1f
                + Mathf.Sin(Time.time * 2.3f) * 0.15f;
            return _s.Pos + Vector3.up * y
                + Quaternion.AngleAxis(angle, Vector3.up) * (Vector3.forward * r);
        }

        void Place(bool first)
        {
            Vector3 spot = Circle(_angle);
            Vector3 step = spot - transform.position;
            transform.position = spot;
            // With no step to go by, face along the circle.
            if (first || step.sqrMagnitude < 0.000001f)
                step = Quaternion.AngleAxis(_angle, Vector3.up) * Vector3.right;
            Face(step);
        }

        void Face(Vector3 step)
        {
            if (step.sqrMagnitude < 0.000001f) return;
            // While circling, climb is damped to 35% and the bird banks 12 degrees about its
            // forward axis.
            if (_phase == 1) step.y *= 0.35f;
            transform.rotation = Quaternion.LookRotation(step.normalized, Vector3.up)
                * Quaternion.AngleAxis(_phase == 1 ? -12f : 0f, Vector3.forward)
                * Quaternion.Euler(Shoulder.Rotation);
        }

        void LateUpdate()
        {
            Step();
            // ShoulderLife poses the bird only while there is no enabled pin.
            if (this != null && _life != null && (_pin == null || !_pin.enabled))
                _life.Apply();
        }

        void OnDestroy()
        {
            if (_hook != null) { _hook.Back(); _hook = null; }
            // Destroyed mid-flight: the pin comes back to the shoulder.
            if (_borrowed && _pin != null && !_pin.enabled) _pin.enabled = true;
            // A yielded component skips releasing the claim, as Yield set that flag.
            if (!_yielded) AnimDirector.Release(gameObject, this);
        }
    }
}
