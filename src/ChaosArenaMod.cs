/*
 * Runs endless enemy waves around the spot where the player stood when a run began, driven from
 * BoneMenu buttons and MelonLoader's per-frame update. StartRun records the camera position and
 * scene, then OnUpdate acts as a small state machine: it stops on a scene change or failure,
 * prunes dead enemies, refreshes the HUD, and either requests the next spawn or scores a cleared
 * wave and waits out the intermission. Spawns are asynchronous, and at most one is in flight,
 * tracked by _pendingSpawns. Each completion callback compares its captured _runGeneration with
 * the current one so that results arriving after a stop are despawned instead of counted. Best
 * wave, difficulty, spawn distance, spawn delay and HUD visibility persist as MelonPreferences.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(ChaosArena.ChaosArenaMod), "Chaos Arena", "1.0.0", "Chaos Arena")]

namespace ChaosArena;

public sealed class ChaosArenaMod : MelonMod
{
    /// <summary>
    /// Upper clamp applied to _waveSize in BeginNextWave, so no wave holds more than four enemies
    /// whatever the difficulty or modifier.
    /// </summary>
    private const int QuestEnemyLimit = 4;
    private const float DefaultSpawnRadius = 4.5f;
    private const float DefaultSpawnInterval = 1.25f;
    /// <summary>
    /// Seconds OnUpdate lets a requested spawn stay pending before it flags the run as failed.
    /// </summary>
    private const float SpawnTimeout = 20f;
    /// <summary>
    /// Seconds between scoring a cleared wave and BeginNextWave.
    /// </summary>
    private const float Intermission = 5f;

    /// <summary>
    /// Crate barcodes handed to SpawnableCrateReference when a spawn is requested.
    /// </summary>
    private const string PeasantSmall = "SLZ.BONELAB.Content.Spawnable.NPCPeasantMaleS";
    private const string PeasantMedium = "SLZ.BONELAB.Content.Spawnable.NPCPeasantMaleM";
    private const string PeasantLarge = "SLZ.BONELAB.Content.Spawnable.NPCPeasantMaleL";
    private const string Cultist = "SLZ.BONELAB.Content.Spawnable.NPCCultist";
    
    /// <summary>
    /// Not part of StandardEnemies, so it appears only through the ARMORED and MIXED BAG modifiers
    /// or the Nightmare roll in SelectEnemyBarcode.
    /// </summary>
    private const string SecurityGuard = "SLZ.BONELAB.Content.Spawnable.NPCSecurityGuard";

    private static readonly string[] StandardEnemies =
    {
        PeasantSmall,
        PeasantMedium,
        PeasantLarge,
        Cultist
    };

    /// <summary>
    /// One entry is picked uniformly per wave. The strings are compared literally in BeginNextWave
    /// and SelectEnemyBarcode, so renaming one here requires changing those comparisons too.
    /// </summary>
    private static readonly string[] ChaosModifiers =
    {
        "SWARM",
        "CULT RUSH",
        "ARMORED",
        "MIXED BAG"
    };

    /// <summary>
    /// TryReadHealth tries these in order, and the first member that yields a float, double or int
    /// wins.
    /// </summary>
    private static readonly string[] HealthMemberNames =
    {
        "curr_Health",
        "cur_Health",
        "currentHealth",
        "currHealth",
        "health",
        "e_health"
    };

    /// <summary>
    /// NonPublic is included so private fields and properties are found as well as public ones.
    /// </summary>
    private static readonly BindingFlags InstanceMemberFlags =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Enemies of the current wave that are still alive. A wave counts as cleared only when this
    /// list is empty after all its spawns have completed.
    /// </summary>
    private readonly List<Poolee> _enemies = new();
    private readonly System.Random _random = new();
    
    private MelonPreferences_Entry<int> _bestWavePreference;
    private MelonPreferences_Entry<int> _difficultyPreference;
    private MelonPreferences_Entry<float> _spawnRadiusPreference;
    private MelonPreferences_Entry<float> _spawnIntervalPreference;
    private MelonPreferences_Entry<bool> _showHudPreference;

    private int _difficulty = 1;
    private bool _runActive;
    /// <summary>
    /// Incremented by both StartRun and StopRun. A spawn callback whose captured value no longer
    /// matches belongs to a stopped run and despawns its result.
    /// </summary>
    private int _runGeneration;
    private int _wave;
    private int _waveSize;
    private int _spawnedThisWave;
    /// <summary>
    /// Requests whose completion callback has not run yet. OnUpdate spawns only while this is zero,
    /// which keeps at most one request in flight.
    /// </summary>
    private int _pendingSpawns;
    private int _score;
    private bool _waveCleared;
    /// <summary>
    /// Set wherever a spawn fails. The stop itself happens in OnUpdate on a later frame.
    /// </summary>
    private bool _spawnFailed;
    /// <summary>
    /// Shared by both health warnings and reset in StartRun, so at most one such warning is logged
    /// per run.
    /// </summary>
    private bool _healthReadWarningLogged;
    private float _nextEnemyCheckTime;
    private GameObject _hudObject;
    private TextMeshProUGUI _hudText;
    private string _lastHudText = string.Empty;
    /// <summary>
    /// Does double duty: during a wave it is the earliest time for the next spawn request, and
    /// after a clear it is the end of the intermission.
    /// </summary>
    private float _nextActionTime;
    private float _spawnDeadline;
    /// <summary>
    /// Camera position captured at StartRun. The spawn ring stays centred here even if the player
    /// moves away.
    /// </summary>
    private Vector3 _arenaCenter;
    private string _currentModifier = string.Empty;
    private string _sceneName = string.Empty;

    public override void OnInitializeMelon()
    {
        MelonPreferences_Category preferences = MelonPreferences.CreateCategory("ChaosArena", "CHAOS ARENA");
        _bestWavePreference = preferences.CreateEntry("BestWave", 0, "Best wave");
        _difficultyPreference = preferences.CreateEntry(
            "Difficulty",
            1,
            "Difficulty",
            "0 = Easy, 1 = Standard, 2 = Nightmare.");
        _spawnRadiusPreference = preferences.CreateEntry(
            "SpawnRadius",
            DefaultSpawnRadius,
            "Spawn distance");
        _spawnIntervalPreference = preferences.CreateEntry(
            "SpawnInterval",
            DefaultSpawnInterval,
            "Spawn interval");
        _showHudPreference = preferences.CreateEntry("ShowHud", true, "Show run HUD");
        // Only the working copy is clamped here. The stored difficulty value is left as it is,
        // unlike the radius and interval below.
        _difficulty = Mathf.Clamp(_difficultyPreference.Value, 0, 2);
        // These ranges match the BoneMenu sliders (2–10 m and 0.25–5 s), so out-of-range saved
        // values are pulled back before the sliders read them.
        _spawnRadiusPreference.Value = Mathf.Clamp(_spawnRadiusPreference.Value, 2f, 10f);
        _spawnIntervalPreference.Value = Mathf.Clamp(_spawnIntervalPreference.Value, 0.25f, 5f);
        CreateBoneMenu();
        MelonLogger.Msg("Ready. Start a run from BoneMenu > CHAOS ARENA.");
    }

    private void CreateBoneMenu()
    {
        Page root = Page.Root.CreatePage("CHAOS ARENA", Color.red);
        Page settings = root.CreatePage("Settings", Color.white);
        root.CreateFunction("Start Run", Color.green, StartRun).SetTooltip(
            "Start a wave run around your current position in the active level.");
        root.CreateFunction("Stop Run / Clear Enemies", Color.yellow, StopRun).SetTooltip(
            "Stop the run and safely despawn its active enemies.");
        root.CreateFunction("Set Difficulty: Easy", Color.white, () => SetDifficulty(0));
        root.CreateFunction("Set Difficulty: Standard", Color.white, () => SetDifficulty(1));
        root.CreateFunction("Set Difficulty: Nightmare", Color.white, () => SetDifficulty(2));
        root.CreateFunction("Show Run Status", Color.cyan, ShowStatus).SetTooltip(
            "Write your current wave and score to the MelonLoader log.");

        // Turning the HUD off destroys it immediately. Turning it on mid-run rebuilds it on the
        // current camera, and outside a run it is built at the next StartRun.
        settings.CreateBool("Show Run HUD", Color.white, _showHudPreference.Value, value =>
        {
            _showHudPreference.Value = value;
            if (!value)
            {
                DestroyHud();
            }
            else if (_runActive)
            {
                Camera camera = FindGameplayCamera();
                if (camera != null)
                {
                    CreateHud(camera.transform);
                }
            }

            MelonPreferences.Save();
        }).SetTooltip("Show the wave and score display in the headset.");
        // Arguments are the start value, a step of 0.5, then the range 2–10. TryFindSpawnPosition
        // reads the preference on each call, so a change takes effect from the next spawn.
        settings.CreateFloat(
                "Spawn Distance (m)",
                Color.white,
                _spawnRadiusPreference.Value,
                0.5f,
                2f,
                10f,
                value => SaveFloatPreference(_spawnRadiusPreference, value))
            .SetTooltip("Distance around your start position where enemies appear.");
        // Step of 0.25 over 0.25–5 seconds. OnUpdate reads the value after every spawn request, so
        // changes apply mid-run.
        settings.CreateFloat(
                "Spawn Delay (s)",
                Color.white,
                _spawnIntervalPreference.Value,
                0.25f,
                0.25f,
                5f,
                value => SaveFloatPreference(_spawnIntervalPreference, value))
            .SetTooltip("Delay between enemy spawn requests.");
    }

    private static void SaveFloatPreference(
        MelonPreferences_Entry<float> preference,
        float value)
    {
        preference.Value = value;
        MelonPreferences.Save();
    }

    private void SetDifficulty(int difficulty)
    {
        // Refused during a run because BeginNextWave and SelectEnemyBarcode read _difficulty
        // throughout it.
        if (_runActive)
        {
            MelonLogger.Warning("Stop the current run before changing difficulty.");
            return;
        }
        _difficulty = Mathf.Clamp(difficulty, 0, 2);
        _difficultyPreference.Value = _difficulty;
        MelonPreferences.Save();
        MelonLogger.Msg("Difficulty set to " + DifficultyName(_difficulty) + ".");
    }

    private static string DifficultyName(int difficulty)
    {
        // Any value other than 0 or 2 is reported as Standard.
        return difficulty switch { 0 => "Easy", 2 => "Nightmare", _ => "Standard" };
    }

    /// <summary>
    /// Needs no active run, a usable camera and a named scene. The scene name is stored so that
    /// OnUpdate can stop the run once the level changes.
    /// </summary>
    private void StartRun()
    {
        if (_runActive)
        {
            MelonLogger.Warning("A CHAOS ARENA run is already active.");
            return;
        }
        Camera gameplayCamera = FindGameplayCamera();
        if (gameplayCamera == null)
        {
            MelonLogger.Error("Cannot start: no active gameplay camera was found. Load fully into a level and try again.");
            return;
        }

        _sceneName = SceneManager.GetActiveScene().name;
        if (string.IsNullOrEmpty(_sceneName))
        {
            MelonLogger.Error("Cannot start: the active BONELAB scene is not ready.");
            return;
        }

        // Makes any callback still pending from an earlier request recognisably stale.
        _runGeneration++;
        _arenaCenter = gameplayCamera.transform.position;
        _runActive = true;
        _wave = 0;
        _score = 0;
        _waveCleared = false;
        _spawnFailed = false;
        _healthReadWarningLogged = false;
        // Combined with BeginNextWave setting the same field, this lets the first spawn request go
        // out on the first OnUpdate of the run.
        _nextActionTime = Time.time;
        _nextEnemyCheckTime = 0f;
        _spawnDeadline = 0f;
        _enemies.Clear();
        // HUD creation errors are caught and the partial HUD removed, so the run continues without
        // a display.
        if (_showHudPreference.Value)
        {
            try
            {
                CreateHud(gameplayCamera.transform);
            }
            catch (Exception exception)
            {
                DestroyHud();
                MelonLogger.Error("The in-headset status display could not be created: " + exception);
            }
        }
        BeginNextWave();
        MelonLogger.Msg("Run started in " + _sceneName + ". Difficulty: " + DifficultyName(_difficulty) +
                        ". Preparing the first enemy now.");
    }

    private void BeginNextWave()
    {
        _wave++;
        _spawnedThisWave = 0;
        _pendingSpawns = 0;
        _waveCleared = false;
        _currentModifier = ChaosModifiers[_random.Next(ChaosModifiers.Length)];
        // For example, Standard wave 3 gives 1+3=4, Easy wave 3 gives 1+3/2=2 with integer
        // division, and Nightmare wave 1 gives 2+2=4. SWARM adds one, and the clamp then caps
        // every result at four.
        int waveSize = 1 + _wave;
        if (_difficulty == 0) waveSize = 1 + _wave / 2;
        else if (_difficulty == 2) waveSize += 2;
        if (_currentModifier == "SWARM") waveSize++;
        _waveSize = Mathf.Clamp(waveSize, 1, QuestEnemyLimit);
        _nextActionTime = Time.time;
        MelonLogger.Msg("WAVE " + _wave + " — " + _currentModifier + " (" + _waveSize + " enemies).");
    }

    /// <summary>
    /// The order matters: a scene change and a flagged failure both stop the run before anything
    /// else reads state. A timeout only sets the flag, so the actual stop happens on the next
    /// frame.
    /// </summary>
    public override void OnUpdate()
    {
        if (!_runActive)
        {
            return;
        }

        if (SceneManager.GetActiveScene().name != _sceneName)
        {
            MelonLogger.Warning("Level changed. Stopping the arena and clearing its enemies.");
            StopRun();
            return;
        }
        if (_spawnFailed)
        {
            _spawnFailed = false;
            StopRun();
            return;
        }

        if (_pendingSpawns > 0 && Time.time >= _spawnDeadline)
        {
            MelonLogger.Error("Enemy spawn did not complete within " +
                              SpawnTimeout +
                              " seconds. Stopping the run; check that this BONELAB level is fully loaded and the enemy spawnable is available.");
            _spawnFailed = true;
            return;
        }

        // Limits the reflection-based defeat checks to roughly four per second instead of every
        // frame.
        if (Time.time >= _nextEnemyCheckTime)
        {
            RemoveInactiveEnemies();
            _nextEnemyCheckTime = Time.time + 0.25f;
        }
        UpdateHud();

        // The delay is counted from the request, but because a new request also waits for
        // _pendingSpawns to reach zero, the real gap is whichever is longer: the interval or the
        // spawn time.
        if (_spawnedThisWave < _waveSize && _pendingSpawns == 0 && Time.time >= _nextActionTime)
        {
            SpawnNextEnemy();
            _nextActionTime = Time.time + _spawnIntervalPreference.Value;
        }
        else if (_spawnedThisWave == _waveSize && _pendingSpawns == 0 && _enemies.Count == 0)
        {
            // The first frame after the clear scores the wave: clearing wave 3 adds 300, for a
            // total of 600 after waves 1 to 3. Later frames just wait for the intermission to end.
            if (!_waveCleared)
            {
                _waveCleared = true;
                _score += _wave * 100;
                if (_wave > _bestWavePreference.Value)
                {
                    _bestWavePreference.Value = _wave;
                    MelonPreferences.Save();
                }
                _nextActionTime = Time.time + Intermission;
                MelonLogger.Msg("WAVE " + _wave + " CLEARED — score " + _score + ". Next wave in " + Intermission + " seconds.");
            }
            else if (Time.time >= _nextActionTime)
            {
                BeginNextWave();
            }
        }
    }

    /// <summary>
    /// Counters are updated before the asynchronous request is made, so OnUpdate sees the request
    /// as pending right away and won't issue another.
    /// </summary>
    private void SpawnNextEnemy()
    {
        string barcode = SelectEnemyBarcode();
        if (!TryFindSpawnPosition(_spawnedThisWave, _waveSize, out Vector3 spawnPosition))
        {
            MelonLogger.Error("Could not find a floor spawn point near the arena start. Move to an open area and start again.");
            _spawnFailed = true;
            return;
        }

        Vector3 direction = _arenaCenter - spawnPosition;
        direction.y = 0f;
        // If the spawn point lies within 0.1 m of the centre horizontally (squared length 0.01),
        // the direction is too short to aim along, so the default rotation is used.
        Quaternion rotation = direction.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(direction.normalized)
            : Quaternion.identity;
        // Captured by the callback so it can tell whether the run it belongs to is still current.
        int generation = _runGeneration;
        _pendingSpawns++;
        _spawnDeadline = Time.time + SpawnTimeout;
        // The slot is used up at request time, so a failed spawn still counts toward the wave. The
        // run stops in that case anyway.
        _spawnedThisWave++;
        MelonLogger.Msg("Requesting enemy " + _spawnedThisWave + " of " + _waveSize +
                        " for wave " + _wave + " (" + barcode + ").");

        try
        {
            var spawnable = new Spawnable
            {
                crateRef = new SpawnableCrateReference(barcode),
                policyData = null
            };
            AssetSpawner.Register(spawnable);
            // Each value is built with a dummy and then has hasValue cleared, so an empty nullable
            // is passed for these two arguments.
            Il2CppSystem.Nullable<Vector3> noScale = new Il2CppSystem.Nullable<Vector3>(Vector3.zero);
            noScale.hasValue = false;
            Il2CppSystem.Nullable<int> noPool = new Il2CppSystem.Nullable<int>(0);
            noPool.hasValue = false;
            var task = AssetSpawner.SpawnAsync(
                spawnable,
                spawnPosition,
                rotation,
                noScale,
                null,
                false,
                noPool,
                null,
                null,
                null);
            var awaiter = task.GetAwaiter();
            awaiter.OnCompleted(new Action(() =>
            {
                // This callback belongs to a run that has been stopped or restarted, so any enemy
                // it produced is despawned and not added to the new state.
                if (!_runActive || generation != _runGeneration)
                {
                    try
                    {
                        Poolee lateEnemy = awaiter.GetResult();
                        if (lateEnemy != null)
                        {
                            lateEnemy.Despawn();
                        }
                    }
                    catch (Exception exception)
                    {
                        MelonLogger.Warning("A stopped run's pending spawn could not be cleared: " + exception.Message);
                    }
                    return;
                }

                // The deadline is cleared along with the pending count so the timeout check in
                // OnUpdate no longer applies.
                _pendingSpawns = Mathf.Max(0, _pendingSpawns - 1);
                _spawnDeadline = 0f;
                Poolee enemy;
                try
                {
                    enemy = awaiter.GetResult();
                }
                catch (Exception exception)
                {
                    MelonLogger.Error("Enemy spawn failed: " + exception);
                    _spawnFailed = true;
                    return;
                }

                // Accepting a null here would leave _enemies empty, and OnUpdate would then treat
                // the wave as cleared.
                if (enemy == null)
                {
                    MelonLogger.Error("BONELAB could not spawn enemy barcode " + barcode +
                                      ". Ending this run instead of counting a failed spawn as a clear.");
                    _spawnFailed = true;
                    return;
                }

                _enemies.Add(enemy);
                MelonLogger.Msg("Enemy spawned successfully. Active enemies: " +
                                _enemies.Count + " / " + _waveSize + ".");
            }));
        }
        catch (Exception exception)
        {
            // The request failed before any callback was registered, so the pending count is
            // rolled back here. The spawned count keeps its increment.
            _pendingSpawns = Mathf.Max(0, _pendingSpawns - 1);
            MelonLogger.Error("Could not request an enemy spawn: " + exception);
            _spawnFailed = true;
        }
    }

    /// <summary>
    /// Modifiers take priority: CULT RUSH is all cultists, ARMORED is all guards, and MIXED BAG is
    /// a 50/50 split between the small peasant and the guard. Only SWARM falls through, and there
    /// Nightmare makes one roll in three a guard, with the rest drawn uniformly from
    /// StandardEnemies.
    /// </summary>
    private string SelectEnemyBarcode()
    {
        if (_currentModifier == "CULT RUSH") return Cultist;
        if (_currentModifier == "ARMORED") return SecurityGuard;
        if (_currentModifier == "MIXED BAG") return _random.Next(2) == 0 ? PeasantSmall : SecurityGuard;
        if (_difficulty == 2 && _random.Next(3) == 0) return SecurityGuard;
        return StandardEnemies[_random.Next(StandardEnemies.Length)];
    }

    /// <summary>
    /// Enemies are spread evenly around a circle. For example, with four enemies, index 1 starts at
    /// π/2 radians plus 0.37 rad per wave. If no floor is found there, the seven other directions,
    /// 45° apart, are tried in turn.
    /// </summary>
    private bool TryFindSpawnPosition(int enemyIndex, int enemyCount, out Vector3 spawnPosition)
    {
        const int angleSteps = 8;
        float baseAngle = (Mathf.PI * 2f * enemyIndex / Mathf.Max(1, enemyCount)) + (_wave * 0.37f);
        float radius = _spawnRadiusPreference.Value;

        for (int step = 0; step < angleSteps; step++)
        {
            float angle = baseAngle + ((Mathf.PI * 2f * step) / angleSteps);
            Vector3 offset = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
            // The ray starts 8 m above the ring point and reaches 24 m down, so it finds ground
            // between 8 m above and 16 m below the arena centre. Trigger colliders are ignored.
            Vector3 rayOrigin = _arenaCenter + offset + Vector3.up * 8f;
            if (Physics.Raycast(rayOrigin, Vector3.down, out RaycastHit hit, 24f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                // The spawn point is raised 0.2 m above the hit point.
                spawnPosition = hit.point + Vector3.up * 0.2f;
                return true;
            }
        }

        spawnPosition = Vector3.zero;
        return false;
    }

    /// <summary>
    /// The list is walked backwards so RemoveAt does not shift entries that have not been checked
    /// yet. Destroyed, deactivated or defeated enemies all free their slot.
    /// </summary>
    private void RemoveInactiveEnemies()
    {
        for (int index = _enemies.Count - 1; index >= 0; index--)
        {
            Poolee enemy = _enemies[index];
            if (enemy == null || enemy.gameObject == null || !enemy.gameObject.activeInHierarchy || IsEnemyDefeated(enemy))
            {
                _enemies.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// A disabled AIBrain counts as defeated. After that, health is sought on the brain itself,
    /// then on the brain's health member, then on a Health component. If nothing readable is found
    /// the result is false, and the enemy then stays listed until it is deactivated.
    /// </summary>
    private bool IsEnemyDefeated(Poolee enemy)
    {
        try
        {
            // The untyped lookup hands back a Component wrapper, which only TryCast turns into the
            // Behaviour under it.
            Behaviour aiBrain = enemy.gameObject.GetComponent("AIBrain")?.TryCast<Behaviour>();
            if (aiBrain == null)
            {
                WarnHealthDetectionUnavailable();
                return false;
            }

            if (!aiBrain.enabled)
            {
                return true;
            }

            float health;
            if (TryReadHealth(aiBrain, out health))
            {
                return health <= 0f;
            }

            // The brain's health member may be an object rather than a number, so it is fetched
            // and then searched for health members of its own.
            if (TryReadHealth(ReadMember(aiBrain, "health"), out health))
            {
                return health <= 0f;
            }

            Component healthComponent = enemy.gameObject.GetComponent("Health");
            if (healthComponent != null && TryReadHealth(healthComponent, out health))
            {
                return health <= 0f;
            }
        }
        catch (Exception exception)
        {
            if (!_healthReadWarningLogged)
            {
                _healthReadWarningLogged = true;
                MelonLogger.Warning("Could not inspect NPC health; defeated enemies will be cleared when BONELAB despawns them. " + exception.Message);
            }
            return false;
        }

        WarnHealthDetectionUnavailable();
        return false;
    }

    /// <summary>
    /// The first name in HealthMemberNames that yields a float, double or int wins, and other value
    /// types are skipped. An int of 0, for example, becomes 0f and reads as defeated.
    /// </summary>
    private static bool TryReadHealth(object target, out float health)
    {
        health = 0f;
        if (target == null)
        {
            return false;
        }

        foreach (string memberName in HealthMemberNames)
        {
            object value = ReadMember(target, memberName);
            if (value is float floatValue)
            {
                health = floatValue;
                return true;
            }
            if (value is double doubleValue)
            {
                health = (float)doubleValue;
                return true;
            }
            if (value is int intValue)
            {
                health = intValue;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Properties are checked before fields, and indexed properties are skipped. If neither is
    /// found the result is null. Any reflection exception propagates to the catch in
    /// IsEnemyDefeated.
    /// </summary>
    private static object ReadMember(object target, string name)
    {
        if (target == null)
        {
            return null;
        }

        Type type = target.GetType();
        PropertyInfo property = type.GetProperty(name, InstanceMemberFlags);
        if (property != null && property.GetIndexParameters().Length == 0)
        {
            return property.GetValue(target, null);
        }

        FieldInfo field = type.GetField(name, InstanceMemberFlags);
        return field != null ? field.GetValue(target) : null;
    }

    private void WarnHealthDetectionUnavailable()
    {
        if (_healthReadWarningLogged)
        {
            return;
        }
        _healthReadWarningLogged = true;
        MelonLogger.Warning("This BONELAB NPC did not expose readable health. Its wave slot clears after the NPC is despawned.");
    }

    /// <summary>
    /// Any previous HUD is removed first, so repeated calls never stack displays.
    /// </summary>
    private void CreateHud(Transform cameraTransform)
    {
        DestroyHud();
        _hudObject = new GameObject("ChaosArenaHUD");
        Canvas canvas = _hudObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.worldCamera = cameraTransform.GetComponent<Camera>();
        canvas.overrideSorting = true;
        canvas.sortingOrder = 100;
        // The HUD is parented without keeping its world position, so it follows the head about
        // 0.85 m ahead, offset left and down.
        _hudObject.transform.SetParent(cameraTransform, false);
        _hudObject.transform.localPosition = new Vector3(-0.31f, -0.17f, 0.85f);
        _hudObject.transform.localRotation = Quaternion.identity;
        // At this scale the 900×300 canvas below measures 0.54 m by 0.18 m.
        _hudObject.transform.localScale = Vector3.one * 0.0006f;
        // The Canvas turned the transform into a RectTransform, but the property hands back a
        // Transform wrapper, so the cast goes through TryCast as well.
        RectTransform rect = _hudObject.transform.TryCast<RectTransform>();
        rect.sizeDelta = new Vector2(900f, 300f);
        _hudText = _hudObject.AddComponent<TextMeshProUGUI>();
        _hudText.fontSize = 40f;
        _hudText.color = Color.white;
        _hudText.alignment = TextAlignmentOptions.TopLeft;
        _hudText.enableWordWrapping = false;
        _hudText.richText = false;
        _lastHudText = string.Empty;
        UpdateHud();
    }

    /// <summary>
    /// Runs every frame. The text is assigned only when the built string differs from the last one.
    /// During the intermission it shows a countdown rounded up, so 4.2 s remaining reads as 5s.
    /// </summary>
    private void UpdateHud()
    {
        if (_hudText == null)
        {
            return;
        }
        string statusLine = _waveCleared
            ? "NEXT WAVE IN " + Mathf.Max(0, Mathf.CeilToInt(_nextActionTime - Time.time)) + "s"
            : "WAVE " + _wave + "  //  " + _currentModifier;
        string hudText = "CHAOS ARENA\n" +
                         statusLine + "\n" +
                         "ENEMIES " + _enemies.Count + " / " + _waveSize + "\n" +
                         "SCORE " + _score + "  |  BEST " + _bestWavePreference.Value;
        if (hudText == _lastHudText)
        {
            return;
        }

        _hudText.text = hudText;
        _lastHudText = hudText;
    }

    /// <summary>
    /// References are cleared even if the object is already gone, so later null checks on _hudText
    /// stay accurate.
    /// </summary>
    private void DestroyHud()
    {
        if (_hudObject != null)
        {
            UnityEngine.Object.Destroy(_hudObject);
        }
        _hudObject = null;
        _hudText = null;
        _lastHudText = string.Empty;
    }

    private void ShowStatus()
    {
        if (!_runActive)
        {
            MelonLogger.Msg("No active CHAOS ARENA run. Best wave: " +
                            _bestWavePreference.Value + ".");
            return;
        }

        MelonLogger.Msg("CHAOS ARENA — Wave " + _wave + " (" + _currentModifier + "), score " + _score +
                        ", active enemies " + _enemies.Count + ".");
    }

    /// <summary>
    /// Raising the generation makes any in-flight callback despawn its own result. That is why
    /// _pendingSpawns can simply be zeroed here. _wave and _score are kept for the final log line.
    /// </summary>
    private void StopRun()
    {
        // With nothing to clean up, only the HUD is removed.
        if (!_runActive && _enemies.Count == 0 && _pendingSpawns == 0)
        {
            DestroyHud();
            return;
        }

        _runActive = false;
        _runGeneration++;
        _spawnFailed = false;
        // Each despawn is wrapped separately, so one failure does not leave the remaining enemies
        // in place.
        for (int index = _enemies.Count - 1; index >= 0; index--)
        {
            Poolee enemy = _enemies[index];
            if (enemy != null)
            {
                try
                {
                    enemy.Despawn();
                }
                catch (Exception exception)
                {
                    MelonLogger.Warning("Could not despawn an arena enemy: " + exception.Message);
                }
            }
        }
        _enemies.Clear();
        _pendingSpawns = 0;
        _spawnDeadline = 0f;
        _nextEnemyCheckTime = 0f;
        DestroyHud();
        MelonLogger.Msg("CHAOS ARENA stopped at wave " + _wave + " with score " + _score + ".");
    }

    public override void OnDeinitializeMelon()
    {
        // Unloading during a run despawns its enemies. Otherwise only the HUD is removed.
        if (_runActive)
        {
            StopRun();
        }
        else
        {
            DestroyHud();
        }
    }

    /// <summary>
    /// Camera.main is preferred when it is enabled and active. Otherwise the first active camera
    /// tagged MainCamera is used, and failing that the active camera with the highest depth.
    /// Returns null when no camera qualifies.
    /// </summary>
    private static Camera FindGameplayCamera()
    {
        Camera main = Camera.main;
        if (main != null && main.enabled && main.gameObject.activeInHierarchy)
        {
            return main;
        }

        Camera[] cameras = UnityEngine.Object.FindObjectsOfType<Camera>();
        Camera fallback = null;
        for (int index = 0; index < cameras.Length; index++)
        {
            Camera camera = cameras[index];
            if (camera == null || !camera.enabled || !camera.gameObject.activeInHierarchy)
            {
                continue;
            }
            if (camera.CompareTag("MainCamera"))
            {
                return camera;
            }
            if (fallback == null || camera.depth > fallback.depth)
            {
                fallback = camera;
            }
        }
        return fallback;
    }
}
