// Stand-in for Lethal Company's own types: the fields the plug-in uses and plain behaviour for the methods it calls.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
namespace GameNetcodeStuff
{
 public sealed class PlayerControllerB : NetworkBehaviour
 {
  public ulong playerClientId, actualClientId; public string playerUsername; public int health = 100;
  public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInElevator, isInHangarShipRoom, inTerminalMenu, isClimbingLadder, inSpecialInteractAnimation, isGrabbingObjectAnimation, equippedUsableItemQE;
  public GrabbableObject currentlyHeldObjectServer; public DeadBodyInfo deadBody;
  /// <summary>
  /// Sets only the position and logs it; the rotation and other arguments are ignored, whereas the
  /// game also turns the player when withRotation is set.
  /// </summary>
  public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0, bool allowInteractTrigger = false, bool enableController = true) { transform.position = pos; Console.WriteLine("[Game] " + playerUsername + " teleported to " + pos); }
  /// <summary>
  /// Only lowers health and logs it, so health can fall below zero with no death, unlike the game,
  /// which kills the player once health reaches zero.
  /// </summary>
  public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default) { health -= damageNumber; Console.WriteLine("[Game] " + playerUsername + " takes " + damageNumber + " damage, health " + health); }
 }
}
public enum CauseOfDeath { Unknown = 0 }
public sealed class Item : ScriptableObject
{
 public string itemName; public GameObject spawnPrefab; public float weight, verticalOffset; public int creditsWorth; public string[] toolTips; public Sprite itemIcon; public Vector3 positionOffset, restingRotation;
 public bool twoHanded, itemSpawnsOnGround, canBeGrabbedBeforeGameStart, requiresBattery, syncUseFunction, syncInteractLRFunction, automaticallySetUsingPower;
}
public sealed class TerminalNode : ScriptableObject { public string displayText; public bool clearPreviousText; public int buyItemIndex; }
public sealed class ScanNodeProperties : MonoBehaviour { public string headerText, subText; public int nodeType, minRange, maxRange; public bool requiresLineOfSight; }
public class GrabbableObject : NetworkBehaviour
{
 public Item itemProperties; public bool grabbable, grabbableToEnemies, isHeld, isPocketed, isHeldByEnemy, isInElevator, isInShipRoom, isInFactory, hasHitGround, reachedFloorTarget;
 public Rigidbody propBody; public Collider[] propColliders; public MeshRenderer mainObjectRenderer; public Vector3 originalScale, startFallingPosition, targetFloorPosition; public float fallTime; public int floorYRot;
 public PlayerControllerB playerHeldBy; public Transform parentObject;
 /// <summary>A held item is carried along at its holder's hand.</summary>
 public virtual void Update() { if (parentObject != null) transform.position = parentObject.position + Vector3.up; }
 public virtual void SetControlTipsForItem() => Console.WriteLine("[Game] Control tips: " + string.Join(" | ", itemProperties.toolTips));
 public virtual void ItemActivate(bool used, bool buttonDown = true) { }
 public virtual void ItemInteractLeftRight(bool right) { }
 public void EnablePhysics(bool enable) { foreach (var c in propColliders) if (c != null) c.enabled = enable; }
 public void FallToGround(bool randomizePosition = false, bool hasPreviousPosition = false, Vector3 previousPosition = default)
 {
  var from = hasPreviousPosition ? previousPosition : transform.position;
  targetFloorPosition = Physics.Raycast(from, Vector3.down, out var hit, 80, 268437760, QueryTriggerInteraction.Ignore) ? hit.point + Vector3.up * itemProperties.verticalOffset : from;
 }
}
public sealed class DeadBodyInfo : MonoBehaviour
{
 public PlayerControllerB playerScript; public GrabbableObject grabBodyObject; public Rigidbody[] bodyParts; public bool parentedToShip, isInShip;
 public void SetRagdollPositionSafely(Vector3 newPosition, bool disableSpecialEffects = false) => transform.position = newPosition + Vector3.up * 2.5f;
}
public sealed class InteractEvent : UnityEvent<PlayerControllerB> { }
public sealed class InteractTrigger : MonoBehaviour
{
 public InteractEvent onInteract; public bool holdInteraction;
 public void Interact(Transform playerTransform) => onInteract?.Invoke(playerTransform.GetComponent<PlayerControllerB>());
}
public sealed class StartOfRound : NetworkBehaviour
{
 public static StartOfRound Instance { get; set; }
 public PlayerControllerB localPlayerController; public PlayerControllerB[] allPlayerScripts; public Collider shipBounds; public Transform elevatorTransform, middleOfShipNode, propsContainer;
 public bool shipHasLanded, inShipPhase = true, shipIsLeaving, firingPlayersCutsceneRunning;
}
public sealed class HUDManager : NetworkBehaviour
{
 public static HUDManager Instance { get; set; }
 public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") => Console.WriteLine("[Tip] " + headerText + ": " + bodyText);
}
