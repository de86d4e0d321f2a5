using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WeldaVex
{
    // Зависання поруч із плечем — танець у повітрі. Ворон неспішно дрейфує навколо
    // точки зависання (нова ціль кожні 3–6 с), дивиться туди ж, куди гравець, а поки
    // майже нерухомий — ще й погойдується, як живий.
    internal sealed class HoverPlan : FlightPlan {
        private Vector3 _spot, _spotNow;
        private float _spotNext;
        // Повітряна поза абсолютна (rotation, не localRotation).
        private Quaternion _airRot;
        private bool _airSet;

        internal override string Name { get { return "танець"; } }

        internal override void Step(RavenMotor m, ShoulderPin pin, Quaternion facing, Vector3 carry, float dt) {
            if (Time.time >= _spotNext) {
                _spotNext = Time.time + Random.Range(3f, 6f);
                // Munin mirrors the sideways offset so the two ravens hover on opposite sides.
                float side = pin.Munin ? -1f : 1f;
                _spot = new Vector3(Random.Range(-0.15f, 0.35f) * side,
                                    Random.Range(-0.10f, 0.35f),
                                    Random.Range(-0.40f, 0.30f));
            }
            // Drift toward the spot at 0.35 m/s, so a new target several tens of centimetres away
            // is reached over about a second instead of snapping.
            _spotNow = Vector3.MoveTowards(_spotNow, _spot, dt * 0.35f);
            m.Steer(pin.HoverPoint(facing) + facing * _spotNow, 3f, true, 0f, dt, carry, 1f);
            m.Body.FaceHint(pin.Player.transform.forward, 1f);
            m.Finish(dt, 0f);

            // Що швидше ворон рухається відносно гравця, то слабше погойдування.
            float air = (m.Body.Vel - carry).magnitude;
            // Sway weight k is 1 up to 0.5 m/s relative speed and falls to 0 at 2.5 m/s; e.g. 1.5
            // m/s gives k = 0.5.
            AliveInAir(pin, facing, 1f - Mathf.Clamp01((air - 0.5f) / 2f));
        }

        // Повільне рискання шумом Перліна, крен двома синусоїдами й кивок у ритмі крил.
        private void AliveInAir(ShoulderPin pin, Quaternion facing, float k) {
            // At zero weight the smoothed pose is dropped, so the next sway starts from the fresh
            // target instead of easing from a stale one.
            if (k <= 0.001f) { _airSet = false; return; }
            float t = Time.time;
            // Munin's phase offset keeps the two ravens from swaying in step.
            float phase = pin.Munin ? 3.7f : 0f;
            float yaw = (Mathf.PerlinNoise(t * 0.18f, phase) - 0.5f) * 70f;
            float roll = Mathf.Sin(t * 0.9f + phase) * 5f + Mathf.Sin(t * 2.3f + phase * 1.3f) * 2f;
            float nod = Mathf.Sin(t * (ShoulderLife.HoverVanilla ? ShoulderLife.BeatHz : ShoulderLife.HoverHz)
                                  * Mathf.PI * 2f + phase) * 2.5f;
            Quaternion air = facing
                * Quaternion.AngleAxis(yaw, Vector3.up)
                * Quaternion.AngleAxis(roll, Vector3.forward)
                * Quaternion.AngleAxis(nod, Vector3.right)
                * Quaternion.Euler(Shoulder.Rotation);
            // The first frame takes the target pose outright; later frames ease toward it at about
            // three times per second.
            _airRot = _airSet ? Quaternion.Slerp(_airRot, air, Mathf.Clamp01(Time.deltaTime * 3f)) : air;
            _airSet = true;
            pin.transform.rotation = Quaternion.Slerp(pin.transform.rotation, _airRot, k);
        }
    }
}
