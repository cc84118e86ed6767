// The host's part: loads MelvoDex as BepInEx would, then plays the game's side from commands read
// on standard input, one a line. It prints the plug-in's log and, on `dump`, the object tree.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using MelvoDex.Example;
using UnityEngine;
using UnityEngine.SceneManagement;

Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
ManualLogSource.Listeners += (source, level, data) => Console.WriteLine($"[{level,-7}:{source.SourceName}] {data}");
Debug.Logged += line => Console.WriteLine("[Unity  ] " + line);
new GameObject("BepInEx_Manager").AddComponent<MelvoDex.Plugin>();
GameWorld.Start();
Console.WriteLine("Hosting LCSaveFile1. Commands: tick [frames], host [save], client <id> [save], join <id>, leave <id>, suit <id>, grant <n> [milestone], land, goto <name>, interact, key <key>, fire, reset, dump, quit");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "tick":
                int frames = words.Length > 1 ? int.Parse(words[1]) : 1;
                for (int i = 0; i < frames; i++) EngineLoop.Tick();
                Console.WriteLine($"t = {Time.time:0.00} s");
                break;
            case "host": GameWorld.Start(true, 0, words.Length > 1 ? words[1] : "LCSaveFile1"); break;
            case "client": GameWorld.Start(false, ulong.Parse(words[1]), words.Length > 2 ? words[2] : "LCSaveFile1"); break;
            case "join": GameWorld.Join(ulong.Parse(words[1])); break;
            case "leave": GameWorld.Leave(ulong.Parse(words[1])); break;
            case "suit":
                UnlockableSuit rack = new GameObject("SuitRack").AddComponent<UnlockableSuit>();
                rack.suitID = int.Parse(words[1]);
                rack.SwitchSuitToThis(GameWorld.Local);
                UnityEngine.Object.Destroy(rack.gameObject);
                Console.WriteLine($"Local player wears suit {GameWorld.Local.currentSuitID}");
                break;
            case "grant":
                var request = new MelvoDex.ExternalTokenGrantRequest(int.Parse(words[1]), "example", words.Length > 2 ? words[2] : null, null);
                Console.WriteLine("Grant to connected players: " + (MelvoDex.ExternalTokenGrantApi.TryGrantConnectedPlayers(request) ? "sent" : "refused"));
                break;
            case "land":
                GameWorld.Land();
                foreach (GameObject scrap in GameWorld.Moon.spawnedScrap) Console.WriteLine($"  {scrap.name} at {scrap.transform.position}");
                break;
            case "goto":
                Console.WriteLine(GameWorld.WalkTo(words[1]) != null ? "Local player looks at " + words[1] : "Nothing named " + words[1]);
                break;
            case "key":
                string path = "<Keyboard>/" + words[1].ToLowerInvariant();
                Console.WriteLine($"{path}: {LethalCompanyInputUtils.Api.LcInputActions.PressPath(path)} keybind(s) pressed");
                EngineLoop.Tick();
                LethalCompanyInputUtils.Api.LcInputActions.PressPath(path, false);
                break;
            case "interact": GameWorld.Local.BeginGrabObject(); break;
            case "fire": GameWorld.Game.ResetSavedGameValues(); GameWorld.Round.ResetShip(); break;
            case "reset": GameWorld.Round.ResetShip(); break;
            case "dump":
                foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) Dump(root.transform, 0);
                break;
            case "quit": return;
            default: Console.WriteLine("Unknown command: " + words[0]); break;
        }
    }
    catch (Exception e) { Console.WriteLine("Error: " + e.Message); }
}

static void Dump(Transform t, int depth)
{
    if (!t.gameObject.activeInHierarchy) return;
    Component[] parts = t.gameObject.GetComponents<Component>();
    string texts = string.Join(" ", parts.Select(c => c.GetType().GetProperty("text")?.GetValue(c) as string)
        .Where(s => !string.IsNullOrEmpty(s)).Select(s => "\"" + s + "\""));
    string kinds = string.Join(",", parts.Where(c => c is not Transform).Select(c => c.GetType().Name));
    Console.WriteLine(new string(' ', depth * 2) + t.gameObject.name + (kinds.Length > 0 ? " [" + kinds + "]" : "") + (texts.Length > 0 ? " " + texts : ""));
    for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1);
}
