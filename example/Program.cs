// The host's part: loads MelvoDex as BepInEx would, then plays the game's side from commands read
// on standard input, one a line. It prints the plug-in's log and, on `dump`, the object tree.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using MelvoDex.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

// This must be set before the plug-in is added, because the progression config file is placed
// under Paths.ConfigPath.
Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
// The level is left-aligned to seven characters, so the source names line up.
ManualLogSource.Listeners += (source, level, data) => Console.WriteLine($"[{level,-7}:{source.SourceName}] {data}");
Debug.Logged += line => Console.WriteLine("[Unity  ] " + line);
// The plug-in is created before the first lobby starts.
new GameObject("BepInEx_Manager").AddComponent<MelvoDex.Plugin>();
// The default lobby is the host on LCSaveFile1 with 4 slots.
GameWorld.Start();
Console.WriteLine("Hosting LCSaveFile1. Commands: tick [frames], host [save], client <id> [save], join <id>, leave <id>, suit <id>, grant <n> [milestone], land, goto <name>, interact, key <key>, talk <slot> [on|off] [hand], gesture <id> point|inspire|cancel [tier], throw <id>, click <button>, rankup <upgrade>, fire, reset, dump, quit");

string line;
// The loop ends when standard input ends. Removing empty entries lets repeated spaces separate
// words.
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // An exception from any command is printed and the loop goes on. This covers a bad number as
    // well as a missing word, which makes indexing into words throw.
    try
    {
        switch (words[0])
        {
            case "tick":
                // Without a count, tick advances one frame.
                int frames = words.Length > 1 ? int.Parse(words[1]) : 1;
                for (int i = 0; i < frames; i++) EngineLoop.Tick();
                Console.WriteLine($"t = {Time.time:0.00} s");
                break;
            // The host gets client id 0, but Start uses the id only for a client.
            case "host": GameWorld.Start(true, 0, words.Length > 1 ? words[1] : "LCSaveFile1"); break;
            // A client needs an id, and that id keys its entry in the round's client list.
            case "client": GameWorld.Start(false, ulong.Parse(words[1]), words.Length > 2 ? words[2] : "LCSaveFile1"); break;
            case "join": GameWorld.Join(ulong.Parse(words[1])); break;
            case "leave": GameWorld.Leave(ulong.Parse(words[1])); break;
            case "suit":
                // A temporary rack carries the suit id, which is an index into the unlockables
                // list. The rack is destroyed once the switch is done.
                UnlockableSuit rack = new GameObject("SuitRack").AddComponent<UnlockableSuit>();
                rack.suitID = int.Parse(words[1]);
                rack.SwitchSuitToThis(GameWorld.Local);
                UnityEngine.Object.Destroy(rack.gameObject);
                Console.WriteLine($"Local player wears suit {GameWorld.Local.currentSuitID}");
                break;
            case "grant":
                // The amount is the first word and the optional second word is the milestone. The
                // source is always "example" and no action is given.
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
                // "down" holds the key until "up" releases it; without either it is tapped for one frame.
                string path = words[1].StartsWith("<") ? words[1] : "<Keyboard>/" + words[1].ToLowerInvariant();
                string hold = words.Length > 2 ? words[2] : null;
                // With "up" the key is released without being pressed, after one tick. With "down"
                // it is pressed and stays held after the tick.
                if (hold != "up") Console.WriteLine($"{path}: {LethalCompanyInputUtils.Api.LcInputActions.PressPath(path)} keybind(s) pressed");
                EngineLoop.Tick();
                if (hold != "down") LethalCompanyInputUtils.Api.LcInputActions.PressPath(path, false);
                break;
            case "interact": GameWorld.Local.BeginGrabObject(); break;
            case "menu":
                GameWorld.Local.PressMenuKey();
                Console.WriteLine("Quick menu " + (GameWorld.Local.quickMenuManager.isMenuOpen ? "open" : "closed"));
                break;
            case "talk":
                // The number is a player slot, not a client id.
                PlayerControllerB talker = GameWorld.Round.allPlayerScripts[int.Parse(words[1])];
                // Speaking is on unless the third word is "off". A held walkie needs the fourth
                // word "hand", so "talk 1 on hand" sets both flags.
                talker.speakingToWalkieTalkie = words.Length < 3 || words[2] != "off";
                talker.holdingWalkieTalkie = talker.speakingToWalkieTalkie && words.Length > 3 && words[3] == "hand";
                Console.WriteLine($"{talker.playerUsername} {(talker.speakingToWalkieTalkie ? "speaks" : "stops speaking")} on the walkie channel" + (talker.holdingWalkieTalkie ? " into a held walkie" : ""));
                break;
            case "gesture":
                ulong gestureSender = ulong.Parse(words[1]);
                GameWorld.Receive("MelvoDex.ForemanGesture.ServerRpc", gestureSender, Message(w =>
                {
                    // The action is written as its index in the list, so point is 0, inspire 1 and
                    // cancel 2. An unknown word gives −1, which the cast writes as byte 255.
                    w.WriteValueSafe((byte)Array.IndexOf(new[] { "point", "inspire", "cancel" }, words[2]));
                    // The sender's slot comes from the round's client list, followed by the tier,
                    // which defaults to 1.
                    w.WriteValueSafe(GameWorld.Round.ClientPlayerList[gestureSender]);
                    w.WriteValueSafe(words.Length > 3 ? int.Parse(words[3]) : 1);
                }));
                break;
            case "throw":
                ulong thrower = ulong.Parse(words[1]);
                // A throw message carries only the thrower's slot.
                GameWorld.Receive("MelvoDex.WorklightBeacon.ThrowServerRpc", thrower, Message(w => w.WriteValueSafe(GameWorld.Round.ClientPlayerList[thrower])));
                break;
            case "click":
                // The button name is the whole rest of the line, so names containing spaces still
                // match. The match is on the exact object name, and the first button found wins.
                var button = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().FirstOrDefault(b => b.gameObject.name == line.Substring(6).Trim());
                if (button == null) Console.WriteLine("No button " + line.Substring(6).Trim());
                else { button.onClick.Invoke(); Console.WriteLine("Clicked " + button.gameObject.name); }
                break;
            case "rankup":
                // As another mod reaches the plug-in's upgrade API: by reflection.
                Type upgradeApi = typeof(MelvoDex.Plugin).Assembly.GetType("MelvoDex.Gui.UpgradeApi");
                // GetUpgradeNodes is a static method with no parameters. TriggerUpgradeRankup is a
                // static method taking the node and −1, and its return value is printed as-is.
                var node = ((System.Collections.IEnumerable)upgradeApi.GetMethod("GetUpgradeNodes").Invoke(null, null)).Cast<MelvoDex.Upgrades.ZENRIRIXUpgradeNode>().FirstOrDefault(n => n.Id == words[1]);
                Console.WriteLine(node == null ? "No upgrade " + words[1] : words[1] + ": " + upgradeApi.GetMethod("TriggerUpgradeRankup").Invoke(null, new object[] { node, -1 }));
                break;
            // "fire" clears the saved values before resetting the ship, while "reset" only resets
            // the ship.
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

// Writes a message body with the given writer action and returns its bytes. The bytes are taken
// before the using statement disposes the writer.
static byte[] Message(Action<FastBufferWriter> write)
{
    using var writer = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
    write(writer);
    return writer.ToArray();
}

// Prints the active part of the object tree, two spaces per level. An inactive object hides its
// whole subtree. Type names exclude Transform and its subclasses such as RectTransform. Any
// component with a non-empty string "text" property has its text shown in quotes.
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
