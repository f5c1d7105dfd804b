// Stand-in for UnityEngine.GameObject: a named object in the scene with a Transform, components,
// a layer and an active flag.
namespace UnityEngine;

public sealed class GameObject : Object
{
    internal List<Component> Components = new();
    private bool _activeSelf = true;

    public GameObject(string name)
    {
        this.name = name;
        AddComponentRaw(new Transform());
    }

    public Transform transform => (Transform)Components[0];
    public int layer { get; set; }

    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// Only flips the flag here, unlike Unity, which also runs OnEnable or OnDisable on the
    /// affected components.
    /// </summary>
    public void SetActive(bool value) => _activeSelf = value;

    public T AddComponent<T>() where T : Component, new() => (T)AddComponentRaw(new T());

    private Component AddComponentRaw(Component c)
    {
        c.Attach(this);
        Components.Add(c);
        return c;
    }

    internal void RemoveComponent(Component c) => Components.Remove(c);

    public T GetComponent<T>() => transform.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

    internal override void OnDestroying()
    {
        foreach (var child in transform.Children().ToList()) DestroyImmediate(child.gameObject);
        foreach (var c in Components.ToList()) c.Gone();
        transform.SetParentRaw(null, detach: true);
    }
}
