/*
 * Each step steers the raven to a point FollowUp above, FollowBack behind and 0.35 m to one side
 * (left for Munin) of the hover point, with a Steer argument of max(6, 1.3·carry+2).
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Політ за гравцем: трохи позаду, вище й збоку від точки зависання.
    internal sealed class TrailPlan : FlightPlan {
        internal override string Name { get { return "за тобою"; } }
        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt) {
            Vector3 sideways = facing * new Vector3(pin.Munin ? -0.35f : 0.35f, 0f, 0f);
            Vector3 spot = pin.HoverPoint(facing) + facing * new Vector3(0f, ShoulderPin.FollowUp, -ShoulderPin.FollowBack)
                         + sideways;
            m.Steer(spot, Mathf.Max(6f, carry.magnitude * 1.3f + 2f), true, 0f, dt, carry, 1f);
            m.Finish(dt, 0f);
        }

    }
}
