/*
 * Sets up a BepInEx plugin that binds its own settings in Awake and attaches Harmony patches by
 * name to methods of other plugins. Each patch is attached only when the plugin it targets is in
 * Chainloader.PluginInfos. It then calls Apply on many fix classes, each wrapped so a throw is
 * logged and later fixes still apply, with some groups gated on one or two plugin GUIDs. Update
 * polls the tamed-bars shortcut and calls Tick on several fix classes every frame. The toggle and
 * the HideSummonBar postfix share one ConfigEntry that is looked up once by reflection. The
 * world-text prefix and the damage-number gates share _lastWorldText.
 */
using System.Collections;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.UI;

namespace PathOfDranezaFixes
{
    // Guid is also the Harmony instance id created in Awake and the id passed to
    // SenealSettings.Register in Start.
    [BepInPlugin(Guid, "Path of Draneza Fixes", Version)]
    // Every patch still checks its target and skips with a log entry if something is missing.
    [BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("daytreee.runeheimqol", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("southsil.SouthsilArmor", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("avesatanas.senealui.povskills", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("DarthVladi.HPBarheim", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.groups", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Dreanegade.Hunter_Legacy", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Dreanegade.Artisan_Mastery", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Dreanegade.Warrior_Glory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("seneaL.valheim.api", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("fortis.mods.itemstacksrewrite", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.maxsch.valheim.MultiUserChest", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.MouseTweaks", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.HipLantern", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("aedenthorn.CraftFromContainers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("seneaL.valheim.ui", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Version = "1.46.0";
        const string Guid = "pathofbumin.fixes";
        // Each of these must match, character for character, the key the target plugin has in
        // Chainloader.PluginInfos, because every ContainsKey gate below compares against it.
        const string BarheimGuid = "DarthVladi.HPBarheim";
        const string GroupsGuid = "org.bepinex.plugins.groups";
        const string ValheimanGuid = "treextr.pathofvalheiman";
        const string HunterLegacyGuid = "Dreanegade.Hunter_Legacy";
        const string SenealGuid = "seneaL.valheim.ui";

        // Read on every call of SkipHiddenCombatWord, so a change takes effect on the next combat
        // word without patching again.
        static ConfigEntry<bool> _showCombatWords;
        // Polled once per frame in Update.
        static ConfigEntry<KeyboardShortcut> _tamedBarsKey;
        // Null until FindBarheimTamed resolves it. It then points at the other plugin's own entry,
        // so toggling writes that plugin's configuration, not this one's.
        static ConfigEntry<bool> _barheimTamed;
        // Static so the static patch handlers and helpers can log; assigned first in Awake.
        internal static ManualLogSource _log;
        Harmony _harmony;
        // Latched to true after one failed lookup, so the reflection and the error log are not
        // repeated on later key presses.
        static bool _barheimTamedMissing;

        // DamageText's internal text list, read read-only.
        static readonly System.Reflection.FieldInfo WorldTexts = AccessTools.Field(typeof(DamageText), "m_worldTexts");

        void Awake()
        {
            // _log and _harmony must exist before any Patch or Apply call below, since both use
            // them.
            _log = Logger;
            _harmony = new Harmony(Guid);
            _showCombatWords = Config.Bind("Combat Text", "Show dodge and glancing words", true,
                "Path of Valheiman's floating Evade and Glancing words over a hit. Off hides both. Applies at once.");
            _tamedBarsKey = Config.Bind("HP Barheim", "Tamed bars key", new KeyboardShortcut(KeyCode.F11),
                "Shows or hides HP Barheim's health bars over tamed creatures and summons, such as Path of Valheiman's servants, roots from a staff and tamed animals. The key changes Show For Tamed in HP Barheim's own settings, so the choice stays after a restart. Does nothing without HP Barheim.");
            // The first three calls pass the handler as postfix. The later calls pass it
            // positionally as prefix, so it runs before the target and a false return skips the
            // target. Each call does nothing when its gating plugin is absent.
            Patch(BarheimGuid, "HPBarheim.Compat.StarLevelSystemSupport", "DisplayName", postfix: nameof(KeepPlayerName));
            // The same postfix goes on two methods, so the bar candidate check and the damage-text
            // hook both drop summons while Show For Tamed is off.
            Patch(BarheimGuid, "HPBarheim.Hud.HudManager", "IsCandidate", postfix: nameof(HideSummonBar));
            Patch(BarheimGuid, "HPBarheim.Patches.DamageTextHook", "ShouldHandle", postfix: nameof(HideSummonBar));
            Patch(GroupsGuid, "Groups.Map+ColorNames", "Postfix", nameof(SkipWithoutHud));
            Patch(ValheimanGuid, "PassiveTree.CombatText", "Show", nameof(SkipHiddenCombatWord));
            // DamageText is resolved by TypeByName from any loaded assembly, but this prefix is
            // attached only when the plugin under BarheimGuid is loaded. Without it,
            // _lastWorldText stays null and the two gates below let their targets run whenever the
            // list is non-empty.
            Patch(BarheimGuid, "DamageText", "AddInworldText", nameof(RememberLastWorldText));
            Patch(ValheimanGuid, "PassiveTree.DamageNumbers+Paint", "Postfix", nameof(SkipWithoutNewWorldText));
            Patch(SenealGuid, "SeneaLUI.Patches.DamageTextPatch", "Postfix", nameof(SkipWithoutNewWorldText));
            // Each try isolates its fixes, so an exception is logged and the following fixes are
            // still applied. When two calls share a try, a throw in the first skips the second.
            try
            {
                PickupGuard.Apply(_harmony, Config, Logger);
                ItemColliders.Apply(_harmony, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply the item fixes: " + e);
            }
            try
            {
                InventoryCompat.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply the Quick Stack Store fix or the extra backpack rows: " + e);
            }
            try
            {
                QuickStackLockOnly.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Quick Stack Store] Only slot locking with Runeheim QOL: " + e);
            }
            try
            {
                RuneheimStorage.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Runeheim QOL] Runic Anvils and Runic Chests: " + e);
            }
            try
            {
                StackCompat.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply the ItemStacksRewrite gear fix: " + e);
            }
            try
            {
                ChestSwap.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply the Multi User Chest slot fix: " + e);
            }
            try
            {
                MouseDrag.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply the MouseTweaks slot fix: " + e);
            }
            try
            {
                RepeatedNumbers.Apply(_harmony, Config, Logger);
                MapSharing.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply the repeated damage numbers fix or the map sharing pace: " + e);
            }
            try
            {
                CharacterVisibility.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply the characters kept visible near the camera: " + e);
            }
            try
            {
                CreatureViewDistance.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Graphics] Creature view distance. Creatures vanish at the game's own distance: " + e);
            }
            try
            {
                CrossbowPose.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply the Valheim Armory crossbow pose fix: " + e);
            }
            try
            {
                OwnNumbers.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Damage Numbers] Only my own numbers. Every damage number shows: " + e);
            }
            try
            {
                CritNumbers.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Damage Numbers] Yellow critical hits: " + e);
            }
            try
            {
                ShieldNumbers.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Damage Numbers] Rune shield numbers: " + e);
            }
            try
            {
                PovModifierCount.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Path of Valheiman Creature Modifiers]: " + e);
            }
            try
            {
                BossStarCap.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Path of Valheiman Bosses]: " + e);
            }
            // These three fixes are attempted only when the plugin under ValheimanGuid is loaded.
            if (Chainloader.PluginInfos.ContainsKey(ValheimanGuid))
            {
                try
                {
                    BiomeGear.Apply(_harmony, Config, Logger);
                }
                catch (System.Exception e)
                {
                    Logger.LogError("Could not apply the biome gear drops: " + e);
                }
                try
                {
                    QuiverCells.Apply(_harmony, Config, Logger);
                }
                catch (System.Exception e)
                {
                    Logger.LogError("Could not apply [Path of Valheiman] Hide quiver cells on the HUD: " + e);
                }
                try
                {
                    HipLanternSlot.Apply(_harmony, Config, Logger);
                }
                catch (System.Exception e)
                {
                    Logger.LogError("Could not apply [Path of Valheiman] Hip Lantern slot: " + e);
                }
            }
            // Needs both plugins loaded; either one alone leaves HunterQuivers unapplied, though
            // Update still calls HunterQuivers.Tick every frame.
            if (Chainloader.PluginInfos.ContainsKey(HunterLegacyGuid) && Chainloader.PluginInfos.ContainsKey(ValheimanGuid))
            {
                try
                {
                    HunterQuivers.Apply(_harmony, Config, Logger);
                }
                catch (System.Exception e)
                {
                    Logger.LogError("Could not apply the Hunter Legacy quiver fix: " + e);
                }
            }
            // The check has to stay out here. By the note on ApplyValheimanGear, compiling that
            // method already loads the other plugin's types.
            if (Chainloader.PluginInfos.ContainsKey(ValheimanGuid))
                ApplyValheimanGear();
            if (Chainloader.PluginInfos.ContainsKey(HunterLegacyGuid))
            {
                try
                {
                    HunterBowKey.Apply(_harmony, Config, Logger);
                }
                catch (System.Exception e)
                {
                    Logger.LogError("Could not apply [Hunter Legacy] Bow secondary attack key: " + e);
                }
            }
            // The icon fix is applied only with both the bar plugin and the plugin under
            // ValheimanGuid present.
            if (Chainloader.PluginInfos.ContainsKey(BarheimGuid) && Chainloader.PluginInfos.ContainsKey(ValheimanGuid))
            {
                try
                {
                    BarheimPovIcons.Apply(_harmony, Logger);
                }
                catch (System.Exception e)
                {
                    Logger.LogError("Could not apply the HP Barheim modifier icon fix: " + e);
                }
            }
            if (Chainloader.PluginInfos.ContainsKey(ValheimanGuid))
            {
                try
                {
                    // FieldPortal shares this try, so it is skipped if SenealStorage.Apply throws.
                    SenealStorage.Apply(_harmony, Config, Logger);
                    FieldPortal.Apply(_harmony, Config, Logger);
                }
                catch (System.Exception e)
                {
                    Logger.LogError("Could not apply the SeneaL UI Runic Anvil / Runic Chest support: " + e);
                }
            }
            if (Chainloader.PluginInfos.ContainsKey(ValheimanGuid))
            {
                try
                {
                    // SenealPovUi shares this try with TopBars; a throw from TopBars.Apply leaves
                    // SenealPovUi unapplied.
                    TopBars.Apply(_harmony, Config, Logger);
                    SenealPovUi.Apply(_harmony, Config, Logger);
                }
                catch (System.Exception e)
                {
                    Logger.LogError("Could not apply the SeneaL UI tooltip pin: " + e);
                }
            }
            try
            {
                // Info.Location is this plugin's assembly path; UiFonts receives the folder that
                // holds it.
                UiFonts.Apply(_harmony, Config, Logger, System.IO.Path.GetDirectoryName(Info.Location));
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply the Caudex font settings: " + e);
            }
            try
            {
                CrossbowKnockback.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply the crossbow and ballista knockback setting: " + e);
            }
            try
            {
                HallSurfaceGuard.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply the hall surface guard. The surface loads under Path of Valheiman halls as in Valheim: " + e);
            }
        }

        // Mono loads every class a method calls when it compiles the method, and ModdedTables and
        // BulkCraftExtra hold fields of Path of Valheiman types. In a method of their own they load only
        // with Path of Valheiman, and Awake still runs without it.
        void ApplyValheimanGear()
        {
            // Each of the seven fixes has its own try, so one throwing does not stop the others.
            try
            {
                RuneCarverChests.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Craft From Containers] Rune Carver uses chests: " + e);
            }
            try
            {
                AnvilQuickStack.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Quick Stack Store] Quick stack into Runic Anvils: " + e);
            }
            try
            {
                BaseProperties.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Path of Valheiman] Base properties for modded gear: " + e);
            }
            try
            {
                ModdedTables.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Path of Valheiman] Modded tables in professions: " + e);
            }
            try
            {
                AnvilFlash.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Path of Valheiman] Runic Anvil flash strength: " + e);
            }
            try
            {
                BulkCraftExtra.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Path of Valheiman] Extra ammo for every bulk batch: " + e);
            }
            try
            {
                ScytheTree.Apply(_harmony, Config, Logger);
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not apply [Path of Valheiman] Scythes as two-handed melee: " + e);
            }
        }

        void Start()
        {
            // Registration waits for Start; by then every plugin loaded in the same chainloader
            // pass has run its Awake.
            SenealSettings.Register(Guid, "Draneza Fixes", Config, Logger);
        }

        void Update()
        {
            // IsDown is checked first, so the costlier TakesInput runs only on the frame the
            // shortcut is pressed.
            if (_tamedBarsKey.Value.IsDown() && TakesInput())
                ToggleTamedBars();
            // The Tick calls run every frame whether or not the key was pressed or input is
            // blocked.
            HunterQuivers.Tick();
            CharacterVisibility.Tick();
            UiFonts.Tick();
            SenealPovUi.Tick();
            TopBars.Tick();
            HallSurfaceGuard.Tick();
        }

        static void ToggleTamedBars()
        {
            // Without a resolved entry the key press is ignored; FindBarheimTamed has already
            // logged why, or the plugin is absent.
            if (!FindBarheimTamed())
                return;
            // Flips the other plugin's setting; for example true becomes false. The message is
            // picked from the new value and shown top left through Show.
            _barheimTamed.Value = !_barheimTamed.Value;
            Show(_barheimTamed.Value ? "Evcil can barları: açık" : "Evcil can barları: kapalı");
        }

        // If this type or the field goes away, the key logs one error and keeps quiet after that.
        static bool FindBarheimTamed()
        {
            // Cached hit: once found, later calls skip all reflection.
            if (_barheimTamed != null)
                return true;
            // An absent plugin returns false without setting the latch. The check is just a
            // dictionary lookup, so it is repeated on each call.
            if (_barheimTamedMissing || !Chainloader.PluginInfos.ContainsKey(BarheimGuid))
                return false;
            // A null type or field short-circuits to a null entry. The field is read with
            // GetValue(null) as a static, and "as" yields null if it holds anything other than
            // ConfigEntry<bool>.
            System.Type config = AccessTools.TypeByName("HPBarheim.Config.HPConfig");
            System.Reflection.FieldInfo entry = config == null ? null : AccessTools.Field(config, "ShowForTamed");
            _barheimTamed = entry == null ? null : entry.GetValue(null) as ConfigEntry<bool>;
            if (_barheimTamed == null)
            {
                _barheimTamedMissing = true;
                _log.LogError("HP Barheim's Show For Tamed setting not found. HP Barheim may have changed. The tamed bars key does nothing.");
                return false;
            }
            return true;
        }

        // With Show For Tamed off, characters in the Players or PlayerSpawned faction that are not players get no bar.
        static void HideSummonBar(Character __0, ref bool __result)
        {
            // Only narrows a true result to false, never the reverse. Players, nulls, a missing
            // setting or Show For Tamed being on leave the target's answer as it was.
            if (!__result || __0 == null || __0 is Player || !FindBarheimTamed() || _barheimTamed.Value)
                return;
            Character.Faction faction = __0.GetFaction();
            // Example: a non-player character whose faction is PlayerSpawned, checked while Show
            // For Tamed is false, turns __result from true to false, so no bar is made.
            if (faction == Character.Faction.PlayerSpawned || faction == Character.Faction.Players)
                __result = false;
        }

        internal static bool TakesInput()
        {
            // Any of these states means keys are going to the game's UI or no player exists, so
            // shortcuts must not fire.
            if (Player.m_localPlayer == null || GameCamera.InFreeFly() ||
                (Chat.instance != null && Chat.instance.HasFocus()) ||
                Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || Minimap.InTextInput())
                return false;
            EventSystem events = EventSystem.current;
            GameObject focus = events == null ? null : events.currentSelectedGameObject;
            // Nothing selected in the EventSystem means no input field can hold the keyboard.
            if (focus == null)
                return true;
            InputField legacy = focus.GetComponent<InputField>();
            TMP_InputField text = focus.GetComponent<TMP_InputField>();
            // A selected legacy or TextMeshPro input field blocks shortcuts only while focused;
            // merely selected, it does not block them.
            return !(legacy != null && legacy.isFocused) && !(text != null && text.isFocused);
        }

        internal static void Show(string text)
        {
            // Does nothing when there is no local player, for example in the main menu.
            Player player = Player.m_localPlayer;
            if (player != null)
                player.Message(MessageHud.MessageType.TopLeft, text);
        }

        void Patch(string pluginGuid, string typeName, string methodName, string prefix = null, string postfix = null)
        {
            // A missing plugin is not an error: the patch is silently left off.
            if (!Chainloader.PluginInfos.ContainsKey(pluginGuid))
                return;
            try
            {
                // TypeByName searches every loaded assembly, and "+" in typeName names a nested
                // type in reflection syntax.
                System.Type type = AccessTools.TypeByName(typeName);
                System.Reflection.MethodInfo method = type == null ? null : AccessTools.Method(type, methodName);
                // Covers both a missing type and a missing method, so a renamed target logs one
                // error and that fix stays off.
                if (method == null)
                {
                    Logger.LogError(typeName + "." + methodName + " not found. " + pluginGuid + " may have changed. This fix is off.");
                    return;
                }
                _harmony.Patch(method, prefix: Own(prefix), postfix: Own(postfix));
                Logger.LogInfo("Patched " + typeName + "." + methodName + ".");
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not patch " + typeName + "." + methodName + ": " + e);
            }
        }

        static HarmonyMethod Own(string name)
        {
            // Handlers are found by name among Plugin's non-public static methods, so they must
            // stay private static. GetMethod by name alone throws AmbiguousMatchException if a
            // handler gains an overload.
            return name == null ? null : new HarmonyMethod(typeof(Plugin).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
        }

        // A player's name stays what it is.
        static void KeepPlayerName(Character __0, string __1, ref string __result)
        {
            if (__0 is Player)
                __result = __1;
        }

        // Groups' name coloring runs for non-players and for players it holds; for any other player it is skipped.
        static bool SkipWithoutHud(Character __0, IDictionary __1)
        {
            return !(__0 is Player) || __1.Contains(__0);
        }

        // Drops Path of Valheiman's dodge and glancing words while the setting is off.
        static bool SkipHiddenCombatWord()
        {
            return _showCombatWords.Value;
        }

        // The last world text before a new one is added. The damage number postfixes run only when a new text came after it.
        static void RememberLastWorldText(DamageText __instance)
        {
            _lastWorldText = LastWorldText(__instance);
        }

        // Uses reference comparison on object. Example: the list ends with b, which was
        // remembered, and AddInworldText appends c; the last is now c, not b, so the target runs.
        // If nothing was appended, the last is still b and the target is skipped. An empty list
        // compared to a null record also skips.
        static bool SkipWithoutNewWorldText(DamageText __0)
        {
            return LastWorldText(__0) != _lastWorldText;
        }

        // Reads the private list as a plain IList, so the element type is not needed. Returns the
        // final element, or null when the list is null or empty.
        static object LastWorldText(DamageText damageText)
        {
            IList texts = (IList)WorldTexts.GetValue(damageText);
            return texts != null && texts.Count > 0 ? texts[texts.Count - 1] : null;
        }

        // A single static slot shared by every DamageText instance. It holds a reference to a list
        // element, not a copy.
        static object _lastWorldText;
    }
}
