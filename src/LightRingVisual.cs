/*
 * Draws the build perimeter ring around a light while the player places pieces. The ring is a
 * looped LineRenderer on a child object of the light, made the first time the ring is shown and
 * kept afterwards: green-gold when the light's group holds a crafting station, dim red-gray when
 * it does not, and disabled while hidden.
 */
using UnityEngine;

namespace LinkedLights
{
    internal static class LightRingVisual
    {
        private const string RingName = "LinkedLights_Ring";
        private const int Segments = 64;

        private static readonly Color ConnectedColor = new Color(0.75f, 0.9f, 0.3f, 0.9f);
        private static readonly Color UnlinkedColor = new Color(0.55f, 0.4f, 0.4f, 0.5f);

        public static void SetVisible(Fireplace fire, bool visible, float radius, bool connected)
        {
            if (fire == null)
                return;

            Transform ring = fire.transform.Find(RingName);
            if (ring == null)
            {
                // A light that never showed its ring gets none made just to hide it.
                if (!visible)
                    return;
                var ringObj = new GameObject(RingName);
                ringObj.transform.SetParent(fire.transform);
                var added = ringObj.AddComponent<LineRenderer>();
                added.loop = true;
                added.widthMultiplier = 0.1f;
                added.positionCount = Segments;
                ring = ringObj.transform;
            }

            var line = ring.GetComponent<LineRenderer>();
            line.enabled = visible;
            if (!visible)
                return;

            Color color = connected ? ConnectedColor : UnlinkedColor;
            line.startColor = color;
            line.endColor = color;
            Vector3 center = fire.transform.position;
            for (int i = 0; i < Segments; i++)
            {
                float angle = 2f * Mathf.PI * i / Segments;
                line.SetPosition(i, center + new Vector3(Mathf.Cos(angle) * radius, 0.1f, Mathf.Sin(angle) * radius));
            }
        }
    }
}
