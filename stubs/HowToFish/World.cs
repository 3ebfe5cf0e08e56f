// Stand-in for How To Fish's world managers (GameInfo, Player, PlayerManager, WaterManager, Server, SaveManager,
// PauseManager, MainMenuManager, BossManager). A plain stand-in of the game that lets the plug-in run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet.Connection;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class GameInfo : MonoBehaviour
{
    static readonly Dictionary<byte, Item> _idToSpawnable = new Dictionary<byte, Item>(), _allItems = new Dictionary<byte, Item>();
    static readonly Dictionary<string, Item> _nameToSpawnable = new Dictionary<string, Item>();
    public const int LevelLayerIndex = 6;
    public static int LevelLayer => 1 << LevelLayerIndex;
    [SerializeField] List<Item> _items = new List<Item>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        _idToSpawnable.Clear(); _allItems.Clear(); _nameToSpawnable.Clear();
        foreach (Item item in _items)
        {
            _idToSpawnable[item.ID] = item; _allItems[item.ID] = item;
            _nameToSpawnable[item.GetName().ToLowerInvariant().Replace(' ', '_')] = item;
        }
    }

    internal void SetItems(IEnumerable<Item> items) => _items = items.ToList();
}

public sealed class Player : MonoBehaviour
{
    public Transform Transform => transform;
    public bool IsDead { get; set; }
    void Awake() => PlayerManager.Players.Add(this);
    void OnDestroy() => PlayerManager.Players.Remove(this);
}

public static class PlayerManager
{
    public static List<Player> Players { get; } = new List<Player>();
    public static List<Player> AlivePlayers => Players.Where(p => p != null && !p.IsDead).ToList();
    public static Player GetNearestAlivePlayer(Vector3 position) => AlivePlayers.OrderBy(p => Vector3.Distance(p.Transform.position, position)).FirstOrDefault();
    public static Player GetRandomAlivePlayer()
    {
        List<Player> alive = AlivePlayers;
        return alive.Count == 0 ? null : alive[UnityEngine.Random.Range(0, alive.Count)];
    }
}

// The open sea: a flat surface at WaterHeight. Below it a body is lifted more the deeper it is (it floats about half
// a metre down) and slowed by the water.
public sealed class WaterManager : MonoBehaviour
{
    public static float WaterHeight { get; set; }
    public static float GetWaterHeight(Vector3 position) => WaterHeight;
    public static bool IsUnderWater(Vector3 position) => position.y < WaterHeight;

    void FixedUpdate()
    {
        foreach (Rigidbody body in FindObjectsByType<Rigidbody>())
        {
            float depth = WaterHeight - body.position.y;
            if (!body.gameObject.activeInHierarchy || body.IsSleeping || depth <= 0f) continue;
            Vector3 v = body.linearVelocity;
            v.y += Mathf.Min(depth, 1f) * 20f * Time.deltaTime;
            body.linearVelocity = v * (1f - 1.5f * Time.deltaTime);
        }
    }
}

public sealed class Server : MonoBehaviour
{
    public static Server Instance { get; private set; }
    public Transform DynamicObjectsHolder { get; private set; }
    public NetworkConnection Owner { get; } = new NetworkConnection();
    void Awake()
    {
        Instance = this;
        DynamicObjectsHolder = new GameObject("DynamicObjects").transform;
        DynamicObjectsHolder.SetParent(transform, false);
    }
}

public sealed class ServerSave { public string Name; }

public sealed class SaveManager : MonoBehaviour
{
    public static ServerSave CurServerSave { get; set; }
    public static int SaveCount { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SaveServer() { SaveCount++; Console.WriteLine("[Game] Saved world " + CurServerSave?.Name + "."); }

    // The game's own save: the pause menu's save button, autosave and quitting call it.
    public void Save() => SaveServer();
}

public static class GameInput
{
    public static readonly InputAction Pause = new InputAction("Escape");
}

public sealed class PauseManager : MonoBehaviour
{
    public static bool IsPaused { get; private set; }
    [SerializeField] GameObject _mainScreen, _optionsScreen;

    void Awake() => GameInput.Pause.performed += PauseInput;
    void OnDestroy() { GameInput.Pause.performed -= PauseInput; IsPaused = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void PauseInput(InputAction.CallbackContext context)
    {
        if (!context.performed) return;
        IsPaused = !IsPaused;
        _mainScreen.SetActive(IsPaused && !MainMenuManager.IsInMenu);
        _optionsScreen.SetActive(false);
    }

    internal void SetScreens(GameObject main, GameObject options) { _mainScreen = main; _optionsScreen = options; }
}

public sealed class MainMenuManager : MonoBehaviour
{
    public static bool IsInMenu { get; set; }
}

public sealed class BossManager : MonoBehaviour
{
    public static void BossExplosion(Vector3 position, bool sync) => Console.WriteLine("[Game] Boss explosion went off at " + position + ".");
}
