/*
 * Binds every Guardian tuning setting, registers a custom core item, two crafted weapons and a
 * boss character template, then runs the Guardian's life cycle from Update. On the authoritative
 * side, TickWorldSpawn runs about once a second and either restores a corpse, spawns a live
 * Guardian (fresh or resumed from a stored encounter), or waits. SpawnAt loads the asset and
 * spawns through the SideLoader template, then OnSpawned and FinishSpawn attach a GuardianBoss
 * once the character has initialized; other clients attach a replica in FinishReplica instead. The
 * shared fields busy, loading, generation, pendingUID and spawnDeadline coordinate these
 * coroutines: Despawn bumps generation and clears the pending fields so any spawn in flight
 * abandons itself, and Update abandons a spawn that runs past its deadline. Scene changes and
 * OnDestroy tear everything down and unhook every event this class subscribes to.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Configuration;
using SideLoader;
using HarmonyLib;

namespace LeylineGuardian
{
    /// <summary>
    /// BepInEx loads this plugin only when SideLoader is present, because the dependency is
    /// declared hard.
    /// </summary>
    [BepInPlugin("local.val.leylineguardian", "Leyline Guardian", "1.0.0")]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; static helpers such as WeaponSound check it and
        /// do nothing once it is null.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Loaded by whichever of SpawnAt or FinishReplica needs it first, then reused for every
        /// later Guardian; disposed in OnDestroy.
        /// </summary>
        internal GuardianAsset Asset;
        /// <summary>
        /// Registered once by RegisterBossTemplate; health, protection, barrier and resistances are
        /// copied onto it from config before each spawn.
        /// </summary>
        SL_Character template;
        /// <summary>
        /// Live boss component, authoritative or replica; null when no Guardian exists, and every
        /// spawn path here stops while it is set.
        /// </summary>
        internal GuardianBoss Boss;
        /// <summary>
        /// Character returned by SideLoader before a boss component is attached, kept so Despawn
        /// can still destroy a half-initialized Guardian.
        /// </summary>
        Character spawning;
        /// <summary>
        /// busy runs from the start of SpawnAt until FinishSpawn completes or Despawn runs; loading
        /// is true only while an asset loader runs, so a second load waits instead of starting.
        /// </summary>
        bool busy, loading;
        GuardianNetwork network;
        /// <summary>
        /// Incremented by each Despawn; a SpawnAt that finds a different value after its loading
        /// yields knows it was cancelled.
        /// </summary>
        int generation;
        /// <summary>
        /// Unique UID given to the character being spawned; OnSpawned and FinishSpawn compare
        /// against it to ignore any other character.
        /// </summary>
        string pendingUID;
        /// <summary>
        /// Realtime after which Update abandons a busy spawn, zero meaning no deadline; SpawnAt
        /// allows 90 seconds for asset loading, then 25 seconds after the spawn call.
        /// </summary>
        float spawnDeadline;

        /// <summary>
        /// Health, protection, barrier and resistance values are copied into the template only at
        /// spawn time, so editing them affects the next Guardian rather than the current one.
        /// </summary>
        internal ConfigEntry<float> Health, Protection, PhysicalDamage, EtherealDamage, Impact,
            BarragePhysical, BarrageEthereal, BarrageImpact, BarrageHitInterval,
            RupturePhysical, RuptureEthereal, RuptureImpact, RuptureCooldown,
            ChargePhysical, ChargeEthereal, ChargeImpact, ChargeCooldown,
            BeamEthereal, BeamImpact, BeamCooldown, WalkSpeed,
            SoundVolume, GuardianVolume, StepVolume,
            HumVolume;
        internal ConfigEntry<bool> SoundEnabled;
        /// <summary>
        /// BepInEx clamps each entry into its AcceptableValueRange, so for example the hit interval
        /// cannot go below 0.05 seconds.
        /// </summary>
        private void BindBarrage()
        {
            BarragePhysical = Config.Bind("Barrage", "PhysicalDamage", 6f,
                new ConfigDescription("Physical damage per accepted rock hit, outbound and return.",
                    new AcceptableValueRange<float>(0f, 100f)));
            BarrageEthereal = Config.Bind("Barrage", "EtherealDamage", 8f,
                new ConfigDescription("Ethereal damage per accepted rock hit, outbound and return.",
                    new AcceptableValueRange<float>(0f, 100f)));
            BarrageImpact = Config.Bind("Barrage", "Impact", 12f,
                new ConfigDescription("Native stability impact per accepted rock hit.",
                    new AcceptableValueRange<float>(0f, 100f)));
            BarrageHitInterval = Config.Bind("Barrage", "HitInterval", 0.18f,
                new ConfigDescription("Minimum seconds between damaging rocks in each pass; prevents simultaneous recall hits stacking unfairly.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
        }
        /// <summary>
        /// Only the cooldown has a range (10 to 60 seconds); the three damage entries accept any
        /// float from the config file.
        /// </summary>
        private void BindCharge()
        {
            ChargePhysical = Config.Bind("Charge", "PhysicalDamage", 20f);
            ChargeEthereal = Config.Bind("Charge", "EtherealDamage", 12f);
            ChargeImpact = Config.Bind("Charge", "Impact", 55f);
            ChargeCooldown = Config.Bind("Charge", "Cooldown", 20f,
                new ConfigDescription("Seconds between autonomous charges.",
                    new AcceptableValueRange<float>(10f, 60f)));
        }
        private void BindBeam()
        {
            BeamEthereal = Config.Bind("CoreBeam", "EtherealDamage", 18f,
                new ConfigDescription("Ethereal damage per pulse; four pulses, 72 total before defenses.",
                    new AcceptableValueRange<float>(0f, 100f)));
            BeamImpact = Config.Bind("CoreBeam", "Impact", 18f,
                new ConfigDescription("Native stability impact per beam pulse.",
                    new AcceptableValueRange<float>(0f, 100f)));
            BeamCooldown = Config.Bind("CoreBeam", "Cooldown", 26f,
                new ConfigDescription("Seconds between autonomous chest beams.",
                    new AcceptableValueRange<float>(12f, 90f)));
        }
        private void BindAI()
        {
            WalkSpeed = Config.Bind("AI", "WalkSpeed", 1.65f,
                new ConfigDescription("Ground movement speed in metres per second; gait follows actual movement.",
                    new AcceptableValueRange<float>(0.3f, 3f)));
        }

        private void BindAudio()
        {
            SoundEnabled = Config.Bind("Audio", "Enabled", true,
                "Enable Guardian and Leyline weapon sounds.");
            GuardianVolume = Config.Bind("Audio", "GuardianVolume", 0.7f,
                new ConfigDescription("Relative Guardian loudness; Leyline weapon abilities keep their own level.",
                    new AcceptableValueRange<float>(0f, 1f)));
            SoundVolume = Config.Bind("Audio", "Volume", 0.85f,
                new ConfigDescription("Guardian audio level; also follows the game's master and SFX volumes.",
                    new AcceptableValueRange<float>(0f, 1f)));
            StepVolume = Config.Bind("Audio", "FootstepsVolume", 0.6f,
                new ConfigDescription("Relative footstep level.",
                    new AcceptableValueRange<float>(0f, 1f)));
            HumVolume = Config.Bind("Audio", "CoreHumVolume", 0.18f,
                new ConfigDescription("Relative quiet core ambience level.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Persisted marker for the audio migration below; a config file written before the
            // marker existed reads the default 0.
            ConfigEntry<int> mixRevision = Config.Bind(
                "Audio",
                "MixRevision",
                0,
                "Tracks the quieter audio mix migration.");
            // One-time migration: footstep and hum volumes are capped at the new defaults, so a
            // saved hum of 0.5 becomes 0.18 while 0.1 stays. Setting the marker to 1 stops this
            // from running again, so players can raise the levels afterwards.
            if (mixRevision.Value < 1) {
                StepVolume.Value = Mathf.Min(StepVolume.Value, 0.6f);
                HumVolume.Value = Mathf.Min(HumVolume.Value, 0.18f);
                mixRevision.Value = 1;
            }
        }
        internal GuardianAudioBus AudioBus;
        GuardianSoundBank soundBank;
        /// <summary>
        /// Latches after the first failed load, so every later call returns null without retrying.
        /// </summary>
        bool soundFailed;
        /// <summary>
        /// Returns the existing bus, otherwise loads the bank from the Audio folder beside the
        /// plugin DLL and attaches the bus to the plugin's own GameObject. Any exception logs a
        /// warning and turns audio off for the rest of the session while combat keeps running.
        /// </summary>
        internal GuardianAudioBus EnsureAudio()
        {
            // Unity's boolean conversion also treats a destroyed bus as missing, so a destroyed
            // bus is rebuilt unless a load has failed.
            if (AudioBus || soundFailed) return AudioBus;
            try {
                soundBank = GuardianSoundBank.Load(Path.Combine(
                    Path.GetDirectoryName(Info.Location), "Audio"));
                soundBank.UseNativeFootsteps();
                AudioBus = gameObject.AddComponent<GuardianAudioBus>();
                AudioBus.Initialize(this, soundBank);
            } catch (Exception e) {
                soundFailed = true;
                Logger.LogWarning("Guardian audio unavailable; combat remains active: " + e.Message);
            }
            return AudioBus;
        }
        /// <summary>
        /// Entry point for static weapon code. It creates audio on first use and passes the same
        /// fixed extra arguments for every weapon sound.
        /// </summary>
        internal static void WeaponSound(string name, Vector3 at, float gain = 1f)
        {
            if (!Instance) return;
            GuardianAudioBus bus = Instance.EnsureAudio();
            if (bus) bus.Play(name, at, gain, 1.5f, 3, 0f);
        }
        /// <summary>
        /// The bus is silenced before it is destroyed so no clip keeps playing, and the bank is
        /// disposed only after the bus is gone.
        /// </summary>
        void DisposeAudio()
        {
            if (AudioBus) { AudioBus.Silence(); Destroy(AudioBus); AudioBus = null; }
            if (soundBank != null) { soundBank.Dispose(); soundBank = null; }
        }
        internal ConfigEntry<float> PhysicalResistance, MagicResistance, FireResistance, Barrier;
        /// <summary>
        /// Encounter state handed from SpawnAt to FinishSpawn, either to resume a live fight or to
        /// lay out a corpse.
        /// </summary>
        GuardianEncounterState pendingEncounter;
        SL_Item coreTemplate;
        Sprite coreIcon;
        Texture2D coreTexture;
        ConfigEntry<bool> worldSpawnEnabled;
        /// <summary>
        /// worldSuppressed is set when a defeat is recorded and cleared when a live spawn passes
        /// placement; corpseSuppressed is cleared before a corpse spawn. Both are reset on scene or
        /// world change and are fed into the CanSpawn and CanRestoreCorpse rules.
        /// </summary>
        bool worldSuppressed, corpseSuppressed;
        bool pendingCorpse;
        /// <summary>
        /// Realtime gate for TickWorldSpawn: normally 1 second ahead, 2 seconds after a scene
        /// change, and 8 seconds after a failed placement.
        /// </summary>
        float nextWorldCheck;
        /// <summary>
        /// pendingWorldUID is the world the in-flight spawn belongs to; activeWorldUID is the host
        /// world last seen, and a change of it triggers a despawn.
        /// </summary>
        string pendingWorldUID,
            activeWorldUID;

        /// <summary>
        /// Defaults come from CombatRules; because the values are copied into the template at spawn
        /// time, a change applies only to Guardians spawned later.
        /// </summary>
        private void BindDefenses()
        {
            PhysicalResistance = Config.Bind("Defenses", "PhysicalResistance", CombatRules.GuardianPhysicalResistance,
                new ConfigDescription("Physical damage resistance percentage for newly spawned Guardians.",
                    new AcceptableValueRange<float>(0f, 100f)));
            MagicResistance = Config.Bind("Defenses", "MagicResistance", CombatRules.GuardianMagicResistance,
                new ConfigDescription("Ethereal, decay, lightning and frost resistance percentage for newly spawned Guardians.",
                    new AcceptableValueRange<float>(0f, 100f)));
            FireResistance = Config.Bind("Defenses", "FireResistance", CombatRules.GuardianFireResistance,
                new ConfigDescription("Fire damage resistance percentage for newly spawned Guardians.",
                    new AcceptableValueRange<float>(0f, 100f)));
            Barrier = Config.Bind("Defenses", "Barrier", CombatRules.GuardianBarrier,
                new ConfigDescription("Flat magical barrier for newly spawned Guardians, before native resistance calculations.",
                    new AcceptableValueRange<float>(0f, 50f)));
        }
        /// <summary>
        /// Builds an array indexed by the DamageType enum values, so each listed type must have an
        /// index below 6; unlisted slots stay 0. Example: (40, 25, 10) gives Physical 40, Ethereal,
        /// Decay, Electric and Frost 25, and Fire 10.
        /// </summary>
        internal static float[] ResistanceValues(float physical, float magic, float fire)
        {
            float[] values = new float[6];
            values[(int)DamageType.Types.Physical] = physical;
            foreach (DamageType.Types type in new[] { DamageType.Types.Ethereal,
                DamageType.Types.Decay, DamageType.Types.Electric, DamageType.Types.Frost })
                values[(int)type] = magic;
            values[(int)DamageType.Types.Fire] = fire;
            return values;
        }
        float[] ResistanceValues() { return ResistanceValues(PhysicalResistance.Value, MagicResistance.Value, FireResistance.Value); }
        /// <summary>
        /// Snapshots the live boss into the encounter store, but only on the authority, for a
        /// non-replica boss that is bound to a world. A null capture leaves the previous snapshot
        /// in place, and a successful one clears InvalidPayload so the store counts as usable
        /// again.
        /// </summary>
        internal void CacheEncounter()
        {
            if (!GuardianNetwork.Authority || !Boss || Boss.Replica || string.IsNullOrEmpty(Boss.PersistentWorldUID)) return;
            GuardianEncounterState stored = GuardianEncounterStore.Current;
            // Skip when the store holds another world's state and the current host world is also
            // not the boss's world, so a leftover boss cannot overwrite that state.
            if (stored != null && stored.WorldUID != Boss.PersistentWorldUID
                && WorldUID() != Boss.PersistentWorldUID) return;
            GuardianEncounterState captured = Boss.CaptureEncounter();
            if (captured == null) return;
            GuardianEncounterStore.Current = captured;
            GuardianEncounterStore.InvalidPayload = null;
        }

        /// <summary>
        /// True only after the core template has been applied with the custom icon and the weight
        /// 0.5 and value 250 set in RegisterLeylineCore. ApplyLeylineWeapons waits on this before
        /// it applies the weapons.
        /// </summary>
        internal bool CoreReady
        {
            get
            {
                return coreTemplate != null && coreTemplate.CurrentPrefab != null
                    && coreTemplate.CurrentPrefab.ItemIcon == coreIcon
                    && coreTemplate.CurrentPrefab.RawWeight == 0.5f
                    && coreTemplate.CurrentPrefab.RawBaseValue == 250;
            }
        }

        /// <summary>
        /// LoadImage resizes the 2×2 placeholder to the PNG's size. A missing or undecodable file
        /// throws out of Awake, so the registration steps after this call in Awake do not run.
        /// </summary>
        private void RegisterLeylineCore()
        {
            coreTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!coreTexture.LoadImage(File.ReadAllBytes(Path.Combine(
                Path.GetDirectoryName(Info.Location), "leyline-core-icon.png"))))
                throw new InvalidDataException("Leyline Core icon could not load");
            coreTexture.name = "Leyline Core approved icon";
            // The sprite covers the whole texture, is centered on its pivot, and uses 100 pixels
            // per unit.
            coreIcon = Sprite.Create(coreTexture, new Rect(0, 0, coreTexture.width, coreTexture.height),
                new Vector2(0.5f, 0.5f), 100f);
            coreIcon.name = "Leyline Core";
            coreTemplate = new SL_Item
            {
                Target_ItemID = LeylineSmith.Hackmanite, New_ItemID = GuardianLootRules.CoreID,
                Name = GuardianLootRules.CoreName,
                Description = GuardianLootRules.CoreDescription,
                IsUsable = false, IsPickable = true, OverrideSellModifier = 1f,
                StatsHolder = new SL_ItemStats { RawWeight = 0.5f, BaseValue = 250 }
            };
            // The template callback handles the prefab, and the instance-start listener sets the
            // icon again on every spawned copy of the item.
            coreTemplate.OnTemplateApplied += CoreApplied;
            coreTemplate.AddOnInstanceStartListener(ApplyCoreIcon);
            // Subscribing and also applying at once when packs are already loaded makes
            // registration work whether it runs before or after SideLoader finishes its packs.
            SL.OnPacksLoaded += ApplyLeylineCore;
            if (SL.PacksLoaded) ApplyLeylineCore();
        }
        /// <summary>
        /// When the prefab stored under that key is already this template's prefab, the core is not
        /// applied again and only the weapons are checked. Errors are logged rather than thrown
        /// into the SideLoader event.
        /// </summary>
        private void ApplyLeylineCore()
        {
            try
            {
                ValidateCoreID(coreTemplate);
                if (GuardianLootRules.Prefabs.TryGetValue("9024780", out Item existing) && existing == coreTemplate.CurrentPrefab)
                { ApplyLeylineWeapons(); return; }
                coreTemplate.ApplyTemplate(); ApplyLeylineWeapons();
            } catch (Exception e) { Failure(e); }
        }
        /// <summary>
        /// Throws only when the key holds a live item that is not this template's prefab.
        /// </summary>
        private static void ValidateCoreID(SL_Item template)
        {
            if (GuardianLootRules.Prefabs.TryGetValue("9024780", out Item existing)
                && existing && existing != template.CurrentPrefab)
                throw new InvalidOperationException("Leyline Core item ID is already registered; refusing to replace another mod's item");
        }
        /// <summary>
        /// Sets both the SideLoader sprite link and the private m_itemIcon field through
        /// reflection, so every place that reads the icon gets the custom sprite.
        /// </summary>
        private void ApplyCoreIcon(Item item)
        {
            CustomItemVisuals.SetSpriteLink(item, coreIcon, false);
            AccessTools.Field(typeof(Item), "m_itemIcon").SetValue(item, coreIcon);
        }
        private void CoreApplied(Item item)
        {
            ApplyCoreIcon(item);
            // Lets core instances be written to saves.
            item.ForceNonSavable = false;
        }
        /// <summary>
        /// Runs on non-authoritative clients. It waits one second plus character initialization,
        /// then attaches a replica boss, and extra Guardian copies that show up while a boss exists
        /// are destroyed locally. Asset loading shares the loading flag with SpawnAt: it waits for
        /// a running load and loads only if the asset is still missing. Every condition is checked
        /// again afterwards because authority, scene or boss may have changed during the yields.
        /// </summary>
        private IEnumerator FinishReplica(Character character)
        {
            yield return new WaitForSeconds(1f);
            while (character && (!character.IsStartInitDone || !character.IsLateInitDone)) yield return null;
            if (!character || Authority() || SceneManager.GetActiveScene().name != GuardianWorldRules.Scene) yield break;
            if (Boss) { if (Boss.Character != character) GuardianNetwork.DestroyLocal(character); yield break; }
            if (Asset == null)
            {
                while (loading) yield return null;
                if (Asset == null) {
                    loading = true;
                    IEnumerator loader = GuardianAsset.Load(Path.GetDirectoryName(Info.Location),
                        a => Asset = a);
                    try { while (loader.MoveNext()) yield return loader.Current; }
                    finally { loading = false; ((IDisposable)loader).Dispose(); }
                }
            }
            if (character && !Authority()
                && SceneManager.GetActiveScene().name == GuardianWorldRules.Scene && !Boss)
            {
                Boss = character.gameObject.AddComponent<GuardianBoss>();
                Boss.Replica = true; Boss.PersistentWorldUID = WorldUID();
                Boss.Initialize(character, Asset); Boss.Autonomous = false;
                // Asks the master client to send this character's sync information through the
                // character's photon view.
                if (character.photonView) character.photonView.RPC("RequestSyncInfo", PhotonTargets.MasterClient);
                // Catch a state already sent since startup finished loading.
                if (network.Latest != null && network.Latest.Actor == (string)character.UID)
                    Boss.AcceptNetwork(network.Latest);
            }
        }
        /// <summary>
        /// Runs outside the Guardian scene on the master or offline, with nothing spawning and
        /// loading finished and unpaused. It lets the stored encounter for this world regenerate by
        /// frame time while nobody is fighting it; nothing happens while the store payload is
        /// invalid.
        /// </summary>
        void TickStoredEncounterRecovery()
        {
            if (Boss || busy || loading || PhotonNetwork.isNonMasterClientInRoom
                || SceneManager.GetActiveScene().name == GuardianWorldRules.Scene || !Player()) return;
            NetworkLevelLoader loader = NetworkLevelLoader.Instance;
            if (!loader || !loader.IsOverallLoadingDone || loader.IsGameplayPaused
                || GuardianEncounterStore.InvalidPayload != null) return;
            GuardianEncounterState state = GuardianEncounterStore.ForWorld(WorldUID());
            if (state != null) state.RegenerateOutsideArea(Time.deltaTime);
        }
        /// <summary>
        /// Returns true only when something was reset and a save was flagged. A live boss in this
        /// world, or one not bound to any world, resets itself and is cached again. Otherwise the
        /// stored state for that world returns to full health with aggro, target and disengage time
        /// cleared. Dead or invalid states are left untouched, so a defeat is never undone here.
        /// </summary>
        internal bool ResetGuardianAfterPartyDefeat(bool partyDefeated, string world)
        {
            if (!GuardianNetwork.Authority || !partyDefeated) return false;
            if (Boss && (string.IsNullOrEmpty(Boss.PersistentWorldUID) || Boss.PersistentWorldUID == world)) {
                if (!Boss.ResetForPartyDefeat()) return false;
                CacheEncounter();
            } else {
                GuardianEncounterState state = GuardianEncounterStore.ForWorld(world);
                if (state == null || !state.Valid() || state.Health <= 0f
                    || GuardianEncounterStore.InvalidPayload != null) return false;
                state.Health = state.MaximumHealth;
                state.PlayerAggro = false; state.TargetUID = null;
                state.DisengagedFor = 0f; state.Recovery = 2.4f;
            }
            SaveManager.Instance.SetSaveRequired();
            return true;
        }

        /// <summary>
        /// Also installs the world event hooks, which OnDestroy removes.
        /// </summary>
        private void BindWorldSpawn()
        {
            worldSpawnEnabled = Config.Bind("World", "Enabled", true,
                "Automatically spawn the unique Guardian at its fixed Chersonese location. A saved world defeat event permanently prevents its return.");
            GuardianWorldEvents.Install();
        }
        /// <summary>
        /// Identifies the world by the UID of the world host character; returns null when there is
        /// no character manager or the host is not flagged as host. This value keys stored
        /// encounters and ties a boss to its world.
        /// </summary>
        internal static string WorldUID()
        {
            if (!CharacterManager.Instance) return null;
            Character host = CharacterManager.Instance.GetWorldHostCharacter();
            if (!host || !host.IsWorldHost) return null;
            return (string)host.UID;
        }
        bool InGuardianArea => worldSpawnEnabled.Value && SceneManager.GetActiveScene().name == GuardianWorldRules.Scene;
        /// <summary>
        /// Called on every scene change; forgets the current world and both suppression flags and
        /// puts off the next spawn check by 2 seconds.
        /// </summary>
        private void ResetWorldVisit()
        {
            activeWorldUID = null;
            worldSuppressed = corpseSuppressed = false;
            nextWorldCheck = Time.realtimeSinceStartup + 2f;
        }
        /// <summary>
        /// Throttled to one pass per realtime second. Corpse restoration is tried first, then a
        /// live spawn through CanSpawn. A fresh Guardian with no stored state is held back while
        /// the player is within 5 metres horizontally of the spawn point (25 is 5 squared): a
        /// player 3 metres east and 10 metres above gives 9, so it waits. Stored encounters resume
        /// wherever the player stands.
        /// </summary>
        private void TickWorldSpawn()
        {
            if (Time.realtimeSinceStartup < nextWorldCheck)
                return;
            nextWorldCheck = Time.realtimeSinceStartup + 1f;
            // Runs before the player check; CacheEncounter does its own authority and boss checks.
            CacheEncounter();
            Character player = Player();
            string worldUID = WorldUID();
            if (!player || !Authority() || string.IsNullOrEmpty(worldUID))
                return;
            if (activeWorldUID != worldUID)
            {
                // Adopting a new host world first removes a boss or spawn that belongs to the
                // previous world.
                if (Boss || busy) Despawn();
                activeWorldUID = worldUID;
                worldSuppressed = corpseSuppressed = false;
            }
            // QuestEventManager is part of loaded because defeated reads from it.
            bool loaded = NetworkLevelLoader.Instance
                && NetworkLevelLoader.Instance.IsOverallLoadingDone
                && QuestEventManager.Instance;
            bool defeated = loaded
                && QuestEventManager.Instance.HasQuestEvent(GuardianWorldRules.DefeatedEvent);
            if (worldSpawnEnabled.Value
                && GuardianWorldRules.CanRestoreCorpse(
                    SceneManager.GetActiveScene().name, loaded, defeated,
                    Boss || busy || loading, corpseSuppressed))
            {
                // Guard logs any exception and despawns; returning here keeps a live spawn from
                // starting in the same tick.
                StartCoroutine(Guard(SpawnWorldCorpse()));
                return;
            }
            if (!worldSpawnEnabled.Value
                || !GuardianWorldRules.CanSpawn(
                    SceneManager.GetActiveScene().name, loaded, defeated,
                    Boss || busy || loading, worldSuppressed))
                return;
            if (GuardianEncounterStore.InvalidPayload != null)
                return;

            GuardianEncounterState state = GuardianEncounterStore.ForWorld(worldUID);
            if (state == null
                && Vector3.ProjectOnPlane(player.transform.position - GuardianWorldRules.Position,
                Vector3.up).sqrMagnitude < 25f)
                return;
            StartCoroutine(Guard(SpawnWorld()));
        }
        /// <summary>
        /// Checks every precondition again because the coroutine starts a frame after the tick.
        /// Order: a recorded defeat leads to a corpse; an invalid store stops; a stored state with
        /// no health records the defeat and then makes a corpse; a fresh spawn near the player
        /// waits; then ground and blocker checks come before SpawnAt.
        /// </summary>
        IEnumerator SpawnWorld()
        {
            Character player = Player();
            string worldUID = WorldUID();
            if (!player || !Authority() || !InGuardianArea
                || string.IsNullOrEmpty(worldUID) || !QuestEventManager.Instance || !NetworkLevelLoader.Instance
                || !NetworkLevelLoader.Instance.IsOverallLoadingDone)
                yield break;
            CacheEncounter();
            GuardianEncounterState resume = GuardianEncounterStore.ForWorld(worldUID);
            if (QuestEventManager.Instance.HasQuestEvent(GuardianWorldRules.DefeatedEvent))
            {
                if (Boss && Boss.IsCorpse)
                    yield break;
                IEnumerator corpse = SpawnWorldCorpse();
                try { while (corpse.MoveNext()) yield return corpse.Current; }
                finally { ((IDisposable)corpse).Dispose(); }
                yield break;
            }
            if (GuardianEncounterStore.InvalidPayload != null)
                yield break;
            if (resume != null && resume.Health <= 0f)
            {
                // Recover a defeat if the mod was absent when it occurred.
                RecordWorldDefeat();
                IEnumerator corpse = SpawnWorldCorpse();
                try { while (corpse.MoveNext()) yield return corpse.Current; }
                finally { ((IDisposable)corpse).Dispose(); }
                yield break;
            }
            if (resume == null
                && Vector3.ProjectOnPlane(player.transform.position - GuardianWorldRules.Position,
                Vector3.up).sqrMagnitude < 25f)
                yield break;
            Vector3 point = resume != null ? resume.Position : GuardianWorldRules.Position;
            // Resumed states need ground within the navigation slope limit; fresh spawns need a
            // normal with y of at least 0.87, about 29.5 degrees of slope. The 0.001 tolerance
            // below accepts normals that sit exactly at the limit despite float error.
            float minNormalY = resume != null ? Mathf.Cos(GuardianNavigation.SlopeLimit * Mathf.Deg2Rad) : 0.87f;
            // The ray starts 3 metres above the point and reaches 8 metres down, so ground from 3
            // metres above to 5 metres below the target is found; trigger colliders are ignored.
            if (!UnityEngine.Physics.Raycast(point + Vector3.up * 3f, Vector3.down,
                    out RaycastHit hit, 8f, Global.FullEnvironmentMask,
                    QueryTriggerInteraction.Ignore)
                || hit.normal.y < minNormalY - 0.001f)
            {
                // Failed placement backs off 8 seconds instead of retrying every second.
                nextWorldCheck = Time.realtimeSinceStartup + 8f;
                yield break;
            }
            // Spawns 3 centimetres above the hit so the point is not inside the surface.
            point = hit.point + Vector3.up * 0.03f;
            // Resumed spawns check a fixed 1.05 radius for blockers, while fresh spawns use the
            // SpawnPlacement radius.
            if (SpawnPlacement.Blockers(point, hit.normal, Global.FullEnvironmentMask,
                resume != null ? 1.05f : SpawnPlacement.Radius,
                SpawnPlacement.Height).Length > 0)
            {
                nextWorldCheck = Time.realtimeSinceStartup + 8f;
                yield break;
            }
            worldSuppressed = false;
            Quaternion rotation = resume != null
                ? Quaternion.Euler(0f, resume.Yaw, 0f)
                : Quaternion.LookRotation(GuardianWorldRules.Forward);
            IEnumerator spawn = SpawnAt(point, rotation, worldUID, resume);
            try { while (spawn.MoveNext()) yield return spawn.Current; }
            finally { ((IDisposable)spawn).Dispose(); }
        }
        /// <summary>
        /// Only runs once the defeat event is recorded. When there is no stored state with zero
        /// health, it builds one at the stored or default position and yaw, with health 0 and the
        /// configured maximum. The raycast only confirms that ground exists; the corpse spawns at
        /// the stored position itself.
        /// </summary>
        IEnumerator SpawnWorldCorpse()
        {
            Character player = Player();
            string worldUID = WorldUID();
            if (!player || !Authority() || !InGuardianArea || string.IsNullOrEmpty(worldUID)
                || Boss || busy || loading || !QuestEventManager.Instance
                || !QuestEventManager.Instance.HasQuestEvent(GuardianWorldRules.DefeatedEvent)
                || GuardianEncounterStore.InvalidPayload != null)
                yield break;
            GuardianEncounterState resume = GuardianEncounterStore.ForWorld(worldUID);
            if (resume == null || resume.Health > 0f)
                resume = new GuardianEncounterState
                {
                    WorldUID = worldUID,
                    Position = resume != null ? resume.Position : GuardianWorldRules.Position,
                    Yaw = resume != null ? resume.Yaw : Quaternion.LookRotation(GuardianWorldRules.Forward).eulerAngles.y,
                    Health = 0f, MaximumHealth = Health.Value
                };
            if (!UnityEngine.Physics.Raycast(resume.Position + Vector3.up * 3f, Vector3.down,
                out RaycastHit hit, 8f, Global.FullEnvironmentMask, QueryTriggerInteraction.Ignore))
            {
                nextWorldCheck = Time.realtimeSinceStartup + 8f;
                yield break;
            }
            corpseSuppressed = false;
            IEnumerator spawn = SpawnAt(resume.Position,
                Quaternion.Euler(0f, resume.Yaw, 0f), worldUID, resume, true);
            try { while (spawn.MoveNext()) yield return spawn.Current; }
            finally { ((IDisposable)spawn).Dispose(); }
        }
        /// <summary>
        /// Counts the death only when IsPersistentDeath accepts the boss's world against the
        /// current host world; the final state is cached before the defeat is written.
        /// </summary>
        internal void GuardianDefeated(GuardianBoss guardian)
        {
            if (!GuardianWorldRules.IsPersistentDeath(guardian.PersistentWorldUID, WorldUID())) return;
            CacheEncounter();
            RecordWorldDefeat();
        }
        /// <summary>
        /// Suppression is set first so no respawn starts in between. Throws when the quest manager
        /// is missing or the event is refused, and otherwise flags a save so the defeat persists.
        /// </summary>
        private void RecordWorldDefeat()
        {
            worldSuppressed = true;
            GuardianWorldEvents.Register();
            if (!QuestEventManager.Instance
                || !QuestEventManager.Instance.AddEvent(GuardianWorldRules.DefeatedEvent, 1, false))
                throw new InvalidOperationException("Could not record Guardian's permanent defeat.");
            SaveManager.Instance.SetSaveRequired();
        }

        SL_Weapon leylineMace, leylineHammer;

        /// <summary>
        /// Templates are only built here; ApplyLeylineWeapons applies them later, once the core and
        /// base prefabs exist.
        /// </summary>
        private void RegisterLeylineWeapons()
        {
            leylineMace = WeaponTemplate(false);
            leylineHammer = WeaponTemplate(true);
            LeylineWeaponHits.Install();
            LeylineSmith.Install();
        }
        /// <summary>
        /// One builder serves both weapons; the hammer flag selects the two-handed IDs, stats and
        /// hex. For example, the hammer deals 41.5 physical plus 7 ethereal at 0.9 attack speed
        /// with 42 impact, and the mace deals 37 plus 5 at 1.0 with 28.
        /// </summary>
        SL_Weapon WeaponTemplate(bool hammer)
        {
            SL_Weapon weapon = new SL_Weapon
            {
                Target_ItemID = hammer ? LeylineWeaponRules.HammerBase : LeylineWeaponRules.MaceBase, New_ItemID = hammer ? LeylineWeaponRules.HammerID : LeylineWeaponRules.MaceID,
                Name = hammer ? "Faultbreaker" : "Leyline Resonator",
                IsUsable = false, IsPickable = true, Unblockable = false,
                HealthLeechRatio = 0f, HealthBurnLeechRatio = 0f,
                IgnoreHalfResistances = false,
                Description = hammer
                    ? LeylineWeaponRules.HammerDescription
                    : LeylineWeaponRules.MaceDescription,
                WeaponType = hammer ? Weapon.WeaponType.Mace_2H : Weapon.WeaponType.Mace_1H,
                EffectBehaviour = EditBehaviours.Destroy,
                EffectTransforms = new[] { new SL_EffectTransform {
                    // Destroy behaviour removes the cloned base weapon's effects before this
                    // single hex transform is added.
                    TransformName = "Leyline ability hex",
                    Effects = new SL_Effect[] { new SL_AddStatusEffect {
                        // Always applies the status (100 percent chance): Pain for the hammer,
                        // Haunted for the mace, synchronized by the owner in the weapon category.
                        StatusEffect = hammer ? "Pain" : "Haunted", ChanceToContract = 100,
                        AffectController = false, NoDealer = false, SyncType = Effect.SyncTypes.OwnerSync,
                        OverrideCategory = EffectSynchronizer.EffectCategories.Weapon } } } },
                StatsHolder = new SL_WeaponStats
                {
                    BaseValue = hammer ? 650 : 550, RawWeight = hammer ? 8f : 5.5f,
                    MaxDurability = hammer ? 350 : 275,
                    AttackSpeed = hammer ? 0.9f : 1f, Impact = hammer ? 42 : 28,
                    StamCost = hammer ? 6.9f : 4.8f, BaseDamage = new System.Collections.Generic.List<SL_Damage> {
                        new SL_Damage { Type = DamageType.Types.Physical, Damage = hammer ? 41.5f : 37f },
                        new SL_Damage { Type = DamageType.Types.Ethereal, Damage = hammer ? 7 : 5 } }
                }
            };
            // The lambda captures the hammer flag, so each template dresses its own prefab.
            weapon.OnTemplateApplied += item => ApplyWeaponAppearance(item, hammer);
            return weapon;
        }
        /// <summary>
        /// Sets the effect type selector of every AddStatusEffect, inactive children included, to
        /// "None" through reflection. It then requires the cloned native visuals and throws without
        /// them before building the art and icon and making the weapon savable.
        /// </summary>
        void ApplyWeaponAppearance(Item item, bool hammer)
        {
            foreach (AddStatusEffect effect in item.GetComponentsInChildren<AddStatusEffect>(true))
                AccessTools.Field(typeof(Effect), "m_effectType").SetValue(effect,
                    new EffectTypeSelector { SelectedEffectTypeName = "None" });
            string directory = Path.GetDirectoryName(Info.Location);
            CustomItemVisuals.ItemVisualsLink stock = CustomItemVisuals.GetItemVisualLink(item);
            if (stock == null || !stock.ItemVisuals)
                throw new InvalidOperationException("Crafted weapon has no cloned native visual");

            LeylineWeaponArt.Build(stock.ItemVisuals, hammer, directory);
            string iconFile = Path.Combine(directory,
                hammer ? "leyline-faultbreaker-icon.png" : "leyline-resonator-icon.png");
            Sprite iconSprite = LeylineWeaponArt.LoadIcon(iconFile);
            CustomItemVisuals.SetSpriteLink(item, iconSprite, false);
            AccessTools.Field(typeof(Item), "m_itemIcon").SetValue(item, iconSprite);
            item.ForceNonSavable = false;
        }
        /// <summary>
        /// Throws only when the new ID holds a live item other than this template's prefab.
        /// </summary>
        private static void ValidateWeaponID(SL_Item template)
        {
            if (GuardianLootRules.Prefabs.TryGetValue(template.New_ItemID.ToString(), out Item existing)
                && existing && existing != template.CurrentPrefab)
                throw new InvalidOperationException("Crafted Guardian weapon item ID already occupied: " + template.New_ItemID);
        }
        /// <summary>
        /// Returns without error until the weapons are registered, the core is ready and all four
        /// base prefabs exist; it is reached again after each pack load. Each template is applied
        /// only if it has no prefab yet.
        /// </summary>
        private void ApplyLeylineWeapons()
        {
            if (leylineMace == null || !CoreReady) return;
            foreach (int baseItemID in new[] { LeylineWeaponRules.MaceBase, LeylineWeaponRules.HammerBase, LeylineSmith.BlueSand, LeylineSmith.Hackmanite })
                if (!ResourcesPrefabManager.Instance.GetItemPrefab(baseItemID)) return;
            ValidateWeaponID(leylineMace); ValidateWeaponID(leylineHammer);
            if (!leylineMace.CurrentPrefab) leylineMace.ApplyTemplate();
            if (!leylineHammer.CurrentPrefab) leylineHammer.ApplyTemplate();
        }
        /// <summary>
        /// Configuration is bound before any registration because RegisterBossTemplate reads
        /// health, protection, barrier and resistances. The weapons are registered before the core
        /// because applying the core may apply the weapons at once.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Health = Config.Bind("Combat", "Health", 1200f, new ConfigDescription("Guardian maximum health.", new AcceptableValueRange<float>(100f, 20000f)));
            Protection = Config.Bind("Combat", "Protection", CombatRules.GuardianProtection, new ConfigDescription("Guardian physical protection.", new AcceptableValueRange<float>(0f, 50f)));
            PhysicalDamage = Config.Bind("Combat", "PhysicalDamage", 18f);
            EtherealDamage = Config.Bind("Combat", "EtherealDamage", 22f);
            Impact = Config.Bind("Combat", "Impact", 45f);
            BindDefenses();
            BindAudio();
            BindBarrage();
            BindRupture();
            BindCharge();
            BindBeam();
            BindUltimate();
            BindAI();
            BindWorldSpawn();
            RegisterLeylineWeapons();
            RegisterLeylineCore();
            RegisterBossTemplate();
            GuardianRelations.Install();
            network = new GuardianNetwork(this);
            SceneManager.activeSceneChanged += SceneChanged;
        }

        /// <summary>
        /// Every scene change silences audio, removes any Guardian or spawn in flight, resets world
        /// tracking and resets the network helper.
        /// </summary>
        void SceneChanged(Scene oldScene, Scene newScene)
        {
            if (AudioBus) AudioBus.Silence();
            Despawn();
            ResetWorldVisit();
            if (network != null) network.Reset();
        }

        internal void Failure(Exception e)
        {
            Logger.LogError("Leyline Guardian: " + e);
        }
        /// <summary>
        /// Returns the first local character only when it is alive, fully initialized and active;
        /// null blocks spawn ticks and encounter recovery.
        /// </summary>
        internal static Character Player()
        {
            if (!CharacterManager.Instance) return null;
            Character c = CharacterManager.Instance.GetFirstLocalCharacter();
            return c && c.Alive && c.IsStartInitDone && c.IsLateInitDone && c.gameObject.activeInHierarchy ? c : null;
        }
        internal static bool Authority() { return GuardianNetwork.Authority; }

        /// <summary>
        /// Only the authority drives spawning and recovery, the network helper ticks on every peer,
        /// and a busy spawn past its deadline is logged as a timeout and despawned.
        /// </summary>
        void Update()
        {
            if (Authority()) { TickWorldSpawn(); TickStoredEncounterRecovery(); }
            if (network != null) network.Tick();
            if (busy && spawnDeadline > 0f && Time.realtimeSinceStartup > spawnDeadline)
            {
                Failure(new TimeoutException("Guardian initialization timed out"));
                Despawn();
            }
        }
        /// <summary>
        /// Steps the inner routine by hand because C# forbids yield return inside a try that has a
        /// catch. An exception from MoveNext is logged and triggers Despawn, and the finally block
        /// disposes the routine even when the outer coroutine is stopped early.
        /// </summary>
        IEnumerator Guard(IEnumerator routine)
        {
            try
            {
                while (true)
                {
                    object current;
                    try { if (!routine.MoveNext()) break; current = routine.Current; }
                    catch (Exception e) { Failure(e); Despawn(); break; }
                    yield return current;
                }
            }
            finally
            {
                IDisposable disposable = routine as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
        }

        /// <summary>
        /// Builds the template only once. ShouldSpawn returning false means SideLoader never spawns
        /// it on its own, only through explicit Spawn calls, and the Temporary save type keeps the
        /// character out of saves.
        /// </summary>
        void RegisterBossTemplate()
        {
            if (template == null)
            {
                template = new SL_Character
                {
                    UID = "local.val.leylineguardian.template",
                    Name = "Leyline Guardian",
                    SaveType = CharSaveType.Temporary,
                    Faction = Character.Factions.Bandits,
                    TargetableFactions = new[] { Character.Factions.Player },
                    Health = Health.Value,
                    HealthRegen = 0f,
                    ImpactResist = 80f,
                    Protection = Protection.Value,
                    Barrier = Barrier.Value,
                    Damage_Resists = ResistanceValues(),
                    LootableOnDeath = true,
                    DropPouchContents = true,
                    DropWeapons = false,
                    DestroyOnDeath = false,
                    AutoTeleportWhenFar = false,
                    ShouldSpawn = () => false
                };
                template.OnSpawn += OnSpawned;
                template.ApplyTemplate();
            }
        }

        /// <summary>
        /// Despawn runs first, so any previous Guardian is gone before the new generation is
        /// recorded. After the asset loads, the spawn cancels if generation changed or busy was
        /// cleared by Despawn or the timeout, and world-bound spawns check area, world and defeat
        /// again. The UID prefix plus a 32-digit GUID lets OnSpawned recognize the character, and a
        /// null result throws so Guard logs it and despawns.
        /// </summary>
        IEnumerator SpawnAt(Vector3 point, Quaternion rotation, string worldUID,
            GuardianEncounterState resume = null, bool corpse = false)
        {
            Despawn();
            int startedGeneration = generation;
            busy = true;
            pendingWorldUID = worldUID;
            pendingEncounter = resume;
            pendingCorpse = corpse;
            spawnDeadline = Time.realtimeSinceStartup + 90f;

            if (Asset == null)
            {
                loading = true;
                IEnumerator loader = GuardianAsset.Load(Path.GetDirectoryName(Info.Location), a => Asset = a);
                try { while (loader.MoveNext()) yield return loader.Current; }
                finally { loading = false; ((IDisposable)loader).Dispose(); }
            }
            if (startedGeneration != generation || !busy) yield break;
            if (!Player() || !Authority() || (worldUID != null
                && (!InGuardianArea || WorldUID() != worldUID || !QuestEventManager.Instance
                    || (!corpse && QuestEventManager.Instance.HasQuestEvent(GuardianWorldRules.DefeatedEvent)))))
            { Despawn(); yield break; }

            RegisterBossTemplate();
            template.Health = Health.Value;
            template.Protection = Protection.Value;
            template.Barrier = Barrier.Value;
            template.Damage_Resists = ResistanceValues();
            spawnDeadline = Time.realtimeSinceStartup + 25f;
            pendingUID = "local.val.guardian." + Guid.NewGuid().ToString("N");
            spawning = template.Spawn(point, rotation.eulerAngles, pendingUID);
            if (!spawning) throw new InvalidOperationException("SideLoader returned no character.");
        }
        /// <summary>
        /// Ignores every character without the Guardian UID prefix. Non-authoritative peers always
        /// build a replica, while the authority accepts only the pending UID during a spawn.
        /// </summary>
        void OnSpawned(Character character, string extra)
        {
            if (!character || !((string)character.UID).StartsWith("local.val.guardian.", StringComparison.Ordinal)) return;
            if (!Authority()) { StartCoroutine(Guard(FinishReplica(character))); return; }
            if (!busy || (string)character.UID != pendingUID) { return; }
            spawning = character;
            StartCoroutine(Guard(FinishSpawn(character)));
        }
        /// <summary>
        /// Waits one second plus initialization and stops early if the spawn was cancelled or
        /// replaced. It checks world conditions again, then attaches the boss and either restores a
        /// corpse or resumes the stored encounter against the world's combatants. Clearing busy and
        /// the deadline marks the spawn complete.
        /// </summary>
        IEnumerator FinishSpawn(Character character)
        {
            yield return new WaitForSeconds(1f);
            while (character && busy && (string)character.UID == pendingUID && (!character.IsStartInitDone || !character.IsLateInitDone)) yield return null;
            if (character && busy && (string)character.UID == pendingUID)
            {
                if (pendingWorldUID != null && (!InGuardianArea || WorldUID() != pendingWorldUID
                    || !QuestEventManager.Instance || (!pendingCorpse
                        && QuestEventManager.Instance.HasQuestEvent(GuardianWorldRules.DefeatedEvent))))
                { Despawn(); yield break; }
                GuardianBoss boss = character.gameObject.AddComponent<GuardianBoss>();
                Boss = boss; boss.PersistentWorldUID = pendingWorldUID;
                boss.Initialize(character, Asset);
                if (pendingCorpse) boss.RestoreCorpse(pendingEncounter);
                else if (pendingEncounter != null)
                    boss.RestoreEncounter(pendingEncounter, GuardianCombatants.World());
                busy = false; spawnDeadline = 0f; pendingEncounter = null; pendingCorpse = false;
            }
        }
        /// <summary>
        /// Caches the encounter first, and only on the authority for a non-replica boss, so the
        /// last state is stored before teardown. Bumping generation and clearing the pending fields
        /// cancels SpawnAt and FinishSpawn. The authority destroys the character over the network,
        /// other peers only destroy their local copy, and with nothing spawned only the fields are
        /// reset.
        /// </summary>
        internal void Despawn()
        {
            bool authoritative = Authority() && (!Boss || !Boss.Replica);
            if (authoritative) CacheEncounter();
            generation++; pendingUID = null; pendingWorldUID = null; pendingEncounter = null; pendingCorpse = false; busy = false; spawnDeadline = 0f;
            Character target = Boss ? Boss.Character : spawning;
            if (Boss) Boss.StopCombat();
            Boss = null; spawning = null;
            if (target)
            {
                if (authoritative) CustomCharacters.DestroyCharacterRPC(target);
                else GuardianNetwork.DestroyLocal(target);
            }
        }
        /// <summary>
        /// Undoes Awake: Despawn runs before the template is unregistered, and the asset is
        /// disposed only after the Guardian using it is gone.
        /// </summary>
        void OnDestroy()
        {
            if (network != null) network.Dispose();
            SL.OnPacksLoaded -= ApplyLeylineCore;
            LeylineWeaponHits.Remove();
            LeylineSmith.Remove();
            SceneManager.activeSceneChanged -= SceneChanged;
            Despawn();
            if (template != null) { template.OnSpawn -= OnSpawned; template.Unregister(); }
            DisposeAudio();
            if (Asset != null) Asset.Dispose();
            GuardianRelations.Remove();
            GuardianWorldEvents.Remove();
            Instance = null;
        }

        /// <summary>
        /// Cooldown is limited to 8 to 60 seconds; the three damage values are limited to 0 to 100
        /// per eruption.
        /// </summary>
        private void BindRupture()
        {
            RupturePhysical = Config.Bind("Rupture", "PhysicalDamage", 5f,
                new ConfigDescription("Physical damage per eruption before native defenses.", new AcceptableValueRange<float>(0f, 100f)));
            RuptureEthereal = Config.Bind("Rupture", "EtherealDamage", 15f,
                new ConfigDescription("Ethereal damage per eruption before native defenses.", new AcceptableValueRange<float>(0f, 100f)));
            RuptureImpact = Config.Bind("Rupture", "Impact", 22f,
                new ConfigDescription("Native impact per eruption.", new AcceptableValueRange<float>(0f, 100f)));
            RuptureCooldown = Config.Bind("Rupture", "Cooldown", 16f,
                new ConfigDescription("Seconds between autonomous Rupture casts.", new AcceptableValueRange<float>(8f, 60f)));
        }

        internal ConfigEntry<float> UltimateEthereal, UltimateLightning, UltimateImpact, UltimateCooldown,
            FinaleEthereal, FinaleLightning, FinaleImpact;
        /// <summary>
        /// Orb values range up to 200 and finale damage up to 500, well above the other abilities;
        /// the cooldown is limited to 20 to 120 seconds.
        /// </summary>
        private void BindUltimate()
        {
            UltimateEthereal = Config.Bind("Ultimate", "EtherealDamage", 36f,
                new ConfigDescription("Ethereal damage per orb projectile explosion before defenses.", new AcceptableValueRange<float>(0f, 200f)));
            UltimateLightning = Config.Bind("Ultimate", "LightningDamage", 12f,
                new ConfigDescription("Lightning damage per orb projectile explosion before defenses.", new AcceptableValueRange<float>(0f, 200f)));
            UltimateImpact = Config.Bind("Ultimate", "Impact", 35f,
                new ConfigDescription("Native impact per ultimate projectile.", new AcceptableValueRange<float>(0f, 100f)));
            UltimateCooldown = Config.Bind("Ultimate", "Cooldown", 40f,
                new ConfigDescription("Ultimate cooldown; only available at or below 50 percent health.", new AcceptableValueRange<float>(20f, 120f)));
            FinaleEthereal = Config.Bind("Ultimate", "FinaleEtherealDamage", 140f,
                new ConfigDescription("Ethereal damage from the launched center orb's 9m explosion.", new AcceptableValueRange<float>(0f, 500f)));
            FinaleLightning = Config.Bind("Ultimate", "FinaleLightningDamage", 60f,
                new ConfigDescription("Lightning damage from the launched center orb's explosion.", new AcceptableValueRange<float>(0f, 500f)));
            FinaleImpact = Config.Bind("Ultimate", "FinaleImpact", 80f,
                new ConfigDescription("Native stability impact from the final orb explosion.", new AcceptableValueRange<float>(0f, 200f)));
        }
    }
}
