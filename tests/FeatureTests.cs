/*
 * Runs each feature of the CrewTrials plug-in end to end on the shared World fixture, the way the
 * example drives it. A test sets up a lobby, optionally with config file text and bots, then moves
 * players, uses the recorder and lets frames pass. It then checks the trial state through Net and
 * Arena, the scene objects, and the console text gathered in Out. The network tests instead feed
 * packets in with Deliver and read the replies from Outbox. The German strings in the assertions
 * are the plug-in's own log, tip and HUD texts.
 */
using CrewTrials;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>One test for each thing the plug-in does, each from the start as the example runs it.</summary>
public class FeatureTests : World
{
    [Fact]
    public void Load_ReadsConfigAndRegistersRecorderShopEntryAndRuntime()
    {
        // The config text sets only DurationSeconds to 60, so the other four keys must be written
        // back with their defaults; values appear in lower case ("true") because the stub writes
        // them that way.
        Start("[Trials]\nDurationSeconds = 60\n");
        Assert.Equal(60, Plugin.Duration.Value);
        string config = File.ReadAllText(Path.Combine(root, "config", "zenbetia.crewtrials.cfg"));
        foreach (string line in new[] { "ShipRecorder = true", "DurationSeconds = 60", "FailureDamage = 20", "RenderPreview = false", "RuntimeProbe = false" }) Assert.Contains(line, config);
        // Exactly one shop entry is expected, and its price of 35 must match the item's
        // creditsWorth checked below.
        var shop = Assert.Single(Items.shopItems);
        Assert.Equal(35, shop.price);
        Assert.Contains("PRUEFUNGSREKORDER", shop.itemInfo.displayText);
        GameObject prefab = Plugin.RecorderPrefab;
        // The tuple checks the name, a value of 35 equal to the price, three tool tips, and that
        // the shop item spawns the very prefab the plug-in exposes.
        Assert.Equal(("Pruefungsrekorder", 35, 3, prefab), (shop.item.itemName, shop.item.creditsWorth, shop.item.toolTips.Length, shop.item.spawnPrefab));
        Assert.NotNull(shop.item.itemIcon);
        // The prefab is a template and is expected to stay inactive.
        Assert.False(prefab.activeInHierarchy);
        Assert.NotNull(prefab.GetComponent<NetworkObject>());
        Assert.Same(shop.item, prefab.GetComponent<TrialRecorder>().itemProperties);
        Assert.False(prefab.GetComponent<BoxCollider>().isTrigger);
        // The true argument is needed because the prefab is inactive, and a plain
        // GetComponentInChildren would skip the scan node.
        var scan = prefab.GetComponentInChildren<ScanNodeProperties>(true);
        Assert.Equal(("Pruefungsrekorder", 18, 22), (scan.headerText, scan.maxRange, scan.gameObject.layer));
        Assert.NotNull(Net.GetComponent<TrialPresentation>());
        // "[Info   :" comes from the stub log source padding the level to seven characters; the
        // version follows the name without a space.
        Assert.Contains("[Info   :Crew Trials] Crew Trials0.1.1: eigener Rekorder mit Scanner-Markierung und Laufzeit registriert.", Out);
    }

    [Fact]
    public void ShipRecorder_SpawnsOnceInTheShip_AndNotWhenTurnedOff()
    {
        Start();
        // One second is enough for the recorder to appear, spawned and parented to the ship's
        // elevatorTransform.
        Engine.Run(1);
        var recorder = Assert.Single(Object.FindObjectsOfType<TrialRecorder>());
        Assert.True(recorder.IsSpawned && recorder.isInShipRoom);
        Assert.Same(round.elevatorTransform, recorder.transform.parent);
        // The empty result after the second Start also requires that the first run's recorder did
        // not survive into the new world.
        Start("[Trials]\nShipRecorder = false\n");
        Engine.Run(1);
        Assert.Empty(Object.FindObjectsOfType<TrialRecorder>());
    }

