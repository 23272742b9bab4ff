/*
 * One node of the perimeter graph: a crafting station or a valid light, with its position, its
 * circle's radius and the id of the linked group it belongs to. PerimeterGraphCache copies, edits
 * and stores these back, so it is a plain struct.
 */
using UnityEngine;

namespace LinkedLights
{
    internal struct PerimeterNode
    {
        public Vector3 Position;
        public float Radius;
        /// <summary>The station's m_name token, or null for a light.</summary>
        public string StationName;
        /// <summary>The light this node stands for, or null for a station.</summary>
        public Fireplace Light;
        /// <summary>Root index of the node's linked group; equal ids mean the same group.</summary>
        public int ComponentId;
    }
}
