using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // A dropped raven item shows the raven's own model in place of its mesh.
    // While the raven template is not loaded yet, the drop waits and is
    // retried.
    internal static class DropLook
    {
        // Scale of the raven model on the ground.
        internal static float Scale = 0.3f;
        /// <summary>
        /// Drops whose raven template was not loaded yet; Tick retries them every 2 seconds.
        /// </summary>
        static readonly List<ItemDrop> Waiting = new List<ItemDrop>();
        const string Name = "RavenWatch_DropRaven";

        internal static void Dress(ItemDrop drop)
        {
            // A drop that already holds the model is skipped, so repeat calls add nothing.
            if (drop == null || drop.transform.Find(Name) != null) return;
            bool munin;
            if (!RavenItem.IsRaven(drop.m_itemData, out munin))
            {
                // Drops named after a raven kind are dressed too.
                string goName = drop.gameObject.name;
                if (goName.StartsWith("RavenWatch_Munin")) munin = true;
                else if (!goName.StartsWith("RavenWatch_Hugin")) return;
            }

            Raven t = Shoulder.Template(munin);
            if (t == null || t.m_visual == null)
            {
                // Contains keeps one entry per drop.
                if (!Waiting.Contains(drop)) Waiting.Add(drop);
                return;
            }
            // Only the drop's own renderers are hidden; the raven model is added after this.
            foreach (Renderer b in drop.GetComponentsInChildren<Renderer>(true))
                b.enabled = false;
            GameObject m = Object.Instantiate(t.m_visual, drop.transform, false);
            m.name = Name;
            m.SetActive(true);
            foreach (Collider c in m.GetComponentsInChildren<Collider>(true))
                Object.Destroy(c);
            Shared.RemoveExclamation(t, m);
            Vector3 want = t.m_visual.transform.lossyScale * Scale, dl = drop.transform.lossyScale;
            // Divides by the drop's scale so the world size is the template scale times Scale;
            // 0.0001 guards against a zero axis.
            m.transform.localScale = new Vector3(
                want.x / Mathf.Max(0.0001f, Mathf.Abs(dl.x)),
                want.y / Mathf.Max(0.0001f, Mathf.Abs(dl.y)),
                want.z / Mathf.Max(0.0001f, Mathf.Abs(dl.z)));
            // Upright from the first frame; RavenUpright keeps it so.
            m.transform.rotation = Quaternion.Euler(0f, drop.transform.eulerAngles.y, 0f);
            m.transform.position = drop.transform.position;
            m.AddComponent<RavenUpright>();
            Shoulder.Perch(m.GetComponentInChildren<Animator>());
        }

        internal static void Tick()
        {
            if (Waiting.Count == 0 || Time.time < _next) return;
            _next = Time.time + 2f;
            for (int i = Waiting.Count - 1; i >= 0; i--)
            {
                ItemDrop d = Waiting[i];
                // Removed before Dress, which puts the drop back if the template is still missing,
                // so no drop is tried twice in one pass.
                Waiting.RemoveAt(i);
                // Destroyed drops compare as null and are dropped from the list.
                if (d != null) Dress(d);
            }
        }
        static float _next;
    }
}
