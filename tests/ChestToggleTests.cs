/*
 * Tests the perimeter toggle button on InventoryGui's container panel. Each test starts from a
 * fresh world with a workbench at the origin and a light at 8 m, so a chest at 15 m lies inside
 * the linked perimeter. The first test clicks the button twice and checks the label and whether a
 * wall can be built from the chest's wood after each click. The second test expects no button for
 * a private chest, and a hidden button once the setting is off.
 */
using LinkedLights;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ChestToggleTests
{
    private readonly Player _player;
    private readonly InventoryGui _gui;

    public ChestToggleTests()
    {
        _player = Host.Fresh();
        Host.Workbench(0f);
        Host.Light(8f);
        _gui = Host.Make<InventoryGui>("InventoryGui", 0f);
    }

    /// <summary>
    /// Gives null when the container panel has no child of that name, which is how the second test
    /// sees that no button was made.
    /// </summary>
    private GameObject Toggle() => _gui.m_container.Find("LinkedLights_PerimeterToggleBtn")?.gameObject;

    private bool CanBuildFromChests()
    {
        // One frame runs before the check, as in the other test helpers.
        Host.Frame();
        Piece piece = Host.Make<Piece>("piece_wall", 0f);
        piece.m_resources = new[] { Host.Needs("$item_wood", 5) };
        return _player.HaveRequirements(piece, Player.RequirementMode.CanBuild);
    }

    [Fact]
    public void The_button_switches_the_open_chest_out_of_the_perimeter_and_back()
    {
        Container chest = Host.Chest(15f, ("$item_wood", 5));
        _gui.Show(chest, 1);
        GameObject button = Toggle();
        Text label = button.GetComponentsInChildren<Text>(true)[0];
        Assert.True(button.activeSelf);
        Assert.Equal("Perimeter: ON", label.text);

        button.GetComponent<Button>().onClick.Invoke();
        Assert.Equal("Perimeter: OFF", label.text);
        // The player still holds no wood after the click, so a build that passes can only be using
        // the chest's five wood.
        Assert.Equal(0, Host.Count(_player, "$item_wood"));
        Assert.False(CanBuildFromChests());

        button.GetComponent<Button>().onClick.Invoke();
        Assert.Equal("Perimeter: ON", label.text);
        Assert.True(CanBuildFromChests());

        _gui.Hide();
        Assert.False(button.activeSelf);
    }

    [Fact]
    public void An_unsupported_chest_or_the_setting_off_shows_no_button()
    {
        _gui.Show(Host.Chest(15f, "piece_chest_private"), 1);
        Assert.Null(Toggle());

        Container chest = Host.Chest(15f);
        _gui.Show(chest, 1);
        Assert.True(Toggle().activeSelf);

        // The same chest is shown again with the setting off, so the button object exists from the
        // earlier Show and only its active flag is checked.
        LinkedLightsPlugin.ShowChestToggleButtonEntry.Value = false;
        _gui.Show(chest, 1);
        Assert.False(Toggle().activeSelf);
    }
}
