/*
 * Covers single fishmen and the Rules formulas. Tests check the brain's chase and under-map
 * recovery, body cleanup and hit reduction. Further tests check names, per-world saving, the wipe
 * ending and the visual's follow and tint, and the last test pins the Rules clamps and branches.
 * FirstFishman waits four seconds so the wave's first fishman has spawned.
 */
using System.IO;
using System.Linq;
using FishmenInvasionMod;
using UnityEngine;
using Xunit;

public class FishmanTests
{
    static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
    static Creature FirstFishman() { Host.Run("wait 4"); return Host.Fishmen().First(); }

    [Fact]
    public void BrainChasesRecoversAndClearsAwayBodies()
    {
        Host.AtWave(1);
        Creature fishman = FirstFishman();
        Rigidbody rig = fishman.Rig;
        Host.Run("wait 1.5");
        // A dot product above 0.9 means horizontal velocity points within about 25 degrees of the
        // direction to the player.
        Assert.True(Vector3.Dot(Flat(rig.linearVelocity).normalized, Flat(StandInGame.LocalPlayer.Transform.position - rig.position).normalized) > .9f);
        // A height of -20 is under the map; within 1.1 seconds recovery must lift it above -7.
        fishman.transform.position = new Vector3(40, -20, 40);
        Assert.Contains("Recovered a stuck Fishman (under map) at a clear waterline spawn.", Host.Run("wait 1.1"));
        Assert.True(fishman.transform.position.y > -7f);
        fishman.ServerChangeHp(100000);
        Host.Run("wait 5");
        // The dead body sleeps after five seconds and is still present 175 seconds after death. It
        // is gone by 181 seconds.
        Assert.True(rig.IsSleeping);
        Host.Run("wait 170");
        Assert.False(fishman == null);
        Host.Run("wait 6");
        Assert.True(fishman == null);
        // A PufferTitan body is removed much sooner, within 1.3 seconds of death.
        AttackingFish titan = FishmanItem.Spawn(new Vector3(40, -.55f, 40), 1, 1, 1, FishmanKind.PufferTitan, 2.5f);
        titan.ServerChangeHp(100000);
        Host.Run("wait 1.3");
        Assert.True(titan == null);
    }

    [Fact]
    public void HitsOnFishmenAreReducedByWaveAndKind()
    {
        Host.AtWave(21);
        Creature fishman = FirstFishman();
        int before = fishman._hp.Value;
        fishman.ServerChangeHp(100);
        // At wave 21 a hit of 100 costs round(100 × (1 − reduction)) hp.
        Assert.Equal(Mathf.RoundToInt(100 * (1 - Rules.DamageReduction(21, FishmanItem.Kind(fishman)))), before - fishman._hp.Value);
        Creature cod = StandInGame.SpawnFish(StandInGame.PlainFish, new Vector3(30, 0, 30));
        cod.ServerChangeHp(7);
        // The cod starts at 20 hp and a hit of 7 leaves 13, so fish that are not fishmen take full
        // damage.
        Assert.Equal(13, cod._hp.Value);
    }

    [Fact]
    public void FishmenAreNamedByKindAndVanillaNamesStay()
    {
        Host.AtWave(1);
        FirstFishman();
        StandInGame.SpawnFish(StandInGame.PlainFish, new Vector3(30, 0, 30));
        string list = Host.Run("list");
        Assert.Contains("Fishman 105 / 105 hp", list);
        Assert.Contains("Cod 20 / 20 hp", list);
        // Minions are built on the Tuna AI, yet no Tuna name may show in the list.
        Assert.DoesNotContain("Tuna", list);
        Assert.Equal("Puffer Titan", FishmanItem.Spawn(new Vector3(40, -.55f, 40), 1, 1, 1, FishmanKind.PufferTitan, 2.5f).GetName());
    }

    [Fact]
    public void ProgressIsKeptPerWorldAndSaved()
    {
        Plugin plugin = Host.Start();
        Host.Run("wait 0.1");
        // Sets completed waves to 2.
        plugin.AdjustProgress(2, 0);
        File.Delete(Host.SavePath);
        Host.Run("save");
        Assert.Contains("\"completedWaves\":2", File.ReadAllText(Host.SavePath));
        File.Delete(Host.SavePath);
        // The deleted file reappears within 8.1 seconds, so progress is also saved without the
        // save command.
        Host.Run("wait 8.1");
        Assert.True(File.Exists(Host.SavePath));
        // Another world starts at 0 completed waves; returning restores 2, as does a restart from
        // the saved file.
        Host.Run("world Other World");
        Assert.Equal(0, plugin.State.completed);
        Host.Run("world Test World");
        Assert.Equal(2, plugin.State.completed);
        plugin = Host.Start(worlds: File.ReadAllText(Host.SavePath));
        Assert.Equal(2, plugin.State.completed);
    }

