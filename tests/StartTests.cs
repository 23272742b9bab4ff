/*
 * Checks the plugin's start and stop cycle. After Host.Fresh() the light radius and relay list
 * match the host's values and Harmony patches exist under the mod's id. Destroying the plugin
 * removes those patches, and booting again restores them.
 */
using HarmonyLib;
using LinkedLights;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void Awake_takes_the_users_cfg_and_patches_and_OnDestroy_unpatches()
    {
        Host.Fresh();
        Assert.Equal(Host.Radius, LinkedLightsPlugin.LightRadius);
        Assert.True(LinkedLightsPlugin.IsValidLightRelay(Host.Light(0f)));
        Assert.False(LinkedLightsPlugin.IsValidLightRelay(Host.Light(5f, "bonfire")));
        Assert.True(Harmony.HasAnyPatches(LinkedLightsPlugin.ModGuid));

        Object.Destroy(Host.Plugin);
        Assert.False(Harmony.HasAnyPatches(LinkedLightsPlugin.ModGuid));

        Host.Plugin = null;
        Host.Boot();
        Assert.True(Harmony.HasAnyPatches(LinkedLightsPlugin.ModGuid));
    }
}
