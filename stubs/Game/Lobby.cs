// Stand-in for the game's session: a hosted (or joined) round with the ship on flat moon ground, four player slots, and the player actions the example takes.
using System;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
public static class Lobby
{
 /// <summary>Empties the world and points BepInEx at root.</summary>
 public static void Reset(string root) { Engine.Reset(); NetworkManager.Singleton = null; StartOfRound.Instance = null; HUDManager.Instance = null; Items.shopItems.Clear(); Paths.BepInExRootPath = root; }
 /// <summary>Hosts a round (local 0) or joins one as client local; the local player's slot is in the ship and under its control.</summary>
 public static StartOfRound Host(ulong local = 0)
 {
  var manager = new NetworkManager(); if (local == 0) manager.StartHost(); else manager.StartClient(local);
  var ground = GameObject.CreatePrimitive(PrimitiveType.Cube); ground.name = "MoonGround"; ground.layer = 8; ground.transform.localPosition = new Vector3(0, -.5f, 0); ground.transform.localScale = new Vector3(400, 1, 400);
  var ship = new GameObject("HangarShip"); var bounds = ship.AddComponent<BoxCollider>(); bounds.isTrigger = true; bounds.center = new Vector3(0, 2, 0); bounds.size = new Vector3(12, 4, 16);
  var round = new GameObject("StartOfRound").AddComponent<StartOfRound>(); StartOfRound.Instance = round;
  round.shipBounds = bounds; round.elevatorTransform = ship.transform; round.middleOfShipNode = new GameObject("MiddleOfShip").transform; round.middleOfShipNode.SetParent(ship.transform); round.propsContainer = new GameObject("Environment").transform;
  round.allPlayerScripts = Enumerable.Range(0, 4).Select(i => Player(i, (ulong)i == local)).ToArray(); round.localPlayerController = round.allPlayerScripts[local];
  HUDManager.Instance = new GameObject("HUDManager").AddComponent<HUDManager>();
  return round;
 }
 static PlayerControllerB Player(int slot, bool local)
 {
  var body = new GameObject("Player" + slot) { layer = 3 }; body.transform.position = new Vector3(slot * .8f - 1.2f, 0, -1); var net = body.AddComponent<NetworkObject>();
  var controller = body.AddComponent<CharacterController>(); controller.center = Vector3.up * .9f; controller.height = 1.8f; controller.radius = .3f; controller.skinWidth = .03f;
  var player = body.AddComponent<PlayerControllerB>(); player.playerClientId = (ulong)slot; player.playerUsername = "Player #" + slot; player.isInElevator = player.isInHangarShipRoom = true;
  net.Spawn(); if (local) { player.isPlayerControlled = true; player.actualClientId = (ulong)slot; net.ChangeOwnership((ulong)slot); }
  return player;
 }
 public static void Land() { var round = StartOfRound.Instance; round.shipHasLanded = true; round.inShipPhase = false; Console.WriteLine("[Game] The ship has landed."); }
 public static void Leave() { var round = StartOfRound.Instance; round.shipIsLeaving = true; round.shipHasLanded = false; Engine.Frame(); round.shipIsLeaving = false; round.inShipPhase = true; Console.WriteLine("[Game] The ship has left the moon."); }
 /// <summary>The player picks up the nearest loose item within 3 m and holds it as its owner.</summary>
 public static GrabbableObject Grab(PlayerControllerB player)
 {
  var item = Nearest<GrabbableObject>(player, g => !g.isHeld);
  if (item == null) { Console.WriteLine("[Game] Nothing to pick up."); return null; }
  item.NetworkObject.ChangeOwnership(player.actualClientId); item.playerHeldBy = player; item.isHeld = true; item.parentObject = player.transform; player.currentlyHeldObjectServer = item;
  Console.WriteLine("[Game] " + player.playerUsername + " picks up " + item.itemProperties.itemName); item.SetControlTipsForItem(); return item;
 }
 /// <summary>The player walks towards target at 4.5 m/s, frame by frame, until it arrives or something solid stops it.</summary>
 public static void Walk(PlayerControllerB player, Vector3 target)
 {
  var controller = player.GetComponent<CharacterController>(); var round = StartOfRound.Instance;
  for (Vector3 last = Vector3.one * float.MaxValue; Vector3.Distance(player.transform.position, target) > .01f && Vector3.Distance(last, player.transform.position) > 1e-4f; Engine.Frame())
  { last = player.transform.position; var step = target - last; controller.Move(step.magnitude > .15f ? step.normalized * .15f : step); }
  player.isInElevator = player.isInHangarShipRoom = round.shipBounds.bounds.Contains(player.transform.position);
  Console.WriteLine("[Game] " + player.playerUsername + " is at " + player.transform.position + (player.isInHangarShipRoom ? " in the ship" : ""));
 }
 /// <summary>The player uses the nearest enabled interact trigger within 3 m.</summary>
 public static void Interact(PlayerControllerB player)
 {
  var trigger = Nearest<InteractTrigger>(player, t => t.enabled);
  if (trigger == null) { Console.WriteLine("[Game] Nothing to interact with."); return; }
  Console.WriteLine("[Game] " + player.playerUsername + " presses " + trigger.name); trigger.Interact(player.transform);
 }
 static T Nearest<T>(PlayerControllerB player, Func<T, bool> usable) where T : Component =>
  UnityEngine.Object.FindObjectsOfType<T>().Where(c => usable(c) && Vector3.Distance(c.transform.position, player.transform.position) <= 3).OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();
}
