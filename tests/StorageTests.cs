/*
 * Tests that build and craft checks add wood from chests near linked lights to the player's own
 * wood. The constructor puts a workbench at x=0 and a light at x=8. Each test then places chests
 * along x. Each requirement check runs after Host.Frame(), which follows any change to chests or
 * settings. Consuming resources takes the player's items before any chest's.
 */
using LinkedLights;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StorageTests
{
    private const string Wood = "$item_wood";
    private readonly Player _player;

    public StorageTests()
    {
        _player = Host.Fresh();
        Host.Workbench(0f);
        Host.Light(8f);
    }

    /// <summary>
    /// Builds a wall at x=0 that needs only the given amount of wood. It sets no crafting station,
    /// so the wood alone decides the result.
    /// </summary>
    private static Piece PieceNeeding(int wood)
    {
        Piece piece = Host.Make<Piece>("piece_wall", 0f);
        piece.m_resources = new[] { Host.Needs(Wood, wood) };
        return piece;
    }

    /// <summary>
    /// Advances a frame after the caller's setup, then asks whether the player could build a piece
    /// needing that much wood.
    /// </summary>
    private bool CanBuild(int wood)
    {
        Host.Frame();
        return _player.HaveRequirements(PieceNeeding(wood), Player.RequirementMode.CanBuild);
    }

    [Fact]
    public void Building_takes_the_players_wood_then_the_deficit_from_a_perimeter_chest()
    {
        _player.GetInventory().AddItem(Host.Stack(Wood, 4));
        Container chest = Host.Chest(15f, (Wood, 10));
        Piece piece = PieceNeeding(10);
        Host.Frame();

        // The player's 4 plus the chest's 10 make 14, which covers the 10 needed. Only the plain
        // false, 1, 1 form of HaveRequirementItems is expected to pass. The forms with the flag
        // set or a last argument of 2 must fail.
        Assert.True(_player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        Assert.True(_player.HaveRequirementItems(piece, false, 1, 1));
        Assert.False(_player.HaveRequirementItems(piece, true, 1, 1));
        Assert.False(_player.HaveRequirementItems(piece, false, 1, 2));
        // The test expects a forge required at x=100 to block the build. Switching back to a
        // workbench at x=0 makes it buildable again.
        piece.m_craftingStation = Host.Make<CraftingStation>("forge", 100f);
        piece.m_craftingStation.m_name = "$piece_forge";
        Assert.False(_player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        piece.m_craftingStation = Host.Workbench(0f);
        Assert.True(_player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        // The player's 4 go first and the chest gives the missing 6. That leaves the chest with 10
        // - 6 = 4, too few for another wall.
        _player.ConsumeResources(piece.m_resources, 1, -1, 1);

        Assert.Equal(0, Host.Count(_player, Wood));
        Assert.Equal(4, Host.Count(chest, Wood));
        Assert.False(_player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
    }

    [Fact]
    public void Craft_panel_and_build_hud_show_the_combined_count_in_gold_when_chests_make_up_the_rest()
    {
        // The player has 3 and the chest 5, so 8 in total.
        _player.GetInventory().AddItem(Host.Stack(Wood, 3));
        Host.Chest(15f, (Wood, 5));
        Host.Frame();
        // SetupRequirement finds its text by the child name "res_amount", so the row needs a child
        // with that exact name.
        var row = new GameObject("row");
        new GameObject("res_amount").transform.SetParent(row.transform);
        Text text = row.transform.Find("res_amount").gameObject.AddComponent<Text>();

        // Needing 6, the player's own 3 fall short, but 8 covers it. The count shows "8/6" in
        // gold, with green at 0.86 and full alpha.
        InventoryGui.SetupRequirement(row.transform, Host.Needs(Wood, 6), _player, true, 1, 1);
        Assert.Equal("8/6", text.text);
        Assert.Equal(1f, text.color.a);
        Assert.Equal(0.86f, text.color.g);

        // Needing 2, the player's own 3 are enough, so the colour stays white.
        InventoryGui.SetupRequirement(row.transform, Host.Needs(Wood, 2), _player, true, 1, 1);
        Assert.Equal("8/2", text.text);
        Assert.Equal(Color.white.g, text.color.g);

        Hud hud = Host.Make<Hud>("hud", 0f);
        Piece piece = PieceNeeding(6);
        // The test expects slot 0 to show wood. So the stone entry with amount 0 takes no slot.
        piece.m_resources = new[] { Host.Needs("$item_stone", 0), Host.Needs(Wood, 6) };
        hud.SetupPieceInfo(piece);
        Text slot = hud.m_requirementItems[0].transform.Find("res_amount").GetComponent<Text>();
        Assert.Equal("8/6", slot.text);
        Assert.Equal(0.86f, slot.color.g);
    }

    [Fact]
    public void Only_built_free_allowed_chests_inside_a_node_circle_count()
    {
        // Each exclusion below is undone before the next one, so every failing check has a single
        // cause.
        Container chest = Host.Chest(15f, (Wood, 5));
        Assert.True(CanBuild(5));

        chest.m_inUse = true;
        Assert.False(CanBuild(5));
        chest.m_inUse = false;

        // Turning on the container's exclusion toggle must remove its wood from the count.
        LinkedLightsPlugin.SetContainerExcludedByToggle(chest, true);
        Assert.False(CanBuild(5));
        LinkedLightsPlugin.SetContainerExcludedByToggle(chest, false);

        // The setting value "wood" must block the "$item_wood" item. Clearing it restores the
        // default before the guard-stone check.
        LinkedLightsPlugin.DisallowedItemsEntry.Value = "wood";
        Assert.False(CanBuild(5));
        LinkedLightsPlugin.DisallowedItemsEntry.Value = "";

        // A guard stone on the chest's spot with radius 2 covers the chest, so the chest must stop
        // counting.
        Host.Make<PrivateArea>("guard_stone", 15f).m_radius = 2f;
        Assert.False(CanBuild(5));
    }

    [Fact]
    public void Private_chests_are_never_used_and_cart_chests_only_with_AllowShipsAndCarts()
    {
        Host.Chest(15f, "piece_chest_private", (Wood, 5));
        Assert.False(CanBuild(5));

        // A crate parented to a cart at x=15 holds 5 wood. It must count only once
        // AllowShipsAndCarts is on.
        Vagon cart = Host.Make<Vagon>("Cart", 15f);
        Container crate = Host.Make<Container>("CargoCrate", 15f);
        crate.transform.SetParent(cart.transform);
        crate.GetInventory().AddItem(Host.Stack(Wood, 5));
        Assert.False(CanBuild(5));

        LinkedLightsPlugin.AllowShipsAndCartsEntry.Value = true;
        Assert.True(CanBuild(5));
    }

    [Fact]
    public void A_chest_outside_every_node_circle_does_not_count()
    {
        // Lights at 8 and 28 link, but the chest beside their meeting point lies in neither circle.
        Host.Light(28f);
        // The chest is made at x=18 and then shifted 5 along z, off the line between the two
        // lights.
        Host.Chest(18f, (Wood, 5)).transform.position = new Vector3(18f, 0f, 5f);
        Assert.False(CanBuild(5));
    }

    [Fact]
    public void The_pull_key_and_the_pull_setting_turn_chest_use_off()
    {
        Host.Chest(15f, (Wood, 5));

        // Holding LeftAlt blocks chest use for that check. The key is released before the next
        // step, so the second failure comes from the setting alone.
        Input.SetKey(KeyCode.LeftAlt, true);
        Assert.False(CanBuild(5));
        Input.SetKey(KeyCode.LeftAlt, false);

        LinkedLightsPlugin.PullFromPerimeterChestsEntry.Value = false;
        Assert.False(CanBuild(5));
    }

    [Fact]
    public void The_nearest_chest_gives_first()
    {
        // Both chests hold 5. The near one sits at x=3 and the far one at x=15.
        Container far = Host.Chest(15f, (Wood, 5));
        Container near = Host.Chest(3f, (Wood, 5));
        Host.Frame();

        // The player has no wood. Needing 7, the near chest gives all 5 and the far one the last
        // 2, which leaves 3.
        _player.ConsumeResources(new[] { Host.Needs(Wood, 7) }, 1, -1, 1);

        Assert.Equal(0, Host.Count(near, Wood));
        Assert.Equal(3, Host.Count(far, Wood));
    }
}
