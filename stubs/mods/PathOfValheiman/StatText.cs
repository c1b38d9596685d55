// Stand-in for Path of Valheiman's StatText: the attributes that raise each skill.
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    public static class StatText
    {
        // Skills outside the game's own have no attribute.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AttrsFor(Skills.SkillType skill, out Stat? first, out Stat? second)
        {
            first = null;
            second = null;
            switch (skill)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Unarmed:
                    first = Stat.Strength;
                    second = Stat.Dexterity;
                    break;
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Pickaxes:
                case Skills.SkillType.Blocking:
                    first = Stat.Strength;
                    break;
                case Skills.SkillType.Spears:
                case Skills.SkillType.Crossbows:
                    first = Stat.Dexterity;
                    second = Stat.Strength;
                    break;
                case Skills.SkillType.Knives:
                case Skills.SkillType.Bows:
                    first = Stat.Dexterity;
                    break;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    first = Stat.Intelligence;
                    break;
            }
        }
    }
}
