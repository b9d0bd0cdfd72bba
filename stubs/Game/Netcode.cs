// Stand-in for Unity Netcode: one process as host or client, spawned objects with ids and owners, byte serialization, named messages kept in an outbox for other machines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using UnityEngine;
namespace Unity.Netcode
{
 public enum NetworkDelivery { ReliableSequenced = 2 }
 public sealed class NetworkClient { }
 public sealed class NetworkSpawnManager { public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new(); }
 public sealed class NetworkManager
 {
  public const ulong ServerClientId = 0;
  public static NetworkManager Singleton { get; internal set; }
  internal ulong nextObjectId = 1;
  public bool IsServer { get; private set; }
  public bool IsListening { get; private set; }
  public ulong LocalClientId { get; private set; }
  public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new();
  public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
  public readonly CustomMessagingManager CustomMessagingManager = new();
  public readonly NetworkSpawnManager SpawnManager = new();
  public bool StartHost() { Singleton = this; IsServer = IsListening = true; ConnectedClients[ServerClientId] = new NetworkClient(); return true; }
  /// <summary>
  /// Takes the local client id as an argument, unlike Unity's parameterless StartClient, and
  /// connects to nothing.
  /// </summary>
  public bool StartClient(ulong localClientId) { Singleton = this; IsListening = true; LocalClientId = localClientId; return true; }
 }
 public sealed class NetworkObject : MonoBehaviour
 {
  public ulong NetworkObjectId { get; private set; }
  public ulong OwnerClientId { get; private set; }
  public bool IsSpawned { get; private set; }
  public bool AutoObjectParentSync = true, DontDestroyWithOwner;
  public void Spawn(bool destroyWithScene = false)
  {
   // Works on any machine and ignores destroyWithScene, whereas Unity throws when a client tries
   // to spawn an object.
   var manager = NetworkManager.Singleton; NetworkObjectId = manager.nextObjectId++; IsSpawned = true; manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
   foreach (var behaviour in gameObject.components.OfType<NetworkBehaviour>().ToArray()) behaviour.OnNetworkSpawn();
  }
  public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;
  void OnDestroy()
  {
   if (!IsSpawned) return; IsSpawned = false; NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
   foreach (var behaviour in gameObject.components.OfType<NetworkBehaviour>().ToArray()) behaviour.OnNetworkDespawn();
  }
 }
 public class NetworkBehaviour : MonoBehaviour
 {
  public NetworkObject NetworkObject => GetComponent<NetworkObject>();
  public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
  public ulong OwnerClientId => NetworkObject.OwnerClientId;
  public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
  public bool IsOwner => NetworkManager.Singleton != null && NetworkObject != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
  public virtual void OnNetworkSpawn() { }
  public virtual void OnNetworkDespawn() { }
 }
 public sealed class FastBufferWriter : IDisposable
 {
  readonly MemoryStream stream = new(); readonly BinaryWriter writer;
  /// <summary>
  /// The size is ignored and the stream grows as needed; Unity's writer has a fixed capacity and
  /// WriteValueSafe throws past it.
  /// </summary>
  public FastBufferWriter(int size, Allocator allocator) { writer = new BinaryWriter(stream); }
  public void WriteValueSafe(ref byte value) => writer.Write(value);
  public void WriteValueSafe(ref int value) => writer.Write(value);
  public void WriteValueSafe(ref ulong value) => writer.Write(value);
  public void WriteValueSafe(ref Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
  public byte[] ToArray() => stream.ToArray();
  public void Dispose() { }
 }
 public sealed class FastBufferReader : IDisposable
 {
  readonly BinaryReader reader;
  public FastBufferReader(FastBufferWriter writer, Allocator allocator) : this(writer.ToArray(), allocator) { }
  public FastBufferReader(byte[] buffer, Allocator allocator) { reader = new BinaryReader(new MemoryStream(buffer)); }
  public void ReadValueSafe(out byte value) => value = reader.ReadByte();
  public void ReadValueSafe(out int value) => value = reader.ReadInt32();
  public void ReadValueSafe(out ulong value) => value = reader.ReadUInt64();
  public void ReadValueSafe(out Vector3 value) => value = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
  public void Dispose() { }
 }
 public sealed class CustomMessagingManager
 {
  public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
  readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
  /// <summary>Messages sent to other machines: recipient, name and bytes.</summary>
  public readonly List<(ulong To, string Name, byte[] Data)> Outbox = new();
  public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
  public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
  /// <summary>
  /// Only queues the bytes and ignores the delivery mode, whereas Unity sends them through the
  /// transport.
  /// </summary>
  public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery) => Outbox.Add((clientId, name, writer.ToArray()));
  /// <summary>A message from another machine arrives.</summary>
  public void Deliver(string name, ulong senderClientId, byte[] data) { if (handlers.TryGetValue(name, out var handler)) handler(senderClientId, new FastBufferReader(data, Allocator.Temp)); }
 }
}
