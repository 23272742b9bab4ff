/*
 * Stand-in for the game's screens (global namespace): the inventory screen with its chest panel,
 * take-all button and requirement rows, and the build HUD with its requirement slots. Each row
 * shows "have/need" from the player's own inventory in a child text named "res_amount". Nothing is
 * drawn. Patched methods keep the parameter names the plug-in binds to and are never inlined.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public RectTransform m_container;
    private Button m_takeAllButton;
    public Container m_currentContainer;

    private void Awake()
    {
        m_container = (RectTransform)new GameObject("Container", typeof(RectTransform)).transform;
        m_container.SetParent(transform);
        var takeAll = new GameObject("TakeAll", typeof(RectTransform));
        takeAll.transform.SetParent(m_container);
        m_takeAllButton = takeAll.AddComponent<Button>();
        m_takeAllButton.onClick.AddListener(TakeAll);
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(takeAll.transform);
        label.AddComponent<Text>().text = "Take all";
    }

    /// <summary>Moves the open chest's items into the local player's inventory while they fit.</summary>
    private void TakeAll()
    {
        Inventory chest = m_currentContainer.GetInventory();
        foreach (ItemDrop.ItemData item in chest.GetAllItems().ToArray())
            if (Player.m_localPlayer.GetInventory().AddItem(item.Clone()))
                chest.RemoveItem(item, item.m_stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    /// <summary>Writes what the player carries against what the requirement needs into the row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        int need = req.GetAmount(quality) * craftMultiplier;
        int have = player.GetInventory().CountItems(name);
        Text amount = elementRoot.Find("res_amount").GetComponent<Text>();
        amount.text = $"{have}/{need}";
        amount.color = have >= need ? Color.white : Color.red;
        return true;
    }
}

public class Hud : MonoBehaviour
{
    public GameObject[] m_requirementItems = new GameObject[5];

    private void Awake()
    {
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            m_requirementItems[i] = new GameObject("res" + i, typeof(RectTransform));
            m_requirementItems[i].transform.SetParent(transform);
            var amount = new GameObject("res_amount", typeof(RectTransform));
            amount.transform.SetParent(m_requirementItems[i].transform);
            amount.AddComponent<Text>();
        }
    }

    /// <summary>Fills one slot per resource that costs something, from the local player's inventory, and hides the rest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        int slot = 0;
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_amount <= 0 || slot >= m_requirementItems.Length)
                continue;
            GameObject row = m_requirementItems[slot++];
            row.SetActive(true);
            int have = Player.m_localPlayer.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            Text amount = row.transform.Find("res_amount").GetComponent<Text>();
            amount.text = $"{have}/{req.m_amount}";
            amount.color = have >= req.m_amount ? Color.white : Color.red;
        }
        for (; slot < m_requirementItems.Length; slot++)
            m_requirementItems[slot].SetActive(false);
    }
}
