// Stand-in for the game's lobby menu (CellMenu): the loadout page and its player bars, each with its player
// and the figure it shows. UpdatePlayer is a real, non-inlined method the plug-in patches.
using System.Runtime.CompilerServices;
using SNetwork;
using UnityEngine;

namespace CellMenu
{
    public class CM_PlayerLobbyBar : MonoBehaviour
    {
        public SNet_Player m_player;
        public bool m_playerModelSpawned;
        public GameObject m_playerModel;

        /// <summary>The game rebuilds the bar for its player: the figure is shown for a player, hidden without.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePlayer(SNet_Player player)
        {
            m_player = player;
            m_playerModelSpawned = player != null && m_playerModel != null;
            if (m_playerModel != null) m_playerModel.SetActive(player != null);
        }
    }

    public class CM_PageLoadout : MonoBehaviour
    {
        public static CM_PageLoadout Current;

        public CM_PlayerLobbyBar[] m_playerLobbyBars = Array.Empty<CM_PlayerLobbyBar>();
    }
}
