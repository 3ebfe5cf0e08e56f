// Stand-in for How To Fish's item and creature classes (Item, Creature, Fish, AttackingFish, RigidbodySync, BossType).
// A plain stand-in of the game: the fields the plug-in writes, hit points, names and network despawning.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public enum BossType { None, GoblinShark }

public class Item : NetworkBehaviour
{
    [SerializeField] byte _id;
    [SerializeField] string _itemName;
    [SerializeField] int _cost, _worth;
    [SerializeField] bool _ignoredBySeagulls, _ignoredByMoneyNPC;
    [SerializeField] Vector3 _heldPos, _heldRot, _inventoryMeshPos, _inventoryMeshRot;
    [SerializeField] Mesh _mesh;
    [SerializeField] float _inventoryMeshScale = 1f;
    [SerializeField] List<Renderer> _renderers = new List<Renderer>();
    [SerializeField] Rigidbody _rig;
    [SerializeField] RigidbodySync _rigidbodySync;

    public byte ID => _id;
    public Rigidbody Rig => _rig;
    public RigidbodySync RigidbodySync => _rigidbodySync;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => _itemName;

    // The plug-in passes (0, 255); the stand-in despawns the item whatever they are.
    public void DestroyItem(int amount, int reason) => InstanceFinder.ServerManager.Despawn(gameObject);

    internal void Setup(byte id, string itemName, Rigidbody rig, RigidbodySync sync, Renderer renderer)
    {
        _id = id; _itemName = itemName; _rig = rig; _rigidbodySync = sync; _renderers.Add(renderer);
    }
}

public class Creature : Item
{
    public readonly SyncVar<int> _hp = new SyncVar<int>();
    public readonly SyncVar<float> _syncedRandomWeight = new SyncVar<float>(1f);
    [SerializeField] int _maxHp = 20;
    [SerializeField] bool _excludeFromJournal, _skipRandomizedWeight, _ignoreDeathByWater;
    [SerializeField] protected BossType _bossType;

    public int MaxHp => _maxHp;
    public bool IsDead => _hp.Value <= 0;
    public float RandomizedWeight => _syncedRandomWeight.Value;
    public float Cookness { get; set; }
    public Player SyncedHolder { get; set; }
    public bool IsInInventory { get; set; }
    public bool HasPlayerHolder => SyncedHolder != null;
    public Fish Fish => this as Fish;

    void Awake()
    {
        _hp.Value = _maxHp;
        if (!_skipRandomizedWeight) _syncedRandomWeight.Value = Random.Range(.6f, 1.4f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerChangeHp(int damage) => _hp.Value = Mathf.Max(0, _hp.Value - damage);

    internal void SetBoss(BossType type, int maxHp) { _bossType = type; _maxHp = maxHp; }
}

public class Fish : Creature
{
    [SerializeField] float _jumpForce = 5f;
    [SerializeField] bool _jumpOnWater;
}

public class AttackingFish : Fish
{
    [SerializeField] int _onHitDamage = 10;
    [SerializeField] float _setNewTargetDelay = 1f, _towardsPlayerForce = 8f, _airTowardsPlayerForce = 4f;
    [SerializeField] bool _attackInAir;
    public BossType BossType => _bossType;
}

public sealed class RigidbodySync : NetworkBehaviour
{
    public NetworkConnection Simulator { get; private set; }
    public void ServerSetSyncedSimulator(NetworkConnection connection) => Simulator = connection;
}
