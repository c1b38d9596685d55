// Stand-in for Path of Valheiman's Stat: the passive tree's attributes and crafting stats.
namespace PassiveTree
{
    public enum Stat
    {
        Strength,
        Dexterity,
        Intelligence,
        ExtraAmmoChance,
    }
}
