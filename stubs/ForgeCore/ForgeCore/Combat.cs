// Stand-in for ForgeCore's combat events (Combat): the local player's bullet hits on enemies, predicted before
// the game applies the damage, corrected when the applied damage differs, and settled after it.
using Player;

namespace ForgeCore;

/// <summary>A hit as predicted: whether it kills, whether the damage is known, the damage, the enemy type
/// (0 when unknown).</summary>
public readonly record struct OwnHit(bool Kill, bool Confirmable, float Damage, uint EnemyType);

/// <summary>What the applied hit changed against the prediction.</summary>
public readonly record struct OwnHitChange(float DamageDelta, int KillDelta, bool ShowKill, bool ShowHit, uint EnemyType);

public static class Combat
{
    private static event Action<OwnHit>? Predicted;
    private static event Action<OwnHitChange>? Corrected;
    private static event Action<OwnHit, bool, float>? Settled;
    private static bool _hooked;

    public static event Action<OwnHit> OwnHitPredicted
    {
        add { Hook(); Predicted += value; }
        remove => Predicted -= value;
    }

    public static event Action<OwnHitChange> OwnHitCorrected
    {
        add { Hook(); Corrected += value; }
        remove => Corrected -= value;
    }

    /// <summary>The hit as predicted, whether it killed, and the damage applied.</summary>
    public static event Action<OwnHit, bool, float> OwnHitSettled
    {
        add { Hook(); Settled += value; }
        remove => Settled -= value;
    }

    private readonly record struct Before(OwnHit Hit, float Health);

    private static void Hook()
    {
        if (_hooked) return;
        // The game sends a hit before it applies it: the hit-sent handlers of the same call run first.
        GameHooks.EnemyHitSent.Before(static _ => { });
        GameHooks.EnemyDamageReceived.Around<Before?>(Predict, Settle);
        _hooked = true;
    }

    // The hooked call is the enemy damage base's own, so the target is always one.
    private static Before? Predict((object Target, PlayerAgent? Sender, float Damage) call)
    {
        if (call.Sender?.Owner is not { IsLocal: true }) return null;
        var enemy = (Dam_EnemyDamageBase)call.Target;
        var health = enemy.Health;
        var hit = new OwnHit(health > 0 && call.Damage >= health, true, Math.Min(call.Damage, health), enemy.EnemyTypeId);
        Predicted?.Invoke(hit);
        return new Before(hit, health);
    }

    private static void Settle((object Target, PlayerAgent? Sender, float Damage) call, Before? before, bool ran)
    {
        if (before is not { } was) return;
        var hit = was.Hit;
        var health = ((Dam_EnemyDamageBase)call.Target).Health;
        var dealt = ran ? Math.Max(0f, was.Health - health) : 0f;
        var killed = ran && was.Health > 0 && health <= 0;
        if (dealt != hit.Damage || killed != hit.Kill)
        {
            Corrected?.Invoke(new OwnHitChange(dealt - hit.Damage, (killed ? 1 : 0) - (hit.Kill ? 1 : 0),
                killed && !hit.Kill, dealt > 0 && hit.Damage <= 0, hit.EnemyType));
        }
        Settled?.Invoke(hit, killed, dealt);
    }
}
