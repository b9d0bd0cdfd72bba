// Stand-in for LethalLib: network prefabs kept out of the world under an inactive holder, and the shop's item list.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
namespace LethalLib.Modules
{
 public static class NetworkPrefabs
 {
  static GameObject holder;
  public static GameObject CreateNetworkPrefab(string name)
  {
   if (holder == null) { holder = new GameObject("LethalLibNetworkPrefabs") { hideFlags = HideFlags.HideAndDontSave }; holder.SetActive(false); }
   var prefab = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave }; prefab.transform.SetParent(holder.transform); prefab.AddComponent<NetworkObject>(); return prefab;
  }
 }
 public static class Items
 {
  public sealed class ShopItem { public Item item; public TerminalNode buyNode1, buyNode2, itemInfo; public int price; }
  public static readonly List<ShopItem> shopItems = new();
  /// <summary>
  /// Only records the entry, so nothing reaches a terminal, whereas LethalLib adds registered items
  /// to the game's store.
  /// </summary>
  public static void RegisterShopItem(Item shopItem, TerminalNode buyNode1 = null, TerminalNode buyNode2 = null, TerminalNode itemInfo = null, int price = -1) => shopItems.Add(new ShopItem { item = shopItem, buyNode1 = buyNode1, buyNode2 = buyNode2, itemInfo = itemInfo, price = price });
 }
}
