/*
 * Defines a timed record of one event, holding when it happened, which of the listed event kinds
 * it is, a free text argument and an integer value.
 */
namespace WeldaVex
{
    internal struct Entry
    {
        public float Time;
        public Ev Type;
        public string Arg;
        public int Value;
    }

    internal enum Ev
    {
        Death,
        Kill,
        NearDeath,
        Fall,
        Swim,
        Travel,
        Biome,
        Dungeon,
        Chop,
        Mine,
        Build,
        Craft,
        Cook,
        Eat,
        Hungry,
        Night,
        Level,
        Afk,
        Escaped,
        Flee,
        Friendly,
        Portal,
        Sail,
        Sleep,
        Pick,
        Loot,
        Encumbered,
        Pet,
        Fish
    }
}
