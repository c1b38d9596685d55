// Creatures: Path of Valheiman's modifier counts and names, boss stars, HP Barheim's modifier icons, map sharing.
using System;
using System.Collections.Generic;
using System.Linq;
using HPBarheim.Hud;
using PassiveTree;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.UI;
using UnityEngine;
using Xunit;

namespace PathOfDranezaFixes.Tests
{
    public class CreaturesTests
    {
        private const string Mods = "Path of Valheiman Creature Modifiers";
        private const string Bosses = "Path of Valheiman Bosses";
        private const string Applied = "[Info:Path of Draneza Fixes] ";
        private const string Pov = "treextr.pathofvalheiman";

        [Fact]
        public void OwnModifierCountGivesMinimumToMaximumModifiers()
        {
            Assert.Contains(Applied + "Path of Valheiman modifier count follows [" + Mods + "] Own modifier count (off).", Game.Log);
            using (var scene = new Scene())
            using (Count(1, 3, 1f, false))
            using (Game.Set(Bosses, "Boss max modifiers", -1))
            {
                // No stars: Path of Valheiman gives none, the settings give the maximum.
                Assert.Equal(3, Worn(scene.Creature("Troll")));
                // Modifiers worn before the first roll come on top.
                Assert.Equal(4, Worn(scene.Creature("Neck", worn: 1)));
                // A boss that spawns wears modifiers only with boss stars; having no seed, it rolls its count on its ZDO id.
                using (Game.Set("Bosses", "Boss star chance", 0f, Pov))
                    Assert.Equal(0, Worn(scene.Creature("Eikthyr", boss: true)));
                using (Game.Set("Bosses", "Boss star chance", 1f, Pov))
                using (Game.Set(Mods, "Maximum modifiers", 10))
                using (Game.Set(Mods, "Chance of each extra modifier", 0.5f))
                {
                    Character boss = scene.Creature("Eikthyr", boss: true);
                    ZDO zdo = boss.GetComponent<ZNetView>().GetZDO();
                    Assert.Equal(0, zdo.GetInt(RarityRoll.SeedKey, 0));
                    Assert.Equal(1 + Enumerable.Range(7001, 9).Count(k => RarityRoll.Luck(zdo.m_uid.GetHashCode(), k) < 0.5f), Worn(boss));
                    using (Game.Set(Mods, "Bosses too", false))
                    {
                        BossStars.Give(boss, 1);
                        Assert.Equal(1, Worn(boss));
                    }
                }
                using (Game.Set(Mods, "Own modifier count", false))
                    Assert.Equal(0, Worn(scene.Creature("Troll")));
            }
        }

        [Fact]
        public void ModifierCountsAreRolledFromTheCreaturesSeed()
        {
            System.Random dice = RarityRoll.Dice;
            using (var scene = new Scene())
            using (Count(1, 4, 0.5f, false))
            using (new Undo(() => RarityRoll.Dice = dice))
            {
                var counts = new HashSet<int>();
                for (int seed = 1; seed <= 12; seed++)
                {
                    // Path of Valheiman's dice pick each creature's seed; the same throw gives the same seed.
                    RarityRoll.Dice = new System.Random(seed);
                    int count = Worn(scene.Creature("Greyling"));
                    Assert.InRange(count, 1, 4);
                    RarityRoll.Dice = new System.Random(seed);
                    Assert.Equal(count, Worn(scene.Creature("Greydwarf")));
                    counts.Add(count);
                }
                Assert.True(counts.Count > 1);
            }
        }

