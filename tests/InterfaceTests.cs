// Interface and world: fonts, top bars, the tooltip pin, the settings window, Field Portal, halls, characters in view.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using PassiveTree;
using PassiveTree.UI;
using SeneaL.API;
using SeneaLUI.Components;
using SeneaLUI.Hud;
using SeneaLUI.PovSkills;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace PathOfDranezaFixes.Tests
{
    /// <summary>
    /// Most tests build their objects inside a World used in a using block and change settings
    /// through Game.Set or FontMode, so each change lasts only as long as its using block.
    /// </summary>
    public class InterfaceTests
    {
        [Fact]
        public void CaudexFontSwapsEveryTextInAllFollowsTheSizeAndOwnPutsThemBack()
        {
            // Two bare font assets: a text font the Caudex sweep is expected to replace, and an
            // icon font it must leave alone. They are not made through the World, so the test
            // destroys them itself at the end.
            TMP_FontAsset valheim = FontAsset("Valheim-AveriaSerifLibre SDF"), icons = FontAsset("Font Awesome SDF");
            var arial = new Font("Arial");
            using (var world = new World())
            using (FontMode("Own"))
            {
                // A sweep in Own mode first, so the texts below start out with no Caudex swap
                // applied.
                Sweep();
                var text = world.Make<TextMeshProUGUI>("title");
                text.font = valheim;
                // The original material is kept so that, after leaving Caudex, the test can check
                // that this very object comes back and not a copy.
                Material own = text.fontSharedMaterial;
                text.fontSize = 20f;
                text.fontSizeMin = 10f;
                text.fontSizeMax = 30f;
                var icon = world.Make<TextMeshProUGUI>("icon");
                icon.font = icons;
                var legacy = world.Make<Text>("legacy");
                legacy.font = arial;
                // Nested inside Own, so when this block ends the mode returns to Own and the next
                // sweep has to undo every swap.
                using (FontMode("All"))
                {
                    Sweep();
                    // The new asset's name carries the font it replaced, and that font stays first
                    // in its fallback table, so characters Caudex lacks still draw from the
                    // original.
                    Assert.Equal("Caudex (DranezaFixes, Valheim-AveriaSerifLibre SDF)", text.font.name);
                    Assert.Same(valheim, text.font.fallbackFontAssetTable[0]);
                    // The text gets a copy of its own material, named after it, whose main texture
                    // is the Caudex atlas. A material still pointing at the old atlas would draw
                    // the wrong glyphs.
                    Assert.Equal(own.name + " (Caudex)", text.fontSharedMaterial.name);
                    Assert.Same(text.font.atlasTexture, text.fontSharedMaterial.GetTexture(ShaderUtilities.ID_MainTex));
                    // The icon font is never swapped, even in All mode.
                    Assert.Same(icons, icon.font);
                    // Legacy UI Text is swapped as well, to the plain Caudex font.
                    Assert.Equal("Caudex-Regular", legacy.font.name);
                    using (Game.Set("Fonts", "Caudex text size", 1.2f))
                    {
                        Sweep();
                        // Every size is scaled by 1.2: 20 becomes 24, the minimum 10 becomes 12
                        // and the maximum 30 becomes 36.
                        AssertSizes(text, 24f, 12f, 36f);
                        // a size the game sets later is scaled too
                        text.fontSize = 25f;
                        // A size the game writes after the sweep is scaled when it is set, so 25 ×
                        // 1.2 = 30.
                        Assert.Equal(30f, text.fontSize, 3);
                        // Writing 20 back under the 1.2 scale lets the check after leaving Caudex
                        // expect the unscaled 20.
                        text.fontSize = 20f;
                    }
                }
                // Back in Own mode, one sweep must restore the font, the material, all three sizes
                // and the legacy font.
                Sweep();
                Assert.Same(valheim, text.font);
                Assert.Same(own, text.fontSharedMaterial);
                AssertSizes(text, 20f, 10f, 30f);
                Assert.Same(arial, legacy.font);
            }
            // Destroyed here because the World does not own them.
            Object.Destroy(valheim);
            Object.Destroy(icons);
        }

        [Fact]
        public void CaudexFontInAModsModeSwapsOnlyThatModsFonts()
        {
            // A game font that none of the per-mod modes may touch.
            TMP_FontAsset game = FontAsset("Valheim-Norse SDF");
            using (var world = new World())
            using (FontMode("Own"))
            {
                Sweep();
                // the fonts each mod loaded when it started
                TMP_FontAsset seneal = SeneaLUI.Theme.Fonts.Regular, pov = UiKit.TitleFont, rune = RuneheimUI.Fonts.heading;
                TMP_Text gameText = Text(world, game), senealText = Text(world, seneal), runeText = Text(world, rune);
                using (FontMode("SeneaL"))
                {
                    Sweep();
                    // SeneaL mode swaps only the texts using SeneaL's font. The game text, the PoV
                    // title field and the Runeheim text stay as they were.
                    Assert.Equal("Caudex (DranezaFixes, SeneaL Regular SDF)", senealText.font.name);
                    Assert.Same(game, gameText.font);
                    // The PoV title font is a static field, so the check is on the field itself
                    // rather than on a text.
                    Assert.Same(pov, UiKit.TitleFont);
                    Assert.Same(rune, runeText.font);
                }
                using (FontMode("PathOfValheiman"))
                {
                    Sweep();
                    // PoV mode replaces the static title font, and the new asset's name keeps the
                    // replaced font's name.
                    Assert.Equal("Caudex (DranezaFixes, PoV Title SDF)", UiKit.TitleFont.name);
                    Assert.Same(seneal, senealText.font);
                    Assert.Same(game, gameText.font);
                }
                using (FontMode("RuneheimUI"))
                {
                    Sweep();
                    // In Runeheim mode the replacement keeps the "rhui_" prefix on both names. The
                    // static heading field and the text drawing with it change together.
                    Assert.Equal("rhui_Caudex (DranezaFixes, rhui_Cinzel SDF)", RuneheimUI.Fonts.heading.name);
                    Assert.Same(RuneheimUI.Fonts.heading, runeText.font);
                    Assert.Same(pov, UiKit.TitleFont);
                    Assert.Same(seneal, senealText.font);
                }
                // Back in Own, the static field and the text using it both get the original asset
                // back.
                Sweep();
                Assert.Same(rune, RuneheimUI.Fonts.heading);
                Assert.Same(rune, runeText.font);
            }
            Object.Destroy(game);
            // Unity's Object.Destroy is deferred, so one frame lets the destroy happen before the
            // test ends.
            Game.Frames(1);
        }

        [Fact]
        public void EarlyPluginPutsTheCaudexFilesNextToHPBarheim()
        {
            string plugins = Path.Combine(Game.Folder, "BepInEx", "plugins");
            // Searched in every subfolder, because the early plugin has to cover each
            // HPBarheim.dll it finds, wherever it sits.
            string[] barheims = Directory.GetFiles(plugins, "HPBarheim.dll", SearchOption.AllDirectories);
            // Without at least one dll the loop below would pass having checked nothing.
            Assert.NotEmpty(barheims);
            foreach (string dll in barheims)
            {
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dll), "Caudex-Regular.ttf")));
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(dll), "OFL-caudex.txt")));
            }
            // Single means exactly one log line per file, not one per frame or per check.
            Assert.Single(Game.Log, l => l == "[Info:Path of Draneza Fixes Early] Copied Caudex-Regular.ttf to HP Barheim.");
            Assert.Single(Game.Log, l => l == "[Info:Path of Draneza Fixes Early] Copied OFL-caudex.txt to HP Barheim.");
        }

        [Fact]
        public void TopBarsStackBelowTheCompassWhichFadesWhileABarIsUp()
        {
            // The delta is saved and restored in finally, because the test overrides it for every
            // later frame.
            float delta = Time.unscaledDeltaTime;
            using (var world = new World())
            {
                var mono = world.Make<MonolithGuardBar>("monolith");
                mono.panel = Panel(world, "monolith panel");
                mono.title = world.Make<TextMeshProUGUI>("monolith title");
                var mist = world.Make<BlightBar>("mist");
                mist.panel = Panel(world, "mist panel");
                // Both bars fully shown, so both take part in stacking.
                mono.shown = mist.shown = 1f;
                // SeneaL UI puts its compass on the game's HUD
                Hud hud = world.Make<Hud>("Hud");
                // a whole fade in one frame
                Time.unscaledDeltaTime = 0.25f;
                Time.unscaledTime += 2f;
                try
                {
                    // With compass hiding off, the bars sit below the compass: the monolith bar at
                    // -110 and the mist bar 54 lower at -164.
                    using (Game.Set("Path of Valheiman top bars", "Hide compass near monolith and mist", false))
                    {
                        Game.Frames(1);
                        Assert.Equal(-110f, mono.panel.anchoredPosition.y, 3);
                        Assert.Equal(-164f, mist.panel.anchoredPosition.y, 3);
                        // The monolith title is kept on one line.
                        Assert.Equal(TextWrappingModes.NoWrap, mono.title.textWrappingMode);
                    }
                    // With hiding back on, the HUD's CanvasGroup fades to 0. Both bars move up 80,
                    // to -30 and -84, still 54 apart.
                    Game.Frames(2);
                    Assert.Equal(0f, hud.GetComponentInChildren<CanvasGroup>().alpha);
                    Assert.Equal(-30f, mono.panel.anchoredPosition.y, 3);
                    Assert.Equal(-84f, mist.panel.anchoredPosition.y, 3);
                    // Without stacking, both bars take the same top slot at -30.
                    using (Game.Set("Path of Valheiman top bars", "Stack the bars", false))
                    {
                        Game.Frames(1);
                        Assert.Equal(-30f, mono.panel.anchoredPosition.y, 3);
                        Assert.Equal(-30f, mist.panel.anchoredPosition.y, 3);
                    }
                }
                finally
                {
                    Time.unscaledDeltaTime = delta;
                }
            }
        }

        [Fact]
        public void AltPinsTheItemTooltipUntilThePointerLeavesIt()
        {
            using (var world = new World())
            {
                // Counts how often the tooltip content is built, to prove that pinning, the
                // anchor's exit and another slot's show never rebuild it.
                int built = 0;
                RectTransform anchor = OpenTooltip(world, () => { built++; return new Tip(); });
                try
                {
                    // (150, 125) is the slot's centre, so Alt is pressed with the pointer on the
                    // slot.
                    Input.mousePosition = new Vector3(150f, 125f, 0f);
                    Input.Press(KeyCode.LeftAlt);
                    Game.Frames(2);
                    Assert.True(TooltipLinks.Alt);
                    // into the tooltip: the anchor's exit and another element's show leave it be
                    Input.mousePosition = new Vector3(300f, 200f, 0f);
                    Game.Frames(1);
                    // While pinned, the anchor's own exit does not close the tooltip.
                    Tooltip.Exit(anchor);
                    Assert.NotNull(Tooltip.Current);
                    // Showing another element's tooltip is ignored while the pin holds. Its
                    // provider would return null anyway.
                    Tooltip.Show(Panel(world, "other slot"), () => null, false);
                    Assert.NotNull(Tooltip.Current);
                    // The content was built exactly once, by the first show.
                    Assert.Equal(1, built);
                    // (600, 600) is outside both the slot and the tooltip, so the pin ends, the
                    // tooltip closes and Alt resets.
                    Input.mousePosition = new Vector3(600f, 600f, 0f);
                    Game.Frames(1);
                    Assert.Null(Tooltip.Current);
                    Assert.False(TooltipLinks.Alt);
                }
                finally
                {
                    // The mouse position is reset in finally so a failed assert does not leave the
                    // pointer over a later test's slots.
                    Input.mousePosition = Vector3.zero;
                }
            }
        }

        [Fact]
        public void PinnedTooltipClosesOnAClickOutsideEscapeOrTheInventoryClosing()
        {
            using (var world = new World())
            {
                try
                {
                    // a click between the slot and the tooltip
                    Pin(world);
                    // x = 205 lies between the slot's right edge at 200 and the tooltip's left
                    // edge at 210, so this click is outside both.
                    Input.mousePosition = new Vector3(205f, 140f, 0f);
                    Input.Press(KeyCode.Mouse0);
                    Game.Frames(1);
                    Assert.Null(Tooltip.Current);

                    Pin(world);
                    // Escape alone ends the pin; the pointer stays over the slot.
                    Input.Press(KeyCode.Escape);
                    Game.Frames(1);
                    Assert.Null(Tooltip.Current);

                    // the inventory closing leaves the tooltip to the game, with the bridge's exit request cleared
                    Pin(world);
                    // A pending exit request is set by hand. The inventory closing must clear it,
                    // or it would act on the game's tooltip later.
                    TooltipLinks._exitAsked = true;
                    InventoryGui.instance.Hide();
                    Game.Frames(1);
                    Assert.False(TooltipLinks._exitAsked);
                    Assert.False(TooltipLinks.Alt);
                    // The tooltip itself stays open: after the inventory closes, closing it is
                    // left to the game.
                    Assert.NotNull(Tooltip.Current);
                }
                finally
                {
                    Input.mousePosition = Vector3.zero;
                    // Hidden in finally so a tooltip pinned by this test cannot carry over into
                    // the next one.
                    Tooltip.Hide();
                }
            }
        }

        [Fact]
        public void SettingsAreListedInSeneaLUIsWindowWithTheirSectionAndKind()
        {
            // Start runs before the first frame
            Game.Frames(1);
            // Only this plugin's settings, picked out by its Guid.
            var ours = ModSettings.All.Where(s => s.Guid == Game.Guid).ToList();
            // The count written to the log must equal the number of settings actually listed.
            Assert.Contains(Game.Log, l => l.EndsWith("] " + ours.Count + " DranezaFixes settings are listed in SeneaL UI's settings window (F7)."));
            Assert.All(ours, s =>
            {
                // Each entry takes its group from the config section, its label from the key and
                // its hint from the description.
                Assert.Equal(s.Entry.Definition.Section, s.Group);
                Assert.Equal(s.Entry.Definition.Key, s.Label());
                Assert.Equal(s.Entry.Description.Description, s.Hint());
            });
            var keys = ours.Select(s => s.Entry.Definition.Section + "/" + s.Entry.Definition.Key).ToList();
            // The list must already be in this order, section first and then key, compared
            // ordinally without case, so any entry out of place fails the Equal.
            Assert.Equal(keys.OrderBy(k => k.Split('/')[0], StringComparer.OrdinalIgnoreCase)
                .ThenBy(k => k.Split('/')[1], StringComparer.OrdinalIgnoreCase), keys);
            // toggles, choices, keys and numbers with a range are listed; colours and free text are not
            Assert.Contains("Graphics/Keep characters visible near the camera", keys);
            Assert.Contains("Fonts/Caudex font", keys);
            Assert.Contains("HP Barheim/Tamed bars key", keys);
            Assert.Contains("Path of Valheiman top bars/Bar gap", keys);
            Assert.DoesNotContain("Damage Numbers/Critical hit color", keys);
            Assert.DoesNotContain("Valheim Armory/Crossbow hand rotation", keys);
        }

        [Fact]
        public void FieldPortalNeedsNoWorkbenchAndBuildInfoShowsNoStation()
        {
            using (var world = new World())
            {
                Player me = world.LocalPlayer();
                var other = world.Make<Player>("Other");
                var bench = world.Make<CraftingStation>("piece_workbench");
                bench.m_name = "$piece_workbench";
                bench.transform.position = new Vector3(500f, 0f, 0f);
                Piece portal = Piece(world, "portal_wood", bench), forge = Piece(world, "forge", bench);
                // The local player can build the portal with the only workbench 500 units away.
                // The forge still needs the workbench, and another player gets no such relief.
                Assert.True(me.HaveRequirements(portal, Player.RequirementMode.CanBuild));
                Assert.False(me.HaveRequirements(forge, Player.RequirementMode.CanBuild));
                Assert.False(other.HaveRequirements(portal, Player.RequirementMode.CanBuild));
                Assert.Equal(0, CraftPathfinder.noWorkbench);
                // SeneaL UI's build info panel on the game's HUD
                world.Make<Hud>("Hud");
                me.SetSelectedPiece(portal);
                Game.Frames(1);
                // The build info panel shows the portal with no station, while the piece itself
                // still names the workbench: the relief never edits the piece.
                Assert.Same(portal, BuildInfoView.Shown);
                Assert.Null(BuildInfoView.Station);
                Assert.Same(bench, portal.m_craftingStation);
                me.SetSelectedPiece(forge);
                Game.Frames(1);
                // For the forge the panel still shows the workbench.
                Assert.Same(bench, BuildInfoView.Station);
                // With the setting off, the portal needs the workbench again.
                using (Game.Set("SeneaL UI", "Field Portal without workbench", false))
                    Assert.False(me.HaveRequirements(portal, Player.RequirementMode.CanBuild));
            }
        }

        [Fact]
        public void InAHallTheSceneLoadsOnlyTheHallsHeightBandWhichFollowsTheFloorAndAnotherPlayerOutsideItNearbyTurnsItOff()
        {
            using (var world = new World())
            {
                ZDOMan zdos = Hall(world);
                float[] all = { 30f, 4400f, 5000f, 5240f, 5260f, 5640f, 5660f };
                // Seven props, one per height, each a ZDO with the hall prop's hash, so the scene
                // can create them.
                foreach (float y in all) zdos.CreateNewZDO(new Vector3(0f, y, 0f), Prop);
                Player me = world.LocalPlayer();
                // where the player stands, and the props the scene loads there: each hall's band, and outside the halls everything
                foreach (var (at, loaded) in new[] { (5599f, new[] { 5260f, 5640f }), (4251f, new[] { 4400f }), (4249f, all) })
                {
                    me.transform.position = new Vector3(0f, at, 0f);
                    Assert.Equal(loaded, Loaded(world));
                }

                me.transform.position = new Vector3(0f, 4400f, 0f);
                // A second player standing at height 30, 100 units away, is registered by pointing
                // the player list at this ZDO's id.
                ZDO friend = zdos.CreateNewZDO(new Vector3(100f, 30f, 0f), 0);
                ZNet.instance.GetPlayerList().Add(new ZNet.PlayerInfo { m_name = "Friend", m_characterID = friend.m_uid });
                // With that player nearby and outside the hall, banding is off and all seven props
                // load even though the local player stands at 4400.
                Assert.Equal(all.Length, Loaded(world).Length);
                // Moved to 1000 units away, the other player no longer counts, and only the hall's
                // band loads again.
                friend.SetPosition(new Vector3(1000f, 30f, 0f));
                Assert.Equal(new[] { 4400f }, Loaded(world));
            }
        }

        [Fact]
        public void ACharacterNearTheCameraStaysVisibleAndOwnMeshesUpdateOffScreen()
        {
            using (var world = new World())
            {
                Player me = world.LocalPlayer();
                // The eye sits 1.6 above the feet.
                me.m_eye = Child(me, "eye", new Vector3(0f, 1.6f, 0f)).transform;
                var mesh = Child(me, "armor", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
                // The camera stands 1 unit beside the body at chest height, which counts as near.
                world.Make<GameCamera>("camera").transform.position = new Vector3(1f, 1.2f, 0f);
                Time.unscaledTime += 2f;
                Game.Frames(1);
                // The character stays visible, and its skinned mesh is set to update even when its
                // bounds leave the view.
                Assert.True(me.IsVisible());
                Assert.True(mesh.updateWhenOffscreen);
                using (Game.Set("Graphics", "Keep characters visible near the camera", false))
                {
                    Time.unscaledTime += 2f;
                    Game.Frames(1);
                    // With the setting off, the character is reported not visible and the mesh
                    // goes back to not updating off screen.
                    Assert.False(me.IsVisible());
                    Assert.False(mesh.updateWhenOffscreen);
                }
            }
        }

        [Fact]
        public void ACharacterStaysHiddenOnlyWhileTheCameraIsInsideItsBody()
        {
            using (var world = new World())
            {
                var someone = world.Make<Player>("Someone");
                someone.m_eye = Child(someone, "eye", new Vector3(0f, 1.6f, 0f)).transform;
                Transform camera = world.Make<GameCamera>("camera").transform;
                Func<Vector3, bool> seenFrom = at =>
                {
                    camera.position = at;
                    Game.Frames(1);
                    return someone.IsVisible();
                };
                // 0.3 to the side of the axis is inside and 0.5 is not, so the body's radius lies
                // between those two.
                Assert.False(seenFrom(new Vector3(0.3f, 1f, 0f)));
                Assert.True(seenFrom(new Vector3(0.5f, 1f, 0f)));
                // the body runs from 0.3 m above the feet to 0.15 m above the eye
                Assert.True(seenFrom(new Vector3(0f, -0.2f, 0f)));
                // The top end is 1.6 + 0.15 = 1.75, so 1.85 is 0.1 past it and still inside. At
                // -0.2 the camera is 0.5 below the bottom end at 0.3, and outside.
                Assert.False(seenFrom(new Vector3(0f, 1.85f, 0f)));
                // 1 unit to the side of the upright body is outside.
                Assert.True(seenFrom(new Vector3(1f, 0.2f, 0f)));
                // along the character's own up axis: lying on its side, the same point is inside
                someone.transform.rotation = Quaternion.Euler(0f, 0f, -90f);
                // Rotated -90° about z, the character's up axis points along +x, so this point
                // lies 1 along the axis and 0.2 off it, and is inside.
                Assert.False(seenFrom(new Vector3(1f, 0.2f, 0f)));
            }
        }

        [Fact]
        public void ACreaturesLastLodFollowsTheViewDistanceAndASettingChangeRefitsIt()
        {
            float bias = QualitySettings.lodBias;
            // lodBias is pinned to 1 so that no bias factor enters the expected heights. The
            // finally block restores it.
            QualitySettings.lodBias = 1f;
            try
            {
                using (var world = new World())
                {
                    LODGroup wolf = Creature<Character>(world, "Wolf"), player = Creature<Player>(world, "Player");
                    // tan(32.5°) is about 0.637.
                    float tanHalf = Mathf.Tan(32.5f * Mathf.Deg2Rad);
                    // At the default setting the last height is 2 / (2 × 100 × 0.637) ≈ 0.0157,
                    // the screen share of a group of size 2 at distance 100.
                    Assert.Equal(2f / (2f * 100f * tanHalf), LastHeight(wolf), 5);
                    // Only the last LOD is refitted; the first keeps 0.5.
                    Assert.Equal(0.5f, wolf.GetLODs()[0].screenRelativeTransitionHeight);
                    // The player's groups are left at 0.05.
                    Assert.Equal(0.05f, LastHeight(player));
                    // A distance of 0 leaves the prefab's 0.05.
                    using (Game.Set("Graphics", "Creature view distance", 0f))
                        Assert.Equal(0.05f, LastHeight(wolf));
                    // At 20 the formula gives about 0.0785, above the prefab's 0.05, and the test
                    // expects 0.05 to stay.
                    using (Game.Set("Graphics", "Creature view distance", 20f))
                        Assert.Equal(0.05f, LastHeight(wolf));
                    // At 50 the height is 2 / (2 × 50 × 0.637) ≈ 0.0314. Each setting change
                    // refits the group without a new creature.
                    using (Game.Set("Graphics", "Creature view distance", 50f))
                        Assert.Equal(2f / (2f * 50f * tanHalf), LastHeight(wolf), 5);
                }
            }
            finally
            {
                QualitySettings.lodBias = bias;
            }
        }

        // --- fonts

        private static TMP_FontAsset FontAsset(string name)
        {
            // A bare asset with one 512×512 atlas and a distance-field material whose main texture
            // is that atlas, so the material checks have a real texture to compare.
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = name;
            var atlas = new Texture2D(512, 512) { name = name + " Atlas" };
            font.atlasTextures = new[] { atlas };
            font.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = name + " Material" };
            font.material.SetTexture(ShaderUtilities.ID_MainTex, atlas);
            return font;
        }

        private static TMP_Text Text(World world, TMP_FontAsset font)
        {
            var text = world.Make<TextMeshProUGUI>(font.name + " text");
            text.font = font;
            return text;
        }

        // The font sweep runs at most once a second of unscaled time.
        private static void Sweep()
        {
            // Moving unscaled time on by two seconds opens the sweep's once-a-second window.
            Time.unscaledTime += 2f;
            // The frame must return an empty string, so a sweep that reports anything fails the
            // test.
            Assert.Equal("", Game.Frames(1));
        }

        private static IDisposable FontMode(string mode)
        {
            // The mode lives in the plugin's Fonts / Caudex font entry. Enum.Parse turns the name
            // into that entry's enum type and throws on a name it lacks.
            ConfigEntryBase entry = Game.Plugin().Config[new ConfigDefinition("Fonts", "Caudex font")];
            object old = entry.BoxedValue;
            entry.BoxedValue = Enum.Parse(entry.SettingType, mode);
            // The Undo puts the previous value back when the using block ends, so nested modes
            // unwind in order.
            return new Undo(() => entry.BoxedValue = old);
        }

        private static void AssertSizes(TMP_Text text, float size, float min, float max)
        {
            Assert.Equal(size, text.fontSize, 3);
            Assert.Equal(min, text.fontSizeMin, 3);
            Assert.Equal(max, text.fontSizeMax, 3);
        }

        // --- bars and the tooltip

        private static RectTransform Panel(World world, string name)
        {
            // A 300×40 rect centred at (150, 20).
            return ScreenRect(world, name, 0f, 0f, 300f, 40f);
        }

        private static RectTransform ScreenRect(World world, string name, float xMin, float yMin, float xMax, float yMax)
        {
            var rect = world.Make<RectTransform>(name);
            // The arguments are screen edges: the size is their difference and the position their
            // midpoint. The slot's 100..200 by 100..150, for example, gives size (100, 50) at
            // (150, 125).
            rect.sizeDelta = new Vector2(xMax - xMin, yMax - yMin);
            rect.position = new Vector3((xMin + xMax) / 2f, (yMin + yMax) / 2f, 0f);
            return rect;
        }

        // The inventory open; a slot at (100, 100)-(200, 150) on screen shows its tooltip at (210, 100)-(400, 300).
        private static RectTransform OpenTooltip(World world, Func<Tip> provider)
        {
            // Opens the inventory with no container.
            world.Make<InventoryGui>("inventory").Show(null);
            Tooltip.Build(ScreenRect(world, "tooltip", 210f, 100f, 400f, 300f));
            RectTransform slot = ScreenRect(world, "slot", 100f, 100f, 200f, 150f);
            // The slot is returned as the tooltip's anchor, so a test can send its exit.
            Tooltip.Show(slot, provider, false);
            return slot;
        }

        private static void Pin(World world)
        {
            OpenTooltip(world, () => new Tip());
            Input.mousePosition = new Vector3(150f, 125f, 0f);
            Input.Press(KeyCode.LeftAlt);
            // Two frames after Alt, as in the Alt test, before the pin is checked.
            Game.Frames(2);
            Assert.True(TooltipLinks.Alt);
        }

        // --- the world

        private static readonly int Prop = "hall_prop".GetStableHashCode();

        // A world whose scene creates a "hall_prop" object for each listed ZDO.
        private static ZDOMan Hall(World world)
        {
            // The ZDOMan is returned so the test can create ZDOs on it.
            var zdos = new ZDOMan();
            world.Make<ZNet>("ZNet");
            GameObject prefab = world.Prefab("hall_prop");
            prefab.AddComponent<ZNetView>();
            GameObject scene = world.Make("ZNetScene");
            // The scene object stays inactive while its prefab list is filled. Unity defers Awake
            // on an inactive object, so ZNetScene wakes already knowing the prop prefab.
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs.Add(prefab);
            scene.SetActive(true);
            return zdos;
        }

        // Runs the scene's pass and returns the heights of the props now in the scene.
        private static float[] Loaded(World world)
        {
            // Each call moves unscaled time on by two seconds and runs one frame.
            Time.unscaledTime += 2f;
            Game.Frames(1);
            // Only this test's props count, found by their ZDO prefab hash.
            var views = Object.FindObjectsOfType<ZNetView>().Where(v => v.GetZDO() != null && v.GetZDO().GetPrefab() == Prop).ToList();
            foreach (ZNetView view in views) world.Keep(view);
            // Sorted heights make the result comparable with an array whatever order the scene
            // created the props in.
            return views.Select(v => v.GetZDO().GetPosition().y).OrderBy(y => y).ToArray();
        }

        private static GameObject Child(Component parent, string name, Vector3 local)
        {
            var child = new GameObject(name);
            // Parented without keeping world position, so the local position is relative to the
            // parent.
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = local;
            return child;
        }

        private static Piece Piece(World world, string name, CraftingStation station)
        {
            var piece = world.Make<Piece>(name);
            piece.m_craftingStation = station;
            return piece;
        }

        // A character of size 2 whose last level of detail goes at 5% of the screen.
        private static LODGroup Creature<T>(World world, string name) where T : Character
        {
            GameObject body = world.Make(name);
            var lod = Child(body.transform, "lod", Vector3.zero).AddComponent<LODGroup>();
            lod.size = 2f;
            // Two LODs with no renderers: 0.5 for the first and 0.05 for the last.
            lod.SetLODs(new[] { new LOD(0.5f, new Renderer[0]), new LOD(0.05f, new Renderer[0]) });
            // The character component is added after the LOD group exists, so anything it does on
            // creation already finds the group.
            body.AddComponent<T>();
            return lod;
        }

        private static float LastHeight(LODGroup group)
        {
            // The last LOD's height is the one the view distance setting refits.
            return group.GetLODs().Last().screenRelativeTransitionHeight;
        }
    }
}
