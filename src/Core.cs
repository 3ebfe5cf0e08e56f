/*
 * Holds the wave-scaling formulas, each of which clamps its inputs and outputs, along with the
 * serializable shapes for saved per-world progress and live event state. Codec converts those
 * shapes to and from JSON. Comparisons written as kind>=Deepjaw treat Deepjaw and every later enum
 * value alike.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FishNet;
using FishNet.Managing.Client;
using FishNet.Object;
using FishNet.Transporting;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
namespace FishmenInvasionMod
{
    public static class Rules
    {
        public const int MinCatchGoal = 5, MaxCatchGoal = 20;
        public const float MinionMinSize = .5f, MinionMaxSize = 1.5f, BossMinSize = 2.5f, BossMaxSize = 3f;
        /// <summary>
        /// Attempts 0 to 31 give 18 to 43, and later attempts give 43 to 65. For example, a roll of
        /// 0.5 gives 30.5, or 54 from attempt 32 on.
        /// </summary>
        public static float SpawnRadius(int attempt, float roll)
        {
            float clamped=Math.Max(0,Math.Min(1,roll));
            if(attempt>=32) return 43+22*clamped;
            return 18+25*clamped;
        }
        /// <summary>
        /// The goal is clamped to 5..20 and divided by the frequency clamped to 0.5..3, then
        /// rounded up. A goal of 30 at frequency 2 gives 10, and a goal of 3 at frequency 0.25
        /// gives 5/0.5 = 10.
        /// </summary>
        public static int CatchTarget(int baseGoal,float frequency)=>Math.Max(1,(int)Math.Ceiling(Math.Max(MinCatchGoal,Math.Min(MaxCatchGoal,baseGoal))/Math.Max(.5f,Math.Min(3,frequency))));
        /// <summary>
        /// Wave 5 at multiplier 1 gives 3+floor(4*0.75) = 6, and the result is capped at 40.
        /// </summary>
        public static int Amount(int wave,float multiplier)=>Math.Max(1,Math.Min(40,(int)Math.Round((3+Math.Floor(Math.Max(0,wave-1)*.75))*Math.Max(.5,Math.Min(3,multiplier)))));
        /// <summary>
        /// Waves 1 and 2 give 1 round, and waves 3 to 5 give 2. Each three waves after that add
        /// one, up to 4 from wave 9.
        /// </summary>
        public static int Rounds(int wave)=>wave>=3?Math.Min(4,2+(wave-3)/3):1;
        /// <summary>
        /// A Brute at wave 11 gets 105*2.2*(1+10*0.1) = 462, and a Deepjaw gets 10000*1.65 = 16500.
        /// </summary>
        public static int Health(int wave,float multiplier,FishmanKind kind){double weight=kind==FishmanKind.Brute?2.2:kind==FishmanKind.Leaper?.78:1;double raw=kind>=FishmanKind.Deepjaw?10000:105*weight,progression=1+Math.Max(0,wave-1)*(kind>=FishmanKind.Deepjaw?.065:.1);return Math.Max(1,Math.Min(1000000,(int)Math.Round(raw*progression*Math.Max(.5,Math.Min(3,multiplier)))));}

        /// <summary>
        /// Growth is 1.5% per wave through wave 101, where the factor reaches 2.5, and 0.5% per
        /// wave after that. For example, a Brute at wave 1 gets round(8*1.55) = 12.
        /// </summary>
        public static int Attack(int wave,float multiplier,FishmanKind kind){float type=kind==FishmanKind.Brute?1.55f:kind==FishmanKind.Leaper?.82f:kind>=FishmanKind.Deepjaw?2.4f:1f;double beforeWave101=1+Math.Min(100,Math.Max(0,wave-1))*.015,afterWave100=Math.Max(0,wave-101)*.005;return Math.Max(1,Math.Min(1000,(int)Math.Round(8*(beforeWave101+afterWave100)*Math.Max(.25,Math.Min(2,multiplier))*type)));}

        /// <summary>
        /// The base reaches its 0.35 cap at wave 48, and Deepjaw and later kinds add 0.1, capped at
        /// 0.45.
        /// </summary>
        public static float DamageReduction(int wave,FishmanKind kind){float baseValue=Math.Min(.35f,Math.Max(0,wave-1)*.0075f);return kind>=FishmanKind.Deepjaw?Math.Min(.45f,baseValue+.1f):baseValue;}
        public static float Aggression(int wave)=>Math.Min(1.65f,1+Math.Max(0,wave-1)*.012f);
        public static int Worth(int wave,FishmanKind kind){float typeBonus=kind==FishmanKind.Brute?1.65f:kind==FishmanKind.Leaper?1.25f:kind>=FishmanKind.Deepjaw?10:1;return Math.Max(250,Math.Min(250000,(int)Math.Round(750*(1+Math.Max(0,wave-1)*.08)*typeBonus)));}
        /// <summary>
        /// Linear from 1.2 at size 0.5 down to 0.58 at size 3.
        /// </summary>
        public static float SpeedForSize(float size)=>Math.Max(.58f,Math.Min(1.2f,1.2f-(size-.5f)*.248f));
        public static readonly byte[] ItemIds={244,243,242,241,240,239,238};
        public static readonly ushort[] PrefabCollections={42426,42427,42428,42429,42430,42431,42432};
    }
    [Serializable] public sealed class BossRecord { public string name; public int kind; public bool revengeDefeated; }
    [Serializable] public sealed class WorldData {
        public string name;
        public int completedWaves,completedBosses,catches,nextBaseGoal,nextRound=1;
        public List<BossRecord>bosses=new List<BossRecord>();
    }
    [Serializable] public sealed class SaveData { public int version=2; public List<WorldData>worlds=new List<WorldData>(); }
    [Serializable] public sealed class EventState {
        public int protocol=2;
        public bool active,intro,boss,revenge;
        public int wave,round=1,totalRounds=1,completed,total,alive,normalAlive,bruteAlive,leaperAlive,roundSignal,thunderSignal,nextRound=1;
        public int bossHp,bossMaxHp,bossKind,bossNumber,fishRemaining=0;
        public bool eventsEnabled=true,musicEnabled=true,lightningEnabled=true;
        public float musicVolume=.7f;
        public string bossName="";
    }
    public static class Codec
    {
        /// <summary>
        /// With type names off and metadata properties ignored, the JSON cannot choose which .NET
        /// types get created.
        /// </summary>
        static readonly JsonSerializerSettings Settings=new JsonSerializerSettings{TypeNameHandling=TypeNameHandling.None,MetadataPropertyHandling=MetadataPropertyHandling.Ignore};
        public static string ToJson<T>(T value)=>JsonConvert.SerializeObject(value,Settings);

        public static T FromJson<T>(string value)=>JsonConvert.DeserializeObject<T>(value,Settings);
    }
}
