// Stand-in for SeneaL API's feature list: which features this SeneaL UI offers to other mods.
using System.Collections.Generic;

namespace SeneaL.API
{
    public static class Api
    {
        public static readonly HashSet<string> Features = new HashSet<string> { "settings" };

        public static bool Has(string feature)
        {
            return Features.Contains(feature);
        }
    }
}
