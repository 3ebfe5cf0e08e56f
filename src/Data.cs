/*
 * Declares the fishman variants and a FishNet broadcast message that carries a single string
 * payload.
 */
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Serializing;
using FishNet.Transporting;
using Newtonsoft.Json;
using UnityEngine;

namespace FishmenInvasionMod
{
    public enum FishmanKind { Fishman, Brute, Leaper, Deepjaw, BarnacleColossus, Tidecaller, PufferTitan }
    public struct StateMessage : IBroadcast { public string json; }
}
