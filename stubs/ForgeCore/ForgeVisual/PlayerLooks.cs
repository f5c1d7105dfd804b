// Stand-in for the framework mod's ForgeVisual player looks and person hiding (PlayerLooks,
// IPlayerLookProvider, ILookDress, PlayerLookProvision, Persons, PersonHide, PersonHideOptions):
// mods describe a player's look and dress the framework's stand-in bodies in it, hang their own
// models on a body, and hide the body's own look while theirs is worn. The framework cannot be had
// here; it shows no stand-in bodies of its own, so no provider is asked to dress one.
using Player;
using SNetwork;
using UnityEngine;

namespace ForgeVisual;

/// <summary>A mod's part in player looks.</summary>
public interface IPlayerLookProvider
{
    /// <summary>The player's look as bytes, or null for none.</summary>
    byte[] Describe(SNet_Player player);

    /// <summary>Dresses a stand-in body in a described look; null when it cannot now.</summary>
    ILookDress Dress(byte[] description, Animator body);
}

/// <summary>A stand-in body dressed in a look.</summary>
public interface ILookDress
{
    /// <summary>The stand-in holds an item.</summary>
    void Hold(ItemEquippable item);

    /// <summary>The dress comes off.</summary>
    void Release();
}

/// <summary>A provider registered with the framework.</summary>
public sealed class PlayerLookProvision
{
    /// <summary>The player's look changed: the stand-ins of that player would be dressed again
    /// (there are none here).</summary>
    public void Changed(SNet_Player player) { }
}

public static class PlayerLooks
{
    private static readonly List<GameObject> Hung = new();

    public static PlayerLookProvision Provide(string id, IPlayerLookProvider provider) => new();

    /// <summary>Hangs a mod's model root on a body, at its origin, as a worn look.</summary>
    public static void Hang(GameObject root, Animator body)
    {
        root.transform.SetParent(body.transform, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.identity;
        Hung.Add(root);
    }

    /// <summary>Whether a node belongs to a look hung on a body.</summary>
    public static bool Worn(Transform t)
    {
        Hung.RemoveAll(g => g == null);
        return t != null && Hung.Exists(g => t.IsChildOf(g.transform));
    }
}

public sealed class PersonHideOptions
{
    /// <summary>Hide the items the person holds.</summary>
    public bool Held { get; set; }
    /// <summary>Hide the person's own look (its body's meshes).</summary>
    public bool Look { get; set; } = true;
}

/// <summary>A person's renderers hidden for an owner until released.</summary>
public sealed class PersonHide
{
    private readonly Component _person;
    private readonly List<Renderer> _hidden;
    private bool _released;

    internal PersonHide(Component person, List<Renderer> hidden) => (_person, _hidden) = (person, hidden);

    /// <summary>While not released and the person is there.</summary>
    public bool Active => !_released && _person != null;

    public void Release()
    {
        if (_released) return;
        _released = true;
        foreach (var r in _hidden) Persons.Show(r);
    }
}

public static class Persons
{
    // How many holds keep each hidden renderer hidden.
    private static readonly Dictionary<nint, int> Holds = new();

    /// <summary>Hides a player's own look (its animated body) and, with Held, what it holds.</summary>
    public static PersonHide Hide(PlayerAgent agent, string owner, PersonHideOptions options) =>
        HideOf(agent, agent.AnimatorBody, options);

    /// <summary>Hides a body's own look and, with Held, the items under it.</summary>
    public static PersonHide Hide(Animator body, string owner, PersonHideOptions options) => HideOf(body, body, options);

    private static PersonHide HideOf(Component person, Animator body, PersonHideOptions options)
    {
        var renderers = new List<Renderer>();
        if (options.Look && body != null) renderers.AddRange(Own(body.transform));
        if (options.Held)
            renderers.AddRange(person.GetComponentsInChildren<ItemEquippable>(true)
                .SelectMany(i => i.GetComponentsInChildren<Renderer>(true)));
        return new PersonHide(person, renderers.Distinct().Where(Hide).ToList());
    }

    // The body's skinned meshes, leaving out the looks mods hung on it.
    private static IEnumerable<Renderer> Own(Transform body) =>
        body.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => !PlayerLooks.Worn(r.transform));

    private static bool Hide(Renderer r)
    {
        Holds.TryGetValue(r.Pointer, out var n);
        // A renderer the game had off is not the hold's to turn back on.
        if (n == 0 && !r.enabled) return false;
        Holds[r.Pointer] = n + 1;
        r.enabled = false;
        return true;
    }

    internal static void Show(Renderer r)
    {
        if (r == null || !Holds.TryGetValue(r.Pointer, out var n)) return;
        if (n > 1) { Holds[r.Pointer] = n - 1; return; }
        Holds.Remove(r.Pointer);
        r.enabled = true;
    }
}
