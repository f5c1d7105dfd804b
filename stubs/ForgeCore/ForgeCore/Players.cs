// Stand-in for ForgeCore's player helpers (Players, PlayerMotion, Level, InputLease, Gear.ItemOf): read from the
// stand-in game's player manager, locomotion states, input and items.
using Gear;
using Player;
using UnityEngine;

namespace ForgeCore;

/// <summary>What a player's body is doing.</summary>
public enum PlayerMotion
{
    None,
    OnFoot,
    Running,
    CrouchIdle,
    Jumping,
    Falling,
    ClimbIdle,
    Downed,
    Other,
}

public static class Players
{
    /// <summary>Whether the game's player list can be read now.</summary>
    public static bool Readable => PlayerManager.PlayerAgentsInLevel != null;

    public static int Count => PlayerManager.PlayerAgentsInLevel.Count;

    public static PlayerAgent? At(int index) => PlayerManager.PlayerAgentsInLevel[index];

    /// <summary>The local player's agent, or null.</summary>
    public static PlayerAgent? Local => PlayerManager.GetLocalPlayerAgent();

    /// <summary>The player's locomotion, from the game's current locomotion state.</summary>
    public static PlayerMotion Motion(PlayerAgent agent)
    {
        var state = agent == null || agent.WasCollected ? null : agent.Locomotion?.m_currentState;
        return state?.GetType().Name switch
        {
            null => PlayerMotion.None,
            "PLOC_Stand" => PlayerMotion.OnFoot,
            "PLOC_Run" => PlayerMotion.Running,
            "PLOC_Crouch" => PlayerMotion.CrouchIdle,
            "PLOC_Jump" => PlayerMotion.Jumping,
            "PLOC_Fall" => PlayerMotion.Falling,
            "PLOC_ClimbLadder" => PlayerMotion.ClimbIdle,
            "PLOC_Downed" => PlayerMotion.Downed,
            _ => PlayerMotion.Other,
        };
    }
}

public static class Level
{
    /// <summary>The agent in the level of the player with this lookup, or null.</summary>
    public static PlayerAgent? PlayerByLookup(ulong lookup)
    {
        for (var i = 0; Players.Readable && i < Players.Count; i++)
        {
            var agent = Players.At(i);
            if (agent != null && agent.Owner != null && agent.Owner.Lookup == lookup) return agent;
        }
        return null;
    }
}

/// <summary>The game's input actions a mod can read.</summary>
public enum InputAction
{
    Aim,
}

public static class InputLease
{
    /// <summary>Whether the game's input for <paramref name="action"/> is held.</summary>
    public static bool Down(InputAction action) => action == InputAction.Aim && Input.GetMouseButton(1);
}

public static class Gear
{
    /// <summary>The item whose gear parts <paramref name="holder"/> holds, or null.</summary>
    public static ItemEquippable? ItemOf(GearPartHolder holder)
    {
        if (holder == null) return null;
        foreach (var item in UnityEngine.Object.FindObjectsOfType<ItemEquippable>())
            if (item != null && item.GearPartHolder == holder) return item;
        return null;
    }
}
