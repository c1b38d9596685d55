// HP Barheim, Groups and the damage numbers: Plugin's own hooks and the number fixes, in play.
using System;
using System.Collections.Generic;
using System.Linq;
using HPBarheim.Config;
using HPBarheim.Hud;
using HPBarheim.Patches;
using PassiveTree;
using SeneaLUI.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PathOfDranezaFixes.Tests
{
    /// <summary>
    /// Tests the bar mod's hooks and the damage number fixes by building a World per test and
    /// running game frames. Settings are set through Game.Set for the length of each using block.
    /// Counts are taken as differences because CombatText.Shown, DamageTextPatch.Styled and
    /// DamageTextHook.Pending are static and outlive a single test.
    /// </summary>
    public class NumbersTests
    {
        /// <summary>
        /// Plugin id passed as the fourth argument to Game.Set, so the Bars settings go to that
        /// plugin's config and not to the default one.
        /// </summary>
        private const string Barheim = "DarthVladi.HPBarheim";

        [Fact]
        public void CombatWordsShowOnlyWhileTheSettingIsOn()
        {
            using (var world = new World())
            {
                Character wolf = Creature(world, new Vector3(500, 0, 0));
                // Counted first because earlier tests may already have filled the static list.
                int before = CombatText.Shown.Count;
                using (Game.Set("Combat Text", "Show dodge and glancing words", false))
                    CombatText.Show(wolf, "Evade");
                // With the words switched off, Show must add nothing, so the count stays where it
                // was.
                Assert.Equal(before, CombatText.Shown.Count);
                using (Game.Set("Combat Text", "Show dodge and glancing words", true))
                    CombatText.Show(wolf, "Glancing");
                Assert.Equal("Glancing", CombatText.Shown.Last());
            }
        }

        [Fact]
        public void TamedBarsKeyFlipsShowForTamedAndSaysSoButWaitsWhileTheGameOrAFocusedFieldHasTheKeyboard()
        {
            // Show For Tamed starts on, so the first press turns it off and the second turns it
            // back on.
            using (Game.Set("Bars", "ShowForTamed", true, Barheim))
            using (var world = new World())
            {
                Player.m_localPlayer = null;
                // With no local player the key is ignored, and the setting is unchanged.
                Assert.False(PressTamedBarsKey());
                world.LocalPlayer();
                Character wolf = Creature(world, new Vector3(520, 0, 0));
                wolf.SetTamed(true);
                MessageHud hud = world.Make<MessageHud>("Messages");
                // The press flips the setting, and the wolf's bar is dropped within the two frames
                // PressTamedBarsKey runs.
                Assert.True(PressTamedBarsKey());
                Assert.False(HPConfig.ShowForTamed.Value);
                Assert.False(HudManager.Bars.ContainsKey(wolf));
                Assert.Equal(MessageHud.MessageType.TopLeft, hud.m_messages.Last().m_type);
                Assert.Equal("Evcil can barları: kapalı", hud.m_messages.Last().m_text);
                // The second press restores both the setting and the tamed wolf's bar.
                Assert.True(PressTamedBarsKey());
                Assert.True(HudManager.Bars.ContainsKey(wolf));
                Assert.Equal("Evcil can barları: açık", hud.m_messages.Last().m_text);
                Chat chat = world.Make<Chat>("Chat");
                GameCamera camera = world.Make<GameCamera>("Camera");
                Console console = world.Make<Console>("Console");
                TextInput input = world.Make<TextInput>("Text input");
                Menu menu = world.Make<Menu>("Menu");
                Minimap map = world.Make<Minimap>("Map");
                EventSystem events = world.Make<EventSystem>("Events");
                // One object carries both a legacy InputField and a TMP_InputField, so each focus
                // check can be tried on its own.
                GameObject field = world.Make("Field", typeof(InputField), typeof(TMP_InputField));
                EventSystem.current = events;
                // The field is selected but not focused; selection alone must not block the key,
                // as the last press shows.
                events.SetSelectedGameObject(field);
                // Each action switches one condition under which the keyboard belongs to the game
                // or to a text field.
                var blocks = new Action<bool>[]
                {
                    on => chat.m_hasFocus = on,
                    on => camera.m_freeFly = on,
                    on => console.m_visible = on,
                    on => input.m_visible = on,
                    on => menu.m_visible = on,
                    on => map.m_wasFocused = on,
                    on => field.GetComponent<InputField>().isFocused = on,
                    on => field.GetComponent<TMP_InputField>().isFocused = on,
                };
                foreach (Action<bool> block in blocks)
                {
                    block(true);
                    Assert.False(PressTamedBarsKey());
                    // Switched back off before the next one, so exactly one condition is active
                    // for each press.
                    block(false);
                }
                // Still two messages: the eight blocked presses added none.
                Assert.Equal(2, hud.m_messages.Count);
                // A selected field without focus leaves the key to the game.
                Assert.True(PressTamedBarsKey());
            }
        }

        [Fact]
        public void SummonsGetNoBarAndNoNumbersWhileTamedBarsAreOff()
        {
            // Turned off because these hits name no attacker, and the own-numbers filter would
            // otherwise decide what is shown.
            using (Game.Set("Damage Numbers", "Only my own numbers", false))
            using (var world = new World())
            {
                world.Make<DamageText>("Damage text");
                // A PlayerSpawned creature, a Players-faction creature that is not a Player, and a
                // tamed one are all expected to be treated as tamed.
                Character summon = Creature(world, new Vector3(550, 0, 0), Character.Faction.PlayerSpawned);
                Character servant = Creature(world, new Vector3(550, 0, 10), Character.Faction.Players);
                Character tamed = Creature(world, new Vector3(550, 0, 20));
                tamed.SetTamed(true);
                Character wild = Creature(world, new Vector3(550, 0, 30));
                Player player = world.LocalPlayer(new Vector3(550, 0, 40));
                // The real player shares the Players faction yet keeps its bar, so faction alone
                // does not hide a bar.
                player.m_faction = Character.Faction.Players;
                player.m_health = 1000f;
                // Time is fixed so the repeated-number window is predictable.
                Time.time = 400f;
                using (Game.Set("Bars", "ShowForTamed", false, Barheim))
                {
                    // The frames let HudManager build or drop bars before they are checked.
                    Assert.Equal("", Game.Frames());
                    foreach (Character c in new[] { summon, servant, tamed })
                    {
                        Assert.False(HudManager.Bars.ContainsKey(c));
                        // A 5-point fire hit on a hidden creature gives no number to the pool.
                        Assert.Equal(0, Taken(() => c.Damage(Hit(ZDOID.None, c))));
                    }
                    foreach (Character c in new[] { wild, player })
                    {
                        Assert.True(HudManager.Bars.ContainsKey(c));
                        Assert.Equal(1, Taken(() => c.Damage(Hit(ZDOID.None, c))));
                    }
                }
                // Past the repeat window of the summon's first number.
                Time.time = 401f;
                using (Game.Set("Bars", "ShowForTamed", true, Barheim))
                {
                    // After frames with the setting on, the summon regains its bar.
                    Assert.Equal("", Game.Frames());
                    Assert.True(HudManager.Bars.ContainsKey(summon));
                    Assert.Equal(1, Taken(() => summon.Damage(Hit(ZDOID.None, summon))));
                }
            }
        }

        [Fact]
        public void BarsNameAPlayerByTheNamePassedInAndACreatureWithItsStars()
        {
            using (var world = new World())
            {
                Player player = world.LocalPlayer(new Vector3(560, 0, 0));
                // The bar must show the name given here.
                player.SetPlayerID(7, "Bjorn");
                Character troll = Creature(world, new Vector3(560, 0, 10));
                troll.m_name = "Troll";
                troll.SetLevel(3);
                Assert.Equal("", Game.Frames());
                Assert.Equal("Bjorn", HudManager.Bars[player].Name);
                // Level 3 shows two stars, one per level above 1.
                Assert.Equal("Troll ★★", HudManager.Bars[troll].Name);
            }
        }

        [Fact]
        public void GroupsColoursAPlayerOnlyWhenTheHudTableHoldsThem()
        {
            using (var world = new World())
            {
                Player player = world.LocalPlayer(new Vector3(570, 0, 0));
                // Removed first so the check below sees only what the postfix records.
                Groups.Map.NameColors.Remove(player);
                // Without the fix Groups' postfix looks the player up and throws.
                Groups.Map.ColorNames.Postfix(player, new Dictionary<Character, EnemyHud.HudData>());
                // Given an empty hud table, the postfix records no colour for the player.
                Assert.False(Groups.Map.NameColors.ContainsKey(player));
                world.Make<EnemyHud>("Enemy hud").ShowHud(player, false);
                // Once ShowHud puts the player in the game's hud table, a white name colour is
                // recorded.
                Assert.Equal(Color.white, Groups.Map.NameColors[player]);
            }
        }

        [Fact]
        public void DamageTextStylingRunsOnlyWhenTheGameAddsAText()
        {
            using (Game.Set("Damage Numbers", "Only my own numbers", false))
            using (var world = new World())
            {
                DamageText texts = world.Make<DamageText>("Damage text");
                Character boar = Creature(world, new Vector3(600, 0, 0));
                int styled = DamageTextPatch.Styled.Count;
                // Expected text once both styling passes have wrapped the number in the colour
                // tag.
                string painted = "<color=" + DamageNumbers.Colour + ">12</color>";
                // Nothing stands here, so the game shows its own text and both mods style it.
                Show(texts, new Vector3(600, 0, 40), "12");
                Assert.Equal(styled + 1, DamageTextPatch.Styled.Count);
                // Styled entries are cast back to the game's text instance so their final text can
                // be read.
                var shown = (DamageText.WorldTextInstance)DamageTextPatch.Styled.Last();
                Assert.Equal(painted, shown.m_text);
                // HP Barheim takes the boar's number: no new text, so neither mod styles the last one again.
                Assert.Equal(1, Taken(() => Show(texts, boar.transform.position, "13")));
                Assert.Equal(styled + 1, DamageTextPatch.Styled.Count);
                // The last text is not wrapped a second time.
                Assert.Equal(painted, shown.m_text);
            }
        }

        [Fact]
        public void TheSameNumberAtTheVerySameSpotWithinAFractionOfASecondOfTheFirstShowingShowsOnce()
        {
            using (Game.Set("Damage Numbers", "Only my own numbers", false))
            using (var world = new World())
            {
                DamageText texts = world.Make<DamageText>("Damage text");
                Vector3 spot = Creature(world, new Vector3(700, 0, 0)).transform.position;
                Time.time = 50f;
                // Two identical numbers in the same frame at the same spot give one.
                Assert.Equal(1, Taken(() => { Show(texts, spot, "21"); Show(texts, spot, "21"); }));
                Time.time = 50.25f;
                // 0.25 s after the first showing, still inside the window, so the copy is dropped.
                Assert.Equal(0, Taken(() => Show(texts, spot, "21")));
                // 0.1 s after the dropped copy, but 0.35 s after the first showing.
                Time.time = 50.35f;
                // At 0.35 s the number is shown again, so the window runs from the first showing
                // and ends between 0.25 s and 0.35 s.
                Assert.Equal(1, Taken(() => Show(texts, spot, "21")));
                // An offset of 0.1 on x counts as another spot, so it is taken even inside the
                // window.
                Assert.Equal(1, Taken(() => Show(texts, spot + new Vector3(0.1f, 0, 0), "21")));
                using (Game.Set("HP Barheim", "Drop repeated damage numbers", false))
                    Assert.Equal(2, Taken(() => { Show(texts, spot, "21"); Show(texts, spot, "21"); }));
            }
        }

        [Fact]
        public void CriticalHitNumbersTakeTheSetColourAndScaleButKillsAndPlayersDoNot()
        {
            // The colour the tests' config file sets: FF8000FF.
            var orange = new Color(1f, 128f / 255f, 0f, 1f);
            using (Game.Set("Damage Numbers", "Only my own numbers", false))
            using (Game.Set("Damage Numbers", "Critical hit scale", 3f))
            using (var world = new World())
            {
                world.Make<DamageText>("Damage text");
                Player player = world.LocalPlayer(new Vector3(900, 0, 0));
                player.m_health = 1000f;
                Character troll = Creature(world, new Vector3(900, 0, 20));
                Character dying = Creature(world, new Vector3(900, 0, 40));
                // Health 20, so the 31-point slash kills it.
                dying.m_health = 20f;
                // Path of Valheiman's critical hits land on weak points: slashes, here.
                foreach (Character c in new[] { player, troll, dying })
                    c.m_damageModifiers.m_slash = HitData.DamageModifier.Weak;
                // Each amount is different, so Number can find each one by its text.
                troll.Damage(Slash(troll, 30f));
                dying.Damage(Slash(dying, 31f));
                player.Damage(Slash(player, 32f));
                Assert.Equal("", Game.Frames());
                DamageNumberManager.Number crit = Number("30");
                Assert.Equal(orange, crit.Color);
                Assert.Equal(3f, crit.Scale);
                foreach (DamageNumberManager.Number number in new[] { Number("31"), Number("32") })
                {
                    Assert.NotEqual(orange, number.Color);
                    // The killing blow and the hit on the player keep the heavy scale, not the
                    // crit scale of 3.
                    Assert.Equal(DamageNumberManager.HeavyScale, number.Scale);
                }
            }
        }

        [Fact]
        public void RuneShieldDamageOnMeShowsAsItsOwnNumberInTheShieldColour()
        {
            // The static shield points are saved, and the finally block restores them even if
            // Damage throws.
            float points = EnergyShield.Points;
            using (var world = new World())
            {
                world.Make<DamageText>("Damage text");
                Player me = world.LocalPlayer(new Vector3(1000, 0, 0));
                me.m_health = 1000f;
                var hit = new HitData { m_point = new Vector3(1000, 1, 0) };
                hit.m_damage.m_slash = 40f;
                // A 40-point slash against 15 shield points: the shield takes 15 and health takes
                // 25.
                EnergyShield.Points = 15f;
                try
                {
                    me.Damage(hit);
                }
                finally
                {
                    EnergyShield.Points = points;
                }
                Assert.Equal("", Game.Frames());
                DamageNumberManager.Number shield = Number("15");
                Assert.Equal(new Color(0.35f, 0.65f, 1f, 1f), shield.Color);
                // Unity's Vector3 == compares with a small tolerance, so the float sum 1 + 0.35
                // still matches. The shield number sits 0.35 above the hit point.
                Assert.True(shield.Pos == new Vector3(1000, 1.35f, 0));
                // The 25 that health took is drawn in another colour than the shield's 15.
                Assert.NotEqual(shield.Color, Number("25").Color);
            }
        }

        [Fact]
        public void OnlyMyOwnNumbersHideTheNumbersOfOtherPlayersHitsAndShowATickWithoutAttackerOnlyOnATargetIHitInTheLastTenSeconds()
        {
            using (Game.Set("Damage Numbers", "Only my own numbers", true))
            using (var world = new World())
            {
                world.Make<DamageText>("Damage text");
                // Both players are network peers, so their ZDOIDs can stand as attackers in hits.
                Player me = Peer(world, new Vector3(1100, 0, 0));
                Player.m_localPlayer = me;
                ZDOID other = Peer(world, new Vector3(1100, 0, 100)).GetZDOID();
                Character boar = Creature(world, new Vector3(1100, 0, 50));
                Character wolf = Creature(world, new Vector3(1100, 0, 60));
                Time.time = 200f;
                // Another player's hit on a creature is hidden.
                Assert.Equal(0, Taken(() => boar.Damage(Hit(other, boar))));
                Time.time = 201f;
                Assert.Equal(1, Taken(() => boar.Damage(Hit(me.GetZDOID(), boar))));
                Time.time = 202f;
                // Hits on me are shown whoever struck them.
                Assert.Equal(1, Taken(() => me.Damage(Hit(other, me))));
                // A fire tick names no attacker; the boar was hit by me a moment ago, the wolf never.
                Time.time = 203f;
                Assert.Equal(1, Taken(() => boar.Damage(Hit(ZDOID.None, boar))));
                Assert.Equal(0, Taken(() => wolf.Damage(Hit(ZDOID.None, wolf))));
                Time.time = 212f;
                // At 212, 11 s after my last named hit at 201, the tick is hidden. The tick shown
                // at 203, 9 s earlier, did not restart the window.
                Assert.Equal(0, Taken(() => boar.Damage(Hit(ZDOID.None, boar))));
                // The lox I ride bites for me.
                Character lox = world.Make("Lox", typeof(ZNetView), typeof(Character), typeof(Sadle)).GetComponent<Character>();
                lox.transform.position = new Vector3(1100, 0, 80);
                // Riding puts me in control of the lox, so its bite below counts as mine.
                me.StartDoodadControl(lox.GetComponent<Sadle>());
                Time.time = 213f;
                Assert.Equal(1, Taken(() => wolf.Damage(Hit(lox.GetZDOID(), wolf))));
                Time.time = 214f;
                using (Game.Set("Damage Numbers", "Only my own numbers", false))
                    Assert.Equal(1, Taken(() => boar.Damage(Hit(other, boar))));
            }
        }

        // Presses the tamed bars key the tests' config file sets (Q + LeftControl) for a frame and runs one
        // more for HP Barheim's bars; true when that flipped HP Barheim's Show For Tamed.
        private static bool PressTamedBarsKey()
        {
            bool before = HPConfig.ShowForTamed.Value;
            // Control is held and Q pressed to match the key combination the config file sets.
            Input.Hold(KeyCode.LeftControl);
            Input.Press(KeyCode.Q);
            // Two frames: one reads the key, one lets the bars react. The finally block releases
            // Control so a failing assert does not leave it held for later tests.
            try { Assert.Equal("", Game.Frames(2)); }
            finally { Input.Release(KeyCode.LeftControl); }
            // True only if the frames flipped the setting; a blocked press leaves it unchanged.
            return HPConfig.ShowForTamed.Value != before;
        }

        // How many numbers HP Barheim took for its pool while the action ran.
        private static int Taken(Action action)
        {
            int before = DamageTextHook.Pending.Count;
            action();
            // The difference counts the numbers the pool gained during the action.
            return DamageTextHook.Pending.Count - before;
        }

        private static void Show(DamageText texts, Vector3 at, string text)
        {
            // The game's own entry point for showing text, called directly so the hooks on it run
            // as in play.
            texts.ShowText(DamageText.TextType.Normal, at, text);
        }

        // The latest number HP Barheim showed with this text.
        private static DamageNumberManager.Number Number(string text)
        {
            // LINQ's Last throws if no shown number has this text, so a missing number fails the
            // test.
            return DamageNumberManager.Shown.Last(n => n.Text == text);
        }

        // A creature with health to spare; numbers shown over it go to HP Barheim.
        private static Character Creature(World world, Vector3 at, Character.Faction faction = Character.Faction.ForestMonsters)
        {
            var creature = world.Make<Character>("Creature");
            creature.transform.position = at;
            creature.m_faction = faction;
            // Health 1000 outlasts every hit these tests deal, except where a test lowers it on
            // purpose.
            creature.m_health = 1000f;
            return creature;
        }

        // A player on the network, so hits can name it as their attacker.
        private static Player Peer(World world, Vector3 at)
        {
            // A ZDOMan is made when none is set, before the ZNetView is added.
            if (ZDOMan.instance == null)
                new ZDOMan();
            var player = world.Make("Peer", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
            player.transform.position = at;
            player.m_health = 1000f;
            return player;
        }

        private static HitData Hit(ZDOID attacker, Character target)
        {
            // The point is the target's position, so the number appears over the target and is
            // matched to it.
            var hit = new HitData { m_attacker = attacker, m_point = target.transform.position };
            // Fire only: a small amount that is the same on every hit, so repeats of it fall under
            // the repeated-number rules.
            hit.m_damage.m_fire = 5f;
            return hit;
        }

        private static HitData Slash(Character target, float damage)
        {
            // No attacker is set, so these hits name none.
            var hit = new HitData { m_point = target.transform.position };
            hit.m_damage.m_slash = damage;
            return hit;
        }
    }
}
