// Stand-in for LethalInternship's shared abstractions: the intern manager and the intern AI that owns and moves an intern's player body.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
namespace LethalInternship.SharedAbstractions.ManagerProviders
{
 public sealed class InternManagerProvider
 {
  readonly Dictionary<int, InternAI> interns = new();
  public static InternManagerProvider Instance { get; } = new();
  public void Add(PlayerControllerB body, ulong owner) => interns[(int)body.playerClientId] = new InternAI { Body = body, OwnerClientId = owner };
  public InternAI GetInternAI(int slot) => interns.TryGetValue(slot, out var intern) && intern.Body != null ? intern : null;
 }
 public sealed class InternAI
 {
  internal PlayerControllerB Body;
  public ulong OwnerClientId { get; internal set; }
  public bool IsOwner => NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == OwnerClientId;
  public void SyncTeleportIntern(Vector3 pos, bool isOutside, bool isUsingEntrance) { Body.transform.position = pos; Console.WriteLine("[LethalInternship] intern " + Body.playerUsername + " moved to " + pos + (isOutside ? " outside" : " inside")); }
 }
}