    [Fact]
    public void AWipeEndsTheEventAndRemovesFishmenAndBodies()
    {
        Plugin plugin = Host.AtWave(1);
        FirstFishman().ServerChangeHp(100000);
        // The die command fells every player, which ends the event and deactivates all fishman
        // brains, living and dead.
        Host.Run("die", "wait 0.1");
        Assert.False(plugin.State.active);
        Assert.Equal("The invasion ended when every player fell.", plugin.Status);
        Assert.DoesNotContain(Object.FindObjectsByType<FishmanBrain>(), b => b.gameObject.activeInHierarchy);
    }

    [Fact]
    public void VisualFollowsTheBodyAndTintsByCookness()
    {
        Host.AtWave(1);
        Creature fishman = FishmanItem.Spawn(new Vector3(40, -.55f, 40), 1, 1, 1, FishmanKind.Leaper, 1.2f);
        Host.Run("wait 1");
        Transform model = fishman.transform.Find("FishmanModel");
        // The model is scaled 1.035 × RandomizedWeight, sits 0.78 × scale above the body and faces
        // the horizontal velocity.
        float scale = 1.035f * fishman.RandomizedWeight;
        Assert.Equal(scale, model.localScale.x, 4);
        Assert.True(Vector3.Distance(fishman.transform.position + Vector3.up * .78f * scale, model.position) < .01f);
        Assert.True(Vector3.Dot(model.rotation * Vector3.forward, Flat(fishman.Rig.linearVelocity).normalized) > .8f);
        fishman.Cookness = 1.5f;
        Host.Run("wait 0.02");
        var block = new MaterialPropertyBlock();
        model.GetComponent<Renderer>().GetPropertyBlock(block);
        // Cookness 1.5 gives the midpoint of the two colors; red is .42 + (.025 − .42) × .5 =
        // .2225.
        Color expected = Color.Lerp(new Color(.42f, .2f, .08f), new Color(.025f, .018f, .012f), .5f);
        Assert.Equal(expected.r, block.GetColor("_BaseColor").r, 4);
        Assert.Equal(1.5f, block.GetFloat("_Cookness"));
    }

    [Fact]
    public void RulesHoldTheirClampsAndBranches()
    {
        // SpawnRadius(0, 2) and SpawnRadius(32, -1) both give 43, and SpawnRadius(40, 1) gives 65.
        Assert.Equal((43f, 43f, 65f), (Rules.SpawnRadius(0, 2), Rules.SpawnRadius(32, -1), Rules.SpawnRadius(40, 1)));
        Assert.Equal((7, 10, 10), (Rules.CatchTarget(30, 10), Rules.CatchTarget(1, .1f), Rules.CatchTarget(10, 1)));
        Assert.Equal((2, 40, 6), (Rules.Amount(1, .1f), Rules.Amount(100, 3), Rules.Amount(5, 1)));
        // Rounds grows with the wave: 1 at wave 2, 2 at 3, 3 at 6, and 4 at wave 100.
        Assert.Equal((1, 2, 3, 4), (Rules.Rounds(2), Rules.Rounds(3), Rules.Rounds(6), Rules.Rounds(100)));
        // At wave 5000 with multiplier 3, Tidecaller health lands on 1,000,000.
        Assert.Equal((231, 82, 16500, 1000000), (Rules.Health(1, 1, FishmanKind.Brute), Rules.Health(1, 1, FishmanKind.Leaper), Rules.Health(11, 1, FishmanKind.Deepjaw), Rules.Health(5000, 3, FishmanKind.Tidecaller)));
        // Attack with a zero multiplier still yields 2 for a wave-one Leaper.
        Assert.Equal((8, 115, 2), (Rules.Attack(1, 1, FishmanKind.Fishman), Rules.Attack(201, 5, FishmanKind.PufferTitan), Rules.Attack(1, 0, FishmanKind.Leaper)));
        // Fishman reduction is 0 at wave 1; at wave 100 Brute reaches 0.35 and Deepjaw 0.45.
        Assert.Equal((0f, .35f, .45f), (Rules.DamageReduction(1, FishmanKind.Fishman), Rules.DamageReduction(100, FishmanKind.Brute), Rules.DamageReduction(100, FishmanKind.Deepjaw)));
        Assert.Equal(.13f, Rules.DamageReduction(5, FishmanKind.BarnacleColossus), 4);
        Assert.Equal((1f, 1.65f), (Rules.Aggression(1), Rules.Aggression(100)));
        Assert.Equal((750, 7500, 250000, 1237), (Rules.Worth(1, FishmanKind.Fishman), Rules.Worth(1, FishmanKind.Deepjaw), Rules.Worth(1000, FishmanKind.PufferTitan), Rules.Worth(1, FishmanKind.Brute)));
        // Speed falls with size: 1.2 at size 0.5, 0.952 at 1.5 and 0.58 at 3.
        Assert.Equal(1.2f, Rules.SpeedForSize(.5f), 4);
        Assert.Equal(.58f, Rules.SpeedForSize(3), 4);
        Assert.Equal(.952f, Rules.SpeedForSize(1.5f), 4);
    }
}
