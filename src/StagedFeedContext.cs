/*
 * Plain data record tying a player and a source chest to a staged item, its origin and two counts.
 */
using UnityEngine;

namespace LinkedLights
{
    internal sealed class StagedFeedContext
    {
        public Player Player;
        public Container SourceContainer;
        public ItemDrop.ItemData StagedItem;
        public Vector3 Origin;
        public int InitialPlayerCount;
        public int StagedCount;
    }
}
