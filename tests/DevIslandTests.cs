/*
 * Checks the Dev Island travel trigger. At startup it logs that saved player spawns are protected.
 * It ignores the menu boat, players and any collider under a MainMenuManager, logging each ignore,
 * and queues a travel only for other colliders such as the rock.
 */
using FishmenInvasionMod;
using UnityEngine;
using Xunit;

public class DevIslandTests
{
    static string Ignored(string name) => "Ignored Dev Island startup trigger from " + name + " so the saved profile island remains authoritative.";

    [Fact]
    public void TheTravelTriggerIgnoresTheMenuBoatAndPlayersOnly()
    {
        Host.Start();
        Assert.Contains("Protected saved player spawns from the Dev Island travel trigger.", Host.Log.ToString());
        Assert.Contains(Ignored("MenuBoat"), Host.Run("trigger MenuBoat"));
        Assert.Contains(Ignored("Player"), Host.Run("trigger Player"));
        var menu = new GameObject("Main menu");
        menu.AddComponent<MainMenuManager>();
        var dinghy = new GameObject("Dinghy");
        dinghy.transform.SetParent(menu.transform);
        // The dinghy's own name is not special; its parent's MainMenuManager is what makes it
        // ignored, so no travel is queued.
        DevIslandUnlocked.Plugin.Instance.QueueDevIslandFromTrigger(dinghy.AddComponent<BoxCollider>(), "DevIslandTravelTrigger");
        Assert.Contains(Ignored("Dinghy"), Host.Log.ToString());
        Assert.Equal(0, DevIslandUnlocked.Plugin.Instance.QueuedTravels);
        Assert.Contains("[Info:DevIslandUnlocked] Queued travel to Dev Island from Rock (DevIslandTravelTrigger).", Host.Run("trigger Rock"));
        Assert.Equal(1, DevIslandUnlocked.Plugin.Instance.QueuedTravels);
    }
}
