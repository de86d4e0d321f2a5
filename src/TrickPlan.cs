/*
 * Flies one scripted trick, then hands over to a FollowPlan. Begin resets the phase and clock.
 * Step first steers to a start point above the player, then drives the model along a roll, loop or
 * dive curve computed from elapsed time and shifted by carry so the figure travels with the
 * player. From phase 2 on, every step goes to the follow plan.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Трюк: ворон підлітає на стартову точку, виконує фігуру (переворот, петлю чи пірнання),
    // а потім знову летить за гравцем.
    internal sealed class TrickPlan : FlightPlan {
        internal static float RollSeconds = 1.1f, RollLength = 7f;
        internal static float LoopSeconds = 1.7f, LoopRadius = 2.2f;
        internal static float DiveSeconds = 1.1f, DiveUp = 7f, DiveAhead = 9f;

        private readonly int _kind;
        private int _phase;     // 0 підліт, 1 сам трюк, 2 далі за гравцем
        private float _t0;
        private Vector3 _from, _fwd, _prev, _low;
        private readonly FollowPlan _after = new FollowPlan();

        internal TrickPlan(int kind) { _kind = kind; }
        internal override string Name { get { return Orders.Plans[_kind]; } }

        /// <summary>
        /// This must be called before each use: a fresh plan has _t0 at 0, so the 1.8 s approach
        /// limit would almost surely be past already.
        /// </summary>
        internal void Begin() { _phase = 0; _t0 = Time.time; }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt) {
            Player player = pin.Player;
            float side = pin.Munin ? -1f : 1f;
            if (_phase == 0) {
                Vector3 spot = _kind == Orders.Dive
                    ? player.transform.position + Vector3.up * DiveUp + facing * new Vector3(side * 1.5f, 0f, 2f)
                    : player.transform.position + Vector3.up * 3f + facing * new Vector3(side * 1.2f, 0f, 2f);
                float d = m.Steer(spot, Mathf.Max(6f, carry.magnitude + 4f), true, 1f, dt, carry, 1f);
                m.Finish(dt, 0f);
                // The trick starts when Steer returns less than 1.2 or after 1.8 s of approach,
                // and the start point, forward direction and dive end point are frozen here.
                if (d < 1.2f || Time.time - _t0 > 1.8f) {
                    _phase = 1; _t0 = Time.time;
                    _from = pin.transform.position; _prev = _from;
                    _fwd = facing * Vector3.forward;
                    _low = player.transform.position + _fwd * DiveAhead + Vector3.up * 1.3f;
                    // The floor defaults to 1.3 below _low, so without ground data the 1.2
                    // clearance leaves _low unchanged; ZoneSystem errors keep that default.
                    float ground = _low.y - 1.3f;
                    try {
                        if (ZoneSystem.instance != null)
                            ground = Mathf.Max(ZoneSystem.instance.GetGroundHeight(_low),
                                               ZoneSystem.instance.m_waterLevel);
                    } catch { }
                    _low.y = Mathf.Max(_low.y, ground + 1.2f);
                }
                return;
            }
            if (_phase == 2) {
                _after.Step(m, pin, facing, carry, dt);
                return;
            }
            float t = Time.time - _t0;
            Vector3 push = carry * t;
            Vector3 up = Vector3.up;
            Vector3 target;
            Quaternion rot;
            if (_kind == Orders.Roll) { // переворот через крило
                float u = Mathf.Clamp01(t / RollSeconds);
                // Smoothstep 3u²−2u³ eases the roll in and out: at u = 0.5 it is 0.5, a half turn,
                // while forward travel stays linear.
                float u1 = u * u * (3f - 2f * u);
                target = _from + push + _fwd * (RollLength * u) + up * (Mathf.Sin(u * Mathf.PI) * 0.4f);
                rot = Quaternion.LookRotation(_fwd, up) * Quaternion.AngleAxis(-side * 360f * u1, Vector3.forward);
                if (u >= 1f) _phase = 2;
            } else if (_kind == Orders.Loop) { // петля
                float u = Mathf.Clamp01(t / LoopSeconds);
                float a = u * u * (3f - 2f * u) * Mathf.PI * 2f;
                Vector3 center = _from + up * LoopRadius;
                // At a = 0 the point is _from plus push; at a = π it is 2·LoopRadius higher and 1
                // m further forward.
                target = center + (_fwd * Mathf.Sin(a) - up * Mathf.Cos(a)) * LoopRadius + _fwd * (u * 2f) + push;
                Vector3 tan = _fwd * Mathf.Cos(a) + up * Mathf.Sin(a);
                rot = Quaternion.LookRotation(tan, (center + push - target).normalized);
                if (u >= 1f) _phase = 2;
            } else { // пірнання
                float u = Mathf.Clamp01(t / DiveSeconds);
                Vector3 b = _low;
                Vector3 mid = _from + _fwd * 1.5f;
                float iu = 1f - u;
                // This is a quadratic Bézier from _from through a point 1.5 m ahead to _low,
                // offset by half the carry.
                target = iu * iu * _from + 2f * iu * u * mid + u * u * b + push * 0.5f;
                Vector3 v = target - _prev;
                // The bird faces along this frame's movement, falling back to the trick's forward
                // direction when it moved under 1 mm.
                rot = v.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(v.normalized, up) : Quaternion.LookRotation(_fwd, up);
                if (u >= 1f) _phase = 2;
            }
            _prev = target;
            m.Drive(target, rot, dt);
        }
    }
}
