/*
 * Checks state sync over raw TCP. A hosting plug-in sends StateMessage frames to a bare client,
 * and a client plug-in applies frames from a bare listener. The client adopts the host's settings
 * and rejects oversized, wrong-protocol and malformed states. A frame is the message type's full
 * name, an int32 length and a payload, and the payload sent to the client is a bool followed by
 * the JSON string.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FishNet;
using FishmenInvasionMod;
using UnityEngine;
using Xunit;

public class NetworkTests
{
    [Fact]
    public void HostBroadcastsItsStateAndSettingsToClients()
    {
        Plugin plugin = Host.Start(port: 47811);
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, 47811);
        while (InstanceFinder.ServerManager.ClientCount == 0) Thread.Sleep(5);
        var reader = new BinaryReader(client.GetStream());
        EventState Next()
        {
            Assert.Equal(typeof(StateMessage).FullName, reader.ReadString());
            // The payload is read with FishNet's Reader as a string and then decoded from JSON.
            return Codec.FromJson<EventState>(new FishNet.Serializing.Reader(reader.ReadBytes(reader.ReadInt32())).ReadStringAllocated());
        }
        Host.Run("wait 1");
        Thread.Sleep(100);
        int count = 0;
        // Drains every frame sent during the first second; 4 to 6 frames bound how often state
        // goes out while idle.
        for (; client.Available > 0; count++) Next();
        Assert.InRange(count, 4, 6);
        plugin.SetToggle("lightning", false);
        plugin.SetMusicVolume(.4f);
        // Starting the event sends a frame right away, and it already carries the lightning and
        // volume changes.
        plugin.ForceStartEvent();
        EventState state = Next();
        Assert.True(state.active && state.wave == 1 && state.nextRound == 1);
        Assert.Equal((true, false, true, .4f), (state.eventsEnabled, state.lightningEnabled, state.musicEnabled, state.musicVolume));
        Assert.InRange(state.fishRemaining, 5, 20);
    }

    [Fact]
    public void ClientFollowsTheHostAndRejectsBadStates()
    {
        var listener = new TcpListener(IPAddress.Loopback, 47812);
        listener.Start();
        Host.Fresh();
        Session.Start(Host.Root, client: 47812);
        using TcpClient host = listener.AcceptTcpClient();
        listener.Stop();
        var writer = new BinaryWriter(host.GetStream());
        void Send(string json)
        {
            var payload = new MemoryStream();
            new BinaryWriter(payload).Write(true);
            new BinaryWriter(payload).Write(json);
            writer.Write(typeof(StateMessage).FullName); writer.Write((int)payload.Length); writer.Write(payload.ToArray()); writer.Flush();
            // The sleep lets the bytes arrive, and the 0.02-second wait runs a frame so the
            // plug-in reads them.
            Thread.Sleep(100);
            Host.Run("wait 0.02");
        }
        Plugin plugin = Plugin.Instance;
        Send(Codec.ToJson(new EventState { active = true, wave = 4, total = 5, alive = 5, lightningEnabled = false, musicVolume = .3f }));
        // The Effective values follow the host's state, not the client's own config.
        Assert.Equal((4, false, true, .3f), (plugin.State.wave, plugin.EffectiveLightningEnabled, plugin.EffectiveMusicEnabled, plugin.EffectiveMusicVolume));
        Assert.Contains(GUI.Drawn, r => r.text?.Contains("WAVE 4") == true);
        Assert.DoesNotContain(GUI.Drawn, r => r.color.b == 1f && r.color.a < 1f);
        // roundSignal and thunderSignal step from 0 to 1, which draws the blue flash and plays a
        // second one-shot.
        Send(Codec.ToJson(new EventState { active = true, wave = 4, roundSignal = 1, thunderSignal = 1, total = 5 }));
        Assert.Contains(GUI.Drawn, r => r.color.b == 1f && r.color.a > .5f);
        Assert.Equal(2, Object.FindObjectsByType<AudioSource>()[1].StandInOneShots.Count);
        // JSON padded past 8200 characters and a state with protocol 3 are both ignored, so the
        // wave stays 4.
        Send(Codec.ToJson(new EventState { active = true, wave = 9 }) + new string(' ', 8200));
        Send(Codec.ToJson(new EventState { protocol = 3, active = true, wave = 9 }));
        Assert.Equal(4, plugin.State.wave);
        // Truncated JSON is logged as a rejected state.
        Send("{\"wave\":");
        Assert.Contains("[Warning:Fishmen Invasion Mod] Rejected invasion state: ", Host.Log.ToString());
        Host.Run("esc", "click FISHMEN INVASION OPTIONS");
        Assert.Contains(GUI.Drawn, r => r.text == "These values are controlled by the host and synchronized to every player.");
        // On a client, the options show the host-control note, and every toggle and slider is
        // disabled.
        Assert.All(GUI.Drawn.Where(r => r.kind == "toggle" || r.kind == "slider"), r => Assert.False(r.enabled));
    }
}
