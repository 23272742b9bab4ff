/*
 * Adds a button to the open chest panel that switches that chest in or out of perimeter supply.
 * Opening a container records it and calls Refresh. Refresh shows the button only when the mod and
 * chest pulling are on, the button setting allows it and the container type is supported; closing
 * clears the record and hides the button. The button is made once by cloning the panel's take-all
 * button, then stripped and rewired to OnToggleClicked, which flips the exclusion through the
 * plugin and relabels the button. The open container and the button sit in static fields shared by
 * all these calls.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;

namespace LinkedLights
{
    internal static class ChestToggleUI
    {
        private const string ButtonName = "LinkedLights_PerimeterToggleBtn";
        /// <summary>
        /// Set on open and cleared on close; the click handler does nothing while it is null.
        /// </summary>
        private static Container _activeContainer;
        /// <summary>
        /// Created once and kept across openings; it is hidden rather than destroyed when not
        /// wanted.
        /// </summary>
        private static GameObject _buttonObj;

        private static readonly Color IncludedTextColor = new Color(0.62f, 0.96f, 0.48f, 1f);
        private static readonly Color ExcludedTextColor = new Color(0.95f, 0.52f, 0.48f, 1f);

        public static void OnContainerOpened(InventoryGui gui, Container container)
        {
            _activeContainer = container;
            Refresh(gui);
        }

        public static void OnContainerClosed()
        {
            _activeContainer = null;
            if (_buttonObj != null) _buttonObj.SetActive(false);
        }

        public static void Refresh(InventoryGui gui)
        {
            // The panel transform is required because the button is parented to it.
            if (gui == null || gui.m_container == null) return;

            bool shouldShow = LinkedLightsPlugin.IsEnabled
                              && LinkedLightsPlugin.PullFromChests
                              && LinkedLightsPlugin.ShowChestToggleButtonEntry.Value
                              && _activeContainer != null
                              && LinkedLightsPlugin.IsContainerTypeSupported(_activeContainer);

            if (!shouldShow)
            {
                if (_buttonObj != null) _buttonObj.SetActive(false);
                return;
            }

            EnsureButtonCreated(gui);
            // Stays null when the take-all button can't be found, and in that case nothing is
            // shown.
            if (_buttonObj == null) return;

            _buttonObj.SetActive(true);
            UpdateButtonLabel(LinkedLightsPlugin.IsContainerExcludedByToggle(_activeContainer));
        }

        private static void EnsureButtonCreated(InventoryGui gui)
        {
            if (_buttonObj != null) return;

            // A button already parented to the panel under this name is reused instead of being
            // cloned again.
            var existing = gui.m_container.Find(ButtonName);
            if (existing != null)
            {
                _buttonObj = existing.gameObject;
                return;
            }

            // Read by reflection with both public and non-public flags, so the lookup works
            // whatever access the field has.
            var takeAll = typeof(InventoryGui)
                .GetField("m_takeAllButton", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?.GetValue(gui) as Component;

            if (takeAll != null)
            {
                _buttonObj = UnityEngine.Object.Instantiate(takeAll.gameObject, gui.m_container);
                _buttonObj.name = ButtonName;

                var rect = _buttonObj.GetComponent<RectTransform>();
                if (rect != null)
                {
                    // Pins the button's top-right corner to the panel's top-right corner, 12 units
                    // in from the right and top edges, at a size of 138 by 30.
                    rect.anchorMin = new Vector2(1f, 1f);
                    rect.anchorMax = new Vector2(1f, 1f);
                    rect.pivot = new Vector2(1f, 1f);
                    rect.anchoredPosition = new Vector2(-12f, -12f);
                    rect.sizeDelta = new Vector2(138f, 30f);
                }

                // The gamepad and localization components copied from the take-all button are
                // removed, which leaves the label text to UpdateButtonLabel.
                var gamepad = _buttonObj.GetComponent("UIGamePad");
                if (gamepad != null) UnityEngine.Object.Destroy(gamepad);

                foreach (var c in _buttonObj.GetComponentsInChildren<Component>(true))
                {
                    if (c != null && c.GetType().Name == "Localize")
                        UnityEngine.Object.Destroy(c);
                }

                var button = _buttonObj.GetComponent("Button");
                if (button != null)
                {
                    var onClickProp = button.GetType().GetProperty("onClick");
                    var onClickType = onClickProp?.PropertyType;
                    if (onClickType != null)
                    {
                        // A new event instance replaces the cloned one, which drops any take-all
                        // listeners copied with it, and OnToggleClicked becomes its only listener.
                        var onClick = Activator.CreateInstance(onClickType);
                        var addListenerMethod = onClickType.GetMethod("AddListener", new[] { typeof(UnityAction) });
                        addListenerMethod?.Invoke(onClick, new object[] { new UnityAction(OnToggleClicked) });
                        onClickProp.SetValue(button, onClick);
                    }
                }
            }
        }

        private static void OnToggleClicked()
        {
            if (_activeContainer == null) return;
            // Example: an included chest reads false, so next is true, the chest becomes excluded
            // and the label changes to the red "Perimeter: OFF".
            bool next = !LinkedLightsPlugin.IsContainerExcludedByToggle(_activeContainer);
            LinkedLightsPlugin.SetContainerExcludedByToggle(_activeContainer, next);
            UpdateButtonLabel(next);
        }

        private static void UpdateButtonLabel(bool excluded)
        {
            if (_buttonObj == null) return;

            string label = excluded ? "Perimeter: OFF" : "Perimeter: ON";
            Color color = excluded ? ExcludedTextColor : IncludedTextColor;

            // Only the first matching text component in hierarchy order is changed, and any
            // property it lacks is skipped.
            foreach (var c in _buttonObj.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string typeName = c.GetType().Name;
                if (typeName != "TMP_Text" && typeName != "TextMeshProUGUI" && typeName != "Text") continue;

                var t = c.GetType();
                t.GetProperty("text")?.SetValue(c, label);
                t.GetProperty("color")?.SetValue(c, color);
                break;
            }
        }
    }
}
