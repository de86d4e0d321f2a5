using UnityEngine;

namespace WeldaVex
{
    // Flags on the player's own network object, so every client sees them: the raven light, the
    // wings, the shadow, the fury, a starving raven, and the other values the shoulder code keeps
    // on the player's ZDO.
    internal static class NetFlag
    {
        /// <summary>
        /// The player's ZDO, or null. With <paramref name="write"/> it is handed out only while
        /// this client owns it, so whatever the caller sets there is really sent.
        /// </summary>
        internal static ZDO Zdo(Player p, bool write = false)
        {
            if (p == null) return null;
            ZNetView view = p.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return null;
            if (write && !view.IsOwner()) return null;
            return view.GetZDO();
        }

        internal static bool Get(Player p, string key)
        {
            ZDO zdo = Zdo(p, false);
            return zdo != null && zdo.GetBool(key, false);
        }

        /// <summary>
        /// Sets the flag on the player's own ZDO. It is written only when it changes, so a flag
        /// published every tick sends nothing new while it holds.
        /// </summary>
        internal static void Set(Player p, string key, bool on)
        {
            ZDO zdo = Zdo(p, true);
            if (zdo != null && zdo.GetBool(key, false) != on) zdo.Set(key, on);
        }
    }
}
