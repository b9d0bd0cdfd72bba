// Stand-in for Unity's physics and navigation: queries against the world boxes of enabled colliders, a character controller, and a NavMesh made only of the boxes handed to it.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
 public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
 public struct RaycastHit { public Vector3 point; }
 public struct LayerMask
 {
  static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor", "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface", "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode" };
  public int value;
  public static implicit operator int(LayerMask mask) => mask.value;
  public static implicit operator LayerMask(int value) => new() { value = value };
  /// <summary>
  /// An unknown name gives index -1, and 1 &lt;&lt; -1 sets the top bit here, whereas Unity skips
  /// names it cannot find.
  /// </summary>
  public static int GetMask(params string[] layers) => layers.Aggregate(0, (mask, name) => mask | 1 << Array.IndexOf(names, name));
 }
 public abstract class Collider : Component
 {
  public bool isTrigger;
  internal abstract Bounds Local { get; }
  public Bounds bounds => Bounds.Around(Local.Corners().Select(transform.TransformPoint));
  /// <summary>Where along a to b (0..1) the segment enters this collider's box, computed in the collider's own space; above 1 for a miss or a start inside.</summary>
  internal float Enter(Vector3 a, Vector3 b)
  {
   Vector3 p = transform.InverseTransformPoint(a), d = transform.InverseTransformPoint(b) - p; Bounds box = Local; float near = 0, far = 1;
   for (int i = 0; i < 3; i++)
   {
    if (Math.Abs(d[i]) < 1e-9f) { if (p[i] < box.min[i] || p[i] > box.max[i]) return 2; continue; }
    float t0 = (box.min[i] - p[i]) / d[i], t1 = (box.max[i] - p[i]) / d[i];
    near = Math.Max(near, Math.Min(t0, t1)); far = Math.Min(far, Math.Max(t0, t1));
    if (near > far) return 2;
   }
   return near > 0 ? near : 2;
  }
 }
 public sealed class BoxCollider : Collider { public Vector3 center, size = Vector3.one; internal override Bounds Local => new(center, size); }
 public sealed class CharacterController : Collider
 {
  public float height = 2, radius = .5f, skinWidth = .08f; public Vector3 center;
  internal override Bounds Local => new(center, new Vector3(radius * 2, height, radius * 2));
  /// <summary>Moves axis by axis and stops short of solid colliders on the walkable layers by the skin width.</summary>
  public void Move(Vector3 motion)
  {
   // Collides only with axis-aligned world boxes on three named layers, moves one axis at a time
   // and never steps up, unlike Unity's controller, which sweeps a capsule and climbs up to its
   // step offset.
   var solid = Physics.Colliders(LayerMask.GetMask("Default", "Room", "Colliders"), QueryTriggerInteraction.Ignore).Where(c => c is not CharacterController).Select(c => c.bounds).ToArray();
   for (int i = 0; i < 3; i++)
   {
    Bounds own = bounds; float d = motion[i];
    foreach (var o in solid.Where(o => own.Overlaps(o, i)))
     if (d > 0 && own.max[i] <= o.min[i] + 1e-4f) d = Math.Min(d, Math.Max(0, o.min[i] - own.max[i] - skinWidth));
     else if (d < 0 && own.min[i] >= o.max[i] - 1e-4f) d = Math.Max(d, Math.Min(0, o.max[i] - own.min[i] + skinWidth));
    var position = transform.position; position[i] += d; transform.position = position;
   }
  }
 }
 public static class Physics
 {
  internal static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction query) => Object.All.OfType<Collider>().Where(c => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && query == QueryTriggerInteraction.Ignore)).ToArray();
  public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
  {
   hit = default; Vector3 end = origin + direction.normalized * maxDistance; float best = 2;
   foreach (var c in Colliders(layerMask, query)) { float t = c.Enter(origin, end); if (t < best) { best = t; hit = new RaycastHit { point = origin + (end - origin) * t }; } }
   return best <= 1;
  }
  public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) => Raycast(origin, direction, out _, maxDistance, layerMask, query);
  public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query) => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, query);
  /// <summary>
  /// Compares the axis-aligned box around the rotated query box with the colliders' world boxes, so
  /// it can report overlaps that Unity's oriented box test would not.
  /// </summary>
  public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query) { var box = Bounds.Around(new Bounds(Vector3.zero, halfExtents * 2).Corners().Select(p => center + orientation * p)); return Colliders(layerMask, query).Any(c => c.bounds.Overlaps(box)); }
  public static void SyncTransforms() { }
 }
}
namespace UnityEngine.AI
{
 public enum NavMeshBuildSourceShape { Box = 2 }
 public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
 public struct NavMeshBuildSettings { }
 public struct NavMeshBuildSource { public NavMeshBuildSourceShape shape; public Vector3 size; public Matrix4x4 transform; }
 public struct NavMeshHit { public Vector3 position; }
 public sealed class NavMeshPath { public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid; }
 public sealed class NavMeshData : Object { internal Bounds[] boxes; }
 public struct NavMeshDataInstance { internal NavMeshData data; public bool valid => data != null && NavMesh.live.Contains(data); public void Remove() => NavMesh.live.Remove(data); }
 public static class NavMeshBuilder
 {
  public static NavMeshData BuildNavMeshData(NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds localBounds, Vector3 position, Quaternion rotation) =>
   new() { boxes = sources.Select(s => Bounds.Around(new Bounds(Vector3.zero, s.size).Corners().Select(s.transform.MultiplyPoint3x4))).ToArray() };
 }
 /// <summary>Walkable surfaces are the tops of the boxes; two surfaces connect where they touch within a step of .5 m.</summary>
 public static class NavMesh
 {
  internal static readonly List<NavMeshData> live = new();
  static IEnumerable<Bounds> Tops => live.SelectMany(d => d.boxes);
  static Vector3 Closest(Bounds b, Vector3 p) => new(Math.Min(b.max.x, Math.Max(b.min.x, p.x)), b.max.y, Math.Min(b.max.z, Math.Max(b.min.z, p.z)));
  /// <summary>
  /// Returns empty settings for any agent type, unlike Unity, which gives that agent's build
  /// settings.
  /// </summary>
  public static NavMeshBuildSettings GetSettingsByID(int agentTypeID) => default;
  public static NavMeshDataInstance AddNavMeshData(NavMeshData data) { live.Add(data); return new NavMeshDataInstance { data = data }; }
  public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
  {
   // Ignores areaMask and snaps only to box tops, whereas Unity samples the baked mesh filtered by
   // area.
   hit = default; var best = Tops.Select(b => Closest(b, sourcePosition)).OrderBy(p => Vector3.Distance(p, sourcePosition)).Cast<Vector3?>().FirstOrDefault();
   if (best == null || Vector3.Distance(best.Value, sourcePosition) > maxDistance) return false;
   hit.position = best.Value; return true;
  }
  public static bool CalculatePath(Vector3 source, Vector3 target, int areaMask, NavMeshPath path)
  {
   var tops = Tops.ToList(); bool On(Bounds b, Vector3 p) => Closest(b, p) == p;
   var reached = tops.Where(b => On(b, source)).ToList(); if (reached.Count == 0) return false;
   for (int i = 0; i < reached.Count; i++) foreach (var b in tops) if (!reached.Contains(b) && Math.Abs(b.max.y - reached[i].max.y) <= .5f && new Bounds(reached[i].center, reached[i].size + new Vector3(.02f, 2, .02f)).Overlaps(b)) reached.Add(b);
   path.status = reached.Any(b => On(b, target)) ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial; return true;
  }
 }
}
