/*
 * Runs server-side fish enemies and the event's shared audio. FishmanBrain makes a living creature
 * lunge at the nearest living player on a timer. Once a second it checks whether the creature is
 * stuck and, if so, moves it to a new spawn point; after death it sleeps and later removes the
 * body. FishmanBossDeathEffect watches a creature's hp and plays one explosion when it hits zero.
 * EventAudio is static state: Load fills the clips, Begin, SetBoss and End set flags, and Tick
 * fades and switches the music every frame.
 */
using System.Collections.Generic;
using FishNet;
using FishNet.Object;
using UnityEngine;

namespace FishmenInvasionMod
{
    public sealed class FishmanBrain : MonoBehaviour
    {
        /// <summary>
        /// Set through Configure after Awake. Configure also replaces the spawn point and last
        /// position that Awake took from the transform.
        /// </summary>
        public FishmanKind kind;
        public float size = 1f;
        public bool revenge;
        private AttackingFish creature;
        private Rigidbody rig;
        private Vector3 last;
        private Vector3 spawnPoint;
        /// <summary>
        /// Time of the next lunge; Configure sets it 0.15 s out, so a new spawn pauses briefly
        /// before its first jump.
        /// </summary>
        private float nextAttack;
        private float nextCheck;
        /// <summary>
        /// This and noProgressFor go up by one per once-a-second check, so they count seconds.
        /// </summary>
        private float stillFor;
        private float noProgressFor;
        /// <summary>
        /// Starts at MaxValue so the first check always counts as progress.
        /// </summary>
        private float lastTargetDistance = float.MaxValue;
        /// <summary>
        /// -1 means not dead yet; set once on the first dead tick.
        /// </summary>
        private float deadSince = -1f;
        public int wave = 1;

        private void Awake()
        {
            creature = GetComponent<AttackingFish>();
            rig = GetComponent<Rigidbody>();
            last = spawnPoint = transform.position;
            // Unity's default angular velocity cap is below the Brute's spin of 10, so it is
            // raised here.
            if (rig != null) rig.maxAngularVelocity = 18f;
        }

        public void Configure(FishmanKind value, float scale, bool isRevenge, Vector3 spawn, int waveNumber)
        {
            kind = value;
            size = scale;
            revenge = isRevenge;
            wave = waveNumber;
            spawnPoint = spawn;
            last = spawn;
            nextAttack = Time.time + 0.15f;
        }

