// Stand-in for ForgeCore's game events (GameEvents): the game state and the local player's downed state,
// watched every frame, and the checkpoint reload, hooked on the game's method when first subscribed.
using Player;

namespace ForgeCore;

public static class GameEvents
{
    private static event Action? Down, State, Ended, Reloaded;
    private static eGameStateName? _state;
    private static bool _wasDown, _watching, _hooked;

    /// <summary>The local player went down.</summary>
    public static event Action LocalPlayerDown
    {
        add { Watch(); Down += value; }
        remove => Down -= value;
    }

    /// <summary>GameStateManager.CurrentStateName changed.</summary>
    public static event Action StateChanged
    {
        add { Watch(); State += value; }
        remove => State -= value;
    }

    /// <summary>The game left the level (InLevel to any other state).</summary>
    public static event Action LevelEnded
    {
        add { Watch(); Ended += value; }
        remove => Ended -= value;
    }

    /// <summary>The level went back to its last checkpoint.</summary>
    public static event Action CheckpointReloaded
    {
        add
        {
            if (!_hooked)
            {
                GameHooks.CheckpointReloaded.After((_, ran) => { if (ran) Reloaded?.Invoke(); });
                _hooked = true;
            }
            Reloaded += value;
        }
        remove => Reloaded -= value;
    }

    private static void Watch()
    {
        if (_watching) return;
        _watching = true;
        _state = GameStateManager.CurrentStateName;
        _wasDown = IsDown();
        Frame.Internal(Poll);
    }

    private static bool IsDown() => Players.Local is { } local && Players.Motion(local) == PlayerMotion.Downed;

    private static void Poll()
    {
        var now = GameStateManager.CurrentStateName;
        if (now != _state)
        {
            var was = _state;
            _state = now;
            State?.Invoke();
            if (was == eGameStateName.InLevel) Ended?.Invoke();
        }
        var down = IsDown();
        if (down && !_wasDown) Down?.Invoke();
        _wasDown = down;
    }
}
