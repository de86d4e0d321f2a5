using System.Collections.Generic;
using UnityEngine;

namespace WeldaVex
{
    // The material copies a renderer made when its materials were read (RavenFx.OwnMaterials).
    // The engine does not free such copies with their object, so they are destroyed here along
    // with it.
    internal class OwnedMaterials : MonoBehaviour
    {
        private readonly List<Material> _mats = new List<Material>();

        internal void Add(Material[] mats)
        {
            // A renderer hands back the same copies when read again, so each is kept once.
            foreach (Material m in mats)
                if (m != null && !_mats.Contains(m)) _mats.Add(m);
        }

        private void OnDestroy()
        {
            foreach (Material m in _mats)
                if (m != null) Destroy(m);
            _mats.Clear();
        }
    }
}
