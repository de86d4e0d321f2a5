using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// One idea of what a flying raven is doing — a method rather than a state, so a new
    /// idea is a new class instead of a new branch.
    /// </summary>
    internal abstract class FlightPlan
    {
        internal abstract string Name { get; }

        /// <summary>One frame of this plan: say where it means to be and on which speed.</summary>
        internal abstract void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt);
    }

    /// <summary>Keep close beside and above the owner, drifting a little, never on his head.</summary>
    internal sealed class FollowPlan : FlightPlan
    {
        internal override string Name { get { return "слідом"; } }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            var time = Time.time + pin.Ring;
            // Three sines at unrelated rates give a slow wander up to 0.8 m sideways, 0.5 m up and
            // 0.6 m forward that does not repeat visibly; Ring offsets the phase per raven.
            var orbit = facing * new Vector3(Mathf.Sin(time * 0.4f) * 0.8f, Mathf.Sin(time * 0.55f) * 0.5f,
                Mathf.Sin(time * 0.3f) * 0.6f);
            // Munin sits 1.2 m to one side and Hugin to the other, so the two never share a spot.
            var seat = facing * new Vector3(pin.Munin ? -1.2f : 1.2f, 0f, 0f);
            var target = pin.HoverPoint(facing) + seat +
                               facing * new Vector3(0f, ShoulderPin.OutUp, -ShoulderPin.OutBack) + orbit;
            var farOff = Vector3.Distance(pin.transform.position, target);
            // Speed tracks the owner's movement with a 15% margin plus 1.5 m/s, never under 4 m/s;
            // beyond 3 m away it rises up to 80% more, reached at 11 m.
            var speed = Mathf.Max(4f, carry.magnitude * 1.15f + 1.5f)
                      * (1f + Mathf.Clamp01((farOff - 3f) / 8f) * 0.8f);
            m.Steer(target, speed, true, 0f, dt, carry, 1f);
            m.Finish(dt, 0f);
        }
    }

    /// <summary>Circle above the owner, narrow or wide, turning either way.</summary>
    internal sealed class CirclePlan : FlightPlan
    {
        internal override string Name { get { return "коло"; } }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            bool munin = pin.Munin;
            var time = Time.time + pin.Ring;
            bool wide = Outing.IsWide(pin.OutMode);
            var owner = pin.Player.transform.position;
            // Munin circles lower than Hugin, and the wide circle sits higher than the narrow one.
            var center = owner + Vector3.up * (wide ? (munin ? 5.5f : 6.5f) : (munin ? 3.6f : 4.2f));
            var radius = wide
                ? Mathf.Lerp(4f, 8f, Mathf.PerlinNoise(time * (munin ? 0.12f : 0.07f), pin.Ring))
                : Mathf.Lerp(2f, 4f, Mathf.PerlinNoise(time * (munin ? 0.18f : 0.1f), pin.Ring));
            var from = pin.transform.position - center;
            // The raven's current bearing round the centre, plus a lead of 32° or 40° in the
            // turning direction, gives a point just ahead on the ring, so it keeps chasing round.
            float angle = Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg;
            float clockwise = Outing.Clockwise(pin.OutMode) ? 1f : -1f;
            float lead = munin ? 40f : 32f;
            var rise = Mathf.Sin(time * (munin ? 0.7f : 0.45f)) * (munin ? 0.6f : 1f)
                     + Mathf.Sin(time * 1.9f) * 0.15f;
            var spot = center + Vector3.up * rise
                     + Quaternion.AngleAxis(angle + clockwise * lead, Vector3.up) * (Vector3.forward * radius);
            // Circling runs below cruise speed: 80% for Munin, 65% for Hugin.
            m.Steer(spot, m.Body.Style.Cruise * (munin ? 0.8f : 0.65f), false, 0f, dt, carry, 1f);
            m.Finish(dt, 0f);
        }
    }

    /// <summary>Out to the front, to see what is coming before the man does.</summary>
    internal sealed class ScoutPlan : FlightPlan
    {
        internal float Ahead = -1f;
        internal float Up = -1f;

        internal override string Name { get { return "розвідка"; } }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt)
        {
            float time = Time.time + pin.Ring;
            var spot = pin.Player.transform.position
                + facing * new Vector3(Mathf.Sin(time * 0.8f) * 3f, 0f, Ahead > 0f ? Ahead : ShoulderPin.ScoutAhead)
                + Vector3.up * (Up > 0f ? Up : ShoulderPin.ScoutUp);
            m.Steer(spot, m.Body.Style.Top, true, 0f, dt, carry, 1f);
            m.Finish(dt, 0f);
        }
    }
}