    [Fact]
    public void MoonTrial_LaysAnOpenCourseAheadForTheCrewNearby()
    {
        Start(); Bot(1); Bot(2);
        Lobby.Land(); Lobby.Grab(Player(0));
        Walk(0, new Vector3(0, 0, 10)); Walk(1, new Vector3(1, 0, 10));
        // Player 2 is put about 20 m to the side, so a count of 2 shows that only the nearby crew
        // join.
        Player(2).transform.position = new Vector3(-20, 0, 10);
        Use(0);
        Assert.Equal((TrialPhase.Sequence, 2, false), (Net.Phase, Net.Count, Arena.Enclosed));
        // The user stands at z 10 and the course origin lies 3 m ahead of it, at z 13.
        Assert.Equal(new Vector3(0, 0, 13), Arena.Origin);
        // On the moon the course must block nobody: every collider is either a trigger or
        // disabled.
        Assert.All(Arena.Root.GetComponentsInChildren<Collider>(true), c => Assert.True(c.isTrigger || !c.enabled));
        Assert.True(Net.LocalParticipant);
        Assert.Contains("CrewTrials begonnen: Mond, Teilnehmer=2", Out);
        Assert.Contains("[Audio] CrewTrials_Announcement_0", Out);
    }

    [Fact]
    public void MoonTrial_RefusalsAreTips_AndTheRecorderHasACooldown()
    {
        Start();
        // Refusals come in order: first before landing ("Erst landen"), then at the ship start
        // with too little free room, and after walking out to z 10 the trial starts.
        Lobby.Grab(Player(0)); Use(0);
        Assert.Contains("[Tip] Crew-Pruefung: Erst landen", Out);
        Lobby.Land(); Engine.Run(2); Use(0);
        Assert.Contains("[Tip] Crew-Pruefung: Zu wenig freie", Out);
        Walk(0, new Vector3(0, 0, 10)); Use(0);
        Assert.Equal(TrialPhase.Sequence, Net.Phase);
        // A use right after the start prints no tip; only two seconds later does a use report the
        // running trial.
        Use(0);
        Assert.DoesNotContain("Eine Pruefung laeuft noch", Out);
        Engine.Run(2); Use(0);
        Assert.Contains("[Tip] Crew-Pruefung: Eine Pruefung laeuft noch", Out);
    }

    [Fact]
    public void FacilityTrial_MovesTheParticipantsToItsSpawnsInside()
    {
        Start(); Bot(1);
        Begin(1);
        // Begin(1) builds the enclosed facility at (9000, 500, 9000) with two participants, the
        // host and bot 1.
        Assert.Equal((true, new Vector3(9000, 500, 9000), 2), (Arena.Enclosed, Arena.Origin, Net.Count));
        // Each participant must stand on its own spawn point, count as inside the factory and no
        // longer be in the ship room.
        for (int i = 0; i < 2; i++) Assert.Equal((Arena.Spawn(i), true, false), (Player(i).transform.position, Player(i).isInsideFactory, Player(i).isInHangarShipRoom));
    }

    [Fact]
    public void FacilityTrial_FailedBuildIsATipAndLocksNobodyIn()
    {
        Start();
        // Clearing the Duration entry is how this test makes the facility build fail; the plug-in
        // must turn the failure into a tip and leave nothing behind.
        Plugin.Duration = null;
        Begin(1);
        Assert.Contains("[Tip] Crew-Pruefung: Anlage konnte nicht sicher erstellt werden", Out);
        Assert.Equal((false, TrialPhase.Idle, false), (Arena.Exists, Net.Phase, Player(0).isInsideFactory));
    }

    [Fact]
    public void Sequence_OpensTheFirstGate_AWrongSwitchResetsAndCostsFiveSeconds()
    {
        Start(); Begin(1);
        // Both gates start closed; Closed takes the gate's identifier, 10 for the first and 20 for
        // the second.
        Assert.True(Closed(10) && Closed(20));
        // Switch 2 is blue, the first in the order that the HUD test shows as blue, red, yellow.
        Press(0, 2);
        Assert.Equal("1 / 3", Net.ProgressText);
        Walk(0, Arena.Switches[1].position);
        float before = Net.Remaining;
        // After blue, switch 1 (yellow) is out of order, so progress drops back to 0 / 3.
        Lobby.Interact(Player(0)); Engine.Frame();
        Assert.Equal("0 / 3", Net.ProgressText);
        // A wrong press costs 5 s; the range allows for the frame time that passes during the
        // press.
        Assert.InRange(before - Net.Remaining, 4.9f, 5.2f);
        Sequence();
        Assert.Equal(TrialPhase.Plates, Net.Phase);
        Assert.False(Closed(10));
        // Finishing the sequence opens only the first gate; the second waits for the plates.
        Assert.True(Closed(20));
        Engine.Run(8);
        Assert.Contains("CrewTrials_Announcement_9", Out);
    }

