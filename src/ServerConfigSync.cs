/*
 * Carries the host's mod settings to clients over one routed RPC. The server packs its local
 * config entries into a package, either for one peer or for everybody. A client unpacks that
 * package into these read-only properties, sets HasServerConfig and rebuilds the plugin caches
 * from the three list strings. The read order in RPC_ReceiveConfig must match the write order in
 * BuildConfigPackage, field for field. Reset clears the received flag and rebuilds the caches from
 * the local entries again.
 */

namespace LinkedLights
{
    internal static class ServerConfigSync
    {
        /// <summary>
        /// Registration and invocation are matched by this name, so it must be the same string on
        /// every peer.
        /// </summary>
        private const string RpcName = "LinkedLights_SyncConfig";

        /// <summary>
        /// Set to true only when a non-server instance receives a package; Reset sets it back to
        /// false.
        /// </summary>
        public static bool HasServerConfig { get; private set; }

        public static bool Enabled { get; private set; }
        public static float LightBuildRadius { get; private set; }
        public static bool RequireLit { get; private set; }
        public static bool LinkOverlappingCircles { get; private set; }
        public static bool PreventItemDespawn { get; private set; }
        public static bool ExtendWardsToPerimeter { get; private set; }
        public static bool PullFromPerimeterChests { get; private set; }
        public static bool AllowFeedStations { get; private set; }
        public static bool AllowShipsAndCarts { get; private set; }

        public static void RegisterRpc()
        {
            // Without a routed RPC instance nothing is registered, and incoming packages then have
            // no handler.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.Register<ZPackage>(RpcName, RPC_ReceiveConfig);
        }

        // ==================== SERVER SENDING ====================

        public static void SendToPeer(long peerId)
        {
            // Only a server sends; on a client this call does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZRoutedRpc.instance == null) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(peerId, RpcName, BuildConfigPackage());
        }

        public static void BroadcastToAllClients()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (ZRoutedRpc.instance == null) return;

            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, BuildConfigPackage());
        }

        /// <summary>
        /// The receiver reads these back as a bool, a float, seven bools and three strings, so any
        /// new entry must be added at the same position in both methods.
        /// </summary>
        private static ZPackage BuildConfigPackage()
        {
            var pkg = new ZPackage();

            pkg.Write(LinkedLightsPlugin.ModEnabledEntry.Value);
            pkg.Write(LinkedLightsPlugin.LightBuildRadiusEntry.Value);
            pkg.Write(LinkedLightsPlugin.RequireLitEntry.Value);
            pkg.Write(LinkedLightsPlugin.LinkOverlappingCirclesEntry.Value);
            pkg.Write(LinkedLightsPlugin.PreventItemDespawnEntry.Value);
            pkg.Write(LinkedLightsPlugin.ExtendWardsToPerimeterEntry.Value);
            pkg.Write(LinkedLightsPlugin.PullFromPerimeterChestsEntry.Value);
            pkg.Write(LinkedLightsPlugin.AllowFeedStationsEntry.Value);
            pkg.Write(LinkedLightsPlugin.AllowShipsAndCartsEntry.Value);
            pkg.Write(LinkedLightsPlugin.AllowedLightPrefabsEntry.Value);
            pkg.Write(LinkedLightsPlugin.DisallowedContainersEntry.Value);
            pkg.Write(LinkedLightsPlugin.DisallowedItemsEntry.Value);

            return pkg;
        }

        // ==================== CLIENT RECEIVING ====================

        private static void RPC_ReceiveConfig(long sender, ZPackage pkg)
        {
            // A server instance never reads the package, so its properties keep their default
            // values; a null package is also ignored.
            if ((ZNet.instance != null && ZNet.instance.IsServer()) || pkg == null)
                return;

            Enabled = pkg.ReadBool();
            LightBuildRadius = pkg.ReadSingle();
            RequireLit = pkg.ReadBool();
            LinkOverlappingCircles = pkg.ReadBool();
            PreventItemDespawn = pkg.ReadBool();
            ExtendWardsToPerimeter = pkg.ReadBool();
            PullFromPerimeterChests = pkg.ReadBool();
            AllowFeedStations = pkg.ReadBool();
            AllowShipsAndCarts = pkg.ReadBool();

            // These three list strings are not kept in properties here; they are passed straight
            // to the cache rebuild.
            string allowedStr = pkg.ReadString();
            string disallowedContainersStr = pkg.ReadString();
            string disallowedItemsStr = pkg.ReadString();

            HasServerConfig = true;

            LinkedLightsPlugin.RebuildAllCaches(allowedStr, disallowedContainersStr, disallowedItemsStr);
        }

        public static void Reset()
        {
            HasServerConfig = false;
            // Only the first of the three entries is checked for null before all three are read.
            if (LinkedLightsPlugin.AllowedLightPrefabsEntry != null)
            {
                LinkedLightsPlugin.RebuildAllCaches(
                    LinkedLightsPlugin.AllowedLightPrefabsEntry.Value,
                    LinkedLightsPlugin.DisallowedContainersEntry.Value,
                    LinkedLightsPlugin.DisallowedItemsEntry.Value);
            }
        }
    }
}
