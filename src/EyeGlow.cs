using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace WeldaVex
{
    // How brightly a raven's eyes glow, by its trust level: a percentage of the game's own glow,
    // one for a raven not yet woken (level 0), then one for each level from 1 up. A level past
    // the list takes the last value.
    internal static class EyeGlow
    {
        /// <summary>
        /// Bumped whenever the list changes. It starts above zero, so a raven that has applied
        /// nothing yet (its own count still 0) applies at once.
        /// </summary>
        internal static int Version = 1;

        private static float[] _percent = { 5f, 30f, 30f, 47.5f, 65f, 82.5f, 100f, 130f };

        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        /// <summary>Reads the comma-separated percentages of the config.</summary>
        internal static void SetList(string csv)
        {
            var list = new List<float>();
            foreach (string part in (csv ?? "").Split(','))
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    list.Add(v);
            _percent = list.ToArray();
            Version++;
        }

        private static float Percent(int level)
        {
            // With nothing in the list the eyes glow as the game has them.
            if (_percent.Length == 0) return 100f;
            return _percent[Mathf.Clamp(level, 0, _percent.Length - 1)];
        }

        /// <summary>
        /// Scales the glow of the model's own glowing materials from the game's value. A property
        /// block per renderer carries it, so the shared material keeps the game's value and no
        /// copy is made; applied again, it starts from that same value.
        /// </summary>
        internal static void Apply(GameObject model, int level)
        {
            if (model == null) return;
            float share = Mathf.Max(0f, Percent(level)) / 100f;
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || Ours(r.transform, model.transform)) continue;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || !m.HasProperty(Emission)) continue;
                    // The block is read first, so what others put in it stays.
                    r.GetPropertyBlock(Block);
                    Block.SetColor(Emission, m.GetColor(Emission) * share);
                    r.SetPropertyBlock(Block);
                    break;
                }
            }
        }

        // Parts this mod hung on the raven (outfits and the like, all named RavenWatch…) are not
        // its eyes.
        private static bool Ours(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent)
                if (t.name.StartsWith("RavenWatch")) return true;
            return false;
        }
    }
}
