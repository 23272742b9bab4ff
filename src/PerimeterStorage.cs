/*
 * Finds the chests reachable through the perimeter graph around a point and counts, takes or
 * returns items across them. GetLinkedContainers picks the graph groups whose node circles contain
 * the origin, or the local player if the origin is uncovered. It then keeps the eligible chests
 * that lie inside a node circle of those groups, sorted nearest first. CountItem, RemoveItem and
 * ReturnItem all work through that list, and every inventory change ends in SaveContainer.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace LinkedLights
{
    internal static class PerimeterStorage
    {
        public static List<Container> GetLinkedContainers(Vector3 origin)
        {
            var result = new List<Container>();
            // Returns an empty list, not null, when the mod or chest pulling is off or the
            // suppress key is held. Callers therefore simply see no chests.
            if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests)
                return result;
            if (LinkedLightsPlugin.IsPullSuppressedByKey())
                return result;

            var nodes = PerimeterGraphCache.GetNodes();
            if (nodes.Count == 0)
                return result;

            var coveringComponents = new HashSet<int>();
            AddCoveringComponents(nodes, origin, coveringComponents);

            // Fallback: when no node covers the origin, groups covering the local player's
            // position are used instead.
            if (coveringComponents.Count == 0 && Player.m_localPlayer != null)
                AddCoveringComponents(nodes, Player.m_localPlayer.transform.position, coveringComponents);

            if (coveringComponents.Count == 0)
                return result;

            LinkedLightsPlugin.ActiveContainers.RemoveWhere(c => c == null);
            foreach (var container in LinkedLightsPlugin.ActiveContainers)
            {
                if (!LinkedLightsPlugin.IsEligibleContainer(container))
                    continue;

                var containerPos = container.transform.position;
                bool fallsInsideCoveringNode = false;

                // A chest must sit inside one node's own circle from a covering group. Being
                // within the group's overall spread is not enough. Example: a chest 15 m from the
                // nearest light of a 12 m radius is skipped even if lights on both sides of it are
                // linked.
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (!coveringComponents.Contains(nodes[i].ComponentId))
                        continue;
                    if (Vector3.Distance(containerPos, nodes[i].Position) <= nodes[i].Radius)
                    {
                        fallsInsideCoveringNode = true;
                        break;
                    }
                }

                if (fallsInsideCoveringNode)
                    result.Add(container);
            }

            // Sorting by squared distance to the origin (nearest first) makes RemoveItem drain the
            // closest chests first and ReturnItem fill the closest first.
            result.Sort((Container a, Container b) =>
                Vector3.SqrMagnitude(a.transform.position - origin)
                    .CompareTo(Vector3.SqrMagnitude(b.transform.position - origin)));

            return result;
        }

        private static void AddCoveringComponents(List<PerimeterNode> nodes, Vector3 point,
                                                  HashSet<int> targetSet)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                if (Vector3.Distance(point, nodes[i].Position) <= nodes[i].Radius)
                    targetSet.Add(nodes[i].ComponentId);
            }
        }

        /// <summary>
        /// A quality of -1 matches any quality. Only items that pass the deny list add their stack
        /// size.
        /// </summary>
        public static int CountItem(Vector3 origin, string sharedName, int quality = -1)
        {
            if (string.IsNullOrEmpty(sharedName))
                return 0;

            int total = 0;
            var containers = GetLinkedContainers(origin);
            for (int i = 0; i < containers.Count; i++)
            {
                var inv = containers[i].GetInventory();
                if (inv == null) continue;
                foreach (var item in inv.GetAllItems())
                {
                    if (item == null || item.m_shared == null) continue;
                    if (item.m_shared.m_name != sharedName) continue;
                    if (quality >= 0 && item.m_quality != quality) continue;
                    if (LinkedLightsPlugin.IsItemAllowedFromChests(item))
                        total += item.m_stack;
                }
            }
            return total;
        }

        public static int RemoveItem(Vector3 origin, string sharedName, int amount, int quality = -1)
        {
            if (amount <= 0 || string.IsNullOrEmpty(sharedName))
                return 0;

            int remaining = amount;
            var containers = GetLinkedContainers(origin);

            for (int i = 0; i < containers.Count && remaining > 0; i++)
            {
                var container = containers[i];
                var inv = container.GetInventory();
                if (inv == null) continue;

                bool modified = false;
                var items = inv.GetAllItems();

                // Walking from the end means a stack that is emptied and removed from the list
                // does not shift the entries still to be visited.
                for (int j = items.Count - 1; j >= 0 && remaining > 0; j--)
                {
                    var item = items[j];
                    if (item == null || item.m_shared == null) continue;
                    if (item.m_shared.m_name != sharedName) continue;
                    if (quality >= 0 && item.m_quality != quality) continue;
                    if (!LinkedLightsPlugin.IsItemAllowedFromChests(item)) continue;

                    // Example: amount 10 with stacks of 4 and 8 takes 4, then 6, leaving remaining
                    // at 0 and 2 items in the second stack.
                    int take = Mathf.Min(item.m_stack, remaining);
                    inv.RemoveItem(item, take);
                    remaining -= take;
                    modified = true;
                }

                if (modified)
                    SaveContainer(container);
            }

            // Returns the number actually taken, which can be less than requested when the chests
            // run short. Items already taken are not put back.
            return amount - remaining;
        }

        public static void ReturnItem(Container preferredContainer, Vector3 fallbackOrigin, ItemDrop.ItemData item)
        {
            if (item == null || item.m_stack <= 0)
                return;

            // The preferred container is tried first. Otherwise linked chests are tried nearest
            // first, and the first one whose AddItem succeeds receives the item.
            if (preferredContainer != null &&
                preferredContainer.GetInventory() != null &&
                preferredContainer.GetInventory().AddItem(item))
            {
                SaveContainer(preferredContainer);
                return;
            }

            var containers = GetLinkedContainers(fallbackOrigin);
            for (int i = 0; i < containers.Count; i++)
            {
                var inv = containers[i].GetInventory();
                if (inv != null && inv.AddItem(item))
                {
                    SaveContainer(containers[i]);
                    return;
                }
            }

            // Drop locally only if every chest is full.
            if (Player.m_localPlayer != null)
            {
                ItemDrop.DropItem(item, item.m_stack,
                    Player.m_localPlayer.transform.position + Vector3.up,
                    Quaternion.identity);
            }
        }

        /// <summary>
        /// Claims ownership when needed, marks the inventory changed, then calls Container's Save
        /// through reflection so a non-public method is reachable. If no such method is found, the
        /// null-conditional skips the call.
        /// </summary>
        private static void SaveContainer(Container container)
        {
            var nview = container.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid() && !nview.IsOwner())
                nview.ClaimOwnership();

            container.GetInventory()?.Changed();
            typeof(Container).GetMethod("Save", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(container, null);
        }
    }
}
