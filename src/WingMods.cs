using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The adaptive wing beat, added on top of the keyed corrections of WingKeys: each beat comes
    /// out a little different by what the raven does. Depth: deeper beats while it works hard or
    /// climbs, shallower in a glide down. Turn: in a bank the inner wing beats smaller. Variety:
    /// no two beats quite alike. Nature: Hugin calm, Munin jerky. Each strength is 0 = off,
    /// 1 = normal, 2 = double; WingKeys saves them with the keys.
    /// </summary>
    internal static class WingMods
    {
        internal static bool On = true;
        internal static float Depth = 1f, Turn = 1f, Variety = 1f, Nature = 1f;

        // Degrees of lift at strength 1: the most a beat deepens or flattens, the inner wing's cut
        // in a full bank, and the spread from one beat to the next (half of it as sweep).
        private const float DepthDeg = 14f, TurnDeg = 12f, VarietyDeg = 5f;

        // How the shoulder, elbow and hand share a change of the beat.
        private static readonly float[] Share = { 1f, 0.6f, 0.35f };

        /// <summary>What the raven does this frame, as its flight writes it.</summary>
        internal struct State
        {
            /// <summary>How hard it works: 0 coasting, 1 all it has.</summary>
            internal float Effort;
            /// <summary>-1 sinking fast, 1 climbing fast.</summary>
            internal float Climb;
            /// <summary>The body's lean in degrees, positive into a right turn.</summary>
            internal float Bank;
            /// <summary>The most this bird leans.</summary>
            internal float MaxBank;
        }

        /// <summary>
        /// One raven's (or the preview's) run of beats. It eases towards what the flight asks and
        /// draws each beat's own difference at the top of the beat.
        /// </summary>
        internal sealed class Runner
        {
            /// <summary>
            /// The picture stands still (the editor paused on a key): the beat keeps the
            /// difference it has and draws no new one.
            /// </summary>
            internal bool Settled;

            private float _depth, _bank;
            // This beat's own lift and sweep, and the last beat's, which it takes over from.
            private float _lift, _liftWas, _sweep, _sweepWas;
            private float _lastX = -1f;
            private int _stroke = -1;

            internal void Reset()
            {
                _depth = 0f; _bank = 0f;
                _lift = 0f; _liftWas = 0f; _sweep = 0f; _sweepWas = 0f;
                _lastX = -1f; _stroke = -1;
            }

            /// <summary>
            /// Fills the three bones' (sweep, lift, twist) additions in degrees for each wing.
            /// </summary>
            /// <param name="u">Where the beat is, as a share of the flight loop.</param>
            /// <param name="x">The key position on its stroke, 0..10: 0 the top, 5 the bottom.</param>
            internal void Step(float u, float x, State s, bool munin, float dt, Vector3[] addL, Vector3[] addR)
            {
                if (!On)
                {
                    for (int i = 0; i < WingKeys.Bones; i++) { addL[i] = Vector3.zero; addR[i] = Vector3.zero; }
                    return;
                }
                float n = Mathf.Max(0f, Nature);
                // A new beat starts where the key runs past a top, or on the next stroke of the
                // loop.
                int stroke = WingKeys.StrokeAt(u);
                bool fresh = _lastX < 0f || x < _lastX - WingKeys.Half || stroke != _stroke;
                _lastX = x;
                _stroke = stroke;
                if (fresh && !Settled)
                {
                    // Munin's beats differ more from each other, Hugin's less.
                    float spread = Variety * (munin ? 1f + 0.5f * n : 1f / (1f + 0.5f * n));
                    _liftWas = _lift; _sweepWas = _sweep;
                    _lift = Random.Range(-1f, 1f) * VarietyDeg * spread;
                    _sweep = Random.Range(-1f, 1f) * VarietyDeg * 0.5f * spread;
                }

                // Depth follows the work and the climb; a plain cruise (effort 0.3, level) adds
                // nothing.
                float deep = Mathf.Clamp((s.Effort - 0.3f) / 0.7f * 0.6f + s.Climb * 0.4f, -1f, 1f) * Depth;
                float bank = s.MaxBank > 0.01f ? Mathf.Clamp(s.Bank / s.MaxBank, -1f, 1f) : 0f;
                // Munin answers quickly, Hugin takes his time.
                float rate = 3f * (munin ? 1f + n : 1f / (1f + 0.5f * n));
                float k = Mathf.Clamp01(dt * rate);
                _depth = Mathf.Lerp(_depth, deep, k);
                _bank = Mathf.Lerp(_bank, bank, k);

                // The new beat takes over from the last one during the downstroke, so nothing
                // jumps at the top.
                float w = x < WingKeys.Half ? x / WingKeys.Half : 1f;
                w = w * w * (3f - 2f * w);
                float lift = Mathf.Lerp(_liftWas, _lift, w);
                float sweep = Mathf.Lerp(_sweepWas, _sweep, w);

                // +1 at the top of the beat, -1 at the bottom; Munin's turns come sharper.
                float c = Mathf.Cos(x / WingKeys.Keys * 2f * Mathf.PI);
                if (munin) c = Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 1f / (1f + 0.5f * n));

                float both = (_depth * DepthDeg + lift) * c;
                // The inner wing of a turn: the right one leaning right, the left one leaning left.
                float cutL = Mathf.Max(0f, -_bank) * Turn * TurnDeg * c;
                float cutR = Mathf.Max(0f, _bank) * Turn * TurnDeg * c;
                for (int i = 0; i < WingKeys.Bones; i++)
                {
                    addL[i] = new Vector3(sweep * Share[i], (both - cutL) * Share[i], 0f);
                    addR[i] = new Vector3(sweep * Share[i], (both - cutR) * Share[i], 0f);
                }
            }
        }
    }
}
