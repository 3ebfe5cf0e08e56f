// The start: plays the host's part (or a client's) of How To Fish with the plug-in loaded by the stand-in BepInEx,
// then reads commands from standard input, one a line (see README.md).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using FishmenInvasionMod;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Flags come in flag-value pairs; a last flag with no value is skipped, since the loop needs i
    /// + 1 inside the array, and an unknown flag prints the usage line and ends the program before
    /// anything starts.
    /// </summary>
    public static void Main(string[] args)
    {
        string root = ".", world = "World 1";
        ushort host = 0, client = 0;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--root") root = args[i + 1];
            else if (args[i] == "--world") world = args[i + 1];
            else if (args[i] == "--host") host = ushort.Parse(args[i + 1]);
            else if (args[i] == "--client") client = ushort.Parse(args[i + 1]);
            else { Console.Error.WriteLine("usage: example [--root DIR] [--world NAME] [--host PORT | --client PORT]"); return; }
        }
        // With one port given and the other left at zero, host + client is the port that was
        // tried: --client 7777 reports 7777.
        try { Session.Start(root, world, host, client); }
        catch (System.Net.Sockets.SocketException ex) { Console.Error.WriteLine("Could not open the game on port " + (host + client) + ": " + ex.Message); return; }
        string line;
        while ((line = Console.ReadLine()) != null) if (!Session.Run(line)) return;
        // Reached only at end of input, so the game is still closed; after a quit command, Run
        // already returned false and Main returned above.
        Session.Run("quit");
    }
}

public static class Session
{
    /// <summary>
    /// Paths.ConfigPath must be set before Chainloader.Start, because each plug-in's constructor
    /// builds its .cfg path from it; a client port above zero joins instead of hosting.
    /// </summary>
    public static void Start(string root, string world = "World 1", ushort host = 0, ushort client = 0)
    {
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        Chainloader.Start(AppContext.BaseDirectory);
        if (client > 0) StandInGame.Join(client); else StandInGame.Host(world, host);
        StandInFrameDriver.Frame();
    }

    /// <summary>
    /// Among the living creatures that FishmanItem.Is accepts, this is the one closest to the local
    /// player, or null when there is none.
    /// </summary>
    static Creature NearestFishman() => StandInGame.LivingCreatures().Where(c => FishmanItem.Is(c))
        .OrderBy(c => Vector3.Distance(c.transform.position, StandInGame.LocalPlayer.Transform.position)).FirstOrDefault();