        [Fact]
        public void LimitToStarsHoldsTheCountToTheStars()
        {
            using (var scene = new Scene())
            using (Count(3, 3, 0f, true))
            using (Game.Set(Bosses, "Boss max modifiers", -1))
            {
                Assert.Equal(0, Worn(scene.Creature("Boar")));
                Assert.Equal(2, Worn(scene.Creature("Wolf", 2)));
                Assert.Equal(3, Worn(scene.Creature("Lox", 5)));
                // A boss gets no more than Path of Valheiman's own count for its stars.
                Character boss = scene.Creature("Moder", boss: true);
                BossStars.Give(boss, 2);
                Assert.Equal(2, Worn(boss));
                using (Game.Set(Mods, "Limit to stars", false))
                {
                    Assert.Equal(3, Worn(scene.Creature("Deer")));
                    BossStars.Give(boss, 2);
                    Assert.Equal(3, Worn(boss));
                }
            }
        }

        [Fact]
        public void ModifierNamesGoIntoHoverAndBarNames()
        {
            using (var scene = new Scene())
            {
                Character troll = scene.Creature("Troll", 1);
                RarityMods.Fill(troll, 2);
                string names = string.Join(" ", RarityMods.Each(RarityMods.On(troll)));
                Assert.Equal("Troll", troll.GetHoverName());
                Assert.Equal("Troll ★", Bar(troll).Name);
                using (Game.Set(Mods, "Modifier names in creature names", true))
                {
                    Assert.Equal(names + " Troll", troll.GetHoverName());
                    Assert.Equal(names + " Troll ★", Bar(troll).Name);
                    // With Path of Valheiman's names off, a single modifier still goes in front.
                    Character boar = scene.Creature("Boar");
                    RarityMods.Fill(boar, 1);
                    using (Game.Set("Creatures", "Modifier names in hover", false, Pov))
                        Assert.Equal(RarityMods.On(boar) + " Boar", boar.GetHoverName());
                }
            }
        }

        [Fact]
        public void BossMaxStarsAndModifiersHoldForBossesOnly()
        {
            Assert.Contains(Applied + "Path of Valheiman boss stars: up to 5 (5 of 5 boss star steps found).", Game.Log);
            // Every star roll succeeds, so a boss that spawns gets the limit.
            using (var scene = new Scene())
            using (Game.Set("Bosses", "Boss star chance", 1f, Pov))
            using (Game.Set("Bosses", "Boss two-star chance", 1f, Pov))
            using (Game.Set("Bosses", "Chance of each star above two", 1f, Pov))
            {
                Character boss = scene.Creature("Bonemass", boss: true);
                Character draugr = scene.Creature("Draugr");
                Assert.Equal(5, CreatureStars.Of(boss));
                Assert.Equal(1, Worn(boss));
                Assert.Equal(BossStars.MaxStars, BossStars.Cap);
                Assert.Equal(BossStars.MaxStars, HallMapBossRules.Stars(draugr, 9));
                Assert.Equal(5, HallMapBossRules.Stars(boss, 9));
                Assert.Equal(3, RarityMods.Count(RarityMods.Fill(draugr, 3)));
                // A step that throws still ends the boss's turn.
                Assert.ThrowsAny<Exception>(() => BossStars.Give(null, 2));
                Assert.Equal(BossStars.MaxStars, BossStars.Cap);
                using (Game.Set(Bosses, "Boss max stars", 0))
                using (Game.Set(Bosses, "Boss max modifiers", -1))
                {
                    boss = scene.Creature("Bonemass", boss: true);
                    Assert.Equal(BossStars.MaxStars, CreatureStars.Of(boss));
                    Assert.Equal(BossStars.MaxStars, Worn(boss));
                }
            }
        }

        [Fact]
        public void BarheimDrawsPathOfValheimansIconsForTheWholeMask()
        {
            Assert.Contains(Applied + "HP Barheim reads Path of Valheiman's 11 creature modifiers (64 bit) and draws their icons.", Game.Log);
            using (var scene = new Scene())
            {
                Character lox = scene.Creature("Lox");
                // Every modifier, up to bit 62; the bar holds eight icons, the eighth is bit 33's.
                RarityMods.Fill(lox, 10);
                Sprite[] own = RarityMods.Each(RarityMods.On(lox))
                    .Select(m => UiKit.Tile(IconMap.ByGroup[RarityMods.Icon(m)])).Take(8).ToArray();
                Assert.Equal(own, Bar(lox).Icons);
                Assert.Same(UiKit.Tile(IconMap.ByGroup["regenerating"]), own[7]);
            }
        }

