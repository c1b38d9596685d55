// Stand-in for Path of Valheiman's subjects: what a passive node's text can name, and the subjects a weapon fits.
namespace PassiveTree
{
    // Declared in tooltip tag order.
    public enum Subject
    {
        None, Melee, Ranged, Magic, OneHanded, TwoHanded, Blade, Blunt, Point, Scythe, Bow, Staff,
        Slash, Pierce, Smash, Fire, Frost, Poison, Lightning, Spirit,
    }

    public class SubjectSet
    {
        private ulong _bits;

        public void Add(Subject subject)
        {
            _bits |= 1UL << (int)subject;
        }

        public void AddAll(SubjectSet other)
        {
            _bits |= other._bits;
        }

        public bool Fits(Subject subject)
        {
            return (_bits & (1UL << (int)subject)) != 0;
        }
    }

    public static class Subjects
    {
        public static SubjectSet Fighting(WeaponProfile profile)
        {
            var set = new SubjectSet();
            switch (profile.Category)
            {
                case CombatCategory.MeleeOneHand: set.Add(Subject.Melee); set.Add(Subject.OneHanded); break;
                case CombatCategory.MeleeTwoHand: set.Add(Subject.Melee); set.Add(Subject.TwoHanded); break;
                case CombatCategory.Ranged: set.Add(Subject.Ranged); break;
                case CombatCategory.Magic: set.Add(Subject.Magic); break;
            }
            if ((profile.Groups & WeaponGroup.Blade) != 0) set.Add(Subject.Blade);
            if ((profile.Groups & WeaponGroup.Blunt) != 0) set.Add(Subject.Blunt);
            if ((profile.Groups & WeaponGroup.Point) != 0) set.Add(Subject.Point);
            if ((profile.Groups & WeaponGroup.Scythe) != 0) set.Add(Subject.Scythe);
            if ((profile.Groups & WeaponGroup.Bow) != 0) set.Add(Subject.Bow);
            if ((profile.Groups & WeaponGroup.Staff) != 0) set.Add(Subject.Staff);
            return set;
        }

        public static SubjectSet TypesOn(HitData.DamageTypes damage)
        {
            var set = new SubjectSet();
            if (damage.m_slash > 0f) set.Add(Subject.Slash);
            if (damage.m_pierce > 0f) set.Add(Subject.Pierce);
            if (damage.m_blunt > 0f) set.Add(Subject.Smash);
            if (damage.m_fire > 0f) set.Add(Subject.Fire);
            if (damage.m_frost > 0f) set.Add(Subject.Frost);
            if (damage.m_poison > 0f) set.Add(Subject.Poison);
            if (damage.m_lightning > 0f) set.Add(Subject.Lightning);
            if (damage.m_spirit > 0f) set.Add(Subject.Spirit);
            return set;
        }
    }

    public static class SubjectText
    {
        // "" where a subject is named by its noun only.
        public static string Adjective(Subject subject)
        {
            switch (subject)
            {
                case Subject.Melee: return "melee";
                case Subject.Ranged: return "ranged";
                case Subject.Magic: return "magic";
                case Subject.OneHanded: return "one-handed";
                case Subject.TwoHanded: return "two-handed";
                case Subject.Blunt: return "blunt";
                case Subject.Fire: return "fiery";
                case Subject.Frost: return "frozen";
                default: return "";
            }
        }

        public static string Say(Subject subject)
        {
            return subject == Subject.None ? "" : subject.ToString().ToLowerInvariant();
        }
    }
}
