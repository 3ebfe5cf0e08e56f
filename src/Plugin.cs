/*
 * Runs a wave-based invasion event for a multiplayer fishing game, hosted as a BepInEx plugin. On
 * the host, Update loads the current world's record, lets TickServer advance the event, broadcasts
 * the shared EventState every 0.2 seconds and writes every world's progress to a JSON file every 8
 * seconds. Killed fish are counted toward a catch target; reaching it starts a wave of rounds or a
 * boss fight, with enemies placed in open water near living players. Clients never run the event
 * logic: they take the host's serialized EventState through ReceiveState and ApplyState. The HUD,
 * lightning, music and options window are all drawn from State.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using HarmonyLib;
using UnityEngine;

namespace FishmenInvasionMod
{
    /// <summary>
    /// DefaultExecutionOrder makes Unity run this behaviour's Update and other callbacks after
    /// scripts with a lower order value.
    /// </summary>
    [BepInPlugin(Guid, "Fishmen Invasion Mod", "0.3.0")]
    [DefaultExecutionOrder(29600)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "torridex.howtofish.fishmeninvasion";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; the static helpers and the Harmony prefix reach
        /// the plugin through it and skip their work while it is null.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// The single event snapshot that is rendered, serialized and sent to clients. On the host
        /// it is changed in place during a wave; on clients it is swapped whole by ApplyState.
        /// </summary>
        public EventState State = new EventState();
        public string Status = "Fishmen invasions are waiting for defeated fish near any water.";
        ConfigEntry<bool> eventsEnabled, lightningEnabled, musicEnabled;
        ConfigEntry<float> musicVolume, amountMultiplier, healthMultiplier, attackMultiplier, frequencyMultiplier;
        /// <summary>
        /// Record for the host's currently loaded world. It is null offline and on clients, and
        /// every host-side method that touches progress checks for that.
        /// </summary>
        WorldData world;
        SaveData save = new SaveData();
        string savePath;
        NetworkManager manager;
        Harmony harmony;
        /// <summary>
        /// Living minions being tracked. Entries are pruned once they are destroyed or reach zero
        /// hp, and the boss is never put in this list.
        /// </summary>
        readonly List<AttackingFish> active = new List<AttackingFish>();
        /// <summary>
        /// Every enemy spawned this event, dead bodies included. A wipe cancel or a host-ended
        /// event uses this list to clear the field.
        /// </summary>
        readonly List<AttackingFish> spawned = new List<AttackingFish>();
        AttackingFish boss;
        /// <summary>
        /// flashStarted begins at -10 so FlashAge is large at startup and no lightning pulse is
        /// drawn before the first real flash.
        /// </summary>
        float flashStarted = -10f, introEnds, nextBroadcast, nextSave, nextBossThunder, nextMinionFill, nextWaveSpawn;
        /// <summary>
        /// Normal-round enemies not yet spawned. FillRoundQueue releases them a few at a time.
        /// </summary>
        int pendingRoundEnemies;
        /// <summary>
        /// wipeEnding is set just before CancelEvent(true) so that CancelEvent can pick the "every
        /// player fell" message, and CancelEvent clears it again.
        /// </summary>
        bool registrationFailed, wipeEnding;
        /// <summary>
        /// For a revenge boss this points at the stored record, which is marked defeated when the
        /// fight is won. activeBossBaseName is the plain name added to the world's boss list after
        /// a new boss falls.
        /// </summary>
        BossRecord activeBossRecord;
        string activeBossBaseName = "";
        FishmanKind activeBossKind = FishmanKind.Deepjaw;
        /// <summary>
        /// Name pool for new bosses. UnusedBossName skips any name already recorded for the current
        /// world.
        /// </summary>
        readonly static string[] BossNames = new[]
        {
            "Captain Gillbeard", "Admiral Chum Bucket", "Baron von Bubbles", "Scurvy McScale",
            "Fin Diesel", "The Codfather", "Salmon Ella", "Long John Silverfish",
            "Davy Jones' Tuna", "Sir Bites-a-Lot", "Mackerelmore", "Captain Flounderpants",
            "Blackbeard Bass", "Grouper Trooper", "Sushi Sam", "The Briny Bully",
            "Marlin Monroe", "Anchovy Annie", "Reef Richards", "Pike Tyson"
        };

        bool optionsOpen;
        // Drafts remain local while closed, so synchronized invasion events cannot write into the sliders.
        bool draftsLoaded;
        /// <summary>
        /// Unscaled time before which slow-repaint warnings stay quiet; see RecordGuiTiming.
        /// </summary>
        float nextGuiTimingLog;
        /// <summary>
        /// Slider values edited in the options window. They reach the config only through
        /// SaveOptions, except volume, which the host applies as it changes.
        /// </summary>
        float amountDraft = 1f, healthDraft = 1f, attackDraft = 1f, frequencyDraft = 1f, musicVolumeDraft = 0.7f;
        GUIStyle titleStyle, labelStyle, headerStyle, buttonStyle, barStyle, invasionButtonStyle;
        Rect optionsRect;
        Vector2 optionsScroll;
        /// <summary>
        /// Tries up to 64 random points around random living players and returns the first one that
        /// is underwater, clear of level geometry and over deep enough water. The attempt index
        /// goes to Rules.SpawnRadius, so the radius may depend on how many tries have failed.
        /// Returns false with a zero position when nobody is alive or no attempt passes.
        /// </summary>
        public bool TryGetEnemySpawnPosition(out Vector3 position)
        {
            position = Vector3.zero;
            if (PlayerManager.AlivePlayers.Count == 0) return false;
            for (int i = 0; i < 64; i++)
            {
                Player target = PlayerManager.GetRandomAlivePlayer();
                if (target == null) return false;
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                float distance = Rules.SpawnRadius(i, UnityEngine.Random.value);
                Vector3 candidate = target.Transform.position + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                float surface = WaterManager.GetWaterHeight(candidate);
                // The point sits 0.55 units below the surface found for its x/z, so IsUnderWater
                // can accept it while it stays near the top.
                candidate.y = surface - .55f;
                if (!WaterManager.IsUnderWater(candidate)) continue;
                // A 2.4-radius sphere touching level layers means the point is inside or against
                // terrain.
                if (Physics.CheckSphere(candidate, 2.4f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore)) continue;
                RaycastHit floor;
                // A ray from 4 units above, 9 units long, looks for a floor. With a surface at
                // y=10 the point is 9.45 and the ray covers 13.45 down to 4.45. A floor hit at 8.5
                // is above 8 (surface minus 2), so the water is too shallow and the point is
                // rejected; a hit at 7, or no hit at all, keeps it.
                if (Physics.Raycast(candidate + Vector3.up * 4f, Vector3.down, out floor, 9f, GameInfo.LevelLayer, QueryTriggerInteraction.Ignore) && floor.point.y > surface - 2f) continue;
                position = candidate;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Gives the flat unit direction from a position toward the nearest living player. It
        /// returns zero when no player is alive or when that player is within 0.1 units
        /// horizontally (squared length 0.01), so callers never get a normalized near-zero vector.
        /// </summary>
        public static Vector3 DirectionToPlayer(Vector3 position)
        {
            Player target = PlayerManager.GetNearestAlivePlayer(position);
            if (target == null) return Vector3.zero;
            Vector3 offset = target.Transform.position - position;
            offset.y = 0f;
            return offset.sqrMagnitude > .01f ? offset.normalized : Vector3.zero;
        }

        public bool EventsEnabled => eventsEnabled.Value;
        public bool LightningEnabled => lightningEnabled.Value;
        public bool MusicEnabled => musicEnabled.Value;
        public float MusicVolume => musicVolume.Value;
        // Clients adopt the host broadcast immediately instead of using only their local file.
        public bool EffectiveMusicEnabled => !InstanceFinder.IsServerStarted ? State.musicEnabled : MusicEnabled;
        public bool EffectiveLightningEnabled => !InstanceFinder.IsServerStarted ? State.lightningEnabled : LightningEnabled;
        public float EffectiveMusicVolume => !InstanceFinder.IsServerStarted ? State.musicVolume : MusicVolume;
        public float AmountMultiplier => amountMultiplier.Value;
        public float HealthMultiplier => healthMultiplier.Value;
        public float AttackMultiplier => attackMultiplier.Value;
        public float FrequencyMultiplier => frequencyMultiplier.Value;
        /// <summary>
        /// Does nothing once the plugin is destroyed, so late callers can log without a null check.
        /// </summary>
        public static void Log(string value) { if (Instance != null) Instance.Logger.LogInfo(value); }

        /// <summary>
        /// Binds and clamps config, loads the save file, and sets up FishNet serialization for
        /// StateMessage as one JSON string. It then applies every Harmony patch in the assembly,
        /// plus the optional trigger patch, and starts loading event audio. The serializers must be
        /// in place before any state broadcast is sent or received.
        /// </summary>
        void Awake()
        {
            Instance = this;
            eventsEnabled = Config.Bind("Event", "Enabled", true, "Host: enable Fishmen invasions.");
            lightningEnabled = Config.Bind("Effects", "LightningFlashes", true, "Host: show lightning flashes for the lobby.");
            musicEnabled = Config.Bind("Effects", "EventMusic", true, "Host: play invasion music for the lobby.");
            musicVolume = Config.Bind("Effects", "EventMusicVolume", .7f, "Host event music volume (0-1). Default is 30% quieter.");
            amountMultiplier = Config.Bind("Balance", "FishmenAmountMultiplier", 1f, "Host event amount multiplier (0.5-3.0).");
            healthMultiplier = Config.Bind("Balance", "FishmenHealthMultiplier", 1f, "Host health multiplier (0.5-3.0).");
            attackMultiplier = Config.Bind("Balance", "FishmenAttackMultiplier", 1f, "Host attack multiplier (0.25-2.0).");
            frequencyMultiplier = Config.Bind("Balance", "InvasionFrequencyMultiplier", 1f, "Host frequency multiplier (0.5-3.0; higher triggers sooner).");
            ClampConfig();
            savePath = Path.Combine(Paths.ConfigPath, "FishmenInvasion-worlds.json");
            LoadSave();
            // StateMessage travels as a single string, written and read back symmetrically, so the
            // whole EventState crosses the network as JSON.
            FishNet.Serializing.GenericWriter<StateMessage>.SetWrite((w, v) => w.WriteString(v.json));
            FishNet.Serializing.GenericReader<StateMessage>.SetRead(r => new StateMessage { json = r.ReadStringAllocated() });
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            PatchDevIslandTrigger();
            StartCoroutine(EventAudio.Load());
            Log("Fishmen Invasion Mod 0.3.0 loaded.");
        }

        /// <summary>
        /// A missing file keeps the empty SaveData created with the field. A file that fails to
        /// parse, or lacks a worlds list, is replaced with empty data and the Status text reports
        /// it. Loaded worlds get an empty boss list where theirs is null, so later queries over
        /// bosses never meet null.
        /// </summary>
        void LoadSave()
        {
            try
            {
                if (File.Exists(savePath))
                {
                    save = Codec.FromJson<SaveData>(File.ReadAllText(savePath));
                    if (save == null || save.worlds == null) throw new Exception("Unrecognized save format.");
                    save.version = 2; foreach (WorldData loaded in save.worlds) if (loaded.bosses == null) loaded.bosses = new List<BossRecord>();
                }
            }
            catch (Exception ex) { Logger.LogError(ex); save = new SaveData(); Status = "The invasion save was unreadable; a fresh event record will be used."; }
        }

        // Optional prefix that keeps the menu boat and players from firing the Dev Island travel trigger.
        void PatchDevIslandTrigger()
        {
            // Looks up another plugin's type and method by name and patches them only when both
            // exist. An absent plugin is a silent no-op, and any Harmony failure becomes a
            // warning.
            try
            {
                Type targetType = AccessTools.TypeByName("DevIslandUnlocked.Plugin");
                var original = targetType == null ? null : AccessTools.Method(targetType, "QueueDevIslandFromTrigger", new[] { typeof(Collider), typeof(string) });
                var prefix = AccessTools.Method(typeof(Plugin), nameof(AllowDevIslandTrigger));
                if (original != null && prefix != null)
                {
                    harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                    Log("Protected saved player spawns from the Dev Island travel trigger.");
                }
            }
            catch (Exception ex) { Logger.LogWarning("Could not install optional Dev Island spawn protection: " + ex.Message); }
        }

        /// <summary>
        /// Harmony prefix: returning false skips the patched method, returning true lets it run.
        /// __0 is Harmony's name for the first argument, the collider. Only colliders named
        /// MenuBoat (any case), or belonging to a main-menu manager or a player, are blocked; null
        /// and every other collider pass through.
        /// </summary>
        static bool AllowDevIslandTrigger(Collider __0)
        {
            if (__0 == null) return true;
            bool menuBoat = string.Equals(__0.name, "MenuBoat", StringComparison.OrdinalIgnoreCase) || __0.GetComponentInParent<MainMenuManager>() != null;
            bool player = __0.GetComponentInParent<Player>() != null;
            if (!menuBoat && !player) return true;
            if (Instance != null) Instance.Logger.LogInfo("Ignored Dev Island startup trigger from " + __0.name + " so the saved profile island remains authoritative.");
            return false;
        }

        /// <summary>
        /// Writes clamped values back into the config entries, so out-of-range numbers in the file
        /// are corrected before any wave uses them. The ranges match the options sliders.
        /// </summary>
        void ClampConfig()
        {
            amountMultiplier.Value = Mathf.Clamp(amountMultiplier.Value, .5f, 3f);
            healthMultiplier.Value = Mathf.Clamp(healthMultiplier.Value, .5f, 3f);
            attackMultiplier.Value = Mathf.Clamp(attackMultiplier.Value, .25f, 2f);
            frequencyMultiplier.Value = Mathf.Clamp(frequencyMultiplier.Value, .5f, 3f);
            musicVolume.Value = Mathf.Clamp01(musicVolume.Value);
        }
        /// <summary>
        /// Clamps each value to the same ranges as ClampConfig, then saves the config file. Volume
        /// goes through SetMusicVolume so it is heard at once.
        /// </summary>
        public void SaveOptions(float amount, float health, float attack, float frequency, float volume) { amountMultiplier.Value = Mathf.Clamp(amount, .5f, 3f); healthMultiplier.Value = Mathf.Clamp(health, .5f, 3f); attackMultiplier.Value = Mathf.Clamp(attack, .25f, 2f); frequencyMultiplier.Value = Mathf.Clamp(frequency, .5f, 3f); SetMusicVolume(volume); Config.Save(); Status = InstanceFinder.IsServerStarted ? "Host invasion settings saved." : "Local preferences saved. Gameplay scaling is controlled by the host."; }
        /// <summary>
        /// Also copies the volume into State so the next broadcast carries it. When event music is
        /// off, the audio is set to zero rather than to the stored volume.
        /// </summary>
        public void SetMusicVolume(float volume) { musicVolume.Value = Mathf.Clamp01(volume); State.musicVolume = musicVolume.Value; EventAudio.SetMusicVolume(EffectiveMusicEnabled ? musicVolume.Value : 0f); }
        /// <summary>
        /// An unrecognized key changes nothing but still saves the config. Turning events off on
        /// the host during an active event cancels it at once, leaving dead bodies in place.
        /// </summary>
        public void SetToggle(string key,bool value) { if(key=="events") eventsEnabled.Value=value; else if(key=="lightning") lightningEnabled.Value=value; else if(key=="music") musicEnabled.Value=value; Config.Save(); if(key=="events"&&!value&&InstanceFinder.IsServerStarted&&State.active) CancelEvent(false); }
        /// <summary>
        /// Runs every frame. It rebinds the ReceiveState handler only when FishNet's NetworkManager
        /// instance has changed, unregistering from the old one first so no manager keeps a stale
        /// handler.
        /// </summary>
        void RegisterNetwork() { if (manager == InstanceFinder.NetworkManager) return; if (manager != null) manager.ClientManager.UnregisterBroadcast<StateMessage>(ReceiveState); manager = InstanceFinder.NetworkManager; if (manager != null) manager.ClientManager.RegisterBroadcast<StateMessage>(ReceiveState); }

        void Update()
        {
            RegisterNetwork();
            // Registration is retried every frame until it succeeds. After one exception,
            // registrationFailed stops further attempts for the rest of the session.
            if (!registrationFailed && !FishmanItem.Ready)
            {
                try { FishmanItem.Register(); }
                catch (Exception ex) { registrationFailed = true; Status = "Fishman registration failed; check the BepInEx log."; Logger.LogError(ex); }
            }
            EventAudio.Tick(EffectiveMusicEnabled, EffectiveMusicVolume);
            // The host branch needs a loaded server save. LoadWorld returns early when the world
            // is unchanged, so calling it every frame is cheap.
            if (InstanceFinder.IsServerStarted && SaveManager.CurServerSave != null)
            {
                LoadWorld(SaveManager.CurServerSave.Name);
                TickServer();
                if (Time.unscaledTime >= nextBroadcast) { nextBroadcast = Time.unscaledTime + .2f; Broadcast(); }
                if (Time.unscaledTime >= nextSave) { nextSave = Time.unscaledTime + 8f; Persist(); }
            }
            else if (!InstanceFinder.IsClientStarted) { world = null; if (State.active) ApplyState(new EventState()); }
        }

        /// <summary>
        /// Switching worlds cancels any running event and finds or creates the world's record. It
        /// then restarts the kill count with a fresh goal and clamps the saved round to the round
        /// count of the upcoming wave. Random.Range with ints excludes its upper bound, hence
        /// MaxCatchGoal + 1.
        /// </summary>
        void LoadWorld(string name)
        {
            if (world != null && world.name == name) return;
            if (State.active) CancelEvent(false);
            world = save.worlds.FirstOrDefault(w => w.name == name); if (world == null) { world = new WorldData { name = name }; save.worlds.Add(world); }
            if (world.bosses == null) world.bosses = new List<BossRecord>();
            world.catches = 0; world.nextBaseGoal = UnityEngine.Random.Range(Rules.MinCatchGoal, Rules.MaxCatchGoal + 1); world.nextRound = Mathf.Clamp(world.nextRound, 1, Rules.Rounds(world.completedWaves + 1));
            State = new EventState { completed = world.completedWaves }; active.Clear(); spawned.Clear(); boss = null;
            Status = "Invasion watch reset: defeat " + Rules.CatchTarget(world.nextBaseGoal, FrequencyMultiplier) + " fish to draw the next wave.";
            Persist(); Broadcast();
        }

        /// <summary>
        /// Counts only real fish killed on the host while no event is active and events are
        /// enabled; Fishmen kills never count. If the target is reached before the Fishmen assets
        /// are registered, catches stay at or above the target and TickServer starts the wave once
        /// FishmanItem.Ready is true.
        /// </summary>
        public void ServerCreatureKilled(Creature creature)
        {
            if (!InstanceFinder.IsServerStarted || world == null || State.active || !EventsEnabled || creature == null || creature.Fish == null || FishmanItem.Is(creature)) return;
            world.catches++;
            int target = Rules.CatchTarget(world.nextBaseGoal, FrequencyMultiplier);
            Status = "Invasion watch: " + world.catches + " / " + target + " fish defeated.";
            if (world.catches >= target)
            {
                if (FishmanItem.Ready) StartEvent();
                else Status = "Invasion trigger reached, but Fishmen assets are not registered yet; the wave will start after registration.";
            }
        }

        /// <summary>
        /// Builds the new active state from the world record: wave = completed + 1. Every tenth
        /// wave (10, 20, ...) is a boss wave of a single round; other waves resume at the saved
        /// round. Raising roundSignal and thunderSignal is what makes ApplyState on the host and on
        /// clients treat this as a fresh effect. The intro lasts 3.2 seconds before
        /// SpawnCurrentRound places enemies.
        /// </summary>
        void StartEvent(bool forceBoss = false)
        {
            if (world == null || !FishmanItem.Ready) return;
            int wave = world.completedWaves + 1;
            world.catches = 0; world.nextBaseGoal = UnityEngine.Random.Range(Rules.MinCatchGoal, Rules.MaxCatchGoal + 1);
            active.Clear(); spawned.Clear(); boss = null;
            activeBossRecord = null; activeBossBaseName = "";
            bool bossWave = forceBoss || wave % 10 == 0;
            EventState next = new EventState
            {
                active = true,
                intro = true,
                wave = wave,
                completed = world.completedWaves,
                total = Rules.Amount(wave, AmountMultiplier),
                alive = Rules.Amount(wave, AmountMultiplier),
                round = bossWave ? 1 : Mathf.Clamp(world.nextRound, 1, Rules.Rounds(wave)),
                totalRounds = bossWave ? 1 : Rules.Rounds(wave),
                roundSignal = State.roundSignal + 1,
                thunderSignal = State.thunderSignal + 1,
                boss = bossWave,
                bossNumber = bossWave ? world.completedBosses + 1 : 0
            };
            // Must run before ApplyState so the boss name, kind and hp are part of the first state
            // sent out.
            if (bossWave) PrepareBoss(next);
            introEnds = Time.time + 3.2f;
            ApplyState(next);
            Status = bossWave ? next.bossName + " has risen from the water!" : "The sky cracks open. Fishmen are invading!";
            Broadcast();
        }

        /// <summary>
        /// Picks a boss kind from Deepjaw through PufferTitan inclusive and fixes the minion count
        /// at 10. One roll chooses the variant: below 0.10, with an undefeated recorded boss, a
        /// revenge of that boss with its kind and 1.65x health. Otherwise, below 0.19 with any
        /// recorded boss, a new name shown as "SPAWN OF" an old one. Failing both, a plain new
        /// boss. A roll of 0.05 with every old boss beaten falls through to the "SPAWN OF" case.
        /// Example: base health 1000 gives a revenge boss 1650 hp.
        /// </summary>
        void PrepareBoss(EventState next)
        {
            FishmanKind kind = (FishmanKind)UnityEngine.Random.Range((int)FishmanKind.Deepjaw, (int)FishmanKind.PufferTitan + 1);
            next.total = 10; next.alive = 10;
            float roll = UnityEngine.Random.value;
            List<BossRecord> living = world.bosses.Where(x => !x.revengeDefeated).ToList();
            if (roll < .10f && living.Count > 0)
            {
                activeBossRecord = living[UnityEngine.Random.Range(0, living.Count)];
                kind = (FishmanKind)activeBossRecord.kind; activeBossBaseName = activeBossRecord.name; next.bossName = "Revenge of " + activeBossBaseName; next.revenge = true;
            }
            else if (roll < .19f && world.bosses.Count > 0)
            {
                BossRecord lineage = world.bosses[UnityEngine.Random.Range(0, world.bosses.Count)];
                activeBossBaseName = UnusedBossName(); next.bossName = "SPAWN OF " + lineage.name + ": " + activeBossBaseName;
            }
            else { activeBossBaseName = UnusedBossName(); next.bossName = activeBossBaseName; }
            next.bossMaxHp = (int)(Rules.Health(next.wave, HealthMultiplier, kind) * (next.revenge ? 1.65f : 1f)); next.bossHp = next.bossMaxHp; next.bossKind = (int)kind; activeBossKind = kind;
        }
        /// <summary>
        /// Chooses randomly among pool names not yet recorded for this world. Once all are used it
        /// falls back to "Captain Scale-" plus a number from 100 to 998.
        /// </summary>
        string UnusedBossName() { HashSet<string> used = new HashSet<string>(world.bosses.Select(x => x.name)); List<string> fresh = BossNames.Where(x => !used.Contains(x)).ToList(); return fresh.Count > 0 ? fresh[UnityEngine.Random.Range(0, fresh.Count)] : "Captain Scale-" + UnityEngine.Random.Range(100, 999); }

        /// <summary>
        /// Host-only manual start. Each failed precondition leaves a Status message instead of
        /// starting. Wave number and boss choice follow the normal rules.
        /// </summary>
        public void ForceStartEvent()
        {
            if (!InstanceFinder.IsServerStarted) { Status = "Only the host can force-start an invasion."; return; }
            if (world == null || SaveManager.CurServerSave == null) { Status = "Load into a world before starting an invasion."; return; }
            if (State.active) { Status = "A Fishmen invasion is already active."; return; }
            if (!EventsEnabled) { Status = "Enable Fishmen invasions before force-starting a wave."; return; }
            StartEvent();
        }

        /// <summary>
        /// Example of the mutant chance: wave 3 gives 18%, wave 7 gives 28%, and the clamp reaches
        /// 100% from wave 36 on. Of mutants, 52% are Brutes and the rest Leapers.
        /// </summary>
        FishmanKind RandomMinionKind()
        {
            // Early waves are pure Fishmen. From wave three on, a small but growing
            // minority may arrive as Brutes or Leapers.
            if (State.wave < 3) return FishmanKind.Fishman;
            float mutantChance = Mathf.Clamp01(.18f + (State.wave - 3) * .025f);
            if (UnityEngine.Random.value > mutantChance) return FishmanKind.Fishman;
            return UnityEngine.Random.value < .52f ? FishmanKind.Brute : FishmanKind.Leaper;
        }

        /// <summary>
        /// Returns null when no spawn point is found or the item spawn fails. The boss is tracked
        /// only in spawned; minions go into both lists. The revenge flag is passed only for the
        /// boss.
        /// </summary>
        AttackingFish SpawnEnemy(FishmanKind kind, bool isBoss = false)
        {
            float size = isBoss ? UnityEngine.Random.Range(Rules.BossMinSize, Rules.BossMaxSize) : UnityEngine.Random.Range(Rules.MinionMinSize, Rules.MinionMaxSize);
            Vector3 position; if (!TryGetEnemySpawnPosition(out position)) return null;
            AttackingFish enemy = FishmanItem.Spawn(position, State.wave, HealthMultiplier, AttackMultiplier, kind, size, isBoss && State.revenge);
            if (enemy != null) { spawned.Add(enemy); if (!isBoss) active.Add(enemy); }
            return enemy;
        }
        /// <summary>
        /// Same checks as ForceStartEvent, but forces a boss, so a boss can appear on a wave number
        /// that is not a multiple of ten.
        /// </summary>
        public void ForceStartBossEvent() { if (!InstanceFinder.IsServerStarted) { Status = "Only the host can force-start a boss event."; return; } if (world == null || SaveManager.CurServerSave == null) { Status = "Load into a world before starting a boss event."; return; } if (State.active) { Status = "An invasion is already active."; return; } if (!EventsEnabled) { Status = "Enable Fishmen invasions before force-starting a boss."; return; } StartEvent(true); }

        /// <summary>
        /// Host stop: destroys every living spawned enemy and the boss without counting the wave as
        /// completed, and draws a new catch goal. The signal counters are carried into the idle
        /// state so they keep rising and the next start still reads as a new effect.
        /// </summary>
        public void EndActiveEvent() {
            if (!InstanceFinder.IsServerStarted || !State.active) return;
            foreach (AttackingFish enemy in spawned.ToArray()) if (enemy != null && !enemy.IsDeinitializing && enemy._hp.Value > 0) enemy.DestroyItem(0, 255);
            if (boss != null && !boss.IsDeinitializing && boss._hp.Value > 0) boss.DestroyItem(0, 255);
            active.Clear(); spawned.Clear(); boss = null; pendingRoundEnemies = 0;
            world.catches = 0; world.nextBaseGoal = UnityEngine.Random.Range(Rules.MinCatchGoal, Rules.MaxCatchGoal + 1);
            ApplyState(new EventState { completed = world.completedWaves, roundSignal = State.roundSignal, thunderSignal = State.thunderSignal });
            Status = "The host ended the invasion. Living Fishmen and the boss were removed.";
            Persist(); Broadcast();
        }
        /// <summary>
        /// Works only on the host with a world loaded and no event running. Changing the wave
        /// resets the next round to 1. Changing the round clamps it to the upcoming wave's round
        /// count. Example: completed 4 with next round 2, then "WAVE +" gives completed 5 and round
        /// 1. Completed waves stay within 0 to 999.
        /// </summary>
        public void AdjustProgress(int waveDelta, int roundDelta, bool reset = false) {
            if (!InstanceFinder.IsServerStarted || world == null || State.active) return;
            if (reset) { world.completedWaves = 0; world.nextRound = 1; world.catches = 0; world.nextBaseGoal = UnityEngine.Random.Range(Rules.MinCatchGoal, Rules.MaxCatchGoal + 1); }
            else { world.completedWaves = Mathf.Clamp(world.completedWaves + waveDelta, 0, 999); world.nextRound = waveDelta != 0 ? 1 : Mathf.Clamp(world.nextRound + roundDelta, 1, Rules.Rounds(world.completedWaves + 1)); }
            State.completed = world.completedWaves; Status = "Next invasion: wave " + (world.completedWaves + 1) + ", round " + world.nextRound + ". Progress saved."; Persist(); Broadcast();
        }

        /// <summary>
        /// Called when the intro timer ends. A boss that finds no spawn point keeps the intro going
        /// and retries in one second. Normal rounds only queue the round's total, which
        /// FillRoundQueue then releases.
        /// </summary>
        void SpawnCurrentRound()
        {
            if (!State.active || !State.intro) return;
            active.Clear();
            if (State.boss)
            {
                boss = SpawnEnemy(activeBossKind, true);
                if (boss == null) { introEnds = Time.time + 1f; Status = "Waiting for clear water near a living player before spawning the boss."; return; }
                FillBossMinions();
                nextBossThunder = Time.time + UnityEngine.Random.Range(4f, 8f);
            }
            else
            {
                pendingRoundEnemies = State.total;
                nextWaveSpawn = Time.time;
            }
            State.intro = false;
            UpdateVariantCounts();
            Broadcast();
        }

        // Trickle the round's Fishmen in, keeping at most ten alive at once.
        void FillRoundQueue()
        {
            // Example: a round total of 25 spawns one enemy every 0.5 seconds until ten are alive,
            // then adds more only as enemies die. A failed spawn point retries after one second
            // without using up a queued enemy.
            if (State.boss || pendingRoundEnemies <= 0 || active.Count >= 10 || Time.time < nextWaveSpawn) return;
            if (SpawnEnemy(RandomMinionKind()) != null) { pendingRoundEnemies--; nextWaveSpawn = Time.time + .5f; }
            else
            {
                Status = "Waiting for clear water near a living player to continue this round.";
                nextWaveSpawn = Time.time + 1f;
            }
        }

        /// <summary>
        /// Prunes dead minions and spawns until ten are alive, stopping at the first failed spawn.
        /// It does nothing once the boss is gone. TickServer repeats it once per second during the
        /// fight.
        /// </summary>
        void FillBossMinions()
        {
            if (!State.boss || boss == null || boss._hp.Value <= 0) return;
            for (int i = active.Count - 1; i >= 0; i--) if (active[i] == null || active[i].IsDeinitializing || active[i]._hp.Value <= 0) active.RemoveAt(i);
            while (active.Count < 10)
            {
                if (SpawnEnemy(RandomMinionKind()) == null) break;
            }
            State.total = 10; UpdateVariantCounts();
        }

        /// <summary>
        /// Step order matters. A pending catch target can start an event. Disabling events cancels
        /// it. A wipe with at least one player present ends it and clears bodies. The intro timer
        /// is waited out. Dead minions are pruned before the boss or round checks look at the
        /// counts.
        /// </summary>
        void TickServer()
        {
            if (!State.active && world != null && EventsEnabled && FishmanItem.Ready && world.catches >= Rules.CatchTarget(world.nextBaseGoal, FrequencyMultiplier)) StartEvent();
            if (State.active && !EventsEnabled) { CancelEvent(false); return; }
            if (!State.active) return;
            if (PlayerManager.Players.Count > 0 && PlayerManager.AlivePlayers.Count == 0) { wipeEnding = true; CancelEvent(true); return; }

            if (State.intro) { if (Time.time >= introEnds) SpawnCurrentRound(); return; }
            for (int i = active.Count - 1; i >= 0; i--) { AttackingFish enemy = active[i]; if (enemy == null || enemy.IsDeinitializing || enemy._hp.Value <= 0) active.RemoveAt(i); }
            if (State.boss)
            {
                // A destroyed or zero-hp boss ends the event even while minions remain;
                // CompleteBoss removes them.
                if (boss == null || boss.IsDeinitializing || boss._hp.Value <= 0) CompleteBoss();
                else
                {
                    // Keeping bossMaxHp at least the current hp keeps the HUD bar fraction at or
                    // below one if the boss heals past its planned maximum.
                    State.bossHp = boss._hp.Value; State.bossMaxHp = Mathf.Max(State.bossMaxHp, boss._hp.Value);
                    if (Time.time >= nextMinionFill) { nextMinionFill = Time.time + 1f; FillBossMinions(); }
                    // Boss thunder is triggered directly on the host, because State is changed in
                    // place here and ApplyState does not run. Clients see the raised thunderSignal
                    // in the next broadcast.
                    if (Time.time >= nextBossThunder) { nextBossThunder = Time.time + UnityEngine.Random.Range(4f, 8f); State.thunderSignal++; flashStarted = Time.unscaledTime; EventAudio.Begin(true, true); }
                    UpdateVariantCounts();
                }
                return;
            }
            FillRoundQueue(); UpdateVariantCounts();
            if (active.Count == 0 && pendingRoundEnemies == 0)
            {
                // A round ends only when nothing is alive and nothing is queued. The final round
                // completes the event.
                if (State.round < State.totalRounds) BeginNextRound(); else CompleteEvent();
            }
        }

        /// <summary>
        /// In normal rounds, alive includes enemies still queued, so the bar counts the whole
        /// round. In boss fights it counts only minions. The roster counts cover the three minion
        /// kinds and leave out the boss.
        /// </summary>
        void UpdateVariantCounts()
        {
            State.alive = active.Count + (State.boss ? 0 : pendingRoundEnemies);
            State.normalAlive = active.Count(x => x != null && FishmanItem.Kind(x) == FishmanKind.Fishman);
            State.bruteAlive = active.Count(x => x != null && FishmanItem.Kind(x) == FishmanKind.Brute);
            State.leaperAlive = active.Count(x => x != null && FishmanItem.Kind(x) == FishmanKind.Leaper);
        }

        void BeginNextRound()
        {
            // Changes State in place, so it starts the flash and audio itself; clients pick up the
            // raised signals. alive is refilled to total so the bar shows a full round during the
            // 2.4-second intro.
            State.round++; State.roundSignal++; State.thunderSignal++; State.intro = true; pendingRoundEnemies = 0; State.alive = State.total; introEnds = Time.time + 2.4f; flashStarted = Time.unscaledTime; EventAudio.Begin(State.boss, true);
            Status = "Wave " + State.wave + ", round " + State.round + " incoming!"; Broadcast();
        }

        /// <summary>
        /// A won revenge fight marks its record defeated so it cannot return. Otherwise the new
        /// boss name is recorded once, unless a record with that name already exists.
        /// </summary>
        void CompleteBoss()
        {
            world.completedBosses++;
            foreach (AttackingFish enemy in active) if (enemy != null && !enemy.IsDeinitializing) enemy.DestroyItem(0, 255);
            active.Clear();
            if (State.revenge && activeBossRecord != null) activeBossRecord.revengeDefeated = true;
            else if (!string.IsNullOrEmpty(activeBossBaseName) && world.bosses.All(x => x.name != activeBossBaseName)) world.bosses.Add(new BossRecord { name = activeBossBaseName, kind = (int)activeBossKind });
            CompleteEvent();
        }

        /// <summary>
        /// The guard keeps a second call from counting a wave twice. The next wave starts again at
        /// round 1.
        /// </summary>
        void CompleteEvent()
        {
            if (!State.active) return;
            world.completedWaves++; world.nextRound = 1;
            Status = State.boss ? "Boss " + State.bossNumber + " defeated! Wave " + world.completedWaves + " complete." : "Fishmen invasion defeated! Wave " + world.completedWaves + " complete.";
            ApplyState(new EventState { completed = world.completedWaves, roundSignal = State.roundSignal, thunderSignal = State.thunderSignal });
            active.Clear(); pendingRoundEnemies = 0; boss = null; Persist(); Broadcast();
        }

        /// <summary>
        /// With destroyBodies (a wipe) every spawned enemy is removed, corpses included. Otherwise
        /// only living tracked minions and a living boss go. The wave is not counted as completed.
        /// </summary>
        void CancelEvent(bool destroyBodies)
        {
            foreach (AttackingFish enemy in (destroyBodies ? spawned : active).ToArray())
                if (enemy != null && !enemy.IsDeinitializing) enemy.DestroyItem(0, 255);
            active.Clear(); pendingRoundEnemies = 0;
            if (boss != null && !boss.IsDeinitializing && boss._hp.Value > 0) boss.DestroyItem(0, 255);
            if (destroyBodies) spawned.Clear(); boss = null;
            Status = wipeEnding ? "The invasion ended when every player fell." : "Fishmen invasions disabled.";
            wipeEnding = false;
            ApplyState(new EventState { completed = world == null ? 0 : world.completedWaves, roundSignal = State.roundSignal, thunderSignal = State.thunderSignal });
            Persist(); Broadcast();
        }

        /// <summary>
        /// Shared by host and clients. A start, or a changed round or thunder signal while active,
        /// restarts the lightning timer and the event audio. An end stops the audio. Any other
        /// active state only updates boss music mode.
        /// </summary>
        void ApplyState(EventState next)
        {
            bool started = !State.active && next.active; bool ended = State.active && !next.active;
            bool freshEffect = next.active && (next.thunderSignal != State.thunderSignal || next.roundSignal != State.roundSignal);
            State = next;
            if (started || freshEffect) { flashStarted = Time.unscaledTime; EventAudio.Begin(next.boss, true); }
            if (ended) EventAudio.End(); else if (next.active) EventAudio.SetBoss(next.boss);
        }
        /// <summary>
        /// The host ignores incoming state because its own State is authoritative. Empty messages,
        /// JSON longer than 8192 characters, and states whose protocol is not 2 are dropped. Parse
        /// errors are logged as warnings.
        /// </summary>
        void ReceiveState(StateMessage message, Channel channel)
        {
            if (InstanceFinder.IsServerStarted || string.IsNullOrEmpty(message.json) || message.json.Length > 8192) return;
            try { EventState incoming = Codec.FromJson<EventState>(message.json); if (incoming != null && incoming.protocol == 2) ApplyState(incoming); }
            catch (Exception ex) { Logger.LogWarning("Rejected invasion state: " + ex.Message); }
        }
        /// <summary>
        /// The host writes its current settings, fish remaining until the next wave (never below
        /// zero) and the next round into State before serializing. Only a host with a registered
        /// manager sends.
        /// </summary>
        void Broadcast()
        {
            if (InstanceFinder.IsServerStarted)
            {
                State.eventsEnabled = EventsEnabled; State.musicEnabled = MusicEnabled; State.lightningEnabled = LightningEnabled; State.musicVolume = MusicVolume;
                State.fishRemaining = world == null ? 0 : Mathf.Max(0, Rules.CatchTarget(world.nextBaseGoal, FrequencyMultiplier) - world.catches);
                State.nextRound = world == null ? 1 : world.nextRound;
            }
            if (manager != null && InstanceFinder.IsServerStarted) manager.ServerManager.Broadcast(new StateMessage { json = Codec.ToJson(State) });
        }
        /// <summary>
        /// Writes to a .tmp file first and then swaps it in. An existing file is kept as .bak
        /// through File.Replace, so an interrupted write leaves the previous save readable.
        /// </summary>
        void Persist()
        {
            if (world == null || !InstanceFinder.IsServerStarted) return;
            try { string temp = savePath + ".tmp"; File.WriteAllText(temp, Codec.ToJson(save)); if (File.Exists(savePath)) File.Replace(temp, savePath, savePath + ".bak"); else File.Move(temp, savePath); }
            catch (Exception ex) { Logger.LogError("Could not save invasion progress: " + ex.Message); }
        }
        /// <summary>
        /// Seconds since the last flash signal. DrawAtmosphere turns this into the three lightning
        /// pulses.
        /// </summary>
        public float FlashAge => Time.unscaledTime - flashStarted;
        public void SaveNow() { Persist(); }
        /// <summary>
        /// Saves once more, releases the audio and removes this plugin's Harmony patches before
        /// clearing Instance.
        /// </summary>
        void OnDestroy() { Persist(); EventAudio.Destroy(); if (harmony != null) harmony.UnpatchSelf(); Instance = null; }

        /// <summary>
        /// One-pixel texture used as a solid button background.
        /// </summary>
        Texture2D Solid(Color color) { Texture2D t = new Texture2D(1,1); t.SetPixel(0,0,color); t.Apply(); return t; }
        /// <summary>
        /// Built once, on the first OnGUI call, because GUI.skin can only be read during OnGUI.
        /// </summary>
        void Styles()
        {
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label){ fontSize=26,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter}; titleStyle.normal.textColor=new Color(.28f,.92f,1f);
            headerStyle = new GUIStyle(GUI.skin.label){fontSize=16,fontStyle=FontStyle.Bold}; headerStyle.normal.textColor=new Color(1f,.68f,.18f);
            labelStyle = new GUIStyle(GUI.skin.label){fontSize=14}; labelStyle.normal.textColor=Color.white;
            buttonStyle = new GUIStyle(GUI.skin.button){fontSize=14,fontStyle=FontStyle.Bold};
            barStyle = new GUIStyle(GUI.skin.label){fontSize=16,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter}; barStyle.normal.textColor=Color.white;
            invasionButtonStyle = new GUIStyle(GUI.skin.button){fontSize=15,fontStyle=FontStyle.Bold};
            invasionButtonStyle.normal.background=Solid(new Color(.02f,.48f,.50f,.98f)); invasionButtonStyle.hover.background=Solid(new Color(.04f,.64f,.65f,.98f)); invasionButtonStyle.active.background=Solid(new Color(.01f,.36f,.39f,.98f));
            invasionButtonStyle.normal.textColor=new Color(1f,.86f,.12f); invasionButtonStyle.hover.textColor=new Color(1f,.94f,.28f); invasionButtonStyle.active.textColor=Color.yellow;
        }
        /// <summary>
        /// While the options window is open, only the modal window is drawn and the HUD and pause
        /// button are skipped. Its rect is centered on first open, at most 720 by 705 and at least
        /// 20 pixels inside each screen edge.
        /// </summary>
        void OnGUI()
        {
            float guiStarted = Time.realtimeSinceStartup;
            Styles();
            if (optionsOpen)
            {
                if (optionsRect.width < 1f) optionsRect = new Rect((Screen.width-Mathf.Min(720,Screen.width-40))/2f,(Screen.height-Mathf.Min(705,Screen.height-40))/2f,Mathf.Min(720,Screen.width-40),Mathf.Min(705,Screen.height-40));
                GUI.depth = -30000; optionsRect = GUI.ModalWindow(765421, optionsRect, DrawOptionsWindow, "", GUI.skin.window); RecordGuiTiming(guiStarted); return;
            }
            DrawAtmosphere(); DrawEventMeter(); DrawPauseButton();
        }
        /// <summary>
        /// Counts only Repaint passes. A pass of 8 ms or more logs a warning, at most once every 10
        /// seconds.
        /// </summary>
        void RecordGuiTiming(float started)
        {
            if (Event.current.type != EventType.Repaint) return;
            float milliseconds = (Time.realtimeSinceStartup - started) * 1000f;
            if (milliseconds >= 8f && Time.unscaledTime >= nextGuiTimingLog)
            {
                nextGuiTimingLog = Time.unscaledTime + 10f;
                Logger.LogWarning("Fishmen options GUI repaint took " + milliseconds.ToString("0.0") + " ms. This diagnostic is throttled to once per 10 seconds.");
            }
        }
        /// <summary>
        /// Dims the screen during an event and overlays the lightning pulses, then restores GUI
        /// color and depth for the rest of OnGUI.
        /// </summary>
        void DrawAtmosphere()
        {
            if (!State.active) return;
            Color old = GUI.color; GUI.depth = 900;
            GUI.color = new Color(.025f, .045f, .075f, .13f); GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height), Texture2D.whiteTexture);
            if (EffectiveLightningEnabled)
            {
                // Three fading lightning pulses after each flash signal.
                float age = FlashAge;
                float alpha = 0f;
                // Each pulse fades linearly from its peak. Example: an age of 0.09 seconds is
                // halfway through the first pulse, giving alpha 0.39.
                if (age >= 0f && age < .18f) alpha = .78f * (1f - age / .18f);
                else if (age > .38f && age < .55f) alpha = .48f * (1f - (age - .38f) / .17f);
                else if (age > .78f && age < .96f) alpha = .30f * (1f - (age - .78f) / .18f);
                if (alpha > 0f) { GUI.color = new Color(.82f,.92f,1f,alpha); GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height), Texture2D.whiteTexture); }
            }
            GUI.color = old; GUI.depth = 0;
        }
        /// <summary>
        /// Draws the wave title, minion rosters, and one segment per enemy in the round's total (at
        /// least one), lit up to the alive count. Boss events add a health bar.
        /// </summary>
        void DrawEventMeter()
        {
            if (!State.active) return;
            float width = Mathf.Min(720, Screen.width-80), left = (Screen.width-width)/2f, top = 24;
            GUI.Box(new Rect(left-8,top-6,width+16,State.boss?150:106), GUIContent.none);
            GUI.Label(new Rect(left,top,width,24), "FISHMEN INVASION  •  WAVE " + State.wave + "  •  ROUND " + State.round + " / " + State.totalRounds + "  •  " + State.completed + " COMPLETED", barStyle);
            DrawRoster(left + width/2 - 145, top + 25, FishmanKind.Fishman, State.normalAlive);
            DrawRoster(left + width/2 - 35, top + 25, FishmanKind.Brute, State.bruteAlive);
            DrawRoster(left + width/2 + 75, top + 25, FishmanKind.Leaper, State.leaperAlive);
            int segments = Mathf.Max(1, State.total);
            int alive = Mathf.Clamp(State.alive, 0, segments);
            float gap = 3f;
            // Example: a 720-wide bar with 10 segments and 3-pixel gaps gives (720 - 27) / 10 =
            // 69.3 pixels per segment.
            float segWidth = (width - gap * (segments - 1)) / segments;
            for (int i = 0; i < segments; i++)
            {
                Color old = GUI.color;
                GUI.color = i < alive ? new Color(.08f,.78f,.87f) : new Color(.16f,.19f,.22f);
                GUI.DrawTexture(new Rect(left + i*(segWidth+gap), top + 66, segWidth, 20), Texture2D.whiteTexture);
                GUI.color = old;
            }
            GUI.Label(new Rect(left,top+64,width,24), State.intro ? "INCOMING..." : alive + " / " + segments + " FISHMEN REMAINING", barStyle);
            if (State.boss)
            {
                // A zero or negative max hp draws an empty bar instead of dividing by zero.
                // Revenge bosses get a red bar.
                float hp = State.bossMaxHp<=0?0:Mathf.Clamp01(State.bossHp/(float)State.bossMaxHp);
                Color old=GUI.color; GUI.color = State.revenge ? new Color(.95f,.05f,.04f) : new Color(.78f,.18f,.62f);
                GUI.DrawTexture(new Rect(left,top+108,width*hp,24), Texture2D.whiteTexture); GUI.color = new Color(.12f,.08f,.13f);
                GUI.DrawTexture(new Rect(left+width*hp,top+108,width*(1-hp),24), Texture2D.whiteTexture); GUI.color=old;
                // bossKind comes over the network, so it is clamped into the boss kinds before the
                // icon lookup. A missing icon is simply skipped.
                FishmanKind icon = (FishmanKind)Mathf.Clamp(State.bossKind,(int)FishmanKind.Deepjaw,(int)FishmanKind.PufferTitan); Texture2D iconTexture;
                if (Assets.Icons.TryGetValue(icon, out iconTexture)) GUI.DrawTexture(new Rect(left+92,top+104,34,34), iconTexture, ScaleMode.ScaleToFit, true);
                GUI.Label(new Rect(left+8,top+107,82,26), "BOSS " + State.bossNumber, barStyle);
                GUI.Label(new Rect(left,top+107,width,26), State.bossName + "  •  " + State.bossHp + " / " + State.bossMaxHp, barStyle);
            }
        }
        /// <summary>
        /// Draws a kind's icon when one is loaded and its count as "x" plus the number.
        /// </summary>
        void DrawRoster(float x, float y, FishmanKind kind, int count)
        {
            Texture2D icon; if (Assets.Icons.TryGetValue(kind, out icon)) GUI.DrawTexture(new Rect(x,y,28,28), icon, ScaleMode.ScaleToFit, true);
            GUI.Label(new Rect(x+30,y+2,72,24), "x" + count, barStyle);
        }

        /// <summary>
        /// The button appears only on the game's pause screen and hides while the options window is
        /// open.
        /// </summary>
        void DrawPauseButton()
        {
            if (!PauseManager.IsPaused || optionsOpen) return;
            float w=330; GUI.depth=-20000;
            if (GUI.Button(new Rect((Screen.width-w)/2f,72,w,42),"FISHMEN INVASION OPTIONS",invasionButtonStyle)) OpenOptions();
        }

        public bool OptionsOpen => optionsOpen;
        public void CloseOptions() { optionsOpen=false; SetVanillaPauseVisible(true); }
        void OpenOptions() { optionsOpen=true; optionsScroll=Vector2.zero; LoadDrafts(); SetVanillaPauseVisible(false); }
        /// <summary>
        /// Reads PauseManager's private screen fields through reflection. Hiding shows neither
        /// screen. Restoring shows the main pause screen in game, or the options screen when in the
        /// main menu. Any failure only logs a warning.
        /// </summary>
        void SetVanillaPauseVisible(bool visible)
        {
            try
            {
                PauseManager manager = UnityEngine.Object.FindAnyObjectByType<PauseManager>(); if (manager == null) return;
                GameObject main = (GameObject)AccessTools.Field(typeof(PauseManager), "_mainScreen").GetValue(manager);
                GameObject options = (GameObject)AccessTools.Field(typeof(PauseManager), "_optionsScreen").GetValue(manager);
                if (main != null) main.SetActive(visible && !MainMenuManager.IsInMenu);
                if (options != null) options.SetActive(visible && MainMenuManager.IsInMenu);
            }
            catch (Exception ex) { Logger.LogWarning("Could not toggle the background pause menu: " + ex.Message); }
        }
        void LoadDrafts() { amountDraft=AmountMultiplier; healthDraft=HealthMultiplier; attackDraft=AttackMultiplier; frequencyDraft=FrequencyMultiplier; musicVolumeDraft=MusicVolume; draftsLoaded=true; }
        /// <summary>
        /// Returns the slider value, or 1.0 when DEFAULT is pressed; the caller stores the result
        /// back into its draft.
        /// </summary>
        float SliderRow(float x,float y,float width,string name,float value,float min,float max)
        {
            GUI.Label(new Rect(x,y,245,24),name+":  "+value.ToString("0.00")+"x",labelStyle); value=GUI.HorizontalSlider(new Rect(x+235,y+6,width-355,20),value,min,max);
            if (GUI.Button(new Rect(x+width-108,y-4,108,30),"DEFAULT",buttonStyle)) value=1f; return value;
        }
        /// <summary>
        /// Shows the volume as a whole percent. DEFAULT returns 0.7, the same default as the config
        /// entry.
        /// </summary>
        float VolumeRow(float x,float y,float width,float value)
        {
            int percent=Mathf.RoundToInt(value*100f);
            GUI.Label(new Rect(x,y,245,24),"Event music volume:  "+percent+"%",labelStyle);
            value=GUI.HorizontalSlider(new Rect(x+235,y+6,width-355,20),value,0f,1f);
            if (GUI.Button(new Rect(x+width-108,y-4,108,30),"DEFAULT",buttonStyle)) value=.7f;
            return value;
        }
        /// <summary>
        /// Non-hosts see every control disabled through GUI.enabled. Their toggles mirror the
        /// host's broadcast values instead of their own config. The action buttons also check host
        /// before acting.
        /// </summary>
        void DrawOptionsWindow(int id)
        {
            if (!draftsLoaded) LoadDrafts();
            float width=optionsRect.width;
            Color prior=GUI.color; GUI.color=new Color(.025f,.075f,.10f,.985f); GUI.DrawTexture(new Rect(0,0,optionsRect.width,optionsRect.height),Texture2D.whiteTexture); GUI.color=prior;
            GUI.Label(new Rect(20,18,width-40,38),"FISHMEN INVASION OPTIONS",titleStyle);
            if (GUI.Button(new Rect(width-48,14,34,30),"X",buttonStyle)) { CloseOptions(); return; }
            optionsScroll=GUI.BeginScrollView(new Rect(0,58,width,optionsRect.height-72),optionsScroll,new Rect(0,0,width-20,930));
            GUI.Label(new Rect(28,10,width-56,44),"Only the host can change invasion gameplay, lightning, music, and volume settings for the lobby.",labelStyle);
            bool host = InstanceFinder.IsServerStarted; bool oldEnabled=GUI.enabled; GUI.enabled=host;
            // On the host a toggle writes through SetToggle only when the clicked value differs
            // from the config.
            bool eventSetting=host ? EventsEnabled : State.eventsEnabled; bool eventValue = GUI.Toggle(new Rect(35,118,310,28),eventSetting," Enable Fishmen invasions"); if (host && eventValue!=EventsEnabled) SetToggle("events",eventValue);
            bool lightningSetting=host ? LightningEnabled : State.lightningEnabled; bool lightningValue = GUI.Toggle(new Rect(365,118,160,28),lightningSetting," Lightning flashes"); if (host && lightningValue!=LightningEnabled) SetToggle("lightning",lightningValue);
            bool musicSetting=host ? MusicEnabled : State.musicEnabled; bool musicValue = GUI.Toggle(new Rect(535,118,145,28),musicSetting," Event music"); if (host && musicValue!=MusicEnabled) SetToggle("music",musicValue);
            GUI.Label(new Rect(30,158,width-60,28),"HOST INVASION SETTINGS",headerStyle);
            amountDraft=SliderRow(35,195,width-70,"Fishmen amount per round",amountDraft,.5f,3f);
            healthDraft=SliderRow(35,245,width-70,"Fishmen health",healthDraft,.5f,3f);
            attackDraft=SliderRow(35,295,width-70,"Fishmen attack",attackDraft,.25f,2f);
            frequencyDraft=SliderRow(35,345,width-70,"Invasion frequency",frequencyDraft,.5f,3f);
            musicVolumeDraft=VolumeRow(35,395,width-70,musicVolumeDraft);
            // Volume is applied live on the host as the slider moves. The other sliders wait for
            // the apply button.
            if (host && Mathf.Abs(MusicVolume-musicVolumeDraft)>.0001f) SetMusicVolume(musicVolumeDraft);
            if (GUI.Button(new Rect(35,445,width-70,42),host ? "APPLY AND SAVE HOST SETTINGS" : "HOST CONTROLS ALL EVENT SETTINGS",buttonStyle) && host) SaveOptions(amountDraft,healthDraft,attackDraft,frequencyDraft,musicVolumeDraft);
            if (GUI.Button(new Rect(35,497,width-70,42),State.active?"INVASION ALREADY ACTIVE":"FORCE START WAVE",buttonStyle) && host && !State.active) ForceStartEvent();
            if (GUI.Button(new Rect(35,549,width-70,42),State.active?"INVASION ALREADY ACTIVE":"FORCE RANDOM BOSS EVENT",buttonStyle) && host && !State.active) ForceStartBossEvent();
            GUI.enabled=oldEnabled;
            GUI.Label(new Rect(35,604,width-70,54),host ? Status : "These values are controlled by the host and synchronized to every player.",labelStyle);
            DrawProgressControls(host,width,oldEnabled);
            // Only the title strip, without the close button, drags the window.
            GUI.EndScrollView(); GUI.DragWindow(new Rect(0,0,width-55,58));
        }
        /// <summary>
        /// During an event it reports the current wave and round. Otherwise it reports the next
        /// ones from the broadcast completed and next-round values, with manual progress buttons
        /// and an end-event button.
        /// </summary>
        void DrawProgressControls(bool host,float width,bool oldEnabled)
        {
            int wave=State.active?State.wave:State.completed+1; int round=State.active?State.round:State.nextRound;
            // Waves until the next boss: (10 - wave % 10) % 10. Example: wave 7, round 2, three
            // rounds per wave gives 3 waves (7, 8, 9), 9 rounds, minus the round-1 already played,
            // so 8. Wave 10, or a boss event in progress, gives 0.
            int waves=State.active&&State.boss?0:(10-wave%10)%10; int normal=0; for(int i=wave;i<wave+waves;i++)normal+=Rules.Rounds(i); if(waves>0)normal=Mathf.Max(0,normal-round+1);
            GUI.Label(new Rect(35,680,width-70,25),"INVASION PROGRESS",headerStyle);
            GUI.Label(new Rect(35,707,width-70,25),(State.active?"Current":"Next")+" wave "+wave+", round "+round+" / "+(State.active?State.totalRounds:Rules.Rounds(wave))+(State.active?"  •  Event active":"  •  "+State.fishRemaining+" fish until next wave"),labelStyle);
            GUI.Label(new Rect(35,735,width-70,25),waves==0?(State.active?"Boss event active":"Next wave is a boss event"):"Boss in "+waves+" wave(s), about "+normal+" normal round(s)",labelStyle);
            // Progress edits are allowed only for the host between events. Ending an event is
            // allowed only for the host while one is active.
            GUI.enabled=host && !State.active; float w=(width-88)/4f;
            if(GUI.Button(new Rect(35,770,w,34),"WAVE -",buttonStyle)) AdjustProgress(-1,0);
            if(GUI.Button(new Rect(41+w,770,w,34),"WAVE +",buttonStyle)) AdjustProgress(1,0);
            if(GUI.Button(new Rect(47+w*2,770,w,34),"ROUND -",buttonStyle)) AdjustProgress(0,-1);
            if(GUI.Button(new Rect(53+w*3,770,w,34),"ROUND +",buttonStyle)) AdjustProgress(0,1);
            if(GUI.Button(new Rect(35,813,width-70,34),"RESET WAVES AND ROUNDS TO ZERO",buttonStyle)) AdjustProgress(0,0,true);
            GUI.enabled=host && State.active; if(GUI.Button(new Rect(35,864,width-70,40),"END EVENT / KILL ALL LIVING FISHMEN",buttonStyle)) EndActiveEvent(); GUI.enabled=oldEnabled;
        }
    }

}
