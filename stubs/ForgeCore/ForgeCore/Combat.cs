// Stand-in for ForgeCore's combat events (Combat): the local player's bullet hits on enemies, predicted before
// the game applies the damage, corrected when the applied damage differs, and settled after it.
using HarmonyLib;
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

    private static Before? Predict((object Target, PlayerAgent? Sender, float Damage) call)
    {
        if (call.Sender?.Owner is not { IsLocal: true }) return null;
        var known = call.Target is Dam_SyncedDamageBase;
        var health = known ? ((Dam_SyncedDamageBase)call.Target).Health : 0f;
        var type = Traverse.Create(call.Target).Field("EnemyTypeId") is { } f && f.FieldExists() ? f.GetValue<uint>() : 0u;
        var hit = new OwnHit(known && health > 0 && call.Damage >= health, known, known ? Math.Min(call.Damage, health) : 0f, type);
        Predicted?.Invoke(hit);
        return new Before(hit, health);
    }

    private static void Settle((object Target, PlayerAgent? Sender, float Damage) call, Before? before, bool ran)
    {
        if (before is not { } was) return;
        var hit = was.Hit;
        var health = hit.Confirmable ? ((Dam_SyncedDamageBase)call.Target).Health : was.Health;
        var dealt = ran && hit.Confirmable ? Math.Max(0f, was.Health - health) : 0f;
        var killed = ran && hit.Confirmable && was.Health > 0 && health <= 0;
        if (hit.Confirmable && (dealt != hit.Damage || killed != hit.Kill))
        {
            Corrected?.Invoke(new OwnHitChange(dealt - hit.Damage, (killed ? 1 : 0) - (hit.Kill ? 1 : 0),
                killed && !hit.Kill, dealt > 0 && hit.Damage <= 0, hit.EnemyType));
        }
        Settled?.Invoke(hit, killed, dealt);
    }
}
