// Stand-in for Path of Valheiman's item tooltip: the tag line under a weapon's name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PassiveTree.UI
{
    public static class ItemTooltip
    {
        // The weapon's kind, then its damage types, e.g. "Sword, Slash".
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string TagsOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return "";
            var words = new List<string>();
            WeaponKind kind = WeaponAffixes.For(item, false, false, null).Kind;
            if (kind != WeaponKind.None) words.Add(kind.ToString());
            SubjectSet types = Subjects.TypesOn(item.m_shared.m_damages);
            for (Subject s = Subject.Slash; s <= Subject.Spirit; s++)
            {
                if (!types.Fits(s)) continue;
                string word = SubjectText.Say(s);
                words.Add(char.ToUpperInvariant(word[0]) + word.Substring(1));
            }
            return string.Join(", ", words.ToArray());
        }
    }
}
