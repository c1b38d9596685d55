// Stand-in for HP Barheim's Star Level System support: a bar name built from the creature's own name and its stars.
using System.Runtime.CompilerServices;

namespace HPBarheim.Compat
{
    public static class StarLevelSystemSupport
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string DisplayName(Character c, string hoverName)
        {
            if (c == null)
                return hoverName;
            int stars = c.GetLevel() - 1;
            return stars > 0 ? c.m_name + " " + new string('★', stars) : c.m_name;
        }
    }
}
