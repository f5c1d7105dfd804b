namespace ForgeSkin.Plugin;

/// <summary>A gear effect that a trigger starts and that each frame updates.</summary>
internal interface ITriggered
{
    void Start(float time);
    void Update(float time);
}

/// <summary>How toon materials are lit. The picker's rows are in this order, and it casts the row
/// index to this type.</summary>
public enum ToonMode
{
    Forward,
    Deferred,
    Off,
}

/// <summary>Where a skin's assets are: not loaded, being loaded, or ready to be worn.</summary>
public enum SkinState
{
    Unloaded,
    Loading,
    Ready,
}