        [Fact]
        public void MapSharingRunsAsOftenAsSet()
        {
            Assert.Contains(Applied + "Path of Valheiman map sharing follows [Path of Valheiman] Map sharing every (minutes).", Game.Log);
            // The window only moves forward in game time: this starts far ahead of the clock other tests run.
            const float t = 1000000f;
            using (Game.Set("Path of Valheiman", "Map sharing every (minutes)", 0))
                Assert.Equal(new[] { 0, 0 }, Ticks(t, t + 1));
            using (Game.Set("Path of Valheiman", "Map sharing every (minutes)", 3))
                Assert.Equal(new[] { 1, 1, 1 }, Ticks(t + 2, t + 10, t + 11));
            // Open five seconds from each opening; one that came late (1650) puts the next ten minutes after it.
            using (Game.Set("Path of Valheiman", "Map sharing every (minutes)", 10))
                Assert.Equal(new[] { 1, 1, 0, 0, 1, 1, 0, 1 },
                    Ticks(t + 1000, t + 1004.5f, t + 1005, t + 1599, t + 1650, t + 1654.5f, t + 2249, t + 2250));
        }

        // Own modifier count on with these values; all put back when disposed.
        private static IDisposable Count(int min, int max, float chance, bool limit)
        {
            IDisposable[] all =
            {
                Game.Set(Mods, "Own modifier count", true), Game.Set(Mods, "Minimum modifiers", min),
                Game.Set(Mods, "Maximum modifiers", max), Game.Set(Mods, "Chance of each extra modifier", chance),
                Game.Set(Mods, "Limit to stars", limit),
            };
            return new Undo(() =>
            {
                foreach (IDisposable one in all.Reverse()) one.Dispose();
            });
        }

        // How many modifiers the creature wears.
        private static int Worn(Character c)
        {
            return RarityMods.Count(RarityMods.On(c));
        }

        // HP Barheim's bar over the creature after a frame.
        private static HudManager.Bar Bar(Character c)
        {
            Assert.Equal("", Game.Frames(1));
            return HudManager.Bars[c];
        }

        // Path of Valheiman's map sharing ticks in a frame at each of these game times; 1 for each that ran.
        // The game's clock is put back after.
        private static int[] Ticks(params float[] times)
        {
            float old = Time.time;
            try
            {
                return times.Select(at =>
                {
                    Time.time = at;
                    int before = Cartography.Ticks;
                    Assert.Equal("", Game.Frames(1));
                    return Cartography.Ticks - before;
                }).ToArray();
            }
            finally
            {
                Time.time = old;
            }
        }

        // A World whose creatures' ZDOs go with it, so no later test meets them in the world.
        private sealed class Scene : IDisposable
        {
            private readonly World _world = new World();
            private readonly List<ZDO> _zdos = new List<ZDO>();

            // A creature with a ZDO that spawns at the level of its stars, wearing worn modifiers, and lives a frame.
            internal Character Creature(string name, int stars = 0, bool boss = false, int worn = 0)
            {
                if (ZDOMan.instance == null) new ZDOMan();
                var c = (Character)_world.Make(name, typeof(ZNetView), typeof(Character)).GetComponent(typeof(Character));
                c.m_name = name;
                c.m_boss = boss;
                c.SetLevel(stars + 1);
                _zdos.Add(c.GetComponent<ZNetView>().GetZDO());
                if (worn > 0) RarityMods.Fill(c, worn);
                Assert.Equal("", Game.Frames(1));
                return c;
            }

            public void Dispose()
            {
                _world.Dispose();
                foreach (ZDO zdo in _zdos) ZDOMan.instance.DestroyZDO(zdo);
            }
        }
    }
}
