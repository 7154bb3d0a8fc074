/*
 * Drives the mod end to end through GameHost. Each test seeds UserData/MelonPreferences.cfg,
 * starts a host on a level, presses BoneMenu paths and advances simulated time in 0.05 s frames
 * with Wait. It then checks the captured console log, the rewritten preferences file, the HUD text
 * and the Poolee objects that are active. Wave sizes and modifiers are read back from the mod's
 * own announcements with a regular expression, so random choices are checked against what was
 * announced, not fixed in advance. The constructor must redirect the working directory and the
 * console before Load runs, and Dispose undoes both, since the stubs and Console are process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using ChaosArena.Example;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using Xunit;

namespace ChaosArena.Tests;

// The mod is driven through the example's host, as the loader and the game join it. The stand-ins
// keep the engine's state in statics, so each test has its own working directory and level.
public sealed class ChaosArenaModTests : IDisposable
{
    /// <summary>
    /// Receives everything the mod writes, since the stub MelonLogger prints to Console; Log reads
    /// it back whole, so an assertion matches anywhere in the test's output so far.
    /// </summary>
    private readonly StringWriter _log = new();
    private readonly TextWriter _console = Console.Out;
    private readonly string _startDirectory = Directory.GetCurrentDirectory();
    /// <summary>
    /// A fresh temporary folder for each test, so the preferences file that one test saves is never
    /// read by the next.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("chaos-arena-").FullName;

    public ChaosArenaModTests()
    {
        // Must come before Load, since the stub resolves UserData/MelonPreferences.cfg against the
        // current directory at each read and save. The current directory and Console.Out are
        // process-wide, so this relies on xUnit running the tests of one class one after another.
        Directory.SetCurrentDirectory(_directory);
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.SetCurrentDirectory(_startDirectory);
        // Recursive, because the mod's saves leave UserData and its file inside the folder.
        Directory.Delete(_directory, true);
    }

    private string Log
    {
        get { return _log.ToString(); }
    }

    private static string Preferences
    {
        get { return File.ReadAllText("UserData/MelonPreferences.cfg"); }
    }

    private static GameHost Load(string preferences = "")
    {
        Directory.CreateDirectory("UserData");
        // The section header is needed because the stub's CreateCategory reads only key = value
        // lines under a header that matches the category; a seeded "BestWave = 3" is picked up
        // only because it follows it. The default empty argument leaves the mod on its defaults.
        File.WriteAllText("UserData/MelonPreferences.cfg", "[ChaosArena]\n" + preferences);
        // Building the host loads the level, which destroys every object left by an earlier test.
        return new GameHost("Test Level");
    }

    private static GameObject[] Enemies()
    {
        // Every Poolee on an active object, so enemies that were killed but not despawned still
        // count, while a despawned one drops out.
        return UnityEngine.Object.FindObjectsOfType<Poolee>().Select(poolee => poolee.gameObject).ToArray();
    }

    // The modifier and size that the mod announced for a wave.
    private (string Modifier, int Size) Wave(int wave)
    {
        // The space and dash after the number keep wave 1 from matching a wave 10 line or "WAVE 1
        // CLEARED", and Regex.Match takes the first announcement of that wave. For example, "WAVE
        // 2 — SWARM (4 enemies)" gives ("SWARM", 4).
        Match match = Regex.Match(Log, "WAVE " + wave + " — (.+) \\((\\d+) enemies\\)");
        Assert.True(match.Success, "wave " + wave + " was not announced");
        return (match.Groups[1].Value, int.Parse(match.Groups[2].Value));
    }

    // Spawned on the floor (0.2 m above it) at the spawn distance from where the player stood.
    private static void AssertAroundPlayer(GameObject[] enemies, float distance)
    {
        Assert.All(enemies, enemy =>
        {
            Vector3 position = enemy.transform.position;
            Assert.Equal(0.2f, position.y, 3);
            // The horizontal distance from the origin, where the host's player head stands at x =
            // z = 0; the height is checked separately.
            Assert.Equal(distance, MathF.Sqrt(position.x * position.x + position.z * position.z), 3);
        });
    }

    [Fact]
    public void LoadingCreatesTheModAndItsMenu()
    {
        GameHost host = Load();

        Assert.IsType<ChaosArenaMod>(host.Mod);
        // Last, because Page.Root is static and every earlier host in the process added its own
        // CHAOS ARENA page; GameHost.Press also picks the last match.
        var page = (Page)Page.Root.Elements.Last(element => element.ElementName == "CHAOS ARENA");
        Assert.Equal(
            new[]
            {
                "Settings", "Start Run", "Stop Run / Clear Enemies", "Set Difficulty: Easy",
                "Set Difficulty: Standard", "Set Difficulty: Nightmare", "Show Run Status"
            },
            page.Elements.Select(element => element.ElementName));
        Assert.Contains("Ready. Start a run from BoneMenu > CHAOS ARENA.", Log);
    }

    [Fact]
    public void StartRunSpawnsTheWaveOnePerDelayAroundThePlayer()
    {
        GameHost host = Load();

        Assert.True(host.Press("CHAOS ARENA > Start Run"));
        Assert.Contains("Run started in Test Level. Difficulty: Standard.", Log);
        // The checks below expect a second enemy, so the wave must hold at least two.
        Assert.True(Wave(1).Size >= 2);
        // 1.15 s is 23 frames, and only one enemy exists by then; after 0.2 s more (1.35 s) there
        // are two, so the second spawn falls between those times.
        host.Wait(1.15f);
        Assert.Single(Enemies());
        host.Wait(0.2f);
        GameObject[] enemies = Enemies();
        Assert.Equal(2, enemies.Length);
        AssertAroundPlayer(enemies, 4.5f);
        Assert.All(enemies, enemy =>
        {
            // The enemy's forward (+z) turned by its rotation points at the player.
            Vector3 position = enemy.transform.position;
            Quaternion rotation = enemy.transform.localRotation;
            // These are the x and z of (0, 0, 1) rotated by the quaternion. Requiring them to
            // equal the unit horizontal vector from enemy to player also requires a level forward,
            // since any tilt would shorten them.
            Assert.Equal(-position.x / 4.5f, 2f * (rotation.x * rotation.z + rotation.w * rotation.y), 3);
            Assert.Equal(-position.z / 4.5f, 1f - 2f * (rotation.x * rotation.x + rotation.y * rotation.y), 3);
        });
    }

    [Fact]
    public void ClearingAWaveScoresSavesTheBestWaveAndBeginsTheNextAfterFiveSeconds()
    {
        GameHost host = Load();
        host.Press("CHAOS ARENA > Start Run");
        // Waiting 1.25 s for each enemy lets the whole wave spawn before the kill.
        host.Wait(Wave(1).Size * 1.25f);

        host.Kill();
        // Gives the mod frames in which to notice the kill.
        host.Wait(0.3f);
        Assert.Contains("WAVE 1 CLEARED — score 100. Next wave in 5 seconds.", Log);
        Assert.Contains("BestWave = 1", Preferences);
        // 4.8 s after the kill there is no wave 2 yet, and by 5.4 s there is, which brackets the
        // announced five-second break.
        host.Wait(4.5f);
        Assert.DoesNotContain("WAVE 2", Log);
        host.Wait(0.6f);
        Assert.Contains("WAVE 2 — ", Log);
    }

    [Fact]
    public void TheHudShowsTheRunAndFollowsItsSetting()
    {
        GameHost host = Load();
        host.Press("CHAOS ARENA > Start Run");
        host.Wait(0.1f);
        (string modifier, int size) = Wave(1);
        // At 0.1 s one enemy of the wave has spawned; BEST is 0 because the seeded file holds no
        // BestWave.
        Assert.Equal("CHAOS ARENA\nWAVE 1  //  " + modifier + "\nENEMIES 1 / " + size + "\nSCORE 0  |  BEST 0", host.HudText);

        host.Wait(size * 1.25f);
        host.Kill();
        host.Wait(0.3f);
        // After the clear, the score is 100 for the wave and BEST 1 comes from the best wave just
        // saved.
        Assert.Equal("CHAOS ARENA\nNEXT WAVE IN 5s\nENEMIES 0 / " + size + "\nSCORE 100  |  BEST 1", host.HudText);

        host.Press("CHAOS ARENA > Settings > Show Run HUD");
        // Null means no text component remains on an active object, and the setting is saved at
        // once.
        Assert.Null(host.HudText);
        Assert.Contains("ShowHud = False", Preferences);
        host.Press("CHAOS ARENA > Settings > Show Run HUD");
        Assert.StartsWith("CHAOS ARENA\nNEXT WAVE IN", host.HudText);
    }

    [Fact]
    public void StopRunDespawnsItsEnemiesAndRemovesTheHud()
    {
        GameHost host = Load();
        host.Press("CHAOS ARENA > Start Run");
        host.Wait(1.5f);
        // Taken before stopping, because Enemies() lists only active objects and would return none
        // afterwards.
        GameObject[] enemies = Enemies();
        Assert.Equal(2, enemies.Length);

        host.Press("CHAOS ARENA > Stop Run / Clear Enemies");
        // Stopping leaves the enemies in existence but inactive.
        Assert.All(enemies, enemy => Assert.False(enemy.activeInHierarchy));
        Assert.Null(host.HudText);
        Assert.Contains("CHAOS ARENA stopped at wave 1 with score 0.", Log);
    }

    [Fact]
    public void DifficultyIsSavedAndLockedDuringARun()
    {
        GameHost host = Load();
        host.Press("CHAOS ARENA > Set Difficulty: Nightmare");
        Assert.Contains("Difficulty set to Nightmare.", Log);
        // The difficulty is stored as an index, with Nightmare at 2.
        Assert.Contains("Difficulty = 2", Preferences);

        host.Press("CHAOS ARENA > Start Run");
        host.Press("CHAOS ARENA > Set Difficulty: Easy");
        Assert.Contains("[WARNING] Stop the current run before changing difficulty.", Log);
        // The refused change leaves the saved value at 2.
        Assert.Contains("Difficulty = 2", Preferences);
    }

    [Fact]
    public void ShowRunStatusGivesTheBestWaveOrTheRun()
    {
        // A best wave seeded in the file is read when the mod loads.
        GameHost host = Load("BestWave = 3\n");
        host.Press("CHAOS ARENA > Show Run Status");
        Assert.Contains("No active CHAOS ARENA run. Best wave: 3.", Log);

        host.Press("CHAOS ARENA > Start Run");
        host.Wait(0.1f);
        host.Press("CHAOS ARENA > Show Run Status");
        Assert.Contains("CHAOS ARENA — Wave 1 (" + Wave(1).Modifier + "), score 0, active enemies 1.", Log);
    }

    [Fact]
    public void SpawnSettingsStepWithinTheirBoundsAreSavedAndUsed()
    {
        GameHost host = Load();
        // The expected 10 and 0.25 are where FloatElement.Press's clamp holds the values; the
        // trailing \n makes each assertion match the whole saved value.
        for (int press = 0; press < 12; press++)
        {
            host.Press("CHAOS ARENA > Settings > Spawn Distance (m) +");
        }
        for (int press = 0; press < 5; press++)
        {
            host.Press("CHAOS ARENA > Settings > Spawn Delay (s) -");
        }
        Assert.Contains("SpawnRadius = 10\n", Preferences);
        Assert.Contains("SpawnInterval = 0.25\n", Preferences);

        host.Press("CHAOS ARENA > Start Run");
        // With a 0.25 s delay, 0.4 s is enough for two spawns.
        host.Wait(0.4f);
        Assert.Equal(2, Enemies().Length);
        AssertAroundPlayer(Enemies(), 10f);
    }

    [Fact]
    public void ALevelChangeStopsTheRunAndClearsItsEnemies()
    {
        GameHost host = Load();
        host.Press("CHAOS ARENA > Start Run");
        host.Wait(0.1f);

        // LoadLevel destroys every object at once, the mod's own included, and the 2 s wait gives
        // the mod frames in which to notice.
        host.LoadLevel("Another Level");
        host.Wait(2f);
        Assert.Contains("[WARNING] Level changed. Stopping the arena and clearing its enemies.", Log);
        Assert.Contains("CHAOS ARENA stopped at wave 1 with score 0.", Log);
        Assert.Empty(Enemies());
        host.Press("CHAOS ARENA > Show Run Status");
        // The run itself has ended, not just its enemies.
        Assert.Contains("No active CHAOS ARENA run.", Log);
    }

    [Fact]
    public void UnloadingTheModStopsARunningRun()
    {
        GameHost host = Load();
        host.Press("CHAOS ARENA > Start Run");
        host.Wait(0.1f);
        GameObject enemy = Enemies().Single();

        // Unloading alone, with no menu press, must despawn the enemy and remove the HUD.
        host.Mod.OnDeinitializeMelon();
        Assert.False(enemy.activeInHierarchy);
        Assert.Null(host.HudText);
        Assert.Contains("CHAOS ARENA stopped at wave 1 with score 0.", Log);
    }

    [Theory]
    [InlineData("Easy", new[] { 1, 2, 2, 3 })]
    [InlineData("Standard", new[] { 2, 3, 4, 5 })]
    [InlineData("Nightmare", new[] { 4, 5, 6, 7 })]
    public void WaveSizeFollowsDifficultyAndSwarmUpToFour(string difficulty, int[] sizes)
    {
        GameHost host = Load();
        host.Press("CHAOS ARENA > Set Difficulty: " + difficulty);
        host.Press("CHAOS ARENA > Start Run");
        for (int wave = 1; wave <= sizes.Length; wave++)
        {
            (string modifier, int size) = Wave(wave);
            // Every expected size is capped at 4, and SWARM adds one before the cap: Easy wave 2
            // under SWARM expects 2 + 1 = 3, while Nightmare wave 3 expects 4 whatever the
            // modifier.
            Assert.Equal(Math.Min(4, sizes[wave - 1] + (modifier == "SWARM" ? 1 : 0)), size);
            // Spawn the whole wave, kill it, then wait past the five-second break so that the next
            // wave is announced.
            host.Wait(size * 1.25f);
            host.Kill();
            host.Wait(5.5f);
        }
    }

    [Fact]
    public void ModifiersChooseTheEnemies()
    {
        GameHost host = Load();
        host.Press("CHAOS ARENA > Start Run");
        var seen = new HashSet<string>();
        GameObject[] before = Array.Empty<GameObject>();
        // Modifiers are drawn at random: waves go on until every one has been seen.
        for (int wave = 1; wave <= 100 && seen.Count < 4; wave++)
        {
            (string modifier, int size) = Wave(wave);
            host.Wait(size * 1.25f);
            // Only enemies new since the last wave are checked, because killed ones may still be
            // active; the part of each name after its last dot is compared with the barcode
            // endings below.
            string[] spawned = Enemies().Except(before).Select(enemy => enemy.name[(enemy.name.LastIndexOf('.') + 1)..]).ToArray();
            // Any other modifier, SWARM among them, may draw from the whole pool.
            string[] allowed = modifier switch
            {
                "CULT RUSH" => new[] { "NPCCultist" },
                "ARMORED" => new[] { "NPCSecurityGuard" },
                "MIXED BAG" => new[] { "NPCPeasantMaleS", "NPCSecurityGuard" },
                _ => new[] { "NPCPeasantMaleS", "NPCPeasantMaleM", "NPCPeasantMaleL", "NPCCultist" }
            };
            Assert.Equal(size, spawned.Length);
            Assert.All(spawned, barcode => Assert.Contains(barcode, allowed));
            seen.Add(modifier);
            host.Kill();
            before = Enemies();
            host.Wait(5.5f);
        }
        // Four different modifiers must have appeared within 100 waves.
        Assert.Equal(4, seen.Count);
    }

    // NPC brains of other shapes, found by their type's name as the game's are.
    private sealed class AIBrain : Behaviour
    {
        /// <summary>
        /// These nested types hide the game's AIBrain inside this class yet share its type name,
        /// which is what GetComponent(string) matches. A health of 0 is meant to make the NPC read
        /// as defeated.
        /// </summary>
        public HealthState health = new();
    }

    private sealed class HealthState
    {
        public float currentHealth = 0f;
    }

    private sealed class Health : Component
    {
        /// <summary>
        /// An int health field, also at 0.
        /// </summary>
        public int e_health = 0;
    }

    [Theory]
    [InlineData("disabled brain")]
    [InlineData("health member")]
    [InlineData("Health component")]
    public void DefeatIsReadFromTheNpcsBrainOrHealth(string shape)
    {
        // A 5 s delay keeps the wave to its first enemy during the 0.4 s of this test.
        GameHost host = Load("SpawnInterval = 5\n");
        host.Press("CHAOS ARENA > Start Run");
        host.Wait(0.1f);
        GameObject enemy = Enemies().Single();
        var brain = (Behaviour)enemy.GetComponent("AIBrain");
        if (shape == "disabled brain")
        {
            brain.enabled = false;
        }
        else
        {
            // In the stub a destroyed component leaves the object's list at once, so only the
            // replacement brain is found.
            UnityEngine.Object.Destroy(brain);
            enemy.AddComponent<AIBrain>();
            if (shape == "Health component")
            {
                // With the brain's health member null, only the Health component can show the
                // defeat.
                enemy.GetComponent<AIBrain>().health = null;
                enemy.AddComponent<Health>();
            }
        }

        host.Wait(0.3f);
        host.Press("CHAOS ARENA > Show Run Status");
        Assert.Contains("active enemies 0.", Log);
        // Each shape must be read without any warning.
        Assert.DoesNotContain("[WARNING]", Log);
    }

    [Fact]
    public void WithNoReadableHealthOneWarningARunAndTheSlotClearsOnceDespawned()
    {
        GameHost host = Load("SpawnInterval = 5\n");
        host.Press("CHAOS ARENA > Start Run");
        // 5.1 s with a 5 s delay gives the first enemy plus the one due at 5 s.
        host.Wait(5.1f);
        GameObject[] enemies = Enemies();
        Assert.Equal(2, enemies.Length);
        foreach (GameObject enemy in enemies)
        {
            // With no brain and no Health component, the NPC has no health the mod can read.
            UnityEngine.Object.Destroy((Component)enemy.GetComponent("AIBrain"));
        }

        host.Wait(0.3f);
        host.Press("CHAOS ARENA > Show Run Status");
        Assert.Contains("active enemies 2.", Log);
        // Despawning deactivates the object, which frees its slot even though its health was never
        // read.
        enemies[0].GetComponent<Poolee>().Despawn();
        host.Wait(0.3f);
        host.Press("CHAOS ARENA > Show Run Status");
        Assert.Contains("active enemies 1.", Log);
        // One warning for the run, though two enemies were unreadable.
        Assert.Single(Regex.Matches(Log, "did not expose readable health"));
    }

    [Fact]
    public void HandEditedPreferencesOutOfRangeAreClampedOnLoad()
    {
        // Difficulty 7 ends up as Nightmare, the highest, and radius 50 becomes 10. The zero delay
        // is raised too, since only two enemies of the Nightmare wave spawn in 0.4 s.
        GameHost host = Load("Difficulty = 7\nSpawnRadius = 50\nSpawnInterval = 0\n");
        host.Press("CHAOS ARENA > Start Run");
        Assert.Contains("Difficulty: Nightmare.", Log);

        host.Wait(0.4f);
        Assert.Equal(2, Enemies().Length);
        AssertAroundPlayer(Enemies(), 10f);
    }

    [Fact]
    public void StartRunIsRefusedWithoutACameraOrFloorAndDuringARun()
    {
        GameHost host = Load();
        // The stub's Camera.main skips disabled cameras, so the head is no longer found.
        host.Player.enabled = false;
        host.Press("CHAOS ARENA > Start Run");
        Assert.Contains("[ERROR] Cannot start: no active gameplay camera was found.", Log);
        Assert.DoesNotContain("Run started", Log);

        // Too high over the ground for the spawn rays to reach it.
        host.Player.enabled = true;
        // This start gets through and then stops when no floor point is found, which is why the
        // stopped message follows.
        host.Player.transform.position = new Vector3(0f, 20f, 0f);
        host.Press("CHAOS ARENA > Start Run");
        host.Wait(0.1f);
        Assert.Contains("[ERROR] Could not find a floor spawn point near the arena start.", Log);
        Assert.Contains("CHAOS ARENA stopped at wave 1 with score 0.", Log);
        Assert.Empty(Enemies());

        host.Player.transform.position = new Vector3(0f, 1.7f, 0f);
        host.Press("CHAOS ARENA > Start Run");
        host.Press("CHAOS ARENA > Start Run");
        Assert.Contains("[WARNING] A CHAOS ARENA run is already active.", Log);
        // Two starts got through: the one at 20 m and the one at 1.7 m. The start with no camera
        // and the one during a run were refused.
        Assert.Equal(2, Regex.Matches(Log, "Run started").Count);
    }
}
