/*
 * Runs a networked crew trial. The host checks recorder use and switch presses sent by clients,
 * builds an arena, advances the trial through TrialPolicy, and broadcasts state, transfers, cargo
 * moves, speech cues and damage, which each peer carries out in Apply. Every packet travels over
 * one named message channel. Kinds below Reset are client requests that only the server handles;
 * kinds from Reset upward are host broadcasts, filtered by epoch and a replay guard. Update drives
 * it all each frame: it registers the handler, resyncs on a new round, retries deferred cargo and,
 * on the server, ticks the policy and finishes or clears the trial.
 */
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CrewTrials;

public sealed class TrialNet : MonoBehaviour {
    /// <summary>
    /// Name under which the handler is registered and every packet is sent; registration and
    /// unregistration in Update and OnDestroy must use this same value.
    /// </summary>
    private const string Channel = "ZenbeTia.CrewTrials.v1";
    /// <summary>
    /// Singleton set in Awake and cleared in OnDestroy; the static request helpers do nothing while
    /// it is null.
    /// </summary>
    internal static TrialNet Instance;
    internal readonly TrialArena Arena = new TrialArena();
    /// <summary>
    /// Slots that the host announced as participants of the current epoch, as seen by this peer;
    /// LocalParticipant and the Transfer and Damage handlers read it.
    /// </summary>
    private readonly HashSet<int> localMembers = new HashSet<int>();
    /// <summary>
    /// Host-side roster of the running trial, with each member's client, return position and
    /// location flags.
    /// </summary>
    private readonly List<Member> members = new List<Member>();
    /// <summary>
    /// Cargo moves whose network object has not spawned here yet, keyed by network object id and
    /// retried each frame in Update.
    /// </summary>
    private readonly Dictionary<ulong, DeferredCargo> pendingCargo = new Dictionary<ulong, DeferredCargo>();
    private readonly TrialReplay replay = new TrialReplay();
    private TrialPolicy policy = new TrialPolicy();
    /// <summary>
    /// Last accepted request sequence per sender; a request is dropped unless its sequence is
    /// greater.
    /// </summary>
    private readonly Dictionary<ulong, int> requests = new Dictionary<ulong, int>();
    /// <summary>
    /// Per-sender time before which further requests are ignored, 0.12 s after the last one that
    /// got past the sequence check.
    /// </summary>
    private readonly Dictionary<ulong, float> inputDue = new Dictionary<ulong, float>();
    /// <summary>
    /// Per-sender time before which another Sync is ignored, one second after the last one.
    /// </summary>
    private readonly Dictionary<ulong, float> syncDue = new Dictionary<ulong, float>();
    /// <summary>
    /// Static so that recorders registering before an instance exists are still found by network
    /// object id.
    /// </summary>
    private static readonly Dictionary<ulong, TrialRecorder> recorders = new Dictionary<ulong, TrialRecorder>();
    private NetworkManager manager;
    private CustomMessagingManager messaging;
    private StartOfRound round;
    /// <summary>
    /// serial numbers host broadcasts and requestSerial numbers client requests. epoch starts at 1
    /// and rises on each trial start or new round.
    /// </summary>
    private int serial, requestSerial, mode = 0, epoch = 1, sequence;
    /// <summary>
    /// remaining and held are copied from the last State packet, and stateAt is when it arrived.
    /// nextState paces state broadcasts, nextStart is the end of the cooldown, and finishedAt
    /// drives the delayed clear.
    /// </summary>
    private float remaining, held, stateAt, nextState, nextStart, finishedAt, startedAt;
    private bool delivered, warn30, warn10;

    internal TrialPhase Phase { get; private set; } = TrialPhase.Idle;
    internal int Count { get; private set; }
    /// <summary>
    /// Counts down locally between State packets. If a packet said 40 s and 0.25 s have passed,
    /// this returns 39.75; it never goes below zero.
    /// </summary>
    internal float Remaining => Mathf.Max(0, remaining - (Time.time - stateAt));
    /// <summary>
    /// Sequence shows presses out of three. Other phases show held time capped at 5 s on Plates and
    /// 3 s otherwise, so 6.2 s on Plates shows "5.0 s".
    /// </summary>
    internal string ProgressText => Phase == TrialPhase.Sequence ? sequence + " / 3" : Mathf.Min(Phase == TrialPhase.Plates ? 5 : 3, held).ToString("0.0") + " s";
    /// <summary>
    /// With no local player the fallback ulong.MaxValue casts unchecked to -1, which is never added
    /// to localMembers, so the result is false.
    /// </summary>
    internal bool LocalParticipant => Phase != TrialPhase.Idle && localMembers.Contains((int)(round?.localPlayerController?.playerClientId ?? ulong.MaxValue));
    private static bool Server => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    private void Awake() { Instance = this; }
    internal static void Register(TrialRecorder item) { recorders[item.NetworkObjectId] = item; }
    internal static void Unregister(TrialRecorder item) { recorders.Remove(item.NetworkObjectId); }

