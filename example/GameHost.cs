// Plays the game's part for the mod: loads it as the loader does, puts the player in a level,
// runs its frames and presses its menu.
using System;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ChaosArena.Example;

public sealed class GameHost
{
    private const float FrameTime = 0.05f;

    public GameHost(string level)
    {
        // The loader creates the mod that the assembly's MelonInfo names.
        MelonInfoAttribute info = Assembly.Load("ChaosArena").GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mod.OnInitializeMelon();
        LoadLevel(level);
    }

    public MelonMod Mod { get; }
    public Camera Player { get; private set; }

    public string HudText
    {
        get { return UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault()?.text; }
    }

    // The player stands in the level with his head, the main camera, 1.7 m over the ground.
    public void LoadLevel(string level)
    {
        SceneManager.LoadScene(level);
        var head = new GameObject("Player Head") { tag = "MainCamera" };
        head.transform.position = new Vector3(0f, 1.7f, 0f);
        Player = head.AddComponent<Camera>();
    }

    // A path such as "CHAOS ARENA > Settings > Spawn Delay (s) +"; false when it names no element.
    public bool Press(string path)
    {
        string[] names = path.Split(" > ");
        string step = names[^1].EndsWith(" +") || names[^1].EndsWith(" -") ? names[^1][^1..] : null;
        if (step != null)
        {
            names[^1] = names[^1][..^2];
        }
        Element element = Page.Root;
        foreach (string name in names)
        {
            element = (element as Page)?.Elements.LastOrDefault(child => child.ElementName == name);
        }
        switch (element)
        {
            case FloatElement slider when step != null:
                slider.Press(step == "+");
                return true;
            case FunctionElement function when step == null:
                function.Press();
                return true;
            case BoolElement toggle when step == null:
                toggle.Press();
                return true;
            default:
                return false;
        }
    }

    public void Wait(float seconds)
    {
        for (int frame = 0; frame < MathF.Round(seconds / FrameTime); frame++)
        {
            Time.time += FrameTime;
            Mod.OnUpdate();
        }
    }

    // The player defeats every active NPC.
    public void Kill()
    {
        foreach (AIBrain brain in UnityEngine.Object.FindObjectsOfType<AIBrain>())
        {
            brain.curr_Health = 0f;
        }
    }
}