    // Runs one command; false once the game has closed.
    public static bool Run(string line)
    {
        // The count of 2 keeps everything after the command word as one argument, so "click Resume
        // game" gives click and Resume game; a blank line has no words and is ignored.
        string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        string rest = words.Length > 1 ? words[1].Trim() : "";
        // On a client, every case guarded by when host is skipped, and those commands fall to the
        // later case that says they need the host.
        bool host = Server.Instance != null;
        switch (words[0])
        {
            // Seconds are read in the invariant culture, and the frame driver rounds them to 50
            // frames a second, so 0.5 runs 25 frames.
            case "wait": StandInFrameDriver.Run(float.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "kill" when host:
                for (int i = int.Parse(rest); i > 0; i--)
                {
                    float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                    // Each fish appears at a random angle on a circle of radius 25 around the
                    // local player, 1.9 below it, and is handed its whole current hp through
                    // ServerChangeHp; a count of zero or less spawns none.
                    Creature fish = StandInGame.SpawnFish(StandInGame.PlainFish, StandInGame.LocalPlayer.Transform.position + new Vector3(Mathf.Cos(angle) * 25f, -1.9f, Mathf.Sin(angle) * 25f));
                    fish.ServerChangeHp(fish._hp.Value);
                    Console.WriteLine("Defeated " + fish.GetName() + ".");
                }
                break;
            case "hit" when host:
                Creature target = NearestFishman();
                if (target == null) { Console.WriteLine("No living Fishman to hit."); break; }
                int before = target._hp.Value;
                target.ServerChangeHp(int.Parse(rest));
                Console.WriteLine("Hit " + target.GetName() + ": " + before + " -> " + target._hp.Value + " / " + target.MaxHp + " hp.");
                break;
            case "slay" when host:
                // The Fishmen are copied to an array first, so the count printed is how many were
                // alive when slay began; the while repeats ServerChangeHp with the remaining hp
                // until each one is dead.
                Creature[] living = StandInGame.LivingCreatures().Where(c => FishmanItem.Is(c)).ToArray();
                foreach (Creature fishman in living) while (!fishman.IsDead) fishman.ServerChangeHp(fishman._hp.Value);
                Console.WriteLine("Slew " + living.Length + " Fishmen.");
                break;
            case "die": StandInGame.LocalPlayer.IsDead = true; Console.WriteLine("The player fell."); break;
            case "revive": StandInGame.LocalPlayer.IsDead = false; Console.WriteLine("The player is back."); break;
            case "esc": GameInput.Pause.StandInPerform(); StandInFrameDriver.Frame(); break;
            case "click":
                string[] point = rest.Split(' ');
                // Two numbers are a screen point; anything else, a single number too, is text to
                // find on a drawn button or toggle.
                if (point.Length == 2 && float.TryParse(point[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) && float.TryParse(point[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    StandInFrameDriver.Click(new Vector2(x, y));
                else
                {
                    // This is a case-insensitive substring match, and the first hit wins; empty
                    // text matches the first button or toggle, because IndexOf of an empty string
                    // is 0.
                    GUIRecord control = GUI.Drawn.FirstOrDefault(r => (r.kind == "button" || r.kind == "toggle") && r.text.IndexOf(rest, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (control == null) { Console.WriteLine("Nothing drawn says \"" + rest + "\"."); break; }
                    StandInFrameDriver.Click(control.rect.center);
                }
                // Click runs only an OnGUI pass, so a full frame follows to let the rest of the
                // game act on it.
                StandInFrameDriver.Frame();
                break;
            case "screen":
                foreach (GUIRecord record in GUI.Drawn) Console.WriteLine(record);
                foreach (AudioSource source in UnityEngine.Object.FindObjectsByType<AudioSource>())
                    Console.WriteLine("audio " + (source.clip == null ? "(no clip)" : source.clip.name) + (source.isPlaying ? " playing" : " stopped") + " volume " + source.volume.ToString("0.000", CultureInfo.InvariantCulture)
                        + string.Concat(source.StandInOneShots.Select(s => ", one-shot " + s.clip.name + " at " + s.volume.ToString("0.00", CultureInfo.InvariantCulture))));
                Console.WriteLine("game paused: " + PauseManager.IsPaused + ", pause screen shown: " + (StandInGame.PauseScreen != null && StandInGame.PauseScreen.activeSelf));
                break;
            case "list":
                foreach (Creature creature in StandInGame.LivingCreatures())
                    Console.WriteLine(creature.GetName() + " " + creature._hp.Value + " / " + creature.MaxHp + " hp at " + creature.transform.position);
                break;
            case "save" when host: UnityEngine.Object.FindAnyObjectByType<SaveManager>().Save(); break;
            case "world" when host: StandInGame.OpenWorld(rest); StandInFrameDriver.Frame(); break;
            case "trigger":
                // The local player's name sends the player's own collider; any other name gets a
                // throwaway GameObject with a BoxCollider, which is destroyed only at the end of
                // the next frame.
                bool own = StandInGame.LocalPlayer != null && rest == StandInGame.LocalPlayer.name;
                Collider collider = own ? StandInGame.LocalPlayer.GetComponent<Collider>() : new GameObject(rest).AddComponent<BoxCollider>();
                DevIslandUnlocked.Plugin.Instance.QueueDevIslandFromTrigger(collider, "DevIslandTravelTrigger");
                if (!own) UnityEngine.Object.Destroy(collider.gameObject);
                break;
            case "quit": StandInGame.Quit(); return false;
            case "kill": case "hit": case "slay": case "save": case "world": Console.WriteLine(words[0] + " needs the host."); break;
            default: Console.WriteLine("Unknown command: " + words[0]); break;
        }
        return true;
    }
}
