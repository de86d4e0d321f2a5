/*
 * Defines the event kinds and an Entry value that stamps one event with a time, a text argument
 * and a number.
 */
namespace WeldaVex
{
    internal enum Ev
    {
        Death, Kill, NearDeath, Fall, Swim, Travel, Biome, Dungeon, Chop, Mine,
        Build, Craft, Cook, Eat, Hungry, Night, Level, Afk, Escaped, Flee, Friendly,
        Portal, Sail, Sleep, Pick, Loot, Encumbered, Pet, Fish
    }
    /// <summary>
    /// A default Entry has Time 0, Type Death (the first member) and Arg null.
    /// </summary>
    internal struct Entry { public float Time; public Ev Type; public string Arg; public int Value; }
}
