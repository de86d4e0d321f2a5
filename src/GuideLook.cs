using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// Tints the game's raven crimson while its current text is the Guide's, and puts its look
    /// back once the text changes. The tint goes through property blocks, so the shared raven
    /// materials are never touched and nothing has to be destroyed.
    /// </summary>
    internal static class GuideLook
    {
        static readonly Color Crimson = new Color(0.86f, 0.08f, 0.24f, 1f);

        sealed class Tint
        {
            public Renderer[] Renderers;
            // Each renderer's own block from before the tint, put back on restore.
            public MaterialPropertyBlock[] Before;
        }

        static readonly Dictionary<Raven, Tint> Tinted = new Dictionary<Raven, Tint>();

        /// <summary>
        /// Every frame, before Raven.Update: tints on the first frame of a Guide text and
        /// restores on the first frame without one.
        /// </summary>
        internal static void Update(Raven r)
        {
            Raven.RavenText entry = Plugin.CurrentText(r);
            bool guide = entry != null && Guide.IsGuide(entry.m_key);
            Tint tint;
            bool tinted = Tinted.TryGetValue(r, out tint);
            if (guide == tinted) return;
            if (guide)
            {
                Tinted[r] = Paint(r);
                return;
            }
            Restore(tint);
            Tinted.Remove(r);
        }

        /// <summary>
        /// Raven.OnDestroy: the renderers go with the raven, so only the record is dropped.
        /// </summary>
        internal static void Forget(Raven r)
        {
            Tinted.Remove(r);
        }

        static Tint Paint(Raven r)
        {
            GameObject root = r.m_visual != null ? r.m_visual : r.gameObject;
            List<Renderer> renderers = new List<Renderer>();
            List<MaterialPropertyBlock> before = new List<MaterialPropertyBlock>();
            // Inactive ones too: the visual is switched on only once the raven has landed.
            foreach (Renderer rend in root.GetComponentsInChildren<Renderer>(true))
            {
                // The exclamation mark keeps its own colour.
                if (r.m_exclamation != null && rend.transform.IsChildOf(r.m_exclamation.transform)) continue;
                MaterialPropertyBlock old = new MaterialPropertyBlock();
                rend.GetPropertyBlock(old);
                MaterialPropertyBlock red = new MaterialPropertyBlock();
                rend.GetPropertyBlock(red);
                red.SetColor("_Color", Crimson);
                rend.SetPropertyBlock(red);
                renderers.Add(rend);
                before.Add(old);
            }
            return new Tint { Renderers = renderers.ToArray(), Before = before.ToArray() };
        }

        static void Restore(Tint tint)
        {
            for (int i = 0; i < tint.Renderers.Length; i++)
                if (tint.Renderers[i] != null) tint.Renderers[i].SetPropertyBlock(tint.Before[i]);
        }
    }
}
