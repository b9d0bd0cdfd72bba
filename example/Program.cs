// The game's part: loads the plug-in as BepInEx does, hosts a lobby and takes one player action a line from standard input.
using System.Globalization;
using GameNetcodeStuff;
using LethalInternship.SharedAbstractions.ManagerProviders;
using UnityEngine;

Lobby.Reset(Path.Combine(Environment.CurrentDirectory, "BepInEx"));
// The component must be added after Reset, because the stub BaseUnityPlugin constructor builds the
// config path from Paths.BepInExRootPath, which Reset sets.
new GameObject("BepInEx_Manager").AddComponent<CrewTrials.Plugin>();
StartOfRound round = Lobby.Host();
Engine.Run(.4f);
Console.WriteLine("Lobby hosted. Commands: wait S | land | leave | grab P | use P | use2 P | goto P X Y Z | goto P NAME | interact P | bot P | hud | quit");
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + line);
    // Returns NaN when word i is missing or not a number, so the guards test float.IsNaN. The
    // invariant culture makes "1.5" parse the same in every locale.
    float Number(int i) => i < words.Length && float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number : float.NaN;
    // Null unless the second word is a slot inside allPlayerScripts. With four slots, "grab 4"
    // gets null, its guard fails, and the default case reports the line.
    PlayerControllerB player = words.Length > 1 && int.TryParse(words[1], out int slot) && slot >= 0 && slot < round.allPlayerScripts.Length ? round.allPlayerScripts[slot] : null;
    // Only three-word lines look up a name, such as "goto 0 HangarShip". FindObjectsOfTypeAll also
    // finds inactive objects.
    GameObject named = words.Length == 3 ? Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t.name == words[2])?.gameObject : null;
    switch (words[0])
    {
        // A "when" guard that fails falls through to the default case.
        case "wait" when !float.IsNaN(Number(1)): Engine.Run(Number(1)); break;
        case "land": Lobby.Land(); break;
        case "leave": Lobby.Leave(); break;
        case "grab" when player != null: Lobby.Grab(player); break;
        case "use" when player?.currentlyHeldObjectServer != null: player.currentlyHeldObjectServer.ItemActivate(true, true); break;
        case "use2" when player?.currentlyHeldObjectServer != null: player.currentlyHeldObjectServer.ItemInteractLeftRight(true); break;
        // A NaN in any coordinate makes the sum NaN, so one check covers all three.
        case "goto" when player != null && words.Length == 5 && !float.IsNaN(Number(2) + Number(3) + Number(4)): Lobby.Walk(player, new Vector3(Number(2), Number(3), Number(4))); break;
        // Keeps the player's own height and takes only x and z from the named object.
        case "goto" when player != null && named != null: Lobby.Walk(player, new Vector3(named.transform.position.x, player.transform.position.y, named.transform.position.z)); break;
        case "interact" when player != null: Lobby.Interact(player); break;
        case "bot" when player != null:
            // Client id 0 is the host, and the body is registered with both bot mods.
            player.isPlayerControlled = true; player.actualClientId = 0; LethalAI.Bots.Add(player); InternManagerProvider.Instance.Add(player, 0);
            Console.WriteLine("[Game] " + player.playerUsername + " is now a bot of the host"); break;
        case "hud": foreach (string text in GUI.Drawn.Where(t => t.Length > 0)) Console.WriteLine("[HUD] " + text); break;
        default: Console.WriteLine("Not understood: " + line); break;
    }
    // One frame passes after every command, understood or not.
    Engine.Frame();
}
