/*
 * Drives the invasion plugin through scripted Host commands and asserts on its state and status
 * text. One test kills fish up to the threshold that starts a wave, clears the wave, then checks
 * which later kills advance the watch counter. Another samples spawn positions around the player,
 * and the last plays a capped, two-round fifth wave to completion.
 */
using System.IO;
using System.Linq;
using FishmenInvasionMod;
using UnityEngine;
using Xunit;

public class WaveTests
{
    static Vector3 PlayerAt => StandInGame.LocalPlayer.Transform.position;

    [Fact]
    public void DefeatedFishDrawAWaveAndOnlyVanillaFishOutsideEventsCount()
    {
        Plugin plugin = Host.Start();
        Host.Run("wait 0.3");
        // Killing one fewer than this target leaves the watch counter one short, so the status
        // still shows the count and the next kill starts the intro.
        int target = plugin.State.fishRemaining;
        Host.Run("kill " + (target - 1));
        Assert.Equal("Invasion watch: " + (target - 1) + " / " + target + " fish defeated.", plugin.Status);
        Host.Run("kill 1");
        Assert.True(plugin.State.active && plugin.State.intro);
        // About three seconds into the intro no fishmen have appeared yet.
        Host.Run("wait 3.1");
        Assert.Empty(Host.Fishmen());
        Host.Run("wait 0.2", "kill 30", "slay", "wait 0.6", "slay", "wait 0.6", "slay", "wait 0.1");
        Assert.Equal("Fishmen invasion defeated! Wave 1 complete.", plugin.Status);
        Host.Run("kill 1");
        Assert.StartsWith("Invasion watch: 1 / ", plugin.Status);
        // With events switched off, the next kill leaves the counter at 1.
        plugin.SetToggle("events", false);
        Host.Run("kill 1");
        Assert.StartsWith("Invasion watch: 1 / ", plugin.Status);
    }

    [Fact]
    public void SpawnsAreInClearDeepWaterAroundAPlayer()
    {
        Plugin plugin = Host.Start();
        for (int i = 0; i < 200; i++)
        {
            Assert.True(plugin.TryGetEnemySpawnPosition(out Vector3 at));
            Vector3 flat = at - PlayerAt; flat.y = 0;
            // Every sampled point lies 18 to 65 units from the player horizontally, at a fixed
            // height, and more than 22 units from the origin on x or z.
            Assert.InRange(flat.magnitude, 18f, 65f);
            Assert.Equal(-.55f, at.y, 3);
            Assert.True(Mathf.Max(Mathf.Abs(at.x), Mathf.Abs(at.z)) > 22f, "in the shallows at " + at);
        }
        Host.Run("die");
        // Once the player is dead, no spawn position is found.
        Assert.False(plugin.TryGetEnemySpawnPosition(out _));
    }

    [Fact]
    public void RoundsKeepTenAliveMixInVariantsAndCompleteTheWave()
    {
        Plugin plugin = Host.AtWave(5);
        Host.Run("wait 0.1");
        plugin.SaveOptions(3, 1, 1, 1, .7f);
        plugin.EndActiveEvent();
        plugin.ForceStartEvent();
        // With these saved options, a fifth wave totals 18 fish over 2 rounds.
        Assert.Equal((18, 2), (plugin.State.total, plugin.State.totalRounds));
        int most = 0, killed = 0, round = 1;
        bool variants = false;
        while (plugin.State.active && killed < 100)
        {
            Host.Run("wait 0.5");
            Creature[] living = Host.Fishmen();
            most = Mathf.Max(most, living.Length);
            variants |= living.Any(c => FishmanItem.Kind(c) != FishmanKind.Fishman);
            // Slays the group once ten are up or once every fish still alive has appeared; the
            // killed cap of 100 stops a stalled loop.
            if (living.Length == 10 || plugin.State.alive == living.Length) { Host.Run("slay"); killed += living.Length; }
            round = Mathf.Max(round, plugin.State.round);
        }
        Assert.Equal(10, most);
        Assert.True(variants);
        Assert.Equal((36, 2), (killed, round));
        Assert.Equal(3, Object.FindObjectsByType<AudioSource>()[1].StandInOneShots.Count);
        Assert.Equal("Fishmen invasion defeated! Wave 5 complete.", plugin.Status);
        // Completing the wave writes the completed-wave count into the save file.
        Assert.Contains("\"completedWaves\":5", File.ReadAllText(Host.SavePath));
    }
}
