/*
 * Tests how lights extend a workbench's build range along a chain. Every test starts from
 * Host.Fresh, which leaves only the player standing. Covered: wards inside a linked group refuse
 * access to the whole group; drops near linked lights are kept from despawning; RequireLit;
 * overlap versus center linking; the allowed-prefab list; destroyed lights; and the mod switch
 * turning each feature off.
 */
using LinkedLights;
using UnityEngine;
using Xunit;

public class PerimeterTests
{
    private const string Workbench = "$piece_workbench";

    public PerimeterTests() => Host.Fresh();

    private static bool InRange(float x)
    {
        Host.Frame();
        // Runs a frame first, then asks the game's own build-range check about a workbench at
        // point x.
        return CraftingStation.HaveBuildStationInRange(Workbench, Host.At(x));
    }

    [Fact]
    public void A_chain_of_lights_carries_workbench_range_far_from_the_workbench()
    {
        Host.Workbench(0f);
        Host.Light(8f);
        Host.Light(26f);
        Host.Light(44f);

        // Workbench range [-5,5] meets light 8's circle [-2,18], which meets [16,36] around 26,
        // which meets [34,54] around 44. So 50 is in range and 60 is not. A forge query fails
        // because no forge was built.
        Assert.True(InRange(50f));
        Assert.False(InRange(60f));
        Assert.False(CraftingStation.HaveBuildStationInRange("$piece_forge", Host.At(50f)));
    }

    [Fact]
    public void A_foreign_ward_in_the_group_refuses_the_whole_group_with_flash_and_message()
    {
        Player player = Host.Fresh();
        Host.Workbench(0f);
        Host.Light(8f);
        Host.Light(26f);
        PrivateArea ward = Host.Make<PrivateArea>("guard_stone", 30f);
        // The ward at 30 m with radius 3 lies inside the circle of the light at 26, which spans 16
        // to 36, so it joins the linked group.
        ward.m_radius = 3f;
        Host.Frame();

        // Point 5 is inside the group, so access is refused. The flash and the message are
        // expected only when the third argument is true.
        Assert.False(PrivateArea.CheckAccess(Host.At(5f), 0f, false, false));
        Assert.Equal(0, ward.m_flashCount);
        Assert.Null(player.m_lastMessage);

        Assert.False(PrivateArea.CheckAccess(Host.At(5f), 0f, true, false));
        Assert.Equal(1, ward.m_flashCount);
        Assert.Equal("$msg_privatezone", player.m_lastMessage);

        // Outside every light's circle the ward's own radius alone decides.
        Assert.True(PrivateArea.CheckAccess(Host.At(-20f), 0f, true, false));

        // Once the player's id is on the ward's permitted list, the same check at 5 passes.
        ward.m_permitted.Add(player.GetPlayerID());
        Assert.True(PrivateArea.CheckAccess(Host.At(5f), 0f, true, false));

        ward.m_permitted.Clear();
        LinkedLightsPlugin.ExtendWardsToPerimeterEntry.Value = false;
        Assert.True(PrivateArea.CheckAccess(Host.At(5f), 0f, true, false));
    }

    [Fact]
    public void A_drop_near_a_workbench_linked_light_is_kept_and_others_despawn()
    {
        Host.Workbench(0f);
        Host.Light(8f);
        Host.Light(40f);
        Host.Frame();
        // The drop at 15 lies in the circle of the linked light at 8. The drop at 42 lies only in
        // the circle of the unlinked light at 40, which spans 30 to 50. The drop at -30 lies
        // outside every circle.
        ItemDrop kept = ItemDrop.DropItem(Host.Stack("$item_wood", 3), 3, Host.At(15f), Quaternion.identity);
        ItemDrop unlinked = ItemDrop.DropItem(Host.Stack("$item_wood", 3), 3, Host.At(42f), Quaternion.identity);
        ItemDrop far = ItemDrop.DropItem(Host.Stack("$item_wood", 3), 3, Host.At(-30f), Quaternion.identity);

        kept.TimedDestruction();
        unlinked.TimedDestruction();
        far.TimedDestruction();

        // Compares with == null, which the stub makes true for a destroyed object, so these
        // asserts check whether TimedDestruction destroyed the drop.
        Assert.True(kept != null);
        Assert.True(unlinked == null);
        Assert.True(far == null);

        LinkedLightsPlugin.PreventItemDespawnEntry.Value = false;
        kept.TimedDestruction();
        Assert.True(kept == null);
    }

    [Fact]
    public void An_unlit_fire_relays_only_while_RequireLit_is_off()
    {
        Host.Workbench(0f);
        // With fuel 0 the light is unlit, yet with RequireLit off it still carries range to 15.
        Host.Light(8f).m_fuel = 0f;
        Assert.True(InRange(15f));

        LinkedLightsPlugin.RequireLitEntry.Value = true;
        Assert.False(InRange(15f));
    }

    [Fact]
    public void Overlap_mode_links_touching_circles_and_center_mode_needs_a_center_inside()
    {
        Host.Workbench(0f, 10f);
        // The workbench circle [-10,10] and the light's circle [5,25] overlap, so 22 is reached.
        // In center mode the light's center at 15 is outside the workbench's 10 m, so the link
        // breaks.
        Host.Light(15f);
        Assert.True(InRange(22f));

        LinkedLightsPlugin.LinkOverlappingCirclesEntry.Value = false;
        Assert.False(InRange(22f));
    }

    [Fact]
    public void Only_allowed_light_prefabs_relay_and_a_blank_list_allows_every_fire()
    {
        Host.Workbench(0f);
        // bonfire is not on the allowed list from Fresh, so it carries no range. A list that is
        // only a space counts as blank and lets every fire relay.
        Host.Light(8f, "bonfire");
        Assert.False(InRange(15f));

        LinkedLightsPlugin.AllowedLightPrefabsEntry.Value = " ";
        Assert.True(InRange(15f));
    }

    [Fact]
    public void A_destroyed_light_no_longer_links()
    {
        Host.Workbench(0f);
        Fireplace light = Host.Light(8f);
        Assert.True(InRange(15f));

        // Destroy acts at once in the stub, so the next frame already sees the light as gone.
        Object.Destroy(light.gameObject);
        Assert.False(InRange(15f));
    }

    [Fact]
    public void The_mod_switch_turns_range_wards_and_drop_keeping_off()
    {
        Host.Workbench(0f);
        Host.Light(8f);
        // The ward at 12 with radius 1 lies inside the circle of the light at 8. With the mod on
        // it would extend to point 5.
        Host.Make<PrivateArea>("guard_stone", 12f).m_radius = 1f;
        ItemDrop drop = ItemDrop.DropItem(Host.Stack("$item_wood", 1), 1, Host.At(15f), Quaternion.identity);

        LinkedLightsPlugin.ModEnabledEntry.Value = false;
        Assert.False(InRange(15f));
        // With the mod off the ward covers only 11 to 13, so point 5 is open.
        Assert.True(PrivateArea.CheckAccess(Host.At(5f), 0f, false, false));
        drop.TimedDestruction();
        Assert.True(drop == null);
    }
}
