/*
 * One event record: when it happened, its kind from the Ev list, a text argument and an integer
 * value; the code here does not say what Arg and Value mean for each kind.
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

    /// <summary>
    /// Each kind has an explicit number, so a kind keeps its number even if members are reordered.
    /// </summary>
    internal enum Ev
    {
        Death = 0,
        Kill = 1,
        NearDeath = 2,
        Fall = 3,
        Swim = 4,
        Travel = 5,
        Biome = 6,
        Dungeon = 7,
        Chop = 8,
        Mine = 9,
        Build = 10,
        Craft = 11,
        Cook = 12,
        Eat = 13,
        Hungry = 14,
        Night = 15,
        Level = 16,
        Afk = 17,
        Escaped = 18,
        Flee = 19,
        Friendly = 20,
        Portal = 21,
        Sail = 22,
        Sleep = 23,
        Pick = 24,
        Loot = 25,
        Encumbered = 26,
        Pet = 27,
        Fish = 28,
    }
}
