// The start: does BepInEx's part and no more. It puts the plug-in on a GameObject, so that Awake
// binds the settings from BepInEx/config/com.pelvifen.linkedlights.cfg, applies the patches and
// logs the loaded line; then it destroys the plug-in, whose OnDestroy unpatches.
using LinkedLights;
using UnityEngine;

var host = new GameObject("BepInEx_Manager");
var plugin = host.AddComponent<LinkedLightsPlugin>();
Object.Destroy(plugin);