    [Fact]
    public void Plates_TwoParticipantsOnBothPlatesForFiveSeconds_OpenTheSecondGate()
    {
        Start(); Bot(1); Begin(1); Sequence();
        // Both participants stand on plate 0 (the second 0.5 m to the side), which does not count,
        // so the phase is still Plates after 6 s.
        Through(0, 10, Arena.Plates[0]); Through(1, 10, Arena.Plates[0] + Vector3.right * .5f);
        Engine.Run(6);
        Assert.Equal(TrialPhase.Plates, Net.Phase);
        // Once each plate is held by someone for 5.1 s, the trial moves to Exit and the second
        // gate opens.
        Walk(1, Arena.Plates[1]); Engine.Run(5.1f);
        Assert.Equal(TrialPhase.Exit, Net.Phase);
        Assert.False(Closed(20));
        Engine.Run(12);
        Assert.Contains("CrewTrials_Announcement_1", Out);
        // Within 12 s cue 1 must have played and cue 2 must not yet have played.
        Assert.DoesNotContain("CrewTrials_Announcement_2", Out);
    }

    [Fact]
    public void Exit_AMoonTrialPlayedThroughIsWon()
    {
        Start(); Begin(0); Sequence();
        // With a single participant, holding plate 0 alone for 5.1 s is enough to reach Exit.
        Walk(0, Arena.Plates[0]); Engine.Run(5.1f);
        Assert.Equal(TrialPhase.Exit, Net.Phase);
        // Standing at the exit for 2.5 s is too short; another 0.6 s (3.1 s in all) wins, matching
        // the 3 s that the policy test needs.
        Walk(0, Arena.Exit); Engine.Run(2.5f);
        Assert.Equal(TrialPhase.Exit, Net.Phase);
        Engine.Run(.6f);
        Assert.Equal(TrialPhase.Won, Net.Phase);
        Assert.Contains("CrewTrials beendet: Won, Abflug=False", Out);
        Assert.Contains("CrewTrials_Announcement_2", Out);
        Assert.EndsWith("CrewTrials_Announcement_4 (1.5 s) at (0.00, 1.00, 17.00)", Out.Trim());
    }

    [Fact]
    public void EmergencySwitch_AbortsTheTrial()
    {
        Start(); Begin(0);
        // Switch 3 is the emergency stop: pressing it aborts the trial and plays cue 6.
        Press(0, 3);
        Assert.Equal(TrialPhase.Aborted, Net.Phase);
        Assert.Contains("CrewTrials beendet: Aborted", Out);
        Assert.Contains("CrewTrials_Announcement_6", Out);
    }

    [Fact]
    public void Failure_TimeOutWarnsFailsAndDamages_ALostParticipantFails()
    {
        Start("[Trials]\nDurationSeconds = 30\nFailureDamage = 35\n"); Begin(0);
        Engine.Run(30);
        Assert.Equal(TrialPhase.Failed, Net.Phase);
        // A failure damage of 35 brings a player at full health down from 100 to 65.
        Assert.Equal(65, Player(0).health);
        int thirty = Out.IndexOf("Announcement_7"), ten = Out.IndexOf("Announcement_8"), failed = Out.IndexOf("Announcement_5");
        // Cues 7, 8 and 5 must appear in that order before the failure; the index checks also
        // require that each of them appeared.
        Assert.True(thirty > 0 && ten > thirty && failed > ten);
        Start(); Bot(1); Begin(1);
        // One frame with a dead participant is enough to fail the trial.
        Player(1).isPlayerDead = true; Engine.Frame();
        Assert.Equal(TrialPhase.Failed, Net.Phase);
    }

