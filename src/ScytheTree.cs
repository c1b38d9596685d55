/*
 * Makes weapons count as two-handed melee in the passive tree when their prefab or item name
 * contains "scythe" and their skill lies outside the game's named skills, by postfixing up to four
 * passive-tree lookups through Harmony. Apply binds the switch and installs the patches. The
 * weapon-profile and attribute patches are required, while the melee-category and tooltip patches
 * are each optional. Detection fills a per-item cache and a shared set of scythe skills, and the
 * lookups that see only a skill read that set after rescanning ObjectDB. The three tree postfixes
 * fill a result only when the original left it empty, and an exception in any of them turns the
 * switch off.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PathOfDranezaFixes;

internal static class ScytheTree
{
    private static ConfigEntry<bool> _on = null!;
    private static ManualLogSource _log = null!;
    /// <summary>
    /// Holds one verdict per shared item data, so name matching runs once per item type. Entries
    /// are never removed, so a verdict stays even when the switch is toggled.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Known = new();
    /// <summary>
    /// Skills that belong to scythes. IsScythe and Scan both add to it, and the lookups that see
    /// only a skill, not an item, read from it.
    /// </summary>
    private static readonly HashSet<Skills.SkillType> ScytheSkills = new();
    /// <summary>
    /// Scan reruns only when ObjectDB is a different instance or its item count differs from these.
    /// The count starts at -1, so the first call with a loaded ObjectDB always scans.
    /// </summary>
    private static ObjectDB? _scannedDb;
    private static int _scannedCount = -1;
    /// <summary>
    /// Limits the found-skills message to a single log line per session.
    /// </summary>
    private static bool _logged;

    internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log)
    {
        _log = log;
        _on = config.Bind("Path of Valheiman",
            "Scythes as two-handed melee",
            true,
            "Scythes with their own skill, such as Warrior's Glory's, count as melee and two-handed weapons " +
            "in the passive tree, and Strength raises their skill multiplier. " +
            "Weapon-kind nodes (swords, axes...) still do not apply to them. Applies at once.");

        var profileSource = AccessTools.Method(typeof(PassiveTree.WeaponAffixes), "For",
            new[] { typeof(ItemDrop.ItemData), typeof(bool), typeof(bool), typeof(Humanoid) });
        var attrsSource = AccessTools.Method(typeof(PassiveTree.StatText), "AttrsFor",
            new[] { typeof(Skills.SkillType), typeof(PassiveTree.Stat?).MakeByRefType(), typeof(PassiveTree.Stat?).MakeByRefType() });
        // Unless both the profile and attribute lookups are found, nothing is patched at all,
        // including the optional melee and tooltip patches below.
        if (profileSource == null || attrsSource == null)
        {
            log.LogWarning("Path of Valheiman's weapon sorting was not found. It may have changed. " +
                           "[Path of Valheiman] Scythes as two-handed melee does nothing.");
            return;
        }
        harmony.Patch(profileSource,
            postfix: new HarmonyMethod(AccessTools.Method(typeof(ScytheTree), nameof(ProfilePostfix))));
        harmony.Patch(attrsSource,
            postfix: new HarmonyMethod(AccessTools.Method(typeof(ScytheTree), nameof(AttrsPostfix))));

        // The melee check itself — a scythe is not recognised as melee, so its
        // Strength multiplier applies to no melee damage node at all.
        var categorySource = AccessTools.Method(typeof(PassiveTree.CombatCategories), "For",
            new[] { typeof(Skills.SkillType), typeof(bool) });
        // The return-type check keeps this postfix, whose by-ref __result is a CombatCategory, off
        // a same-named method with another result type.
        if (categorySource != null && categorySource.ReturnType == typeof(PassiveTree.CombatCategory))
        {
            harmony.Patch(categorySource,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ScytheTree), nameof(CategoryPostfix))));
        }
        else
        {
            log.LogWarning("Path of Valheiman's melee check by skill was not found; melee damage nodes do not reach scythes.");
        }

        // The tooltip — it lists a weapon's tags again, and a scythe is still
        // only a flail there.
        var itemTooltip = AccessTools.TypeByName("PassiveTree.UI.ItemTooltip");
        // The tooltip type is looked up by name, so if it is missing the result is null and only
        // the tooltip patch is skipped.
        var tags = itemTooltip == null
            ? null
            : AccessTools.Method(itemTooltip, "TagsOf", new[] { typeof(ItemDrop.ItemData) });
        if (tags != null && tags.ReturnType == typeof(string))
        {
            harmony.Patch(tags,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ScytheTree), nameof(TagsPostfix))));
        }
        else
        {
            log.LogWarning("Path of Valheiman's tooltip tags were not found; scythes keep their old tooltip tags.");
        }
        log.LogInfo("Scythes in the passive tree: melee, two-handed, Strength (" + (_on.Value ? "on" : "off") + ").");
    }

    /// <summary>
    /// A null item or null shared data gives false without being cached. For example, a drop prefab
    /// named ScytheIron with an unnamed skill value counts, but the same name under
    /// Skills.SkillType.Swords does not.
    /// </summary>
    private static bool IsScythe(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null)
        {
            return false;
        }
        if (Known.TryGetValue(item.m_shared, out var known))
        {
            return known;
        }
        var name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        known = name != null
                && name.IndexOf("scythe", StringComparison.OrdinalIgnoreCase) >= 0
                // Real blades only — a "scythe" put in another skill, Farming's
                // own tools included, stays where its skill puts it.
                && OwnSkill(item.m_shared.m_skillType);
        Known[item.m_shared] = known;
        if (known)
        {
            ScytheSkills.Add(item.m_shared.m_skillType);
        }
        return known;
    }

    /// <summary>
    /// True only for a value that has no name in Skills.SkillType. Every named skill, and None,
    /// gives false.
    /// </summary>
    private static bool OwnSkill(Skills.SkillType skill)
    {
        return skill != Skills.SkillType.None && !Enum.IsDefined(typeof(Skills.SkillType), skill);
    }


    /// <summary>
    /// Needed because the skill-only lookups may run before any scythe item has passed through
    /// IsScythe. It only adds skills, so a skill once found stays in the set.
    /// </summary>
    private static void Scan()
    {
        var db = ObjectDB.instance;
        if (db == null || db.m_items == null || (db == _scannedDb && db.m_items.Count == _scannedCount))
        {
            return;
        }
        _scannedDb = db;
        _scannedCount = db.m_items.Count;
        foreach (var prefab in db.m_items)
        {
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData?.m_shared == null)
            {
                continue;
            }
            if (prefab.name.IndexOf("scythe", StringComparison.OrdinalIgnoreCase) >= 0
                && OwnSkill(drop.m_itemData.m_shared.m_skillType))
            {
                ScytheSkills.Add(drop.m_itemData.m_shared.m_skillType);
            }
        }
        if (!_logged && ScytheSkills.Count > 0)
        {
            _logged = true;
            _log.LogInfo("Scythe skills found for the passive tree: " + ScytheSkills.Count + ".");
        }
    }

    private static void ProfilePostfix(ItemDrop.ItemData item, bool ranged, ref PassiveTree.WeaponProfile __result)
    {
        try
        {
            // Only a result the original left fully empty is replaced, so a weapon the tree
            // already sorts keeps its own kind and groups. IsScythe is checked last, so the cache
            // grows only for unsorted items.
            if (!_on.Value || __result.Kind != PassiveTree.WeaponKind.None
                || __result.Groups != PassiveTree.WeaponGroup.None || !IsScythe(item))
            {
                return;
            }
            // Kind stays None, so weapon-kind nodes still skip scythes. For example, ranged=false
            // gives group Scythe and category MeleeTwoHand.
            __result = new PassiveTree.WeaponProfile(PassiveTree.WeaponKind.None,
                PassiveTree.WeaponGroup.Scythe,
                ranged ? PassiveTree.CombatCategory.Ranged : PassiveTree.CombatCategory.MeleeTwoHand);
        }
        catch (Exception ex)
        {
            // Writing the entry switches the feature off, so later calls to every postfix return
            // at once instead of throwing again each time.
            _on.Value = false;
            _log.LogError("Scythe sorting failed, [Path of Valheiman] Scythes as two-handed melee switched off: " + ex);
        }
    }

    /// <summary>
    /// __0 is the skill and __1 is the first by-ref stat of AttrsFor. Only an empty stat is filled,
    /// so a skill the tree already maps to an attribute keeps that attribute.
    /// </summary>
    private static void AttrsPostfix(Skills.SkillType __0, ref PassiveTree.Stat? __1)
    {
        try
        {
            if (!_on.Value || __1 != null)
            {
                return;
            }
            Scan();
            if (ScytheSkills.Contains(__0))
            {
                __1 = PassiveTree.Stat.Strength;
            }
        }
        catch (Exception ex)
        {
            _on.Value = false;
            _log.LogError("Scythe Strength failed, [Path of Valheiman] Scythes as two-handed melee switched off: " + ex);
        }
    }

    /// <summary>
    /// __1 is the lookup's bool argument. When it is true a scythe skill counts as Ranged,
    /// otherwise as MeleeTwoHand, matching ProfilePostfix.
    /// </summary>
    private static void CategoryPostfix(Skills.SkillType __0, bool __1, ref PassiveTree.CombatCategory __result)
    {
        try
        {
            if (!_on.Value || __result != PassiveTree.CombatCategory.None)
            {
                return;
            }
            Scan();
            if (ScytheSkills.Contains(__0))
            {
                __result = __1 ? PassiveTree.CombatCategory.Ranged : PassiveTree.CombatCategory.MeleeTwoHand;
            }
        }
        catch (Exception ex)
        {
            _on.Value = false;
            _log.LogError("Scythe melee check failed, [Path of Valheiman] Scythes as two-handed melee switched off: " + ex);
        }
    }

    /// <summary>
    /// For scythes this rebuilds the whole tag list rather than appending to it, and replaces the
    /// original text only when at least one word results. A failure here only warns and leaves the
    /// switch on.
    /// </summary>
    private static void TagsPostfix(ItemDrop.ItemData __0, ref string __result)
    {
        try
        {
            if (!_on.Value || !IsScythe(__0))
            {
                return;
            }
            // This call runs through the patched profile lookup, so ProfilePostfix supplies the
            // Scythe group. A None group means it did not, and the original tags stay.
            var profile = PassiveTree.WeaponAffixes.For(__0, false, false, null);
            if (profile.Groups == PassiveTree.WeaponGroup.None)
            {
                return;
            }
            var subjects = PassiveTree.Subjects.Fighting(profile);
            subjects.AddAll(PassiveTree.Subjects.TypesOn(__0.m_shared.m_damages));
            var words = new List<string>();
            // Words come out in the Subject enum's declaration order, and the Contains check drops
            // a duplicate when two subjects share a word.
            foreach (var sub in (PassiveTree.Subject[])Enum.GetValues(typeof(PassiveTree.Subject)))
            {
                if (sub == PassiveTree.Subject.None || !subjects.Fits(sub))
                {
                    continue;
                }
                var word = PassiveTree.SubjectText.Adjective(sub);
                // An empty adjective falls back to the plain subject text, and a subject with
                // neither adds nothing.
                if (string.IsNullOrEmpty(word))
                {
                    word = PassiveTree.SubjectText.Say(sub);
                }
                if (!string.IsNullOrEmpty(word) && !words.Contains(word))
                {
                    words.Add(word);
                }
            }
            if (words.Count > 0)
            {
                for (int i = 0; i < words.Count; i++)
                {
                    // Words are never empty at this point, so index 0 exists. For example, "melee"
                    // becomes "Melee".
                    words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
                }
                __result = string.Join(", ", words.ToArray());
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning("Scythe tooltip tags failed: " + ex.Message);
        }
    }
}
