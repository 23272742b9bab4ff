/*
 * Tests stations fed straight from chests inside the perimeter. The stations are a smelter (fuel
 * and ore), a fire, a cooking station and a ballista. Every test starts with a workbench at the
 * origin and a light at 8 m, so a chest at 15 m is linked. The tests cover holding LeftShift to
 * fill a station, sending a refused item back to its source chest, using the player's own items
 * first, and four cases where nothing is pulled: the feed setting off, pulling off, LeftAlt held,
 * or the item disallowed.
 */
using System.Collections.Generic;
using LinkedLights;
using UnityEngine;
using Xunit;

public class FeedTests
{
    private const string Coal = "$item_coal";
    private readonly Player _player;

    public FeedTests()
    {
        _player = Host.Fresh();
        Host.Workbench(0f);
        Host.Light(8f);
    }

    private static Smelter Smelter()
    {
        // At 5 m the smelter lies inside the workbench-and-light group, as do all the other
        // stations in these tests.
        Smelter smelter = Host.Make<Smelter>("smelter", 5f);
        smelter.m_fuelItem = Host.Prefab(Coal);
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Host.Prefab("$item_copperore") });
        return smelter;
    }

    private bool AddFuel(Smelter smelter)
    {
        Host.Frame();
        return smelter.OnAddFuel(null, _player, null);
    }

    [Fact]
    public void Each_kind_of_station_takes_what_it_needs_from_a_perimeter_chest()
    {
        Container chest = Host.Chest(15f, (Coal, 5), ("$item_copperore", 5), ("$item_wood", 5), ("$item_rawmeat", 5), ("$item_bolt", 5));
        Smelter smelter = Smelter();
        Fireplace fire = Host.Light(3f);
        CookingStation grill = Host.Make<CookingStation>("cooking_station", 4f);
        grill.m_conversion.Add(new CookingStation.ItemConversion { m_from = Host.Prefab("$item_rawmeat") });
        Turret ballista = Host.Make<Turret>("piece_turret", 6f);
        ballista.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = Host.Prefab("$item_bolt") });
        Host.Frame();

        Assert.True(smelter.OnAddFuel(null, _player, null));
        Assert.True(smelter.OnAddOre(null, _player, null));
        Assert.True(fire.Interact(_player, false, false));
        Assert.True(grill.Interact(_player, false, false));
        Assert.True(ballista.Interact(_player, false, false));

        // Each call moves one unit. The smelter gains 1 fuel, the fire goes from 1 to 2, and every
        // stack in the chest drops from 5 to 4 while the player's inventory stays empty.
        Assert.Equal(1, smelter.m_fuel);
        Assert.Equal(new List<string> { "$item_copperore" }, smelter.m_queue);
        Assert.Equal(2f, fire.m_fuel);
        Assert.Equal("$item_rawmeat", grill.m_slots[0]);
        Assert.Equal(1, ballista.m_ammo);
        foreach (string item in new[] { Coal, "$item_copperore", "$item_wood", "$item_rawmeat", "$item_bolt" })
        {
            Assert.Equal(4, Host.Count(chest, item));
            Assert.Equal(0, Host.Count(_player, item));
        }
    }

    [Fact]
    public void Holding_the_fill_key_fills_until_full_and_the_rest_stays_in_the_chest()
    {
        Container chest = Host.Chest(15f, (Coal, 25));
        Smelter smelter = Smelter();
        Input.SetKey(KeyCode.LeftShift, true);

        // The call runs with LeftShift held.
        Assert.True(AddFuel(smelter));

        // The smelter takes 10 of the 25 coal, and the other 15 stay in the chest rather than
        // landing in the player's inventory.
        Assert.Equal(10, smelter.m_fuel);
        Assert.Equal(15, Host.Count(chest, Coal));
        Assert.Equal(0, Host.Count(_player, Coal));
    }

    [Fact]
    public void A_refused_item_goes_back_to_the_chest_it_came_from()
    {
        // An empty chest sits at 2 m, nearer than the source chest at 15 m. This checks that the
        // refused coal goes back to the chest it came from and not to the closest one.
        Container empty = Host.Chest(2f);
        Container source = Host.Chest(15f, (Coal, 5));
        Smelter smelter = Smelter();
        // A full smelter refuses the coal, so the pulled unit has to be returned.
        smelter.m_fuel = smelter.m_maxFuel;

        Assert.False(AddFuel(smelter));

        Assert.Equal(5, Host.Count(source, Coal));
        Assert.Empty(empty.GetInventory().GetAllItems());
        Assert.Equal(0, Host.Count(_player, Coal));
    }

    [Fact]
    public void The_players_own_items_go_first()
    {
        Container chest = Host.Chest(15f, (Coal, 5));
        // The player carries one coal of their own. Afterwards the player has 0 and the chest
        // still has 5, so the player's coal was used and the chest was left untouched.
        _player.GetInventory().AddItem(Host.Stack(Coal, 1));
        Smelter smelter = Smelter();

        Assert.True(AddFuel(smelter));
        Assert.Equal(0, Host.Count(_player, Coal));
        Assert.Equal(5, Host.Count(chest, Coal));
    }

    [Fact]
    public void Nothing_is_staged_when_feeding_pulling_or_the_item_is_off()
    {
        Container chest = Host.Chest(15f, (Coal, 5));
        Smelter smelter = Smelter();

        LinkedLightsPlugin.AllowFeedStationsEntry.Value = false;
        Assert.False(AddFuel(smelter));
        LinkedLightsPlugin.AllowFeedStationsEntry.Value = true;

        LinkedLightsPlugin.PullFromPerimeterChestsEntry.Value = false;
        Assert.False(AddFuel(smelter));
        LinkedLightsPlugin.PullFromPerimeterChestsEntry.Value = true;

        // Holding LeftAlt is expected to stop pulling from chests for that call.
        Input.SetKey(KeyCode.LeftAlt, true);
        Assert.False(AddFuel(smelter));
        Input.SetKey(KeyCode.LeftAlt, false);

        // The disallowed list names items by prefab name, and Host.Prefab gives "$item_coal" the
        // prefab name "Coal".
        LinkedLightsPlugin.DisallowedItemsEntry.Value = "Coal";
        Assert.False(AddFuel(smelter));

        // Across all four refused attempts the chest keeps all 5 coal and the smelter stays at 0
        // fuel.
        Assert.Equal(5, Host.Count(chest, Coal));
        Assert.Equal(0, smelter.m_fuel);
    }
}