    [Fact]
    public void Finish_ReturnsPlayersItemsAndBodies_ClearsTheCourse_ThenCoolsDown()
    {
        Start(); Vector3 start = Player(0).transform.position; Begin(1);
        // Spawns a copy of the recorder prefab at an offset from the arena origin, so that it lies
        // inside the course.
        GameObject Loose(Vector3 at) { var item = Object.Instantiate(Plugin.RecorderPrefab, Arena.Origin + at, Quaternion.identity); item.GetComponent<NetworkObject>().Spawn(); return item; }
        GameObject loose = Loose(new Vector3(1, .5f, 3));
        // A dead body counts through its grabBodyObject, which here lies inside the arena.
        var body = new GameObject("body").AddComponent<DeadBodyInfo>(); body.grabBodyObject = Loose(new Vector3(-1, .5f, 3)).GetComponent<TrialRecorder>();
        Press(0, 3);
        // Aborting returns player 0 to the place it stood before Begin and flags it as in the ship
        // room.
        Assert.Equal((start, true), (Player(0).transform.position, Player(0).isInHangarShipRoom));
        Assert.Equal(start + Vector3.up * .15f, loose.transform.position);
        // The loose item comes back 0.15 m above that start, and the body 2.65 m above it.
        Assert.Equal(start + Vector3.up * 2.65f, body.transform.position);
        // About five seconds after the end the course is removed and the phase returns to Idle.
        Engine.Run(5.1f);
        Assert.Equal((false, TrialPhase.Idle), (Arena.Exists, Net.Phase));
        Use(1);
        Assert.Contains("Eine Pruefung laeuft noch", Out);
        // A use right after that is still refused; another 25 s later a new trial starts.
        Engine.Run(25); Use(1);
        Assert.Equal(TrialPhase.Sequence, Net.Phase);
    }

    [Fact]
    public void Finish_WhenTheShipLeavesOrTheRoundChangesTheFacilityCrewGoesToTheShip()
    {
        Start(); Begin(1);
        // The ship leaving during a facility trial aborts it with departure set (Abflug=True), and
        // player 0 is placed at (-0.6, 0.1, 0) in the ship.
        Lobby.Leave();
        Assert.Equal(TrialPhase.Aborted, Net.Phase);
        Assert.Equal((new Vector3(-.6f, .1f, 0), true), (Player(0).transform.position, Player(0).isInHangarShipRoom));
        Assert.Contains("CrewTrials beendet: Aborted, Abflug=True", Out);
        Start(); Begin(1);
        // Replacing StartOfRound.Instance with a new round that shares the players and the ship
        // node counts as a round change; one frame later the crew is in the ship and the trial is
        // Idle.
        var next = new GameObject("NextRound").AddComponent<StartOfRound>(); next.allPlayerScripts = round.allPlayerScripts; next.middleOfShipNode = round.middleOfShipNode;
        StartOfRound.Instance = next; Engine.Frame();
        Assert.Equal((new Vector3(-.6f, .1f, 0), TrialPhase.Idle), (Player(0).transform.position, Net.Phase));
        Assert.Contains("CrewTrials beendet: Aborted, Abflug=True", Out);
    }

    [Fact]
    public void Network_HostTakesARemotePlayersRequests_AndRefusesForgedOnes()
    {
        Start(); Lobby.Land();
        NetworkManager.Singleton.ConnectedClients[1] = new NetworkClient();
        var remote = Player(1); remote.isPlayerControlled = true; remote.actualClientId = 1; remote.NetworkObject.ChangeOwnership(1);
        var recorder = Lobby.Grab(remote); Walk(1, new Vector3(0, 0, 10));
        // A Sync from client 1 makes the host answer it, and that answer carries the epoch that
        // the later requests must quote.
        Deliver(1, new TrialPacket { Kind = TrialMessage.Sync, Sequence = 1, Slot = -1 });
        int epoch = Read(Outbox.First(m => m.To == 1).Data).Epoch;
        var use = new TrialPacket { Kind = TrialMessage.Use, Epoch = epoch, Sequence = 2, Slot = 1, Source = recorder.NetworkObjectId };
        // Refused in turn: sent by client 2, claiming slot 0, and quoting the wrong epoch.
        Deliver(2, use);
        Deliver(1, use with { Slot = 0 });
        Deliver(1, use with { Epoch = epoch + 1 });
        // Even the well-formed use with sequence 3 leaves the trial Idle; only after 0.2 s does
        // sequence 4 start it.
        Deliver(1, use with { Sequence = 3 });
        Assert.Equal(TrialPhase.Idle, Net.Phase);
        Engine.Run(.2f); Deliver(1, use with { Sequence = 4 });
        Assert.Equal(TrialPhase.Sequence, Net.Phase);
        // Presses must quote the epoch from the latest Reset that the host sent to client 1.
        epoch = Read(Outbox.Last(m => m.To == 1 && Read(m.Data).Kind == TrialMessage.Reset).Data).Epoch;
        Assert.Contains(Outbox, m => m.To == 1 && Read(m.Data) is { Kind: TrialMessage.Participant, Slot: 1 });
        Walk(1, Arena.Switches[2].position); Walk(0, Arena.Switches[2].position);
        var press = new TrialPacket { Kind = TrialMessage.Press, Epoch = epoch, Sequence = 5, Slot = 0, Code = 2 };
        // The first press is forged, with slot 0 sent from client 1. The same sequence 5 with the
        // right slot still counts for nothing, and only a new sequence 6 advances to 1 / 3.
        Deliver(1, press);
        Engine.Run(.2f); Deliver(1, press with { Slot = 1 });
        Assert.Equal("0 / 3", Net.ProgressText);
        Deliver(1, press with { Slot = 1, Sequence = 6 }); Engine.Frame();
        Assert.Equal("1 / 3", Net.ProgressText);
    }

