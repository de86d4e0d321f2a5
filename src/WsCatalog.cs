using UnityEngine;

namespace WeldaVex
{
    /// <summary>
    /// The workshop's shared pieces. For now: the one plain material that marks and preview
    /// shapes are drawn with.
    /// </summary>
    internal static class WsCatalog
    {
        private static Material _mark;

        /// <summary>
        /// A plain material shared by every mark. Each renderer tints it through a property block
        /// (_Color), so the shared material itself never changes colour.
        /// </summary>
        internal static Material Mark
        {
            get
            {
                if (_mark == null)
                {
                    Shader shader = Shader.Find("Standard");
                    if (shader == null) shader = Shader.Find("Sprites/Default");
                    _mark = new Material(shader);
                    _mark.name = "RavenWatch_Mark";
                }
                return _mark;
            }
        }
    }
}