    /// <summary>
    /// Layers that arena checks, switch line-of-sight and ground probing treat as solid.
    /// </summary>
    internal static int WorldMask => LayerMask.GetMask("Default", "Room", "Colliders");

    /// <summary>
    /// Client entry point for using a recorder: sends its id, the holder's slot and the mode (0
    /// moon, 1 enclosed arena) to the host.
    /// </summary>
    internal static void Request(TrialRecorder item, int mode) {
        if (Instance == null || item == null || !item.IsSpawned || item.playerHeldBy == null) return;
        var p = Instance.RequestPacket(TrialMessage.Use); p.Source = item.NetworkObjectId; p.Slot = (int)item.playerHeldBy.playerClientId; p.Code = mode;
        Instance.SendHost(p);
    }
    /// <summary>
    /// Asks the host to register a press of switch id by this player; the host checks range, sight
    /// and phase.
    /// </summary>
    internal static void RequestSwitch(PlayerControllerB player, int id) {
        if (Instance == null || player == null) return;
        var p = Instance.RequestPacket(TrialMessage.Press); p.Slot = (int)player.playerClientId; p.Code = id; Instance.SendHost(p);
    }
    /// <summary>
    /// Requests and host packets use separate counters so that each side's sequences stay
    /// increasing on their own.
    /// </summary>
    private TrialPacket RequestPacket(TrialMessage kind) => new TrialPacket { Kind = kind, Epoch = epoch, Sequence = ++requestSerial, Slot = -1 };
    private TrialPacket Packet(TrialMessage kind, ulong source = 0) => new TrialPacket { Kind = kind, Epoch = epoch, Sequence = ++serial, Source = source, Slot = -1 };

