/*
 * Tests how the server's settings reach clients through routed RPCs. A client that receives the
 * server's package uses its values over its own. It returns to its local settings when its ZNet is
 * destroyed. A server broadcasts each setting change and ignores its own package, and a client
 * sends nothing.
 */
using LinkedLights;
using UnityEngine;
using Xunit;

public class SyncTests
{
    public SyncTests() => Host.Fresh();

    /// <summary>
    /// Makes a ZNet at the origin with the given server flag.
    /// </summary>
    private static ZNet Net(bool server)
    {
        ZNet net = Host.Make<ZNet>("_NetworkManager", 0f);
        net.m_isServer = server;
        return net;
    }

    [Fact]
    public void A_client_uses_the_servers_settings_until_ZNet_goes_away()
    {
        ZNet server = Net(true);
        // Peer info for peer 42 makes the server queue exactly one message, addressed to that
        // peer.
        server.RPC_PeerInfo(new ZRpc(), 42);
        RoutedMessage sent = Assert.Single(ZRoutedRpc.instance.m_sent);
        Assert.Equal(42, sent.m_targetPeerID);
        Object.Destroy(server.gameObject);

        ZNet client = Net(false);
        // The client's local radius 30 and "bonfire" list differ from the server's values, so the
        // assertions can tell which settings are in effect.
        LinkedLightsPlugin.LightBuildRadiusEntry.Value = 30f;
        LinkedLightsPlugin.AllowedLightPrefabsEntry.Value = "bonfire";
        Fireplace torch = Host.Light(0f);
        Fireplace bonfire = Host.Light(5f, "bonfire");
        ZRoutedRpc.instance.Deliver(sent);

        Assert.True(ServerConfigSync.HasServerConfig);
        Assert.Equal(Host.Radius, LinkedLightsPlugin.LightRadius);
        Assert.True(LinkedLightsPlugin.IsValidLightRelay(torch));
        Assert.False(LinkedLightsPlugin.IsValidLightRelay(bonfire));
        Assert.Empty(ZRoutedRpc.instance.m_sent);

        Object.Destroy(client.gameObject);
        // Once the client's ZNet is gone, the local radius of 30 and the bonfire-only list apply
        // again.
        Assert.Equal(30f, LinkedLightsPlugin.LightRadius);
        Assert.False(LinkedLightsPlugin.IsValidLightRelay(torch));
        Assert.True(LinkedLightsPlugin.IsValidLightRelay(bonfire));
    }

    [Fact]
    public void A_server_broadcasts_changes_and_ignores_its_own_package()
    {
        Net(true);
        LinkedLightsPlugin.RequireLitEntry.Value = true;
        LinkedLightsPlugin.DisallowedItemsEntry.Value = "Coal";

        // Two setting changes give two queued messages, each addressed to everybody.
        Assert.Equal(2, ZRoutedRpc.instance.m_sent.Count);
        Assert.All(ZRoutedRpc.instance.m_sent, m => Assert.Equal(ZRoutedRpc.Everybody, m.m_targetPeerID));
        // The server gets its own broadcast but does not take it as server config.
        Assert.False(ServerConfigSync.HasServerConfig);
    }

    [Fact]
    public void A_client_sends_nothing()
    {
        ZNet client = Net(false);
        client.RPC_PeerInfo(new ZRpc(), 42);
        LinkedLightsPlugin.RequireLitEntry.Value = true;

        Assert.Empty(ZRoutedRpc.instance.m_sent);
    }
}
