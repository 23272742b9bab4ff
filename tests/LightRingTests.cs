/*
 * Tests the rings drawn around lights while the player is in place mode. A ring is a LineRenderer
 * on a child named LinkedLights_Ring. Lights linked to the workbench are expected to have green
 * stronger than red, and unlinked lights red stronger than green. Rings are expected to hide when
 * place mode ends, when the setting is off, for a light prefab that is not in the relay list, or
 * for a light more than 45 m from the player.
 */
using LinkedLights;
using UnityEngine;
using Xunit;

public class LightRingTests
{
    private readonly Player _player;

    public LightRingTests()
    {
        _player = Host.Fresh();
        _player.m_placeMode = true;
        Host.Workbench(0f);
    }

    private static LineRenderer Ring(Fireplace fire) =>
        fire.transform.Find("LinkedLights_Ring")?.GetComponent<LineRenderer>();

    /// <summary>
    /// Counts as shown only when the ring exists and is enabled, so a ring that was never made and
    /// a hidden ring both count as not shown.
    /// </summary>
    private static bool Shown(Fireplace fire) => Ring(fire) != null && Ring(fire).enabled;

    [Fact]
    public void Placing_shows_linked_rings_green_gold_and_unlinked_red_gray_and_leaving_hides_them()
    {
        Fireplace linked = Host.Light(8f);
        // The light at 8 covers x from -2 to 18, and this one covers 30 to 50. The two circles
        // never meet, so this light is unlinked.
        Fireplace unlinked = Host.Light(40f);
        Host.Frame();

        LineRenderer ring = Ring(linked);
        Assert.True(ring.enabled && ring.loop);
        // With the light at 8 and a radius of 10, the first ring point lies at x = 18, to within
        // three decimal places.
        Assert.Equal(8f + Host.Radius, ring.GetPosition(0).x, 3);
        Assert.True(ring.startColor.g > ring.startColor.r);
        Assert.True(Shown(unlinked));
        Assert.True(Ring(unlinked).startColor.r > Ring(unlinked).startColor.g);

        _player.m_placeMode = false;
        Host.Frame();
        Assert.False(Shown(linked));
        Assert.False(Shown(unlinked));
    }

    [Fact]
    public void No_ring_with_the_setting_off_for_a_light_that_is_no_relay_or_farther_than_45_m()
    {
        Fireplace light = Host.Light(8f);
        Fireplace bonfire = Host.Light(12f, "bonfire");
        // The light at 50 m is beyond the 45 m limit from the player at the origin, so it gets no
        // ring.
        Fireplace far = Host.Light(50f);
        Host.Frame();
        Assert.True(Shown(light));
        Assert.False(Shown(bonfire));
        Assert.False(Shown(far));

        LinkedLightsPlugin.ShowLightCirclesEntry.Value = false;
        Host.Frame();
        Assert.False(Shown(light));
    }
}
