// Stand-in only: how the stand-in game opens its world. How To Fish builds this from its scenes; here a host gets open
// sea at WaterHeight 0 with the player on a small island ringed by shallows, and a client joins a host over loopback.
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

public static class StandInGame
{
    public static Player LocalPlayer { get; private set; }
    public static GameObject PauseScreen { get; private set; }
    public static Fish PlainFish { get; private set; }

    // The vanilla item prefabs GameInfo knows: a plain fish, the Tuna and the Goblin Shark boss, kept inactive.
    public static List<Item> VanillaItems()
    {
        var holder = new GameObject("Vanilla prefabs");
        holder.SetActive(false);
        return new List<Item>
        {
            Prefab<Fish>(holder, 1, "Cod", BossType.None, 20),
            Prefab<AttackingFish>(holder, 2, "Tuna", BossType.None, 60),
            Prefab<AttackingFish>(holder, 3, "Goblin Shark", BossType.GoblinShark, 5000),
        };
    }

    public static T Prefab<T>(GameObject holder, byte id, string name, BossType boss, int maxHp) where T : Creature
    {
        var root = new GameObject(name);
        root.transform.SetParent(holder.transform, false);
        root.AddComponent<NetworkObject>();
        Rigidbody rig = root.AddComponent<Rigidbody>();
        RigidbodySync sync = root.AddComponent<RigidbodySync>();
        T creature = root.AddComponent<T>();
        var model = new GameObject(name + " model");
        model.transform.SetParent(root.transform, false);
        model.AddComponent<MeshFilter>();
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        model.AddComponent<BoxCollider>();
        creature.Setup(id, name, rig, sync, renderer);
        creature.SetBoss(boss, maxHp);
        return creature;
    }

    static void Start(IEnumerable<Item> items, ushort serverPort, ushort clientPort, bool host)
    {
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (host) network.ServerManager.StartConnection(serverPort);
        network.ClientManager.StartConnection(clientPort);
        var game = new GameObject("Game");
        game.SetActive(false);
        List<Item> known = (items ?? VanillaItems()).ToList();
        PlainFish = known.OfType<Fish>().FirstOrDefault(f => !(f is AttackingFish));
        game.AddComponent<GameInfo>().SetItems(known);
        var pauseScreen = PauseScreen = new GameObject("PauseScreen");
        var optionsScreen = new GameObject("OptionsScreen");
        pauseScreen.SetActive(false); optionsScreen.SetActive(false);
        game.AddComponent<PauseManager>().SetScreens(pauseScreen, optionsScreen);
        if (host) { game.AddComponent<WaterManager>(); game.AddComponent<Server>(); game.AddComponent<SaveManager>(); }
        game.SetActive(true);
    }

    // Hosts a world; a port above zero also lets clients join on 127.0.0.1.
    public static void Host(string world, ushort port = 0, IEnumerable<Item> items = null)
    {
        Start(items, port, 0, true);
        Land("Island", new Vector3(0, -20, 0), new Vector3(20, 42, 20));
        Land("Shallows", new Vector3(0, -21, 0), new Vector3(44, 40, 44));
        var player = new GameObject("Player");
        player.AddComponent<BoxCollider>().size = new Vector3(.6f, 1.8f, .6f);
        player.transform.position = new Vector3(0, 1.9f, 0);
        LocalPlayer = player.AddComponent<Player>();
        OpenWorld(world);
    }

    public static void Join(ushort port) => Start(null, 0, port, false);

    public static void OpenWorld(string world) => SaveManager.CurServerSave = new ServerSave { Name = world };

    static void Land(string name, Vector3 center, Vector3 size)
    {
        var land = new GameObject(name) { layer = GameInfo.LevelLayerIndex };
        land.AddComponent<BoxCollider>().size = size;
        land.transform.position = center;
    }

    // The game's fish spawner: a copy of the prefab in the world, spawned on the network.
    public static T SpawnFish<T>(T prefab, Vector3 position) where T : Creature
    {
        T fish = Object.Instantiate(prefab, position, Quaternion.identity, Server.Instance.DynamicObjectsHolder);
        InstanceFinder.ServerManager.Spawn(fish.gameObject);
        return fish;
    }

    public static IEnumerable<Creature> LivingCreatures() =>
        Object.FindObjectsByType<Creature>().Where(c => c.gameObject.activeInHierarchy && !c.IsDead && c.GetComponent<NetworkObject>().IsSpawned);

    // The game closes: every object is destroyed (the plug-in's OnDestroy runs) and the game's statics are cleared.
    public static void Quit()
    {
        StandInFrameDriver.Reset();
        SaveManager.CurServerSave = null;
        MainMenuManager.IsInMenu = false;
        LocalPlayer = null; PauseScreen = null; PlainFish = null;
    }
}