    [Fact]
    public void Network_ClientAppliesTheHostsMessagesInOrder_AndRefusesForgedOrMalformedOnes()
    {
        // Joining as client 1 must send a Sync to the host (client 0) at once.
        Start(local: 1);
        Assert.Contains(Outbox, m => m.To == 0 && Read(m.Data).Kind == TrialMessage.Sync);
        TrialPacket Message(TrialMessage kind, int sequence) => new() { Kind = kind, Epoch = 5, Sequence = sequence, Slot = 1, Source = 2 };
        Deliver(0, Message(TrialMessage.Reset, 1));
        Deliver(0, Message(TrialMessage.Participant, 2));
        // The State message at the facility position sets up an enclosed arena, the Sequence
        // phase, and this client as a participant.
        Deliver(0, Message(TrialMessage.State, 3) with { A = 1, B = 1, Code = 1, Position = new Vector3(9000, 500, 9000), Vector = new Vector3(200, 0, 0) });
        Assert.Equal((true, true, TrialPhase.Sequence, true), (Arena.Exists, Arena.Enclosed, Net.Phase, Net.LocalParticipant));
        Deliver(0, Message(TrialMessage.Transfer, 4) with { Position = Arena.Spawn(1), Code = 1 });
        Assert.Equal((Arena.Spawn(1), true), (Player(1).transform.position, Player(1).isInsideFactory));
        // Dropped in turn: a State from client 7, which is not the host; a repeated sequence 3;
        // and a NaN position. The phase stays Sequence and a drop is logged.
        Deliver(7, Message(TrialMessage.State, 5) with { A = 2 });
        Deliver(0, Message(TrialMessage.State, 3) with { A = 2 });
        Deliver(0, Message(TrialMessage.State, 6) with { A = 2, Position = new Vector3(float.NaN, 0, 0) });
        Assert.Equal(TrialPhase.Sequence, Net.Phase);
        Assert.Contains("CrewTrials: Nachricht verworfen", Out);
        var crate = Object.Instantiate(Plugin.RecorderPrefab);
        Vector3 target = Arena.Origin + new Vector3(2, .15f, 2);
        // The Cargo message names object 4242 before it is spawned. Nothing moves at first, but
        // once the object is registered, the next frame moves the crate to the target, so the
        // message is kept until the object exists.
        Deliver(0, Message(TrialMessage.Cargo, 7) with { Source = 4242, Position = target, Code = 1 });
        Engine.Frame();
        Assert.NotEqual(target, crate.transform.position);
        NetworkManager.Singleton.SpawnManager.SpawnedObjects[4242] = crate.GetComponent<NetworkObject>();
        Engine.Frame();
        Assert.Equal(target, crate.transform.position);
        // A Notice with code 1 shows the same "too little free room" tip that the host gives
        // locally.
        Deliver(0, Message(TrialMessage.Notice, 8) with { Code = 1 });
        Assert.Contains("[Tip] Crew-Pruefung: Zu wenig freie", Out);
    }

    [Fact]
    public void Hud_ShowsParticipantsTimeStepAndProgress()
    {
        Start();
        Assert.Empty(GUI.Drawn);
        Begin(0); Engine.Frame();
        // Four HUD strings: an empty first one, then time, participants, the switch order and
        // progress. With no duration in the config, the time is 240 s.
        Assert.Equal(new[] { "", "CREW-PRUEFUNG | 240 s | 1 Teilnehmer", "I: BLAU > ROT > GELB", "Fortschritt: 0 / 3   |   Roter Schalter = Notaus" }, GUI.Drawn);
    }

