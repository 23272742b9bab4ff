/*
 * Each rebuild gathers every crafting station and every valid light into a node list (stations
 * first, then lights) and links pairs with union-find. It also collects the lights whose group
 * contains at least one station. GetNodes and GetStationConnectedLights rebuild at most once per
 * Time.frameCount, and Clear forces the next call to rebuild. A rebuild replaces both collections
 * instead of emptying them, so a reference taken in an earlier frame keeps that frame's data.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LinkedLights
{
    /// <summary>
    /// Builds perimeter connection groups once per frame. Crafting stations and valid light
    /// relays are joined with union-find; each node gets the root index of its group as ComponentId.
    /// </summary>
    internal static class PerimeterGraphCache
    {
        /// <summary>
        /// -1 never equals a frame count, so the first call after startup or Clear always rebuilds.
        /// </summary>
        private static int _cachedFrame = -1;
        private static List<PerimeterNode> _nodes = new List<PerimeterNode>();
        private static HashSet<Fireplace> _stationConnectedLights = new HashSet<Fireplace>();

        public static void Clear()
        {
            _cachedFrame = -1;
            _nodes.Clear();
            _stationConnectedLights.Clear();
        }

        public static List<PerimeterNode> GetNodes()
        {
            EnsureBuiltForCurrentFrame();
            return _nodes;
        }

        public static HashSet<Fireplace> GetStationConnectedLights()
        {
            EnsureBuiltForCurrentFrame();
            return _stationConnectedLights;
        }

        private static void EnsureBuiltForCurrentFrame()
        {
            if (_cachedFrame == Time.frameCount)
                return;
            _cachedFrame = Time.frameCount;

            // New instances rather than Clear(), so lists already handed to callers are not
            // changed underneath them.
            _nodes = new List<PerimeterNode>();
            _stationConnectedLights = new HashSet<Fireplace>();

            // 1. Add all CraftingStations to the graph first.
            if (CraftingStation.m_allStations != null)
            {
                foreach (var station in CraftingStation.m_allStations)
                {
                    if (station == null)
                        continue;

                    // Station radius is floored at 1 m. ComponentId starts as the node's own
                    // index, which matches parent[i] = i below until the final labelling pass.
                    _nodes.Add(new PerimeterNode
                    {
                        Position    = station.transform.position,
                        Radius      = Mathf.Max(station.m_rangeBuild, 1f),
                        StationName = station.m_name,
                        Light       = null,
                        ComponentId = _nodes.Count
                    });
                }
            }

            // 2. Drop stale references and add live, valid relays.
            float liveLightRadius = Mathf.Max(LinkedLightsPlugin.LightRadius, 0.5f);
            // Unity's overloaded null check removes lights whose GameObject has been destroyed.
            // Invalid but live lights stay in the set and are only skipped for this frame.
            LinkedLightsPlugin.ActiveLights.RemoveWhere(fp => fp == null);
            foreach (var fp in LinkedLightsPlugin.ActiveLights)
            {
                if (!LinkedLightsPlugin.IsValidLightRelay(fp))
                    continue;

                _nodes.Add(new PerimeterNode
                {
                    Position    = fp.transform.position,
                    Radius      = liveLightRadius,
                    StationName = null,
                    Light       = fp,
                    ComponentId = _nodes.Count
                });
            }

            int n = _nodes.Count;
            // With no nodes, both returned collections stay empty.
            if (n == 0)
                return;

            // 3. Union-find over pairs: linked if radiusA + radiusB >= dist  (OverlapMode)
            //    or if dist <= max(radiusA, radiusB) (center-in-radius mode).
            var parent = new int[n];
            // Path halving: each step points a node at its grandparent, which keeps the trees
            // shallow across repeated finds.
            int Find(int i)
            {
                while (parent[i] != i)
                {
                    parent[i] = parent[parent[i]];
                    i = parent[i];
                }
                return i;
            }

            // Track which clusters contain a crafting station node.
            var isConnectedRoot = new bool[n];

            for (int i = 0; i < n; i++)
            {
                parent[i] = i;
                // Only station nodes start as station-bearing roots. Lights gain the flag only
                // through union.
                isConnectedRoot[i] = _nodes[i].StationName != null;
            }

            bool overlapMode = LinkedLightsPlugin.OverlapMode;
            // Every unordered pair is tested once, so the cost grows with the square of the node
            // count.
            for (int a = 0; a < n; a++)
            {
                var nodeA = _nodes[a];
                for (int b = a + 1; b < n; b++)
                {
                    var nodeB = _nodes[b];
                    var linkRadius = overlapMode
                        ? nodeA.Radius + nodeB.Radius
                        : Mathf.Max(nodeA.Radius, nodeB.Radius);

                    if (Vector3.Distance(nodeA.Position, nodeB.Position) <= linkRadius)
                    {
                        int ra = Find(a);
                        int rb = Find(b);
                        if (ra != rb)
                        {
                            // Attaches b's tree under a's root and ORs the flag upward. Because
                            // the flag always moves to the surviving root, the final root of each
                            // group knows whether any member is a station.
                            parent[rb] = ra;
                            isConnectedRoot[ra] |= isConnectedRoot[rb];
                        }
                    }
                }
            }

            // 4. Label each node with its cluster root.
            for (int i = 0; i < n; i++)
            {
                // After this pass ComponentId equals the final root index, so two nodes share an
                // id exactly when they are in the same linked group.
                int root = Find(i);

                var node = _nodes[i];
                node.ComponentId = root;
                _nodes[i] = node;

                // Only cache the fireplaces whose cluster contains a crafting station.
                if (node.Light != null && isConnectedRoot[root])
                {
                    _stationConnectedLights.Add(node.Light);
                }
            }
        }
    }
}
