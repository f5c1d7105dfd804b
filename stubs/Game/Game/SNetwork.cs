// Stand-in for the game's network layer (SNetwork): the players of the session (local, master, bots), their
// lookup ids, names and slots.
namespace SNetwork
{
    public class SNet_Player : Il2CppSystem.Object
    {
        public ulong Lookup;
        public string NickName = "";
        public bool IsBot;
        public int m_slot = -1;

        public bool IsLocal => ReferenceEquals(this, SNet.LocalPlayer);

        public int PlayerSlotIndex() => m_slot;
    }

    public sealed class SNet_Slot : Il2CppSystem.Object
    {
        public SNet_Player player;
    }

    public sealed class SNet_PlayerSlotManager : Il2CppSystem.Object
    {
        public SNet_Slot[] PlayerSlots = Enumerable.Range(0, 4).Select(_ => new SNet_Slot()).ToArray();

        public SNet_Player GetPlayerInSlot(int index) =>
            index >= 0 && index < PlayerSlots.Length ? PlayerSlots[index].player : null;
    }

    public static class SNet
    {
        public static SNet_Player LocalPlayer;
        public static SNet_Player Master;
        public static SNet_PlayerSlotManager Slots = new();
        public static List<SNet_Player> LobbyPlayers = new();

        public static bool IsMaster => LocalPlayer != null && ReferenceEquals(LocalPlayer, Master);
    }
}
