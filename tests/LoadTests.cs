/*
 * Checks plug-in loading and registration. Config values are clamped and an unreadable save is
 * reported. The seven fishman kinds register under item IDs 244 down to 238 and FishNet prefab IDs
 * counting up from 42426. Registration logs an error and leaves FishmanItem not ready when ID 244
 * is taken or the Goblin Shark prefab is missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FishNet;
using FishNet.Managing.Object;
using FishmenInvasionMod;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void PluginLoadsClampsSettingsAndReportsAnUnreadableSave()
    {
        // The amount multiplier of 9 is clamped to 3 and the attack multiplier of 0.1 to 0.25; the
        // unset health multiplier stays 1.
        Plugin plugin = Host.Load(cfg: "[Balance]\nFishmenAmountMultiplier = 9\nFishmenAttackMultiplier = 0.1\n", worlds: "{not json");
        Assert.Equal(3f, plugin.AmountMultiplier);
        Assert.Equal(.25f, plugin.AttackMultiplier);
        Assert.Equal(1f, plugin.HealthMultiplier);
        Assert.Contains("[Info:Fishmen Invasion Mod] Fishmen Invasion Mod 0.3.0 loaded.", Host.Log.ToString());
        Assert.Equal("The invasion save was unreadable; a fresh event record will be used.", plugin.Status);
    }

    static Dictionary<byte, Item> Table(string name) => (Dictionary<byte, Item>)AccessTools.Field(typeof(GameInfo), name).GetValue(null);

    [Fact]
    public void RegistrationBuildsTheSevenFishmen()
    {
        Host.Start();
        Assert.Contains("Registered Fishmen minions on Tuna AI and all four bosses on Goblin Shark AI.", Host.Log.ToString());
        var names = (Dictionary<string, Item>)AccessTools.Field(typeof(GameInfo), "_nameToSpawnable").GetValue(null);
        for (int i = 0; i < 7; i++)
        {
            var kind = (FishmanKind)i;
            // Kind i gets item ID 244 − i and the same item must sit in all three GameInfo tables.
            // Its spawn name is "fishmeninvasion_" plus the lowercased kind. Only kinds 3 to 6
            // carry the boss death effect.
            Item item = Table("_idToSpawnable")[(byte)(244 - i)];
            Assert.Same(item, Table("_allItems")[(byte)(244 - i)]);
            Assert.Same(item, names["fishmeninvasion_" + kind.ToString().ToLowerInvariant()]);
            Assert.Equal(kind, FishmanItem.Kind(item));
            Assert.NotNull(item.GetComponent<FishmanVisual>());
            Assert.NotNull(item.GetComponent<FishmanBrain>());
            Assert.Equal(i >= 3, item.GetComponent<FishmanBossDeathEffect>() != null);
            var collection = InstanceFinder.NetworkManager.GetPrefabObjects<SinglePrefabObjects>((ushort)(42426 + i), false);
            Assert.Same(item.GetComponent<FishNet.Object.NetworkObject>(), collection.Prefabs.Single());
        }
        // Kind 3, at ID 241, is a boss kind yet keeps BossType.None.
        Assert.Equal(BossType.None, ((AttackingFish)Table("_idToSpawnable")[241]).BossType);
    }

    [Fact]
    public void RegistrationFailsWhenAnIdIsTakenOrTheGoblinSharkIsMissing()
    {
        foreach (bool takeId in new[] { true, false })
        {
            Host.Load();
            List<Item> items = StandInGame.VanillaItems();
            // One pass adds a vanilla prefab already using ID 244; the other removes the item at
            // index 2, which the expected message shows is the Goblin Shark.
            if (takeId) items.Add(StandInGame.Prefab<Fish>(items[0].transform.parent.gameObject, 244, "Squatter", BossType.None, 5));
            else items.RemoveAt(2);
            StandInGame.Host("Test World", 0, items);
            StandInFrameDriver.Run(.1f);
            string log = Host.Log.ToString();
            Assert.Contains(takeId ? "Fishmen Invasion item ID 244 is already in use." : "The vanilla Goblin Shark boss prefab was not found", log);
            Assert.Contains("[Error:Fishmen Invasion Mod]", log);
            Assert.False(FishmanItem.Ready);
        }
    }
}
