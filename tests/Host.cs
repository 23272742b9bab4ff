// The host's side for the tests: boots the plug-in once, as BepInEx does, from a .cfg with user
// values, and builds small worlds of lights, stations, chests and items for each test.
using System.Collections.Generic;
using System.IO;
using LinkedLights;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every test shares this static state, the plug-in and the stub's static behaviour list and held
/// keys. That is why the assembly turns off parallel test runs.
/// </summary>
internal static class Host
{
    /// <summary>
    /// Matches LightBuildRadius in the written .cfg and the value Fresh restores. The ring test
    /// expects a ring point at a light's x plus this radius.
    /// </summary>
    public const float Radius = 10f;
    /// <summary>
    /// Null until Boot runs the first time. After that, every later Boot returns at once, so one
    /// plug-in instance serves the whole test run.
    /// </summary>
    public static LinkedLightsPlugin Plugin;
    private static readonly List<GameObject> s_made = new List<GameObject>();
    /// <summary>
    /// Item prefabs are cached per shared name and are not added to s_made, so they outlive Fresh.
    /// All stacks and requirements for one name refer to the same prefab object.
    /// </summary>
    private static readonly Dictionary<string, ItemDrop> s_prefabs = new Dictionary<string, ItemDrop>();

    public static void Boot()
    {
        if (Plugin != null)
            return;
        // The folder name includes the process id, so separate test processes do not write over
        // each other's config.
        string dir = Path.Combine(Path.GetTempPath(), "linkedlights-tests-" + System.Environment.ProcessId);
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // The config is written, and the working directory set to its parent folder, before the
        // plug-in component is added. In the stub, Awake runs inside AddComponent, so the file is
        // already in place then.
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", LinkedLightsPlugin.ModGuid + ".cfg"),
            "[2 - Perimeter]\nLightBuildRadius = 10\nAllowedLightPrefabs = piece_groundtorch, fire_pit\n");
        Directory.SetCurrentDirectory(dir);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<LinkedLightsPlugin>();
    }

    /// <summary>Destroys the last test's world, puts the settings back and makes the local player at the origin.</summary>
    public static Player Fresh()
    {
        Boot();
        // Every object from the previous test is destroyed. Objects the test already destroyed are
        // skipped by Destroy, and destroying an object takes its behaviours out of the per-frame
        // Update list.
        foreach (GameObject go in s_made)
            Object.Destroy(go);
        s_made.Clear();
        // Config entries are static and keep values between tests, so every setting a test changes
        // is put back here.
        LinkedLightsPlugin.ModEnabledEntry.Value = true;
        LinkedLightsPlugin.LightBuildRadiusEntry.Value = Radius;
        LinkedLightsPlugin.RequireLitEntry.Value = false;
        LinkedLightsPlugin.LinkOverlappingCirclesEntry.Value = true;
        LinkedLightsPlugin.PreventItemDespawnEntry.Value = true;
        LinkedLightsPlugin.ExtendWardsToPerimeterEntry.Value = true;
        LinkedLightsPlugin.AllowedLightPrefabsEntry.Value = "piece_groundtorch, fire_pit";
        LinkedLightsPlugin.PullFromPerimeterChestsEntry.Value = true;
        LinkedLightsPlugin.AllowFeedStationsEntry.Value = true;
        LinkedLightsPlugin.AllowShipsAndCartsEntry.Value = false;
        LinkedLightsPlugin.DisallowedItemsEntry.Value = "";
        LinkedLightsPlugin.ShowLightCirclesEntry.Value = true;
        LinkedLightsPlugin.ShowChestToggleButtonEntry.Value = true;
        // Held keys are static in the Input stub too, so a key left held by a fill or pull test is
        // released here.
        Input.SetKey(KeyCode.LeftShift, false);
        Input.SetKey(KeyCode.LeftAlt, false);
        var player = Make<Player>("Player", 0);
        // The ward test grants access by this id through GetPlayerID.
        player.m_playerID = 1;
        Player.m_localPlayer = player;
        // Runs one frame, which advances Time.frameCount and calls Update on each live, active
        // behaviour, before the test builds its world.
        Frame();
        return player;
    }

    public static void Frame() => PlayerLoop.RunFrame();

    /// <summary>
    /// Everything stands on the x axis, so a distance is just a difference of x values. For
    /// example, a light at 8 and a chest at 15 are 7 m apart.
    /// </summary>
    public static Vector3 At(float x) => new Vector3(x, 0f, 0f);

    public static T Make<T>(string name, float x) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.position = At(x);
        s_made.Add(go);
        return go.AddComponent<T>();
    }

    public static Fireplace Light(float x, string prefab = "piece_groundtorch")
    {
        // Light objects carry the "(Clone)" suffix of built pieces, while the allowed list holds
        // bare prefab names such as piece_groundtorch. A fuel of 1 keeps the light lit for the
        // RequireLit test.
        var fire = Make<Fireplace>(prefab + "(Clone)", x);
        fire.m_fuelItem = Prefab("$item_wood");
        fire.m_fuel = 1f;
        return fire;
    }

    public static CraftingStation Workbench(float x, float range = 5f)
    {
        var go = new GameObject("piece_workbench(Clone)");
        go.transform.position = At(x);
        s_made.Add(go);
        var station = go.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        // The default build range is 5 m, so the workbench's own circle spans x from -5 to 5.
        station.m_rangeBuild = range;
        return station;
    }

    /// <summary>A built chest with a network view, holding the given stacks.</summary>
    public static Container Chest(float x, params (string name, int count)[] items) => Chest(x, "piece_chest_wood", items);

    public static Container Chest(float x, string prefab, params (string name, int count)[] items)
    {
        var go = new GameObject(prefab + "(Clone)");
        go.transform.position = At(x);
        s_made.Add(go);
        go.AddComponent<Piece>();
        go.AddComponent<ZNetView>();
        var chest = go.AddComponent<Container>();
        foreach ((string name, int count) in items)
            chest.GetInventory().AddItem(Stack(name, count));
        return chest;
    }

    /// <summary>The item prefab for a shared name such as "$item_wood"; its prefab name is "Wood".</summary>
    public static ItemDrop Prefab(string name)
    {
        if (!s_prefabs.TryGetValue(name, out ItemDrop drop))
        {
            // Skips the "$item_" prefix and capitalises the next letter. For "$item_wood", index 6
            // is 'w' and the rest is "ood", giving "Wood". A name shorter than seven characters
            // would throw here.
            var go = new GameObject(char.ToUpper(name[6]) + name.Substring(7));
            drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            // The prefab's own object serves as its drop prefab.
            drop.m_itemData.m_dropPrefab = go;
            s_prefabs[name] = drop;
        }
        return drop;
    }

    public static ItemDrop.ItemData Stack(string name, int count)
    {
        ItemDrop.ItemData item = Prefab(name).m_itemData.Clone();
        // The stack count is set on the item Clone returns, so one prefab can yield stacks of any
        // size.
        item.m_stack = count;
        return item;
    }

    public static int Count(Humanoid who, string name) => who.GetInventory().CountItems(name);

    public static int Count(Container chest, string name) => chest.GetInventory().CountItems(name);

    public static Piece.Requirement Needs(string name, int amount) =>
        new Piece.Requirement { m_resItem = Prefab(name), m_amount = amount };
}
