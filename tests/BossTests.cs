/*
 * Checks boss events. A boss rises on wave ten with ten minions. Boss names are fresh from the
 * list, a spawn of a recorded boss, or its revenge. A defeat is saved and completes the wave, and
 * a refused force-start gives its reason. The helpers read the private BossNames array through
 * Harmony and build a save whose bosses are recorded as kind 4.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishmenInvasionMod;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class BossTests
{
    /// <summary>
    /// Minions are fishmen whose kind ranks below Deepjaw; Deepjaw and later kinds are bosses.
    /// </summary>
    static Creature[] Minions() => Host.Fishmen().Where(c => FishmanItem.Kind(c) < FishmanKind.Deepjaw).ToArray();
    static string[] BossNames => (string[])AccessTools.Field(typeof(Plugin), "BossNames").GetValue(null);
    /// <summary>
    /// Three completed waves put a forced boss event on wave four, which is why the revenge health
    /// below is computed for wave 4.
    /// </summary>
    static string World(params string[] bosses) => "{\"worlds\":[{\"name\":\"Test World\",\"completedWaves\":3,\"bosses\":[" + string.Join(",", bosses.Select(b => "{\"name\":\"" + b + "\",\"kind\":4}")) + "]}]}";

    [Fact]
    public void EveryTenthWaveABossRisesWithTenMinionsAndThunder()
    {
        Plugin plugin = Host.AtWave(10);
        EventState state = plugin.State;
        Assert.True(state.boss && state.bossNumber == 1 && state.totalRounds == 1);
        Assert.Contains(state.bossName, BossNames);
        // The boss's maximum health comes from Rules.Health for wave 10, boss number 1 and the
        // rolled kind.
        Assert.Equal(Rules.Health(10, 1, (FishmanKind)state.bossKind), state.bossMaxHp);
        // The 3.5 seconds wait out the incoming phase before the boss and minions exist.
        Host.Run("wait 3.5");
        Creature boss = Host.Fishmen().Single(c => FishmanItem.Kind(c) >= FishmanKind.Deepjaw);
        Assert.Equal(state.bossKind, (int)FishmanItem.Kind(boss));
        Assert.InRange(boss.RandomizedWeight, 2.5f, 3f);
        Assert.Equal(10, Minions().Length);
        // Killing three minions and waiting 1.1 seconds must bring the count back to ten.
        foreach (Creature minion in Minions().Take(3)) minion.ServerChangeHp(100000);
        Host.Run("wait 1.1");
        Assert.Equal(10, Minions().Length);
        // thunderSignal is a counter, so any later thunder raises it; FlashAge must show a flash
        // within the last eight seconds.
        int thunder = plugin.State.thunderSignal;
        Host.Run("wait 8");
        Assert.True(plugin.State.thunderSignal > thunder);
        Assert.InRange(plugin.FlashAge, 0f, 8f);
    }

    [Fact]
    public void BossNamesAreFreshSpawnedOrRevengeful()
    {
        Plugin plugin = Host.Start(worlds: World("Captain Gillbeard"));
        Host.Run("wait 0.1");
        var seen = new HashSet<string>();
        // Forces up to 300 boss events until all three name forms appear. The revenge case breaks
        // out of the loop, so the spawn and fresh forms must already have appeared for the count
        // of three to pass.
        for (int i = 0; i < 300 && seen.Count < 3; i++)
        {
            plugin.ForceStartBossEvent();
            string name = plugin.State.bossName;
            // A recorded boss name never returns unchanged.
            Assert.NotEqual("Captain Gillbeard", name);
            if (name.StartsWith("SPAWN OF Captain Gillbeard: ")) seen.Add("spawn");
            else if (name == "Revenge of Captain Gillbeard")
            {
                seen.Add("revenge");
                // Revenge health is the wave-4 BarnacleColossus health times 1.65, truncated to an
                // int.
                Assert.Equal((int)(Rules.Health(4, 1, FishmanKind.BarnacleColossus) * 1.65f), plugin.State.bossMaxHp);
                Host.Run("wait 3.5", "slay", "wait 0.1");
                // Slaying the revenge boss marks the saved record with revengeDefeated.
                Assert.Contains("\"name\":\"Captain Gillbeard\",\"kind\":4,\"revengeDefeated\":true", File.ReadAllText(Host.SavePath));
                break;
            }
            else { Assert.Contains(name, BossNames); seen.Add("fresh"); }
            plugin.EndActiveEvent();
        }
        Assert.Equal(3, seen.Count);
        // With every listed name already recorded, a fresh name becomes "Captain Scale-" plus
        // three digits, possibly behind a SPAWN OF prefix.
        plugin = Host.Start(worlds: World(BossNames));
        Host.Run("wait 0.1");
        plugin.ForceStartBossEvent();
        Assert.Matches("^(SPAWN OF .*: )?Captain Scale-\\d{3}$", plugin.State.bossName);
    }

    [Fact]
    public void DefeatingTheBossRecordsItAndCompletesTheWave()
    {
        Plugin plugin = Host.AtWave(10);
        string name = plugin.State.bossName;
        int kind = plugin.State.bossKind;
        Host.Run("wait 3.5");
        Creature boss = Host.Fishmen().Single(c => FishmanItem.Kind(c) >= FishmanKind.Deepjaw);
        string said = Host.Run("slay", "wait 0.1");
        Assert.Equal("Boss 1 defeated! Wave 10 complete.", plugin.Status);
        Assert.Empty(Host.Fishmen());
        Assert.Contains("\"completedWaves\":10,\"completedBosses\":1", File.ReadAllText(Host.SavePath));
        Assert.Contains("{\"name\":\"" + name + "\",\"kind\":" + kind, File.ReadAllText(Host.SavePath));
        // Exactly one explosion line is logged for the boss's death.
        Assert.Single(said.Split('\n'), l => l.StartsWith("[Game] Boss explosion went off at"));
        // After death, every renderer and collider under the boss model is disabled, including
        // inactive ones.
        Assert.All(boss.transform.Find("FishmanModel").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Assert.All(boss.transform.Find("FishmanModel").GetComponentsInChildren<Collider>(true), c => Assert.False(c.enabled));
    }

    [Fact]
    public void ForceStartsSayWhyTheyRefuse()
    {
        // Load gives a plug-in with no hosted world, so both force-starts refuse as non-host.
        Plugin plugin = Host.Load();
        plugin.ForceStartEvent(); Assert.Equal("Only the host can force-start an invasion.", plugin.Status);
        plugin.ForceStartBossEvent(); Assert.Equal("Only the host can force-start a boss event.", plugin.Status);
        plugin = Host.Start();
        // Clearing the current server save produces the no-world refusal even while hosting.
        SaveManager.CurServerSave = null;
        plugin.ForceStartEvent(); Assert.Equal("Load into a world before starting an invasion.", plugin.Status);
        plugin.ForceStartBossEvent(); Assert.Equal("Load into a world before starting a boss event.", plugin.Status);
        StandInGame.OpenWorld("Test World");
        // The second start is refused because the first made an invasion active.
        plugin.ForceStartEvent(); plugin.ForceStartEvent(); Assert.Equal("A Fishmen invasion is already active.", plugin.Status);
        plugin.ForceStartBossEvent(); Assert.Equal("An invasion is already active.", plugin.Status);
        plugin.SetToggle("events", false);
        plugin.ForceStartEvent(); Assert.Equal("Enable Fishmen invasions before force-starting a wave.", plugin.Status);
        plugin.ForceStartBossEvent(); Assert.Equal("Enable Fishmen invasions before force-starting a boss.", plugin.Status);
    }
}
