// Stand-in for Valheim's Utils and StringExtensionMethods: prefab names of clones, and the stable string hash.
using UnityEngine;

public static class Utils
{
    // "Wood(Clone)" and "Wood (1)" both give "Wood".
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}

public static class StringExtensionMethods
{
    // The same number on every run and machine (string.GetHashCode is not), as saved ZDO keys need.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