    [Fact]
    public void Announcements_TenEmbeddedCues_PlayedInTurnAtTheirPosition_EndingsInterrupt()
    {
        Start();
        // Each of the ten cues must be a clip at 22050 Hz with one channel.
        for (int i = 0; i < 10; i++) Assert.Equal((22050, 1), (TrialPresentation.Clip(i).frequency, TrialPresentation.Clip(i).channels));
        // Five cues are queued at once; within 25 s cues 1, 2, 3 and 7 each play once and cue 8
        // not at all.
        foreach (int cue in new[] { 1, 2, 3, 7, 8 }) TrialPresentation.Say(cue, Vector3.zero);
        Engine.Run(25);
        Assert.Equal(new[] { 1, 1, 1, 1, 0 }, new[] { 1, 2, 3, 7, 8 }.Select(c => Count("Announcement_" + c + " ")));
        TrialPresentation.Say(1, Vector3.zero); Engine.Frame();
        // Cue 5, marked as an ending, interrupts: the second cue 1 plays, but the cue 2 queued
        // after it does not, so cue 2 keeps its earlier count of 1.
        TrialPresentation.Say(2, Vector3.zero); TrialPresentation.Say(5, Vector3.one, true); Engine.Run(10);
        Assert.Equal((1, 2), (Count("Announcement_2 "), Count("Announcement_1 ")));
        Assert.Contains("CrewTrials_Announcement_5 (1.6 s) at (1.00, 1.00, 1.00)", Out);
    }

    [Fact]
    public void Bots_AreToldThePhaseAndTheirPlate_InternsAreMovedAndDamaged()
    {
        Start("[Trials]\nDurationSeconds = 30\n"); Bot(1); Bot(3);
        // Player 2 is made a remote human on client 2, so only slots 1 and 3 are bots.
        NetworkManager.Singleton.ConnectedClients[2] = new NetworkClient(); Player(2).isPlayerControlled = true; Player(2).actualClientId = 2;
        Begin(1);
        // LethalAI numbers the bots in the order they were added: bot 0 is player 1 and bot 1 is
        // player 3.
        Assert.Contains("[LethalAI] bot 0 command: wait", Out);
        Assert.Contains("[LethalAI] bot 0 hears: Echte Crew-Pruefung, Phase Sequence", Out);
        Assert.Contains("2=9002.00, 501.20, 9006.50", Out);
        Assert.Contains("[LethalInternship] intern Player #1 moved to (8999.00, 500.00, 9001.50) inside", Out);
        Sequence();
        // After the sequence, each bot is told its own plate: bot 0 gets plate 1 at x 9002 and bot
        // 1 gets plate 0 at x 8998.
        Assert.Contains(Out.Split('\n'), line => line.StartsWith("[LethalAI] bot 0 hears") && line.Contains("Platte ist 1 bei x=9002.00"));
        Assert.Contains(Out.Split('\n'), line => line.StartsWith("[LethalAI] bot 1 hears") && line.Contains("Platte ist 0 bei x=8998.00"));
        Engine.Run(30);
        // The default failure damage of 20 leaves player 1 at 80.
        Assert.Equal(80, Player(1).health);
        // The intern is sent back to slot 1's lobby start, (1 × 0.8 − 1.2, 0, −1) = (−0.4, 0, −1),
        // outside.
        Assert.Contains("[LethalInternship] intern Player #1 moved to (-0.40, 0.00, -1.00) outside", Out);
    }

    [Fact]
    public void RuntimeProbe_PassesAndWritesItsResult()
    {
        Start("[Diagnostics]\nRuntimeProbe = true\n");
        Engine.Run(.2f);
        // The probe writes its result as JSON under the BepInEx root, starting with a pass flag.
        Assert.StartsWith("{\"passed\":true,\"checks\":", File.ReadAllText(Path.Combine(root, "trial-qa-result.json")));
        Assert.Contains("TrialRuntimeQA PASS", Out);
        Lobby.Grab(Player(0)); Use(0);
        // After the probe the game still behaves normally: a use before landing gives the usual
        // tip.
        Assert.Contains("[Tip] Crew-Pruefung: Erst landen", Out);
    }

    [Fact]
    public void RenderPreview_WithoutTheGamesRendererIsUnavailableAndCleansUp()
    {
        Start("[Diagnostics]\nRuntimeProbe = true\nRenderPreview = true\n");
        Engine.Run(1);
        Assert.Contains("TrialPreview unavailable", Out);
        Assert.Empty(Object.FindObjectsOfType<RuntimeTrialPreview>());
        // FindObjectsOfTypeAll also sees inactive objects, so hidden leftovers of the studio or
        // facility would fail this check too.
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<Transform>(), t => t.name is "CrewTrials_PreviewStudio" or "CrewTrials_Facility");
    }
}