        private void FixedUpdate()
        {
            // Only the server simulates, and only when both components exist.
            if (!InstanceFinder.IsServerStarted || creature == null || rig == null) return;
            if (creature._hp.Value <= 0)
            {
                if (deadSince < 0f) deadSince = Time.time;
                // Kinds ordered at or after PufferTitan in the enum are removed 1.15 s after death
                // instead of staying as bodies.
                if (kind >= FishmanKind.PufferTitan && Time.time - deadSince > 1.15f)
                {
                    if (!creature.IsDeinitializing) creature.DestroyItem(0, 255);
                    return;
                }
                // After 4 s, a free body moving slower than 0.5 units/s (squared 0.25) is put to
                // sleep.
                if (Time.time - deadSince > 4f && !creature.IsInInventory && !creature.HasPlayerHolder && rig.linearVelocity.sqrMagnitude < 0.25f) rig.Sleep();
                if (Time.time - deadSince > 180f && !creature.IsInInventory && !creature.HasPlayerHolder) creature.DestroyItem(0, 255);
                return;
            }

            Player target = PlayerManager.GetNearestAlivePlayer(rig.worldCenterOfMass);
            if (Time.time >= nextAttack && target != null)
            {
                // The rest time is divided by the wave's aggression. For example, a Leaper rolling
                // 0.40 at aggression 2 lunges again in 0.2 s.
                float rest = kind == FishmanKind.Leaper ? Random.Range(0.28f, 0.48f) : kind == FishmanKind.Brute ? Random.Range(0.40f, 0.65f) : kind == FishmanKind.PufferTitan ? Random.Range(0.65f, 0.95f) : Random.Range(0.42f, 0.68f);
                nextAttack = Time.time + rest / Rules.Aggression(wave);
                Vector3 flat = target.Transform.position - rig.worldCenterOfMass;
                flat.y = 0f;
                // Below about 0.32 units of horizontal distance (squared 0.1) there is no usable
                // direction, so no lunge is made.
                if (flat.sqrMagnitude > 0.1f)
                {
                    flat.Normalize();
                    float kindMultiplier = kind == FishmanKind.Brute ? 0.82f : kind == FishmanKind.Leaper ? 1.15f : kind == FishmanKind.PufferTitan ? 0.78f : 1f;
                    float speed = Rules.SpeedForSize(size) * kindMultiplier * (revenge ? 1.20f : 1f) * Rules.Aggression(wave);
                    float planar = kind == FishmanKind.Brute ? 11.0f : kind == FishmanKind.Leaper ? 10.5f : kind == FishmanKind.PufferTitan ? 8.0f : 10.0f;
                    float vertical = kind == FishmanKind.Leaper ? 14.0f : kind == FishmanKind.Brute ? 4.5f : kind == FishmanKind.PufferTitan ? 5.5f : 8.0f;
                    // Max keeps any larger upward speed the body already has. With speed 1, a
                    // default kind gets 10 units/s horizontally and 8 upward.
                    rig.linearVelocity = new Vector3(flat.x * planar * speed, Mathf.Max(rig.linearVelocity.y, vertical * speed), flat.z * planar * speed);
                    // Spins about the axis crossing up and the heading, so the Brute tumbles
                    // toward the target.
                    if (kind == FishmanKind.Brute) rig.angularVelocity = Vector3.Cross(Vector3.up, flat) * 10f;
                    else if (kind == FishmanKind.Leaper) rig.angularVelocity = new Vector3(Random.Range(-3f, 3f), Random.Range(-5f, 5f), Random.Range(-3f, 3f));
                    else rig.angularVelocity = new Vector3(flat.z * 7f, Random.Range(-8f, 8f), -flat.x * 7f);
                }
            }

            if (Time.time >= nextCheck)
            {
                // The checks below run once per second, not every physics step.
                nextCheck = Time.time + 1f;
                float moved = Vector3.Distance(transform.position, last);
                // Moving less than 0.30 units in a second counts as one more still second; any
                // larger move resets the count.
                stillFor = moved < 0.30f ? stillFor + 1f : 0f;
                last = transform.position;
                float distance = target == null ? 0f : Vector3.Distance(rig.worldCenterOfMass, target.Transform.position);
                if (target != null && distance > 4.0f)
                {
                    // Counts as progress only if the distance shrank by at least 0.45. Going from
                    // 10 to 9.7 counts as no progress, since 9.7 > 9.55.
                    noProgressFor = distance > lastTargetDistance - 0.45f ? noProgressFor + 1f : 0f;
                    lastTargetDistance = distance;
                }
                else { noProgressFor = 0f; lastTargetDistance = distance; }
                // Uses the transform's height, 7 units below the water surface.
                bool belowMap = transform.position.y < WaterManager.WaterHeight - 7f;
                // The probe radius scales with size clamped to 0.5–1.5, so it ranges from 0.09 to
                // 0.27.
                bool inside = Physics.CheckSphere(rig.worldCenterOfMass, 0.18f * Mathf.Clamp(size, 0.5f, 1.5f), GameInfo.LevelLayer, QueryTriggerInteraction.Ignore);
                // Recovers after 4 still seconds or 6 seconds without progress. The reason text
                // picks the first cause that holds.
                if (belowMap || inside || stillFor >= 4f || noProgressFor >= 6f)
                    Recover(belowMap ? "under map" : inside ? "inside terrain" : "unable to reach a player");
            }
        }

        private void Recover(string reason)
        {
            // Without a spawn position nothing is reset, so the same condition tries again at the
            // next check.
            if (Plugin.Instance == null || !Plugin.Instance.TryGetEnemySpawnPosition(out Vector3 fresh)) return;
            spawnPoint = fresh;
            transform.position = fresh;
            // The transform and the rigidbody are both set, so the two agree at once.
            rig.position = fresh;
            Vector3 push = Plugin.DirectionToPlayer(fresh);
            push.y = 0f;
            // Falls back to forward when the player direction is zero or straight up or down.
            if (push.sqrMagnitude < 0.01f) push = Vector3.forward;
            rig.linearVelocity = push.normalized * 10f + Vector3.up * 7f;
            rig.angularVelocity = Vector3.zero;
            // Counters are cleared so the new spot is judged fresh; MaxValue makes the next
            // distance check count as progress.
            stillFor = noProgressFor = 0f; lastTargetDistance = float.MaxValue; last = fresh;
            Plugin.Log("Recovered a stuck " + kind + " (" + reason + ") at a clear waterline spawn.");
        }
    }

    /// <summary>
    /// Update polls hp each frame, and the played flag makes the effect run once per component.
    /// </summary>
    public sealed class FishmanBossDeathEffect : MonoBehaviour
    {
        private Creature creature;
        private Rigidbody rig;
        private bool played;

        private void Awake() { creature = GetComponent<Creature>(); rig = GetComponent<Rigidbody>(); }

        private void Update()
        {
            if (played || creature == null || creature._hp.Value > 0) return;
            played = true;
            BossManager.BossExplosion(rig == null ? transform.position : rig.worldCenterOfMass, false);
            // Only renderers and colliders under this child are turned off; the root object and
            // its rigidbody stay.
            Transform model = transform.Find("FishmanModel");
            if (model != null)
            {
                foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                foreach (Collider collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            }
            Plugin.Log("Played the vanilla BossDeath explosion for " + FishmanItem.Name(creature) + ".");
        }
    }

    public static class EventAudio
    {
        private static AudioClip music;
        private static AudioClip bossMusic;
        private static AudioClip thunder;
        private static AudioSource musicSource;
        private static AudioSource fxSource;
        private static bool loading;
        private static bool eventActive;
        private static bool bossActive;
        private static bool pendingThunder;

