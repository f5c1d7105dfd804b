// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: what is attached to a GameObject,
// and the component look-ups over the Transform tree.
namespace UnityEngine;

public class Component : Object
{
    private GameObject _gameObject;

    internal void Attach(GameObject go) => _gameObject = go;

    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject.transform;
    public override string name { get => _gameObject.name; set => _gameObject.name = value; }

    public T GetComponent<T>() => _gameObject.Components.OfType<T>().FirstOrDefault()!;

    public T[] GetComponents<T>() => _gameObject.Components.OfType<T>().ToArray();

    public T GetComponentInChildren<T>(bool includeInactive) =>
        GetComponentsInChildren<T>(includeInactive).FirstOrDefault()!;

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive) =>
        transform.SelfAndDescendants(includeInactive)
            .SelectMany(t => t.gameObject.Components.OfType<T>()).ToArray();

    public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault()!;

    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        for (var t = transform; t != null; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.Components.OfType<T>());
        return found.ToArray();
    }

    internal override void OnDestroying()
    {
        if (this is Transform) throw new InvalidOperationException("Destroying the transform component is not permitted. Destroy the GameObject instead.");
        _gameObject?.RemoveComponent(this);
    }
}

public class Behaviour : Component
{
    /// <summary>
    /// Always true and read-only in this stub, unlike Unity, where enabled can be set false, which
    /// also makes isActiveAndEnabled false.
    /// </summary>
    public bool enabled { get; } = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour { }
