/*
 * Checks the HUD and options window through the GUI.Drawn records. Tests cover the HUD during a
 * boss wave and its absence afterwards, the pause-menu button and escape handling, and saving host
 * settings to the config. The last test drives the progress buttons that move waves and rounds and
 * end events. The helpers find a drawn record by text, read the config file and click a slider at
 * a fraction of its width.
 */
using System.IO;
using System.Linq;
using FishmenInvasionMod;
using UnityEngine;
using Xunit;

public class OptionsTests
{
    static GUIRecord Drawn(string text) => GUI.Drawn.FirstOrDefault(r => r.text != null && r.text.Contains(text));
    static string Cfg => File.ReadAllText(Path.Combine(Host.Root, "BepInEx", "config", Plugin.Guid + ".cfg"));
    static void ClickSlider(int index, float fraction)
    {
        Rect slider = GUI.Drawn.Where(r => r.kind == "slider").ElementAt(index).rect;
        // Clicks at x = left + width × fraction, at the slider's vertical center.
        Host.Run("click " + (slider.x + slider.width * fraction) + " " + slider.center.y);
    }

    [Fact]
    public void HudShowsTheEventAndNothingOutsideIt()
    {
        Plugin plugin = Host.AtWave(10);
        Host.Run("wait 0.02");
        // During the incoming phase a blue texture is drawn with alpha above 0.5.
        Assert.Contains(GUI.Drawn, r => r.kind == "texture" && r.color.b == 1f && r.color.a > .5f);
        Assert.Equal("INCOMING...", Drawn("INCOMING").text);
        Host.Run("wait 3.5");
        // The completed count is 9 because the world was started at wave 10.
        Assert.Equal("FISHMEN INVASION  •  WAVE 10  •  ROUND 1 / 1  •  9 COMPLETED", Drawn("FISHMEN INVASION").text);
        Assert.DoesNotContain(GUI.Drawn, r => r.kind == "texture" && r.color.b == 1f && r.color.a < 1f);
        Assert.Equal("10 / 10 FISHMEN REMAINING", Drawn("REMAINING").text);
        // Icons list the three minion kinds first, then the rolled boss kind.
        Assert.Equal(new[] { "Fishman HUD icon", "Brute HUD icon", "Leaper HUD icon", (FishmanKind)plugin.State.bossKind + " HUD icon" }, GUI.Drawn.Where(r => r.text?.EndsWith("icon") == true).Select(r => r.text));
        Assert.Equal("x" + plugin.State.normalAlive, GUI.Drawn.First(r => r.text?.StartsWith("x") == true).text);
        // Ten white 20-pixel-high records are drawn while ten fishmen remain.
        Assert.Equal(10, GUI.Drawn.Count(r => r.text == "white" && r.rect.height == 20));
        Assert.NotNull(Drawn("BOSS 1"));
        Assert.Equal(plugin.State.bossName + "  •  " + plugin.State.bossHp + " / " + plugin.State.bossMaxHp, Drawn(plugin.State.bossName).text);
        plugin.EndActiveEvent();
        Host.Run("wait 0.02");
        // Once the event ends, nothing at all is drawn.
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void PauseMenuButtonOpensAndEscapeClosesTheOptions()
    {
        Plugin plugin = Host.Start();
        Host.Run("esc");
        Assert.True(PauseManager.IsPaused && StandInGame.PauseScreen.activeSelf);
        Host.Run("click FISHMEN INVASION OPTIONS");
        Assert.True(plugin.OptionsOpen);
        // Opening the options hides the pause screen; escape then returns to it instead of
        // unpausing.
        Assert.False(StandInGame.PauseScreen.activeSelf);
        Host.Run("esc");
        Assert.False(plugin.OptionsOpen);
        Assert.True(PauseManager.IsPaused && StandInGame.PauseScreen.activeSelf);
        Host.Run("click FISHMEN INVASION OPTIONS", "click X");
        Assert.False(plugin.OptionsOpen);
        Host.Run("esc");
        Assert.False(PauseManager.IsPaused || StandInGame.PauseScreen.activeSelf);
        Assert.Null(Drawn("FISHMEN INVASION OPTIONS"));
    }

    [Fact]
    public void HostOptionsSaveAndStartEvents()
    {
        Plugin plugin = Host.Start();
        Host.Run("wait 0.1", "esc", "click FISHMEN INVASION OPTIONS", "click Lightning flashes");
        Assert.False(plugin.LightningEnabled);
        Assert.Contains("LightningFlashes = False", Cfg);
        // Slider 0 at 0.9 saves an amount of 2.75, slider 2 at 0.5 an attack of 1.125, and slider
        // 4 at 0.5 a music volume of 0.5.
        ClickSlider(0, .9f);
        ClickSlider(2, .5f);
        ClickSlider(4, .5f);
        Assert.Equal(.5f, plugin.MusicVolume, 2);
        Host.Run("click APPLY AND SAVE");
        Assert.Contains("FishmenAmountMultiplier = 2.75", Cfg);
        Assert.Contains("FishmenAttackMultiplier = 1.125", Cfg);
        Assert.Equal("Host invasion settings saved.", Drawn("saved").text);
        // DEFAULT followed by APPLY AND SAVE restores the amount multiplier to 1.
        Host.Run("click DEFAULT", "click APPLY AND SAVE");
        Assert.Equal(1f, plugin.AmountMultiplier);
        Host.Run("click FORCE START WAVE");
        Assert.True(plugin.State.active);
        // While an event runs, two controls read INVASION ALREADY ACTIVE instead of starting one.
        Assert.Equal(2, GUI.Drawn.Count(r => r.text == "INVASION ALREADY ACTIVE"));
        // Turning invasions off also ends the active event.
        Host.Run("click Enable Fishmen invasions");
        Assert.False(plugin.State.active);
        Assert.Equal("Fishmen invasions disabled.", plugin.Status);
        Host.Run("click Enable Fishmen invasions", "click FORCE RANDOM BOSS EVENT");
        Assert.True(plugin.State.boss);
    }

    [Fact]
    public void ProgressControlsMoveWavesAndRoundsAndEndEvents()
    {
        Plugin plugin = Host.Start();
        Host.Run("wait 0.3", "esc", "click FISHMEN INVASION OPTIONS");
        Assert.Equal("Next wave 1, round 1 / 1  •  " + plugin.State.fishRemaining + " fish until next wave", Drawn("Next wave").text);
        // With nothing completed, the boss wave is nine waves away, and the count of normal rounds
        // is only estimated.
        Assert.Equal("Boss in 9 wave(s), about 21 normal round(s)", Drawn("Boss in").text);
        // Three WAVE + clicks give 3 completed waves. Round steps are clamped to wave 4's two
        // rounds: 2, 2, 1, 2. The wait lets the progress save.
        Host.Run("click WAVE +", "click WAVE +", "click WAVE +", "click ROUND +", "click ROUND +", "click ROUND -", "click ROUND +", "wait 0.3");
        Assert.Equal("Next invasion: wave 4, round 2. Progress saved.", plugin.Status);
        Assert.Contains("\"completedWaves\":3", File.ReadAllText(Host.SavePath));
        Assert.StartsWith("Next wave 4, round 2 / 2", Drawn("Next wave").text);
        Assert.Equal("Boss in 6 wave(s), about 16 normal round(s)", Drawn("Boss in").text);
        Host.Run("click WAVE -");
        // WAVE − lowers completed waves to 2 and resets the next round to 1.
        Assert.Equal((2, 1), (plugin.State.completed, plugin.State.nextRound));
        Host.Run("click FORCE RANDOM BOSS", "wait 0.02");
        // With 2 waves completed, the forced boss event runs as wave 3.
        Assert.StartsWith("Current wave 3, round 1 / 1", Drawn("Current wave").text);
        Host.Run("click END EVENT");
        // WAVE + during an active event leaves the current wave at 1.
        Host.Run("click RESET WAVES", "click FORCE START WAVE", "click WAVE +");
        Assert.Equal(1, plugin.State.wave);
        Host.Run("click END EVENT");
        Assert.False(plugin.State.active);
        Assert.Equal("The host ended the invasion. Living Fishmen and the boss were removed.", plugin.Status);
    }
}
