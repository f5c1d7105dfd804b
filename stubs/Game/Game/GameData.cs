// Stand-in for the game's data blocks (GameData): GameDataBlockBase<T> with its per-type table, items
// (ItemDataBlock) and sight parts (GearSightPartDataBlock).
using Player;

namespace GameData
{
    public class GameDataBlockBase<T> : Il2CppSystem.Object
        where T : GameDataBlockBase<T>
    {
        private static readonly Dictionary<uint, T> Blocks = new();

        public uint persistentID;

        public static T GetBlock(uint id) => Blocks.GetValueOrDefault(id);

        public static void AddBlock(T block) => Blocks[block.persistentID] = block;
    }

    public sealed class ItemDataBlock : GameDataBlockBase<ItemDataBlock>
    {
        public string publicName = "";
        public InventorySlot inventorySlot;
        public int ClipSize;
    }

    public sealed class SightProperties : Il2CppSystem.Object
    {
        public int GearFovZoom;
        public int WorldFovZoom;
    }

    public sealed class GearSightPartDataBlock : GameDataBlockBase<GearSightPartDataBlock>
    {
        public SightProperties SightProperties = new();
    }
}
