/*
 * Runs a one-shot self-test one frame after start. It round-trips packets through Netcode buffers
 * and checks their validation, feeds the network handler forged and authenticated messages, and
 * inspects the recorder prefab and its embedded audio. It then builds a test arena far from normal
 * play space and probes its floors, gates, walls, navigation and buttons. A failing check throws
 * and ends the run; each passing check is counted and logged. The result is written as JSON to the
 * BepInEx root, cleanup always runs, and the component then removes itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace CrewTrials;

/// <summary>Runs native runtime checks; creates no lobby session or player.</summary>
public sealed class RuntimeTrialProbe : MonoBehaviour
{
    /// <summary>
    /// Number of passed checks, reported in the log and the result file.
    /// </summary>
    private int checks;
    /// <summary>
    /// Held as a field rather than a local so that Start's finally block can clear a half-built
    /// arena after a failed check.
    /// </summary>
    private TrialArena arena;

    /// <summary>
    /// A failure throws with the check name as its message, so the first failing check skips all
    /// later ones and is handled by Start's catch; only passes are counted and logged.
    /// </summary>
    private void Check(bool condition, string name)
    {
        if (!condition) throw new InvalidOperationException(name);
        checks++;
        Plugin.Log.LogInfo("TrialQA PASS " + name);
    }

    public System.Collections.IEnumerator Start()
    {
        // Yielding once delays every check until the next frame.
        yield return null;
        try
        {
            // The order matters only for failure: a throw in Wire skips both Assets and Arena.
            Wire();
            Assets();
            Arena();
            Plugin.Log.LogInfo("TrialRuntimeQA PASS: " + checks + " native component/buffer/geometry checks; no lobby, transport, AI request, player transfer, or save created.");
            // Overwritten on each run; the false flags record that the checks never exercised
            // those features.
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "trial-qa-result.json"),
                "{\"passed\":true,\"checks\":" + checks + ",\"lobby_tested\":false,\"live_transfer_tested\":false,\"external_ai_tested\":false}");
            // The preview is added only after every check passed and the config option is on.
            if (Plugin.RenderPreview.Value) gameObject.AddComponent<RuntimeTrialPreview>();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("TrialRuntimeQA FAIL: " + e);
            // The failure file holds only the passed flag; the exception text goes to the log.
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "trial-qa-result.json"), "{\"passed\":false}");
        }
        finally
        {
            // The null-conditionals cover an arena that was never built and a missing TrialNet
            // instance.
            arena?.Clear();
            TrialNet.Instance?.Arena.Clear();
            TrialPresentation.Clear();
        }
        // Destroys only this component, not its GameObject, so a preview added above stays.
        Destroy(this);
    }

    private void Wire()
    {
        // Serializes with packet.Write, copies the writer's bytes into a Temp-allocated reader and
        // parses them back; both buffers are disposed on return.
        TrialPacket RoundTrip(TrialPacket packet)
        {
            using FastBufferWriter writer = packet.Write();
            using FastBufferReader reader = new FastBufferReader(writer, Allocator.Temp);
            return TrialPacket.Read(reader);
        }
        // Only ArgumentException counts as rejection; any other exception escapes and fails the
        // whole run.
        bool Rejected(TrialPacket packet)
        {
            try { RoundTrip(packet); return false; } catch (ArgumentException) { return true; }
        }
        // Source lies above long.MaxValue, so the round trip also shows that the full unsigned
        // 64-bit range survives.
        TrialPacket baseline = new TrialPacket { Kind = TrialMessage.State, Epoch = 3, Sequence = 77, Source = 9223372036854775860UL, Slot = 17, Code = 1, A = 3, B = 12, Position = new Vector3(9000f, 500f, 9000f), Vector = new Vector3(50f, 2f, 3f) };
        // Every enum value is round-tripped with all other fields unchanged.
        foreach (TrialMessage message in Enum.GetValues(typeof(TrialMessage)))
        {
            TrialPacket value = baseline; value.Kind = message;
            TrialPacket read = RoundTrip(value);
            Check(read.Kind == message && read.Source == value.Source && read.Position == value.Position && read.Vector == value.Vector && read.Epoch == 3 && read.Sequence == 77 && read.Slot == 17 && read.Code == 1 && read.A == 3 && read.B == 12, "actual NGO roundtrip " + message);
        }
        // Each case changes one field of baseline and expects Write or Read to throw
        // ArgumentException.
        TrialPacket bad = baseline;
        bad.Position.y = float.NaN; Check(Rejected(bad), "NaN rejected");
        bad = baseline; bad.Vector.x = float.PositiveInfinity; Check(Rejected(bad), "infinity rejected");
        // 100000 must fail the coordinate bound while the baseline's 9000 passes it.
        bad = baseline; bad.Position.x = 100000f; Check(Rejected(bad), "implausible coordinate rejected");
        bad = baseline; bad.Slot = 256; Check(Rejected(bad), "invalid slot rejected");
        bad = baseline; bad.Kind = (TrialMessage)255; Check(Rejected(bad), "unknown kind rejected");
        bad = baseline; bad.Epoch = -1; Check(Rejected(bad), "negative epoch rejected");
        bad = baseline; bad.Sequence = 0; Check(Rejected(bad), "zero sequence rejected");

        // The private epoch is read by reflection so the reset can target exactly the next epoch.
        TrialNet net = TrialNet.Instance;
        int epoch = (int)typeof(TrialNet).GetField("epoch", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(net);
        TrialPacket reset = new TrialPacket { Kind = TrialMessage.Reset, Epoch = epoch + 1, Sequence = 10, Slot = -1 };
        // The checks below expect packets from sender 72 to be ignored and packets from sender 0
        // to be applied.
        net.Handle(72UL, reset);
        // An unchanged epoch shows the forged reset was dropped before any state changed.
        Check((int)typeof(TrialNet).GetField("epoch", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(net) == epoch, "forged reset rejected before state mutation");
        net.Handle(0UL, reset);
        // A state at the new epoch with sequence 30; the check expects Count to take B, which is
        // 12.
        TrialPacket state = baseline; state.Epoch = reset.Epoch; state.Sequence = 30; state.A = 0; state.B = 12;
        net.Handle(0UL, state);
        Check(net.Count == 12, "authenticated real handler state accepted");
        // A reset with sequence 20 arrives after state 30; the following state 29 with B 7 must
        // still leave Count at 12.
        reset.Sequence = 20; net.Handle(0UL, reset);
        state.Sequence = 29; state.B = 7;
        net.Handle(0UL, state);
        Check(net.Count == 12, "delayed reset cannot replay older state");
        // Sequence 31 would be fresh, so only the sender decides the rejection here.
        state.Sequence = 31; net.Handle(72UL, state);
        Check(net.Count == 12, "forged state rejected");

        // pendingCargo is read as a non-generic IDictionary because only its entry count is
        // checked.
        var pendingField = typeof(TrialNet).GetField("pendingCargo", BindingFlags.Instance | BindingFlags.NonPublic);
        var pending = (System.Collections.IDictionary)pendingField.GetValue(net);
        // Both cargo packets share Source 999; the later check expects sequence 33 to replace the
        // entry for it rather than add a second one.
        TrialPacket cargo = new TrialPacket { Kind = TrialMessage.Cargo, Epoch = reset.Epoch, Sequence = 32, Slot = -1, Source = 999UL, Position = new Vector3(1,2,3), Code = 1 };
        net.Handle(72UL, cargo);
        Check(pending.Count == 0, "forged deferred cargo cannot enter inbox");
        net.Handle(0UL, cargo);
        Check(pending.Count == 1, "authenticated cargo waits for actual native spawn");
        cargo.Sequence = 33; cargo.Position = new Vector3(4,5,6);
        net.Handle(0UL, cargo);
        Check(pending.Count == 1, "newer return replaces same-object deferred cargo");
        // Invokes the private Clear directly, outside any session.
        typeof(TrialNet).GetMethod("Clear", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(net, null);
        Check(pending.Count == 0, "session cleanup clears deferred native effects");
        // Raises the private serial to at least 33, the last sequence used here; Math.Max keeps a
        // higher existing value.
        FieldInfo serial = typeof(TrialNet).GetField("serial", BindingFlags.Instance | BindingFlags.NonPublic);
        serial.SetValue(net, Math.Max((int)serial.GetValue(net), cargo.Sequence));
    }

    private void Assets()
    {
        // The plugin must have built the prefab already; a null prefab throws and is reported as a
        // failed run.
        GameObject recorder = Plugin.RecorderPrefab;
        TrialRecorder record = recorder.GetComponent<TrialRecorder>();
        Check(recorder.GetComponent<NetworkObject>() != null && record != null, "native registered recorder components");
        Check(record.itemProperties.itemIcon != null && !record.AiSafeToTest, "recorder icon and AI automatic-test opt-out");
        Check(record.itemProperties.toolTips.Length == 3 && record.itemProperties.creditsWorth == 35, "both controls and shop price");
        ScanNodeProperties node = recorder.GetComponentInChildren<ScanNodeProperties>(true);
        // Inactive children are included; the node must be on layer 22, reach 18 m and need line
        // of sight.
        Check(node != null && node.headerText == "Pruefungsrekorder" && node.gameObject.layer == 22 && node.maxRange == 18 && node.requiresLineOfSight, "recorder now exposes actual native scan label and controls at 18m");
        BoxCollider pickup = recorder.GetComponent<BoxCollider>();
        // Every renderer, inactive ones included, must fit inside the pickup box once its world
        // bounds are moved into the recorder's local space.
        foreach (Renderer renderer in recorder.GetComponentsInChildren<Renderer>(true))
        {
            Bounds bounds = renderer.bounds; bool inside = true;
            // x, y and z each take -1 and +1, giving the eight corners of the bounds.
            for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
            {
                Vector3 corner = recorder.transform.InverseTransformPoint(bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z)));
                // Adding 0.005 to the size grows each side by 0.0025, allowing for float error on
                // flush edges.
                if (!new Bounds(pickup.center, pickup.size + Vector3.one * 0.005f).Contains(corner)) inside = false;
            }
            Check(inside, "pickup collider encloses " + renderer.name);
            Check(renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null, "native material " + renderer.name);
        }
        // Clips 0 to 9 must be mono, 22050 Hz, and longer than 0.5 s but shorter than 20 s.
        for (int clip = 0; clip < 10; clip++)
        {
            AudioClip audio = TrialPresentation.Clip(clip);
            Check(audio != null && audio.channels == 1 && audio.frequency == 22050 && audio.length > .5f && audio.length < 20f, "embedded original German cue " + clip);
            float[] samples = new float[audio.samples]; audio.GetData(samples, 0);
            // Every sample must be finite and within [-1, 1], and at least one must exceed 0.1 in
            // magnitude, so a silent clip fails.
            Check(samples.All(n => TrialPolicy.Finite(n) && Math.Abs(n) <= 1f) && samples.Any(n => Math.Abs(n) > .1), "finite nonempty PCM " + clip);
        }
        // Exactly ten .wav resources must exist, which matches the ten indices checked above.
        Check(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames().Count(n => n.EndsWith(".wav")) == 10, "exactly ten embedded cues");
    }

    private void Arena()
    {
        arena = new TrialArena();
        Vector3 origin = new Vector3(9000f, 500f, 9000f);
        arena.Build(true, origin, true);
        // Exercise real room geometry and native paths without enabling inputs.
        foreach (InteractTrigger trigger in arena.Root.GetComponentsInChildren<InteractTrigger>()) trigger.enabled = false;
        // Forces the new colliders' transforms into physics so that the casts below see them in
        // this same frame.
        Physics.SyncTransforms();
        Check(arena.Switches.Count == 4 && arena.Plates.Length == 2, "three buttons, Notaus, two plates");
        // Rooms are tested at z+5, z+15 and z+25; a 2 m ray from 1 m above must hit within 1 cm of
        // origin.y.
        for (int room = 0; room < 3; room++)
        {
            Vector3 test = origin + new Vector3(0, 1, 5 + room * 10);
            Check(Physics.Raycast(test, Vector3.down, out RaycastHit floor, 2f, TrialNet.WorldMask, QueryTriggerInteraction.Ignore) && Math.Abs(floor.point.y - origin.y) < .01f, "actual room floor " + room);
        }
        // Uses a literal mask separate from WorldMask, so the floor must be on layers that both
        // masks include.
        Check(Physics.Raycast(origin + new Vector3(0,1,5), Vector3.down, 2f, 268437760, QueryTriggerInteraction.Ignore), "floor participates in actual native item falling layer mask");
        // The copy's TrialRecorder is disabled, and try/finally destroys the copy even if a check
        // throws.
        GameObject cargo = Object.Instantiate(Plugin.RecorderPrefab); cargo.GetComponent<TrialRecorder>().enabled=false;
        try
        {
            TrialRecorder item = cargo.GetComponent<TrialRecorder>();
            TrialTransfer.Cargo(item, origin + new Vector3(0,.5f,5), 1);
            // The computed floor target must equal the floor height plus the item's verticalOffset
            // within 5 mm.
            Check(Mathf.Abs(item.targetFloorPosition.y - (origin.y + item.itemProperties.verticalOffset)) < .005f, "actual native item FallToGround finds trial floor with correct vertical offset");
            // With isHeld set, a move to zero must leave the position unchanged; isHeld is reset
            // afterwards.
            item.isHeld=true; Vector3 before=cargo.transform.position; TrialTransfer.Cargo(item, Vector3.zero, 0); Check(cargo.transform.position==before, "cargo return cannot steal a held item"); item.isHeld=false;
        }
        finally { Object.Destroy(cargo); }
        // The object starts inactive, so components added to it do not wake up during the test.
        GameObject source = new GameObject("TrialQA_native_corpse"); source.SetActive(false);
        GameObject held = Object.Instantiate(Plugin.RecorderPrefab); held.GetComponent<TrialRecorder>().enabled=false;
        try
        {
            Rigidbody part = source.AddComponent<Rigidbody>(); part.isKinematic = true;
            DeadBodyInfo body = source.AddComponent<DeadBodyInfo>(); body.enabled=false;
            body.bodyParts = new Rigidbody[] { part };
            Vector3 target = origin + new Vector3(1,0,5);
            TrialTransfer.Body(body, target, 6);
            // The body must land 2.5 m above the target, within 5 mm.
            Check(Vector3.Distance(body.transform.position, target + Vector3.up * 2.5f) < .005f, "native corpse safe relocation executed");
            Check(body.parentedToShip && body.isInShip, "corpse return records native ship flags");
            body.grabBodyObject=held.GetComponent<TrialRecorder>(); body.grabBodyObject.isHeld=true; Vector3 unchanged=body.transform.position; TrialTransfer.Body(body, Vector3.zero, 0); Check(body.transform.position==unchanged, "corpse held by a player is not detached or stolen"); body.grabBodyObject.isHeld=false;
            // In these checks code 6 sets both ship flags and code 1 clears them.
            TrialTransfer.Body(body, target, 1); Check(!body.isInShip && !body.parentedToShip, "corpse outside return clears native ship flags");
        }
        finally { Object.Destroy(source); Object.Destroy(held); }
        // In the Sequence phase both gates are closed; the linecasts cross z+9 to z+11 and z+19 to
        // z+21.
        arena.Apply(TrialPhase.Sequence);
        Check(Physics.Linecast(origin + new Vector3(0,1,9), origin + new Vector3(0,1,11), TrialNet.WorldMask, QueryTriggerInteraction.Ignore), "first gate physically closed during sequence");
        Check(Physics.Linecast(origin + new Vector3(0,1,19), origin + new Vector3(0,1,21), TrialNet.WorldMask, QueryTriggerInteraction.Ignore), "second gate physically closed");
        GameObject mover = new GameObject("TrialQA_native_controller"); mover.transform.position = origin + new Vector3(0,.05f,8);
        try
        {
            CharacterController cc = mover.AddComponent<CharacterController>(); cc.height = 1.8f; cc.radius = .3f; cc.center = Vector3.up * .9f; cc.skinWidth = .03f;
            // 35 steps of 0.1 m forward would reach z+11.5 if nothing blocked them; the check
            // expects a stop between z+9.4 and z+9.65, in front of the first gate, while the
            // downward part keeps the controller grounded.
            for (int i = 0; i < 35; i++) cc.Move(new Vector3(0,-.05f,.1f));
            Check(mover.transform.position.z < origin.z + 9.65f && mover.transform.position.z > origin.z + 9.4f, "actual native character controller cannot walk through closed gate");
            Check(Mathf.Abs(mover.transform.position.y - origin.y) < .1f, "actual native character controller stays grounded");
            // With the first gate open, another 3.5 m from about z+9.5 should carry it past z+12.
            arena.Apply(TrialPhase.Plates);
            for (int i = 0; i < 35; i++) cc.Move(new Vector3(0,-.05f,.1f));
            Check(mover.transform.position.z > origin.z + 12, "actual native character controller passes opened gate");
        }
        finally { Object.Destroy(mover); }
        arena.Apply(TrialPhase.Plates);
        Check(!Physics.Linecast(origin + new Vector3(0,1,9), origin + new Vector3(0,1,11), TrialNet.WorldMask, QueryTriggerInteraction.Ignore), "first gate actually opens after sequence");
        Check(Physics.Linecast(origin + new Vector3(0,1,19), origin + new Vector3(0,1,21), TrialNet.WorldMask, QueryTriggerInteraction.Ignore), "second gate stays closed during plates");
        arena.Apply(TrialPhase.Exit);
        Check(!Physics.Linecast(origin + new Vector3(0,1,19), origin + new Vector3(0,1,21), TrialNet.WorldMask, QueryTriggerInteraction.Ignore), "second gate actually opens after plates");
        // A 6 m linecast sideways from the room centre must hit the outer wall.
        Check(Physics.Linecast(origin + new Vector3(0,1,5), origin + new Vector3(-6,1,5), TrialNet.WorldMask, QueryTriggerInteraction.Ignore), "outer wall collision");
        // Samples within 2 m over all areas (mask -1); the hits give the ends of the path
        // calculated below.
        Check(NavMesh.SamplePosition(arena.Spawn(0), out NavMeshHit start, 2f, -1), "native navigation at spawn");
        Check(NavMesh.SamplePosition(arena.Exit, out NavMeshHit end, 2f, -1), "native navigation at exit");
        NavMeshPath path = new NavMeshPath();
        Check(NavMesh.CalculatePath(start.position, end.position, -1, path) && path.status == NavMeshPathStatus.PathComplete, "actual native path through all three rooms");
        foreach (KeyValuePair<int, Transform> pair in arena.Switches)
        {
            InteractTrigger trigger = pair.Value.GetComponent<InteractTrigger>(); bool invoked = false;
            // Adds a listener and invokes the event with null, which checks only the event wiring,
            // the tag, layer 9 and the absence of a hold interaction.
            trigger.onInteract.AddListener(_ => invoked = true); trigger.onInteract.Invoke(null);
            Check(invoked && trigger.CompareTag("InteractTrigger") && trigger.gameObject.layer == 9 && !trigger.holdInteraction, "native simple button event and interaction layer " + pair.Key);
        }
        arena.Clear(); Check(!arena.Exists, "arena cleanup removes root reference and nav registration");
        // The same arena object is rebuilt 50 m along x with both flags false, which the checks
        // call moon mode.
        arena.Build(false, origin + Vector3.right*50, false);
        foreach (InteractTrigger trigger in arena.Root.GetComponentsInChildren<InteractTrigger>()) trigger.enabled = false;
        // Every collider must be a trigger or disabled, so nothing in this mode can block
        // movement.
        Check(arena.Root.GetComponentsInChildren<Collider>().All(c => c.isTrigger || !c.enabled), "moon mode adds no blocking ground or walls");
        // The exit must sit at z+9 from the original origin, since the rebuild moved only along x.
        Check(arena.Switches.Count == 4 && arena.Exit.z == origin.z + 9, "moon mode has real stations and exit");
    }
}