    private void SendHost(TrialPacket p) {
        if (manager == null || !manager.IsListening) return;
        // On the host a request skips the network and goes straight to Handle with the local
        // client id as sender.
        if (Server) { Handle(manager.LocalClientId, p); return; }
        using var w = p.Write(); messaging.SendNamedMessage(Channel, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
    }
    private void Send(ulong client, TrialPacket p) {
        if (!Server || manager == null) return;
        // The host delivers to itself by calling Handle with ServerClientId as sender, so its own
        // broadcasts pass the host-only check in Handle.
        if (client == manager.LocalClientId) { Handle(NetworkManager.ServerClientId, p); return; }
        using var w = p.Write(); messaging.SendNamedMessage(Channel, client, w, NetworkDelivery.ReliableSequenced);
    }
    private void Broadcast(TrialPacket p) { if (!Server || manager == null) return; foreach (ulong c in manager.ConnectedClientsIds) Send(c, p); }
    /// <summary>
    /// A packet that fails to parse or to be handled is logged and discarded instead of breaking
    /// the message loop.
    /// </summary>
    private void Receive(ulong sender, FastBufferReader reader) { try { Handle(sender, TrialPacket.Read(reader)); } catch (System.Exception e) { Plugin.Log.LogWarning("CrewTrials: Nachricht verworfen: " + e.Message); } }

    internal void Handle(ulong sender, TrialPacket p) {
        // Broadcast kinds are accepted only from the server and never fall through to request
        // handling.
        if (p.Kind >= TrialMessage.Reset) {
            if (sender != NetworkManager.ServerClientId) return;
            if (p.Kind == TrialMessage.Reset) {
                // A Reset with a new epoch wipes this peer's arena, participants, pending cargo
                // and presentation; a repeated epoch only passes through the replay guard.
                if (!replay.Reset(p.Epoch, p.Sequence)) return;
                if (epoch != p.Epoch) { Arena.Clear(); localMembers.Clear(); pendingCargo.Clear(); TrialPresentation.Clear(); Phase = TrialPhase.Idle; }
                epoch = p.Epoch; return;
            }
            // The replay guard takes the kind and Source as part of its key, and rejected packets
            // are not applied.
            if (!replay.Admit(p.Epoch, p.Sequence, (byte)p.Kind, p.Source)) return;
            Apply(p); return;
        }
        // Everything below runs only on the server and only for senders that are still connected.
        if (!Server || manager == null || !manager.ConnectedClients.ContainsKey(sender)) return;
        if (p.Kind == TrialMessage.Sync) {
            // Sync answers with Reset, every member and the current state, so a late joiner
            // rebuilds the arena and participant list; it is throttled to once per second per
            // sender.
            if (syncDue.TryGetValue(sender, out float nextSync) && Time.time < nextSync) return;
            syncDue[sender] = Time.time + 1f;
            Send(sender, Packet(TrialMessage.Reset));
            foreach (Member m in members) Send(sender, MemberPacket(m));
            Send(sender, StatePacket());
            return;
        }
        // Requests from an older epoch, or sent while the ship is leaving or the firing cutscene
        // runs, are dropped.
        if (p.Epoch != epoch || round == null || round.shipIsLeaving || round.firingPlayersCutsceneRunning || p.Sequence < 1) return;
        if (requests.TryGetValue(sender, out int last) && p.Sequence <= last) return;
        // The sequence is stored before the throttle check, so a throttled request still uses up
        // its number and cannot be replayed later.
        requests[sender] = p.Sequence;
        if (inputDue.TryGetValue(sender, out float due) && Time.time < due) return;
        inputDue[sender] = Time.time + .12f;
        PlayerControllerB player = Player(p.Slot);
        // The claimed slot must be a living player that the sender controls, which stops one
        // client acting for another's player.
        if (player == null || !Alive(player) || !Owns(player, sender)) return;
        if (p.Kind == TrialMessage.Use) {
            // Only modes 0 and 1 are valid, and the recorder must be spawned, owned by the sender
            // and held by that same player.
            if (p.Code < 0 || p.Code > 1 || !recorders.TryGetValue(p.Source, out TrialRecorder recorder) || recorder == null || !recorder.IsSpawned || recorder.OwnerClientId != sender || recorder.playerHeldBy != player) return;
            bool recorderHeld = recorder.isHeld && !recorder.isPocketed && player.currentlyHeldObjectServer == recorder;
            bool busy = player.inTerminalMenu || player.isClimbingLadder || player.inSpecialInteractAnimation || player.isGrabbingObjectAnimation;
            bool landed = round.shipHasLanded && !round.inShipPhase;
            // Candidates are living players within 12 m on the same side of the facility entrance,
            // the starter included, capped at 17.
            var nearbyPlayers = round.allPlayerScripts.Where(x => Alive(x) && x.isInsideFactory == player.isInsideFactory && Vector3.Distance(x.transform.position, player.transform.position) <= 12f).Take(17).ToArray();
            // The notice text is matched by prefix in Notice: before landing it becomes code 0,
            // otherwise code 3.
            if (!TrialPolicy.Admission(Server, Alive(player), true, recorderHeld, busy, landed, policy.Active || Time.time < nextStart, nearbyPlayers.Length, Vector3.Distance(recorder.transform.position, player.transform.position), true)) { Notice(sender, p.Slot, landed ? "Noch eine Pruefung aktiv, Abklingzeit, oder Aktion gerade nicht moeglich." : "Erst landen, dann den Rekorder benutzen."); return; }
            Begin(player, nearbyPlayers, p.Code, sender);
            return;
        }
        // Presses count only while a trial is active, from 0.5 s after its start, from a member,
        // and for switch ids 0 to 3 that the arena has.
        if (p.Kind != TrialMessage.Press || !policy.Active || Time.time < startedAt + .5f || !members.Any(x => x.Slot == p.Slot) || p.Code < 0 || p.Code > 3 || !Arena.Switches.TryGetValue(p.Code, out Transform sw)) return;
        // The player must be within 2.7 m, and a line from 0.8 m above their feet to the switch
        // must not cross solid world layers.
        if (Vector3.Distance(player.transform.position, sw.position) > 2.7f || Physics.Linecast(player.transform.position + Vector3.up * .8f, sw.position, WorldMask, QueryTriggerInteraction.Ignore)) return;
        // Switch 3 aborts the trial at once in any phase.
        if (p.Code == 3) { policy.Abort(); Finish(false); return; }
        if (policy.Phase != TrialPhase.Sequence) return;
        // A rejected press that moved the deadline earlier plays cue 9.
        double old = policy.Deadline; TrialPhase before = policy.Phase; if (!policy.Press(p.Code, Time.time) && policy.Deadline < old) Speak(9);
        // A phase change triggers the full Changed announcement; otherwise only fresh state is
        // broadcast.
        if (before != policy.Phase) Changed(); else Broadcast(StatePacket());
    }
    private static bool Alive(PlayerControllerB player) => player != null && player.isPlayerControlled && !player.isPlayerDead;
    /// <summary>
    /// Players with a TrialTransfer.Intern object are matched through its OwnerClientId, read by
    /// reflection; others through actualClientId. A missing property yields ulong.MaxValue, so no
    /// sender matches.
    /// </summary>
    private static bool Owns(PlayerControllerB player, ulong sender) { var intern = TrialTransfer.Intern(player); return intern != null ? (ulong)(intern.GetType().GetProperty("OwnerClientId")?.GetValue(intern) ?? ulong.MaxValue) == sender : player.actualClientId == sender; }
    internal static PlayerControllerB Player(int slot) => StartOfRound.Instance?.allPlayerScripts == null || slot < 0 || slot >= StartOfRound.Instance.allPlayerScripts.Length ? null : StartOfRound.Instance.allPlayerScripts[slot];
    /// <summary>
    /// Only a code travels, chosen by the text's prefix ("Zu wenig" gives 1). The receiver shows
    /// its own text for that code in Apply.
    /// </summary>
    private void Notice(ulong client, int slot, string text) { var p = Packet(TrialMessage.Notice); p.Slot = slot; p.Code = text.StartsWith("Erst") ? 0 : text.StartsWith("Zu wenig") ? 1 : text.StartsWith("Anlage") ? 2 : 3; Send(client, p); }

    private void Begin(PlayerControllerB starter, PlayerControllerB[] candidates, int chosenMode, ulong sender) {
        // The far-off default origin is used as is only for mode 1; mode 0 replaces it with the
        // probed ground point.
        Vector3 moonOrigin = new Vector3(9000, 500, 9000);
        if (chosenMode == 0 && !MoonLayout(starter, out moonOrigin)) { Notice(sender, (int)starter.playerClientId, "Zu wenig freier, ebener Boden. Draussen eine freie Flaeche suchen."); return; }
        try {
            Arena.Build(chosenMode == 1, moonOrigin, true);
            // Syncs transforms so the new arena colliders are in place before any physics query or
            // transfer that follows.
            Physics.SyncTransforms();
            members.Clear();
            foreach (PlayerControllerB p in candidates) members.Add(new Member { Slot = (int)p.playerClientId, Client = p.actualClientId, Return = p.transform.position, Flags = Flags(p) });
            // Bumping the epoch before the Reset broadcast makes every client drop old trial state
            // before the members and state arrive.
            mode = chosenMode; epoch++; Broadcast(Packet(TrialMessage.Reset));
            localMembers.Clear();
            // Trial length comes from configuration, clamped to 30 to 900 seconds.
            if (!policy.Begin(Time.time, members.Count, Mathf.Clamp(Plugin.Duration.Value, 30, 900))) throw new System.InvalidOperationException("Pruefung konnte nicht gestartet werden.");
            warn10 = warn30 = false; finishedAt = 0; startedAt = Time.time;
            foreach (Member m in members) Broadcast(MemberPacket(m));
            Broadcast(StatePacket());
            // In mode 1 each member goes to their own arena spawn with flag 1, the inside-facility
            // bit from Flags.
            if (mode == 1) for (int i = 0; i < members.Count; i++) Transfer(members[i], Arena.Spawn(i), 1);
            Speak(0); Inform(true); Plugin.Log.LogInfo("CrewTrials begonnen: " + (mode == 1 ? "Anlage" : "Mond") + ", Teilnehmer=" + members.Count);
        } catch (System.Exception error) { Plugin.Log.LogError("CrewTrials: Start abgebrochen: " + error); policy.Abort(); foreach (Member m in members) Transfer(m, m.Return, m.Flags); Clear(); Broadcast(StatePacket()); Notice(sender, (int)starter.playerClientId, "Anlage konnte nicht sicher erstellt werden."); }
    }
    /// <summary>
    /// Location bits: 1 inside the facility, 2 in the elevator, 4 in the ship room. Transfers carry
    /// these and accept values 0 to 7.
    /// </summary>
    private static int Flags(PlayerControllerB player) => (player.isInsideFactory ? 1 : 0) | (player.isInElevator ? 2 : 0) | (player.isInHangarShipRoom ? 4 : 0);
    /// <summary>
    /// Looks for flat, empty ground starting 3 m ahead of the player, probing about 10 m along
    /// world +z and 3 m to each side; origin is valid only when it returns true.
    /// </summary>
    internal static bool MoonLayout(PlayerControllerB player, out Vector3 origin) {
        origin = player.transform.position + player.transform.forward * 3f;
        if (player.isInHangarShipRoom || player.isInElevator) return false;
        // The ground must lie within 5 m below a point 2 m above the spot ahead.
        if (!Physics.Raycast(origin + Vector3.up * 2f, Vector3.down, out var ground, 5f, WorldMask, QueryTriggerInteraction.Ignore)) return false;
        origin = ground.point;
        // The box spans x from -3.4 to 3.4 and z from -0.4 to 10.4 relative to the ground point,
        // and from 0.15 to 1.95 m up; any solid collider there rejects the spot.
        if (Physics.CheckBox(origin + new Vector3(0f, 1.05f, 5f), new Vector3(3.4f, .9f, 5.4f), Quaternion.identity, WorldMask, QueryTriggerInteraction.Ignore)) return false;
        // Eighteen samples on a grid with x at -3, 0 and 3 and z from 0 to 10 in steps of 2 must
        // each find floor within 0.3 m of the origin height and a free 1 by 1.8 by 1 m column.
        for (int x = -3; x <= 3; x += 3) for (int z = 0; z <= 10; z += 2) {
            Vector3 p = origin + new Vector3(x, 0, z);
            if (!Physics.Raycast(p + Vector3.up, Vector3.down, out var floor, 2f, WorldMask, QueryTriggerInteraction.Ignore) || Mathf.Abs(floor.point.y - origin.y) > .3f) return false;
            if (Physics.CheckBox(p + Vector3.up * 1.05f, new Vector3(.5f, .9f, .5f), Quaternion.identity, WorldMask, QueryTriggerInteraction.Ignore)) return false;
        }
        return true;
    }
    /// <summary>
    /// Source is slot plus one, so slot 0 gives 1 rather than the default 0 used elsewhere, and
    /// each member keeps its own key in the replay guard.
    /// </summary>
    private TrialPacket MemberPacket(Member member) { var p = Packet(TrialMessage.Participant, (ulong)member.Slot + 1); p.Slot = member.Slot; return p; }
    /// <summary>
    /// The vector carries remaining seconds (never negative), held seconds and sequence progress;
    /// Apply reads them back as x, y and z.
    /// </summary>
    private TrialPacket StatePacket() { var p = Packet(TrialMessage.State); p.A = (int)policy.Phase; p.B = members.Count; p.Code = mode; p.Position = Arena.Origin; p.Vector = new Vector3((float)System.Math.Max(0, policy.Deadline - Time.time), (float)policy.HeldSeconds, (float)policy.SequenceProgress); return p; }
    private void Transfer(Member member, Vector3 position, int flags) { var p = Packet(TrialMessage.Transfer, (ulong)member.Slot + 1); p.Slot = member.Slot; p.Position = position; p.Code = flags; Broadcast(p); }
    /// <summary>
    /// By default the cue plays 1 m up and 15 m ahead of the origin in the enclosed arena, or 4 m
    /// ahead on the moon.
    /// </summary>
    private void Speak(int cue, Vector3? position = null) { var p = Packet(TrialMessage.Speech); p.Code = cue; p.Position = position ?? Arena.Origin + new Vector3(0, 1f, mode == 1 ? 15f : 4f); Broadcast(p); }
    private void Apply(TrialPacket p) {
        switch (p.Kind) {
            case TrialMessage.Participant: if (p.Slot >= 0) localMembers.Add(p.Slot); break;
            case TrialMessage.State:
                // Phase must be 0 to 6, count 0 to 16 and mode 0 or 1; otherwise the whole packet
                // is ignored.
                if (p.A < 0 || p.A > 6 || p.B < 0 || p.B > 16 || p.Code < 0 || p.Code > 1) return;
                Phase = (TrialPhase)p.A; Count = p.B; remaining = p.Vector.x; held = p.Vector.y; sequence = (int)p.Vector.z; stateAt = Time.time;
                if (Phase >= TrialPhase.Sequence && Phase <= TrialPhase.Exit) {
                    // For phases from Sequence through Exit the arena is rebuilt when missing, of
                    // the other type, or more than 1 cm away from the host's origin.
                    if (!Arena.Exists || Arena.Enclosed != (p.Code == 1) || Vector3.Distance(Arena.Origin, p.Position) > .01f) Arena.Build(p.Code == 1, p.Position, true);
                    Arena.Apply(Phase);
                } else if (Arena.Exists) Arena.Apply(Phase);
                if (Phase == TrialPhase.Idle) { Arena.Clear(); localMembers.Clear(); }
                break;
            // Moves only players this peer knows as participants, with location flags 0 to 7.
            case TrialMessage.Transfer: if (localMembers.Contains(p.Slot) && p.Code >= 0 && p.Code <= 7) TrialTransfer.Move(Player(p.Slot), p.Position, p.Code); break;
            case TrialMessage.Cargo:
                // If the object has not spawned here yet, the move is kept for 10 s; new ids are
                // stored only while fewer than 256 are pending, though a known id can always be
                // refreshed.
                if (!TryCargo(p) && (pendingCargo.ContainsKey(p.Source) || pendingCargo.Count < 256))
                    pendingCargo[p.Source] = new DeferredCargo { Packet = p, Until = Time.time + 10f };
                break;
            // Cues 4, 5 and 6 are the end-of-trial cues chosen in Finish.
            case TrialMessage.Speech: TrialPresentation.Say(p.Code, p.Position, p.Code == 4 || p.Code == 5 || p.Code == 6); break;
            case TrialMessage.Damage: if (localMembers.Contains(p.Slot)) TrialTransfer.Damage(Player(p.Slot), p.Code); break;
            // Shows the tip only on the peer whose local player owns the slot, with text picked by
            // code.
            case TrialMessage.Notice: if (Player(p.Slot) == round?.localPlayerController) HUDManager.Instance?.DisplayTip("Crew-Pruefung", p.Code == 0 ? "Erst landen, dann den Rekorder benutzen." : p.Code == 1 ? "Zu wenig freie, ebene Flaeche. Draussen mit 10m Platz erneut versuchen." : p.Code == 2 ? "Anlage konnte nicht sicher erstellt werden. Niemand wird eingeschlossen." : "Eine Pruefung laeuft noch, 30s Abklingzeit, oder Aktion gerade blockiert.", false, false, "LC_Tip1"); break;
        }
    }
    private bool TryCargo(TrialPacket p) {
        if (manager?.SpawnManager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(p.Source, out NetworkObject network)) return false;
        // A successful move also removes any deferred entry for the same object.
        TrialTransfer.Cargo(network.GetComponent<GrabbableObject>(), p.Position, p.Code); pendingCargo.Remove(p.Source); return true;
    }
    public void Update() {
        NetworkManager current = NetworkManager.Singleton;
        if (current == null || !current.IsListening) {
            // When networking stops, every piece of trial and replay state is reset and the epoch
            // returns to 1, ready for the next session.
            if (messaging != null) { messaging.UnregisterNamedMessageHandler(Channel); messaging = null; manager = null; round = null; Clear(); recorders.Clear(); replay.Clear(); epoch = 1; requestSerial = serial = 0; delivered = false; }
            return;
        }
        // The handler is registered again whenever the messaging manager instance changes.
        if (!ReferenceEquals(current.CustomMessagingManager, messaging)) { if (messaging != null) messaging.UnregisterNamedMessageHandler(Channel); manager = current; messaging = current.CustomMessagingManager; messaging.RegisterNamedMessageHandler(Channel, Receive); }
        if (round != StartOfRound.Instance) {
            round = StartOfRound.Instance;
            // A new round instance ends a running trial as if the ship left, then the host starts
            // a new epoch and clients ask for a Sync.
            if (Server && policy.Active) { policy.Abort(); Finish(true); }
            Clear(); delivered = false;
            if (Server) { epoch++; Broadcast(Packet(TrialMessage.Reset)); Broadcast(StatePacket()); } else SendHost(RequestPacket(TrialMessage.Sync));
        }
        // Deferred cargo is dropped once applied, once its epoch is stale, or after its 10 s
        // window.
        foreach (var item in pendingCargo.ToArray()) if (item.Value.Packet.Epoch != epoch || Time.time >= item.Value.Until || TryCargo(item.Value.Packet)) pendingCargo.Remove(item.Key);
        if (!Server || round == null) return;
        // Leaving, the firing cutscene or returning to orbit aborts an active trial with the
        // ship-return path.
        if (policy.Active && (round.shipIsLeaving || round.firingPlayersCutsceneRunning || round.inShipPhase)) { policy.Abort(); Finish(true); }
        // Spawns one recorder in the ship per round when configured, and only once the host's own
        // player is controlled.
        if (!delivered && Plugin.ShipRecorder.Value && round.localPlayerController != null && round.localPlayerController.isPlayerControlled && round.middleOfShipNode != null) { delivered = true; UnityEngine.Object.Instantiate(Plugin.RecorderPrefab, round.middleOfShipNode.position + new Vector3(.3f, .35f, 1.4f), Quaternion.identity).GetComponent<NetworkObject>().Spawn(); }
        if (policy.Active) {
            // A member counts as missing if dead, or if they have no Intern object and their
            // client has disconnected.
            bool missing = members.Any(m => !Alive(Player(m.Slot)) || (TrialTransfer.Intern(Player(m.Slot)) == null && !manager.ConnectedClients.ContainsKey(m.Client)));
            // The exit counts as reached only when every member is within 1.9 m in x and 1.4 m in
            // z of it.
            bool platesOk = PlatesOccupied(), exitOk = members.All(m => At(Player(m.Slot), Arena.Exit, 1.9f, 1.4f));
            TrialPhase before = policy.Phase;
            policy.Tick(Time.time, platesOk, exitOk, missing);
            if (!policy.Active) { Finish(false); return; }
            if (before != policy.Phase) Changed();
            // Each warning fires once per trial, when 30 s and then 10 s remain before the
            // deadline.
            if (!warn30 && policy.Deadline - Time.time <= 30) { warn30 = true; Speak(7); }
            if (!warn10 && policy.Deadline - Time.time <= 10) { warn10 = true; Speak(8); }
            if (Time.time >= nextState) { nextState = Time.time + .25f; Broadcast(StatePacket()); }
        } else if (finishedAt > 0 && Time.time >= finishedAt + 5) { Clear(); Broadcast(StatePacket()); }
    }
    internal bool PlatesOccupied() {
        if (!Arena.Exists || Arena.Plates == null) return false;
        // A solo member may use either plate; otherwise two different members must stand on plate
        // 0 and plate 1.
        if (members.Count == 1) return Arena.Plates.Any(plate => At(Player(members[0].Slot), plate, .9f, .9f));
        foreach (Member first in members) if (At(Player(first.Slot), Arena.Plates[0], .9f, .9f)) foreach (Member second in members) if (first.Slot != second.Slot && At(Player(second.Slot), Arena.Plates[1], .9f, .9f)) return true;
        return false;
    }
    /// <summary>
    /// The check is a box, not a radius: separate x and z tolerances, and less than 1.3 m of height
    /// difference.
    /// </summary>
    private static bool At(PlayerControllerB player, Vector3 target, float x, float z) => Alive(player) && Mathf.Abs(player.transform.position.x - target.x) <= x && Mathf.Abs(player.transform.position.z - target.z) <= z && Mathf.Abs(player.transform.position.y - target.y) < 1.3f;
    /// <summary>
    /// Cue 1 marks Plates with several members, 2 solo Plates, and 3 every other new phase.
    /// </summary>
    private void Changed() { Broadcast(StatePacket()); Speak(policy.Phase == TrialPhase.Plates ? (members.Count > 1 ? 1 : 2) : 3); Inform(false); }
    private void Inform(bool entering) {
        string text = policy.Phase == TrialPhase.Sequence ? "Druecke echte Interaktionsschalter in Reihenfolge BLAU, ROT, GELB (use_world_object)." : policy.Phase == TrialPhase.Plates ? "Fuenf Sekunden auf einer noch freien gelben Bodenplatte stehen. Die andere Person nimmt die andere Platte." : "Mit allen Teilnehmern drei Sekunden auf dem gruenen Ausgang stehen.";
        // Only switches 0 to 2 are listed; 3 is the abort switch.
        string pos = policy.Phase == TrialPhase.Sequence ? "Tastenpositionen: " + string.Join("; ", Arena.Switches.Where(x => x.Key < 3).Select(x => x.Key + "=" + Format(x.Value.position))) : policy.Phase == TrialPhase.Plates ? "Plattenpositionen: " + string.Join("; ", Arena.Plates.Select(Format)) : "Ausgang: " + Format(Arena.Exit);
        TrialTransfer.InformBots(members.Select(m => m.Slot).ToArray(), "Echte Crew-Pruefung, Phase " + policy.Phase + ". " + text + " " + pos + ". Nur echte Aktionen und Positionen zaehlen. Ihr seid weiterhin Morty/Cartman; menschliche Teilnehmer bleiben Menschen. Bei Abbruch kehrt ihr sicher zurueck.", entering);
    }
    private void Finish(bool ship) {
        // Failure is read right away, since the same phase also picks the end cue below.
        Broadcast(StatePacket()); bool failed = policy.Phase == TrialPhase.Failed;
        // The cue position is 4 m ahead of the moon origin, or in mode 1 the ship centre when
        // ending by ship, else the first member's return point.
        Vector3 finish = mode != 1 ? Arena.Origin + Vector3.forward * 4 : ship && round?.middleOfShipNode != null ? round.middleOfShipNode.position : members.FirstOrDefault()?.Return ?? Arena.Origin;
        Speak(policy.Phase == TrialPhase.Won ? 4 : policy.Phase == TrialPhase.Failed ? 5 : 6, finish + Vector3.up);
        if (mode == 1 && Arena.Exists) {
            Vector3 arrival = ship && round?.middleOfShipNode != null ? round.middleOfShipNode.position : members.FirstOrDefault()?.Return ?? Vector3.zero;
            int arrivalFlags = ship ? 6 : members.FirstOrDefault()?.Flags ?? 0;
            // Only loose spawned items inside the arena bounds are moved; held, enemy-held or
            // parented items stay where they are.
            foreach (GrabbableObject grabbable in FindObjectsOfType<GrabbableObject>()) if (grabbable != null && grabbable.IsSpawned && !grabbable.isHeld && !grabbable.isHeldByEnemy && grabbable.playerHeldBy == null && grabbable.parentObject == null && InArena(grabbable.transform.position)) {
                var c = Packet(TrialMessage.Cargo, grabbable.NetworkObjectId); c.Position = arrival + Vector3.up * .15f; c.Code = arrivalFlags; Broadcast(c);
            }
            // When ending by ship, members spread sideways by slot: slot % 3 - 1 gives -0.6, 0 or
            // 0.6 m, so slot 4 lands at 0. Otherwise each returns to where they started.
            foreach (Member m in members) { Vector3 pos = ship && round?.middleOfShipNode != null ? round.middleOfShipNode.position + new Vector3((m.Slot % 3 - 1) * .6f, .1f, 0) : m.Return; Transfer(m, pos, ship ? 6 : m.Flags); }
        }
        // Failure damage, clamped to 0 to 50, applies only when the trial did not end because of
        // the ship.
        if (failed && !ship) foreach (Member m in members) { var p = Packet(TrialMessage.Damage, (ulong)m.Slot + 1); p.Slot = m.Slot; p.Code = Mathf.Clamp(Plugin.FailureDamage.Value, 0, 50); Broadcast(p); }
        TrialTransfer.InformBots(members.Select(x => x.Slot).ToArray(), "Die Crew-Pruefung ist beendet: " + policy.Phase + ". Ihr koennt wieder normale Aufgaben uebernehmen.", true);
        // Starts the 30 s cooldown that admission checks through nextStart.
        finishedAt = Time.time; nextStart = Time.time + 30; Plugin.Log.LogInfo("CrewTrials beendet: " + policy.Phase + ", Abflug=" + ship);
    }
    /// <summary>
    /// Arena bounds relative to the origin: ±30 m in x and y, and -30 to 60 m in z.
    /// </summary>
    private bool InArena(Vector3 position) { Vector3 d = position - Arena.Origin; return Mathf.Abs(d.x) < 30 && d.z > -30 && d.z < 60 && Mathf.Abs(d.y) < 30; }
    /// <summary>
    /// A fresh TrialPolicy replaces the old one, so nothing of a finished trial carries into the
    /// next.
    /// </summary>
    private void Clear() { Arena.Clear(); TrialPresentation.Clear(); policy = new TrialPolicy(); Phase = TrialPhase.Idle; Count = 0; members.Clear(); localMembers.Clear(); pendingCargo.Clear(); requests.Clear(); inputDue.Clear(); syncDue.Clear(); finishedAt = 0; }
    public void OnDestroy() { if (messaging != null) messaging.UnregisterNamedMessageHandler(Channel); Clear(); if (Instance == this) Instance = null; }
    /// <summary>
    /// Uses invariant culture so positions always use a dot as the decimal point, whatever the
    /// system locale.
    /// </summary>
    internal static string Format(Vector3 v) => v.x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ", " + v.y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ", " + v.z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    private sealed class Member { internal int Slot, Flags; internal ulong Client; internal Vector3 Return; }
    private sealed class DeferredCargo { internal TrialPacket Packet; internal float Until; }
}
