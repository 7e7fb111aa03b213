// The start, standing in for the loader and the game's main loop: loads the plugin as BepInEx
// does, then runs one frame for each line of standard input (see README).
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using StandIns;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

Paths.ConfigPath = Directory.CreateDirectory(Path.Combine("BepInEx", "config")).FullName;
var plugin = new EnemyAiToggle.Plugin();
plugin.Load();

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 2);
    KeyCode[] pressed = Array.Empty<KeyCode>();
    try
    {
        switch (words[0])
        {
            case "": break;
            case "spawn": Game.Spawn(words[1]); break;
            case "kill": Game.Kill(words[1]); break;
            case "list": Game.List(); break;
            case "sleep": Game.Sleep(); break;
            case "language": LocalizationSettings.SelectedLocale = new Locale(words[1]); break;
            case "guest": BoltNetwork.isClient = words[1] == "on"; break;
            case "set":
                // "set Section/Key value": the section ends at '/', the key at the next space
                int slash = words[1].IndexOf('/'), space = words[1].IndexOf(' ', slash);
                plugin.Config[new ConfigDefinition(words[1][..slash], words[1][(slash + 1)..space])]
                    .SetSerializedValue(words[1][(space + 1)..]);
                break;
            default: pressed = new[] { Enum.Parse<KeyCode>(words[0], true) }; break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"[Host] '{line}' not done: {e.Message}");
    }
    Game.Frame(pressed);
}
