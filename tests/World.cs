/*
 * Boots a throwaway game world for each test and drives it as players would. Start must run first:
 * it writes the config into a fresh temp folder, captures console output, resets the lobby, adds
 * the plug-in, hosts and runs one frame. The other helpers move players, use items, press
 * switches, check doors and read or inject network packets. Tests share static singletons, so
 * parallel runs are turned off.
 */
using CrewTrials;
using GameNetcodeStuff;
using LethalInternship.SharedAbstractions.ManagerProviders;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the program as the example does: an empty world, BepInEx loading the plug-in, the hosted (or joined) lobby; drives it as the players do.</summary>
public abstract class World
{
    protected readonly StringWriter output = new();
    protected StartOfRound round;
    protected string root;
    protected string Out => output.ToString();
    protected static TrialNet Net => TrialNet.Instance;
    private protected static TrialArena Arena => TrialNet.Instance.Arena;
    protected PlayerControllerB Player(int slot) => round.allPlayerScripts[slot];
    protected static List<(ulong To, string Name, byte[] Data)> Outbox => NetworkManager.Singleton.CustomMessagingManager.Outbox;

    protected void Start(string config = "", ulong local = 0)
    {
        // A unique folder per run keeps one test's config from reaching the next.
        root = Path.Combine(Path.GetTempPath(), "crewtrials-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "config"));
        File.WriteAllText(Path.Combine(root, "config", "zenbetia.crewtrials.cfg"), config);
        // Output is redirected before the plug-in is added, so its console lines land in output.
        Console.SetOut(output);
        Lobby.Reset(root);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        round = Lobby.Host(local);
        Engine.Frame();
    }
    protected void Bot(int slot) { var p = Player(slot); p.isPlayerControlled = true; LethalAI.Bots.Add(p); InternManagerProvider.Instance.Add(p, 0); }
    /// <summary>
    /// Only x and z come from the target; the player keeps its height, so (3, 0, 5) with the player
    /// at y 2 becomes (3, 2, 5).
    /// </summary>
    protected void Walk(int slot, Vector3 to) => Lobby.Walk(Player(slot), new Vector3(to.x, Player(slot).transform.position.y, to.z));
    /// <summary>Lands, picks up the ship's recorder and uses it: mode 0 the moon trial from open ground, 1 the facility.</summary>
    protected void Begin(int mode)
    {
        Lobby.Land(); Lobby.Grab(Player(0));
        if (mode == 0) Walk(0, new Vector3(0, 0, 10));
        Use(mode);
    }
    /// <summary>
    /// Mode 0 activates the held item; any other mode uses its left/right interaction.
    /// </summary>
    protected void Use(int mode) { var item = Player(0).currentlyHeldObjectServer; if (mode == 0) item.ItemActivate(true); else item.ItemInteractLeftRight(true); Engine.Frame(); }
    protected void Press(int slot, int key) { Walk(slot, Arena.Switches[key].position); Lobby.Interact(Player(slot)); Engine.Frame(); }
    protected void Sequence() { Press(0, 2); Press(0, 0); Press(0, 1); }
    /// <summary>Walks through the facility door at z 10 or 20 onto target.</summary>
    protected void Through(int slot, int door, Vector3 target) { Walk(slot, Arena.Origin + new Vector3(0, 0, door)); Walk(slot, target); }
    /// <summary>
    /// Casts at height 1 from one unit before to one unit after the door, so door 10 spans z 9 to
    /// 11; a hit means the doorway is blocked.
    /// </summary>
    protected static bool Closed(int door) => Physics.Linecast(Arena.Origin + new Vector3(0, 1, door - 1), Arena.Origin + new Vector3(0, 1, door + 1), TrialNet.WorldMask, QueryTriggerInteraction.Ignore);
    private protected static void Deliver(ulong sender, TrialPacket p) => NetworkManager.Singleton.CustomMessagingManager.Deliver("ZenbeTia.CrewTrials.v1", sender, p.Write().ToArray());
    private protected static TrialPacket Read(byte[] data) => TrialPacket.Read(new FastBufferReader(data, Allocator.Temp));
    /// <summary>
    /// Splitting yields one more piece than matches: "axbx" split on "x" gives 3 pieces, count 2.
    /// </summary>
    protected int Count(string text) => Out.Split(text).Length - 1;
}
