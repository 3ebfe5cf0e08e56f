// Stand-in for DevIslandUnlocked, another How To Fish mod: its travel trigger queues a trip to Dev Island.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace DevIslandUnlocked
{
    [BepInPlugin("DevIslandUnlocked", "DevIslandUnlocked", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }
        public int QueuedTravels { get; private set; }
        void Awake() => Instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueueDevIslandFromTrigger(Collider other, string source)
        {
            QueuedTravels++;
            Logger.LogInfo("Queued travel to Dev Island from " + other.name + " (" + source + ").");
        }
    }
}
