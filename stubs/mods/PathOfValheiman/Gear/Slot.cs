// Stand-in for Path of Valheiman's Gear.Slot: the equipment cells of its doll.
namespace PassiveTree.Gear
{
    public enum Slot
    {
        None = 0,
        Shoulder = 1,
        Utility = 2,
        Quiver = 3,
        // Opened by the Delver talent.
        BeltLantern = 60
    }
}
