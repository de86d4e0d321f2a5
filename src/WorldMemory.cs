/*
 * Defines the kinds of recorded event and an entry pairing one kind with a time, a text argument
 * and an integer value.
 */
namespace WeldaVex
{
    internal enum Ev : int
    {
        Death, Kill, NearDeath, Fall, Swim, Travel, Biome, Dungeon, Chop, Mine, Build, Craft, Cook, Eat,
        Hungry, Night, Level, Afk, Escaped, Flee, Friendly, Portal, Sail, Sleep, Pick, Loot, Encumbered,
        Pet, Fish
    }

    internal struct Entry
    {
        public float Time;
        public Ev Type;
        public string Arg;
        public int Value;
    }
}
