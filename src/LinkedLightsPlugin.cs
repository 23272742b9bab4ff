/*
 * Registers the mod's settings and Harmony patches, and holds the shared state and filter helpers
 * that the perimeter code relies on. Awake binds every config entry, builds case-insensitive name
 * sets from the three comma-separated lists, attaches change handlers that rebroadcast synced
 * values, and only then applies the patches. Each effective accessor reads the server-provided
 * value whenever ServerConfigSync reports one and falls back to the local file otherwise.
 * PerimeterGraphCache reads ActiveLights and PerimeterStorage reads ActiveContainers, and both use
 * the helpers here to decide which lights, chests and items count. OnDestroy unpatches and clears
 * all shared state so that a reload starts empty.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LinkedLights
{
    // BepInEx entry point — owns configuration, lifecycle, and shared state caches.
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    public class LinkedLightsPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "com.pelvifen.linkedlights";
        public const string ModName = "LinkedLights";
        public const string ModVersion = "1.2.0";

        /// <summary>
        /// Station name that IsProtectedByWorkbenchLinkedLight passes to
        /// CraftingStation.HaveBuildStationInRange. It has to equal the station's m_name token
        /// exactly, because that is the value the station nodes also carry as StationName.
        /// </summary>
        private const string WorkbenchStationName = "$piece_workbench";

        /// <summary>
        /// Key of the per-chest Include/Exclude flag. It is stored in the container's ZDO rather
        /// than in config, so the flag belongs to that chest object and not to one player's
        /// settings.
        /// </summary>
        internal const string ExcludeChestZdoKey = "LinkedLights_ExcludePerimeter";

        // Live-tracked perimeter sources.
        internal static readonly HashSet<Fireplace> ActiveLights = new HashSet<Fireplace>();
        /// <summary>
        /// GetLinkedContainers iterates this set and first prunes entries whose Unity object has
        /// been destroyed, so stale entries here are tolerated.
        /// </summary>
        internal static readonly HashSet<Container> ActiveContainers = new HashSet<Container>();
        internal static readonly HashSet<PrivateArea> ActiveWards = new HashSet<PrivateArea>();

        // ---- Config entries ----
        internal static ConfigEntry<bool> ModEnabledEntry;
        internal static ConfigEntry<float> LightBuildRadiusEntry;
        internal static ConfigEntry<bool> RequireLitEntry;
        internal static ConfigEntry<bool> LinkOverlappingCirclesEntry;
        internal static ConfigEntry<bool> PreventItemDespawnEntry;
        internal static ConfigEntry<bool> ExtendWardsToPerimeterEntry;
        internal static ConfigEntry<string> AllowedLightPrefabsEntry;
        internal static ConfigEntry<bool> PullFromPerimeterChestsEntry;
        internal static ConfigEntry<bool> AllowFeedStationsEntry;
        internal static ConfigEntry<bool> AllowShipsAndCartsEntry;
        internal static ConfigEntry<string> DisallowedContainersEntry;
        internal static ConfigEntry<string> DisallowedItemsEntry;
        internal static ConfigEntry<KeyCode> FillModifierKeyEntry;
        internal static ConfigEntry<KeyCode> DisablePullKeyEntry;
        internal static ConfigEntry<bool> ShowLightCirclesEntry;
        internal static ConfigEntry<bool> ShowCombinedResourceCountsEntry;
        internal static ConfigEntry<bool> ShowChestToggleButtonEntry;

        // ---- Cached, effective config accessors ----
        // Server-authoritative values win when available; otherwise the local config file value is used.
        internal static bool IsEnabled => ServerConfigSync.HasServerConfig
            ? ServerConfigSync.Enabled
            : ModEnabledEntry.Value;

        /// <summary>
        /// The raw value is not range-checked here. Every shown consumer clamps it to at least 0.5
        /// m, so a zero or negative setting still gives a tiny radius rather than none.
        /// </summary>
        internal static float LightRadius => ServerConfigSync.HasServerConfig
            ? ServerConfigSync.LightBuildRadius
            : LightBuildRadiusEntry.Value;

        internal static bool MustBeLit => ServerConfigSync.HasServerConfig
            ? ServerConfigSync.RequireLit
            : RequireLitEntry.Value;

        /// <summary>
        /// Picks the pair-link test in PerimeterGraphCache. Example: two lights of radius 12 placed
        /// 20 m apart link in overlap mode (20 &lt;= 12 + 12) but not in center mode (20 &gt;
        /// max(12, 12)).
        /// </summary>
        internal static bool OverlapMode => ServerConfigSync.HasServerConfig
            ? ServerConfigSync.LinkOverlappingCircles
            : LinkOverlappingCirclesEntry.Value;

        internal static bool KeepDroppedItems => ServerConfigSync.HasServerConfig
            ? ServerConfigSync.PreventItemDespawn
            : PreventItemDespawnEntry.Value;

        internal static bool ExtendWards => ServerConfigSync.HasServerConfig
            ? ServerConfigSync.ExtendWardsToPerimeter
            : ExtendWardsToPerimeterEntry.Value;

        internal static bool PullFromChests => ServerConfigSync.HasServerConfig
            ? ServerConfigSync.PullFromPerimeterChests
            : PullFromPerimeterChestsEntry.Value;

        internal static bool FeedStations => ServerConfigSync.HasServerConfig
            ? ServerConfigSync.AllowFeedStations
            : AllowFeedStationsEntry.Value;

        internal static bool IncludeShipsAndCarts => ServerConfigSync.HasServerConfig
            ? ServerConfigSync.AllowShipsAndCarts
            : AllowShipsAndCartsEntry.Value;

        // Pre-compiled set built once on config change rather than per-frame.
        private static HashSet<string> _allowedLightSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These sets are replaced as a whole by RebuildAllCaches and are never edited in place. An
        /// empty set means "no restriction" for every check that reads it.
        /// </summary>
        private static HashSet<string> _disallowedContainerSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _disallowedItemSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        private Harmony _harmony;

        private void Awake()
        {
            // All entries must be bound before RebuildAllCaches and the patches run, because the
            // accessors and helpers dereference the entry fields without null checks.
            ModEnabledEntry = Config.Bind("1 - General",
                "Enabled", true,
                "Enable or disable LinkedLights. (Synced with server)");

            LightBuildRadiusEntry = Config.Bind("2 - Perimeter",
                "LightBuildRadius", 12f,
                "Build perimeter radius (in meters) added by each torch, sconce, or light source. " +
                "(Synced with server)");
            RequireLitEntry = Config.Bind("2 - Perimeter",
                "RequireLit", false,
                "If true, torches/sconces must have fuel and be burning to extend the build perimeter. " +
                "(Synced with server)");
            LinkOverlappingCirclesEntry = Config.Bind("2 - Perimeter",
                "LinkOverlappingCircles", true,
                "If true, two nodes link whenever their perimeter circles overlap (radiusA + radiusB). " +
                "If false, one node's center must lie inside the other's radius. (Synced with server)");
            PreventItemDespawnEntry = Config.Bind("2 - Perimeter",
                "PreventItemDespawn", true,
                "Prevent dropped items from despawning within a light source's LightBuildRadius when " +
                "that light is connected to a Workbench. (Synced with server)");
            ExtendWardsToPerimeterEntry = Config.Bind("2 - Perimeter",
                "ExtendWardsToPerimeter", true,
                "If an active Ward sits anywhere inside a connected build perimeter, its protection " +
                "covers the entire linked perimeter. (Synced with server)");
            // A blank value parses to an empty set, and IsValidLightRelay then skips the prefab
            // check, so every active Fireplace counts.
            AllowedLightPrefabsEntry = Config.Bind("2 - Perimeter",
                "AllowedLightPrefabs",
                "piece_walltorch,piece_groundtorch,piece_groundtorch_wood,piece_groundtorch_green,piece_groundtorch_blue," +
                "piece_brazierfloor01,piece_brazierfloor02,piece_brazierceiling01,fire_pit,bonfire,hearth,piece_jackoturnip",
                "Comma-separated list of Fireplace prefab names that extend the build perimeter. " +
                "Leave blank to allow ALL Fireplace light sources. (Synced with server)");

            PullFromPerimeterChestsEntry = Config.Bind("3 - Perimeter Storage",
                "PullFromPerimeterChests", true,
                "Allow crafting, upgrading, and building using chests located anywhere inside the connected " +
                "build perimeter. (Synced with server)");
            AllowFeedStationsEntry = Config.Bind("3 - Perimeter Storage",
                "AllowFeedStations", true,
                "Allow smelters, kilns, windmills, spinning wheels, fires/torches, cooking stations, and " +
                "ballistas to pull fuel/ore/food/ammo from perimeter-linked chests. (Synced with server)");
            AllowShipsAndCartsEntry = Config.Bind("3 - Perimeter Storage",
                "AllowShipsAndCarts", false,
                "Include carts and ship holds inside the build perimeter when pulling materials. " +
                "(Synced with server)");
            DisallowedContainersEntry = Config.Bind("3 - Perimeter Storage",
                "DisallowedContainers",
                "piece_chest_private",
                "Comma-separated container prefab names that will never be pulled from. " +
                "(Synced with server)");
            // With the empty default, IsItemAllowedFromChests returns true on its fast path
            // without looking up any prefab name.
            DisallowedItemsEntry = Config.Bind("3 - Perimeter Storage",
                "DisallowedItems",
                "",
                "Comma-separated item prefab names (e.g. FineWood,RoundLog) that will never be pulled " +
                "automatically from chests. (Synced with server)");
            FillModifierKeyEntry = Config.Bind("3 - Perimeter Storage",
                "FillModifierKey", KeyCode.LeftShift,
                "Hold this key when interacting with a smelter, kiln, fire, or turret to pull until full. " +
                "(Client-side)");
            DisablePullKeyEntry = Config.Bind("3 - Perimeter Storage",
                "DisablePullKey", KeyCode.LeftAlt,
                "Hold this key to temporarily disable pulling items from chests. (Client-side)");

            ShowLightCirclesEntry = Config.Bind("4 - Visuals",
                "ShowLightCircles", true,
                "Draw build perimeter circles around nearby light sources when holding the Hammer " +
                "(green-gold = connected, dim red-gray = unlinked). (Client-side)");
            ShowCombinedResourceCountsEntry = Config.Bind("4 - Visuals",
                "ShowCombinedResourceCounts", true,
                "Display combined player + perimeter chest resource totals in crafting and build menus. " +
                "(Client-side)");
            ShowChestToggleButtonEntry = Config.Bind("4 - Visuals",
                "ShowChestToggleButton", true,
                "Show an Include/Exclude button in the chest menu to control whether that chest " +
                "counts toward the build/craft perimeter. (Client-side)");

            // The initial build from the local file. Until it runs the sets are empty, which would
            // allow every light and container and block no items.
            RebuildAllCaches(AllowedLightPrefabsEntry.Value,
                             DisallowedContainersEntry.Value,
                             DisallowedItemsEntry.Value);

            // Push changed synced settings to connected clients.
            ModEnabledEntry.SettingChanged += (_, __) => ServerConfigSync.BroadcastToAllClients();
            // Only the synced scalar entries rebroadcast on change. The client-side keys and
            // visual toggles are never sent.
            LightBuildRadiusEntry.SettingChanged += (_, __) => ServerConfigSync.BroadcastToAllClients();
            RequireLitEntry.SettingChanged += (_, __) => ServerConfigSync.BroadcastToAllClients();
            LinkOverlappingCirclesEntry.SettingChanged += (_, __) => ServerConfigSync.BroadcastToAllClients();
            PreventItemDespawnEntry.SettingChanged += (_, __) => ServerConfigSync.BroadcastToAllClients();
            ExtendWardsToPerimeterEntry.SettingChanged += (_, __) => ServerConfigSync.BroadcastToAllClients();
            PullFromPerimeterChestsEntry.SettingChanged += (_, __) => ServerConfigSync.BroadcastToAllClients();
            AllowFeedStationsEntry.SettingChanged += (_, __) => ServerConfigSync.BroadcastToAllClients();
            AllowShipsAndCartsEntry.SettingChanged += (_, __) => ServerConfigSync.BroadcastToAllClients();
            // The list entries go through SyncAndRebuildLists instead, so that the parsed sets and
            // the graph cache are refreshed as well as broadcast.
            AllowedLightPrefabsEntry.SettingChanged += (_, __) => SyncAndRebuildLists();
            DisallowedContainersEntry.SettingChanged += (_, __) => SyncAndRebuildLists();
            DisallowedItemsEntry.SettingChanged += (_, __) => SyncAndRebuildLists();

            _harmony = new Harmony(ModGuid);
            // PatchAll applies every Harmony patch class in this assembly. It comes after config
            // binding so that no patched method can run against unbound entries.
            _harmony.PatchAll();

            Logger.LogInfo($"{ModName} v{ModVersion} loaded.");
        }

        private void OnDestroy()
        {
            // The null-conditional covers the case where Awake threw before the Harmony instance
            // was created.
            _harmony?.UnpatchSelf();
            ActiveLights.Clear();
            ActiveContainers.Clear();
            ActiveWards.Clear();
            // Clearing the graph cache and the server sync state means a later load rebuilds from
            // the local file instead of reusing stale nodes or server values.
            PerimeterGraphCache.Clear();
            ServerConfigSync.Reset();
        }

        // Rebuilds local caches AND pushes the new values to clients when local config changes.
        private static void SyncAndRebuildLists()
        {
            // Local lists only apply while no server-provided config is active.
            if (!ServerConfigSync.HasServerConfig)
            {
                RebuildAllCaches(AllowedLightPrefabsEntry.Value,
                                 DisallowedContainersEntry.Value,
                                 DisallowedItemsEntry.Value);
            }

            ServerConfigSync.BroadcastToAllClients();
        }

        /// <summary>
        /// Takes raw CSV strings rather than reading the entries, so any caller can supply the
        /// three lists. Clearing the graph cache resets its frame stamp, which makes the very next
        /// GetNodes call rebuild even within the same frame.
        /// </summary>
        internal static void RebuildAllCaches(string lightsCsv, string containersCsv, string itemsCsv)
        {
            _allowedLightSet = ParseCsvSet(lightsCsv);
            _disallowedContainerSet = ParseCsvSet(containersCsv);
            _disallowedItemSet = ParseCsvSet(itemsCsv);
            PerimeterGraphCache.Clear(); // Force a graph rebuild with the new lists
        }

        private static HashSet<string> ParseCsvSet(string rawCsv)
        {
            // Example: " torch, ,Bonfire,," splits into " torch", " ", "Bonfire". Trimming turns "
            // " into "", which Where drops, leaving {torch, Bonfire}. A null input yields an empty
            // set, and lookups ignore case.
            return new HashSet<string>(
                (rawCsv ?? string.Empty)
                    .Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0),
                System.StringComparer.OrdinalIgnoreCase);
        }

        internal static bool IsPullSuppressedByKey()
        {
            var key = DisablePullKeyEntry.Value;
            // KeyCode.None switches the hotkey off entirely instead of matching a key.
            return key != KeyCode.None && Input.GetKey(key);
        }

        internal static bool IsFillModifierHeld()
        {
            var key = FillModifierKeyEntry.Value;
            return key != KeyCode.None && Input.GetKey(key);
        }

        internal static bool IsItemAllowedFromChests(ItemDrop.ItemData item)
        {
            if (item == null)
                return false;
            if (_disallowedItemSet.Count == 0)
                return true;

            var prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : string.Empty;
            // Items with no drop prefab produce an empty name and are always allowed, because the
            // deny list can only match by prefab name.
            return string.IsNullOrEmpty(prefabName) || !_disallowedItemSet.Contains(prefabName);
        }

        /// <summary>
        /// The checks run in this order: the object is active, then it burns when RequireLit is on,
        /// then its prefab name is on the allow list when that list is non-empty. Any single
        /// failure rejects the light.
        /// </summary>
        internal static bool IsValidLightRelay(Fireplace fp)
        {
            if (fp == null || !fp.isActiveAndEnabled)
                return false;
            if (MustBeLit && !fp.IsBurning())
                return false;

            if (_allowedLightSet.Count > 0)
            {
                var prefabName = Utils.GetPrefabName(fp.gameObject);
                if (!_allowedLightSet.Contains(prefabName))
                    return false;
            }

            return true;
        }

        internal static bool IsContainerTypeSupported(Container container)
        {
            if (container == null || !container.isActiveAndEnabled || container.GetInventory() == null)
                return false;

            // A Piece component marks a built structure. A container under a Vagon or Ship parent
            // is accepted only when AllowShipsAndCarts is on, and one that is neither kind is
            // always rejected.
            var isStructure = container.GetComponent<Piece>() != null;
            var isMobile = container.GetComponentInParent<Vagon>() != null ||
                           container.GetComponentInParent<Ship>() != null;

            if (!isStructure && !(IncludeShipsAndCarts && isMobile))
                return false;

            if (_disallowedContainerSet.Count > 0)
            {
                var prefabName = Utils.GetPrefabName(container.gameObject);
                if (_disallowedContainerSet.Contains(prefabName))
                    return false;
            }

            return true;
        }

        internal static bool IsContainerExcludedByToggle(Container container)
        {
            // A null container reports as excluded, but a container whose network view is missing
            // or invalid reports as not excluded. A missing ZDO also reads as not excluded.
            if (container == null)
                return true;

            var nview = container.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return false;

            var zdo = nview.GetZDO();
            return zdo != null && zdo.GetBool(ExcludeChestZdoKey, false);
        }

        internal static void SetContainerExcludedByToggle(Container container, bool excluded)
        {
            if (container == null)
                return;

            var nview = container.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
                return;

            // Ownership is claimed before the ZDO write so that the write is made by the owning
            // peer.
            if (!nview.IsOwner())
                nview.ClaimOwnership();

            var zdo = nview.GetZDO();
            if (zdo != null)
                zdo.Set(ExcludeChestZdoKey, excluded);
        }

        /// <summary>
        /// A container is eligible only if every check passes: its type is supported, nobody has it
        /// open, its Exclude toggle is off, and its position passes the ward access check with
        /// radius 0.
        /// </summary>
        internal static bool IsEligibleContainer(Container container)
        {
            if (!IsContainerTypeSupported(container))
                return false;
            if (container.IsInUse())
                return false;
            if (IsContainerExcludedByToggle(container))
                return false;
            if (!PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
                return false;
            return true;
        }

        internal static bool IsProtectedByWorkbenchLinkedLight(Vector3 point)
        {
            // The same 0.5 m floor that the graph cache applies to light radii.
            var radius = Mathf.Max(LightRadius, 0.5f);
            bool hasRelayInRange = false;

            // Any single valid light within the radius of the point is enough. The light's own
            // link to a station is not tested here, only that a workbench reports build range at
            // the same point.
            foreach (var light in ActiveLights)
            {
                if (!IsValidLightRelay(light))
                    continue;
                if (Vector3.Distance(point, light.transform.position) <= radius)
                {
                    hasRelayInRange = true;
                    break;
                }
            }

            if (!hasRelayInRange)
                return false;

            return CraftingStation.HaveBuildStationInRange(WorkbenchStationName, point);
        }
    }
}
