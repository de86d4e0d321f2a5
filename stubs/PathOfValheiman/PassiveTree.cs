// Stand-in for the Path of Valheiman plug-in (namespace PassiveTree), with only what WeldaVex looks up by name:
// the plug-in and its DisableVanillaSkills setting, the character's level (Progress.Current.Level), the
// talent's second utility slot (Equipment.On, Equipment.second) and the rune monoliths (Monoliths.Drain,
// RuneMonolith.Interact). It keeps what it is given; levels, talents and slots are set from outside.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree
{
    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> DisableVanillaSkills;

        private void Awake()
        {
            DisableVanillaSkills = Config.Bind("General", "DisableVanillaSkills", false, "Skills gain through this plug-in instead of the game.");
        }
    }

    // The local character's progress; Current is null until a character is known.
    public class Progress
    {
        public static Progress Current { get; set; }
        public int Level;
    }

    // The talent that opens a second utility slot, and the item held in it.
    public static class Equipment
    {
        public static bool On { get; set; }
        public static ItemDrop.ItemData second;
    }

    public static class Monoliths
    {
        // Draining a monolith leaves the player a unique key for its spot, in whole metres.
        public static void Drain(Player p, Vector3 at)
        {
            p.AddUniqueKey("pt.mono." + Mathf.RoundToInt(at.x) + "_" + Mathf.RoundToInt(at.z));
        }
    }

    // A monolith in the world: using it drains it.
    public class RuneMonolith : MonoBehaviour
    {
        public bool Interact(Humanoid user, bool hold)
        {
            if (hold || !(user is Player p)) return false;
            Monoliths.Drain(p, transform.position);
            return true;
        }
    }
}
