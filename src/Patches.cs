/*
 * Harmony patches that feed this mod's plugin state and change game checks inside linked-light
 * networks. Awake and OnDestroy hooks fill the plugin's sets of lights, containers and wards. ZNet
 * hooks drive config sync and clear the perimeter graph cache between sessions. Ward,
 * station-range and dropped-item patches query perimeter nodes grouped by component id, while
 * requirement, consumption and UI patches add perimeter storage counts to the local player's
 * inventory. Station feeding pairs a prefix, which moves one item from a linked chest into the
 * player's inventory so the game's own method can use it, with a postfix that returns the item if
 * it was not consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LinkedLights
{
    /// <summary>
    /// The class-level HarmonyPatch attribute lets Harmony's attribute scan pick up every annotated
    /// method below, and each method names its own target.
    /// </summary>
    [HarmonyPatch]
    internal static class Patches
    {
        // ---- Server configuration sync ----

        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void ZNet_Awake()
        {
            // Runs after every ZNet.Awake, so the sync RPC is registered on each new ZNet
            // instance.
            ServerConfigSync.RegisterRpc();
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        [HarmonyPostfix]
        private static void ZNet_RPC_PeerInfo(ZNet __instance, ZRpc rpc)
        {
            // Only the server sends configuration, so on clients this postfix does nothing.
            if (__instance == null || !__instance.IsServer())
            {
                return;
            }

            // The peer is looked up from the RPC connection, and if none matches nothing is sent.
            ZNetPeer peer = __instance.GetPeer(rpc);
            if (peer != null)
            {
                ServerConfigSync.SendToPeer(peer.m_uid);
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPostfix]
        private static void ZNet_OnDestroy()
        {
            // Both resets run on ZNet teardown, so sync state and cached node graphs from one
            // session cannot be reused in the next.
            ServerConfigSync.Reset();
            PerimeterGraphCache.Clear();
        }

        // ---- Fireplace/private area tracking ----

        [HarmonyPatch(typeof(Fireplace), "Awake")]
        [HarmonyPostfix]
        private static void Fireplace_Awake(Fireplace __instance)
        {
            if (__instance != null)
            {
                // Every fireplace is recorded, whether or not it qualifies as a relay; the
                // placement overlay filters with IsValidLightRelay and skips destroyed entries,
                // which compare equal to null under Unity's equality.
                LinkedLightsPlugin.ActiveLights.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(Container), "Awake")]
        [HarmonyPostfix]
        private static void Container_Awake(Container __instance)
        {
            if (__instance != null)
            {
                LinkedLightsPlugin.ActiveContainers.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(PrivateArea), "Awake")]
        [HarmonyPostfix]
        private static void PrivateArea_Awake(PrivateArea __instance)
        {
            if (__instance != null)
            {
                LinkedLightsPlugin.ActiveWards.Add(__instance);
            }
        }

        [HarmonyPatch(typeof(PrivateArea), "OnDestroy")]
        [HarmonyPostfix]
        private static void PrivateArea_OnDestroy(PrivateArea __instance)
        {
            if (__instance != null)
            {
                // Removing wards on OnDestroy keeps the set close to live, and CheckAccess still
                // purges null entries before iterating.
                LinkedLightsPlugin.ActiveWards.Remove(__instance);
            }
        }

        // ---- Shared storage UI ----

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        [HarmonyPostfix]
        private static void InventoryGui_Show(InventoryGui __instance, Container container)
        {
            // Opening and closing the inventory screen are forwarded to ChestToggleUI, with the
            // opened container passed on open.
            ChestToggleUI.OnContainerOpened(__instance, container);
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        [HarmonyPostfix]
        private static void InventoryGui_Hide()
        {
            ChestToggleUI.OnContainerClosed();
        }

        // ---- Ward range extension ----

        [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.CheckAccess))]
        [HarmonyPostfix]
        private static void PrivateArea_CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck, ref bool __result)
        {
            // This postfix can only tighten access: it never turns a denial into an allow, so
            // there is nothing to do when vanilla already refused or the feature is off.
            if (!__result || !LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.ExtendWards)
            {
                return;
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                return;
            }

            // Nodes come from the shared cache, and with no nodes there is no network to extend
            // wards through.
            List<PerimeterNode> nodes = PerimeterGraphCache.GetNodes();
            if (nodes.Count == 0)
            {
                return;
            }

            // The first pass collects every component with a node whose circle touches the queried
            // circle. For example, a node 12 from the point with Radius 10 counts for a query
            // radius of 3, since 12 <= 10 + 3.
            HashSet<int> touchedComponents = new HashSet<int>();
            for (int i = 0; i < nodes.Count; i++)
            {
                if (Vector3.Distance(point, nodes[i].Position) <= nodes[i].Radius + radius)
                {
                    touchedComponents.Add(nodes[i].ComponentId);
                }
            }

            if (touchedComponents.Count == 0)
            {
                return;
            }

            // Permission is checked against the local player's ID, whichever caller requested the
            // check.
            long localPlayerId = localPlayer.GetPlayerID();
            // Dead wards are removed before the foreach because changing a HashSet while
            // enumerating it throws.
            LinkedLightsPlugin.ActiveWards.RemoveWhere(w => w == null);
            foreach (PrivateArea ward in LinkedLightsPlugin.ActiveWards)
            {
                if (ward == null || !ward.IsEnabled() || ward.IsPermitted(localPlayerId))
                {
                    continue;
                }

                Vector3 wardPos = ward.transform.position;
                bool blocked = false;
                // The second pass blocks when a foreign ward's position lies inside any node of a
                // touched component, so a ward inside light B's circle blocks building at light A
                // when both share a component id. Only the ward's position is tested, not the
                // ward's own radius.
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (!touchedComponents.Contains(nodes[i].ComponentId))
                    {
                        continue;
                    }

                    if (Vector3.Distance(wardPos, nodes[i].Position) <= nodes[i].Radius)
                    {
                        blocked = true;
                        break;
                    }
                }

                if (!blocked)
                {
                    continue;
                }

                // With flashing requested, the feedback matches a vanilla refusal: the shield
                // flashes and the center message shows the localization token, which the game
                // resolves to text.
                if (flash)
                {
                    ward.FlashShield(false);
                    localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone");
                }

                // The first blocking ward decides the result, and no further wards are checked.
                __result = false;
                return;
            }
        }

        // ---- Dropped-items protection ----

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.TimedDestruction))]
        [HarmonyPrefix]
        private static bool ItemDrop_TimedDestruction(ItemDrop __instance)
        {
            // Returning true from a Harmony prefix lets the original run, so with the feature off
            // or no instance the vanilla despawn proceeds.
            if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.KeepDroppedItems || __instance == null)
            {
                return true;
            }

            // Returning false skips TimedDestruction for this call, so a drop inside a
            // workbench-linked light's coverage stays in the world.
            if (LinkedLightsPlugin.IsProtectedByWorkbenchLinkedLight(__instance.transform.position))
            {
                return false;
            }

            return true;
        }

        // ---- Workbench extension ----

        [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange))]
        [HarmonyPostfix]
        private static void CraftingStation_HaveBuildStationInRange(string name, Vector3 point, ref bool __result)
        {
            // Only a negative result is reconsidered, and a station already found by vanilla is
            // left as is.
            if (__result || !LinkedLightsPlugin.IsEnabled)
            {
                return;
            }

            List<PerimeterNode> nodes = PerimeterGraphCache.GetNodes();
            if (nodes.Count == 0)
            {
                return;
            }

            // Collect components directly covering the point
            HashSet<int> coveringComponents = new HashSet<int>();
            // In the first pass, a node covering the point that carries the requested station name
            // answers at once; otherwise the node's component id is collected.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (Vector3.Distance(nodes[i].Position, point) <= nodes[i].Radius)
                {
                    if (nodes[i].StationName == name)
                    {
                        __result = true;
                        return;
                    }

                    coveringComponents.Add(nodes[i].ComponentId);
                }
            }

            if (coveringComponents.Count == 0)
            {
                return;
            }

            // Stretch from covered component(s) to linked lights' same-type stations
            for (int i = 0; i < nodes.Count; i++)
            {
                // In the second pass, any node of a covering component with the same station name
                // counts. For example, a player in light A's circle in component 2 passes when a
                // node with that station name sits at light B in component 2, however far away
                // that station is.
                if (nodes[i].StationName == name && coveringComponents.Contains(nodes[i].ComponentId))
                {
                    __result = true;
                    return;
                }
            }
        }

        // ---- Combined recipe requirement checks ----

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPostfix]
        private static void Player_HaveRequirements(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // Only the local player's failed checks are reconsidered; other players and
            // already-satisfied pieces keep the vanilla answer.
            if (__result || __instance != Player.m_localPlayer || piece == null)
            {
                return;
            }

            // Only the CanBuild mode is extended, and other requirement modes keep the vanilla
            // result.
            if (mode != Player.RequirementMode.CanBuild)
            {
                return;
            }

            // IsPullSuppressedByKey is checked on every call, so the extension is off for as long
            // as it returns true.
            if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests || LinkedLightsPlugin.IsPullSuppressedByKey())
            {
                return;
            }

            // A required crafting station still has to be in range; only the materials are extended.
            if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position))
            {
                return;
            }

            // Build pieces are checked at quality 1 and multiplier 1, matching a single placement.
            if (HasCombinedRequirements(__instance, piece.m_resources, 1, 1))
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        [HarmonyPostfix]
        private static void Player_HaveRequirementItems(Player __instance, Piece recipe, bool discover, int qualityLevel, int craftMultiplier, ref bool __result)
        {
            // Discovery checks keep the vanilla result, so chest contents never count toward
            // discovering a recipe.
            if (__result || discover || __instance != Player.m_localPlayer || recipe == null)
            {
                return;
            }

            if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests || LinkedLightsPlugin.IsPullSuppressedByKey())
            {
                return;
            }

            // Crafting passes the requested quality level and multiplier through, so upgrade costs
            // and multi-crafts are checked at full size.
            if (HasCombinedRequirements(__instance, recipe.m_resources, qualityLevel, craftMultiplier))
            {
                __result = true;
            }
        }

        /// <summary>
        /// Each requirement is checked on its own, first against the player's count and then, only
        /// on a shortfall, against storage around the player. For example, needing 10 wood with 4
        /// carried and 7 in linked chests gives 11 &gt;= 10 and passes, while 4 and 5 gives 9 and
        /// fails the whole check. Two entries naming the same item are not summed here. A null
        /// requirement array counts as satisfied and a missing inventory as unmet.
        /// </summary>
        private static bool HasCombinedRequirements(Player player, Piece.Requirement[] requirements, int qualityLevel, int craftMultiplier)
        {
            if (requirements == null)
            {
                return true;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            Vector3 origin = player.transform.position;
            foreach (Piece.Requirement req in requirements)
            {
                if (req == null || req.m_resItem == null)
                {
                    continue;
                }

                // A multiplier of 0 or below is treated as 1, and requirements that cost nothing
                // at this quality are skipped.
                int amount = req.GetAmount(qualityLevel) * Mathf.Max(craftMultiplier, 1);
                if (amount <= 0)
                {
                    continue;
                }

                string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                int playerCount = inventory.CountItems(itemName, -1, true);
                if (playerCount >= amount)
                {
                    continue;
                }

                // Storage is counted around the player's position, not the station's.
                int storageCount = PerimeterStorage.CountItem(origin, itemName, -1);
                if (playerCount + storageCount < amount)
                {
                    return false;
                }
            }

            return true;
        }

        // ---- Consume resources fallback (edge cases where canBuild passed via storage) ----

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        [HarmonyPrefix]
        private static void Player_ConsumeResources_Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int craftMultiplier, out Dictionary<string, int> __state)
        {
            // __state stays null on every early exit, which tells the postfix to do nothing;
            // Harmony hands this prefix's __state value to the matching postfix.
            __state = null;
            if (__instance != Player.m_localPlayer || requirements == null)
            {
                return;
            }

            if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests || LinkedLightsPlugin.IsPullSuppressedByKey())
            {
                return;
            }

            Inventory inventory = __instance.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // The snapshot holds carried counts per item name before the game consumes anything,
            // and an item listed in several requirements is counted once.
            __state = new Dictionary<string, int>();
            foreach (Piece.Requirement req in requirements)
            {
                if (req == null || req.m_resItem == null)
                {
                    continue;
                }

                string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                if (!__state.ContainsKey(itemName))
                {
                    __state[itemName] = inventory.CountItems(itemName, -1, true);
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Player_ConsumeResources_Postfix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int craftMultiplier, Dictionary<string, int> __state)
        {
            // This runs after vanilla consumption and, with Priority.Last, after other postfixes;
            // the drop from the snapshot to the current count is what the player actually paid.
            if (__state == null || __instance != Player.m_localPlayer || requirements == null)
            {
                return;
            }

            Inventory inventory = __instance.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // Compute required amounts per item (grouping the same recipe item across slots)
            Dictionary<string, int> required = new Dictionary<string, int>();
            foreach (Piece.Requirement req in requirements)
            {
                if (req == null || req.m_resItem == null)
                {
                    continue;
                }

                int amount = req.GetAmount(qualityLevel) * Mathf.Max(craftMultiplier, 1);
                if (amount <= 0)
                {
                    continue;
                }

                string itemName = req.m_resItem.m_itemData.m_shared.m_name;
                if (required.ContainsKey(itemName))
                {
                    // Same-item requirements are summed here, so two 5-wood entries become one
                    // 10-wood demand.
                    required[itemName] += amount;
                }
                else
                {
                    required[itemName] = amount;
                }
            }

            Vector3 origin = __instance.transform.position;
            foreach (KeyValuePair<string, int> kvp in required)
            {
                string itemName = kvp.Key;
                int requiredAmount = kvp.Value;
                // An item missing from the snapshot counts as 0 carried.
                int before = __state.TryGetValue(itemName, out int b) ? b : 0;
                int afterPlayer = inventory.CountItems(itemName, -1, true);
                // The value is clamped at 0, so a count that rose during consumption cannot
                // inflate the deficit.
                int consumedFromPlayer = Mathf.Max(0, before - afterPlayer);
                // For example, with 10 wood required, 4 carried before and 0 after means 4
                // consumed and a deficit of 6 taken from storage. With 12 before and 2 after, the
                // deficit is 0 and storage is untouched.
                int deficit = requiredAmount - consumedFromPlayer;
                if (deficit > 0)
                {
                    // Storage removal starts from the player's position, the same origin the
                    // requirement checks counted from.
                    PerimeterStorage.RemoveItem(origin, itemName, deficit);
                }
            }
        }

        // ---- Build piece combined resource count display ----

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void InventoryGui_SetupRequirement(object[] __args)
        {
            // Arguments are read by position through Harmony's __args array rather than named
            // parameters. Index 0 is the UI root, 1 the requirement, 2 the player, 4 the quality
            // level and 5 the craft multiplier, and index 3 is unused. With fewer than six
            // arguments, nothing is changed.
            if (__args == null || __args.Length < 6)
            {
                return;
            }

            if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests || !LinkedLightsPlugin.ShowCombinedResourceCountsEntry.Value)
            {
                return;
            }

            if (LinkedLightsPlugin.IsPullSuppressedByKey())
            {
                return;
            }

            Transform root = __args[0] as Transform;
            Piece.Requirement resource = __args[1] as Piece.Requirement;
            Player player = __args[2] as Player;
            // Non-int values fall back to quality 1 and multiplier 1, and the multiplier is
            // clamped to at least 1.
            int qualityLevel = __args[4] is int q ? q : 1;
            int craftMultiplier = __args[5] is int c ? Mathf.Max(c, 1) : 1;
            if (root == null || resource == null || resource.m_resItem == null || player == null)
            {
                return;
            }

            int amount = resource.GetAmount(qualityLevel) * craftMultiplier;
            if (amount <= 0)
            {
                return;
            }

            string itemName = resource.m_resItem.m_itemData.m_shared.m_name;
            Inventory inventory = player.GetInventory();
            int playerCount = inventory?.CountItems(itemName, -1, true) ?? 0;
            int storageCount = PerimeterStorage.CountItem(player.transform.position, itemName, -1);
            // Without anything in storage, the vanilla text is left alone.
            if (storageCount <= 0)
            {
                return;
            }

            int combinedCount = playerCount + storageCount;
            // For example, needing 6 with 3 carried and 5 in storage shows "8/6" in gold, because
            // only the chests make it reachable. Carrying 7 shows "12/6" with the label's existing
            // color.
            UpdateRequirementText(root, $"{combinedCount}/{amount}", combinedCount >= amount && playerCount < amount);
        }

        [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Hud_SetupPieceInfo(Hud __instance, Piece piece)
        {
            if (__instance == null || piece == null || Player.m_localPlayer == null)
            {
                return;
            }

            if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests || !LinkedLightsPlugin.ShowCombinedResourceCountsEntry.Value)
            {
                return;
            }

            if (LinkedLightsPlugin.IsPullSuppressedByKey() || __instance.m_requirementItems == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // Requirement slots are matched to resources by position: each resource that passes
            // the filter takes the next slot. The skip rule must match how the HUD filled its
            // slots, or counts land on the wrong icon.
            int slot = 0;
            foreach (Piece.Requirement resource in piece.m_resources)
            {
                if (resource == null || resource.m_resItem == null || resource.m_amount <= 0)
                {
                    continue;
                }

                if (slot >= __instance.m_requirementItems.Length)
                {
                    break;
                }

                // The slot index advances even when the slot is null or inactive, which keeps
                // later resources aligned with their slots.
                GameObject reqGo = __instance.m_requirementItems[slot++];
                if (reqGo == null || !reqGo.activeSelf)
                {
                    continue;
                }

                string itemName = resource.m_resItem.m_itemData.m_shared.m_name;
                int playerCount = inventory.CountItems(itemName, -1, true);
                int storageCount = PerimeterStorage.CountItem(player.transform.position, itemName, -1);
                if (storageCount <= 0)
                {
                    continue;
                }

                int combinedCount = playerCount + storageCount;
                // This display uses the base m_amount, with no quality level or multiplier
                // applied.
                UpdateRequirementText(reqGo.transform, $"{combinedCount}/{resource.m_amount}", combinedCount >= resource.m_amount && playerCount < resource.m_amount);
            }
        }

        /// <summary>
        /// An opaque gold-yellow with RGB components given as fractions from 0 to 1.
        /// </summary>
        private static readonly Color GoldHighlightColor = new Color(1f, 0.86f, 0.35f, 1f);

        /// <summary>
        /// The amount label is found by child name and its text component by type name, and text
        /// and color are set through reflection, so the text component types are never referenced
        /// at compile time. The TMP_Text component is tried first, then the legacy Text. Color is
        /// only written when highlighting, so other updates keep the label's current color.
        /// </summary>
        private static void UpdateRequirementText(Transform root, string formattedText, bool highlightGold)
        {
            Transform amountTransform = root.Find("res_amount");
            if (amountTransform == null)
            {
                return;
            }

            // GetComponent(string) looks the component up by type name and yields null when none
            // of that name is attached.
            Component tmp = amountTransform.GetComponent("TMP_Text");
            if (tmp != null)
            {
                Type tmpType = tmp.GetType();
                tmpType.GetProperty("text")?.SetValue(tmp, formattedText);
                if (highlightGold)
                {
                    tmpType.GetProperty("color")?.SetValue(tmp, GoldHighlightColor);
                }

                return;
            }

            Component legacy = amountTransform.GetComponent("Text");
            if (legacy != null)
            {
                Type legType = legacy.GetType();
                legType.GetProperty("text")?.SetValue(legacy, formattedText);
                if (highlightGold)
                {
                    legType.GetProperty("color")?.SetValue(legacy, GoldHighlightColor);
                }
            }
        }

        // ---- Station feeding (smelters, fireplaces, cooking stations, turrets) ----

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
        [HarmonyPrefix]
        private static void Smelter_OnAddFuel_Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, out StagedFeedContext? __state)
        {
            // A non-null item means the player supplied a specific item, which the game handles
            // itself; staging only applies when the station searches the inventory.
            __state = null;
            if (item != null || __instance == null || __instance.m_fuelItem == null)
            {
                return;
            }

            // The chest search is centred on the station's position.
            __state = TryStageSingleItem(user, __instance.transform.position, new[] { __instance.m_fuelItem });
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
        [HarmonyPostfix]
        private static void Smelter_OnAddFuel_Postfix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, StagedFeedContext? __state)
        {
            if (__state == null)
            {
                return;
            }

            // FinishStagedItem returns true only when the staged item left the player's inventory,
            // meaning the smelter took it.
            bool added = FinishStagedItem(__state);
            // With the fill modifier held, the stage, call and finish cycle repeats until no chest
            // item can be staged, the station refuses one (it is returned and the loop stops), or
            // 200 rounds have run.
            if (added && LinkedLightsPlugin.IsFillModifierHeld() && __instance != null && __instance.m_fuelItem != null)
            {
                int guard = 0;
                while (guard++ < 200)
                {
                    StagedFeedContext? next = TryStageSingleItem(user, __instance.transform.position, new[] { __instance.m_fuelItem });
                    if (next == null)
                    {
                        break;
                    }

                    // The call passes a null item, so the game searches the inventory again, where
                    // the freshly staged item is the only candidate the player holds.
                    __instance.OnAddFuel(sw, user, null);
                    if (!FinishStagedItem(next))
                    {
                        break;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
        [HarmonyPrefix]
        private static void Smelter_OnAddOre_Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, out StagedFeedContext? __state)
        {
            __state = null;
            if (item != null || __instance == null || __instance.m_conversion == null)
            {
                return;
            }

            // Every conversion source item is a candidate, tried in the conversion list's order.
            IEnumerable<ItemDrop> candidates = __instance.m_conversion.Where(c => c != null && c.m_from != null).Select(c => c.m_from);
            __state = TryStageSingleItem(user, __instance.transform.position, candidates);
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
        [HarmonyPostfix]
        private static void Smelter_OnAddOre_Postfix(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item, StagedFeedContext? __state)
        {
            if (__state == null)
            {
                return;
            }

            bool added = FinishStagedItem(__state);
            if (added && LinkedLightsPlugin.IsFillModifierHeld() && __instance != null && __instance.m_conversion != null)
            {
                // The candidate list is built once because every round of the loop reuses it.
                List<ItemDrop> candidates = __instance.m_conversion.Where(c => c != null && c.m_from != null).Select(c => c.m_from).ToList();
                int guard = 0;
                while (guard++ < 200)
                {
                    StagedFeedContext? next = TryStageSingleItem(user, __instance.transform.position, candidates);
                    if (next == null)
                    {
                        break;
                    }

                    __instance.OnAddOre(sw, user, null);
                    if (!FinishStagedItem(next))
                    {
                        break;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        [HarmonyPrefix]
        private static void Fireplace_Interact_Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt, out StagedFeedContext? __state)
        {
            __state = null;
            // Hold and alternate interactions are left untouched, so only a plain interaction
            // stages fuel.
            if (hold || alt || __instance == null || __instance.m_fuelItem == null)
            {
                return;
            }

            __state = TryStageSingleItem(user, __instance.transform.position, new[] { __instance.m_fuelItem });
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        [HarmonyPostfix]
        private static void Fireplace_Interact_Postfix(Fireplace __instance, Humanoid user, bool hold, bool alt, StagedFeedContext? __state)
        {
            if (__state == null)
            {
                return;
            }

            bool added = FinishStagedItem(__state);
            if (added && LinkedLightsPlugin.IsFillModifierHeld() && __instance != null && __instance.m_fuelItem != null)
            {
                int guard = 0;
                // Fireplaces and turrets cap the fill loop at 100 rounds, where smelters allow
                // 200.
                while (guard++ < 100)
                {
                    StagedFeedContext? next = TryStageSingleItem(user, __instance.transform.position, new[] { __instance.m_fuelItem });
                    if (next == null)
                    {
                        break;
                    }

                    __instance.Interact(user, false, false);
                    if (!FinishStagedItem(next))
                    {
                        break;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Interact))]
        [HarmonyPrefix]
        private static void CookingStation_Interact_Prefix(CookingStation __instance, Humanoid user, bool hold, bool alt, out StagedFeedContext? __state)
        {
            __state = null;
            if (hold || alt || __instance == null)
            {
                return;
            }

            List<ItemDrop> candidates = new List<ItemDrop>();
            // The fuel item is added before conversion inputs, so a station that takes fuel is
            // offered fuel from the chests first.
            if (__instance.m_fuelItem != null)
            {
                candidates.Add(__instance.m_fuelItem);
            }

            if (__instance.m_conversion != null)
            {
                foreach (CookingStation.ItemConversion? c in __instance.m_conversion)
                {
                    if (c != null && c.m_from != null)
                    {
                        candidates.Add(c.m_from);
                    }
                }
            }

            __state = TryStageSingleItem(user, __instance.transform.position, candidates);
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Interact))]
        [HarmonyPostfix]
        private static void CookingStation_Interact_Postfix(StagedFeedContext? __state)
        {
            // Cooking stations have no fill loop, so the single staged item is either consumed or
            // returned.
            if (__state != null)
            {
                FinishStagedItem(__state);
            }
        }

        [HarmonyPatch(typeof(Turret), nameof(Turret.Interact))]
        [HarmonyPrefix]
        private static void Turret_Interact_Prefix(Turret __instance, Humanoid character, bool hold, bool alt, out StagedFeedContext? __state)
        {
            __state = null;
            if (hold || alt || __instance == null || __instance.m_allowedAmmo == null)
            {
                return;
            }

            // Each allowed-ammo entry contributes its ammo item, and entries without one are
            // dropped.
            IEnumerable<ItemDrop> candidates = __instance.m_allowedAmmo.Where(a => a.m_ammo != null).Select(a => a.m_ammo);
            __state = TryStageSingleItem(character, __instance.transform.position, candidates);
        }

        [HarmonyPatch(typeof(Turret), nameof(Turret.Interact))]
        [HarmonyPostfix]
        private static void Turret_Interact_Postfix(Turret __instance, Humanoid character, bool hold, bool alt, StagedFeedContext? __state)
        {
            if (__state == null)
            {
                return;
            }

            bool added = FinishStagedItem(__state);
            if (added && LinkedLightsPlugin.IsFillModifierHeld() && __instance != null && __instance.m_allowedAmmo != null)
            {
                List<ItemDrop> candidates = __instance.m_allowedAmmo.Where(a => a.m_ammo != null).Select(a => a.m_ammo).ToList();
                int guard = 0;
                while (guard++ < 100)
                {
                    StagedFeedContext? next = TryStageSingleItem(character, __instance.transform.position, candidates);
                    if (next == null)
                    {
                        break;
                    }

                    __instance.Interact(character, false, false);
                    if (!FinishStagedItem(next))
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves exactly one matching item from a linked chest into the player's inventory and
        /// returns a context describing it, or null when nothing was staged. Candidates are tried
        /// in the given order, and for each one the containers in the order GetLinkedContainers
        /// returns them; the first container holding an allowed stack supplies the item.
        /// </summary>
        private static StagedFeedContext? TryStageSingleItem(Humanoid user, Vector3 stationPos, IEnumerable<ItemDrop> candidateDrops)
        {
            if (!LinkedLightsPlugin.IsEnabled || !LinkedLightsPlugin.PullFromChests || !LinkedLightsPlugin.FeedStations)
            {
                return null;
            }

            if (LinkedLightsPlugin.IsPullSuppressedByKey())
            {
                return null;
            }

            // Only the local player can receive staged items, and any other humanoid yields null.
            Player? player = user as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return null;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return null;
            }

            // Null candidates are removed and the sequence is turned into a list, since it is
            // walked twice below.
            List<ItemDrop> candidates = candidateDrops != null ? candidateDrops.Where(d => d != null).ToList() : new List<ItemDrop>();
            if (candidates.Count == 0)
            {
                return null;
            }

            // Prefer player's own items if present; leave the station to use them
            foreach (ItemDrop candidate in candidates)
            {
                // If the player already carries any candidate, nothing is staged and the game uses
                // the player's own item. A staged item is therefore the player's only candidate,
                // which FinishStagedItem relies on.
                string name = candidate.m_itemData.m_shared.m_name;
                if (inventory.HaveItem(name, true))
                {
                    return null;
                }
            }

            List<Container> containers = PerimeterStorage.GetLinkedContainers(stationPos);
            if (containers.Count == 0)
            {
                return null;
            }

            foreach (ItemDrop candidate in candidates)
            {
                string name = candidate.m_itemData.m_shared.m_name;
                for (int i = 0; i < containers.Count; i++)
                {
                    Container container = containers[i];
                    Inventory? cInv = container.GetInventory();
                    if (cInv == null)
                    {
                        continue;
                    }

                    ItemDrop.ItemData? sourceItem = cInv.GetItem(name, -1, false);
                    if (sourceItem == null || !LinkedLightsPlugin.IsItemAllowedFromChests(sourceItem))
                    {
                        continue;
                    }

                    // A one-item clone is added before anything leaves the chest, so a full
                    // inventory aborts with the chest unchanged; the method then returns null
                    // without trying other containers.
                    ItemDrop.ItemData staged = sourceItem.Clone();
                    staged.m_stack = 1;

                    if (!inventory.AddItem(staged))
                    {
                        return null; // inventory full; bail
                    }

                    cInv.RemoveItem(sourceItem, 1);
                    ZNetView? view = container.GetComponent<ZNetView>();
                    // Ownership of the chest's network view is claimed when this client does not
                    // hold it, before the inventory is marked changed and saved.
                    if (view != null && view.IsValid() && !view.IsOwner())
                    {
                        view.ClaimOwnership();
                    }

                    cInv.Changed();
                    // Save is looked up by name through reflection, including non-public methods,
                    // and the null-conditional skips the call if no such method is found.
                    typeof(Container).GetMethod("Save", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.Invoke(container, null);

                    // InitialPlayerCount is 0 because staging only happens when the player had
                    // none of the candidates, and StagedCount is always 1.
                    return new StagedFeedContext
                    {
                        Player = player,
                        SourceContainer = container,
                        StagedItem = staged,
                        Origin = stationPos,
                        InitialPlayerCount = 0,
                        StagedCount = 1
                    };
                }
            }

            return null;
        }

        private static bool FinishStagedItem(StagedFeedContext ctx)
        {
            // A missing context, player or staged item reports false, which stops any fill loop.
            if (ctx == null || ctx.Player == null || ctx.StagedItem == null)
            {
                return false;
            }

            Inventory playerInv = ctx.Player.GetInventory();
            if (playerInv == null)
            {
                return false;
            }

            string itemName = ctx.StagedItem.m_shared.m_name;
            int currentCount = playerInv.CountItems(itemName, -1, true);
            // With InitialPlayerCount 0 and StagedCount 1, carrying one or more of the item means
            // the station did not take it. For example, if a smelter refuses a staged coal, the
            // count stays 1, so the coal is removed from the player and returned to its chest and
            // the result is false. If the smelter accepts it, the count drops to 0 and the result
            // is true.
            if (currentCount >= ctx.InitialPlayerCount + ctx.StagedCount)
            {
                playerInv.RemoveItem(itemName, ctx.StagedCount, -1, true);
                // Removing it from the player emptied the staged stack itself, so its count is set
                // back before it goes home.
                ctx.StagedItem.m_stack = ctx.StagedCount;
                PerimeterStorage.ReturnItem(ctx.SourceContainer, ctx.Origin, ctx.StagedItem);
                return false;
            }

            return true;
        }

        // ---- Light circle overlay trigger (only while in placement mode) ----

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyPostfix]
        private static void Player_UpdatePlacement(Player __instance)
        {
            // Only the local player's placement drives the rings.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            // When any condition fails, visible is false and the loop below hides every light's
            // ring, which is how rings disappear after leaving placement mode.
            bool visible = LinkedLightsPlugin.IsEnabled && LinkedLightsPlugin.ShowLightCirclesEntry.Value && __instance.InPlaceMode();
            // The radius is floored at 0.5, so a configured 0.2 is drawn at 0.5.
            float radius = Mathf.Max(LinkedLightsPlugin.LightRadius, 0.5f);
            Vector3 playerPos = __instance.transform.position;

            // The station-connected set is only fetched while visible; otherwise isRelay is false
            // and the && short-circuit never touches the null set.
            HashSet<Fireplace>? stationConnectedLights = visible ? PerimeterGraphCache.GetStationConnectedLights() : null;

            foreach (Fireplace? fire in LinkedLightsPlugin.ActiveLights)
            {
                if (fire == null)
                {
                    continue;
                }

                // Rings are shown only for valid relays within 45 m of the player.
                bool isRelay = visible && LinkedLightsPlugin.IsValidLightRelay(fire) && Vector3.Distance(playerPos, fire.transform.position) <= 45f;
                // isStationConnected marks relays that are in the station-connected set, and
                // LightRingVisual receives it as a separate flag.
                bool isStationConnected = isRelay && stationConnectedLights.Contains(fire);
                LightRingVisual.SetVisible(fire, isRelay, radius, isStationConnected);
            }
        }
    }
}