        public static System.Collections.IEnumerator Load()
        {
            // Stops overlapping loads and reloads once the music clip exists.
            if (loading || music != null) yield break;
            loading = true;
            string folder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Each Find prefers the file next to the mod assembly, then falls back to an assets
            // subfolder.
            yield return LoadOne(Find(folder, "fishmen-event-music.mp3", "FishmenInvasionEventMusic.mp3"), c => music = c);
            yield return LoadOne(Find(folder, "fishmen-boss-music.mp3", "FishmanInvasionBossFightMusic.mp3"), c => bossMusic = c);
            yield return LoadOne(Find(folder, "fishmen-event-start.mp3", "Thunderclapeventstartsound.mp3"), c => thunder = c);
            loading = false;
        }

        private static string Find(string folder, string packaged, string original)
        {
            string packagedPath = System.IO.Path.Combine(folder, packaged);
            return System.IO.File.Exists(packagedPath) ? packagedPath : System.IO.Path.Combine(folder, "assets", original);
        }

        private static System.Collections.IEnumerator LoadOne(string path, System.Action<AudioClip> assign)
        {
            if (!System.IO.File.Exists(path)) { Plugin.Log("Missing audio file: " + path); yield break; }
            // UnityWebRequest needs a URI, so the file path is turned into a file URI.
            using (UnityEngine.Networking.UnityWebRequest request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(new System.Uri(path).AbsoluteUri, AudioType.MPEG))
            {
                yield return request.SendWebRequest();
                // On failure the clip stays null; later callers see null and skip it.
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success) { Plugin.Log("Audio load failed: " + request.error); yield break; }
                assign(UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request));
            }
        }

        private static void Ensure()
        {
            if (musicSource != null) return;
            GameObject audioHost = new GameObject("Fishmen Invasion audio");
            UnityEngine.Object.DontDestroyOnLoad(audioHost);
            musicSource = audioHost.AddComponent<AudioSource>();
            // Music starts silent so Tick can fade it in.
            musicSource.loop = true; musicSource.playOnAwake = false; musicSource.spatialBlend = 0f; musicSource.volume = 0f;
            fxSource = audioHost.AddComponent<AudioSource>();
            fxSource.playOnAwake = false; fxSource.spatialBlend = 0f;
        }

        public static void Begin(bool boss, bool playThunder)
        {
            Ensure();
            eventActive = true;
            SetBoss(boss);
            // If thunder is asked for before its clip has loaded, Tick plays it once the clip
            // arrives.
            pendingThunder = playThunder && thunder == null;
            if (playThunder && thunder != null) fxSource.PlayOneShot(thunder, 0.58f);
            PlayCorrectClip();
        }

        public static void SetBoss(bool boss)
        {
            // Repeated calls with the same value do nothing, so the track does not restart.
            if (bossActive == boss) return;
            bossActive = boss;
            if (eventActive) PlayCorrectClip();
        }

        private static void PlayCorrectClip()
        {
            Ensure();
            // Boss music is used only if it loaded; otherwise the normal track plays.
            AudioClip next = bossActive && bossMusic != null ? bossMusic : music;
            // A different clip restarts playback; the same clip that has stopped is started again.
            if (next != null && musicSource.clip != next)
            {
                musicSource.Stop(); musicSource.clip = next; musicSource.Play();
            }
            else if (next != null && !musicSource.isPlaying)
            {
                musicSource.clip = next; musicSource.Play();
            }
        }

        /// <summary>
        /// Only clears the flag; Tick fades the music out and then stops it.
        /// </summary>
        public static void End() => eventActive = false;

        public static void SetMusicVolume(float volume)
        {
            Ensure();
            // Music volume is capped at 0.42 times the clamped setting.
            if (eventActive) musicSource.volume = 0.42f * Mathf.Clamp01(volume);
        }

        public static void Tick(bool allowMusic, float volume)
        {
            Ensure();
            if (pendingThunder && thunder != null) { pendingThunder = false; fxSource.PlayOneShot(thunder, 0.58f); }
            float target = eventActive && allowMusic ? 0.42f * Mathf.Clamp01(volume) : 0f;
            // Unscaled time keeps the fade going while the game is paused. Fading in 0 to 0.42
            // takes about 2.3 s at 0.18 per second; fading out takes about 3.8 s at 0.11.
            musicSource.volume = Mathf.MoveTowards(musicSource.volume, target, Time.unscaledDeltaTime * (target > musicSource.volume ? 0.18f : 0.11f));
            if (!eventActive && musicSource.volume <= 0.001f && musicSource.isPlaying) musicSource.Stop();
            else if (eventActive && allowMusic) PlayCorrectClip();
        }

        public static void Destroy()
        {
            // The host object holds both sources, so destroying it removes both; Ensure rebuilds
            // them on the next call.
            if (musicSource != null) UnityEngine.Object.Destroy(musicSource.gameObject);
            musicSource = null; fxSource = null; music = null; bossMusic = null; thunder = null;
        }
    }
}
