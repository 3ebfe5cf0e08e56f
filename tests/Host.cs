using System;
using System.IO;
using System.Linq;
using FishmenInvasionMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the example's host (the stand-in BepInEx loads the plug-in, the stand-in game opens a world) in a fresh
// folder, and captures what it prints.
static class Host
{
    public static StringWriter Log;
    public static string Root;

    public static void Fresh(int seed = 1)
    {
        StandInGame.Quit();
        FishmanItem.Prefabs.Clear();
        // EventAudio's statics outlive a plug-in; the real game loads it once a process.
        foreach (string flag in new[] { "eventActive", "bossActive", "pendingThunder" }) HarmonyLib.AccessTools.Field(typeof(EventAudio), flag).SetValue(null, false);
        // A fixed seed keeps spawns and boss names repeatable between runs.
        UnityEngine.Random.InitState(seed);
        // Each test gets its own temporary folder, so saves never carry over between tests.
        Root = Path.Combine(Path.GetTempPath(), "fishmen-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        // Console output is captured here, and Run slices out only the new part.
        Console.SetOut(Log = new StringWriter());
    }

    static void Prepare(int seed, string cfg, string worlds)
    {
        Fresh(seed);
        if (cfg != null) File.WriteAllText(Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg"), cfg);
        if (worlds != null) File.WriteAllText(SavePath, worlds);
    }

    public static Plugin Start(string world = "Test World", int seed = 1, string cfg = null, string worlds = null, ushort port = 0)
    {
        Prepare(seed, cfg, worlds);
        Session.Start(Root, world, port);
        return Plugin.Instance;
    }

    // Only the stand-in BepInEx's part: the plug-in loads, no world is open yet.
    public static Plugin Load(string cfg = null, string worlds = null)
    {
        Prepare(1, cfg, worlds);
        BepInEx.Paths.ConfigPath = Path.Combine(Root, "BepInEx", "config");
        BepInEx.Bootstrap.Chainloader.Start(AppContext.BaseDirectory);
        return Plugin.Instance;
    }

    public static string SavePath => Path.Combine(Root, "BepInEx", "config", "FishmenInvasion-worlds.json");
    public static string Run(params string[] commands)
    {
        // Marks where the log stands, so Run returns only what these commands printed.
        int from = Log.GetStringBuilder().Length;
        foreach (string command in commands) Session.Run(command);
        return Log.ToString().Substring(from);
    }

    public static Creature[] Fishmen() => StandInGame.LivingCreatures().Where(c => FishmanItem.Is(c)).ToArray();

    // Starts a wave with the world at the given number of completed waves.
    public static Plugin AtWave(int wave, int seed = 1)
    {
        // Saves wave - 1 completed waves, so the forced event is the given wave. For example,
        // AtWave(10) saves 9 and starts boss wave 10.
        Plugin plugin = Start(seed: seed, worlds: "{\"version\":2,\"worlds\":[{\"name\":\"Test World\",\"completedWaves\":" + (wave - 1) + "}]}");
        // A short wait lets the plug-in load the world's saved progress before the event is
        // forced.
        Run("wait 0.1");
        plugin.ForceStartEvent();
        return plugin;
    }
}
