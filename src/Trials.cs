/*
 * Runs a timed crew trial: a player must press three switches in a fixed order, then stand on
 * pressure plates for five seconds, then hold position at an exit for three seconds, all before a
 * deadline. TrialPacket serializes trial messages into Unity Netcode buffers, and TrialReplay
 * drops packets from an old epoch or that repeat an earlier sequence number. TrialPolicy is a
 * clock-driven state machine that callers feed with times and occupancy flags. TrialArena builds
 * the course from TrialVisuals primitives, and its switches forward presses to
 * TrialNet.RequestSwitch. TrialPresentation plays queued WAV announcements and draws a status
 * panel, while TrialTransfer moves players, bodies and items and reaches optional intern and bot
 * assemblies by reflection.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalLib.Modules;
using TMPro;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace CrewTrials
{
    /// <summary>
    /// Member order matters: TrialPolicy.Active is true for the range Sequence through Exit, and
    /// TrialArena.Apply opens gates by comparing a phase with Plates and Exit, so Won, Failed and
    /// Aborted must stay after Exit.
    /// </summary>
    internal enum TrialPhase { Idle, Sequence, Plates, Exit, Won, Failed, Aborted }
    /// <summary>
    /// Read accepts only the values 1 to 3 and 128 to 135, so a new member outside those ranges is
    /// rejected on receipt.
    /// </summary>
    internal enum TrialMessage : byte
    {
        Use = 1, Press = 2, Sync = 3, Reset = 128, State = 129, Participant = 130,
        Transfer = 131, Cargo = 132, Speech = 133, Damage = 134, Notice = 135
    }

    internal struct TrialPacket
    {
        /// <summary>
        /// Write and Read handle every field in this declared order, so adding or reordering fields
        /// must change both methods together.
        /// </summary>
        internal TrialMessage Kind; internal int Epoch, Sequence, Slot, Code, A, B; internal ulong Source; internal Vector3 Position, Vector;
        internal FastBufferWriter Write()
        {
            // The payload is 58 bytes (two bytes, six ints, one ulong, two Vector3), so 96 bytes
            // is enough. The Temp-allocated writer belongs to the caller, which must dispose it.
            var w = new FastBufferWriter(96, Unity.Collections.Allocator.Temp);
            // The leading byte 1 is a marker that Read checks before it trusts anything else.
            byte magic = 1, kind = (byte)Kind;
            w.WriteValueSafe(ref magic); w.WriteValueSafe(ref kind); w.WriteValueSafe(ref Epoch);
            w.WriteValueSafe(ref Sequence); w.WriteValueSafe(ref Slot); w.WriteValueSafe(ref Code);
            w.WriteValueSafe(ref A); w.WriteValueSafe(ref B); w.WriteValueSafe(ref Source);
            w.WriteValueSafe(ref Position); w.WriteValueSafe(ref Vector);
            return w;
        }
        internal static TrialPacket Read(FastBufferReader r)
        {
            r.ReadValueSafe(out byte magic); r.ReadValueSafe(out byte kind);
            // The pattern parses as "< 1 or (> 3 and (< 128 or > 135))". Kind 5 is above 3 and
            // below 128, so it is rejected. Kind 130 fails both inner tests, so it is accepted.
            if (magic != 1 || kind is < 1 or > 3 and (< 128 or > 135)) throw new ArgumentException("Unknown trial protocol");
            var p = new TrialPacket { Kind = (TrialMessage)kind };
            r.ReadValueSafe(out p.Epoch); r.ReadValueSafe(out p.Sequence); r.ReadValueSafe(out p.Slot); r.ReadValueSafe(out p.Code);
            r.ReadValueSafe(out p.A); r.ReadValueSafe(out p.B); r.ReadValueSafe(out p.Source); r.ReadValueSafe(out p.Position); r.ReadValueSafe(out p.Vector);
            // The checks require a non-negative epoch, a sequence of at least 1, a slot from -1 to
            // 255, and bounded finite vectors. Read reports failure only by throwing
            // ArgumentException, so callers must catch it.
            if (p.Epoch < 0 || p.Sequence < 1 || p.Slot < -1 || p.Slot > 255 || !Finite(p.Position) || !Finite(p.Vector)) throw new ArgumentException("Invalid trial packet");
            return p;
        }
        /// <summary>
        /// Rejects NaN, infinity and any component whose magnitude is 100000 or more.
        /// </summary>
        private static bool Finite(Vector3 v) => TrialPolicy.Finite(v.x) && TrialPolicy.Finite(v.y) && TrialPolicy.Finite(v.z) && Math.Abs(v.x) < 100000 && Math.Abs(v.y) < 100000 && Math.Abs(v.z) < 100000;
    }

    /// <summary>
    /// Holds no engine state. Time arrives as seconds in `now`, and callers compute plate and exit
    /// occupancy themselves. Begin moves the trial to Sequence. Three correct presses lead to
    /// Plates. A 5 s continuous hold leads to Exit. A 3 s hold at the exit leads to Won. A deadline
    /// or a lost participant leads to Failed.
    /// </summary>
    internal sealed class TrialPolicy
    {
        internal TrialPhase Phase { get; private set; } = TrialPhase.Idle;
        internal double Deadline { get; private set; }
        internal int SequenceProgress { get; private set; }
        internal double HeldSeconds { get; private set; }
        internal int Participants { get; private set; }
        internal bool Active => Phase >= TrialPhase.Sequence && Phase <= TrialPhase.Exit;
        /// <summary>
        /// Solo trials need one plate and groups need two. The policy never counts plates itself;
        /// that count is the caller's to check before it passes distinctPlateOccupants.
        /// </summary>
        internal int RequiredPlates => Participants <= 1 ? 1 : 2;
        internal bool Begin(double now, int participants, double duration)
        {
            // Begin rejects a call while a trial is active, a participant count outside 1 to 16,
            // or a duration outside 30 to 900 seconds, and leaves state untouched when it does.
            // The terminal phases are not Active, so a new trial can begin after Won, Failed or
            // Aborted.
            if (Active || !Finite(now) || participants is < 1 or > 16 || !Finite(duration) || duration is < 30 or > 900) return false;
            // Resetting lastPress to -100 makes sure the first press is never refused by the 0.25
            // s debounce.
            Phase = TrialPhase.Sequence; Deadline = now + duration; Participants = participants; SequenceProgress = 0; HeldSeconds = 0; lastTick = now; lastPress = -100d;
            return true;
        }
        internal bool Press(int button, double now)
        {
            // A press inside 0.25 s of the last accepted one is refused without updating
            // lastPress. An out-of-range button is refused without resetting progress.
            if (Phase != TrialPhase.Sequence || !Finite(now) || now < lastPress + 0.25d || now >= Deadline || button is < 0 or > 2) return false;
            lastPress = now;
            // The required order is button 2, then 0, then 1. With the arena's Names array this is
            // BLAU, ROT, GELB, matching the text OnGUI shows.
            int expected = SequenceProgress == 0 ? 2 : SequenceProgress == 1 ? 0 : 1;
            // A wrong button restarts the sequence and cuts 5 s from the deadline, but never below
            // now. For example, with deadline 100 and now 97, the deadline becomes max(97, 95) =
            // 97, so the next Tick fails the trial.
            if (button != expected) { SequenceProgress = 0; Deadline = Math.Max(now, Deadline - 5); return false; }
            SequenceProgress++;
            // The hold timer and lastTick are reset here so that time spent on the sequence does
            // not count toward the plate hold.
            if (SequenceProgress == 3) { Phase = TrialPhase.Plates; HeldSeconds = 0; lastTick = now; }
            return true;
        }
        internal void Tick(double now, bool distinctPlateOccupants, bool everyoneAtExit, bool participantLost)
        {
            if (!Active || !Finite(now)) return;
            // Failure is checked before any progress, so an expired deadline or lost participant
            // overrides a hold that would finish in the same tick.
            if (participantLost || now >= Deadline) { Phase = TrialPhase.Failed; HeldSeconds = 0; return; }
            // The step is clamped to 0 to 0.25 s, so a long stall or a clock going backward cannot
            // complete a hold at once. With ticks one second apart, the 5 s plate hold takes
            // twenty ticks.
            double delta = Math.Max(0, Math.Min(0.25d, now - lastTick)); lastTick = now;
            if (Phase == TrialPhase.Plates)
            {
                // Stepping off resets the hold to zero, so the five seconds must be continuous.
                HeldSeconds = distinctPlateOccupants ? HeldSeconds + delta : 0;
                if (HeldSeconds >= 5) { Phase = TrialPhase.Exit; HeldSeconds = 0; }
            }
            else if (Phase == TrialPhase.Exit)
            {
                HeldSeconds = everyoneAtExit ? HeldSeconds + delta : 0;
                // Won is outside Active, so later ticks return early and the state stays frozen.
                if (HeldSeconds >= 3) Phase = TrialPhase.Won;
            }
        }
        /// <summary>
        /// Has effect only in Sequence, Plates or Exit. Finished trials keep their outcome.
        /// </summary>
        internal void Abort() { if (Active) { Phase = TrialPhase.Aborted; HeldSeconds = 0; } }
        internal static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
        /// <summary>
        /// Returns true only when all ten conditions hold. The four bool flags named for negative
        /// states (busy, active and the like) must be false, count must be 1 to 16, and distance
        /// must be a finite value from 0 to 3 inclusive.
        /// </summary>
        internal static bool Admission(bool host, bool alive, bool owner, bool held, bool busy, bool landed, bool active, int count, double distance, bool clear) =>
            host && alive && owner && held && !busy && landed && !active && count is >= 1 and <= 16 && Finite(distance) && distance is >= 0 and <= 3 && clear;
        private double lastTick, lastPress = -100d;
    }

    internal sealed class TrialReplay
    {
        /// <summary>
        /// `epoch` is the generation accepted by the last Reset. `floor` is the sequence that Reset
        /// started from. `highest` is the largest sequence seen since.
        /// </summary>
        private int epoch, highest, floor;
        private readonly Dictionary<(byte, ulong), int> seen = new();
        /// <summary>
        /// Accepts only a newer generation, or the same generation with a sequence above highest.
        /// For example, with epoch 3 and highest 10, Reset(3, 8) fails and Reset(3, 11) sets floor
        /// and highest to 11 and forgets every sender.
        /// </summary>
        internal bool Reset(int generation, int sequence) { if (generation < 1 || sequence < 1 || generation < epoch || (generation == epoch && sequence <= highest)) return false; epoch = generation; floor = highest = sequence; seen.Clear(); return true; }
        /// <summary>
        /// Each (kind, source) pair needs a strictly rising sequence above floor within the current
        /// epoch. For example, after Reset(2, 5): Admit(2, 6, 1, 7) passes, repeating it fails, and
        /// Admit(2, 6, 2, 7) passes because the kind differs.
        /// </summary>
        internal bool Admit(int generation, int sequence, byte kind, ulong source)
        { if (generation != epoch || sequence <= floor) return false; var key = (kind, source); if (seen.TryGetValue(key, out int old) && sequence <= old) return false; seen[key] = sequence; highest = Math.Max(highest, sequence); return true; }
        /// <summary>
        /// Returning to epoch 0 lets the next Reset with any generation of 1 or more succeed.
        /// </summary>
        internal void Clear() { seen.Clear(); epoch = floor = highest = 0; }
    }

    /// <summary>
    /// All audio state is static, so every instance shares one queue and one speaker.
    /// </summary>
    public sealed class TrialPresentation : MonoBehaviour
    {
        /// <summary>
        /// The `cached != null` check catches clips that Unity has destroyed, which then get
        /// reloaded.
        /// </summary>
        private static readonly Dictionary<int, AudioClip> clips = new();
        private static readonly Queue<int> queue = new();
        private static AudioSource speaker;
        private static GameObject soundRoot;
        private static Vector3 soundAt;
        /// <summary>
        /// The Time.time before which Update does not start another clip.
        /// </summary>
        private static float nextClip;

        /// <summary>
        /// Loads the embedded resource "CrewTrials.Audio.&lt;cue&gt;.wav". Returns null when the
        /// resource is absent and throws InvalidDataException when its content is malformed.
        /// </summary>
        internal static AudioClip Clip(int cue)
        {
            if (clips.TryGetValue(cue, out var cached) && cached != null) return cached;
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CrewTrials.Audio." + cue + ".wav");
            if (stream == null) return null;
            using var reader = new BinaryReader(stream);
            if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a wave resource");
            // Skips the RIFF size and the four-character form type, neither of which is checked.
            reader.ReadInt32(); reader.ReadChars(4);
            int rate = 22050, channels = 1, bits = 16; byte[] data = null;
            // Walks the chunks, each of which starts with an 8-byte header made of an id and a
            // size. Unknown chunks are skipped by the seek at the end of the loop.
            while (stream.Position + 8 <= stream.Length)
            {
                string id = new string(reader.ReadChars(4)); int size = reader.ReadInt32(); long next = stream.Position + size;
                if (size < 0 || next > stream.Length) throw new InvalidDataException("Invalid audio resource chunk");
                // Format tag 1 means uncompressed PCM. Byte rate and block align are read and
                // discarded, and any extra fmt bytes are passed over by the seek.
                if (id == "fmt ") { if (reader.ReadInt16() != 1) throw new InvalidDataException("Only PCM audio"); channels = reader.ReadInt16(); rate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt16(); bits = reader.ReadInt16(); }
                else if (id == "data") data = reader.ReadBytes(size);
                // RIFF pads odd-sized chunks to an even length, so a 7-byte chunk is followed by
                // one pad byte that this skips.
                stream.Position = next + (size % 2);
            }
            // Only 16-bit mono data of at most 8,000,000 bytes is accepted. A file with no fmt
            // chunk passes on the defaults if it has data.
            if (data == null || bits != 16 || channels != 1 || data.Length > 8_000_000) throw new InvalidDataException("Invalid trial PCM");
            var samples = new float[data.Length / 2];
            // Combines little-endian byte pairs into signed 16-bit values and scales them to about
            // -1 to 1. For example, bytes 0x00 and 0x80 give -32768, which becomes -1.0. An odd
            // trailing byte is dropped.
            for (int i = 0; i < samples.Length; i++) samples[i] = (short)(data[i * 2] | (data[i * 2 + 1] << 8)) / 32768f;
            var clip = AudioClip.Create("CrewTrials_Announcement_" + cue, samples.Length, 1, rate, false);
            clip.SetData(samples, 0); clips[cue] = clip; return clip;
        }
        internal static void Say(int cue, Vector3 position, bool priority = false)
        {
            // Cues outside 0 to 9 are ignored. A priority cue empties the queue, stops current
            // playback and clears the wait, so it plays on the next Update.
            if (cue is < 0 or > 9) return;
            if (priority) { queue.Clear(); if (speaker != null) speaker.Stop(); nextClip = 0; }
            // The position is stored even when the queue is full, and it applies to whichever cue
            // plays next.
            soundAt = position;
            // At most four cues wait; further cues are dropped silently.
            if (queue.Count < 4) queue.Enqueue(cue);
        }
        internal static void Clear()
        {
            // The announcer object is rebuilt by the next Update that has a cue to play.
            queue.Clear(); if (soundRoot != null) Destroy(soundRoot); soundRoot = null; speaker = null; nextClip = 0;
        }
        public void Update()
        {
            // Plays one clip at a time, leaving a 0.15 s gap after each.
            if (queue.Count == 0 || Time.time < nextClip) return;
            // Created lazily as a 3D source, audible from 6 m and fading out by 45 m.
            if (speaker == null) { soundRoot = new GameObject("CrewTrials_Announcer"); speaker = soundRoot.AddComponent<AudioSource>(); speaker.playOnAwake = false; speaker.spatialBlend = 1f; speaker.minDistance = 6f; speaker.maxDistance = 45f; speaker.volume = .8f; }
            soundRoot.transform.position = soundAt;
            // The cue is dequeued before loading, so a missing or malformed resource consumes the
            // cue. A missing clip also sets no wait.
            var clip = Clip(queue.Dequeue()); if (clip == null) return;
            speaker.PlayOneShot(clip); nextClip = Time.time + clip.length + .15f;
        }
        public void OnGUI()
        {
            // Only a local participant sees the panel.
            var net = TrialNet.Instance; if (net == null || !net.LocalParticipant) return;
            // Any phase not listed, Idle included, shows the aborted text.
            string step = net.Phase == TrialPhase.Sequence ? "I: BLAU > ROT > GELB" : net.Phase == TrialPhase.Plates ? (net.Count > 1 ? "II: ZWEI PLATTEN - 5 SEKUNDEN" : "II: EINE PLATTE - 5 SEKUNDEN") : net.Phase == TrialPhase.Exit ? "III: ALLE ZUM AUSGANG - 3 SEKUNDEN" : net.Phase == TrialPhase.Won ? "PRUEFUNG BESTANDEN" : net.Phase == TrialPhase.Failed ? "PRUEFUNG GESCHEITERT" : "PRUEFUNG ABGEBROCHEN";
            var old = GUI.color; GUI.color = new Color(.06f, .07f, .06f, .9f);
            // A 470 px wide box centered horizontally near the top of the screen.
            GUI.Box(new Rect(Screen.width / 2 - 235, 22, 470, 100), "");
            GUI.color = new Color(.85f, .9f, .78f);
            // Remaining time is rounded up to whole seconds.
            GUI.Label(new Rect(Screen.width / 2 - 220, 30, 450, 24), "CREW-PRUEFUNG | " + Mathf.CeilToInt(net.Remaining) + " s | " + net.Count + " Teilnehmer");
            GUI.Label(new Rect(Screen.width / 2 - 220, 57, 450, 24), step);
            GUI.Label(new Rect(Screen.width / 2 - 220, 82, 450, 24), "Fortschritt: " + net.ProgressText + "   |   Roter Schalter = Notaus");
            GUI.color = old;
        }
        public void OnDestroy() => Clear();
    }

    /// <summary>
    /// Reflection lookups return null or do nothing when the optional assemblies are absent.
    /// </summary>
    internal static class TrialTransfer
    {
        /// <summary>
        /// Looks up an optional intern manager by assembly-qualified type name and asks it for the
        /// AI tied to this player's client id. Returns null whenever the type, property or method
        /// is missing, or any call throws.
        /// </summary>
        internal static object Intern(PlayerControllerB player)
        {
            if (player == null) return null;
            try
            {
                var m = Type.GetType("LethalInternship.SharedAbstractions.ManagerProviders.InternManagerProvider, LethalInternship.SharedAbstractions", false)?.GetProperty("Instance")?.GetValue(null);
                return m?.GetType().GetMethod("GetInternAI", new[] { typeof(int) })?.Invoke(m, new object[] { (int)player.playerClientId });
            }
            catch { return null; }
        }
        internal static void Move(PlayerControllerB player, Vector3 position, int flags)
        {
            if (player == null) return;
            // Flag bits: 1 means inside the factory, 2 in the elevator, 4 in the hangar ship room.
            // For example, flags 5 sets factory and ship room but not elevator.
            bool factory = (flags & 1) != 0;
            player.isInsideFactory = factory; player.isInElevator = (flags & 2) != 0; player.isInHangarShipRoom = (flags & 4) != 0;
            if (player.isPlayerDead) { Body(player.deadBody, position, flags); return; }
            // Only the owning side moves anyone. An intern is teleported through its own owner
            // with the outside flag set to !factory, and a normal player is teleported only on its
            // owner client. Other clients just set the flags.
            if (Intern(player) is object ownedIntern)
            {
                if ((bool)(ownedIntern.GetType().GetProperty("IsOwner")?.GetValue(ownedIntern) ?? false))
                    ownedIntern.GetType().GetMethod("SyncTeleportIntern", new[] { typeof(Vector3), typeof(bool), typeof(bool) })?.Invoke(ownedIntern, new object[] { position, !factory, false });
            }
            else if (player.IsOwner) player.TeleportPlayer(position, false, 0, false, true);
            // The flags are written again after the teleport so that they end up as requested.
            player.isInsideFactory = factory; player.isInElevator = (flags & 2) != 0; player.isInHangarShipRoom = (flags & 4) != 0;
        }
        internal static void Body(DeadBodyInfo body, Vector3 position, int flags)
        {
            // A body that someone is carrying is left alone.
            if (body == null || (body.grabBodyObject != null && body.grabBodyObject.isHeld)) return;
            // Either ship bit (2 or 4) puts the body under the ship's elevator transform.
            // Otherwise it goes under the props container, and its world position is kept.
            bool ship = (flags & 6) != 0; var sor = StartOfRound.Instance;
            body.transform.SetParent(ship ? sor?.elevatorTransform : sor?.propsContainer, true);
            body.parentedToShip = body.isInShip = ship;
            body.SetRagdollPositionSafely(position, body.playerScript != null);
        }
        internal static void Cargo(GrabbableObject item, Vector3 position, int flags)
        {
            // Only a free item is moved: one not held by a player or enemy and not parented to
            // another object.
            if (item == null || item.isHeld || item.isHeldByEnemy || item.playerHeldBy != null || item.parentObject != null) return;
            // This scans every ragdoll in the scene so that a grabbable body is moved as a body
            // rather than as loose cargo.
            var ragdoll = UnityEngine.Object.FindObjectsOfType<DeadBodyInfo>().FirstOrDefault(body => body.grabBodyObject == item);
            if (ragdoll != null) { Body(ragdoll, position, flags); return; }
            var sor = StartOfRound.Instance; bool ship = (flags & 6) != 0;
            Transform parent = ship ? sor?.elevatorTransform : sor?.propsContainer;
            item.transform.SetParent(parent, true); item.transform.position = position;
            item.isInFactory = (flags & 1) != 0; item.isInElevator = item.isInShipRoom = ship; item.EnablePhysics(true);
            // The fall state is reset so that FallToGround drops the item to the floor from its
            // new spot.
            item.hasHitGround = false; item.reachedFloorTarget = false; item.fallTime = 0; item.floorYRot = -1;
            // The start position is in the parent's local space when there is a parent.
            item.startFallingPosition = parent != null ? parent.InverseTransformPoint(position) : position;
            item.FallToGround(false, false, position);
        }
        internal static void Damage(PlayerControllerB player, int damage)
        {
            if (player == null || player.isPlayerDead || damage <= 0) return;
            object owned = Intern(player);
            bool owner = owned != null ? (bool)(owned.GetType().GetProperty("IsOwner")?.GetValue(owned) ?? false) : player.IsOwner;
            // Only the owner applies damage, capped at 50 per call, so a request for 80 deals 50.
            if (owner) player.DamagePlayer(Mathf.Clamp(damage, 0, 50), true, true, CauseOfDeath.Unknown, 0, false, default);
        }
        /// <summary>
        /// Drives an optional bot assembly through reflection. Its static Current field selects bot
        /// 0 or 1 while the code sends a "wait" command on entry and an event message to each bot
        /// whose client id is in `slots`. Failures are logged as warnings and otherwise ignored.
        /// </summary>
        internal static void InformBots(int[] slots, string message, bool entering)
        {
            try
            {
                var bot = Type.GetType("LethalAI.AiBot, LethalAI", false); var body = Type.GetType("LethalAI.NovaBody, LethalAI", false); var bots = Type.GetType("LethalAI.Bots, LethalAI", false);
                if (bot == null || body == null || bots == null) return;
                // The original selection is saved so the finally block can restore it even when a
                // call throws.
                var current = bots.GetField("Current", BindingFlags.Static | BindingFlags.Public); int previous = (int)current.GetValue(null);
                int firstPlate = -1;
                try
                {
                    for (int index = 0; index < 2; index++)
                    {
                        current.SetValue(null, index);
                        var nova = body.GetMethod("Find")?.Invoke(null, null);
                        var npc = nova?.GetType().GetProperty("Npc")?.GetValue(nova) as PlayerControllerB;
                        if (npc == null || !slots.Contains((int)npc.playerClientId)) continue;
                        if (entering) body.GetMethod("SendCommand")?.Invoke(null, new object[] { "wait", null });
                        string plate = "";
                        // During the plate phase the two bots are sent to different plates. For
                        // example, with slots [4, 7], a first matching bot with id 7 has index 1,
                        // so it gets plate 1 and the second bot gets plate 0. Coordinates use
                        // invariant formatting with two decimals.
                        if (TrialNet.Instance?.Phase == TrialPhase.Plates && TrialNet.Instance.Arena.Plates != null) { int assigned = firstPlate < 0 ? Array.IndexOf(slots, (int)npc.playerClientId) % 2 : 1 - firstPlate; firstPlate = assigned; Vector3 p = TrialNet.Instance.Arena.Plates[assigned]; var c = System.Globalization.CultureInfo.InvariantCulture; plate = " Deine zugewiesene Platte ist " + assigned + " bei x=" + p.x.ToString("0.00", c) + ", y=" + p.y.ToString("0.00", c) + ", z=" + p.z.ToString("0.00", c) + ". Gehe mit go_to dorthin und bleibe stehen; der andere Bot hat die andere Platte."; }
                        object ai = bot.GetMethod("Get")?.Invoke(null, new object[] { index });
                        ai?.GetType().GetMethod("OnEvent")?.Invoke(ai, new object[] { message + plate });
                    }
                }
                finally { current.SetValue(null, previous); }
            }
            catch (Exception error) { Plugin.Log?.LogWarning("Pruefung: Bot-Hinweis nicht zugestellt: " + error.GetBaseException().Message); }
        }
    }

    /// <summary>
    /// Everything is built under one Root object, so Clear removes the course in one step.
    /// </summary>
    internal sealed class TrialArena
    {
        /// <summary>
        /// Indexed by switch key. Keys 0 to 2 are the sequence buttons that Press checks, and key 3
        /// is the separate dark red switch.
        /// </summary>
        private static readonly string[] Names = { "ROT", "GELB", "BLAU", "NOTAUS" };
        private readonly List<GameObject> gates = new();
        private NavMeshDataInstance navMesh;
        internal GameObject Root { get; private set; }
        internal Vector3 Origin { get; private set; }
        internal bool Enclosed { get; private set; }
        internal bool Exists => Root != null;
        internal Dictionary<int, Transform> Switches { get; } = new();
        internal Vector3[] Plates { get; private set; }
        internal Vector3 Exit { get; private set; }

        /// <summary>
        /// Clear runs first, so rebuilding never leaves an older course behind.
        /// </summary>
        internal void Build(bool enclosed, Vector3 origin, bool navigation)
        {
            Clear();
            Enclosed = enclosed; Origin = origin;
            Root = new GameObject(enclosed ? "CrewTrials_Facility" : "CrewTrials_MoonCourse");
            Root.transform.position = origin;
            // The enclosed course puts plates at z 15 and the exit at z 27, inside rooms II and
            // III. The open course puts them at 3.5 and 9. Plates sit 2 m either side of the
            // center line.
            float plates = enclosed ? 15f : 3.5f;
            Plates = new[] { origin + new Vector3(-2f, 0, plates), origin + new Vector3(2f, 0, plates) };
            Exit = origin + new Vector3(0, 0, enclosed ? 27f : 9f);
            // Facility runs before the switches are created, so its layer 8 pass does not touch
            // them and they keep layer 9.
            if (enclosed) Facility(Root.transform, navigation);
            var colors = new[] { new Color(.7f, .05f, .04f), new Color(.85f, .7f, .08f), new Color(.08f, .2f, .75f), new Color(.45f, 0, 0) };
            for (int key = 0; key < 4; key++)
            {
                // Sequence buttons sit at x = -2, 0 and 2 (key 1 at x 0), and key 3 stands apart
                // at (3, 1.2, 9).
                Vector3 at = key < 3 ? new Vector3(-2f + 2f * key, 1.2f, 6.5f) : new Vector3(3f, 1.2f, 9f);
                GameObject button = TrialVisuals.Box("switch_" + Names[key], Root.transform, at, new Vector3(.4f, .4f, .2f), TrialVisuals.Material("switch_" + key, colors[key]), true);
                button.GetComponent<Collider>().isTrigger = true; button.tag = "InteractTrigger"; button.layer = 9;
                var trigger = button.AddComponent<InteractTrigger>(); trigger.holdInteraction = false; trigger.onInteract = new InteractEvent();
                // `key` is copied into `pressed` because the lambdas would otherwise share the
                // loop variable and all report 4.
                int pressed = key; trigger.onInteract.AddListener(player => TrialNet.RequestSwitch(player, pressed));
                TrialVisuals.Label(Root.transform, at + new Vector3(0, .6f, 0), Names[key], 1.5f);
                Switches[key] = button.transform;
            }
            // Plates and Exit are world positions, so origin is subtracted to place the boxes in
            // Root's local space. This works because Root is never rotated or scaled.
            for (int i = 0; i < 2; i++) TrialVisuals.Box("plate_" + i, Root.transform, Plates[i] - origin + new Vector3(0, .02f, 0), new Vector3(1.6f, .04f, 1.6f), TrialVisuals.Material("plate", new Color(.85f, .75f, .1f)));
            TrialVisuals.Box("exit", Root.transform, Exit - origin + new Vector3(0, .02f, 0), new Vector3(2.4f, .04f, 2f), TrialVisuals.Material("exit", new Color(.1f, .7f, .2f)));
            TrialVisuals.Label(Root.transform, Exit - origin + new Vector3(0, 2f, 0), "AUSGANG");
        }

        /// <summary>
        /// Builds three 10 m rooms centered at z 5, 15 and 25 that together span z 0 to 30, with
        /// doors at z 10 and 20.
        /// </summary>
        private void Facility(Transform root, bool navigation)
        {
            Material floor = TrialVisuals.Material("floor", new Color(.3f, .31f, .3f)), wall = TrialVisuals.Material("wall", new Color(.42f, .44f, .4f)), gate = TrialVisuals.Material("gate", new Color(.55f, .12f, .05f));
            var sources = new List<NavMeshBuildSource>();
            for (int room = 0; room < 3; room++)
            {
                float z = 5f + room * 10f;
                GameObject part = TrialVisuals.Box("floor_" + room, root, new Vector3(0, -.1f, z), new Vector3(11.4f, .2f, 10f), floor, true);
                // Only the floors are navmesh sources, each a box sized to its floor's scale at
                // its world position.
                sources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Box, size = part.transform.localScale, transform = Matrix4x4.TRS(part.transform.position, Quaternion.identity, Vector3.one) });
                TrialVisuals.Box("ceiling_" + room, root, new Vector3(0, 3.6f, z), new Vector3(11.4f, .2f, 10f), wall, true);
                for (int side = -1; side <= 1; side += 2) TrialVisuals.Box("wall_" + room, root, new Vector3(side * 5.6f, 1.75f, z), new Vector3(.2f, 3.5f, 10f), wall, true);
                TrialVisuals.Label(root, new Vector3(0, 2.8f, z - 4.8f), "PRUEFUNGSRAUM " + new string('I', room + 1));
            }
            for (int end = 0; end < 2; end++) TrialVisuals.Box("end_wall", root, new Vector3(0, 1.75f, end * 30f), new Vector3(11.4f, 3.5f, .2f), wall, true);
            for (int door = 1; door < 3; door++)
            {
                // Side walls 5 m wide centered at x ±3.2 leave a 1.4 m doorway, which the gate box
                // fills exactly.
                for (int side = -1; side <= 1; side += 2) TrialVisuals.Box("door_wall", root, new Vector3(side * 3.2f, 1.75f, door * 10f), new Vector3(5f, 3.5f, .2f), wall, true);
                TrialVisuals.Box("lintel", root, new Vector3(0, 2.95f, door * 10f), new Vector3(1.4f, 1.1f, .2f), wall, true);
                gates.Add(TrialVisuals.Box("gate_" + door, root, new Vector3(0, 1.2f, door * 10f), new Vector3(1.4f, 2.4f, .3f), gate, true));
            }
            foreach (Transform part in root.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = 8;
            // Bounds centered at origin + (0, 1.5, 15) and 31 m long cover z -0.5 to 30.5, which
            // is the whole floor. The build uses agent settings id 0.
            if (navigation) navMesh = NavMesh.AddNavMeshData(NavMeshBuilder.BuildNavMeshData(NavMesh.GetSettingsByID(0), sources, new Bounds(Origin + new Vector3(0, 1.5f, 15f), new Vector3(12f, 4f, 31f)), Vector3.zero, Quaternion.identity));
        }

        /// <summary>
        /// Four columns at x -3, -1, 1 and 3, and four rows 1.1 m apart. For example, i = 5 gives x
        /// -1, z 2.6. Index 16 wraps back onto spot 0.
        /// </summary>
        internal Vector3 Spawn(int i) => Origin + new Vector3(-3f + 2f * (i % 4), 0, 1.5f + 1.1f * (i / 4 % 4));

        internal void Apply(TrialPhase phase)
        {
            // The first gate (z 10) stays shut until Plates and the second (z 20) until Exit.
            // Terminal phases come after Exit and open both. The open course has no gates.
            for (int i = 0; i < gates.Count; i++) if (gates[i] != null) gates[i].SetActive(phase < (i == 0 ? TrialPhase.Plates : TrialPhase.Exit));
        }

        internal void Clear()
        {
            // The navmesh is registered separately from Root, so it is removed explicitly.
            if (navMesh.valid) navMesh.Remove();
            if (Root != null) UnityEngine.Object.Destroy(Root);
            Root = null; Switches.Clear(); gates.Clear(); Plates = null;
        }
    }

    internal static class TrialVisuals
    {
        private static readonly Dictionary<string, Material> materials = new();
        /// <summary>
        /// Materials are cached by key, so the first color passed for a key wins and later calls
        /// with another color get the cached material.
        /// </summary>
        internal static Material Material(string key, Color color)
        {
            if (materials.TryGetValue(key, out Material cached) && cached != null) return cached;
            cached = new Material(Shader.Find("HDRP/Lit") ?? Shader.Find("Standard")) { name = "CrewTrials_" + key };
            // Sets whichever color property the found shader exposes.
            foreach (string prop in new[] { "_BaseColor", "_Color" }) if (cached.HasProperty(prop)) cached.SetColor(prop, color);
            if (cached.HasProperty("_Smoothness")) cached.SetFloat("_Smoothness", 0.22f);
            materials[key] = cached; return cached;
        }
        internal static GameObject Box(string name, Transform parent, Vector3 position, Vector3 size, Material material, bool solid = false)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube); part.name = name; part.transform.SetParent(parent, false);
            part.transform.localPosition = position; part.transform.localScale = size; part.GetComponent<Renderer>().sharedMaterial = material;
            // The collider is disabled before Destroy because Destroy takes effect only at the end
            // of the frame.
            if (!solid) { var c = part.GetComponent<Collider>(); c.enabled = false; UnityEngine.Object.Destroy(c); }
            return part;
        }
        /// <summary>
        /// Builds a small tape recorder model from collider-free primitives under the given parent.
        /// </summary>
        internal static GameObject Recorder(Transform parent)
        {
            var root = new GameObject("RecorderVisual"); root.transform.SetParent(parent, false);
            var metal = Material("worn_iron", new Color(.12f, .13f, .13f)); var plastic = Material("old_plastic", new Color(.45f, .43f, .33f)); var red = Material("recorder_red", new Color(.5f, .035f, .02f));
            Box("case", root.transform, Vector3.zero, new Vector3(.34f, .18f, .14f), metal);
            Box("cassette_window", root.transform, new Vector3(0, .015f, .074f), new Vector3(.23f, .095f, .008f), plastic);
            // The 90° turn about x makes each flat cylinder face along z, so the reels show as
            // discs in front of the window.
            for (int i = 0; i < 2; i++) { var reel = GameObject.CreatePrimitive(PrimitiveType.Cylinder); reel.name = "tape_reel"; reel.transform.SetParent(root.transform, false); reel.transform.localPosition = new Vector3(i == 0 ? -.065f : .065f, .018f, .085f); reel.transform.localScale = new Vector3(.045f, .005f, .045f); reel.transform.localRotation = Quaternion.Euler(90, 0, 0); reel.GetComponent<Renderer>().sharedMaterial = metal; reel.GetComponent<Collider>().enabled = false; UnityEngine.Object.Destroy(reel.GetComponent<Collider>()); }
            Box("play", root.transform, new Vector3(-.07f, -.06f, .075f), new Vector3(.05f, .022f, .015f), red);
            Box("facility", root.transform, new Vector3(0, -.06f, .075f), new Vector3(.05f, .022f, .015f), plastic);
            Box("handle", root.transform, new Vector3(0, .11f, 0), new Vector3(.2f, .025f, .03f), metal);
            return root;
        }
        internal static Sprite Icon()
        {
            // Produces a white mask: opaque inside the body rectangle and the strip below it,
            // except for two circles of radius 10 at (43, 65) and (84, 65) that stay transparent.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false); var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                bool body = x > 15 && x < 112 && y > 30 && y < 94, wheel = x > 32 && x < 96 && y >= 94 && y < 103, reel = (x - 43) * (x - 43) + (y - 65) * (y - 65) < 100 || (x - 84) * (x - 84) + (y - 65) * (y - 65) < 100;
                // Pixels are stored row by row, at index y * 128 + x.
                px[y * 128 + x] = new Color(1, 1, 1, (body || wheel) && !reel ? 1 : 0);
            }
            // 128 pixels per unit makes the sprite one unit across, pivoted at its center.
            tex.SetPixels(px); tex.Apply(); return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 128);
        }
        internal static void Label(Transform parent, Vector3 position, string text, float size = 2f)
        {
            var go = new GameObject("instruction_label"); go.transform.SetParent(parent, false); go.transform.localPosition = position;
            var label = go.AddComponent<TextMeshPro>();
            // Uses the first loaded font asset found, if any.
            var font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault();
            if (font != null) label.font = font;
            label.text = text; label.fontSize = size; label.alignment = TextAlignmentOptions.Center;
            // The text is centered in a 6 by 2 unit area.
            label.rectTransform.sizeDelta = new Vector2(6, 2); label.color = new Color(.75f, .84f, .7f);
        }
    }
}
