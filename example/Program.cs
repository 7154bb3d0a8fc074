// The start: one command a line from standard input, until "quit" or the end of input.
using System;
using System.Globalization;
using ChaosArena.Example;

var host = new GameHost("Arena");
string shownHud = null;
string line;
while ((line = Console.ReadLine()) != null && line != "quit")
{
    string[] words = line.Split(' ', 2);
    if (words[0] == "wait" && words.Length == 2
        && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
    {
        host.Wait(seconds);
    }
    else if (line == "kill")
    {
        host.Kill();
    }
    else if (words[0] == "level" && words.Length == 2)
    {
        host.LoadLevel(words[1]);
    }
    else if (!host.Press(line))
    {
        Console.WriteLine("Unknown command or menu element: " + line);
    }

    // The headset's view, whenever it has changed.
    string hud = host.HudText;
    if (hud != null && hud != shownHud)
    {
        Console.WriteLine("  [HUD] " + hud.Replace("\n", "\n  [HUD] "));
    }
    shownHud = hud;
}
host.Mod.OnDeinitializeMelon();
