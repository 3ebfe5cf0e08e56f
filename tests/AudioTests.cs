/*
 * Checks the invasion audio around a wave-one event. A missing thunder file is logged while the
 * music still plays. The music fades in during the event, fades out after it ends and switches to
 * the boss track on a boss event. Once the music toggle is off it stays silent.
 */
using System;
using System.IO;
using System.Linq;
using FishmenInvasionMod;
using UnityEngine;
using Xunit;

public class AudioTests
{
    [Fact]
    public void AudioLoadsFromBesideThePluginAndAMissingFileIsReported()
    {
        string thunder = Path.Combine(AppContext.BaseDirectory, "assets", "Thunderclapeventstartsound.mp3");
        // Moving the file aside makes its load fail; the finally block moves it back so later
        // tests still find it.
        File.Move(thunder, thunder + ".away");
        try
        {
            Host.AtWave(1);
            Assert.Contains("[Info:Fishmen Invasion Mod] Missing audio file: " + thunder, Host.Log.ToString());
            string screen = Host.Run("wait 0.1", "screen");
            Assert.Contains("audio FishmenInvasionEventMusic playing", screen);
            Assert.DoesNotContain("one-shot", screen);
        }
        finally { File.Move(thunder + ".away", thunder); }
    }

    [Fact]
    public void EventsPlayThunderAndMusicThatFadesWithTheEvent()
    {
        Plugin plugin = Host.AtWave(1);
        AudioSource[] sources = UnityEngine.Object.FindObjectsByType<AudioSource>();
        // Relies on the order the sources are found: the first carries the music, the second the
        // one-shot effects.
        AudioSource music = sources[0], effects = sources[1];
        Assert.Equal(("Thunderclapeventstartsound", .58f), (effects.StandInOneShots.Single().clip.name, effects.StandInOneShots.Single().volume));
        Assert.True(music.isPlaying && music.volume == 0f);
        Assert.Equal("FishmenInvasionEventMusic", music.clip.name);
        Host.Run("wait 10");
        // Ten seconds in, the music has reached 0.42 × 0.7 ≈ 0.294, compared to three decimals.
        Assert.Equal(.42f * .7f, music.volume, 3);
        plugin.EndActiveEvent();
        Host.Run("wait 1");
        Assert.True(music.isPlaying && music.volume < .2f);
        Host.Run("wait 2");
        Assert.False(music.isPlaying);
        plugin.ForceStartBossEvent();
        Host.Run("wait 0.02");
        // Two one-shots: the wave's thunder plus one from the boss start.
        Assert.Equal(("FishmanInvasionBossFightMusic", 2), (music.clip.name, effects.StandInOneShots.Count));
        plugin.SetToggle("music", false);
        Host.Run("wait 5");
        plugin.SetMusicVolume(.5f);
        Assert.Equal(0f, music.volume);
    }
}
